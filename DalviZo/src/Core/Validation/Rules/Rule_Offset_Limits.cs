/*
 * Checks plan offsets against their limits by building one void/offset model with
 * VoidOffsetModelAdapter. VoidOffsetRuleCore runs two evaluations on that model, and their
 * findings are turned into localized messages whose severity comes from IsError.
 */
using System.Collections.Generic;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Rule_Offset_Limits
    /// 平面オフセットの上限検証（判定は VoidOffsetRuleCore）。
    /// </summary>
    public class Rule_Offset_Limits : IValidationRule
    {
        public string RuleName => "Offset_Limits";
        public string Description => "平面オフセットの上限検証（区画交差 Error・推奨上限 Warning・内部部材の解析乖離通知）";
        public string Category => "Physics";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            // Unlike the sibling rules, this runs even when layout lists are empty; only null data
            // stops it.
            if (data == null) yield break;
            var model = VoidOffsetModelAdapter.Build(data);
            // Offset inputs are built separately from the model and are used only by the limit
            // check.
            var inputs = VoidOffsetModelAdapter.BuildOffsetInputs(data);
            // All offset-limit findings are yielded before any internal-offset findings.
            foreach (var f in VoidOffsetRuleCore.EvaluateOffsetLimits(model, inputs))
                yield return new ValidationMessage
                {
                    Location = f.Location, Severity = f.IsError ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    Message = Lang.Get(f.MessageKey, f.Args)
                };
            // This second pass reads only the model, not the offset inputs.
            foreach (var f in VoidOffsetRuleCore.EvaluateInternalOffsetRule(model))
                yield return new ValidationMessage
                {
                    Location = f.Location, Severity = f.IsError ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    Message = Lang.Get(f.MessageKey, f.Args)
                };
        }
    }
}
