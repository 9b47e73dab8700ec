#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Append-only TSV logger for diff_view events. Pure helper so the format and timestamp
    /// computation are unit-testable without a host panel.
    ///
    /// Schema: `timestamp\tevent\tbuilding\ttotal\tadded\tremoved\tmodified\tapproved\trejected\tcategories`
    ///   timestamp  ISO 8601 UTC at which the line was logged.
    ///   event      diff_computed | approval_applied | approval_cancelled
    ///   building   building identifier (or "(unnamed)" if missing)
    ///   total      Count of all changes the analyzer produced
    ///   added      Count of changes whose Kind == Add
    ///   removed    Count of changes whose Kind == Remove
    ///   modified   Count of changes whose Kind == Modify
    ///   approved   Count of changes the user marked [✓] ("-" for diff_computed)
    ///   rejected   Count of changes the user left as [ ] ("-" for diff_computed)
    ///   categories <category>:<counts> for every category present in the change set, e.g.
    ///              `Layout_Column:add=1,mod=2;Catalog_Type:mod=1`. Sorted by category name;
    ///              empty string for zero-change events.
    /// </summary>
    public static class DiffMetricsLogger
    {
        /// <summary>
        /// These names are written to the log's event column; renaming one splits the history of
        /// that event.
        /// </summary>
        public const string EventDiffComputed = "diff_computed";
        public const string EventApprovalApplied = "approval_applied";
        public const string EventApprovalCancelled = "approval_cancelled";

        public const string Header = "timestamp\tevent\tbuilding\ttotal\tadded\tremoved\tmodified\tapproved\trejected\tcategories";

        /// <summary>Default log path under %APPDATA%\DalviZo\diff_metrics.tsv.</summary>
        public static string DefaultLogPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DalviZo", "diff_metrics.tsv");

        /// <summary>Last line we wrote (body without timestamp). Used by
        /// <see cref="ShouldSkipDuplicate"/> to drop redundant events.</summary>
        private static string _lastLoggedBody;

        /// <summary>Append one TSV line for the given event + change set. Swallows all errors —
        /// metrics logging must never block the user's flow.
        ///
        /// Skips the write entirely when the (event, building, counts) line is identical to the
        /// previous write.</summary>
        public static void Log(string eventName, string buildingId, IReadOnlyList<Change> changes)
        {
            // Everything, including disk errors, is swallowed so logging can never interrupt a
            // review.
            try
            {
                // A single UtcNow value feeds the line, so the timestamp field is ISO 8601 "o"
                // format, e.g. 2024-01-01T00:00:00.0000000Z.
                var body = FormatLine(DateTime.UtcNow, eventName, buildingId, changes);
                // FormatLine prefixes with the timestamp; strip it for duplicate detection so
                // two events with otherwise identical content (even seconds apart) collapse.
                var bodyForDedup = StripTimestamp(body);
                // Only the most recent write is remembered, so A,B,A still writes three lines; an
                // identical repeat straight after a write is skipped.
                if (ShouldSkipDuplicate(_lastLoggedBody, bodyForDedup))
                {
                    return;
                }

                var dir = Path.GetDirectoryName(DefaultLogPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The header is written only when the file is created; an existing file with a
                // different column set is appended to unchanged.
                var needsHeader = !File.Exists(DefaultLogPath);
                var contents = (needsHeader ? Header + Environment.NewLine : "") + body + Environment.NewLine;
                File.AppendAllText(DefaultLogPath, contents, Encoding.UTF8);

                // Set only after a successful append, so a failed write does not suppress the next
                // identical attempt.
                _lastLoggedBody = bodyForDedup;
            }
            catch
            {
                // metrics logging must never block the user's flow
            }
        }

        /// <summary>Strip the leading <c>ISO8601\t</c> timestamp from a FormatLine output;
        /// returns the raw rest of the line, used for dedup-comparison across events.</summary>
        public static string StripTimestamp(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            int tab = line.IndexOf('\t');
            // A line without a tab is returned whole, so it still compares as its own body.
            return tab < 0 ? line : line.Substring(tab + 1);
        }

        /// <summary>Returns true when the new event's content (WITHOUT its timestamp) is
        /// identical to the previous event we wrote — the caller should skip writing.</summary>
        public static bool ShouldSkipDuplicate(string lastLineWithoutTimestamp, string newLineWithoutTimestamp)
        {
            // The first call after start has no previous body, so it always writes.
            return lastLineWithoutTimestamp != null
                && string.Equals(lastLineWithoutTimestamp, newLineWithoutTimestamp, StringComparison.Ordinal);
        }

        /// <summary>Pure builder so unit tests can verify column layout without touching the disk.</summary>
        public static string FormatLine(DateTime timestampUtc, string eventName, string buildingId, IReadOnlyList<Change> changes)
        {
            // Null changes give counts of zero and an empty categories column instead of throwing.
            if (changes == null) changes = Array.Empty<Change>();
            int total = changes.Count;
            // Null entries in the list are not checked and would throw here; Log catches that and
            // writes nothing.
            int added = changes.Count(c => c.Kind == ChangeKind.Add);
            int removed = changes.Count(c => c.Kind == ChangeKind.Remove);
            int modified = changes.Count(c => c.Kind == ChangeKind.Modify);

            // For diff_computed (no user action yet) approved/rejected are not applicable.
            string approved;
            string rejected;
            if (eventName == EventDiffComputed)
            {
                approved = "-";
                rejected = "-";
            }
            else
            {
                int approvedCount = changes.Count(c => c.Approved);
                approved = approvedCount.ToString();
                // Rejected is total minus approved, e.g. 5 changes with 2 approved gives 2 and 3.
                rejected = (total - approvedCount).ToString();
            }

            // Every free-text field passes through SafeText so a tab or newline cannot shift
            // columns or split the row.
            var fields = new[]
            {
                timestampUtc.ToString("o"),
                SafeText(eventName),
                SafeText(string.IsNullOrWhiteSpace(buildingId) ? "(unnamed)" : buildingId),
                total.ToString(),
                added.ToString(),
                removed.ToString(),
                modified.ToString(),
                approved,
                rejected,
                FormatCategoryBreakdown(changes),
            };
            return string.Join("\t", fields);
        }

        /// <summary>Produce `Layout_Column:add=1,mod=2;Catalog_Type:mod=1` from a change list.
        /// Categories sorted ordinally; zero kinds omitted from the per-category sub-string.</summary>
        public static string FormatCategoryBreakdown(IReadOnlyList<Change> changes)
        {
            if (changes == null || changes.Count == 0) return "";
            var byCategory = changes
                .GroupBy(c => c.Category ?? "")
                .OrderBy(g => g.Key, StringComparer.Ordinal);

            var parts = byCategory.Select(g =>
            {
                int add = g.Count(c => c.Kind == ChangeKind.Add);
                int rem = g.Count(c => c.Kind == ChangeKind.Remove);
                int mod = g.Count(c => c.Kind == ChangeKind.Modify);
                var sub = new List<string>();
                if (add > 0) sub.Add($"add={add}");
                if (rem > 0) sub.Add($"rem={rem}");
                if (mod > 0) sub.Add($"mod={mod}");
                // At least one change is in each group, but a group of kinds other than Add,
                // Remove and Modify prints "Cat:" with nothing after it.
                return SafeText(g.Key) + ":" + string.Join(",", sub);
            });
            return string.Join(";", parts);
        }

        private static string SafeText(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Tabs and line feeds become spaces and carriage returns are dropped, so "a\r\nb"
            // becomes "a b".
            return s.Replace("\t", " ").Replace("\r", "").Replace("\n", " ");
        }
    }
}
