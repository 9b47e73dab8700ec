/*
 * Checks the Justification value on main, secondary, tertiary and cantilever beam rows and on
 * brace rows, and yields one error for each bad value. Each layout list is scanned in a fixed
 * order, and a missing list is skipped. IsValid makes the pass or fail decision against one shared
 * set, and Invalid builds the error with a location naming the row or span. Messages are produced
 * lazily, so no check runs until the caller enumerates the result.
 */
using System.Collections.Generic;
using DalviZo.Core.Localization;
using DalviZo.Data;

// Beam/Brace Layout の Justification 値を検証する。
// 許容値: Top / Center / Bottom。null/空白は default として許容。
namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Justification is checked only on rows that are not void. For secondary and tertiary beams,
    /// it is checked per span.
    /// </summary>
    public class Rule_Justification_Valid : IValidationRule
    {
        /// <summary>
        /// Built once and only read afterwards. The comparer ignores case, so "top" and "TOP" both
        /// match Top.
        /// </summary>
        private static readonly HashSet<string> _allowed = new HashSet<string>(
            new[] { "Top", "Center", "Bottom" },
            System.StringComparer.OrdinalIgnoreCase);

        public string RuleName => "Justification_Valid";

        public string Description =>
            "Layout の Justification 値 (Top/Center/Bottom) が enum 範囲内であることを検証する。対象: MainBeam / SecondaryBeam.Spans / TertiaryBeam.Spans / CantileverBeam / Brace。null/空白は default 扱いで Pass。";

        public string Category => "Schema";

        /// <summary>
        /// Messages come out in this order: main, secondary, tertiary, cantilever, then brace.
        /// Within each list they follow list order. A null data object gives no messages.
        /// </summary>
        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data == null) yield break;

            if (data.Layout_MainBeam != null)
            {
                foreach (var row in data.Layout_MainBeam)
                {
                    // Null rows are skipped without a message, the same as void rows.
                    if (row == null || row.Is_Void) continue;
                    if (!IsValid(row.Justification))
                        yield return Invalid(row.Justification, $"Layout_MainBeam[{row.Instance_ID}] (Floor={row.Floor}, {row.Start_Grid}→{row.End_Grid})");
                }
            }

            if (data.Layout_SecondaryBeam != null)
            {
                foreach (var sb in data.Layout_SecondaryBeam)
                {
                    // A beam with no Spans list is skipped without any message.
                    if (sb == null || sb.Is_Void || sb.Spans == null) continue;
                    foreach (var span in sb.Spans)
                    {
                        // Null span entries are skipped. The location uses the span's own
                        // Span_Index, not its position in the list.
                        if (span == null) continue;
                        if (!IsValid(span.Justification))
                            yield return Invalid(span.Justification, $"Layout_SecondaryBeam[{sb.Instance_ID}].Spans[Span_Index={span.Span_Index}]");
                    }
                }
            }

            if (data.Layout_TertiaryBeam != null)
            {
                foreach (var tb in data.Layout_TertiaryBeam)
                {
                    // As with secondary beams, a tertiary beam with no Spans list gives no
                    // message.
                    if (tb == null || tb.Is_Void || tb.Spans == null) continue;
                    foreach (var span in tb.Spans)
                    {
                        if (span == null) continue;
                        if (!IsValid(span.Justification))
                            yield return Invalid(span.Justification, $"Layout_TertiaryBeam[{tb.Instance_ID}].Spans[Span_Index={span.Span_Index}]");
                    }
                }
            }

            if (data.Layout_CantileverBeam != null)
            {
                foreach (var row in data.Layout_CantileverBeam)
                {
                    if (row == null || row.Is_Void) continue;
                    // Cantilever rows have a single base grid, so the location shows Base instead
                    // of a start-to-end grid pair.
                    if (!IsValid(row.Justification))
                        yield return Invalid(row.Justification, $"Layout_CantileverBeam[{row.Instance_ID}] (Floor={row.Floor}, Base={row.Base_Grid})");
                }
            }

            if (data.Layout_Brace != null)
            {
                foreach (var row in data.Layout_Brace)
                {
                    if (row == null || row.Is_Void) continue;
                    if (!IsValid(row.Justification))
                        yield return Invalid(row.Justification, $"Layout_Brace[{row.Instance_ID}] (Floor={row.Floor}, {row.Start_Grid}→{row.End_Grid})");
                }
            }
        }

        private static bool IsValid(string value)
        {
            // A null or blank value counts as valid. Otherwise the trimmed value must be Top,
            // Center or Bottom, ignoring case.
            if (string.IsNullOrWhiteSpace(value)) return true;
            // For example, " center " trims to "center" and matches Center, while "Middle" fails
            // and is reported as given, untrimmed.
            return _allowed.Contains(value.Trim());
        }

        /// <summary>
        /// The message repeats the location in its text as well as in Location.
        /// </summary>
        private static ValidationMessage Invalid(string value, string location) => new ValidationMessage
        {
            Location = location,
            Severity = ValidationSeverity.Error,
            Message  = Lang.Get("rule.justification.invalid", value, location)
        };
    }
}
