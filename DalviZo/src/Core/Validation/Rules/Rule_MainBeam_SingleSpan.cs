/*
 * Warns about main beams that run along one grid line but span more than one bay. Grid labels are
 * put in order for each axis by their Distance value. Each beam's start and end intersections are
 * split into an X label and a Y label. When exactly one axis differs, the rule compares the
 * positions of the two labels in that axis's ordered list. Beams that are void, cannot be parsed,
 * or name labels missing from the grid list produce no message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Has a RuleName only; it has no Description or Category members.
    /// </summary>
    public class Rule_MainBeam_SingleSpan : IValidationRule
    {
        public string RuleName => "MainBeam_SingleSpan";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            // Yields nothing when there are no main beams. When Grids is null, both label lists
            // below are empty, so FindIndex returns -1 and no beam is reported.
            if (data?.Layout_MainBeam == null || data.Layout_MainBeam.Count == 0) yield break;

            // グリッド通り芯ラベル一覧（軸ごと・Distance 昇順＝通りの並び順）
            List<string> xLabels = data.Grids?
                .Where(g => g.Axis == "X")
                .OrderBy(g => g.Distance)
                .Select(g => g.Label)
                .ToList()
                ?? new List<string>();
            // A label's index in this list is its position along the axis. For example, Y grids at
            // Distance 0, 6000 and 12000 labelled Y1, Y2 and Y3 get indexes 0, 1 and 2.
            List<string> yLabels = data.Grids?
                .Where(g => g.Axis == "Y")
                .OrderBy(g => g.Distance)
                .Select(g => g.Label)
                .ToList()
                ?? new List<string>();

            foreach (var b in data.Layout_MainBeam)
            {
                // Void beams and null entries are skipped before any label checks.
                if (b == null || b.Is_Void) continue;
                if (string.IsNullOrEmpty(b.Start_Grid) || string.IsNullOrEmpty(b.End_Grid)) continue;
                // Both ends must split cleanly into two labels; otherwise the beam is ignored and
                // no message is given.
                if (!TrySplitGrid(b.Start_Grid, out string startX, out string startY)) continue;
                if (!TrySplitGrid(b.End_Grid, out string endX, out string endY)) continue;

                // Labels are compared case-insensitively, the same way FindIndex matches them
                // below.
                bool sameX = string.Equals(startX, endX, StringComparison.OrdinalIgnoreCase);
                bool sameY = string.Equals(startY, endY, StringComparison.OrdinalIgnoreCase);

                // 両軸とも異なる＝斜め（GridResolver が座標直指定で解決する斜め梁）は意図的な設計のため対象外
                if (sameX && sameY) continue;

                // A beam whose labels differ on both axes matches neither this branch nor the
                // next, so it yields no message.
                if (sameX && !sameY)
                {
                    // X が同値で Y が異なる → 複数スパン Y 連続疑い
                    int iStart = yLabels.FindIndex(l => string.Equals(l, startY, StringComparison.OrdinalIgnoreCase));
                    int iEnd   = yLabels.FindIndex(l => string.Equals(l, endY,   StringComparison.OrdinalIgnoreCase));
                    // Adjacent grid lines give a difference of 1 and pass. For example, A-Y1→A-Y3
                    // gives indexes 0 and 2, a difference of 2, and one warning reporting 2 bays.
                    // If labels are duplicated, FindIndex returns the first match.
                    if (iStart >= 0 && iEnd >= 0 && Math.Abs(iStart - iEnd) > 1)
                    {
                        yield return new ValidationMessage
                        {
                            Location = $"Layout_MainBeam[{b.Instance_ID}] {b.Floor}/{b.Start_Grid}→{b.End_Grid}",
                            Severity = ValidationSeverity.Warning,
                            Message  = Lang.Get("rule.mainbeam.multi_bay_y", b.Start_Grid, b.End_Grid, Math.Abs(iStart - iEnd))
                        };
                    }
                }
                else if (!sameX && sameY)
                {
                    // X が異なり Y が同値 → 複数スパン X 連続疑い
                    int iStart = xLabels.FindIndex(l => string.Equals(l, startX, StringComparison.OrdinalIgnoreCase));
                    int iEnd   = xLabels.FindIndex(l => string.Equals(l, endX,   StringComparison.OrdinalIgnoreCase));
                    // Same test along X. For example, X1-B→X4-B with X labels X1..X4 gives a
                    // difference of 3.
                    if (iStart >= 0 && iEnd >= 0 && Math.Abs(iStart - iEnd) > 1)
                    {
                        yield return new ValidationMessage
                        {
                            Location = $"Layout_MainBeam[{b.Instance_ID}] {b.Floor}/{b.Start_Grid}→{b.End_Grid}",
                            Severity = ValidationSeverity.Warning,
                            Message  = Lang.Get("rule.mainbeam.multi_bay_x", b.Start_Grid, b.End_Grid, Math.Abs(iStart - iEnd))
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Splits an "X-Y" intersection on '-' and trims each side. For example, " A - 3 " gives
        /// "A" and "3". "A-3-1" has three parts and "-3" has an empty X part, so both return false.
        /// Labels that contain a hyphen can never be parsed.
        /// </summary>
        private static bool TrySplitGrid(string gridIntersection, out string xLabel, out string yLabel)
        {
            xLabel = null;
            yLabel = null;
            if (string.IsNullOrEmpty(gridIntersection)) return false;

            var parts = gridIntersection.Split('-');
            if (parts.Length != 2) return false;

            xLabel = parts[0].Trim();
            yLabel = parts[1].Trim();
            return !string.IsNullOrEmpty(xLabel) && !string.IsNullOrEmpty(yLabel);
        }
    }
}
