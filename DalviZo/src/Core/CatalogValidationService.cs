/*
 * Checks that a building has grid nodes, levels, a main-beam catalog and a main-beam layout, in
 * that order, and returns false with a short tag naming the first empty collection.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// カタログ建物生成時の軸組検証サービス
    /// catalog版では構造芯線タイプが外部で事前生成されるため、
    /// 検証APIのみ提供（自動生成はしない）
    /// </summary>
    public static class CatalogValidationService
    {
        public static (bool, string) ValidateFrames(BuildingData bd)
        {
            var msgs = new List<string>();
            if (bd.Grid_Nodes.Count == 0) return (false, "Grids未定義");
            if (bd.Levels.Count == 0) return (false, "Levels未定義");
            if (bd.Catalog_MainBeam.Count == 0) return (false, "MainBeamカタログ未定義");
            if (bd.Layout_MainBeam.Count == 0) return (false, "Layout.MainBeam未定義");
            // No message is ever added to msgs, so success returns true with an empty string.
            return (true, string.Join(", ", msgs));
        }
    }
}
