using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using DalviZo.Core;

namespace DalviZo.AI
{
    /// <summary>
    /// Stage 1 of HybridGenerator: reads what it can from a free-text request (English or Japanese)
    /// without a language model: storeys above and below ground, structure type, building use,
    /// plan size, span counts and floor height. For example "4-storey RC office, 3x2 spans of 7.2 m,
    /// floor height 3.8 m" or "5 階建ての S 造工場、平面 50m × 30m、階高 6000".
    /// </summary>
    public static class RuleBasedExtractor
    {
        private const string Num = @"(\d+(?:\.\d+)?)";
        private const RegexOptions I = RegexOptions.IgnoreCase;

        private static readonly Regex _below = new Regex(@"\bB(\d+)F?\b|(\d+)\s*(?:basements?|levels? below|floors? below)|地下\s*(\d+)\s*階", I);
        private static readonly Regex _above = new Regex(@"(?<![B\d])(\d+)\s*(?:F\b|-?\s*(?:stor(?:e)?y|stories|storeys|floors?|levels?)\b|階)", I);
        private static readonly Regex _plan = new Regex(Num + @"\s*(mm|m)?\s*[x×]\s*" + Num + @"\s*(mm|m)\b", I);
        private static readonly Regex _spanCounts = new Regex(@"(?<![\d.])(\d+)\s*[x×]\s*(\d+)(?![\d.]|\s*(?:mm|m)\b)", I);
        private static readonly Regex _spanLength = new Regex(@"spans?\s+of\s+" + Num + @"\s*(mm|m)?|" + Num + @"\s*(mm|m)\s+spans?|スパン\s*" + Num + @"\s*(mm|m)?", I);
        private static readonly Regex _floorHeight = new Regex(@"(?:floor|storey|story)[\s-]*heights?\s*(?:of|=|:)?\s*" + Num + @"\s*(mm|m)?|階高\s*" + Num + @"\s*(mm|m)?", I);

        /// <summary>Structure words, most specific first (SRC before RC before S).</summary>
        private static readonly (Regex re, string code)[] _structures =
        {
            (new Regex(@"(?<![A-Za-z])SRC(?![A-Za-z])|鉄骨鉄筋コンクリート"), "SRC"),
            (new Regex(@"(?<![A-Za-z])RC(?![A-Za-z])|reinforced concrete|鉄筋コンクリート", I), "RC"),
            (new Regex(@"(?<![A-Za-z])S(?![A-Za-z])|\bsteel\b|鉄骨", I), "S"),
            (new Regex(@"(?<![A-Za-z])W(?![A-Za-z])|\btimber\b|\bwood(?:en)?\b|木造", I), "W"),
        };

        /// <summary>Use words mapped to the MB_BuildingTemplate keyword the generator knows.</summary>
        private static readonly (Regex re, string use)[] _uses =
        {
            (new Regex(@"\boffices?\b|オフィス|事務所", I), "Office"),
            (new Regex(@"\b(?:mansion|condo(?:minium)?|apartments?|residential)\b|マンション|集合住宅", I), "Mansion"),
            (new Regex(@"\bhotel\b|ホテル", I), "Hotel"),
            (new Regex(@"\bfactory\b|工場", I), "Factory"),
            (new Regex(@"\bwarehouse\b|倉庫", I), "Warehouse"),
            (new Regex(@"\bhospital\b|病院", I), "Hospital"),
            (new Regex(@"\bschool\b|学校", I), "School"),
            (new Regex(@"\bhouse\b|戸建|住宅", I), "House"),
        };

        public static RuleBasedExtractionResult Extract(string prompt)
        {
            var r = new RuleBasedExtractionResult();
            if (string.IsNullOrWhiteSpace(prompt)) return r;

            var m = _below.Match(prompt);
            if (m.Success) r.StoriesBelow = int.Parse(First(m, 1, 2, 3));
            // Basement counts ("B1F", "地下1階") are taken out first so they are not read as storeys above.
            var rest = _below.Replace(prompt, " ");

            m = _above.Match(rest);
            if (m.Success) r.StoriesAbove = int.Parse(m.Groups[1].Value);

            foreach (var (re, code) in _structures)
                if (re.IsMatch(rest)) { r.StructureType = code; break; }
            foreach (var (re, use) in _uses)
                if (re.IsMatch(rest)) { r.BuildingUse = use; break; }

            m = _plan.Match(rest);
            if (m.Success)
            {
                string unit = m.Groups[4].Value;
                r.PlanWidthXMm = ToMm(m.Groups[1].Value, m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : unit);
                r.PlanWidthYMm = ToMm(m.Groups[3].Value, unit);
            }
            else if ((m = _spanCounts.Match(rest)).Success)
            {
                r.SpansX = int.Parse(m.Groups[1].Value);
                r.SpansY = int.Parse(m.Groups[2].Value);
                var s = _spanLength.Match(rest);
                if (s.Success)
                {
                    // A span length with span counts gives the plan size.
                    double span = s.Groups[1].Success ? ToMm(s.Groups[1].Value, s.Groups[2].Value)
                                : s.Groups[3].Success ? ToMm(s.Groups[3].Value, s.Groups[4].Value)
                                : ToMm(s.Groups[5].Value, s.Groups[6].Value);
                    r.PlanWidthXMm = span * r.SpansX.Value;
                    r.PlanWidthYMm = span * r.SpansY.Value;
                }
            }

            m = _floorHeight.Match(rest);
            if (m.Success)
                r.FloorHeightMm = m.Groups[1].Success ? ToMm(m.Groups[1].Value, m.Groups[2].Value) : ToMm(m.Groups[3].Value, m.Groups[4].Value);

            if (r.StoriesAbove == 0)
            {
                r.Warnings.Add("Extracted 0 storeys above ground; ignored.");
                r.StoriesAbove = null;
            }
            return r;
        }

