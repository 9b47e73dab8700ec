/*
 * Checks each entry of Layout_BeamLineLoad for a usable range and lazily yields one Error message
 * for each broken rule. The start and end are judged separately. A single load with a negative
 * start and a non-positive end therefore yields two messages.
 */
using System.Collections.Generic;
using DalviZo.Core.Localization;
using DalviZo.Data;

// 等変分布荷重 (Layout_BeamLineLoad) のレンジ妥当性検証。
namespace DalviZo.Core.Validation.Rules
{
    public class Rule_BeamLineLoad_RangeValid : IValidationRule
    {
        public string RuleName => "BeamLineLoad_RangeValid";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            // A null model, a null list or an empty list yields nothing instead of failing.
            if (data?.Layout_BeamLineLoad == null) yield break;
            if (data.Layout_BeamLineLoad.Count == 0) yield break;

            foreach (var load in data.Layout_BeamLineLoad)
            {
                // Every message for this load carries the same location, built from its
                // Instance_ID.
                var location = $"Layout_BeamLineLoad[{load.Instance_ID}]";

                // Range_Start は 0 以上 (0 は始点を含む)。負値のみエラー。
                if (load.Range_Start < 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.beamlineload.range_start_negative", load.Range_Start)
                    };
                }

                // Range_End は > 0 かつ > Range_Start
                if (load.Range_End <= 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.beamlineload.range_end_zero", load.Range_End)
                    };
                }
                else if (load.Range_End <= load.Range_Start)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.beamlineload.range_end_less_than_start", load.Range_End, load.Range_Start)
                    };
                }
            }
        }
    }
}
