/*
 * Checks that each beam point load and beam line load can be tied to a parent beam in the layout
 * and to an entry in the matching load catalog. Both load lists run through the shared
 * ValidateBeamLoadParent helper, which picks a lookup by parent member type. The Load_ID is then
 * looked up in a case-insensitive set built once from the point or line catalog. For each load,
 * parent messages are yielded before Load_ID messages. Every message has Error severity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

// BeamLoad の親 Beam 解決整合性検証。
// 対象: Layout_BeamPointLoad (集中荷重) / Layout_BeamLineLoad (等変分布荷重)。
// 親 Beam の解決と Load_ID のカタログ参照の双方で妥当性を確認する。
//
// Parent_Member_Type ごとに Parent_Span_Index の必須性を分岐:
//  * MainBeam       : Index 不要
//  * SecondaryBeam  : Index 必須 (スパン範囲内であること)
//  * CantileverBeam : Index 不要
//  * TertiaryBeam   : Index 必須
namespace DalviZo.Core.Validation.Rules
{
    public class Rule_BeamLoad_ParentResolution : IValidationRule
    {
        public string RuleName => "BeamLoad_ParentResolution";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data == null) yield break;

            // The IDs are gathered once per call and compared ignoring case. A null catalog gives
            // an empty set, so every non-blank Load_ID in that list is reported as not found.
            var pointLoadIds = new HashSet<string>(
                (data.Catalog_PointLoad ?? new List<PointLoadCatalog>()).Select(c => c.Load_ID),
                StringComparer.OrdinalIgnoreCase);

            var lineLoadIds = new HashSet<string>(
                (data.Catalog_LineLoad ?? new List<LineLoadCatalog>()).Select(c => c.Load_ID),
                StringComparer.OrdinalIgnoreCase);

            // --- Layout_BeamPointLoad ---
            if (data.Layout_BeamPointLoad != null)
            {
                foreach (var load in data.Layout_BeamPointLoad)
                {
                    var location = $"Layout_BeamPointLoad[{load.Instance_ID}]";

                    // Parent errors and a Load_ID error can both appear for the same load. The
                    // parent check does not stop the catalog check.
                    foreach (var msg in ValidateBeamLoadParent(
                        data, load.Parent_Member_Type, load.Floor,
                        load.Start_Grid, load.End_Grid, load.Parent_Span_Index, location))
                        yield return msg;

                    // The blank test comes first, so a missing or whitespace-only ID gets
                    // loadid_empty rather than a not-found message.
                    if (string.IsNullOrWhiteSpace(load.Load_ID))
                    {
                        yield return new ValidationMessage
                        {
                            Location = location,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.beamload.loadid_empty")
                        };
                    }
                    else if (!pointLoadIds.Contains(load.Load_ID))
                    {
                        yield return new ValidationMessage
                        {
                            Location = location,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.beamload.pointload_not_found", load.Load_ID)
                        };
                    }
                }
            }

            // --- Layout_BeamLineLoad ---
            if (data.Layout_BeamLineLoad != null)
            {
                // Line loads follow the same steps as point loads, but their IDs are checked
                // against the line-load catalog set.
                foreach (var load in data.Layout_BeamLineLoad)
                {
                    var location = $"Layout_BeamLineLoad[{load.Instance_ID}]";

                    foreach (var msg in ValidateBeamLoadParent(
                        data, load.Parent_Member_Type, load.Floor,
                        load.Start_Grid, load.End_Grid, load.Parent_Span_Index, location))
                        yield return msg;

                    if (string.IsNullOrWhiteSpace(load.Load_ID))
                    {
                        yield return new ValidationMessage
                        {
                            Location = location,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.beamload.loadid_empty")
                        };
                    }
                    else if (!lineLoadIds.Contains(load.Load_ID))
                    {
                        yield return new ValidationMessage
                        {
                            Location = location,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.beamload.lineload_not_found", load.Load_ID)
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Yields at most one Error describing why the load's parent beam cannot be resolved. Each
        /// case returns with yield break after its checks. The lookups differ by type: main beams
        /// match on floor, start grid and end grid. Secondary beams match on floor and area code
        /// and also need an in-range span index. Cantilever beams match on floor and base grid.
        /// Tertiary beams match on floor only and need a span index.
        /// </summary>
        private static IEnumerable<ValidationMessage> ValidateBeamLoadParent(
            BuildingData data,
            string memberType,
            string floor,
            string startGrid,
            string endGrid,
            int? spanIndex,
            string location)
        {
            // A null type is treated as MainBeam. The switch itself is case-sensitive after
            // trimming, so "mainbeam" or a whitespace-only value falls to the default case.
            var mt = (memberType ?? "MainBeam").Trim();

            switch (mt)
            {
                case "MainBeam":
                    {
                        // All three strings must match ignoring case, and the grid order matters.
                        // A load given as B to A does not match a beam stored as A to B.
                        var beams = (data.Layout_MainBeam ?? new List<LayoutMainBeam>())
                            .Where(b => string.Equals(b.Floor, floor, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(b.Start_Grid, startGrid, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(b.End_Grid, endGrid, StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        if (beams.Count == 0)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.no_main_beam", floor, startGrid, endGrid));
                        }
                        yield break;
                    }

                case "SecondaryBeam":
                    {
                        // The start grid has its hyphens removed and is searched for inside
                        // Area_Code with an ordinal, case-sensitive Contains. For example, start
                        // grid "X1-Y1" becomes "X1Y1" and matches an area code such as
                        // "X1Y1-X2Y2". The end grid only appears in the message.
                        var beams = (data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>())
                            .Where(b => string.Equals(b.Floor, floor, StringComparison.OrdinalIgnoreCase)
                                     && b.Area_Code != null && b.Area_Code.Contains((startGrid ?? "").Replace("-", "")))
                            .ToList();
                        // When no beam matches, the method stops here, so the span index is not
                        // judged against an empty set.
                        if (beams.Count == 0)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.no_sec_beam", floor, startGrid, endGrid));
                            yield break;
                        }
                        if (spanIndex == null)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.span_index_required_sec"));
                            yield break;
                        }
                        // Span_Index が Beam のスパン範囲内にあるかを確認
                        int maxSpans = beams.Max(b => b.Spans?.Count ?? 0);
                        if (spanIndex.Value < 1 || spanIndex.Value > maxSpans)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.span_index_out_of_range", spanIndex, maxSpans));
                        }
                        yield break;
                    }

                case "CantileverBeam":
                    {
                        // Only the start grid is compared, against Base_Grid. The end grid and the
                        // span index play no part here.
                        var beams = (data.Layout_CantileverBeam ?? new List<LayoutCantileverBeam>())
                            .Where(b => string.Equals(b.Floor, floor, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(b.Base_Grid, startGrid, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        if (beams.Count == 0)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.no_cantilever_beam", floor, startGrid));
                        }
                        yield break;
                    }

                case "TertiaryBeam":
                    {
                        // Any tertiary beam on the same floor satisfies the lookup.
                        var beams = (data.Layout_TertiaryBeam ?? new List<LayoutTertiaryBeam>())
                            .Where(b => string.Equals(b.Floor, floor, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                        if (beams.Count == 0)
                        {
                            yield return Err(location, Lang.Get("rule.beamload.no_tertiary_beam", floor));
                            yield break;
                        }
                        // The span index only has to be present. Unlike the secondary case, its
                        // value is not range-checked.
                        if (spanIndex != null) yield break;
                        yield return Err(location, Lang.Get("rule.beamload.span_index_required_tertiary"));
                        yield break;
                    }

                // Any other type, such as an empty string after trimming, is reported using the
                // memberType text as passed in.
                default:
                    yield return Err(location, Lang.Get("rule.beamload.unknown_parent_type", memberType));
                    yield break;
            }
        }

        /// <summary>
        /// Wraps a message with Error severity. Every parent problem in this rule is an error.
        /// </summary>
        private static ValidationMessage Err(string location, string message) => new ValidationMessage
        {
            Location = location,
            Severity = ValidationSeverity.Error,
            Message  = message
        };
    }
}
