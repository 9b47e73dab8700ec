/*
 * Converts the building data into the void-offset model with VoidOffsetModelAdapter and hands it
 * to VoidOffsetRuleCore. Each finding the core returns becomes one localized validation message.
 */
namespace DalviZo.Core.Validation.Rules;

using System.Collections.Generic;
using DalviZo.Core.Validation;
using DalviZo.Data;

/// <summary>
/// 欠き取り (Is_Void=TRUE) の整合ルール。
/// 支持喪失・残存大梁・孤立柱・空中柱を検出する。
/// </summary>
public class Rule_Void_Consistency : IValidationRule
{
    public string RuleName => "Void_Consistency";

    public string Description => "Is_Void 欠き取りの整合セット検証（支持喪失・残存大梁・孤立柱・空中柱）";

    public string Category => "Topology";

    public IEnumerable<ValidationMessage> Validate(BuildingData data)
    {
        // Null data yields no messages, and neither the adapter nor the core is called.
        if (data == null) yield break;

        // モデル構築は VoidOffsetModelAdapter、判定は VoidOffsetRuleCore に委譲する。
        VoidOffsetRuleCore.Model model = VoidOffsetModelAdapter.Build(data);
        // IsError selects Error, and anything else becomes Warning. The finding's key and
        // arguments go straight to Lang.Get.
        foreach (VoidOffsetRuleCore.Finding f in VoidOffsetRuleCore.EvaluateVoidRules(model))
        {
            yield return new ValidationMessage
            {
                Location = f.Location,
                Severity = f.IsError ? ValidationSeverity.Error : ValidationSeverity.Warning,
                Message = Core.Localization.Lang.Get(f.MessageKey, f.Args)
            };
        }
    }
}
