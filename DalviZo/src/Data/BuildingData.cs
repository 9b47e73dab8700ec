/*
 * Holds a whole building model as public lists that a serializer can fill: grids and levels,
 * member catalogs, instance layouts, load settings and drawing settings. The constructor gives
 * every list an empty instance, so code can add or count right after construction without null
 * checks. Two runtime caches sit beside the data. One is a unit conversion factor tied to the
 * Rhino unit it was computed for. The other is a Type_ID lookup over the member catalogs, which
 * FindCatalog builds on first use and which only ClearCatalogCache or BuildCatalogCache refreshes.
 * MigrateLegacyLoadSettings moves legacy load rows into Load_Settings_JPN a single time.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using System.Text.Json.Serialization;
using Rhino;

namespace DalviZo.Data
{
    /// <summary>
    /// 建物データの統合クラス（設計フェーズ対応版）
    /// </summary>
    public class BuildingData
    {
        // metadata
        public BuildingMetadata Metadata { get; set; }

        // 3. ジオメトリ定義

        public GlobalSettings Global { get; set; }
        /// <summary>
        /// The Distance on each grid line is computed and is neither serialized nor written to CSV.
        /// </summary>
        public List<GridLine> Grids { get; set; }
        public List<Level> Levels { get; set; }
        /// <summary>
        /// CatalogValidationService rejects a building whose node list is empty.
        /// </summary>
        public List<GridNode> Grid_Nodes { get; set; }

        // 4. 部材・スラブ・基礎カタログ定義

        // 架構部材
        public List<ColumnCatalog> Catalog_Column { get; set; }
        /// <summary>
        /// CatalogValidationService only passes when this list and Layout_MainBeam are both
        /// non-empty.
        /// </summary>
        public List<MainBeamCatalog> Catalog_MainBeam { get; set; }
        /// <summary>
        /// GetCatalogByCategory also uses this list for the TertiaryBeam and CantileverBeam
        /// categories.
        /// </summary>
        public List<SecondaryBeamCatalog> Catalog_SecondaryBeam { get; set; }
        public List<WallCatalog> Catalog_Wall { get; set; }

        // スラブ（一般・片持ち共通）
        public List<SlabCatalog> Catalog_Slab { get; set; }

        // 架構部材（ブレース・ポスト）
        public List<BraceCatalog> Catalog_Brace { get; set; }
        public List<PostCatalog> Catalog_Post { get; set; }

        // 基礎
        public List<IsolatedFoundationCatalog> Catalog_IsolatedFoundation { get; set; }
        public List<StripFoundationCatalog> Catalog_StripFoundation { get; set; }
        public List<MatFoundationCatalog> Catalog_MatFoundation { get; set; }
        public List<PileCatalog> Catalog_Pile { get; set; }

        // 接合部
        public List<ConnectionCatalog> Catalog_Connection { get; set; }

        // 荷重カタログ
        public List<WallLoadCatalog> Catalog_WallLoad { get; set; }
        /// <summary>
        /// None of the three load catalogs is put into the Type_ID cache, so FindCatalog never
        /// returns their entries.
        /// </summary>
        public List<PointLoadCatalog> Catalog_PointLoad { get; set; }
        public List<LineLoadCatalog> Catalog_LineLoad { get; set; }

        // 5. レイアウト（インスタンス配置）

        // 上部構造レイアウト
        public List<LayoutColumn> Layout_Column { get; set; }
        public List<LayoutMainBeam> Layout_MainBeam { get; set; }
        public List<LayoutSecondaryBeam> Layout_SecondaryBeam { get; set; }
        public List<LayoutWall> Layout_Wall { get; set; }
        
        // スラブレイアウト
        public List<LayoutSlab> Layout_Slab { get; set; }
        /// <summary>
        /// Cantilever beams take their types from Catalog_SecondaryBeam, and cantilever slabs take
        /// theirs from Catalog_Slab.
        /// </summary>
        public List<LayoutCantileverBeam> Layout_CantileverBeam { get; set; }
        public List<LayoutCantileverSlab> Layout_CantileverSlab { get; set; }
        
        // 架構部材レイアウト（ブレース・ポスト）
        public List<LayoutBrace> Layout_Brace { get; set; }
        public List<LayoutPost> Layout_Post { get; set; }
        
        /// <summary>
        /// Tertiary beams also resolve against Catalog_SecondaryBeam.
        /// </summary>
        public List<LayoutTertiaryBeam> Layout_TertiaryBeam { get; set; }
        public List<LayoutWallOpening> Layout_WallOpening { get; set; }
        public List<LayoutSlabOpening> Layout_SlabOpening { get; set; }

        // 基礎レイアウト
        public List<LayoutIsolatedFoundation> Layout_IsolatedFoundation { get; set; }
        public List<LayoutStripFoundation> Layout_StripFoundation { get; set; }
        public List<LayoutMatFoundation> Layout_MatFoundation { get; set; }
        public List<LayoutPile> Layout_Pile { get; set; }

        // 荷重レイアウト
        public List<LayoutBeamPointLoad> Layout_BeamPointLoad { get; set; }
        public List<LayoutBeamLineLoad> Layout_BeamLineLoad { get; set; }

        // 6. 荷重条件（静的情報）

        public List<LoadSettingJPN> Load_Settings_JPN { get; set; }
        /// <summary>
        /// Legacy rows read under the JSON name Load_Setting are appended to Load_Settings_JPN by
        /// MigrateLegacyLoadSettings, not to this list.
        /// </summary>
        public List<LoadSettingINT> Load_Settings_INT { get; set; }
        public List<SnowLoadSetting> Snow_Load_Settings { get; set; }
        public List<LoadCombinationSetting> Load_Combinations { get; set; }
        
        /// <summary>
        /// 旧形式との互換性のため（マイグレーション用）
        /// </summary>
        [JsonPropertyName("Load_Setting")]
        public List<LoadSetting> Load_Settings { get; set; }

        // 8. 材料マスタ

        public List<MaterialCatalog> Catalog_Material { get; set; }

        // 9. 構造図面（レイアウト・シート管理）

        public StructuralPlanSettings Structural_Plan { get; set; }

        // 10. 検証結果

        [System.NonSerialized]
        private ValidationResult _validationResult;

        /// <summary>
        /// Holds the last factor from GetConversionFactor; null means there is no usable cached
        /// value.
        /// </summary>
        [System.NonSerialized]
        private double? _conversionFactorCache;

        /// <summary>
        /// Records the Rhino unit that the cached factor belongs to, so a call with any other unit
        /// recomputes.
        /// </summary>
        [System.NonSerialized]
        private Rhino.UnitSystem? _cachedRhinoUnit;

        /// <summary>
        /// Maps Type_ID to a catalog entry across the member catalogs. It stays null until first
        /// built and is not updated when the lists change afterwards.
        /// </summary>
        [System.NonSerialized]
        private Dictionary<string, ICatalog> _catalogCache;

        /// <summary>
        /// No method of this class reads or writes this value; it only holds what outside code
        /// assigns.
        /// </summary>
        public ValidationResult ValidationResult
        {
            get => _validationResult;
            set => _validationResult = value;
        }

        // コンストラクタ

        public BuildingData()
        {
            // Every collection starts empty so that a default-constructed model is usable at once;
            // deserialization can replace these instances.
            Metadata = new BuildingMetadata();
            Grids = new List<GridLine>();
            Levels = new List<Level>();
            Grid_Nodes = new List<GridNode>();

            // 架構カタログ
            Catalog_Column = new List<ColumnCatalog>();
            Catalog_MainBeam = new List<MainBeamCatalog>();
            Catalog_SecondaryBeam = new List<SecondaryBeamCatalog>();
            Catalog_Wall = new List<WallCatalog>();

            // スラブカタログ（一般・片持ち共通）
            Catalog_Slab = new List<SlabCatalog>();
            
            // ブレース・ポストカタログ
            Catalog_Brace = new List<BraceCatalog>();
            Catalog_Post = new List<PostCatalog>();

            // Foundation・Steel Connection・Load Catalogs
            Catalog_IsolatedFoundation = new List<IsolatedFoundationCatalog>();
            Catalog_StripFoundation = new List<StripFoundationCatalog>();
            Catalog_MatFoundation = new List<MatFoundationCatalog>();
            Catalog_Pile = new List<PileCatalog>();
            Catalog_Connection = new List<ConnectionCatalog>();
            Catalog_WallLoad = new List<WallLoadCatalog>();
            Catalog_PointLoad = new List<PointLoadCatalog>();
            Catalog_LineLoad = new List<LineLoadCatalog>();

            // 架構レイアウト
            Layout_Column = new List<LayoutColumn>();
            Layout_MainBeam = new List<LayoutMainBeam>();
            Layout_SecondaryBeam = new List<LayoutSecondaryBeam>();
            Layout_Wall = new List<LayoutWall>();
            
            // スラブレイアウト
            Layout_Slab = new List<LayoutSlab>();
            Layout_CantileverBeam = new List<LayoutCantileverBeam>();
            Layout_CantileverSlab = new List<LayoutCantileverSlab>();
            
            // ブレース・ポストレイアウト
            Layout_Brace = new List<LayoutBrace>();
            Layout_Post = new List<LayoutPost>();

            Layout_TertiaryBeam = new List<LayoutTertiaryBeam>();
            Layout_WallOpening = new List<LayoutWallOpening>();
            Layout_SlabOpening = new List<LayoutSlabOpening>();

            Layout_IsolatedFoundation = new List<LayoutIsolatedFoundation>();
            Layout_StripFoundation = new List<LayoutStripFoundation>();
            Layout_MatFoundation = new List<LayoutMatFoundation>();
            Layout_Pile = new List<LayoutPile>();
            Layout_BeamPointLoad = new List<LayoutBeamPointLoad>();
            Layout_BeamLineLoad = new List<LayoutBeamLineLoad>();

            // 荷重条件
            Load_Settings_JPN = new List<LoadSettingJPN>();
            Load_Settings_INT = new List<LoadSettingINT>();
            Snow_Load_Settings = new List<SnowLoadSetting>();
            Load_Combinations = new List<LoadCombinationSetting>();
            Load_Settings = new List<LoadSetting>();     // 旧形式（マイグレーション用）

            // 材料マスタ
            Catalog_Material = new List<MaterialCatalog>();

            // 構造図面
            Structural_Plan = new StructuralPlanSettings();
        }
        /// <summary>
        /// キャッシュを使用した高速単位変換係数の取得
        /// </summary>
        /// <param name="rhinoUnitSystem">Rhinoの単位システム</param>
        /// <returns>単位変換係数</returns>
        public double GetConversionFactor(Rhino.UnitSystem rhinoUnitSystem)
        {
            // A cache hit needs both a stored factor and the same Rhino unit. The building's own
            // UnitSystem is not part of the key, so after Global.UnitSystem changes the old factor
            // keeps being returned until ClearConversionFactorCache runs.
            if (_conversionFactorCache.HasValue && _cachedRhinoUnit == rhinoUnitSystem)
            {
                return _conversionFactorCache.Value;
            }

            // A missing Global or a null UnitSystem is treated as metric before the factor is
            // computed.
            var factor = MB_UnitConverter.CalculateConversionFactor(Global?.UnitSystem ?? "metric", rhinoUnitSystem);
            // The factor and its unit are stored together so that the next call with the same unit
            // skips the calculation.
            _conversionFactorCache = factor;
            _cachedRhinoUnit = rhinoUnitSystem;
            return factor;
        }

        /// <summary>
        /// キャッシュをクリア（単位システム変更時に呼び出し）
        /// </summary>
        public void ClearConversionFactorCache()
        {
            // Both fields are reset so that the HasValue check in GetConversionFactor fails and
            // the next call recomputes.
            _conversionFactorCache = null;
            _cachedRhinoUnit = null;
        }

        /// <summary>
        /// カタログ検索用キャッシュを構築（高速化）
        /// </summary>
        public void BuildCatalogCache()
        {
            // A fresh dictionary discards all earlier entries, so a rebuild reflects the current
            // lists; keys use the default case-sensitive string comparison.
            _catalogCache = new Dictionary<string, ICatalog>();

            // すべてのカタログをキャッシュに追加
            AddToCatalogCache(Catalog_Column);
            // Order matters because a Type_ID found in several catalogs keeps the entry from the
            // catalog added last. For example, a Connection type shadows a Column type that has
            // the same ID.
            AddToCatalogCache(Catalog_MainBeam);
            AddToCatalogCache(Catalog_SecondaryBeam);
            AddToCatalogCache(Catalog_Wall);
            AddToCatalogCache(Catalog_Slab);
            AddToCatalogCache(Catalog_Brace);
            AddToCatalogCache(Catalog_Post);
            AddToCatalogCache(Catalog_IsolatedFoundation);
            AddToCatalogCache(Catalog_StripFoundation);
            AddToCatalogCache(Catalog_MatFoundation);
            AddToCatalogCache(Catalog_Pile);
            // Connections are added last and so win any Type_ID clash; the load catalogs and the
            // material catalog are not added.
            AddToCatalogCache(Catalog_Connection);
        }

        /// <summary>
        /// カタログキャッシュをクリア
        /// </summary>
        public void ClearCatalogCache()
        {
            // After this the next FindCatalog rebuilds from the current lists, so call it after
            // editing any member catalog.
            _catalogCache = null;
        }

        /// <summary>
        /// 材料IDから材料カタログを検索
        /// </summary>
        /// <param name="materialId">材料ID（例: SN490, 4000psi）</param>
        /// <returns>材料カタログ（見つからなければnull）</returns>
        public MaterialCatalog FindMaterial(string materialId)
        {
            // Null, empty or whitespace IDs return null without scanning the list.
            if (string.IsNullOrWhiteSpace(materialId))
                return null;

            // Scans the list in order with a case-insensitive ordinal comparison, so sn490 finds
            // SN490. Among duplicates the first entry wins, and a null Catalog_Material gives
            // null.
            return Catalog_Material?.FirstOrDefault(m =>
                string.Equals(m.Material_ID, materialId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// カテゴリに応じたカタログ辞書を取得（ビュー用）
        /// </summary>
        /// <param name="layoutCategory">カテゴリ名（例:    Column, MainBeam等）</param>
        /// <returns>Type_IDをキーとしたカタログ辞書</returns>
        public Dictionary<string, object> GetCatalogByCategory(string layoutCategory)
        {
            // Builds a new dictionary on every call, so callers may change it freely. An unknown
            // or null category, or Connection, leaves it empty.
            var dict = new Dictionary<string, object>();

            // Category names must match exactly, case included.
            switch (layoutCategory)
            {
                // Every branch skips null entries and entries without a Type_ID, and a Type_ID
                // repeated within one list keeps the later entry.
                case "Column":
                    if (Catalog_Column != null)
                        foreach (var c in Catalog_Column) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "MainBeam":
                    if (Catalog_MainBeam != null)
                        foreach (var c in Catalog_MainBeam) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "SecondaryBeam":
                // These three categories share the secondary beam catalog.
                case "TertiaryBeam":
                case "CantileverBeam":
                    if (Catalog_SecondaryBeam != null)
                        foreach (var c in Catalog_SecondaryBeam) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "Wall":
                    if (Catalog_Wall != null)
                        foreach (var c in Catalog_Wall) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                // Cantilever slabs and ordinary slabs share the slab catalog.
                case "CantileverSlab":
                case "Slab":
                    if (Catalog_Slab != null)
                        foreach (var c in Catalog_Slab) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "Brace":
                    if (Catalog_Brace != null)
                        foreach (var c in Catalog_Brace) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "Post":
                    if (Catalog_Post != null)
                        foreach (var c in Catalog_Post) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "IsolatedFoundation":
                    if (Catalog_IsolatedFoundation != null)
                        foreach (var c in Catalog_IsolatedFoundation) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "StripFoundation":
                    if (Catalog_StripFoundation != null)
                        foreach (var c in Catalog_StripFoundation) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "MatFoundation":
                    if (Catalog_MatFoundation != null)
                        foreach (var c in Catalog_MatFoundation) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
                case "Pile":
                    if (Catalog_Pile != null)
                        foreach (var c in Catalog_Pile) if (c?.Type_ID != null) dict[c.Type_ID] = c;
                    break;
            }

            return dict;
        }

        /// <summary>
        /// カテゴリに応じたカタログを実体で検索（高速化版・キャッシュ使用）
        /// </summary>
        /// <param name="typeId">検索するType_ID</param>
        /// <param name="layoutCategory">カテゴリ名</param>
        /// <returns>ICatalog実装の実体（見つからなければnull）</returns>
        public ICatalog FindCatalog(string typeId, string layoutCategory)
        {
            // A blank ID returns null before the cache is built.
            if (string.IsNullOrWhiteSpace(typeId))
                return null;

            // キャッシュが構築されていない場合は構築
            if (_catalogCache == null)
            {
                // The cache is built lazily, so the first lookup pays for scanning every member
                // catalog.
                BuildCatalogCache();
            }

            // O(1) 検索
            if (_catalogCache.TryGetValue(typeId, out var catalog))
            {
                // An entry from the requested category's own catalog is preferred. Otherwise a
                // Type_ID shared across catalogs returns whichever entry BuildCatalogCache added last.
                if (GetCatalogByCategory(layoutCategory).TryGetValue(typeId, out var byCategory) && byCategory is ICatalog categoryCatalog)
                    return categoryCatalog;
                // Suppose B1 exists in both Catalog_MainBeam and Catalog_Connection, so the cache
                // holds the connection entry. FindCatalog("B1", "MainBeam") returns the main beam,
                // while FindCatalog("B1", "Column") falls back to the connection.
                return catalog;
            }

            // An ID added to a catalog after the cache was built still returns null here until the
            // cache is cleared or rebuilt.
            return null;
        }

        /// <summary>
        /// カタログリストをキャッシュに追加（ヘルパーメソッド）
        /// </summary>
        private void AddToCatalogCache<T>(IEnumerable<T> list) where T : ICatalog
        {
            // A null catalog list is skipped, so a build still works when deserialization left
            // some lists null.
            if (list == null)
            {
                return;
            }

            foreach (var item in list)
            {
                // Null items and items without a Type_ID cannot be keyed, so they are left out.
                if (item?.Type_ID != null)
                {
                    // The indexer is used instead of Add, so a duplicate Type_ID overwrites the
                    // earlier entry rather than throwing.
                    _catalogCache[item.Type_ID] = item;
                }
            }
        }

        /// <summary>
        /// 旧形式のLoad_Settings を Load_Settings_JPN にマイグレーション
        /// デシリアライズ後に呼び出すこと
        /// </summary>
        public void MigrateLegacyLoadSettings()
        {
            // Load_Settings（旧形式）にデータがある場合のみマイグレーション
            if (Load_Settings == null || Load_Settings.Count == 0)
            {
                // There is nothing to migrate; a second call also ends here, because the legacy
                // list is cleared below.
                return;
            }

            // Load_Settings_JPNがなければ初期化
            if (Load_Settings_JPN == null)
            {
                // Deserialized input may leave this list null even though the constructor sets it.
                Load_Settings_JPN = new List<LoadSettingJPN>();
            }

            // 旧データをLoad_Settings_JPNに変換（旧値はN/m²→kN/m²）
            foreach (var old in Load_Settings)
            {
                // Rows are appended, not merged, so a Load_ID already present in Load_Settings_JPN
                // ends up there twice. For example, a legacy DL of 2900 becomes 2.9.
                Load_Settings_JPN.Add(new LoadSettingJPN
                {
                    Load_ID = old.Load_ID,
                    Room_Name = old.Room_Name,
                    DL = old.DL * 0.001,           // N/m² → kN/m²
                    LL_Floor = old.LL_Floor * 0.001,
                    LL_Frame = old.LL_Frame * 0.001,
                    LL_Seismic = old.LL_Seismic * 0.001,
                    Notes = old.Notes ?? ""
                });
            }

            // 旧データをクリア（二重マイグレーション防止）
            Load_Settings.Clear();
        }
    }
}
