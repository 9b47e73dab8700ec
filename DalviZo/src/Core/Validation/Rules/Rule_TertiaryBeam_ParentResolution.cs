/*
 * Checks that each tertiary beam can be tied to exactly one secondary beam and that its
 * Parent_Span_Index fits that parent. A beam with a Parent_Instance_ID is looked up in an index
 * built from the secondary beams. A beam without one is matched on floor, area code and direction.
 * Each tertiary beam yields at most one Error. Messages are produced lazily, so nothing is checked
 * until the caller enumerates the result.
 */
namespace DalviZo.Core.Validation.Rules;

using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

/// <summary>
/// 小梁の親解決整合ルール
/// Layout_TertiaryBeam[tb].Parent_Instance_ID が指定されている場合、
/// Layout_SecondaryBeam 上に対応する Instance_ID が存在することを確認する。
/// Parent_Instance_ID が空欄の場合は 階・エリア・方向 で親材を検索し、一意に見つかることを確認する。
/// Parent_Span_Index は、解決できた親材の Spans.Count + 1 (大梁 3 スパンなら最大 4=column) を超えてはならない。
/// </summary>
public class Rule_TertiaryBeam_ParentResolution : IValidationRule
{
    public string RuleName => "TertiaryBeam_ParentResolution";

    public IEnumerable<ValidationMessage> Validate(BuildingData data)
    {
        if (data?.Layout_TertiaryBeam == null) yield break;
        if (data.Layout_TertiaryBeam.Count == 0) yield break;

        var secondaryBeams = data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>();
        // The index is built once before the loop and skips blank IDs. When an ID appears more
        // than once, the first row in list order wins and the later rows are ignored. Keys use the
        // default case-sensitive comparer, unlike the case-insensitive legacy search below.
        var byGuid = secondaryBeams
            .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
            .GroupBy(sb => sb.Instance_ID)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var tb in data.Layout_TertiaryBeam)
        {
            // Location 規約 ("Layout_TertiaryBeam[Instance_ID]") を使用。
            var loc = $"Layout_TertiaryBeam[{tb.Instance_ID}]";

            // A non-blank parent ID takes precedence, so Floor, Parent_Area_Code and
            // Parent_Direction are not consulted on this path.
            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID))
            {
                // ① Instance_ID 指定モード：親材の存在確認とスパン番号の範囲確認
                if (!byGuid.TryGetValue(tb.Parent_Instance_ID, out var parent))
                {
                    yield return new ValidationMessage
                    {
                        Location = loc,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.tertiary.parent_guid_missing", tb.Parent_Instance_ID)
                    };
                    continue;
                }

                // A null Spans list counts as zero spans, so that parent rejects every index in
                // the check below.
                int parentSpanCount = parent.Spans?.Count ?? 0;
                // The allowed range is 1 to spanCount+1 inclusive. For example, a 3-span parent
                // accepts 1 through 4 and rejects 0 and 5.
                if (parentSpanCount == 0 ||
                    tb.Parent_Span_Index < 1 ||
                    tb.Parent_Span_Index > parentSpanCount + 1)
                {
                    yield return new ValidationMessage
                    {
                        Location = loc,
                        Severity = ValidationSeverity.Error,
                        Message = Lang.Get("rule.tertiary.span_index_out_of_range", tb.Parent_Span_Index, parentSpanCount + 1, parent.Instance_ID)
                    };
                }
                // This skips the legacy search even when the index was valid.
                continue;
            }

            // ② 空欄モード（旧形式・レガシー経路）：階 ☓エリア ☓方向 で master 上を検索
            var matches = secondaryBeams
                .Where(sb =>
                    string.Equals(sb.Floor, tb.Floor, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sb.Area_Code, tb.Parent_Area_Code, System.StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sb.Direction, tb.Parent_Direction, System.StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The search above scans every secondary beam for every tertiary beam, including rows
            // with blank IDs. string.Equals treats two nulls as equal, so null fields on both
            // sides still match. No match ends the checks for this beam.
            if (matches.Count == 0)
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Lang.Get("rule.tertiary.parent_no_match", tb.Floor, tb.Parent_Area_Code, tb.Parent_Direction)
                };
                continue;
            }

            // Several candidates also end the checks, and the span index is then never validated.
            if (matches.Count > 1)
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Lang.Get("rule.tertiary.parent_ambiguous", matches.Count, tb.Floor, tb.Parent_Area_Code, tb.Parent_Direction, tb.Parent_Span_Index)
                };
                continue;
            }

            // Exactly one candidate remains, so the same 1..spanCount+1 rule used in the ID path
            // applies here.
            var parentSb = matches[0];
            int parentSb_SpanCount = parentSb.Spans?.Count ?? 0;
            if (parentSb_SpanCount == 0 ||
                tb.Parent_Span_Index < 1 ||
                tb.Parent_Span_Index > parentSb_SpanCount + 1)
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Lang.Get("rule.tertiary.span_index_out_of_range", tb.Parent_Span_Index, parentSb_SpanCount + 1, parentSb.Instance_ID)
                };
            }
        }
    }
}
