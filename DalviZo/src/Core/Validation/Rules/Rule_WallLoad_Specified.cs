/*
 * Checks that every non-void wall names a load ID found in the wall-load catalog. A blank ID gives
 * a Warning, and an ID missing from the catalog gives an Error. Each wall produces at most one
 * message.
 */
namespace DalviZo.Core.Validation.Rules;

using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;

/// <summary>
/// 壁荷重の指定の妥当性
/// 開口（Is_Void=TRUE）は壁荷重の対象外として警告スキップする。
/// </summary>
public class Rule_WallLoad_Specified : IValidationRule
{
    public string RuleName => "WallLoad_Specified";

    public IEnumerable<ValidationMessage> Validate(BuildingData data)
    {
        if (data?.Layout_Wall == null) yield break;
        if (data.Layout_Wall.Count == 0) yield break;

        // The lookup set is built once and compares case-insensitively, so "wl-1" matches a
        // catalog entry "WL-1". A null catalog gives an empty set, and then every non-blank ID is
        // reported as not found.
        var wallLoadIds = (data.Catalog_WallLoad ?? new List<WallLoadCatalog>())
            .Select(c => c.Load_ID)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

        foreach (var wall in data.Layout_Wall)
        {
            // 開口（欠損）は壁荷重を持たないため警告スキップ
            if (wall.Is_Void) continue;

            var loc = $"Layout_Wall[{wall.Instance_ID}]";

            // A blank ID is only a Warning, and the catalog lookup is skipped for it.
            if (string.IsNullOrWhiteSpace(wall.Wall_Load_ID))
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Warning,
                    Message = Core.Localization.Lang.Get("rule.wallload.not_specified")
                };
                continue;
            }

            if (!wallLoadIds.Contains(wall.Wall_Load_ID))
            {
                yield return new ValidationMessage
                {
                    Location = loc,
                    Severity = ValidationSeverity.Error,
                    Message = Core.Localization.Lang.Get("rule.wallload.not_found", wall.Wall_Load_ID)
                };
            }
        }
    }
}