        private static string First(Match m, params int[] groups)
        {
            foreach (var g in groups)
                if (m.Groups[g].Success) return m.Groups[g].Value;
            return "0";
        }

        /// <summary>"m" means metres; no unit means metres below 100 and millimetres from 100 up.</summary>
        private static double ToMm(string value, string unit)
        {
            double v = double.Parse(value, CultureInfo.InvariantCulture);
            if (string.Equals(unit, "mm", StringComparison.OrdinalIgnoreCase)) return v;
            if (string.Equals(unit, "m", StringComparison.OrdinalIgnoreCase) || v < 100) return v * 1000;
            return v;
        }
    }

    /// <summary>
    /// What RuleBasedExtractor found; a null field was not found in the request.
    /// </summary>
    public class RuleBasedExtractionResult
    {
        public int? StoriesAbove { get; set; }
        public int? StoriesBelow { get; set; }
        /// <summary>S, RC, SRC or W.</summary>
        public string StructureType { get; set; }
        /// <summary>An MB_BuildingTemplate keyword: Office, Mansion, Hotel, Factory, ...</summary>
        public string BuildingUse { get; set; }
        public double? PlanWidthXMm { get; set; }
        public double? PlanWidthYMm { get; set; }
        public int? SpansX { get; set; }
        public int? SpansY { get; set; }
        public double? FloorHeightMm { get; set; }
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Enough for the rule path: the storeys above ground, and in each direction a span count or
        /// a plan width.
        /// </summary>
        public bool IsSufficientForGeneration =>
            StoriesAbove.HasValue
            && (SpansX.HasValue || PlanWidthXMm.HasValue)
            && (SpansY.HasValue || PlanWidthYMm.HasValue);

        /// <summary>The fields the language model is asked to complete.</summary>
        public IList<string> ListMissingFields()
        {
            var missing = new List<string>();
            if (!StoriesAbove.HasValue) missing.Add("Metadata.Stories_Above");
            if (string.IsNullOrEmpty(StructureType)) missing.Add("Metadata.Structure_Type");
            if (string.IsNullOrEmpty(BuildingUse)) missing.Add("Metadata.Building_Use");
            if (!SpansX.HasValue && !PlanWidthXMm.HasValue) missing.Add("Grids (X spans)");
            if (!SpansY.HasValue && !PlanWidthYMm.HasValue) missing.Add("Grids (Y spans)");
            if (!FloorHeightMm.HasValue) missing.Add("Levels (floor heights)");
            return missing;
        }

        /// <summary>
        /// The request in MB_BuildingPromptParser's syntax, e.g. "Office, 4F:3800, 3@7200 x 2@7200,
        /// Structure=RC"; "" when nothing was found. Fields not found take the template's defaults;
        /// a plan width without a span count is divided into bays near the template's default span.
        /// </summary>
        public string ToStructuredSyntax()
        {
            if (!StoriesAbove.HasValue && !SpansX.HasValue && !SpansY.HasValue
                && !PlanWidthXMm.HasValue && !PlanWidthYMm.HasValue)
                return "";

            string template = MB_BuildingTemplate.Get(BuildingUse) != null ? BuildingUse : "Office";
            var tmpl = MB_BuildingTemplate.Get(template);
            var inv = CultureInfo.InvariantCulture;

            string floors = (StoriesAbove ?? 3) + "F";
            if (FloorHeightMm.HasValue) floors += ":" + FloorHeightMm.Value.ToString("0.#", inv);

            string Axis(int? spans, double? width, double defaultSpan)
            {
                if (!width.HasValue) return (spans ?? 3).ToString(inv);
                int n = spans ?? Math.Max(1, (int)Math.Round(width.Value / defaultSpan));
                return n + "@" + (width.Value / n).ToString("0.#", inv);
            }

            string syntax = $"{template}, {floors}, {Axis(SpansX, PlanWidthXMm, tmpl.DefaultXSpan)} x {Axis(SpansY, PlanWidthYMm, tmpl.DefaultYSpan)}";
            if (MB_BuildingTemplate.GetByStructure(StructureType) != null) syntax += ", Structure=" + StructureType;
            return syntax;
        }
    }
}
