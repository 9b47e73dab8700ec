/*
 * Turns a BuildingData model into a Speckle collection tree. Convert makes a root collection that
 * carries metadata properties, then adds one named subcollection for each element kind that has
 * members, a catalogs subtree and, in analytical mode, a structural-model subcollection. Settings
 * fixed at construction steer every later call: the sanitize level, export mode, analytical
 * target, reporter and a grid resolver. In analytical mode Convert first fills three overlay index
 * fields, keyed by beam or node strings, before the element builders run; in viewer mode it clears
 * them. Most problems become warnings on the MappingReporter rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;
using DalviZo.Data;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Converts a DalviZo <see cref="BuildingData"/> into a Speckle
    /// <see cref="SpeckleRootCollectionWrapper"/> hierarchy.
    ///
    /// Collection hierarchy produced:
    ///   DalviZo Building (root)
    ///   ├─ Columns
    ///   ├─ Beams
    ///   ├─ Braces
    ///   ├─ Walls
    ///   ├─ SecondaryBeams
    ///   ├─ TertiaryBeams
    ///   ├─ CantileverBeams
    ///   ├─ Slabs
    ///   ├─ WallOpenings
    ///   ├─ SlabOpenings
    ///   ├─ Posts
    ///   ├─ IsolatedFoundations
    ///   ├─ StripFoundations
    ///   ├─ MatFoundations
    ///   ├─ Piles
    ///   ├─ BeamPointLoads
    ///   ├─ BeamLineLoads
    ///   ├─ Catalogs
    ///   └─ Structural Model   (only when <see cref="SpeckleExportMode.Analytical"/>)
    ///
    /// Empty element collections are not emitted.
    /// </summary>
    public partial class MBPToSpeckleConverter
    {
        // ----------------------------------------------------------------
        // Construction — GridResolver is built once and reused for all
        // coordinate lookups.
        // ----------------------------------------------------------------
        private readonly GridResolver _grid;
        /// <summary>
        /// Decides which metadata text fields BuildMbpProperties blanks. It is compared by enum
        /// order, so Light and Strict must keep their relative positions.
        /// </summary>
        private readonly SanitizeLevel _sanitizeLevel;
        /// <summary>
        /// Never null after construction, because a null reporter argument is replaced with a fresh
        /// MappingReporter. Warning calls therefore need no null check.
        /// </summary>
        private readonly MappingReporter _reporter;
        /// <summary>
        /// Viewer or Analytical. In Convert it decides whether the overlay indexes are built and
        /// whether the Structural Model subcollection is appended.
        /// </summary>
        private readonly SpeckleExportMode _mode;
        /// <summary>
        /// Read by AddStructuralSubcollection to pick the mapper, and written as text into the root
        /// properties.
        /// </summary>
        private readonly Structural.AnalyticalTarget _analyticalTarget;

        // ----------------------------------------------------------------
        // Analytical-mode helpers — populated during Convert().
        // (beamKey → list of load overlay dicts) and (supKey → overlay dict).
        // beamKey format = "{Floor}|{A}|{B}" with A<=B (case-insensitive ordinal).
        // ----------------------------------------------------------------
        private Dictionary<string, List<Dictionary<string, object>>> _analyticalPointLoadIdx;
        /// <summary>
        /// Line-load overlays keyed the same way as the point loads. BuildAnalyticalLineLoadIndex
        /// fills it in analytical mode; otherwise it is reset to null.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> _analyticalLineLoadIdx;
        /// <summary>
        /// Holds one overlay per node key (floor|grid intersection). A later support at the same
        /// key replaces an earlier one.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> _analyticalSupportIdx;

        /// <summary>
        /// Schema version stamped onto the root collection's <c>properties</c> so the
        /// receiver can identify what payload format hydrated the file.
        /// </summary>
        public const string MbpSchemaVersion = "5.3.0";

        private const int LOAD_COLOR_POINT = -53200;
        private const int LOAD_COLOR_LINE = -28672;

        /// <summary>
        /// Default constructor — Viewer mode + Generic analytical target.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter)
            : this(data, sanitizeLevel, reporter, SpeckleExportMode.Viewer, Structural.AnalyticalTarget.Generic)
        {
        }

        /// <summary>
        /// Mode-aware constructor — Generic analytical target by default.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter, SpeckleExportMode mode)
            : this(data, sanitizeLevel, reporter, mode, Structural.AnalyticalTarget.Generic)
        {
        }

        /// <summary>
        /// Full constructor: <paramref name="mode"/> decides viewer-only vs analytical;
        /// <paramref name="analyticalTarget"/> selects the mapper used for the analytical
        /// collection.
        /// </summary>
        public MBPToSpeckleConverter(BuildingData data, SanitizeLevel sanitizeLevel, MappingReporter reporter,
                                     SpeckleExportMode mode, Structural.AnalyticalTarget analyticalTarget)
        {
            // The resolver is built from the BuildingData given here, not the one later passed to
            // Convert. Coordinate lookups therefore reflect the constructor's model.
            _grid = new GridResolver(data);
            _sanitizeLevel = sanitizeLevel;
            _reporter = reporter ?? new MappingReporter();
            _mode = mode;
            _analyticalTarget = analyticalTarget;
        }

        /// <summary>The export mode this converter was constructed with.</summary>
        public SpeckleExportMode Mode { get { return _mode; } }

        /// <summary>The analytical target this converter was constructed with.</summary>
        public Structural.AnalyticalTarget AnalyticalTarget { get { return _analyticalTarget; } }

        // ----------------------------------------------------------------
        // Top-level entry point
        // ----------------------------------------------------------------
        public ConversionResult Convert(BuildingData data)
        {
            // A null model is rejected up front, because the later steps dereference data and its
            // lists directly.
            if (data == null) throw new ArgumentNullException("data");

            // The same name is used for the SDK collection, for the wrapper and as the first
            // element of every child Path.
            string rootName = "DalviZo Building";

            // A new GUID is drawn on each call, so two exports of the same model get different
            // root application IDs.
            Collection sdkRoot = new Collection
            {
                name = rootName,
                applicationId = Guid.NewGuid().ToString()
            };

            // AddMemberCollectionWrapper copies this list before appending a child name, so the
            // root's own Path keeps a single entry.
            List<string> rootPath = new List<string> { rootName };

            // Metadata + GlobalSettings + catalog payloads, handed to the wrapper's Properties.
            Dictionary<string, object> mbpProps = BuildMbpProperties(data);

            // Properties holds the very same dictionary object that Convert returns in
            // ConversionResult.Properties, so a change made through one is seen through the other.
            SpeckleRootCollectionWrapper rootWrapper = new SpeckleRootCollectionWrapper
            {
                Base = sdkRoot,
                Name = rootName,
                Path = rootPath,
                ApplicationId = sdkRoot.applicationId,
                Color = null,
                Material = null,
                Elements = new List<ISpeckleCollectionObject>(),
                Properties = mbpProps
            };

            // ---------- Analytical mode setup ----------
            // Build per-export indexes (point/line load overlays + support overlays) BEFORE the
            // element collections are constructed, so the element builders can use them.
            if (_mode == SpeckleExportMode.Analytical)
            {
                // These three calls must run before the Build*Wrappers calls below, which can read
                // the fields while each collection is made. Because the indexes live in fields,
                // every Convert call rebuilds or clears them.
                _analyticalPointLoadIdx = BuildAnalyticalPointLoadIndex(data);
                _analyticalLineLoadIdx = BuildAnalyticalLineLoadIndex(data);
                _analyticalSupportIdx = BuildAnalyticalSupportIndex(data);

                // Reporter warning — analytical mode deliberately skips walls, openings and
                // foundation geometry.
                int wallCount = (data.Layout_Wall != null
                    ? data.Layout_Wall.Count(w => w != null && !w.Is_Void) : 0);
                // Counting skips null entries and entries marked Is_Void, so the warning appears
                // only when at least one real wall or opening exists.
                int openingCount = (data.Layout_WallOpening != null
                    ? data.Layout_WallOpening.Count(o => o != null && !o.Is_Void) : 0);
                if (wallCount > 0 || openingCount > 0)
                {
                    _reporter.AddWarning(
                        $"Analytical mode: skipped {wallCount} wall(s) and {openingCount} wall opening(s). "
                        + "These are NOT auto-converted to line/area loads or brace equivalents "
                        + "(would affect analysis results). Round-trip via Receive will NOT recover "
                        + "these. Send them in Viewer/Physical mode if geometry is needed.");
                }

                // Each foundation kind is counted the same way, and a null layout list counts as
                // zero.
                int isoCount = (data.Layout_IsolatedFoundation != null
                    ? data.Layout_IsolatedFoundation.Count(f => f != null && !f.Is_Void) : 0);
                int stripCount = (data.Layout_StripFoundation != null
                    ? data.Layout_StripFoundation.Count(f => f != null && !f.Is_Void) : 0);
                int matCount = (data.Layout_MatFoundation != null
                    ? data.Layout_MatFoundation.Count(f => f != null && !f.Is_Void) : 0);
                int pileCount = (data.Layout_Pile != null
                    ? data.Layout_Pile.Count(p => p != null && !p.Is_Void) : 0);
                // One summed test produces a single warning for all four kinds. For example, 2
                // isolated foundations plus 3 piles give a total of 5 and one message listing 2,
                // 0, 0 and 3.
                if (isoCount + stripCount + matCount + pileCount > 0)
                {
                    _reporter.AddWarning(
                        $"Analytical mode: skipped foundation geometry ({isoCount} isolated, "
                        + $"{stripCount} strip, {matCount} mat, {pileCount} pile). "
                        + "Support conditions are injected instead "
                        + "(Column.properties.mbp_analytical_support + Structural Model node restraints "
                        + "under mat/strip areas). Send in Viewer/Physical mode if foundation geometry "
                        + "is needed.");
                }
            }
            else
            {
                // Viewer mode: ensure stale state from any prior analytical export is cleared
                // so loads aren't accidentally embedded into a viewer-only payload.
                _analyticalPointLoadIdx = null;
                _analyticalLineLoadIdx = null;
                _analyticalSupportIdx = null;
            }

            // ---------- Per-element collections ----------
            AddMemberCollectionWrapper(rootWrapper, "Columns",             BuildColumnWrappers(data, rootPath));
            // Call order, starting with Columns, sets the order of subcollections in
            // root.Elements. A builder that returns null or an empty list leaves no subcollection
            // for that kind, so receivers cannot rely on a fixed set of children.
            AddMemberCollectionWrapper(rootWrapper, "Beams",               BuildMainBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Braces",              BuildBraceWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Walls",               BuildWallWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "SecondaryBeams",      BuildSecondaryBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "TertiaryBeams",       BuildTertiaryBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "CantileverBeams",     BuildCantileverBeamWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Slabs",               BuildSlabWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "WallOpenings",        BuildWallOpeningWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "SlabOpenings",        BuildSlabOpeningWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Posts",               BuildPostWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "IsolatedFoundations", BuildIsolatedFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "StripFoundations",    BuildStripFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "MatFoundations",      BuildMatFoundationWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "Piles",               BuildPileWrappers(data, rootPath));
            // Loads are added after every member kind, so they follow the beams they refer to in
            // the child order.
            AddMemberCollectionWrapper(rootWrapper, "BeamPointLoads",      BuildBeamPointLoadWrappers(data, rootPath));
            AddMemberCollectionWrapper(rootWrapper, "BeamLineLoads",       BuildBeamLineLoadWrappers(data, rootPath));

            // ---------- Catalogs subtree ----------
            AddCatalogsSubtree(rootWrapper, data, rootPath);

            // ---------- Structural Model (analytical) sibling subcollection ----------
            if (_mode == SpeckleExportMode.Analytical)
            {
                // Appended after the catalogs, so when present it is the final child of the root.
                AddStructuralSubcollection(rootWrapper, data, rootPath);
            }

            return new ConversionResult { Root = rootWrapper, Properties = mbpProps };
        }

        /// <summary>
        /// Build the analytical sibling subcollection produced by
        /// <see cref="Structural.AnalyticalCollectionBuilder"/>. Sits alongside the
        /// element collections so receivers can pick either.
        /// </summary>
        private void AddStructuralSubcollection(SpeckleCollectionWrapper root, BuildingData data, List<string> rootPath)
        {
            // Any exception during mapping or building is caught and logged. A failed analytical
            // model then leaves the export with its element collections and catalogs instead of
            // aborting Convert.
            try
            {
                // A single dedicated target value selects its own specialised mapper; every other
                // value, Generic included, falls back to GenericMapper.
                Structural.IAnalyticalTargetMapper mapper =
                    _analyticalTarget == Structural.AnalyticalTarget.ETABS
                        ? (Structural.IAnalyticalTargetMapper)new Structural.EtabsMapper()
                        : new Structural.GenericMapper();

                var builder = new Structural.AnalyticalCollectionBuilder(data, mapper, 1d);
                // Build produces the structural collection itself; the wrapper below only frames
                // it within the tree.
                var structural = builder.Build();

                // The path copies rootPath before appending, so the shared root path list is left
                // unchanged.
                List<string> subPath = new List<string>(rootPath) { "Structural Model" };
                // Elements stays empty because the analytical content travels inside Base, not as
                // wrapped child objects.
                var subWrapper = new SpeckleCollectionWrapper
                {
                    Base = structural,
                    Name = "Structural Model",
                    Path = subPath,
                    ApplicationId = structural.applicationId,
                    Color = null,
                    Material = null,
                    Elements = new List<ISpeckleCollectionObject>()
                };
                root.Elements.Add(subWrapper);

                // Success is also logged through AddWarning. The entry lists the target and four
                // counts, each read by name from the built collection's dynamic members.
                _reporter.AddWarning(
                    $"Analytical structural model: target={_analyticalTarget}, "
                    + $"materials={((DynamicBase)structural)["mbp_material_count"]}, "
                    + $"properties={((DynamicBase)structural)["mbp_property_count"]}, "
                    + $"nodes={((DynamicBase)structural)["mbp_node_count"]}, "
                    + $"members={((DynamicBase)structural)["mbp_member_count"]}");
            }
            catch (Exception ex)
            {
                // Only the message text is kept; the exception type and stack trace are not
                // recorded.
                _reporter.AddWarning("AddStructuralSubcollection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the dictionary of MBP root metadata: export info, BuildingMetadata,
        /// GlobalSettings, grids, grid nodes, levels, catalogs, load settings and the
        /// structural plan (the latter as JSON strings).
        ///
        /// Project name, building name, project code, client and architect are gated
        /// behind <see cref="SanitizeLevel"/>; notes are stripped at a lower level.
        /// </summary>
        private Dictionary<string, object> BuildMbpProperties(BuildingData data)
        {
            // Sanitize levels are ordered: Strict blanks the names and codes, while notes are
            // blanked from Light upward. Blanked fields are written as "" rather than removed, so
            // the key set stays the same at every level.
            bool stripPersonal = _sanitizeLevel >= SanitizeLevel.Strict;
            bool stripMetric = _sanitizeLevel >= SanitizeLevel.Light;

            // The export identity keys are written at every sanitize level. mbp_export_app_version
            // repeats the schema version string, and the timestamp is UTC in the round-trip "o"
            // format.
            Dictionary<string, object> props = new Dictionary<string, object>
            {
                ["mbp_schema_version"]      = MbpSchemaVersion,
                ["mbp_export_app"]          = "DalviZo",
                ["mbp_export_app_version"]  = MbpSchemaVersion,
                ["mbp_export_timestamp"]    = DateTime.UtcNow.ToString("o"),
                ["mbp_sanitize_level"]      = _sanitizeLevel.ToString(),
                ["mbp_export_mode"]         = _mode.ToString(),
                ["mbp_analytical_target"]   = _analyticalTarget.ToString(),
            };

            // A null Metadata leaves the mbp_metadata key out entirely. Sanitizing works
            // differently: it keeps the keys and blanks their values.
            if (data.Metadata != null)
            {
                BuildingMetadata md = data.Metadata;
                // Only the five name and code fields and the notes respond to sanitizing. Dates,
                // design and seismic fields pass through at every level, with null strings turned
                // into empty strings and numbers copied as they are.
                props["mbp_metadata"] = new Dictionary<string, object>
                {
                    ["projectName"]        = stripPersonal ? "" : (md.Project_Name ?? ""),
                    ["buildingName"]       = stripPersonal ? "" : (md.Building_Name ?? ""),
                    ["projectCode"]        = stripPersonal ? "" : (md.Project_Code ?? ""),
                    ["clientName"]         = stripPersonal ? "" : (md.Client_Name ?? ""),
                    ["architectName"]      = stripPersonal ? "" : (md.Architect_Name ?? ""),
                    ["createdDate"]        = md.Created_Date ?? "",
                    ["modifiedDate"]       = md.Modified_Date ?? "",
                    ["structureType"]      = md.Structure_Type ?? "",
                    ["storiesAbove"]       = md.Stories_Above,
                    ["storiesBelow"]       = md.Stories_Below,
                    ["buildingUse"]        = md.Building_Use ?? "",
                    ["designStandard"]     = md.Design_Standard ?? "",
                    ["seismicZone"]        = md.Seismic_Zone ?? "",
                    ["siteClass"]          = md.Site_Class ?? "",
                    ["seismicSystemX"]     = md.Seismic_System_X ?? "",
                    ["seismicSystemY"]     = md.Seismic_System_Y ?? "",
                    ["basicWindSpeed"]     = md.Basic_Wind_Speed,
                    ["terrainCategory"]    = md.Terrain_Category ?? "",
                    ["notes"]              = stripMetric ? "" : (md.Notes ?? ""),
                };
            }

            // Null text settings get the defaults "metric" and "Y+", so receivers always see a
            // value; origin and angle numbers pass through unchanged.
            if (data.Global != null)
            {
                GlobalSettings gs = data.Global;
                props["mbp_global"] = new Dictionary<string, object>
                {
                    ["unitSystem"]       = gs.UnitSystem ?? "metric",
                    ["originX"]          = gs.Origin_X,
                    ["originY"]          = gs.Origin_Y,
                    ["originZ"]          = gs.Origin_Z,
                    ["northDirection"]   = gs.North_Direction ?? "Y+",
                    ["trueNorthAngle"]   = gs.True_North_Angle,
                };
            }

            if (data.Grids != null)
            {
                // Grids, levels and the structural plan are stored as compact JSON strings rather
                // than dictionaries, so receivers must parse them. Each of these keys is absent
                // when its source is null.
                props["mbp_grids_json"] = JsonConvert.SerializeObject(data.Grids, Formatting.None);
            }

            // Grid nodes are emitted only when present.
            if (data.Grid_Nodes != null && data.Grid_Nodes.Count > 0)
            {
                // Unlike grids, an empty node list also leaves this key out.
                props["mbp_grid_nodes_json"] = JsonConvert.SerializeObject(data.Grid_Nodes, Formatting.None);
            }

            if (data.Levels != null)
            {
                props["mbp_levels_json"] = JsonConvert.SerializeObject(data.Levels, Formatting.None);
            }

            // ---------- Catalogs + LoadSettings bundles ----------
            props["mbp_catalogs_json"] = JsonConvert.SerializeObject(new
            {
                Catalog_Column               = data.Catalog_Column,
                Catalog_MainBeam             = data.Catalog_MainBeam,
                Catalog_SecondaryBeam        = data.Catalog_SecondaryBeam,
                Catalog_Brace                = data.Catalog_Brace,
                Catalog_Post                 = data.Catalog_Post,
                Catalog_Wall                 = data.Catalog_Wall,
                Catalog_Slab                 = data.Catalog_Slab,
                Catalog_Material             = data.Catalog_Material,
                Catalog_IsolatedFoundation   = data.Catalog_IsolatedFoundation,
                Catalog_StripFoundation      = data.Catalog_StripFoundation,
                Catalog_MatFoundation        = data.Catalog_MatFoundation,
                Catalog_Pile                 = data.Catalog_Pile,
                Catalog_Connection           = data.Catalog_Connection,
                Catalog_WallLoad             = data.Catalog_WallLoad,
                Catalog_PointLoad            = data.Catalog_PointLoad,
                Catalog_LineLoad             = data.Catalog_LineLoad,
            }, Formatting.None);

            // The catalog bundle above and this load bundle are always written. A null list inside
            // either is serialized as JSON null under its property name, so each bundle keeps a
            // fixed shape.
            props["mbp_load_settings_json"] = JsonConvert.SerializeObject(new
            {
                Load_Settings_JPN    = data.Load_Settings_JPN,
                Load_Settings_INT    = data.Load_Settings_INT,
                Snow_Load_Settings   = data.Snow_Load_Settings,
                Load_Combinations    = data.Load_Combinations,
            }, Formatting.None);

            if (data.Structural_Plan != null)
            {
                props["mbp_structural_plan_json"] = JsonConvert.SerializeObject(data.Structural_Plan, Formatting.None);
            }

            return props;
        }

        /// <summary>
        /// Adds a named subcollection holding <paramref name="children"/> under
        /// <paramref name="root"/>. Nothing is added when there are no children.
        /// </summary>
        private static void AddMemberCollectionWrapper(SpeckleCollectionWrapper root, string name, List<SpeckleDataObjectWrapper> children)
        {
            // This early return is what keeps empty element kinds out of the tree.
            if (children == null || children.Count == 0) return;

            // Copying root.Path before appending leaves the parent's list unchanged. For example,
            // a root path of [rootName] gives this child [rootName, name].
            var path = new List<string>(root.Path) { name };
            // Like the root, each subcollection gets a fresh GUID on every export.
            Collection sdkCollection = new Collection
            {
                name = name,
                applicationId = Guid.NewGuid().ToString()
            };

            // Cast only re-types the items, so every child must already implement
            // ISpeckleCollectionObject. Otherwise ToList throws while it materializes the list.
            var wrapper = new SpeckleCollectionWrapper
            {
                Base = sdkCollection,
                Name = name,
                Path = path,
                ApplicationId = sdkCollection.applicationId,
                Color = null,
                Material = null,
                Elements = children.Cast<ISpeckleCollectionObject>().ToList()
            };
            // Appended at the end, so the order of calls decides the position among siblings.
            root.Elements.Add(wrapper);
        }

        /// <summary>Serializes custom properties to JSON; empty string when none or on failure.</summary>
        private static string SerializeCustomProperties(Dictionary<string, object> customProperties)
        {
            // Null, empty and failing input all produce the same empty string, so a caller cannot
            // tell them apart from the result.
            if (customProperties == null || customProperties.Count == 0) return "";
            try
            {
                return JsonConvert.SerializeObject(customProperties);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Looks up the slab catalog thickness for a type id; 0 when not found.</summary>
        private static double ResolveSlabCatalogThickness(BuildingData data, string typeId)
        {
            // The null-conditional on data means a null model also yields 0 instead of throwing.
            if (data?.Catalog_Slab == null || string.IsNullOrEmpty(typeId)) return 0d;
            // Matching ignores case and skips null catalog entries, and the first match wins. For
            // example, type id "s200" matches an entry whose Type_ID is "S200"; with no match the
            // result is 0.
            return data.Catalog_Slab
                .FirstOrDefault(c => string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase))
                ?.Thickness ?? 0d;
        }

        /// <summary>
        /// Builds the beam key <c>{Floor}|{A}|{B}</c> with the two grid keys ordered
        /// (case-insensitive ordinal) so both directions map to the same key.
        /// </summary>
        private static string MakeBeamKey(string floor, string gridA, string gridB)
        {
            // Nulls become empty strings, so the key always has three parts separated by bars.
            string f = floor ?? "";
            string a = gridA ?? "";
            string b = gridB ?? "";
            // Ordering makes the key independent of direction. With floor 2F and grids B3 and A3,
            // B3 compares after A3, so the key is 2F|A3|B3, the same as for A3 then B3. When the
            // two grids differ only in case, the compare returns 0 and the given order is kept;
            // the indexes still match because their lookups ignore case.
            if (string.Compare(a, b, StringComparison.OrdinalIgnoreCase) <= 0)
                return $"{f}|{a}|{b}";
            return $"{f}|{b}|{a}";
        }

        // ヘルパー: 階と通り番号からキーを作る
        private static string MakeNodeKey(string floor, string gi)
        {
            // There is no ordering or null replacement here. A null floor or grid concatenates as
            // empty text, so a null floor with grid A1 gives |A1.
            return floor + "|" + gi;
        }

        // ============================================================
        // Analytical-mode helpers
        // ============================================================

        /// <summary>
        /// Builds the analytical point-load overlay index keyed by beam
        /// (<c>{Floor}|{A}|{B}</c>, see <see cref="MakeBeamKey"/>). Only loads on main
        /// beams are indexed; several loads on the same beam become a list.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> BuildAnalyticalPointLoadIndex(BuildingData data)
        {
            // Keys are compared ignoring case, as MakeBeamKey does, so keys that differ only in
            // case share one bucket.
            var idx = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            // A null layout yields an empty index rather than null, so readers can look keys up
            // without a null check.
            if (data.Layout_BeamPointLoad == null) return idx;

            foreach (var pl in data.Layout_BeamPointLoad)
            {
                if (pl == null) continue;
                // A missing parent type counts as MainBeam. Any other parent type is skipped, so
                // loads on secondary or other beams never enter this index.
                if (!string.Equals(pl.Parent_Member_Type ?? "MainBeam", "MainBeam", StringComparison.OrdinalIgnoreCase))
                    continue;

                // MakeBeamKey orders the start and end grids, so a load recorded from either end
                // lands on the same beam key.
                string key = MakeBeamKey(pl.Floor, pl.Start_Grid, pl.End_Grid);

                // Look up the catalog for load-definition detail.
                var pc = data.Catalog_PointLoad?.FirstOrDefault(c =>
                    c != null && string.Equals(c.Load_ID, pl.Load_ID, StringComparison.OrdinalIgnoreCase));

                // The catalog lookup takes the first entry whose Load_ID matches ignoring case.
                // With no match or no catalog, p_dead falls back to 0, description becomes empty
                // and p_live has no fallback, so it is null.
                var overlay = new Dictionary<string, object>
                {
                    ["instance_id"]       = pl.Instance_ID ?? "",
                    ["load_id"]           = pl.Load_ID ?? "",
                    ["position"]          = pl.Position,
                    ["p_dead"]            = pc?.P_Dead ?? 0d,
                    ["p_live"]            = pc?.P_Live,
                    ["description"]       = pc?.Description ?? "",
                    ["notes"]             = pl.Notes ?? "",
                };

                // Several loads on one beam share a bucket in input order. For example, two loads
                // on 1F|X1|X2 give one key holding a two-item list.
                if (!idx.TryGetValue(key, out var bucketList))
                {
                    bucketList = new List<Dictionary<string, object>>();
                    idx[key] = bucketList;
                }
                bucketList.Add(overlay);
            }
            return idx;
        }

        /// <summary>
        /// Builds the analytical support overlay index keyed by node key
        /// — isolated foundations and piles become fixed supports.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> BuildAnalyticalSupportIndex(BuildingData data)
        {
            var idx = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            if (data.Layout_IsolatedFoundation != null)
            {
                foreach (var f in data.Layout_IsolatedFoundation)
                {
                    // Null and void foundations create no support, which matches how Convert
                    // counts foundations for its warning.
                    if (f == null || f.Is_Void) continue;
                    string nodeKey = MakeNodeKey(f.Floor, f.Grid_Intersection);
                    // Indexer assignment overwrites, so when two isolated foundations share a
                    // floor and intersection, the later one in the list wins.
                    idx[nodeKey] = new Dictionary<string, object>
                    {
                        ["restraint"]           = "Fixed",
                        ["support_type"]        = "IsolatedFoundation",
                        ["support_instance_id"] = f.Instance_ID ?? "",
                        ["support_type_id"]     = f.Type_ID ?? "",
                    };
                }
            }
            if (data.Layout_Pile != null)
            {
                // Piles are processed after isolated foundations, so a pile at the same node key
                // replaces that overlay. Pile entries also carry their arrangement.
                foreach (var p in data.Layout_Pile)
                {
                    if (p == null || p.Is_Void) continue;
                    string nodeKey = MakeNodeKey(p.Floor, p.Grid_Intersection);
                    idx[nodeKey] = new Dictionary<string, object>
                    {
                        ["restraint"]           = "Fixed",
                        ["support_type"]        = "Pile",
                        ["support_instance_id"] = p.Instance_ID ?? "",
                        ["support_type_id"]     = p.Type_ID ?? "",
                        ["pile_arrangement"]    = p.Arrangement ?? "",
                    };
                }
            }
            // Strip and mat foundations add nothing here; only isolated foundations and piles are
            // read into this index.
            return idx;
        }
    }
}
