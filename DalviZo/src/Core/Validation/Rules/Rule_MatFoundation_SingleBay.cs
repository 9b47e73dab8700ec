/*
 * Converts grid lines and mat foundation entries from the data layer into a
 * MatFoundationRuleCore.Model. MatFoundationRuleCore.Evaluate judges that model, and each finding
 * becomes a ValidationMessage. IsError selects Error or Warning, and the text comes from Lang.Get
 * using the finding's key and arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Rule_MatFoundation_SingleBay
    /// Layout_MatFoundation の 1 ベイ規約検証（判定は MatFoundationRuleCore）
    /// </summary>
    public class Rule_MatFoundation_SingleBay : IValidationRule
    {
        public string RuleName => "MatFoundation_SingleBay";
        public string Description => "Layout_MatFoundation の 1 ベイ規約検証（複数ベイの Area_Code は Error — 解析モデル連携の制約）";
        public string Category => "Topology";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            // Grids alone are never checked; the model is built only when at least one mat entry
            // exists.
            if (data?.Layout_MatFoundation == null || data.Layout_MatFoundation.Count == 0) yield break;
            var model = BuildModel(data);
            foreach (var f in MatFoundationRuleCore.Evaluate(model))
                yield return new ValidationMessage
                {
                    Location = f.Location, Severity = f.IsError ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    Message = Lang.Get(f.MessageKey, f.Args)
                };
        }

        /// <summary>
        /// Data 層型 → コア型。
        /// </summary>
        internal static MatFoundationRuleCore.Model BuildModel(BuildingData data)
        {
            var m = new MatFoundationRuleCore.Model();
            // A null input gives an empty model. Validate never reaches this line with null data.
            if (data == null) return m;
            // The axis match is case-insensitive and null grids are dropped. Pairs carry Span
            // rather than Distance and keep the list order from Grids, which is what BuildAxis
            // receives.
            m.X = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "X", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            m.Y = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "Y", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            // Null mat entries are skipped. Void entries are passed on with IsVoid set, and the
            // core decides what to do with them.
            foreach (var a in data.Layout_MatFoundation ?? new List<LayoutMatFoundation>())
            {
                if (a == null) continue;
                // The Location built here is copied into every finding, so messages point back to
                // the entry's Instance_ID, Floor and Area_Code.
                m.Mats.Add(new MatFoundationRuleCore.AreaInput
                {
                    Floor = a.Floor, AreaCode = a.Area_Code, IsVoid = a.Is_Void,
                    Location = $"Layout_MatFoundation[{a.Instance_ID}] {a.Floor}/{a.Area_Code}"
                });
            }
            return m;
        }
    }
}
