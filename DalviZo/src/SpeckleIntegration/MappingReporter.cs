/*
 * Collects the results of a conversion for each category, along with separate warning and error
 * lists, and renders them as text or JSON. Each Record method creates its category entry on first
 * use, increments one counter and keeps any non-empty reason. TotalObjects is never computed here,
 * so callers must set it before producing a summary. The two output methods only read the
 * collected state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// MBP → Speckle 変換のマッピング結果を集計する。
    /// UI（Report タブ）・Log・Component 出力で参照する。
    /// </summary>
    public class MappingReporter
    {
        public string Source { get; set; } = "";
        /// <summary>
        /// Ordinal keys, so "Beam" and "beam" are counted as separate categories.
        /// </summary>
        public Dictionary<string, MappingCategoryResult> Categories { get; set; } =
            new Dictionary<string, MappingCategoryResult>(StringComparer.Ordinal);

        public List<string> Warnings { get; set; } = new List<string>();
        public List<string> Errors { get; set; } = new List<string>();
        public int TotalObjects { get; set; }

        public void RecordSuccess(string category)
        {
            var r = EnsureCategory(category);
            r.Mapped++;
        }

        public void RecordSkip(string category, string reason)
        {
            var r = EnsureCategory(category);
            r.Skipped++;
            // The counter rises even when no reason is given, so SkipReasons can be shorter than
            // Skipped. The same holds for FailReasons and Failed.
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
            // Null or empty messages are dropped, so the Warnings count reflects real messages
            // only.
            if (!string.IsNullOrEmpty(msg)) Warnings.Add(msg);
        }

        public void AddError(string msg)
        {
            if (!string.IsNullOrEmpty(msg)) Errors.Add(msg);
        }

        private MappingCategoryResult EnsureCategory(string category)
        {
            // A null category makes the dictionary lookup throw ArgumentNullException.
            if (!Categories.TryGetValue(category, out var r))
            {
                r = new MappingCategoryResult();
                Categories[category] = r;
            }
            return r;
        }

        /// <summary>テキスト要約を 1 つの string として生成する（Component 出力用）。</summary>
        public string ToTextSummary()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Mapping Summary");
            sb.AppendLine("===============");
            if (!string.IsNullOrEmpty(Source)) sb.AppendLine("Source: " + Source);
            // Prints the stored value, which stays 0 unless a caller assigned it.
            sb.AppendLine("Total objects: " + TotalObjects);
            sb.AppendLine();
            sb.AppendLine("By category:");
            foreach (var kv in Categories)
            {
                var r = kv.Value;
                int total = r.Mapped + r.Skipped + r.Failed;
                // Categories whose three counters are all zero are left out of the listing.
                if (total == 0) continue;
                // The percentage counts mapped against all outcomes. For example, Mapped 3 with
                // Skipped 1 prints "3 / 4 (75%), 1 skipped", and 2 of 3 rounds to 67%.
                double pct = total == 0 ? 0 : 100.0 * r.Mapped / total;
                sb.AppendLine($"  {kv.Key}: {r.Mapped} / {total} ({pct:F0}%)" +
                              (r.Skipped > 0 ? $", {r.Skipped} skipped" : "") +
                              (r.Failed  > 0 ? $", {r.Failed} failed"   : ""));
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

        /// <summary>JSON 形式でシリアライズする（レポートファイル出力用）。</summary>
        public string ToJsonSummary()
        {
            // All public properties are serialized, including the per-category reason lists.
            // TypeNameHandling.None keeps $type fields out of the JSON.
            return JsonConvert.SerializeObject(
                this,
                Formatting.Indented,
                new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None });
        }
    }

    /// <summary>
    /// Outcome counters for one category, plus the reasons passed with skips and failures.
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
