/*
 * Checks moved grid intersections by building a GridNodeRuleCore.Model from the building data and
 * handing it to GridNodeRuleCore.EvaluateAll. Each finding is then turned into a localized
 * message. The model holds four things: the X and Y axes built from the grid lines, one entry for
 * each node offset, the bays referenced by slabs, secondary beams and mat foundations, and the
 * quality areas to lint. TryParseArea turns an area code into axis index bounds, and both AddArea
 * and AddQualityArea rely on it. This is why the axes must be set before any area is added.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalviZo.Core.Localization;
using DalviZo.Data;

// Grid_Nodes (グリッド交点移動) の健全性を検証するルール。
namespace DalviZo.Core.Validation.Rules
{
    public class Rule_GridNodes_Valid : IValidationRule
    {
        /// <summary>
        /// An area code has the form start corner, hyphen, end corner, for example "X1Y1-X3Y2",
        /// with case ignored. It yields four groups: X label, Y label, X label, Y label.
        /// </summary>
        private static readonly Regex _areaRe = new Regex(@"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);

        public string RuleName => "GridNodes_Valid";
        public string Description => "グリッド交点移動（Grid_Nodes）の健全性検証（順序保存・凸性・辺直線性・近接・品質 lint ほか）";
        public string Category => "Topology";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            // Without any node entries the rule does nothing, even if the slabs or areas would
            // have problems.
            if (data?.Grid_Nodes == null) yield break;
            if (data.Grid_Nodes.Count == 0) yield break;

            var model = BuildModel(data);
            foreach (var f in GridNodeRuleCore.EvaluateAll(model))
            {
                // Each finding maps to Error when IsError is set and to Warning otherwise. Its
                // message key and arguments are localized.
                yield return new ValidationMessage
                {
                    Location = f.Location,
                    Severity = f.IsError ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    Message = Lang.Get(f.MessageKey, f.Args),
                };
            }
        }

        internal static GridNodeRuleCore.Model BuildModel(BuildingData data)
        {
            var model = new GridNodeRuleCore.Model();
            var xPairs = new List<KeyValuePair<string, double>>();
            var yPairs = new List<KeyValuePair<string, double>>();
            // Grid lines with no label, or with an axis other than X or Y, are skipped. Each kept
            // line passes its label and Span to the axis builder.
            foreach (var g in data.Grids ?? new List<GridLine>())
            {
                if (g == null || string.IsNullOrWhiteSpace(g.Label)) continue;
                if (string.Equals(g.Axis, "X", StringComparison.OrdinalIgnoreCase)) xPairs.Add(new KeyValuePair<string, double>(g.Label, g.Span));
                else if (string.Equals(g.Axis, "Y", StringComparison.OrdinalIgnoreCase)) yPairs.Add(new KeyValuePair<string, double>(g.Label, g.Span));
            }
            // The axes must be built here because the area parsing below looks up labels in
            // model.X and model.Y.
            model.X = MB_GridGeometry.BuildAxisNaturalOrder(xPairs);
            model.Y = MB_GridGeometry.BuildAxisNaturalOrder(yPairs);

            // The loop counter is used instead of foreach so that the location keeps the node's
            // position in Grid_Nodes. Skipped null entries do not shift the indices of later
            // nodes.
            for (int i = 0; i < data.Grid_Nodes.Count; i++)
            {
                var n = data.Grid_Nodes[i];
                if (n == null) continue;
                model.Nodes.Add(new GridNodeRuleCore.NodeEntry
                {
                    XLabel = n.X_Label,
                    YLabel = n.Y_Label,
                    OffsetX = n.Offset_X,
                    OffsetY = n.Offset_Y,
                    Location = $"Grid_Nodes[{i}] {MB_GridGeometry.ComposeNodeKey(n.X_Label, n.Y_Label)}",
                });
            }

            // スラブ（非空洞）を参照ベイと q-lint 対象として登録する。
            foreach (var sb in data.Layout_Slab ?? new List<LayoutSlab>())
            {
                if (sb == null || sb.Is_Void) continue;
                string loc = $"Layout_Slab[{sb.Instance_ID}] {sb.Floor}/{sb.Area_Code}";
                AddArea(model, sb.Area_Code, loc);
                AddQualityArea(model, sb.Area_Code, loc, hasBeams: false, beamsSpanU: false, division: 0);
            }

            // 二次梁の方向と分割数を q-lint へ渡す。Direction='X' を U 方向とみなす。
            foreach (var bm in data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>())
            {
                if (bm == null || bm.Is_Void) continue;
                string loc = $"Layout_SecondaryBeam[{bm.Instance_ID}] {bm.Floor}/{bm.Area_Code}";
                AddArea(model, bm.Area_Code, loc);
                string dir = bm.Direction?.Trim();
                // Only a direction of X or Y counts as having beams, and only X sets beamsSpanU.
                // For example, direction "y" gives hasBeams true and beamsSpanU false, while a
                // blank direction gives both false.
                bool hasBeams = string.Equals(dir, "X", StringComparison.OrdinalIgnoreCase) || string.Equals(dir, "Y", StringComparison.OrdinalIgnoreCase);
                bool beamsSpanU = string.Equals(dir, "X", StringComparison.OrdinalIgnoreCase);
                AddQualityArea(model, bm.Area_Code, loc, hasBeams: hasBeams, beamsSpanU: beamsSpanU, division: bm.Division);
            }

            // 床開口は q-lint 対象としてのみ登録する。
            foreach (var op in data.Layout_SlabOpening ?? new List<LayoutSlabOpening>())
            {
                // Openings are linted but not added to ReferencedBays.
                if (op == null || op.Is_Void) continue;
                AddQualityArea(model, op.Area_Code, $"Layout_SlabOpening[{op.Instance_ID}] {op.Floor}/{op.Area_Code}", hasBeams: false, beamsSpanU: false, division: 0);
            }

            // マット基礎を参照ベイと q-lint 対象として登録する。
            foreach (var mf in data.Layout_MatFoundation ?? new List<LayoutMatFoundation>())
            {
                if (mf == null || mf.Is_Void) continue;
                string loc = $"Layout_MatFoundation[{mf.Instance_ID}] {mf.Floor}/{mf.Area_Code}";
                AddArea(model, mf.Area_Code, loc);
                AddQualityArea(model, mf.Area_Code, loc, hasBeams: false, beamsSpanU: false, division: 0);
            }

            return model;
        }

        /// <summary>
        /// Returns index bounds in which x0 ≤ x1 and y0 ≤ y1, or false. It fails on a blank or
        /// malformed code, on a label the axes do not know, or on an area narrower than one bay.
        /// For example, if X1 and X3 map to 0 and 2 and Y1 and Y2 map to 0 and 1, then "X3Y2-X1Y1"
        /// yields x0=0, x1=2, y0=0, y1=1.
        /// </summary>
        private static bool TryParseArea(GridNodeRuleCore.Model m, string areaCode, out int x0, out int y0, out int x1, out int y1)
        {
            x0 = y0 = x1 = y1 = 0;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            var match = _areaRe.Match(areaCode.Trim());
            if (!match.Success) return false;
            if (!m.X.TryGetIndex(match.Groups[1].Value, out x0)) return false;
            if (!m.Y.TryGetIndex(match.Groups[2].Value, out y0)) return false;
            if (!m.X.TryGetIndex(match.Groups[3].Value, out x1)) return false;
            if (!m.Y.TryGetIndex(match.Groups[4].Value, out y1)) return false;
            // Swapping lets an area be written from either corner.
            if (x1 < x0) { int t = x0; x0 = x1; x1 = t; }
            if (y1 < y0) { int t = y0; y0 = y1; y1 = t; }
            // Zero width in either direction fails. For example, "X1Y1-X1Y2" is rejected, so it is
            // neither referenced nor linted.
            return (x1 - x0) >= 1 && (y1 - y0) >= 1;
        }

        private static void AddArea(GridNodeRuleCore.Model m, string areaCode, string location)
        {
            if (!TryParseArea(m, areaCode, out int x0, out int y0, out int x1, out int y1)) return;
            // Each bay is marked by its lower-left indices. With the bounds 0..2 and 0..1, this
            // adds bays (0,0) and (1,0). A HashSet-like collection would ignore a bay that is
            // listed twice, but ReferencedBays is not shown.
            for (int i = x0; i < x1; i++)
                for (int j = y0; j < y1; j++)
                    m.ReferencedBays.Add((i, j));
            // Areas spanning more than one bay in either direction are also recorded with their
            // location. The 2×1 example above is recorded; a 1×1 area is not.
            if ((x1 - x0) > 1 || (y1 - y0) > 1) m.MultiBayAreas.Add((x0, y0, x1, y1, location));
        }

        /// <summary>
        /// Records the parsed bounds, the trimmed code and the beam details for linting. An area
        /// code that does not parse is dropped without a message.
        /// </summary>
        private static void AddQualityArea(GridNodeRuleCore.Model m, string areaCode, string location, bool hasBeams, bool beamsSpanU, int division)
        {
            if (!TryParseArea(m, areaCode, out int x0, out int y0, out int x1, out int y1)) return;
            m.QualityAreas.Add(new GridNodeRuleCore.QualityArea
            {
                X0 = x0,
                Y0 = y0,
                X1 = x1,
                Y1 = y1,
                AreaCode = areaCode.Trim(),
                Location = location,
                HasBeams = hasBeams,
                BeamsSpanU = beamsSpanU,
                Division = division,
            });
        }
    }
}
