/*
 * Checks that each wall opening resolves to a parent wall. An opening with a Parent_Instance_ID
 * must name an existing wall ID. An opening without one must match exactly one wall on floor,
 * start grid and end grid. Unlike the beam rule, there is no range check after the parent is
 * found, and each opening yields at most one Error.
 */
namespace DalviZo.Core.Validation.Rules;

using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

/// <summary>
/// 壁欠損の親解決整合ルール
/// Layout_WallOpening[op].Parent_Instance_ID が指定されている場合、
/// Layout_Wall 上に対応する Instance_ID が存在することを確認する。
/// Parent_Instance_ID が空欄の場合は 階・通り芯 で親壁を検索し、一意に見つかることを確認する。
/// </summary>
public class Rule_WallOpening_ParentResolution : IValidationRule
{
    public string RuleName => "WallOpening_ParentResolution";

    public IEnumerable<ValidationMessage> Validate(BuildingData data)
    {
        if (data?.Layout_WallOpening == null) yield break;
        if (data.Layout_WallOpening.Count == 0) yield break;

        var walls = data.Layout_Wall ?? new List<LayoutWall>();
        // As in the beam rule, blank IDs are skipped and the first of any duplicated IDs is kept.
        // Key comparison is case-sensitive.
        var byGuid = walls
            .Where(w => !string.IsNullOrWhiteSpace(w.Instance_ID))
            .GroupBy(w => w.Instance_ID)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var op in data.Layout_WallOpening)
        {
            // Location 規約 ("Layout_WallOpening[Instance_ID]") を使用。
            var loc = $"Layout_WallOpening[{op.Instance_ID}]";

            // With an explicit parent ID, only the wall's existence is checked, and the grids and
            // floor are ignored.
            if (!string.IsNullOrWhiteSpace(op.Parent_Instance_ID))
            {
                // ① Instance_ID 指定モード：親壁の存在確認のみ
                if (!byGuid.ContainsKey(op.Parent_Instance_ID))
                {
                    yield return new ValidationMessage
                    {
                        Location = loc,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.wallopening.parent_guid_missing", op.Parent_Instance_ID)
                    };
                }
                continue;
            }

            // ② 空欄モード（旧形式・レガシー経路）：階 ☓通り芯1 ☓通り芯2 で master 上を検索
            var matches = walls
                .Where(w =>
                    string.Equals(w.Floor, op.Floor, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(w.Start_Grid, op.Start_Grid, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(w.End_Grid, op.End_Grid, System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The legacy search compares Start_Grid with Start_Grid and End_Grid with End_Grid. An
            // opening whose grids are in reverse order to its wall's finds no match.
            if (matches.Count == 0)
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Lang.Get("rule.wallopening.parent_no_match", op.Floor, op.Start_Grid, op.End_Grid)
                };
                continue;
            }

            // This is the last check, so no continue is needed. The message carries only the
            // candidate count, not the search keys.
            if (matches.Count > 1)
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Lang.Get("rule.wallopening.parent_ambiguous", matches.Count)
                };
            }
        }
    }
}
