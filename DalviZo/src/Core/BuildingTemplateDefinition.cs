/*
 * Describes one building template: its name and member type, its default story height and bay
 * spans, its beam and slab top-of-member offsets, and delegates that build its member, load,
 * material and foundation catalogs on demand.
 */
using DalviZo.Data;

namespace DalviZo.Core
{
    public class BuildingTemplateDefinition
    {
        public string Name { get; set; }
        public string MemberType { get; set; }

        // テンプレート固有のデフォルト寸法
        public double DefaultStoryHeight { get; set; }
        public double DefaultXSpan { get; set; }
        public double DefaultYSpan { get; set; }

        // 梁・床の天端オフセット（テンプレート固有値）
        public double TopOfBeamOffset { get; set; }
        public double SlabOffset { get; set; }

        /// <summary>
        /// Catalogs are not stored here. Callers invoke these delegates and get whatever the
        /// delegate returns at that moment. Invoking a delegate that was never assigned throws a
        /// NullReferenceException.
        /// </summary>
        public Func<ColumnCatalog> CreateColumnCatalog { get; set; }
        public Func<MainBeamCatalog> CreateMainBeamCatalog { get; set; }
        public Func<SecondaryBeamCatalog> CreateSecondaryBeamCatalog { get; set; }
        public Func<SlabCatalog> CreateSlabCatalog { get; set; }
        public Func<List<LoadSetting>> CreateLoadSettings { get; set; }
        public Func<List<MaterialCatalog>> CreateMaterial { get; set; }

        // 基礎カタログはテンプレートごとに Func として注入する
        public Func<IsolatedFoundationCatalog> CreateIsolatedFoundationCatalog { get; set; }
        public Func<StripFoundationCatalog> CreateStripFoundationCatalog { get; set; }
        public Func<MatFoundationCatalog> CreateMatFoundationCatalog { get; set; }
        public Func<PileCatalog> CreatePileCatalog { get; set; }
    }
}
