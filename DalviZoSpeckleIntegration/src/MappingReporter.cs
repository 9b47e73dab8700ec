/*
 * Counts mapped, skipped and failed objects per category name, keeps free-form warnings and
 * errors, and renders everything as a text or indented JSON summary. Each Record method creates
 * its category on first use through EnsureCategory. Empty reasons are counted but not stored, and
 * empty warnings or errors are dropped entirely.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Tracks per-category mapping statistics for a single Speckle generation pass:
    /// how many input layout objects could be turned into Speckle objects vs. how many
    /// were skipped or failed.
    /// </summary>
    public class MappingReporter
    {
        public int TotalObjects { get; set; }

        public string Source { get; set; } = "";

        /// <summary>
        /// Keys are case-sensitive, so "Beam" and "beam" are counted separately.
        /// </summary>
        public Dictionary<string, MappingCategoryResult> Categories { get; set; }
            = new Dictionary<string, MappingCategoryResult>(StringComparer.Ordinal);

        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();

        public void RecordSuccess(string category)
        {
            var r = EnsureCategory(category);
            r.Mapped++;
        }

        public void RecordSkip(string category, string reason)
        {
            var r = EnsureCategory(category);
            r.Skipped++;
            // The skip is counted even when no reason is given.
            if (!string.IsNullOrEmpty(reason)) r.SkipReasons.Add(reason);
        }

        public void RecordFailure(string category, string reason)
        {
            var r = EnsureCategory(category);
            r.Failed++;
            if (!string.IsNullOrEmpty(reason)) r.FailReasons.Add(reason);
        }

        public void AddWarning(string msg)
        {
            if (!string.IsNullOrEmpty(msg)) Warnings.Add(msg);
        }

        public void AddError(string msg)
        {
            if (!string.IsNullOrEmpty(msg)) Errors.Add(msg);
        }

        /// <summary>
        /// A null category throws from the dictionary lookup, so every Record call needs a non-null
        /// name.
        /// </summary>
        private MappingCategoryResult EnsureCategory(string category)
        {
            if (!Categories.TryGetValue(category, out var r))
            {
                r = new MappingCategoryResult();
                Categories[category] = r;
            }
            return r;
        }

        public string ToTextSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Mapping Summary");
            sb.AppendLine("===============");
            if (!string.IsNullOrEmpty(Source)) sb.AppendLine("Source: " + Source);
            sb.AppendLine($"Total objects: {TotalObjects}");
            sb.AppendLine();
            sb.AppendLine("By category:");
            // Categories print in dictionary enumeration order, and those with no counts at all
            // are left out.
            foreach (var kv in Categories)
            {
                var c = kv.Value;
                int total = c.Mapped + c.Skipped + c.Failed;
                if (total == 0) continue;
                // Example: 8 mapped, 1 skipped and 1 failed print as "Beam: 8 / 10 (80%), 1
                // skipped, 1 failed".
                double pct = total == 0 ? 0 : 100.0 * c.Mapped / total;
                sb.AppendLine($"  {kv.Key}: {c.Mapped} / {total} ({pct:F0}%)"
                    + (c.Skipped > 0 ? $", {c.Skipped} skipped" : "")
                    + (c.Failed > 0 ? $", {c.Failed} failed" : ""));
            }
            if (Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Warnings ({Warnings.Count}):");
                foreach (var w in Warnings) sb.AppendLine("  - " + w);
            }
            if (Errors.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Errors ({Errors.Count}):");
                foreach (var e in Errors) sb.AppendLine("  - " + e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Serializes every public property, so Source, TotalObjects, Categories with their reason
        /// lists, Warnings and Errors all appear; no type names are written.
        /// </summary>
        public string ToJsonSummary()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None
            });
        }
    }

    /// <summary>
    /// Holds the counters and reasons for one category; the reason lists can be shorter than the
    /// counts, because empty reasons are not stored.
    /// </summary>
    public class MappingCategoryResult
    {
        public int Mapped { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public List<string> SkipReasons { get; set; } = new List<string>();
        public List<string> FailReasons { get; set; } = new List<string>();
    }
}
