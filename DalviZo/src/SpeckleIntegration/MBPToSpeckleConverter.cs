/*
 * Turns a BuildingData model into a tree of Speckle collection wrappers for export. Convert builds
 * a root collection whose properties carry metadata and compact-JSON copies of grids, levels,
 * catalogs and load settings. It then attaches one child collection per non-empty member category,
 * a catalogs subtree, and, in Analytical mode only, a "Structural Model" subcollection. In
 * Analytical mode, Convert first fills instance-level indexes of point loads, line loads and
 * supports keyed by floor and grid, and clears them in other modes. Column supports resolve in a
 * fixed priority order: indexed isolated foundations and piles, then strip foundations, then mat
 * foundations. Problems are reported as warnings on the shared MappingReporter; the only exception
 * thrown is for a null building.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;
using Newtonsoft.Json;
using DalviZo.Data;
using DalviZo.SpeckleIntegration.Structural;

namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Built from the BuildingData given to the constructor, not the one later passed to
        /// Convert, so grid names and area codes resolve against the constructor's data.
        /// </summary>
        private readonly GridResolver _grid;
        private readonly SanitizeLevel _sanitizeLevel;
        private readonly MappingReporter _reporter;
        private readonly SpeckleExportMode _mode;
        private readonly AnalyticalTarget _analyticalTarget;

        /// <summary>
        /// Analytical mode のみ使用: 荷重・支点のインデックス。
        /// Key は Floor|Grid|Grid 形式 (大文字小文字を区別しない)、Value は dict。
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> _analyticalPointLoadIdx;
        /// <summary>
        /// Line-load counterpart of the point-load index, filled and cleared at the same points in
        /// Convert.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> _analyticalLineLoadIdx;
        /// <summary>
        /// Holds one support dict per floor/grid key, so a later foundation at the same key
        /// replaces an earlier one.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _analyticalSupportIdx;

        /// <summary>
        /// MakeBuilding Pro schema version string emitted in the root metadata collection.
        /// </summary>
        public const string MbpSchemaVersion = "5.3.0";

        private const int LOAD_COLOR_POINT = unchecked((int)0xFFFF3030);
        private const int LOAD_COLOR_LINE = unchecked((int)0xFFFF9000);

        /// <summary>
        /// Convenience constructor — exported Speckle model targets Viewer (volumetric geometry).
        /// Use the 4-arg constructor with SpeckleExportMode.Analytical for structural export.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter)
            : this(data, sanitizeLevel, reporter, SpeckleExportMode.Viewer, AnalyticalTarget.Generic)
        {
        }

        /// <summary>
        /// Keeps the requested export mode and falls back to the Generic analytical target.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter, SpeckleExportMode mode)
            : this(data, sanitizeLevel, reporter, mode, AnalyticalTarget.Generic)
        {
        }

        /// <summary>
        /// A null reporter is replaced with a fresh MappingReporter, so every later AddWarning call
        /// has a target.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter, SpeckleExportMode mode, AnalyticalTarget analyticalTarget)
        {
            _grid = new GridResolver(data);
            _sanitizeLevel = sanitizeLevel;
            _reporter = reporter ?? new MappingReporter();
            _mode = mode;
            _analyticalTarget = analyticalTarget;
        }

        public SpeckleExportMode Mode => _mode;
        public AnalyticalTarget AnalyticalTarget => _analyticalTarget;

        /// <summary>
        /// Each call gives the root a new Guid applicationId, so two exports of the same building
        /// never share root ids.
        /// </summary>
        public ConversionResult Convert(BuildingData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            string rootName = "DalviZo Building";
            var root = new Collection { name = rootName, applicationId = Guid.NewGuid().ToString() };
            var rootPath = new List<string> { rootName };

            // Properties are built before the analytical indexes, so they depend only on the data,
            // the sanitize level, the mode and the target.
            var mbpProps = BuildMbpProperties(data);

            // Analytical mode only：荷重・支点の id 逆引きインデックスを構築
            if (_mode == SpeckleExportMode.Analytical)
            {
                // The indexes are stored on the instance before any wrapper builder below runs, so
                // they hold this call's data for the rest of the conversion.
                _analyticalPointLoadIdx = BuildAnalyticalPointLoadIndex(data);
                _analyticalLineLoadIdx = BuildAnalyticalLineLoadIndex(data);
                _analyticalSupportIdx = BuildAnalyticalSupportIndex(data);

                // ─── ETABS-lossy 要素の rule-based skip 警告 ───
                // Layout_Wall / Layout_WallOpening は ETABS Structural モデル (Linear/Node only) で扱えない。
                // 勝手な auto-conversion (壁→面荷重、開口→ブレース) は元々の設計を改変してしまうため、
                // 本実装では「出力しない + 警告を出す」保守的な design-faithful 方針を取る。
                int skippedWalls = data.Layout_Wall?.Count(w => w != null && !w.Is_Void) ?? 0;
                // Only non-null, non-void entries are counted; for example 3 walls with one marked
                // Is_Void gives skippedWalls = 2.
                int skippedWallOpenings = data.Layout_WallOpening?.Count(o => o != null && !o.Is_Void) ?? 0;
                // No warning is added when both counts are zero.
                if (skippedWalls > 0 || skippedWallOpenings > 0)
                {
                    _reporter.AddWarning(
                        $"Analytical mode: skipped {skippedWalls} wall(s) and {skippedWallOpenings} wall opening(s). " +
                        "These are NOT auto-converted to line/area loads or brace equivalents (would affect analysis results). " +
                        "Round-trip via Receive will NOT recover these. Send them in Viewer/Physical mode if geometry is needed.");
                }
            }
            else
            {
                // Clearing matters when one instance converts in Analytical mode and then in
                // another mode; ResolveAnalyticalSupport then skips the index lookup instead of
                // reading stale entries.
                _analyticalPointLoadIdx = null;
                _analyticalLineLoadIdx = null;
                _analyticalSupportIdx = null;
            }

            // Elements starts empty and is filled by the calls below, so child collections appear
            // in the same order as these calls.
            var rootWrapper = new SpeckleRootCollectionWrapper
            {
                Base = root,
                Name = rootName,
                Path = rootPath,
                ApplicationId = root.applicationId,
                Color = null,
                Material = null,
                Elements = new List<ISpeckleCollectionObject>(),
                Properties = mbpProps
            };

            // A category whose builder returns null or an empty list adds no child collection.
            AddMemberCollectionWrapper(rootWrapper, "Columns", BuildColumnWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Beams", BuildMainBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Braces", BuildBraceWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Walls", BuildWallWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "SecondaryBeams", BuildSecondaryBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "TertiaryBeams", BuildTertiaryBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "CantileverBeams", BuildCantileverBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Slabs", BuildSlabWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "WallOpenings", BuildWallOpeningWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "SlabOpenings", BuildSlabOpeningWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Posts", BuildPostWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "IsolatedFoundations", BuildIsolatedFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "StripFoundations", BuildStripFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "MatFoundations", BuildMatFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Piles", BuildPileWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "BeamPointLoads", BuildBeamPointLoadWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "BeamLineLoads", BuildBeamLineLoadWrappers(data, rootPath));

            AddCatalogsSubtree(rootWrapper, data, rootPath);

            // Analytical mode only：Speckle.Objects.Structural の subclass を追加
            if (_mode == SpeckleExportMode.Analytical)
            {
                // Runs after every member category and the catalogs subtree, so the structural
                // subcollection comes last among the root's children.
                AddStructuralSubcollection(rootWrapper, data, rootPath);
            }

            // Properties is the same dictionary instance that the root wrapper holds, not a copy.
            return new ConversionResult { Root = rootWrapper, Properties = mbpProps };
        }

        /// <summary>
        /// Analytical mode export 時のみ呼ぶ。Speckle.Objects.Structural の各 subclass を組み立て、
        /// 「Structural Model」subcollection として root に追加する。
        /// target が ETABS なら EtabsMapper、それ以外は GenericMapper を使う。失敗時は警告のみ。
        /// </summary>
        private void AddStructuralSubcollection(SpeckleCollectionWrapper root, BuildingData data, List<string> rootPath)
        {
            // Any exception from the mapper or builder becomes a warning, and the root is returned
            // without a "Structural Model" child.
            try
            {
                // Any target other than ETABS, including Generic, uses GenericMapper.
                var mapper = _analyticalTarget == AnalyticalTarget.ETABS
                    ? (IAnalyticalTargetMapper)new EtabsMapper()
                    : new GenericMapper();
                var builder = new AnalyticalCollectionBuilder(data, mapper, 1.0);
                var structColl = builder.Build();

                // The root path is copied before "Structural Model" is appended, so the root's own
                // Path list is left unchanged.
                var structPath = new List<string>(rootPath) { "Structural Model" };
                // Elements stays empty here; the structural content lives in the Base collection
                // that the builder returned.
                var structWrapper = new SpeckleCollectionWrapper
                {
                    Base = structColl,
                    Name = "Structural Model",
                    Path = structPath,
                    ApplicationId = structColl.applicationId,
                    Color = null,
                    Material = null,
                    Elements = new List<ISpeckleCollectionObject>(),
                };
                // 親 collection にぶら下げ
                root.Elements.Add(structWrapper);

                // The summary is sent as a warning even on success, with counts read from the
                // dynamic members on the built collection.
                _reporter.AddWarning(
                    $"Analytical structural model: target={_analyticalTarget}, " +
                    $"materials={structColl["mbp_material_count"]}, properties={structColl["mbp_property_count"]}, " +
                    $"nodes={structColl["mbp_node_count"]}, members={structColl["mbp_member_count"]}"
                );
            }
            catch (Exception ex)
            {
                _reporter.AddWarning($"AddStructuralSubcollection failed: {ex.Message}");
            }
        }

        private Dictionary<string, object> BuildMbpProperties(BuildingData data)
        {
            // Both flags rely on the ordinal order of SanitizeLevel: levels at or above Strictest
            // blank the project identity fields, and levels at or above Balanced blank the notes.
            bool stripProj = (_sanitizeLevel >= SanitizeLevel.Strictest);
            bool stripNotes = (_sanitizeLevel >= SanitizeLevel.Balanced);

            var props = new Dictionary<string, object>
            {
                ["mbp_schema_version"] = MbpSchemaVersion,
                ["mbp_export_app"] = "DalviZo",
                ["mbp_export_app_version"] = MbpSchemaVersion,
                ["mbp_export_timestamp"] = DateTime.UtcNow.ToString("o"),
                ["mbp_sanitize_level"] = _sanitizeLevel.ToString(),
                ["mbp_export_mode"] = _mode.ToString(),
                ["mbp_analytical_target"] = _analyticalTarget.ToString()
            };

            // When Metadata is null the mbp_metadata key is left out entirely, not written as an
            // empty dict.
            if (data.Metadata != null)
            {
                var m = data.Metadata;
                // String fields fall back to "" so no null strings are stored; numeric fields are
                // copied unchanged. Dates, structure and seismic fields are never stripped at any
                // sanitize level.
                props["mbp_metadata"] = new Dictionary<string, object>
                {
                    ["projectName"] = stripProj ? "" : (m.Project_Name ?? ""),
                    ["buildingName"] = stripProj ? "" : (m.Building_Name ?? ""),
                    ["projectCode"] = stripProj ? "" : (m.Project_Code ?? ""),
                    ["clientName"] = stripProj ? "" : (m.Client_Name ?? ""),
                    ["architectName"] = stripProj ? "" : (m.Architect_Name ?? ""),
                    ["createdDate"] = m.Created_Date ?? "",
                    ["modifiedDate"] = m.Modified_Date ?? "",
                    ["structureType"] = m.Structure_Type ?? "",
                    ["storiesAbove"] = m.Stories_Above,
                    ["storiesBelow"] = m.Stories_Below,
                    ["buildingUse"] = m.Building_Use ?? "",
                    ["designStandard"] = m.Design_Standard ?? "",
                    ["seismicZone"] = m.Seismic_Zone ?? "",
                    ["siteClass"] = m.Site_Class ?? "",
                    ["seismicSystemX"] = m.Seismic_System_X ?? "",
                    ["seismicSystemY"] = m.Seismic_System_Y ?? "",
                    ["basicWindSpeed"] = m.Basic_Wind_Speed,
                    ["terrainCategory"] = m.Terrain_Category ?? "",
                    ["notes"] = stripNotes ? "" : (m.Notes ?? "")
                };
            }

            if (data.Global != null)
            {
                var g = data.Global;
                // Null unit system and north direction default to "metric" and "Y+"; origin and
                // angle are copied unchanged.
                props["mbp_global"] = new Dictionary<string, object>
                {
                    ["unitSystem"] = g.UnitSystem ?? "metric",
                    ["originX"] = g.Origin_X,
                    ["originY"] = g.Origin_Y,
                    ["originZ"] = g.Origin_Z,
                    ["northDirection"] = g.North_Direction ?? "Y+",
                    ["trueNorthAngle"] = g.True_North_Angle
                };
            }

            // Grids and levels are stored as single-line JSON strings, and the keys are omitted
            // when the source is null.
            if (data.Grids != null)
                props["mbp_grids_json"] = JsonConvert.SerializeObject(data.Grids, Formatting.None);
            if (data.Levels != null)
                props["mbp_levels_json"] = JsonConvert.SerializeObject(data.Levels, Formatting.None);

            // The anonymous type's property names become the JSON keys; a null catalog is written
            // as a JSON null, because Json.NET includes nulls by default.
            var catalogs = new
            {
                Columns = data.Catalog_Column,
                MainBeams = data.Catalog_MainBeam,
                SecondaryBeams = data.Catalog_SecondaryBeam,
                Braces = data.Catalog_Brace,
                Posts = data.Catalog_Post,
                Walls = data.Catalog_Wall,
                Slabs = data.Catalog_Slab,
                Materials = data.Catalog_Material,
                IsolatedFoundations = data.Catalog_IsolatedFoundation,
                StripFoundations = data.Catalog_StripFoundation,
                MatFoundations = data.Catalog_MatFoundation,
                Piles = data.Catalog_Pile,
                Connections = data.Catalog_Connection,
                WallLoads = data.Catalog_WallLoad,
                PointLoads = data.Catalog_PointLoad,
                LineLoads = data.Catalog_LineLoad
            };
            // Unlike grids and levels, the catalogs key is always written, even when every catalog
            // is null.
            props["mbp_catalogs_json"] = JsonConvert.SerializeObject(catalogs, Formatting.None);

            var loadSettings = new
            {
                Japan = data.Load_Settings_JPN,
                International = data.Load_Settings_INT,
                Snow = data.Snow_Load_Settings,
                Combinations = data.Load_Combinations
            };
            // Always written, even when every load setting is null.
            props["mbp_load_settings_json"] = JsonConvert.SerializeObject(loadSettings, Formatting.None);

            if (data.Structural_Plan != null)
                props["mbp_structural_plan_json"] = JsonConvert.SerializeObject(data.Structural_Plan, Formatting.None);

            return props;
        }

        /// <summary>
        /// Wraps a category's objects in a new named Collection with a fresh Guid, and adds it
        /// under the root only when there is at least one child.
        /// </summary>
        private static void AddMemberCollectionWrapper(SpeckleCollectionWrapper root, string name, List<SpeckleDataObjectWrapper> children)
        {
            if (children == null || children.Count == 0) return;

            // The root path is copied, so each child gets its own path list such as ["DalviZo
            // Building", "Columns"].
            var path = new List<string>(root.Path) { name };
            var collection = new Collection
            {
                name = name,
                applicationId = Guid.NewGuid().ToString()
            };
            var wrapper = new SpeckleCollectionWrapper
            {
                Base = collection,
                Name = name,
                Path = path,
                ApplicationId = collection.applicationId,
                Color = null,
                Material = null,
                Elements = children.Cast<ISpeckleCollectionObject>().ToList()
            };

            root.Elements.Add(wrapper);
        }

        /// <summary>
        /// Returns "" for a null or empty dictionary and also when serialization throws, so callers
        /// always get a string and never an exception.
        /// </summary>
        private static string SerializeCustomProperties(Dictionary<string, object> cp)
        {
            if (cp == null || cp.Count == 0) return "";
            try { return JsonConvert.SerializeObject(cp); }
            catch { return ""; }
        }

        /// <summary>
        /// Finds the first slab catalog entry whose Type_ID matches case-insensitively; missing
        /// catalog, empty typeId or no match all give 0.0.
        /// </summary>
        private static double ResolveSlabCatalogThickness(BuildingData data, string typeId)
        {
            if (data?.Catalog_Slab == null || string.IsNullOrEmpty(typeId)) return 0.0;
            var hit = data.Catalog_Slab.FirstOrDefault(c => string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
            return hit?.Thickness ?? 0.0;
        }

        /// <summary>
        /// Orders the two grids so the key does not depend on direction: ("2F","B","A") and
        /// ("2F","A","B") both give "2F|A|B". Null parts become "".
        /// </summary>
        private static string MakeBeamKey(string floor, string gridA, string gridB)
        {
            string f = floor ?? "";
            string a = gridA ?? "";
            string b = gridB ?? "";
            if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) <= 0)
                return $"{f}|{a}|{b}";
            return $"{f}|{b}|{a}";
        }

        /// <summary>
        /// MB 荷重 (Layout_BeamPointLoad) を「親部材 key → 荷重 dict list」に反転する index を構築。
        /// key は MakeBeamKey による Floor|Grid|Grid (グリッド順は正規化)。複数荷重に対応するため List で保持。
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> BuildAnalyticalPointLoadIndex(BuildingData data)
        {
            // Case-insensitive keys match the OrdinalIgnoreCase comparison that MakeBeamKey uses
            // to order the grids.
            var idx = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            // A missing layout gives an empty index rather than null.
            if (data.Layout_BeamPointLoad == null) return idx;

            foreach (var pl in data.Layout_BeamPointLoad)
            {
                if (pl == null) continue;
                // A load with no parent type is treated as a MainBeam load.
                string parentType = pl.Parent_Member_Type ?? "MainBeam";
                if (!string.Equals(parentType, "MainBeam", StringComparison.OrdinalIgnoreCase)) continue;  // FloorBeam 親は analytical 未対応

                // A load with no catalog match still gets an entry, with p_dead 0.0, p_live null
                // and an empty description.
                var catPl = data.Catalog_PointLoad?.FirstOrDefault(c => c != null && string.Equals(c.Load_ID, pl.Load_ID, StringComparison.OrdinalIgnoreCase));
                var entry = new Dictionary<string, object>
                {
                    ["instance_id"] = pl.Instance_ID ?? "",
                    ["load_id"] = pl.Load_ID ?? "",
                    ["position"] = pl.Position,
                    ["p_dead"] = catPl?.P_Dead ?? 0.0,
                    ["p_live"] = catPl?.P_Live,
                    ["description"] = catPl?.Description ?? "",
                    ["notes"] = pl.Notes ?? ""
                };
                string key = MakeBeamKey(pl.Floor, pl.Start_Grid, pl.End_Grid);
                // Several loads on the same beam key collect in one list.
                if (!idx.TryGetValue(key, out var list))
                {
                    list = new List<Dictionary<string, object>>();
                    idx[key] = list;
                }
                list.Add(entry);
            }
            return idx;
        }

        /// <summary>
        /// 支点 (基礎) の id 逆引き。Layout_IsolatedFoundation / Layout_Pile を
        /// 「Floor + Grid_Intersection」で検索できる index をあらかじめ構築。
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> BuildAnalyticalSupportIndex(BuildingData data)
        {
            // Lookups in ResolveAnalyticalSupport build the key as Floor + "|" +
            // Grid_Intersection, so they only hit when MakeIdxKey produces keys in that form.
            var idx = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            if (data.Layout_IsolatedFoundation != null)
                foreach (var iso in data.Layout_IsolatedFoundation)
                {
                    if (iso == null || iso.Is_Void) continue;
                    string k = MakeIdxKey(iso.Floor, iso.Grid_Intersection);
                    // Assignment rather than Add, so a duplicate floor/grid silently replaces the
                    // earlier foundation instead of throwing.
                    idx[k] = new Dictionary<string, object>
                    {
                        ["restraint"] = "Fixed",
                        ["support_type"] = "IsolatedFoundation",
                        ["support_instance_id"] = iso.Instance_ID ?? "",
                        ["support_type_id"] = iso.Type_ID ?? ""
                    };
                }

            if (data.Layout_Pile != null)
                foreach (var pile in data.Layout_Pile)
                {
                    if (pile == null || pile.Is_Void) continue;
                    // Piles are indexed after isolated foundations, so at the same floor and grid
                    // the pile entry wins.
                    string k = MakeIdxKey(pile.Floor, pile.Grid_Intersection);
                    idx[k] = new Dictionary<string, object>
                    {
                        ["restraint"] = "Fixed",
                        ["support_type"] = "Pile",
                        ["support_instance_id"] = pile.Instance_ID ?? "",
                        ["support_type_id"] = pile.Type_ID ?? "",
                        ["pile_arrangement"] = pile.Arrangement ?? ""
                    };
                }

            return idx;
        }

        /// <summary>
        /// column の支点 restraint。優先順: (1) Isolated/Pile index、(2) column が strip の線分上にある場合、
        /// (3) mat の area_code に column の座標が含まれている場合。一致なしなら null (Free)。
        /// </summary>
        private Dictionary<string, object> ResolveAnalyticalSupport(BuildingData data, LayoutColumn col)
        {
            // Concatenating a null Floor gives an empty prefix, for example "|A1".
            string colKey = col.Floor + "|" + col.Grid_Intersection;
            // The index is null outside Analytical mode, so the lookup is skipped and only the
            // strip and mat checks run.
            if (_analyticalSupportIdx != null && _analyticalSupportIdx.TryGetValue(colKey, out var hit))
                return hit;

            // strip: column が strip の Start_Grid/End_Grid 端点または中心線上にある場合は支点扱い
            if (data.Layout_StripFoundation != null && !string.IsNullOrEmpty(col.Grid_Intersection))
            {
                // The first non-void strip on the same floor that contains the column wins; later
                // strips are not checked.
                foreach (var strip in data.Layout_StripFoundation)
                {
                    if (strip == null || strip.Is_Void) continue;
                    if (!string.Equals(strip.Floor, col.Floor, StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsColumnOnStripFoundation(col.Grid_Intersection, strip.Start_Grid, strip.End_Grid))
                    {
                        return new Dictionary<string, object>
                        {
                            ["restraint"] = "Fixed",
                            ["support_type"] = "StripFoundation",
                            ["support_instance_id"] = strip.Instance_ID ?? "",
                            ["support_type_id"] = strip.Type_ID ?? ""
                        };
                    }
                }
            }

            // mat: column の座標 (GridResolver.ResolveGridIntersection で得られる (x,y)) が mat の area_code 範囲内なら支点扱い
            if (data.Layout_MatFoundation != null)
            {
                // If the column's grid intersection cannot be resolved, the mat check is skipped
                // and the method returns null.
                var colXY = _grid.ResolveGridIntersection(col.Grid_Intersection);
                if (colXY != null)
                {
                    foreach (var mat in data.Layout_MatFoundation)
                    {
                        if (mat == null || mat.Is_Void) continue;
                        if (!string.Equals(mat.Floor, col.Floor, StringComparison.OrdinalIgnoreCase)) continue;
                        // A mat whose area code does not parse is skipped rather than treated as
                        // covering the column.
                        var area = _grid.ParseAreaCode(mat.Area_Code);
                        if (area == null) continue;
                        // Bounds are widened by 1.0 on every side: for an area with x from 0 to
                        // 6000, a column at x = 6000.8 is inside and one at x = 6001.5 is not.
                        if (colXY.Value.x >= area.Value.x0 - 1.0 && colXY.Value.x <= area.Value.x1 + 1.0 &&
                            colXY.Value.y >= area.Value.y0 - 1.0 && colXY.Value.y <= area.Value.y1 + 1.0)
                        {
                            return new Dictionary<string, object>
                            {
                                ["restraint"] = "Fixed",
                                ["support_type"] = "MatFoundation",
                                ["support_instance_id"] = mat.Instance_ID ?? "",
                                ["support_type_id"] = mat.Type_ID ?? ""
                            };
                        }
                    }
                }
            }

            // Null means no strip or mat foundation, and no index entry, matched this column.
            return null;
        }

        /// <summary>
        /// Accepts a column that names either strip end exactly, or whose resolved point lies
        /// within 1.0 of the segment between the two end points.
        /// </summary>
        private bool IsColumnOnStripFoundation(string colGI, string startGrid, string endGrid)
        {
            // A strip with a missing end grid never matches.
            if (string.IsNullOrEmpty(startGrid) || string.IsNullOrEmpty(endGrid)) return false;
            // Name matches at either end succeed without resolving any coordinates.
            if (string.Equals(colGI, startGrid, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(colGI, endGrid, StringComparison.OrdinalIgnoreCase)) return true;

            // 緩和: column が strip 中心線の線分上にあれば support 扱い
            var c = _grid.ResolveGridIntersection(colGI);
            var a = _grid.ResolveGridIntersection(startGrid);
            var b = _grid.ResolveGridIntersection(endGrid);
            // If any of the three grid names cannot be resolved, the geometric test is not
            // attempted.
            if (c == null || a == null || b == null) return false;

            double cx = c.Value.x, cy = c.Value.y;
            double ax = a.Value.x, ay = a.Value.y;
            double bx = b.Value.x, by = b.Value.y;
            double dx = bx - ax, dy = by - ay;
            double l2 = dx * dx + dy * dy;
            // Segments shorter than 1.0 (squared length under 1.0) are treated as degenerate and
            // rejected, which also avoids dividing by near zero below.
            if (l2 < 1.0) return false;
            // The cross product magnitude divided by the segment length gives the column's
            // perpendicular distance from the line through a and b.
            double crossProduct = Math.Abs((cx - ax) * dy - (cy - ay) * dx);
            double distFrom_a_to_c_line = crossProduct / Math.Sqrt(l2);
            if (distFrom_a_to_c_line > 1.0) return false; // not on the strip's centerline
            // projection t on the segment 0..1 (allow ±1mm tolerance on each end)
            double t = ((cx - ax) * dx + (cy - ay) * dy) / l2;
            // Dividing 1.0 by the length converts a tolerance of 1.0 along the segment into t
            // units. With a=(0,0), b=(6000,0) and c=(6000.5,0): t = 1.0000833, which is within 1 +
            // 1/6000 = 1.0001667, so the method returns true.
            return t >= -1.0 / Math.Sqrt(l2) && t <= 1.0 + 1.0 / Math.Sqrt(l2);
        }

        /// <summary>
        /// Pairs the finished root wrapper with the properties dictionary that is already attached
        /// to it.
        /// </summary>
        public class ConversionResult
        {
            public SpeckleRootCollectionWrapper Root { get; set; }
            public Dictionary<string, object> Properties { get; set; }
        }
    }
}
