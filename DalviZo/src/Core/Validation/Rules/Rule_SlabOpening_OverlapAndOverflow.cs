/*
 * Checks the size of each slab opening, then looks for overlapping openings within the same floor
 * and area. All openings get the width and depth checks first. Then openings that are not void and
 * have positive size are grouped by Floor and Area_Code and compared pair by pair as centred,
 * axis-aligned rectangles.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Rule_SlabOpening_OverlapAndOverflow
    /// 開口寸法の妥当性、および同一 (Floor, Area_Code) 内の開口同士の重複を検証する。
    /// </summary>
    public class Rule_SlabOpening_OverlapAndOverflow : IValidationRule
    {
        public string RuleName => "SlabOpening_OverlapAndOverflow";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data?.Layout_SlabOpening == null || data.Layout_SlabOpening.Count == 0) yield break;

            // Width and depth are checked independently, so one opening can give two errors. Void
            // openings are checked here as well.
            foreach (var op in data.Layout_SlabOpening)
            {
                string location = $"Layout_SlabOpening[{op.Instance_ID}]";
                if (op.Width <= 0)
                    yield return new ValidationMessage { Location = location, Severity = ValidationSeverity.Error, Message = Lang.Get("rule.opening.width_invalid", op.Width) };
                if (op.Depth <= 0)
                    yield return new ValidationMessage { Location = location, Severity = ValidationSeverity.Error, Message = Lang.Get("rule.opening.depth_invalid", op.Depth) };
            }

            // 同一 (Floor, Area_Code) グループ内で開口同士の重複をペアワイズチェック
            var grouped = data.Layout_SlabOpening
                .Where(op => !op.Is_Void && op.Width > 0 && op.Depth > 0)
                .GroupBy(op => $"{op.Floor}|{op.Area_Code}");

            // The group key joins Floor and Area_Code exactly, so the grouping here is
            // case-sensitive.
            foreach (var group in grouped)
            {
                var openings = group.ToList();
                for (int i = 0; i < openings.Count; i++)
                {
                    // Starting j at i+1 tests each unordered pair once. For example, 3 openings
                    // give 3 pairs, and each overlapping pair gives one error naming both IDs.
                    for (int j = i + 1; j < openings.Count; j++)
                    {
                        if (RectanglesOverlap(openings[i], openings[j]))
                        {
                            yield return new ValidationMessage
                            {
                                Location = $"Layout_SlabOpening[{openings[i].Instance_ID}] / [{openings[j].Instance_ID}]",
                                Severity = ValidationSeverity.Error,
                                Message  = Lang.Get("rule.slabopening.overlap", openings[i].Floor, openings[i].Area_Code)
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds each rectangle as the centre plus or minus half the width (X) and half the depth
        /// (Y). The strict &gt; means shared edges do not count. For example, a centred at X 0 with
        /// width 2 spans -1..1, b centred at X 2 with width 2 spans 1..3, and 1 &gt; 1 is false, so
        /// there is no overlap.
        /// </summary>
        private static bool RectanglesOverlap(LayoutSlabOpening a, LayoutSlabOpening b)
        {
            double aMinX = a.Center_X - a.Width / 2;
            double aMaxX = a.Center_X + a.Width / 2;
            double aMinY = a.Center_Y - a.Depth / 2;
            double aMaxY = a.Center_Y + a.Depth / 2;

            double bMinX = b.Center_X - b.Width / 2;
            double bMaxX = b.Center_X + b.Width / 2;
            double bMinY = b.Center_Y - b.Depth / 2;
            double bMaxY = b.Center_Y + b.Depth / 2;

            return aMaxX > bMinX && bMaxX > aMinX && aMaxY > bMinY && bMaxY > aMinY;
        }
    }
}
