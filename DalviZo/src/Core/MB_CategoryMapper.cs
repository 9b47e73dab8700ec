/*
 * Maps layout category names to catalog sheet names through one fixed table, in which several
 * categories share a sheet and the two opening categories map to an empty sheet name. Lookups fall
 * back to the input when a category is not in the table, and the listing methods read the table's
 * keys and distinct values directly.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.Core
{
    /// <summary>
    /// 物件種別（カタログシート名）マッピング
    /// </summary>
    public static class MB_CategoryMapper
    {
        /// <summary>
        /// Keys use the default ordinal, case-sensitive string comparer, so "column" is not found.
        /// </summary>
        private static readonly Dictionary<string, string> LayoutToCatalogSheet = new Dictionary<string, string>
        {
            { "Column", "Catalog_Column" },
            { "MainBeam", "Catalog_MainBeam" },
            { "SecondaryBeam", "Catalog_SecondaryBeam" },
            { "TertiaryBeam", "Catalog_SecondaryBeam" },
            { "CantileverBeam", "Catalog_SecondaryBeam" },
            { "Wall", "Catalog_Wall" },
            { "WallOpening", "" },
            { "Slab", "Catalog_Slab" },
            { "SlabOpening", "" },
            { "CantileverSlab", "Catalog_Slab" },
            { "Brace", "Catalog_Brace" },
            { "Post", "Catalog_Post" },
            { "IsolatedFoundation", "Catalog_IsolatedFoundation" },
            { "StripFoundation", "Catalog_StripFoundation" },
            { "MatFoundation", "Catalog_MatFoundation" },
            { "Pile", "Catalog_Pile" },
            { "BeamPointLoad", "Catalog_PointLoad" },
            { "BeamLineLoad", "Catalog_LineLoad" },
        };

        public static string GetCatalogSheetName(string layoutCategory)
        {
            if (string.IsNullOrEmpty(layoutCategory)) return layoutCategory;
            // Unknown categories pass through unchanged, so "Foo" returns "Foo", while
            // "TertiaryBeam" returns "Catalog_SecondaryBeam".
            return LayoutToCatalogSheet.TryGetValue(layoutCategory, out var catalog)
                ? catalog
                : layoutCategory;
        }

        public static bool IsValidLayoutCategory(string layoutCategory)
        {
            // Unlike GetCatalogSheetName, a null argument reaches ContainsKey, which throws
            // ArgumentNullException.
            return LayoutToCatalogSheet.ContainsKey(layoutCategory);
        }

        public static IEnumerable<string> GetAllLayoutCategories()
        {
            return LayoutToCatalogSheet.Keys;
        }

        public static IEnumerable<string> GetAllCatalogCategories()
        {
            // Distinct collapses shared sheets, so the three beam categories give
            // "Catalog_SecondaryBeam" once, and the empty name appears once.
            return LayoutToCatalogSheet.Values.Distinct();
        }
    }
}
