/*
 * Requires each slab opening's Floor and Area_Code to match at least one Layout_Slab or
 * Layout_SecondaryBeam entry. Both fields are compared case-insensitively. Each opening without a
 * parent gets one error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Rule_SlabOpening_ParentResolution
    /// 各開口の (Floor, Area_Code) が Layout_Slab もしくは Layout_SecondaryBeam のいずれかに一致することを検証する。
    /// </summary>
    public class Rule_SlabOpening_ParentResolution : IValidationRule
    {
        public string RuleName => "SlabOpening_ParentResolution";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data?.Layout_SlabOpening == null || data.Layout_SlabOpening.Count == 0) yield break;

            // Null lists are treated as empty, so when both are null every opening is reported.
            var slabs = data.Layout_Slab ?? new List<LayoutSlab>();
            var secBeams = data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>();

            foreach (var op in data.Layout_SlabOpening)
            {
                string location = $"Layout_SlabOpening[{op.Instance_ID}]";

                // This is a linear scan for each opening. Is_Void is not checked on either the
                // opening or the parent, so a void slab still counts as a parent.
                bool foundInSlab = slabs.Any(s =>
                    string.Equals(s.Floor, op.Floor, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.Area_Code, op.Area_Code, StringComparison.OrdinalIgnoreCase));
                bool foundInSecBeam = secBeams.Any(sb =>
                    string.Equals(sb.Floor, op.Floor, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(sb.Area_Code, op.Area_Code, StringComparison.OrdinalIgnoreCase));

                // Matching either source is enough, and the message reports the opening's Floor
                // and Area_Code.
                if (!foundInSlab && !foundInSecBeam)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Error,
                        Message  = Lang.Get("rule.slabopening.no_parent_area", op.Floor, op.Area_Code)
                    };
                }
            }
        }
    }
}
