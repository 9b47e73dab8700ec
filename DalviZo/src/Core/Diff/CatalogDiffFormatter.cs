/*
 * Turns catalog Change objects into plain-text blocks for display. Format renders one Change under
 * its own header: it dumps every populated property of the whole entry for Add and Remove, and a
 * Before/After pair for a field-level Modify. FormatMany keeps only Catalog_ categories, groups
 * changes by entry and writes one line per change under a shared header. Both rely on FormatValue,
 * which prints simple values and reduces anything else to its type name.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DalviZo.Core.Diff
{
    /// <summary>
    /// Multi-line human-readable formatter for catalog Changes. Catalog rows have many fields,
    /// so changes are grouped by (Category, InstanceKey) and every field is listed under one
    /// header per entry.
    /// </summary>
    public static class CatalogDiffFormatter
    {
        /// <summary>Format a single Change as a multi-line block.</summary>
        public static string Format(Change change)
        {
            if (change == null) return "";
            var sb = new StringBuilder();
            // Example: a Modify of entry C1 in Catalog_Column gives "Catalog_Column [C1] —
            // Modify"; ResolvedDisplayKey falls back to InstanceKey when DisplayKey is empty.
            string header = $"{change.Category} [{change.ResolvedDisplayKey}] — {change.Kind}";
            sb.AppendLine(header);
            // The underline matches the header length but is capped at 80 dashes.
            sb.AppendLine(new string('-', Math.Min(header.Length, 80)));
            // Any other Kind prints only the header and underline.
            switch (change.Kind)
            {
                case ChangeKind.Add:
                    sb.AppendLine("(NEW catalog entry)");
                    DumpAllProperties(change.AfterValue, sb, "  + ");
                    break;
                case ChangeKind.Remove:
                    sb.AppendLine("(DELETED catalog entry)");
                    DumpAllProperties(change.BeforeValue, sb, "  - ");
                    break;
                case ChangeKind.Modify:
                    // A Modify without a FieldPath describes the entry as a whole, so no values
                    // are printed.
                    if (string.IsNullOrEmpty(change.FieldPath))
                    {
                        sb.AppendLine("(modified — see field-level changes for details)");
                    }
                    else
                    {
                        sb.AppendLine($"  {change.FieldPath}:");
                        sb.AppendLine($"    Before: {FormatValue(change.BeforeValue)}");
                        sb.AppendLine($"    After:  {FormatValue(change.AfterValue)}");
                    }
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Format a list of catalog Changes grouped by entry. Catalog Changes are first filtered
        /// to <c>Category.StartsWith("Catalog_")</c>; non-catalog entries (Layout, BasicInformation)
        /// are ignored.
        /// </summary>
        public static string FormatMany(IEnumerable<Change> changes)
        {
            if (changes == null) return "";
            // The prefix test is case-sensitive; null changes and null categories are dropped
            // before grouping.
            var catalogChanges = changes.Where(c => c != null && c.Category != null && c.Category.StartsWith("Catalog_")).ToList();
            if (catalogChanges.Count == 0) return "";

            var sb = new StringBuilder();
            // The key joins Category and InstanceKey, so the same key in two catalogs stays in
            // separate groups; the ordinal sort keeps output order the same from run to run.
            var groups = catalogChanges.GroupBy(c => c.Category + "|" + c.InstanceKey).OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in groups)
            {
                var first = g.First();
                // The header takes its display key from the first change in the group and leaves
                // out the Kind, because one group can mix kinds.
                string header = first.Category + " [" + first.ResolvedDisplayKey + "]";
                sb.AppendLine(header);
                sb.AppendLine(new string('-', Math.Min(header.Length, 80)));
                foreach (var c in g.OrderBy(x => x.FieldPath, StringComparer.Ordinal))
                {
                    switch (c.Kind)
                    {
                        case ChangeKind.Add:
                            sb.AppendLine($"  + (NEW) {c.FieldPath}: {FormatValue(c.AfterValue)}");
                            break;
                        case ChangeKind.Remove:
                            sb.AppendLine($"  - (DELETED) {c.FieldPath}: {FormatValue(c.BeforeValue)}");
                            break;
                        case ChangeKind.Modify:
                            if (string.IsNullOrEmpty(c.FieldPath))
                            {
                                sb.AppendLine("  ~ (entry modified)");
                            }
                            else
                            {
                                sb.AppendLine($"  ~ {c.FieldPath}: {FormatValue(c.BeforeValue)} → {FormatValue(c.AfterValue)}");
                            }
                            break;
                    }
                }
                // A blank line separates groups, so any non-empty result ends with one.
                sb.AppendLine();
            }
            return sb.ToString();
        }

        private static void DumpAllProperties(object obj, StringBuilder sb, string prefix)
        {
            if (obj == null) { sb.AppendLine($"{prefix}(null)"); return; }
            foreach (var p in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!p.CanRead) continue;
                // Instance_ID is left out of the dump, and null, empty-string and empty-collection
                // values are skipped below, so only populated fields print.
                if (p.Name == "Instance_ID") continue;
                object v;
                // A getter that throws is skipped rather than aborting the dump.
                try { v = p.GetValue(obj); } catch { continue; }
                if (v == null) continue;
                if (v is string s && string.IsNullOrEmpty(s)) continue;
                if (v is IDictionary dict && dict.Count == 0) continue;
                if (v is IList list && list.Count == 0 && v is not string) continue;
                sb.AppendLine($"{prefix}{p.Name} = {FormatValue(v)}");
            }
        }

        private static string FormatValue(object v)
        {
            if (v == null) return "(null)";
            if (v is string s) return $"\"{s}\"";
            // Collections and nested objects print as their type name in angle brackets, e.g. a
            // List<string> shows as "<List`1>", so dumps never expand them.
            if (v.GetType().IsPrimitive || v is decimal || v is Enum || v is DateTime || v is Guid) return v.ToString();
            return "<" + v.GetType().Name + ">";
        }
    }
}
