/*
 * Checks that the metadata's Design_Phase, when set, is one of four accepted phase names. It
 * yields at most one Error. Missing metadata and a blank phase are both accepted.
 */
using System;
using System.Collections.Generic;
using DalviZo.Core.Localization;
using DalviZo.Data;

// BuildingData.Metadata.Design_Phase の値検証。
// スキーマは free-form string なので、ランタイムで enum に照合して未知値を検出する。
namespace DalviZo.Core.Validation.Rules
{
    public class Rule_DesignPhase_Valid : IValidationRule
    {
        public string RuleName => "DesignPhase_Valid";

        public string Description =>
            "Building_Metadata.Design_Phase が許容 enum (SchematicDesign / AnalysisIteration / Converged / PhysicalDetailing) 内であることを検証する。Speckle export mode の推奨判定にも影響。";

        public string Category => "Schema";

        /// <summary>
        /// The set ignores case, so "converged" and "CONVERGED" are both accepted.
        /// </summary>
        private static readonly HashSet<string> _allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SchematicDesign",
            "AnalysisIteration",
            "Converged",
            "PhysicalDetailing"
        };

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data?.Metadata == null) yield break;

            string value = data.Metadata.Design_Phase;
            if (string.IsNullOrWhiteSpace(value)) yield break; // 未指定は許容

            // The value is trimmed before lookup, so " Converged " passes. The error message
            // quotes the value as stored, before trimming.
            if (_allowed.Contains(value.Trim())) yield break;

            yield return new ValidationMessage
            {
                Location = "Building_Metadata.Design_Phase",
                Severity = ValidationSeverity.Error,
                Message  = Lang.Get("rule.design_phase.invalid", value)
            };
        }
    }
}
