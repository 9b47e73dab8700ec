/*
 * Checks wall openings for bad sizes or offsets and for overlapping pairs within one parent wall,
 * lazily yielding error messages. Openings are grouped by parent wall. Every opening in a group
 * gets its own attribute checks, and every pair of non-void openings with positive width is then
 * tested for overlap on both axes. Null data or an empty opening list yields nothing.
 */
namespace DalviZo.Core.Validation.Rules;

using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

/// <summary>
/// 壁欠損の配置整合ルール
/// (A) 欠損は Width &gt; 0 / Height &gt; 0 / Offset_From_Start ≥ 0 であること
/// (B) 同一親壁内で水平・垂直の両方で重なる欠損対が無いこと（Is_Void=FALSE かつ Width &gt; 0 のもの）
/// </summary>
public class Rule_WallOpening_OverlapAndOverflow : IValidationRule
{
    public string RuleName => "WallOpening_OverlapAndOverflow";

    /// <summary>
    /// Being an iterator, this method does no work until the caller enumerates the result.
    /// </summary>
    public IEnumerable<ValidationMessage> Validate(BuildingData data)
    {
        if (data?.Layout_WallOpening == null) yield break;
        if (data.Layout_WallOpening.Count == 0) yield break;

        // Parent_Instance_ID を親壁キーとし、空なら `Floor|Start_Grid|End_Grid` に倒して親壁単位に集約する。
        var byParentKey = data.Layout_WallOpening
            .GroupBy(op => string.IsNullOrWhiteSpace(op.Parent_Instance_ID)
                ? $"{op.Floor}|{op.Start_Grid}|{op.End_Grid}"
                : op.Parent_Instance_ID);

        foreach (var group in byParentKey)
        {
            // 重なり判定の対象（Is_Void=FALSE かつ Width > 0）
            var openings = group.Where(op => !op.Is_Void && op.Width > 0).ToList();

            // 個別属性チェック
            foreach (var op in group)
            {
                // Void openings are checked here too. One opening can fail several checks and then
                // gets one message per failed check under this same location, up to three.
                var location = $"Layout_WallOpening[{op.Instance_ID}]";
                if (op.Width <= 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.opening.width_invalid", op.Width)
                    };
                }
                if (op.Height <= 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.opening.height_invalid", op.Height)
                    };
                }
                if (op.Offset_From_Start < 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.opening.offset_from_start_negative", op.Offset_From_Start)
                    };
                }
            }

            // 水平・垂直の重なり判定は同一親壁内の全対
            var ordered = openings.OrderBy(op => op.Offset_From_Start).ToList();
            // Comparing every pair gives n(n-1)/2 tests, so four openings give six; with fewer
            // than two openings the loop body never runs.
            for (int i = 0; i < ordered.Count - 1; i++)
            for (int j = i + 1; j < ordered.Count; j++)
            {
                var a = ordered[i];
                var b = ordered[j];

                // 水平範囲の重なり
                double aRight = a.Offset_From_Start + a.Width;
                // Because the list is sorted by offset, b never starts left of a, so comparing a's
                // right edge with b's left edge is enough to detect horizontal overlap.
                double bLeft = b.Offset_From_Start;
                // Strict comparison means openings that only touch do not overlap: offset 0 with
                // width 1 against offset 1 is not an error.
                bool horizontalOverlap = aRight > bLeft;

                // 垂直範囲の重なり（FL からの高さ帯）
                double aBottom = a.Sill_Height_From_FL;
                // For example, sill 900 with height 1200 spans 900 to 2100; against sill 0 with
                // height 2000 (0 to 2000), 2100 > 0 and 2000 > 900, so the bands overlap.
                double aTop = a.Sill_Height_From_FL + a.Height;
                double bBottom = b.Sill_Height_From_FL;
                double bTop = b.Sill_Height_From_FL + b.Height;
                // Vertical bands also overlap only strictly: sill 0 with height 2 against sill 2
                // gives no overlap.
                bool verticalOverlap = aTop > bBottom && bTop > aBottom;

                // Only a pair overlapping on both axes is an error, so openings side by side or
                // stacked one above the other pass.
                if (horizontalOverlap && verticalOverlap)
                {
                    // One message covers the pair and is reported at both instance IDs.
                    yield return new ValidationMessage
                    {
                        Location = $"Layout_WallOpening[{a.Instance_ID}] / [{b.Instance_ID}]",
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.wallopening.overlap")
                    };
                }
            }
        }
    }
}
