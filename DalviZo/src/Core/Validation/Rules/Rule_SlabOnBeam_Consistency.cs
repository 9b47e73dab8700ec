/*
 * Checks levels marked Slab_On_Beam. It first gathers non-void slabs and cantilever slabs into one
 * case-insensitive map from floor to (Type_ID, Instance_ID, source table). It then looks up each
 * slab's type in a catalog map keyed by Type_ID. Levels without the flag are never checked. Slabs
 * on floors that have no matching level are never reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    /// <summary>
    /// Level.Slab_On_Beam=true の階について、Layout_Slab / Layout_CantileverSlab の配置と
    /// Catalog_Slab の参照・厚さの整合性を検証する。
    /// - 該当階にスラブが無い → 警告
    /// - Type_ID 未入力 → エラー
    /// - Catalog_Slab に Type_ID が無い → 警告
    /// - Thickness が 0 以下 → エラー
    /// </summary>
    public class Rule_SlabOnBeam_Consistency : IValidationRule
    {
        public string RuleName => "SlabOnBeam_Consistency";
        public string Description => "Level.Slab_On_Beam の設定と Structure_Type / Catalog_Slab の Member_Type の整合を検証する。S 造で Slab_On_Beam=false の組合せ等を警告。SL_eff = ToB + (SOB ? Thickness : 0) + SL_Offset の前提を守る。";
        public string Category => "Physics";

        public IEnumerable<ValidationMessage> Validate(BuildingData data)
        {
            if (data?.Levels == null || data.Levels.Count == 0) yield break;

            // Keys are case-insensitive. When a Type_ID appears more than once, the first catalog
            // entry wins, and a null Type_ID becomes the "" key.
            var slabCatalogs = (data.Catalog_Slab ?? new List<SlabCatalog>())
                .GroupBy(c => c.Type_ID ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Level.Name → 配置 Slab リスト（Layout_Slab + Layout_CantileverSlab を統合）
            var slabsByFloor = new Dictionary<string, List<(string typeID, string instanceID, string source)>>(StringComparer.OrdinalIgnoreCase);
            if (data.Layout_Slab != null)
            {
                foreach (var s in data.Layout_Slab)
                {
                    // Void slabs, null entries and slabs with no Floor are left out, so they
                    // neither satisfy the "has slab" test nor get checked.
                    if (s == null || s.Is_Void || string.IsNullOrEmpty(s.Floor)) continue;
                    if (!slabsByFloor.TryGetValue(s.Floor, out var list))
                    {
                        list = new List<(string, string, string)>();
                        slabsByFloor[s.Floor] = list;
                    }
                    // A null Type_ID is stored as "", so the empty-type check below catches it.
                    list.Add((s.Type_ID ?? "", s.Instance_ID ?? "", "Layout_Slab"));
                }
            }
            if (data.Layout_CantileverSlab != null)
            {
                foreach (var s in data.Layout_CantileverSlab)
                {
                    if (s == null || s.Is_Void || string.IsNullOrEmpty(s.Floor)) continue;
                    if (!slabsByFloor.TryGetValue(s.Floor, out var list))
                    {
                        list = new List<(string, string, string)>();
                        slabsByFloor[s.Floor] = list;
                    }
                    // Cantilever slabs are added to the same per-floor list, so either kind
                    // satisfies the no-slab check.
                    list.Add((s.Type_ID ?? "", s.Instance_ID ?? "", "Layout_CantileverSlab"));
                }
            }

            foreach (var level in data.Levels)
            {
                // Null levels and unnamed levels are skipped.
                if (level == null || string.IsNullOrEmpty(level.Name)) continue;

                // Slab_On_Beam=true の Level のみを対象とする。
                if (!level.Slab_On_Beam) continue;

                string location = $"Level[{level.Name}]";

                // Floor names match level names case-insensitively. A flagged level with no slabs
                // gets one warning, and no slab checks follow.
                if (!slabsByFloor.TryGetValue(level.Name, out var floorSlabs) || floorSlabs.Count == 0)
                {
                    yield return new ValidationMessage
                    {
                        Location = location,
                        Severity = ValidationSeverity.Warning,
                        Message  = Lang.Get("rule.slab_on_beam.no_slab")
                    };
                    continue;
                }

                // Each slab gets at most one message, because every failed check continues to the
                // next slab.
                foreach (var (typeID, instanceID, source) in floorSlabs)
                {
                    string slabLocation = $"{source}[{instanceID}]";

                    // A missing type is an error, while a type that is not in the catalog is only
                    // a warning.
                    if (string.IsNullOrEmpty(typeID))
                    {
                        yield return new ValidationMessage
                        {
                            Location = slabLocation,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.slab_on_beam.type_id_empty", level.Name)
                        };
                        continue;
                    }

                    // When the lookup succeeds, catalog is the first entry stored for that
                    // Type_ID, checked case-insensitively.
                    if (!slabCatalogs.TryGetValue(typeID, out var catalog))
                    {
                        yield return new ValidationMessage
                        {
                            Location = slabLocation,
                            Severity = ValidationSeverity.Warning,
                            Message  = Lang.Get("rule.slab_on_beam.catalog_missing", typeID, level.Name)
                        };
                        continue;
                    }

                    // Thickness>0 は Physical/Equivalent 共通の前提（Slab_On_Beam=true 時は Thickness が SL_eff に直接寄与するため）
                    if (catalog.Thickness <= 0)
                    {
                        // The message carries the catalog's actual thickness value, so zero and
                        // negative values can be told apart.
                        yield return new ValidationMessage
                        {
                            Location = slabLocation,
                            Severity = ValidationSeverity.Error,
                            Message  = Lang.Get("rule.slab_on_beam.thickness_invalid", typeID, level.Name, catalog.Thickness)
                        };
                    }
                }
            }
        }
    }
}
