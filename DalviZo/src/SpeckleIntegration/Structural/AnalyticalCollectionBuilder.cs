/*
 * Turns sheet-based building data into a Speckle analytical model made of line members. Build runs
 * one extractor per member category in a fixed order. Each extractor resolves grid XY and floor Z
 * through the grid resolver, looks up its catalog entry, gets a shared property (and through it a
 * material) from case-insensitive caches, and asks the node engine for both end nodes. Only after
 * every member exists do the restraint passes look up nodes at foundation and pile positions and
 * overwrite their restraint. Build then places the cached materials, properties, nodes and members
 * in four child collections under one root, and the target mapper decorates every material,
 * property and member as it is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;
using Speckle.Objects.Geometry;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>
    /// LoB/GSA-ready data exporter. Reads <see cref="BuildingData"/> sheets, builds a shared
    /// node cloud (FEM vertices), and emits line-based <see cref="MbpMember1D"/> objects plus
    /// material/property databases, all wrapped in a single root <see cref="Collection"/>.
    /// NO FEM solving happens here. Recipients (LoB, Speckle Revit) apply meshing.
    /// </summary>
    public class AnalyticalCollectionBuilder
    {
        // ===================================================================
        // Fields & Constructor
        // ===================================================================

        private readonly BuildingData _data;
        /// <summary>
        /// Decorates each material, property and member right after it is built; falls back to
        /// GenericMapper when the caller passes null.
        /// </summary>
        private readonly IAnalyticalTargetMapper _mapper;
        /// <summary>
        /// Shared node store: every extractor creates its end points through it, and the restraint
        /// passes later search it, so it must be filled before restraints are injected.
        /// </summary>
        private readonly NodeMergeEngine _nodeEngine;
        /// <summary>
        /// Keyed by material id, ignoring case, so "m1" and "M1" resolve to one material object.
        /// </summary>
        private readonly Dictionary<string, MbpStructuralMaterial> _materialCache;
        /// <summary>
        /// Keyed by "category|typeId", ignoring case; a cache hit ignores the catalog arguments of
        /// the later call, so the first member of a type fixes its section, shape and material.
        /// </summary>
        private readonly Dictionary<string, MbpProperty1D> _propertyCache;
        /// <summary>
        /// Members in extraction order. Build only appends, so a second Build on the same instance
        /// adds every member again while the caches and nodes carry over.
        /// </summary>
        private readonly List<MbpMember1D> _members;

        /// <summary>
        /// Built from the same data as the extractors; supplies grid intersections, area-code boxes
        /// and per-floor Z values to every extractor and restraint pass.
        /// </summary>
        private readonly GridResolver _grid;

        /// <summary>
        /// Only data is required. A null mapper becomes GenericMapper, and the node tolerance
        /// defaults to 1.0 mm. All caches and lists start empty and are filled by Build.
        /// </summary>
        public AnalyticalCollectionBuilder(
            BuildingData data,
            IAnalyticalTargetMapper? mapper,
            double toleranceMm = 1.0)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            _mapper = mapper ?? new GenericMapper();
            _nodeEngine = new NodeMergeEngine(toleranceMm);
            _materialCache = new Dictionary<string, MbpStructuralMaterial>(StringComparer.OrdinalIgnoreCase);
            _propertyCache = new Dictionary<string, MbpProperty1D>(StringComparer.OrdinalIgnoreCase);
            _members = new List<MbpMember1D>();
            _grid = new GridResolver(data);
        }

        // ===================================================================
        // Public API
        // ===================================================================

        /// <summary>
        /// Orchestrates the full structural translation pipeline.
        /// Returns a single unencapsulated root <see cref="Collection"/> named "Structural Model".
        /// </summary>
        public Speckle.Sdk.Models.Collections.Collection Build()
        {
            // Members must be created before the restraint passes, because those passes only look
            // up existing nodes and never create them. Within the extractors, the order decides
            // which member first creates a shared node and which request first fills a property
            // cache entry.
            ProcessColumns();
            ProcessMainBeams();
            ProcessSecondaryBeams();
            ProcessTertiaryBeams();
            ProcessCantileverBeams();
            ProcessBraces();
            ProcessPosts();
            // Piles run after foundations, so a node matched by both passes ends up Pinned; the
            // later assignment wins.
            InjectFoundationRestraints();
            InjectPileRestraints();

            // Every cached property is referenced by at least one member, since each extractor
            // builds its member right after getting a non-null property. Materials are only
            // created through properties, so the same holds for them.
            var materialsCol = MakeCollection(
                "Materials",
                _materialCache.Values.Cast<Base>().ToList());

            var propertiesCol = MakeCollection(
                "Properties1D",
                _propertyCache.Values.Cast<Base>().ToList());

            var nodesCol = MakeCollection(
                "Nodes",
                _nodeEngine.Nodes.Cast<Base>().ToList());

            var membersCol = MakeCollection(
                "Members1D",
                _members.Cast<Base>().ToList());

            // The root and each child collection get a fresh Guid, so these ids differ between
            // runs even for identical input. Member ids come from the sheets instead.
            var root = new Speckle.Sdk.Models.Collections.Collection
            {
                name = "Structural Model",
                applicationId = Guid.NewGuid().ToString(),
                elements = new List<Base>
                {
                    materialsCol,
                    propertiesCol,
                    nodesCol,
                    membersCol
                }
            };

            // Metadata is stored as dynamic properties on the root. The member, material and
            // property counts equal the sizes of the lists handed to the child collections.
            root["mbp_target"] = _mapper.Target.ToString();
            root["mbp_node_count"] = _nodeEngine.Count;
            root["mbp_member_count"] = _members.Count;
            root["mbp_material_count"] = _materialCache.Count;
            root["mbp_property_count"] = _propertyCache.Count;

            return root;
        }

        // ===================================================================
        // Material / Property Helpers
        // ===================================================================

        /// <summary>
        /// Fetches a <see cref="MbpStructuralMaterial"/> from cache or creates it from
        /// the matching <c>Material_ID</c> entry in the Catalog_Material sheet.
        /// </summary>
        private MbpStructuralMaterial GetOrCreateMaterial(string materialId)
        {
            // Null or blank ids all fall back to one shared DEFAULT entry, so a property whose
            // catalog lacks a material still gets one.
            if (string.IsNullOrWhiteSpace(materialId))
                materialId = "DEFAULT";

            // Returns the object built on the first request for this id. The cache's comparer
            // makes the lookup ignore case.
            if (_materialCache.TryGetValue(materialId, out var cached))
                return cached;

            // A null Catalog_Material sheet or no match leaves catEntry null. Resolve is still
            // called in that case, so a material is always built, and its name falls back to the
            // requested id.
            var catEntry = _data.Catalog_Material?
                .FirstOrDefault(m => string.Equals(m?.Material_ID, materialId, StringComparison.OrdinalIgnoreCase));

            var props = MaterialDefaultsHelper.Resolve(catEntry);

            // Name and grade take the catalog's casing when an entry matched, but applicationId
            // keeps the id as first requested. For example, if "m1" is requested against catalog
            // "M1", name is "M1" and applicationId is "mat_m1".
            var mat = new MbpStructuralMaterial
            {
                name = catEntry?.Material_ID ?? materialId,
                grade = catEntry?.Material_ID ?? materialId,
                materialType = props.MaterialType,
                elasticModulus = props.YoungsModulus,
                poissonsRatio = props.PoissonRatio,
                density = props.Density,
                shearModulus = props.ShearModulus,
                yieldStrength = props.YieldStrength,
                applicationId = $"mat_{materialId}"
            };
            // Surface whether these are real sheet values or database lookups
            mat["mbp_property_source"] = props.Source;

            // Decoration happens before caching, so every later cache hit returns the
            // already-decorated object.
            _mapper.DecorateMaterial(mat);
            _materialCache[materialId] = mat;
            return mat;
        }

        /// <summary>
        /// Fetches a <see cref="MbpProperty1D"/> from cache or creates it from a catalog entry.
        /// Cache key = memberCategory + "|" + typeId to allow the same TypeId across categories.
        /// </summary>
        private MbpProperty1D? GetOrCreateProperty(
            string? typeId,
            string memberCategory,
            string materialId,
            string sectionProfile,
            string shapeType)
        {
            // A missing type id means no property; every caller treats null as a reason to skip
            // the member.
            if (string.IsNullOrWhiteSpace(typeId)) return null;

            // Example: a column and a post both typed "C1" give keys "Column|C1" and "Post|C1", so
            // they get two separate properties, while "Column|c1" hits the first key.
            var cacheKey = $"{memberCategory}|{typeId}";
            if (_propertyCache.TryGetValue(cacheKey, out var cached))
                return cached;

            // The material is resolved only on a cache miss, so a different material id passed on
            // a later call for the same key is never read.
            var mat = GetOrCreateMaterial(materialId);

            var prop = new MbpProperty1D
            {
                name = typeId,
                material = mat,
                profile = sectionProfile ?? "",
                shapeType = shapeType ?? "",
                memberType = MemberCategoryToType(memberCategory),
                applicationId = $"prop_{memberCategory}_{typeId}"
            };

            _mapper.DecorateProperty(prop);
            _propertyCache[cacheKey] = prop;
            return prop;
        }

        /// <summary>
        /// Matches the category strings exactly and case-sensitively. For example, "Post" gives
        /// "Column" and "TertiaryBeam" gives "Beam"; any other string gives "Other".
        /// </summary>
        private static string MemberCategoryToType(string category) => category switch
        {
            "Column" or "Post" => "Column",
            "MainBeam" or "SecondaryBeam" or "TertiaryBeam" or "CantileverBeam" => "Beam",
            "Brace" => "Brace",
            _ => "Other"
        };

        // ===================================================================
        // Category Extractors — "Factory Module"
        // No FEM spatial calculations for Slab 3D / Roof.
        // ===================================================================

        /// <summary>
        /// Extracts columns by resolving Grid_Intersection from the 2D DataTable grid,
        /// then injecting Instance_ID, Property_ID, Type_ID.
        /// Columns whose Grid_Intersection cannot be resolved are skipped.
        /// </summary>
        private void ProcessColumns()
        {
            // Every skip in this loop happens before any node is created, so a dropped row leaves
            // no stray nodes and, apart from an already-cached property, no other output.
            if (_data.Layout_Column == null) return;

            foreach (var col in _data.Layout_Column)
            {
                if (col == null || col.Is_Void) continue;

                // Both the grid point and the floor's column Z range must resolve. z0 becomes the
                // base and z1 the top.
                var resolved = _grid.ResolveGridIntersection(col.Grid_Intersection);
                var zResult = _grid.ResolveColumnZ(col.Floor);
                if (resolved == null || zResult == null) continue;

                // --- Property & Material ---
                var catEntry = _data.Catalog_Column?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, col.Type_ID, StringComparison.OrdinalIgnoreCase));

                // The catalog lookup ignores case, and the first matching Type_ID wins if the
                // sheet repeats one.
                if (catEntry == null) continue;

                var property = GetOrCreateProperty(
                    col.Type_ID, "Column",
                    catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);

                if (property == null) continue;

                // The offsets shift both ends equally, so the column stays vertical at the offset
                // position.
                double baseX = resolved.Value.x + col.Offset_X;
                double baseY = resolved.Value.y + col.Offset_Y;

                // The base node is placed at z0 and the top node at z1. Other members ending at
                // the same coordinates request the same point from the engine.
                var n1 = _nodeEngine.GetOrCreate(baseX, baseY, zResult.Value.z0,
                    $"N_{col.Floor}_{col.Grid_Intersection}_b");
                var n2 = _nodeEngine.GetOrCreate(baseX, baseY, zResult.Value.z1,
                    $"N_{col.Floor}_{col.Grid_Intersection}_t");

                // The fallback id is built from floor and grid; for example, floor "2F" at "A-1"
                // gives "col_2F_A-1".
                var miid = !string.IsNullOrEmpty(col.Instance_ID) ? col.Instance_ID : $"col_{col.Floor}_{col.Grid_Intersection}";
                // Column ends are always fixed, whatever the sheet contains.
                var member = MakeMember(instanceId: miid, memberCategory: "Column", n1: n1, n2: n2,
                    prop: property, end1: MbpRestraint.Fixed(), end2: MbpRestraint.Fixed(),
                    rotationDeg: col.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Extracts main beams by resolving Start_Grid and End_Grid from the 2D grid map.
        /// </summary>
        private void ProcessMainBeams()
        {
            if (_data.Layout_MainBeam == null) return;

            foreach (var beam in _data.Layout_MainBeam)
            {
                if (beam == null || beam.Is_Void) continue;

                // Both grid ends and the floor's beam-top Z must resolve. The beam is horizontal
                // at that single Z.
                var start = _grid.ResolveGridIntersection(beam.Start_Grid);
                var end = _grid.ResolveGridIntersection(beam.End_Grid);
                var zResult = _grid.ResolveBeamTopZ(beam.Floor);
                if (start == null || end == null || zResult == null) continue;

                var catEntry = _data.Catalog_MainBeam?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, beam.Type_ID, StringComparison.OrdinalIgnoreCase));

                if (catEntry == null) continue;

                var property = GetOrCreateProperty(
                    beam.Type_ID, "MainBeam",
                    catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);

                if (property == null) continue;

                // Start and end take independent offsets, so an offset beam can run skew to its
                // grid line.
                double startX = start.Value.x + beam.Offset_Start_X;
                double startY = start.Value.y + beam.Offset_Start_Y;
                double endX = end.Value.x + beam.Offset_End_X;
                double endY = end.Value.y + beam.Offset_End_Y;
                double z = zResult.Value;

                // Ends at grid intersections on a floor request the same points that other beams
                // framing there request, which lets the engine share nodes between them.
                var n1 = _nodeEngine.GetOrCreate(
                    startX, startY, z, $"N_{beam.Floor}_{beam.Start_Grid}");
                var n2 = _nodeEngine.GetOrCreate(
                    endX, endY, z, $"N_{beam.Floor}_{beam.End_Grid}");

                var iid = !string.IsNullOrEmpty(beam.Instance_ID) ? beam.Instance_ID : $"mb_{beam.Floor}_{beam.Start_Grid}_{beam.End_Grid}";
                var member = MakeMember(
                    instanceId: iid,
                    memberCategory: "MainBeam",
                    n1: n1, n2: n2,
                    prop: property,
                    end1: JointToRestraint(beam.Joint_Start),
                    end2: JointToRestraint(beam.Joint_End),
                    rotationDeg: beam.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Divides secondary beams into <c>Division</c> child <see cref="MbpMember1D"/> objects,
        /// evenly spaced across the area code bounding box. Each span takes its Type_ID and
        /// rotation from the matching <c>Span_Index</c> entry; spans without a Type_ID are skipped.
        /// </summary>
        private void ProcessSecondaryBeams()
        {
            if (_data.Layout_SecondaryBeam == null) return;

            foreach (var beam in _data.Layout_SecondaryBeam)
            {
                // Division is the number of beam lines placed inside the area. A row with zero or
                // negative Division is skipped entirely.
                if (beam == null || beam.Is_Void || beam.Division <= 0) continue;

                // The area code yields a bounding box, and each beam line runs across its full
                // width.
                var area = _grid.ParseAreaCode(beam.Area_Code);
                var zResult = _grid.ResolveBeamTopZ(beam.Floor);
                if (area == null || zResult == null) continue;

                // Only "X", in any case, means lines run along X at a fixed Y. Any other value,
                // including null, places lines along Y at a fixed X.
                bool isXDirection = string.Equals(beam.Direction, "X", StringComparison.OrdinalIgnoreCase);
                // Spans are sorted by index so that the positional fallback below takes them in
                // index order.
                var sortedSpans = (beam.Spans ?? new List<SpanEntry>())
                    .OrderBy(s => s.Span_Index).ToList();

                for (int seg = 1; seg <= beam.Division; seg++)
                {
                    // An exact Span_Index match wins. Otherwise the seg-th entry in sorted order
                    // is used; for example, spans indexed 5 and 9 serve seg 1 and 2. Past the end
                    // of the list there is no entry, so that line is skipped.
                    var spanEntry = sortedSpans.FirstOrDefault(s => s.Span_Index == seg)
                                 ?? (seg - 1 < sortedSpans.Count ? sortedSpans[seg - 1] : null);
                    string typeId = spanEntry?.Type_ID ?? "";

                    // Catalog resolution by typeId
                    SecondaryBeamCatalog? catEntry;
                    MbpProperty1D? property;
                    if (!string.IsNullOrEmpty(typeId))
                    {
                        catEntry = _data.Catalog_SecondaryBeam?
                        .FirstOrDefault(c => string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
                        // An unknown type skips only this line, not the whole row.
                        if (catEntry == null) continue;
                        property = GetOrCreateProperty(typeId, "SecondaryBeam",
                            catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);
                        if (property == null) continue;
                    }
                    else
                    {
                        // Spans without a typeId produce no geometry
                        continue;
                    }

                    double startX, startY, endX, endY;
                    if (isXDirection)
                    {
                        // Lines sit at seg/(Division+1) of the box and never on its edges. For
                        // example, minY 0, maxY 6000 and Division 2 place lines at y 2000 and
                        // 4000.
                        double yFixed = area.Value.minY + (area.Value.maxY - area.Value.minY) * seg / (beam.Division + 1);
                        startX = area.Value.minX; startY = yFixed;
                        endX = area.Value.maxX; endY = yFixed;
                    }
                    else
                    {
                        double xFixed = area.Value.minX + (area.Value.maxX - area.Value.minX) * seg / (beam.Division + 1);
                        startX = xFixed; startY = area.Value.minY;
                        endX = xFixed; endY = area.Value.maxY;
                    }

                    var n1 = _nodeEngine.GetOrCreate(startX, startY, zResult.Value);
                    var n2 = _nodeEngine.GetOrCreate(endX, endY, zResult.Value);

                    // Each line's id adds a suffix to the row id, for example "SB1#span2", so ids
                    // stay distinct within the row.
                    var iid = !string.IsNullOrEmpty(beam.Instance_ID) ? $"{beam.Instance_ID}#span{seg}" : $"sb_{beam.Floor}_{beam.Area_Code}_span{seg}";
                    var member = MakeMember(
                        instanceId: iid,
                        memberCategory: "SecondaryBeam",
                        n1: n1, n2: n2,
                        prop: property,
                        end1: JointToRestraint(beam.Joint_Start),
                        end2: JointToRestraint(beam.Joint_End),
                        rotationDeg: spanEntry?.Rotation ?? 0.0);

                    _members.Add(member);
                }
            }
        }

        /// <summary>
        /// Divides tertiary beam lines into child members placed within the bounds of
        /// their parent secondary beam's span, typed from their own span entries.
        /// </summary>
        private void ProcessTertiaryBeams()
        {
            if (_data.Layout_TertiaryBeam == null) return;

            foreach (var tb in _data.Layout_TertiaryBeam)
            {
                if (tb == null || tb.Is_Void || tb.Division <= 0) continue;

                // Resolve parent secondary beam
                var parent = _data.Layout_SecondaryBeam?
                    .FirstOrDefault(p =>
                        !string.IsNullOrEmpty(tb.Parent_Instance_ID) &&
                        string.Equals(p?.Instance_ID, tb.Parent_Instance_ID, StringComparison.OrdinalIgnoreCase));

                if (parent == null) continue;

                var area = _grid.ParseAreaCode(parent.Area_Code);
                // Z comes from the tertiary row's own floor, not from the parent's.
                var zResult = _grid.ResolveBeamTopZ(tb.Floor);
                if (area == null || zResult == null) continue;

                // The index is clamped only from below, so 0 or a negative value acts as 1. Valid
                // bands run from 1 to Division+1, and a higher index puts the band past the box's
                // far edge.
                int parentSpanIndex = Math.Max(1, tb.Parent_Span_Index);
                int totalChildSegs = Math.Max(1, parent.Division);

                // Resolve parent span bounds
                double pStartX, pStartY, pEndX, pEndY;
                if (string.Equals(parent.Direction, "X", StringComparison.OrdinalIgnoreCase))
                {
                    double pStep = (area.Value.maxY - area.Value.minY) / (totalChildSegs + 1);
                    pStartX = area.Value.minX; pStartY = area.Value.minY + (parentSpanIndex - 1) * pStep;
                    pEndX = area.Value.maxX; pEndY = area.Value.minY + parentSpanIndex * pStep;
                }
                else
                {
                    double pStep = (area.Value.maxX - area.Value.minX) / (totalChildSegs + 1);
                    pStartX = area.Value.minX + (parentSpanIndex - 1) * pStep; pStartY = area.Value.minY;
                    pEndX = area.Value.minX + parentSpanIndex * pStep; pEndY = area.Value.maxY;
                }

                // Tertiary direction is independent of the parent. "X" puts lines at a fixed Y
                // inside the band; any other value puts them at a fixed X.
                bool isXDirection = string.Equals(tb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                var tbSpans = (tb.Spans ?? new List<SpanEntry>()).OrderBy(s => s.Span_Index).ToList();

                for (int seg = 1; seg <= tb.Division; seg++)
                {
                    var spanEntry = tbSpans.FirstOrDefault(s => s.Span_Index == seg)
                                 ?? (seg - 1 < tbSpans.Count ? tbSpans[seg - 1] : null);
                    string typeId = spanEntry?.Type_ID ?? "";

                    // Catalog resolution from SecondaryBeamCatalog (same catalog as parent beams)
                    SecondaryBeamCatalog? catEntry;
                    MbpProperty1D? property;
                    if (!string.IsNullOrEmpty(typeId))
                    {
                        // Types are looked up in the secondary beam catalog but cached under
                        // "TertiaryBeam", so a type id shared with a secondary beam still yields
                        // two properties.
                        catEntry = _data.Catalog_SecondaryBeam?
                            .FirstOrDefault(c => string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
                        if (catEntry == null) continue;
                        property = GetOrCreateProperty(typeId, "TertiaryBeam",
                            catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);
                        if (property == null) continue;
                    }
                    else
                    {
                        continue; // Spans without a typeId produce no geometry
                    }

                    // Child span within parent bounds
                    double startX, startY, endX, endY;
                    if (isXDirection)
                    {
                        // The same interior spacing applies inside the band. For example, a non-X
                        // row with Division 3 in a band spanning x 0 to 8000 places lines at x
                        // 2000, 4000 and 6000, each running across the band's Y range.
                        double cStep = (pEndY - pStartY) / (tb.Division + 1);
                        double tbY = pStartY + cStep * seg;
                        startX = pStartX; startY = tbY; endX = pEndX; endY = tbY;
                    }
                    else
                    {
                        double cStep = (pEndX - pStartX) / (tb.Division + 1);
                        double tbX = pStartX + cStep * seg;
                        startX = tbX; startY = pStartY; endX = tbX; endY = pEndY;
                    }

                    var n1 = _nodeEngine.GetOrCreate(startX, startY, zResult.Value);
                    var n2 = _nodeEngine.GetOrCreate(endX, endY, zResult.Value);

                    // The fallback id uses the raw Parent_Span_Index, not the clamped value.
                    var iid = !string.IsNullOrEmpty(tb.Instance_ID) ? $"{tb.Instance_ID}#span{seg}" : $"tb_{tb.Floor}_{parent.Instance_ID}_{tb.Parent_Span_Index}_span{seg}";
                    _members.Add(MakeMember(
                        instanceId: iid,
                        memberCategory: "TertiaryBeam",
                        n1: n1, n2: n2,
                        prop: property,
                        end1: JointToRestraint(tb.Joint_Start),
                        end2: JointToRestraint(tb.Joint_End),
                        rotationDeg: spanEntry?.Rotation ?? 0.0));
                }
            }
        }

        /// <summary>
        /// Extracts cantilever beams from the 2D grid, rotating the projection based on Direction string.
        /// </summary>
        private void ProcessCantileverBeams()
        {
            if (_data.Layout_CantileverBeam == null) return;

            foreach (var cb in _data.Layout_CantileverBeam)
            {
                if (cb == null || cb.Is_Void) continue;

                var basePoint = _grid.ResolveGridIntersection(cb.Base_Grid);
                var zResult = _grid.ResolveBeamTopZ(cb.Floor);
                if (basePoint == null || zResult == null) continue;

                // Cantilevers use the secondary beam catalog but are cached under their own
                // category.
                var catEntry = _data.Catalog_SecondaryBeam?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, cb.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (catEntry == null) continue;

                var property = GetOrCreateProperty(
                    cb.Type_ID, "CantileverBeam",
                    catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);
                if (property == null) continue;

                double startX = basePoint.Value.x + cb.Offset_Start_X;
                double startY = basePoint.Value.y + cb.Offset_Start_Y;
                double endX = startX;
                double endY = startY;
                
                // Direction is matched exactly and case-sensitively. Any other value, such as
                // "x+", leaves the end on the start, which gives a zero-length member before the
                // end offsets are added.
                switch(cb.Direction)
                {
                    // For example, a start x of 1000 with Length 2500 gives an end x of 3500.
                    case "X+": endX = startX + cb.Length; break;
                    case "X-": endX = startX - cb.Length; break;
                    case "Y+": endY = startY + cb.Length; break;
                    case "Y-": endY = startY - cb.Length; break;
                }
                
                // End offsets apply after the projection, so they shift the tip away from the
                // projected end.
                endX += cb.Offset_End_X;
                endY += cb.Offset_End_Y;

                var n1 = _nodeEngine.GetOrCreate(startX, startY, zResult.Value);
                var n2 = _nodeEngine.GetOrCreate(endX, endY, zResult.Value);

                var iid = !string.IsNullOrEmpty(cb.Instance_ID) ? cb.Instance_ID : $"cb_{cb.Floor}_{cb.Base_Grid}";
                // Both ends read their joint text, so a free tip is not implied: a blank Joint_End
                // gives a fixed end.
                _members.Add(MakeMember(
                    instanceId: iid,
                    memberCategory: "CantileverBeam",
                    n1: n1, n2: n2,
                    prop: property,
                    end1: JointToRestraint(cb.Joint_Start),
                    end2: JointToRestraint(cb.Joint_End),
                    rotationDeg: cb.Rotation));
            }
        }

        /// <summary>
        /// Extracts braces from the 2D DataTable using Start_Grid and End_Grid for XY,
        /// and the floor's column Z range for the start and end Z coordinates.
        /// </summary>
        private void ProcessBraces()
        {
            if (_data.Layout_Brace == null) return;

            foreach (var br in _data.Layout_Brace)
            {
                if (br == null || br.Is_Void) continue;

                var start = _grid.ResolveGridIntersection(br.Start_Grid);
                var end = _grid.ResolveGridIntersection(br.End_Grid);
                // Braces use the column Z range, rising from z0 at the start point to z1 at the
                // end point.
                var zResult = _grid.ResolveColumnZ(br.Floor);
                if (start == null || end == null || zResult == null) continue;

                var catEntry = _data.Catalog_Brace?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, br.Type_ID, StringComparison.OrdinalIgnoreCase));

                if (catEntry == null) continue;

                var property = GetOrCreateProperty(
                    br.Type_ID, "Brace",
                    catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);

                if (property == null) continue;

                double startX = start.Value.x + br.Offset_Start_X;
                double startY = start.Value.y + br.Offset_Start_Y;
                double startZ = zResult.Value.z0;

                double endX = end.Value.x + br.Offset_End_X;
                double endY = end.Value.y + br.Offset_End_Y;
                double endZ = zResult.Value.z1;

                // Type: "Single" produces one member; "Double" produces two members (V-brace / chevron)
                bool isDouble = string.Equals(br.Type, "Double", StringComparison.OrdinalIgnoreCase);
                // Any Type other than "Double", in any case and including null, yields one member.
                int memberCount = isDouble ? 2 : 1;

                for (int i = 1; i <= memberCount; i++)
                {
                    // For double braces: first goes Start→End, second goes End→Start (V-shape)
                    double n1X = (i == 1) ? startX : endX;
                    double n1Y = (i == 1) ? startY : endY;
                    double n2X = (i == 1) ? endX : startX;
                    double n2Y = (i == 1) ? endY : startY;

                    var n1 = _nodeEngine.GetOrCreate(n1X, n1Y, startZ);
                    var n2 = _nodeEngine.GetOrCreate(n2X, n2Y, endZ);

                    // Sheet ids get "#brace1" and "#brace2" only for double braces, while fallback
                    // ids always end in the member index, for example "_1" for a single brace.
                    var iid = !string.IsNullOrEmpty(br.Instance_ID)
                        ? (isDouble ? $"{br.Instance_ID}#brace{i}" : br.Instance_ID)
                        : $"br_{br.Floor}_{br.Start_Grid}_{br.End_Grid}_{i}";

                    // Both brace ends are always pinned, whatever the sheet contains.
                    _members.Add(MakeMember(
                        instanceId: iid,
                        memberCategory: "Brace",
                        n1: n1, n2: n2,
                        prop: property,
                        end1: MbpRestraint.Pinned(), end2: MbpRestraint.Pinned(),
                        rotationDeg: br.Rotation));
                }
            }
        }

        /// <summary>
        /// Extracts small posts (IP points) from the 2D grid.
        /// </summary>
        private void ProcessPosts()
        {
            if (_data.Layout_Post == null) return;

            foreach (var post in _data.Layout_Post)
            {
                if (post == null || post.Is_Void) continue;

                var resolved = _grid.ResolveGridIntersection(post.Grid_Intersection);
                var zResult = _grid.ResolveColumnZ(post.Floor);
                if (resolved == null || zResult == null) continue;

                var catEntry = _data.Catalog_Post?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, post.Type_ID, StringComparison.OrdinalIgnoreCase));

                if (catEntry == null) continue;

                var property = GetOrCreateProperty(
                    post.Type_ID, "Post",
                    catEntry.Material1, catEntry.Section_Profile, catEntry.ShapeType);

                if (property == null) continue;

                // Posts are shifted by Position_X/Y rather than Offset_X/Y; otherwise they run
                // from z0 to z1 like columns.
                double baseX = resolved.Value.x + post.Position_X;
                double baseY = resolved.Value.y + post.Position_Y;

                var n1 = _nodeEngine.GetOrCreate(baseX, baseY, zResult.Value.z0);
                var n2 = _nodeEngine.GetOrCreate(baseX, baseY, zResult.Value.z1);

                var iid = !string.IsNullOrEmpty(post.Instance_ID) ? post.Instance_ID : $"post_{post.Floor}_{post.Grid_Intersection}";
                // Post ends are pinned, unlike columns, although the property still maps the
                // category to "Column".
                _members.Add(MakeMember(
                    instanceId: iid,
                    memberCategory: "Post",
                    n1: n1, n2: n2,
                    prop: property,
                    end1: MbpRestraint.Pinned(), end2: MbpRestraint.Pinned(),
                    rotationDeg: post.Rotation));
            }
        }

        // ===================================================================
        // Restraint Injection
        // ===================================================================

        /// <summary>
        /// Locates nodes coincident with foundation coordinates and marks them
        /// <see cref="MbpRestraint.Fixed"/>. LoB propagates this flag into the FEM model.
        /// </summary>
        private void InjectFoundationRestraints()
        {
            // Isolated foundations — resolve XY from Grid_Intersection, Z from the column base
            if (_data.Layout_IsolatedFoundation != null)
            {
                // These passes change restraints only on nodes that members have already created.
                // A foundation with no member above it changes nothing.
                foreach (var f in _data.Layout_IsolatedFoundation)
                {
                    if (f == null || f.Is_Void) continue;
                    var point = _grid.ResolveGridIntersection(f.Grid_Intersection);
                    if (point == null) continue;
                    var zResult = _grid.ResolveColumnZ(f.Floor);
                    if (zResult == null) continue;

                    double fx = point.Value.x + f.Offset_X;
                    double fy = point.Value.y + f.Offset_Y;
                    // The column base node sits at z0
                    var node = _nodeEngine.TryFind(fx, fy, zResult.Value.z0);
                    if (node != null) node.restraint = MbpRestraint.Fixed();
                }
            }

            // Mat / Raft foundations — fix the ground-level node within the bounding box
            if (_data.Layout_MatFoundation != null)
            {
                foreach (var mf in _data.Layout_MatFoundation)
                {
                    if (mf == null || mf.Is_Void) continue;
                    var area = _grid.ParseAreaCode(mf.Area_Code);
                    var zResult = _grid.ResolveColumnZ(mf.Floor);
                    if (area == null || zResult == null) continue;

                    // Scans every node, not only column bases. Any node within 1.0 of z0 and
                    // inside the box grown by 1.0 on each side becomes fixed, including beam ends
                    // lying at that level. This 1.0 is fixed and independent of toleranceMm.
                    foreach (var node in _nodeEngine.Nodes)
                    {
                        if (node.basePoint == null ||
                            Math.Abs(node.basePoint.z - zResult.Value.z0) > 1.0) continue;
                        if (node.basePoint.x < area.Value.minX - 1.0 ||
                            node.basePoint.x > area.Value.maxX + 1.0) continue;
                        if (node.basePoint.y < area.Value.minY - 1.0 ||
                            node.basePoint.y > area.Value.maxY + 1.0) continue;
                        node.restraint = MbpRestraint.Fixed();
                    }
                }
            }
        }

        /// <summary>
        /// Locates nodes at pile coordinates and marks them <see cref="MbpRestraint.Pinned"/>.
        /// </summary>
        private void InjectPileRestraints()
        {
            if (_data.Layout_Pile == null) return;

            foreach (var pile in _data.Layout_Pile)
            {
                if (pile == null || pile.Is_Void) continue;
                // Unlike isolated foundations, no offset is applied, so a node is found only at
                // the grid point itself.
                var point = _grid.ResolveGridIntersection(pile.Grid_Intersection);
                if (point == null) continue;
                var zResult = _grid.ResolveColumnZ(pile.Floor);
                if (zResult == null) continue;

                // Pile head is at the column base z0
                var node = _nodeEngine.TryFind(point.Value.x, point.Value.y, zResult.Value.z0);
                // This overwrites any Fixed restraint set by a foundation at the same node, since
                // this pass runs last.
                if (node != null) node.restraint = MbpRestraint.Pinned();
            }
        }

        // ===================================================================
        // Member Factory
        // ===================================================================

        private MbpMember1D MakeMember(
            string instanceId,
            string memberCategory,
            MbpNode n1,
            MbpNode n2,
            MbpProperty1D prop,
            MbpRestraint? end1,
            MbpRestraint? end2,
            double rotationDeg)
        {
            // The null-forgiving operators assume each node the engine returns has a base point.
            // The line is in millimetres, matching the unit of the node tolerance.
            var pt1 = n1.basePoint!;
            var pt2 = n2.basePoint!;
            var line = new Line { units = "mm", start = pt1, end = pt2 };

            // Null releases default to fixed, although every caller in this class passes a
            // non-null restraint.
            var member = new MbpMember1D
            {
                name = instanceId,
                applicationId = instanceId,
                baseLine = line,
                end1Node = n1,
                end2Node = n2,
                topology = new List<MbpNode> { n1, n2 },
                property = prop,
                end1Releases = end1 ?? MbpRestraint.Fixed(),
                end2Releases = end2 ?? MbpRestraint.Fixed(),
                memberType = MemberCategoryToType(memberCategory),
                orientationAngle = rotationDeg
            };

            // The category is kept as a dynamic property because memberType merges categories; for
            // example, all four beam kinds become "Beam".
            member["mbp_member_category"] = memberCategory;
            // Decoration runs last, after all standard fields are set.
            _mapper.DecorateMember(member);
            return member;
        }

        /// <summary>
        /// Blank text gives fixed, and "Pin" or "Pinned" in any case gives pinned. Any other text,
        /// such as "Hinge", also gives fixed.
        /// </summary>
        private static MbpRestraint JointToRestraint(string? joint) =>
            string.IsNullOrWhiteSpace(joint)
                ? MbpRestraint.Fixed()
                : joint.Equals("Pin", StringComparison.OrdinalIgnoreCase) || joint.Equals("Pinned", StringComparison.OrdinalIgnoreCase)
                    ? MbpRestraint.Pinned()
                    : MbpRestraint.Fixed();

        // ===================================================================
        // Utility
        // ===================================================================

        private static Speckle.Sdk.Models.Collections.Collection MakeCollection(
            string name,
            List<Base>? elements) =>
            new Speckle.Sdk.Models.Collections.Collection
            {
                name = name,
                applicationId = Guid.NewGuid().ToString(),
                elements = elements ?? new List<Base>()
            };
    }
}
