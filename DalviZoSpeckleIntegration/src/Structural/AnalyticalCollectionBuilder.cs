/*
 * Turns the building layout data into a Speckle structural model. Columns, beams, braces and posts
 * each become a one-dimensional member between two nodes, and foundations and piles then set
 * restraints on nodes that already exist. Build runs the element processors in a fixed order, then
 * the two restraint passes. It then wraps the accumulated materials, section properties, nodes and
 * members into four child collections under one root. Each processor resolves plan points and
 * levels through the grid resolver, skips the element when any lookup or catalogue match fails,
 * and gets its section property, and with it a material, from case-insensitive caches. None of the
 * builder's fields is ever cleared, so one instance backs one model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;

namespace DalviZo.SpeckleIntegration.Structural
{
    /// <summary>
    /// Builds an Analytical Collection containing:
    /// - Nodes (shared between members)
    /// - Members1D (beam/column/brace)
    /// - MBPStructuralMaterial[] (per material_id in Catalog_Material)
    /// - MBPProperty1D[] (per type_id per member_category)
    /// Returns a top-level Collection.
    /// </summary>
    public class AnalyticalCollectionBuilder
    {
        private readonly BuildingData _data;
        private readonly IAnalyticalTargetMapper _mapper;
        /// <summary>
        /// Holds every node the processors request. The restraint passes later only search it, so
        /// it must be filled before they run.
        /// </summary>
        private readonly NodeMergeEngine _nodeEngine;
        /// <summary>
        /// Keyed by material id with case-insensitive comparison, so "s355" and "S355" share one
        /// material. A blank id is stored under "DEFAULT".
        /// </summary>
        private readonly Dictionary<string, MbpStructuralMaterial> _materialCache;
        /// <summary>
        /// Keyed by "category|typeId", so the same type id used by two member categories yields two
        /// separate property objects.
        /// </summary>
        private readonly Dictionary<string, MbpProperty1D> _propertyCache;
        /// <summary>
        /// Members in processor order: columns, then main, secondary, tertiary and cantilever
        /// beams, then braces and posts.
        /// </summary>
        private readonly List<MbpMember1D> _members;
        /// <summary>
        /// Turns grid intersections, floors and area codes into coordinates. Whenever it returns no
        /// value, the calling processor skips that element.
        /// </summary>
        private readonly GridResolver _grid;

        /// <summary>
        /// A null mapper falls back to GenericMapper instead of failing. toleranceMm goes only to
        /// the node engine; the mat-foundation pass below uses its own fixed 1.0 margins.
        /// </summary>
        public AnalyticalCollectionBuilder(BuildingData data, IAnalyticalTargetMapper mapper, double toleranceMm = 1.0)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            _mapper = mapper ?? new GenericMapper();
            _nodeEngine = new NodeMergeEngine(toleranceMm);
            _materialCache = new Dictionary<string, MbpStructuralMaterial>(StringComparer.OrdinalIgnoreCase);
            _propertyCache = new Dictionary<string, MbpProperty1D>(StringComparer.OrdinalIgnoreCase);
            _members = new List<MbpMember1D>();
            _grid = new GridResolver(data);
        }

        /// <summary>
        /// Iterates every layout element, creates shared nodes/properties, returns
        /// a top-level Collection.
        /// </summary>
        public Collection Build()
        {
            // All members must exist before the restraint passes at the end, because those passes
            // only look nodes up, through TryFind or by scanning Nodes.
            ProcessColumns();
            ProcessMainBeams();
            ProcessSecondaryBeams();
            ProcessTertiaryBeams();
            ProcessCantileverBeams();
            ProcessBraces();
            ProcessPosts();
            // Foundations run before piles, so a node found by both passes ends up with the pinned
            // restraint that the pile pass writes last.
            InjectFoundationRestraints();
            InjectPileRestraints();

            // The four child collections are placed under the root in the order materials,
            // properties, nodes, members.
            var matCol = MakeCollection("Materials", _materialCache.Values.Cast<Base>().ToList());
            var propCol = MakeCollection("Properties1D", _propertyCache.Values.Cast<Base>().ToList());
            var nodeCol = MakeCollection("Nodes", _nodeEngine.Nodes.Cast<Base>().ToList());
            var memberCol = MakeCollection("Members1D", _members.Cast<Base>().ToList());

            // A fresh GUID is used for the root applicationId, as for each child collection, so
            // two builds of the same data produce different collection ids.
            var root = new Collection
            {
                name = "Structural Model",
                applicationId = Guid.NewGuid().ToString(),
                elements = new List<Base> { matCol, propCol, nodeCol, memberCol }
            };

            // Summary counts are stored as dynamic properties on the root. The material and
            // property counts equal the number of distinct cache keys, not the number of members
            // using them.
            root["mbp_target"] = _mapper.Target.ToString();
            root["mbp_node_count"] = _nodeEngine.Count;
            root["mbp_member_count"] = _members.Count;
            root["mbp_material_count"] = _materialCache.Count;
            root["mbp_property_count"] = _propertyCache.Count;

            return root;
        }

        /// <summary>
        /// Returns one shared material per id. On a cache miss it matches the id against
        /// Catalog_Material ignoring case, and lets MaterialDefaultsHelper resolve the mechanical
        /// values from that row, which is null when nothing matches. It records the helper's
        /// reported source, has the mapper decorate the material, and caches it under the requested
        /// id.
        /// </summary>
        private MbpStructuralMaterial GetOrCreateMaterial(string materialId)
        {
            if (string.IsNullOrWhiteSpace(materialId))
                materialId = "DEFAULT";

            if (_materialCache.TryGetValue(materialId, out var existing))
                return existing;

            // The catalogue itself may be null, and null rows are passed over by the
            // null-conditional comparison.
            var cat = _data.Catalog_Material?.FirstOrDefault(m =>
                string.Equals(m?.Material_ID, materialId, StringComparison.OrdinalIgnoreCase));

            var props = MaterialDefaultsHelper.Resolve(cat);

            // Name and grade take the catalogue spelling when a row matches, otherwise the
            // requested id, while applicationId always uses the requested id. For example, a first
            // request for "s355" that matches row "S355" gives name "S355" and applicationId
            // "mat_s355".
            var mat = new MbpStructuralMaterial
            {
                name = cat?.Material_ID ?? materialId,
                grade = cat?.Material_ID ?? materialId,
                materialType = props.MaterialType,
                elasticModulus = props.YoungsModulus,
                poissonsRatio = props.PoissonRatio,
                density = props.Density,
                shearModulus = props.ShearModulus,
                yieldStrength = props.YieldStrength,
                applicationId = $"mat_{materialId}"
            };

            mat["mbp_property_source"] = props.Source;

            // Decoration happens before caching, so every later cache hit returns the already
            // decorated object.
            _mapper.DecorateMaterial(mat);
            _materialCache[materialId] = mat;
            return mat;
        }

        /// <summary>
        /// Returns null for a blank type id, and every caller then skips the element. Only the
        /// first call for a key decides material, profile and shape. Later calls with the same
        /// category and type id get the cached property even if they pass different catalogue
        /// values.
        /// </summary>
        private MbpProperty1D GetOrCreateProperty(
            string typeId,
            string memberCategory,
            string materialId,
            string sectionProfile,
            string shapeType)
        {
            if (string.IsNullOrWhiteSpace(typeId))
                return null;

            // Example: type "B1" used by a main beam and by a cantilever gives keys "MainBeam|B1"
            // and "CantileverBeam|B1", so two properties. Because the comparer ignores case, a
            // later "MainBeam|b1" hits the first.
            var key = $"{memberCategory}|{typeId}";
            if (_propertyCache.TryGetValue(key, out var existing))
                return existing;

            // Materials are created only from here, so the materials list holds only materials
            // that at least one property refers to.
            var mat = GetOrCreateMaterial(materialId);

            // A null profile or shape becomes an empty string. memberType is the coarse type from
            // MemberCategoryToType.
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
            _propertyCache[key] = prop;
            return prop;
        }

        /// <summary>
        /// Maps the fine category to a coarse member type by exact, case-sensitive match. Column
        /// and Post give Column, the four beam categories give Beam, Brace gives Brace, and
        /// anything else gives Other.
        /// </summary>
        private static string MemberCategoryToType(string category)
        {
            switch (category)
            {
                case "Column": case "Post": return "Column";
                case "MainBeam": case "SecondaryBeam": case "TertiaryBeam": case "CantileverBeam": return "Beam";
                case "Brace": return "Brace";
                default: return "Other";
            }
        }

        // ==================== Element processors ====================

        private void ProcessColumns()
        {
            // Each column runs vertically from the floor's bottom level to its top level, at its
            // grid intersection shifted by Offset_X/Offset_Y, with both ends fixed.
            if (_data.Layout_Column == null) return;
            foreach (var col in _data.Layout_Column)
            {
                // Void entries are skipped entirely, so they add neither nodes nor members.
                if (col == null || col.Is_Void) continue;

                var pt = _grid.ResolveGridIntersection(col.Grid_Intersection);
                var zs = _grid.ResolveColumnZ(col.Floor);
                // If either the plan point or the floor levels cannot be resolved, the column is
                // dropped without any error.
                if (!pt.HasValue || !zs.HasValue) continue;

                var cat = _data.Catalog_Column?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, col.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (cat == null) continue;

                var prop = GetOrCreateProperty(col.Type_ID, "Column",
                    cat.Material1, cat.Section_Profile, cat.ShapeType);
                if (prop == null) continue;

                var x = pt.Value.x + col.Offset_X;
                var y = pt.Value.y + col.Offset_Y;
                var bottom = zs.Value.bottom;
                var top = zs.Value.top;

                // Only column and main-beam nodes receive a label built from floor and grid; the
                // other processors pass none. Whether a request at an existing point reuses a node
                // is decided by the node engine.
                var nStart = _nodeEngine.GetOrCreate(x, y, bottom, $"N_{col.Floor}_{col.Grid_Intersection}_b");
                var nEnd = _nodeEngine.GetOrCreate(x, y, top, $"N_{col.Floor}_{col.Grid_Intersection}_t");

                // A blank Instance_ID falls back to col_{Floor}_{Grid_Intersection}, which repeats
                // if two columns share a floor and grid intersection.
                var member = MakeMember(
                    !string.IsNullOrEmpty(col.Instance_ID) ? col.Instance_ID : $"col_{col.Floor}_{col.Grid_Intersection}",
                    "Column",
                    nStart, nEnd, prop,
                    MbpRestraint.Fixed(),
                    MbpRestraint.Fixed(),
                    col.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Main beams run horizontally at the floor's beam-top level between two grid
        /// intersections, each end shifted by its own offsets. End restraints come from the joint
        /// strings.
        /// </summary>
        private void ProcessMainBeams()
        {
            if (_data.Layout_MainBeam == null) return;
            foreach (var beam in _data.Layout_MainBeam)
            {
                if (beam == null || beam.Is_Void) continue;

                var pStart = _grid.ResolveGridIntersection(beam.Start_Grid);
                var pEnd = _grid.ResolveGridIntersection(beam.End_Grid);
                var zOpt = _grid.ResolveBeamTopZ(beam.Floor);
                if (!pStart.HasValue || !pEnd.HasValue || !zOpt.HasValue) continue;

                var cat = _data.Catalog_MainBeam?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, beam.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (cat == null) continue;

                var prop = GetOrCreateProperty(beam.Type_ID, "MainBeam",
                    cat.Material1, cat.Section_Profile, cat.ShapeType);
                if (prop == null) continue;

                var sx = pStart.Value.x + beam.Offset_Start_X;
                var sy = pStart.Value.y + beam.Offset_Start_Y;
                var ex = pEnd.Value.x + beam.Offset_End_X;
                var ey = pEnd.Value.y + beam.Offset_End_Y;
                var z = zOpt.Value;

                // Labels come from floor and grid, so two beams meeting at the same grid on one
                // floor propose the same label.
                var nStart = _nodeEngine.GetOrCreate(sx, sy, z, $"N_{beam.Floor}_{beam.Start_Grid}");
                var nEnd = _nodeEngine.GetOrCreate(ex, ey, z, $"N_{beam.Floor}_{beam.End_Grid}");

                var member = MakeMember(
                    !string.IsNullOrEmpty(beam.Instance_ID) ? beam.Instance_ID : $"mb_{beam.Floor}_{beam.Start_Grid}_{beam.End_Grid}",
                    "MainBeam",
                    nStart, nEnd, prop,
                    JointToRestraint(beam.Joint_Start),
                    JointToRestraint(beam.Joint_End),
                    beam.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Fills an area with Division evenly spaced interior lines parallel to Direction. Each
        /// line is a separate member typed by its span entry. A line whose type or catalogue row
        /// cannot be resolved is skipped without shifting the others.
        /// </summary>
        private void ProcessSecondaryBeams()
        {
            if (_data.Layout_SecondaryBeam == null) return;
            foreach (var sb in _data.Layout_SecondaryBeam)
            {
                // A Division of zero or less produces nothing for the entry.
                if (sb == null || sb.Is_Void || sb.Division <= 0) continue;

                (double minX, double maxX, double minY, double maxY)? areaBounds = _grid.ParseAreaCode(sb.Area_Code);
                var zOpt = _grid.ResolveBeamTopZ(sb.Floor);
                if (!areaBounds.HasValue || !zOpt.HasValue) continue;

                // Only "X", in any case, lays the lines along X. Every other value, including
                // blank, lays them along Y.
                var isAlongX = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                // Spans are sorted by Span_Index so the positional fallback below follows index
                // order. A null list becomes empty, and then every line is skipped.
                var spans = sb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();

                // Sprint 6.5 Stage 5: compilar el quad movido una vez por placa de área
                bool hasMovedQuad = _grid.TryGetMovedAreaQuad(sb.Area_Code, out MB_GridGeometry.GridQuad sbMq);

                // Lines are numbered 1..Division and placed at i/(Division+1) across the area, so
                // the area edges themselves never get a line.
                for (int i = 1; i <= sb.Division; i++)
                {
                    var span = spans.FirstOrDefault(s => s.Span_Index == i) ??
                               (i - 1 < spans.Count ? spans[i - 1] : null);
                    var typeId = span?.Type_ID ?? "";
                    if (string.IsNullOrEmpty(typeId)) continue;

                    var catBeam = _data.Catalog_SecondaryBeam?.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
                    if (catBeam == null) continue;

                    var prop = GetOrCreateProperty(typeId, "SecondaryBeam",
                        catBeam.Material1, catBeam.Section_Profile, catBeam.ShapeType);
                    if (prop == null) continue;

                    double startX, startY, endX, endY;
                    if (isAlongX)
                    {
                        // Example: minY 0, maxY 8000, Division 3 gives lines at y = 2000, 4000 and
                        // 6000, each running from minX to maxX.
                        var spanY = areaBounds.Value.minY +
                                    (areaBounds.Value.maxY - areaBounds.Value.minY) * i / (sb.Division + 1);
                        startX = areaBounds.Value.minX; startY = spanY;
                        endX = areaBounds.Value.maxX; endY = spanY;

                        // Span por línea de la grilla movida: en porcentaje v
                        // la línea es horizontal (constante v) interpolada entre minY/maxY.
                        if (hasMovedQuad)
                        {
                            // v works out to i/(Division+1) again, e.g. 0.25 for the first of
                            // three lines. A zero-height area gives 0.
                            double v = areaBounds.Value.maxY > areaBounds.Value.minY
                                ? (spanY - areaBounds.Value.minY) /
                                  (areaBounds.Value.maxY - areaBounds.Value.minY)
                                : 0;
                            var (sl, el) = sbMq.SpanLineAtV(v);
                            startX = sl.x; startY = sl.y;
                            endX = el.x; endY = el.y;
                        }
                    }
                    else
                    {
                        // Same spacing across X: minX 0, maxX 6000 and Division 2 give lines at x
                        // = 2000 and 4000, each running from minY to maxY.
                        var spanX = areaBounds.Value.minX +
                                    (areaBounds.Value.maxX - areaBounds.Value.minX) * i / (sb.Division + 1);
                        startX = spanX; startY = areaBounds.Value.minY;
                        endX = spanX; endY = areaBounds.Value.maxY;

                        // Span por línea de la grilla movida: en porcentaje u
                        // la línea es vertical (constante u) interpolada entre minX/maxX.
                        if (hasMovedQuad)
                        {
                            // u is likewise i/(Division+1), with 0 for a zero-width area.
                            double u = areaBounds.Value.maxX > areaBounds.Value.minX
                                ? (spanX - areaBounds.Value.minX) /
                                  (areaBounds.Value.maxX - areaBounds.Value.minX)
                                : 0;
                            var (sl, el) = sbMq.SpanLineAtU(u);
                            startX = sl.x; startY = sl.y;
                            endX = el.x; endY = el.y;
                        }
                    }

                    var nStart = _nodeEngine.GetOrCreate(startX, startY, zOpt.Value);
                    var nEnd = _nodeEngine.GetOrCreate(endX, endY, zOpt.Value);

                    // Each line needs its own id, so the span number is appended. Instance_ID
                    // "SB3" with Division 2 gives "SB3#span1" and "SB3#span2".
                    string instanceId = string.IsNullOrEmpty(sb.Instance_ID)
                        ? $"sb_{sb.Floor}_{sb.Area_Code}_span{i}"
                        : $"{sb.Instance_ID}#span{i}";

                    // Joint restraints are shared by all lines of the entry. Rotation comes from
                    // the matched span entry and is 0 when none matched.
                    var member = MakeMember(instanceId, "SecondaryBeam",
                        nStart, nEnd, prop,
                        JointToRestraint(sb.Joint_Start),
                        JointToRestraint(sb.Joint_End),
                        span?.Rotation ?? 0);

                    _members.Add(member);
                }
            }
        }

        /// <summary>
        /// Subdivides one band of a parent secondary-beam area: the strip between two consecutive
        /// parent lines, or between an area edge and the nearest line. Inside that band, Division
        /// evenly spaced lines are laid along the tertiary Direction.
        /// </summary>
        private void ProcessTertiaryBeams()
        {
            if (_data.Layout_TertiaryBeam == null) return;
            foreach (var tb in _data.Layout_TertiaryBeam)
            {
                if (tb == null || tb.Is_Void || tb.Division <= 0) continue;

                // The parent is matched by Instance_ID ignoring case. A blank Parent_Instance_ID
                // never matches, so such a tertiary entry is skipped, just as when no parent
                // exists.
                var parentSb = _data.Layout_SecondaryBeam?.FirstOrDefault(p =>
                    !string.IsNullOrEmpty(tb.Parent_Instance_ID) &&
                    string.Equals(p?.Instance_ID, tb.Parent_Instance_ID, StringComparison.OrdinalIgnoreCase));
                if (parentSb == null) continue;

                (double minX, double maxX, double minY, double maxY)? parentBounds = _grid.ParseAreaCode(parentSb.Area_Code);
                var zOpt = _grid.ResolveBeamTopZ(tb.Floor);
                if (!parentBounds.HasValue || !zOpt.HasValue) continue;

                // Both values are clamped to at least 1, so a Parent_Span_Index of 0 selects the
                // first band and a parent with Division 0 is treated as having one line.
                int parentSpanIdx = Math.Max(1, tb.Parent_Span_Index);
                int parentDiv = Math.Max(1, parentSb.Division);
                double parentLineMinX, parentLineMinY, parentLineMaxX, parentLineMaxY;

                var parentIsX = string.Equals(parentSb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                if (parentIsX)
                {
                    // Example: parent Y range 0..8000 with Division 3 gives yStep 2000 and four
                    // bands. Parent_Span_Index 1 is the band 0..2000 and index 2 is 2000..4000.
                    var yStep = (parentBounds.Value.maxY - parentBounds.Value.minY) / (parentDiv + 1);
                    parentLineMinY = parentBounds.Value.minY + yStep * (parentSpanIdx - 1);
                    parentLineMaxY = parentBounds.Value.minY + yStep * parentSpanIdx;
                    parentLineMinX = parentBounds.Value.minX;
                    parentLineMaxX = parentBounds.Value.maxX;
                }
                else
                {
                    // Same band selection across X when the parent lines run along Y; the band
                    // then covers the full area height.
                    var xStep = (parentBounds.Value.maxX - parentBounds.Value.minX) / (parentDiv + 1);
                    parentLineMinX = parentBounds.Value.minX + xStep * (parentSpanIdx - 1);
                    parentLineMaxX = parentBounds.Value.minX + xStep * parentSpanIdx;
                    parentLineMinY = parentBounds.Value.minY;
                    parentLineMaxY = parentBounds.Value.maxY;
                }

                var isAlongX = string.Equals(tb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                var spans = tb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();

                // Sprint 6.5 Stage 5: SubQuad del hijo dentro de la banda del padre.
                // Convención: lado de la grilla padre dividido en parentDiv+1 spans; el
                // hijo pertenece al span (parentSpanIdx-1)-ésimo (0-indexado).
                bool hasMovedQuad = _grid.TryGetMovedAreaQuad(parentSb.Area_Code, out MB_GridGeometry.GridQuad parentMq);
                // The sub-quad covers the same band inside the moved parent quad, using the
                // zero-based band index. It keeps its default value and is not used when no moved
                // quad exists.
                MB_GridGeometry.GridQuad tbSubQuad = default (MB_GridGeometry.GridQuad);
                if (hasMovedQuad)
                    tbSubQuad = parentIsX
                        ? parentMq.SubQuadV(parentDiv, parentSpanIdx - 1)
                        : parentMq.SubQuadU(parentDiv, parentSpanIdx - 1);

                for (int i = 1; i <= tb.Division; i++)
                {
                    // Same span lookup as for secondary beams: exact Span_Index first, then
                    // position in the sorted list.
                    var span = spans.FirstOrDefault(s => s.Span_Index == i) ??
                               (i - 1 < spans.Count ? spans[i - 1] : null);
                    var typeId = span?.Type_ID ?? "";
                    if (string.IsNullOrEmpty(typeId)) continue;

                    // Types are looked up in the secondary-beam catalogue but cached under the
                    // TertiaryBeam category, so they get property objects of their own.
                    var catBeam = _data.Catalog_SecondaryBeam?.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
                    if (catBeam == null) continue;

                    var prop = GetOrCreateProperty(typeId, "TertiaryBeam",
                        catBeam.Material1, catBeam.Section_Profile, catBeam.ShapeType);
                    if (prop == null) continue;

                    double startX, startY, endX, endY;
                    if (isAlongX)
                    {
                        // Example: band 2000..4000 with Division 1 gives stepY 1000, so one line
                        // at y = 3000 runs from the band's minX to its maxX.
                        var stepY = (parentLineMaxY - parentLineMinY) / (tb.Division + 1);
                        var tempY = parentLineMinY + stepY * i;
                        startX = parentLineMinX;
                        endX = parentLineMaxX;
                        startY = tempY;
                        endY = tempY;
                        // Interpola por parámetro v dentro del SubQuad movido (porcentaje
                        // entre los dos bordes u=0 y u=1). Equivalente al lerp clásico
                        // cuando el SubQuad es un paralelogramo.
                        if (hasMovedQuad)
                        {
                            // v is measured within the band, so it equals i/(Division+1), e.g. 0.5
                            // for the single line above. It is applied to the sub-quad, not to the
                            // whole parent quad.
                            double v = parentLineMaxY > parentLineMinY
                                ? (tempY - parentLineMinY) / (parentLineMaxY - parentLineMinY)
                                : 0;
                            var (sl, el) = tbSubQuad.SpanLineAtV(v);
                            startX = sl.x; startY = sl.y;
                            endX = el.x; endY = el.y;
                        }
                    }
                    else
                    {
                        // Along Y the lines cross the band at evenly spaced X values and run the
                        // band's full Y extent.
                        var stepX = (parentLineMaxX - parentLineMinX) / (tb.Division + 1);
                        var tempX = parentLineMinX + stepX * i;
                        startX = tempX;
                        endX = tempX;
                        startY = parentLineMinY;
                        endY = parentLineMaxY;
                        // Interpola por parámetro u dentro del SubQuad movido.
                        if (hasMovedQuad)
                        {
                            double u = parentLineMaxX > parentLineMinX
                                ? (tempX - parentLineMinX) / (parentLineMaxX - parentLineMinX)
                                : 0;
                            var (sl, el) = tbSubQuad.SpanLineAtU(u);
                            startX = sl.x; startY = sl.y;
                            endX = el.x; endY = el.y;
                        }
                    }

                    var nStart = _nodeEngine.GetOrCreate(startX, startY, zOpt.Value);
                    var nEnd = _nodeEngine.GetOrCreate(endX, endY, zOpt.Value);

                    // Without an Instance_ID, the id combines floor, parent id, clamped band index
                    // and line number, e.g. "tb_2_SB3_2_span1".
                    string instanceId = string.IsNullOrEmpty(tb.Instance_ID)
                        ? $"tb_{tb.Floor}_{tb.Parent_Instance_ID}_{parentSpanIdx}_span{i}"
                        : $"{tb.Instance_ID}#span{i}";

                    var member = MakeMember(instanceId, "TertiaryBeam",
                        nStart, nEnd, prop,
                        JointToRestraint(tb.Joint_Start),
                        JointToRestraint(tb.Joint_End),
                        span?.Rotation ?? 0);

                    _members.Add(member);
                }
            }
        }

        /// <summary>
        /// A cantilever starts at a grid intersection plus start offsets and extends Length along
        /// one axis direction at beam-top level. Its type comes from the secondary-beam catalogue.
        /// </summary>
        private void ProcessCantileverBeams()
        {
            if (_data.Layout_CantileverBeam == null) return;
            foreach (var cb in _data.Layout_CantileverBeam)
            {
                if (cb == null || cb.Is_Void) continue;

                var start = _grid.ResolveGridIntersection(cb.Base_Grid);
                var zOpt = _grid.ResolveBeamTopZ(cb.Floor);
                if (!start.HasValue || !zOpt.HasValue) continue;

                var cat = _data.Catalog_SecondaryBeam?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, cb.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (cat == null) continue;

                var prop = GetOrCreateProperty(cb.Type_ID, "CantileverBeam",
                    cat.Material1, cat.Section_Profile, cat.ShapeType);
                if (prop == null) continue;

                var sx = start.Value.x + cb.Offset_Start_X;
                var sy = start.Value.y + cb.Offset_Start_Y;
                var ex = sx;
                var ey = sy;

                // Direction is matched exactly and case-sensitively. Any other value leaves the
                // end on the start point, so only the end offsets move it. Example: start (1000,
                // 0) with "X+" and Length 1500 gives end (2500, 0) before end offsets.
                switch (cb.Direction)
                {
                    case "X+": ex = sx + cb.Length; break;
                    case "X-": ex = sx - cb.Length; break;
                    case "Y+": ey = sy + cb.Length; break;
                    case "Y-": ey = sy - cb.Length; break;
                }
                // End offsets are added after the direction step, so they shift the tip from the
                // computed end, not from the grid point.
                ex += cb.Offset_End_X;
                ey += cb.Offset_End_Y;

                var nStart = _nodeEngine.GetOrCreate(sx, sy, zOpt.Value);
                var nEnd = _nodeEngine.GetOrCreate(ex, ey, zOpt.Value);

                var member = MakeMember(
                    !string.IsNullOrEmpty(cb.Instance_ID) ? cb.Instance_ID : $"cb_{cb.Floor}_{cb.Base_Grid}",
                    "CantileverBeam",
                    nStart, nEnd, prop,
                    JointToRestraint(cb.Joint_Start),
                    JointToRestraint(cb.Joint_End),
                    cb.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Braces run diagonally from the floor's bottom level at one plan point to its top level
        /// at another, pinned at both ends. A "Double" type adds a second, crossing member.
        /// </summary>
        private void ProcessBraces()
        {
            if (_data.Layout_Brace == null) return;
            foreach (var br in _data.Layout_Brace)
            {
                if (br == null || br.Is_Void) continue;

                var pStart = _grid.ResolveGridIntersection(br.Start_Grid);
                var pEnd = _grid.ResolveGridIntersection(br.End_Grid);
                var zsOpt = _grid.ResolveColumnZ(br.Floor);
                if (!pStart.HasValue || !pEnd.HasValue || !zsOpt.HasValue) continue;

                var cat = _data.Catalog_Brace?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, br.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (cat == null) continue;

                var prop = GetOrCreateProperty(br.Type_ID, "Brace",
                    cat.Material1, cat.Section_Profile, cat.ShapeType);
                if (prop == null) continue;

                var sx = pStart.Value.x + br.Offset_Start_X;
                var sy = pStart.Value.y + br.Offset_Start_Y;
                var z1 = zsOpt.Value.bottom;
                var ex = pEnd.Value.x + br.Offset_End_X;
                var ey = pEnd.Value.y + br.Offset_End_Y;
                var z2 = zsOpt.Value.top;

                bool isDouble = string.Equals(br.Type, "Double", StringComparison.OrdinalIgnoreCase);
                // Type "Double", in any case, gives two members; any other value gives one.
                int members = isDouble ? 2 : 1;

                for (int i = 1; i <= members; i++)
                {
                    // For i = 2 the plan points swap while the levels stay, so the two braces
                    // cross. Example: start (0, 0), end (6000, 0), levels 0 and 3500 give (0, 0,
                    // 0)→(6000, 0, 3500) and (6000, 0, 0)→(0, 0, 3500).
                    double seg1X = (i == 1) ? sx : ex;
                    double seg1Y = (i == 1) ? sy : ey;
                    double seg2X = (i == 1) ? ex : sx;
                    double seg2Y = (i == 1) ? ey : sy;

                    var nStart = _nodeEngine.GetOrCreate(seg1X, seg1Y, z1);
                    var nEnd = _nodeEngine.GetOrCreate(seg2X, seg2Y, z2);

                    // A double brace with an Instance_ID gets "#brace1" and "#brace2" suffixes, a
                    // single one keeps the id, and without an id the member number is always
                    // appended.
                    string instanceId = !string.IsNullOrEmpty(br.Instance_ID) ? (isDouble ? $"{br.Instance_ID}#brace{i}" : br.Instance_ID) : $"br_{br.Floor}_{br.Start_Grid}_{br.End_Grid}_{i}";

                    var member = MakeMember(instanceId,
                        "Brace",
                        nStart, nEnd, prop,
                        MbpRestraint.Pinned(),
                        MbpRestraint.Pinned(),
                        br.Rotation);

                    _members.Add(member);
                }
            }
        }

        /// <summary>
        /// Posts are vertical like columns but use Position_X/Position_Y as plan offsets from the
        /// grid intersection, and both ends are pinned.
        /// </summary>
        private void ProcessPosts()
        {
            if (_data.Layout_Post == null) return;
            foreach (var post in _data.Layout_Post)
            {
                if (post == null || post.Is_Void) continue;

                var pt = _grid.ResolveGridIntersection(post.Grid_Intersection);
                var zs = _grid.ResolveColumnZ(post.Floor);
                if (!pt.HasValue || !zs.HasValue) continue;

                var cat = _data.Catalog_Post?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, post.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (cat == null) continue;

                var prop = GetOrCreateProperty(post.Type_ID, "Post",
                    cat.Material1, cat.Section_Profile, cat.ShapeType);
                if (prop == null) continue;

                var x = pt.Value.x + post.Position_X;
                var y = pt.Value.y + post.Position_Y;

                var nStart = _nodeEngine.GetOrCreate(x, y, zs.Value.bottom);
                var nEnd = _nodeEngine.GetOrCreate(x, y, zs.Value.top);

                var member = MakeMember(
                    !string.IsNullOrEmpty(post.Instance_ID) ? post.Instance_ID : $"post_{post.Floor}_{post.Grid_Intersection}",
                    "Post",
                    nStart, nEnd, prop,
                    MbpRestraint.Pinned(),
                    MbpRestraint.Pinned(),
                    post.Rotation);

                _members.Add(member);
            }
        }

        /// <summary>
        /// Isolated footings fix the one node found at their offset grid point and the floor's
        /// bottom level. Mat foundations fix every existing node near that level that lies within
        /// their area.
        /// </summary>
        private void InjectFoundationRestraints()
        {
            if (_data.Layout_IsolatedFoundation != null)
            {
                foreach (var f in _data.Layout_IsolatedFoundation)
                {
                    if (f == null || f.Is_Void) continue;
                    var pt = _grid.ResolveGridIntersection(f.Grid_Intersection);
                    if (!pt.HasValue) continue;
                    var zs = _grid.ResolveColumnZ(f.Floor);
                    if (!zs.HasValue) continue;

                    // This is only a lookup. A footing with no column, post or brace node at that
                    // point changes nothing.
                    var node = _nodeEngine.TryFind(pt.Value.x + f.Offset_X, pt.Value.y + f.Offset_Y, zs.Value.bottom);
                    if (node != null)
                        node.restraint = MbpRestraint.Fixed();
                }
            }

            if (_data.Layout_MatFoundation != null)
            {
                foreach (var mf in _data.Layout_MatFoundation)
                {
                    if (mf == null || mf.Is_Void) continue;
                    (double minX, double maxX, double minY, double maxY)? bounds = _grid.ParseAreaCode(mf.Area_Code);
                    if (!bounds.HasValue) continue;
                    var zs = _grid.ResolveColumnZ(mf.Floor);
                    if (!zs.HasValue) continue;

                    // Borde usará la quad movida (Sprint 6.5 Stage 5) si hay Pts
                    // mobile definidos para la placa. Tolerancia de 1mm
                    // para los nodos sobre borde.
                    bool useMoved = _grid.TryGetMovedAreaQuad(mf.Area_Code, out MB_GridGeometry.GridQuad mq);

                    // Every node in the engine is tested, not only nodes from this floor's
                    // members. Any node near the bottom level and inside the mat is fixed,
                    // including, for example, a brace foot.
                    foreach (var node in _nodeEngine.Nodes)
                    {
                        if (node.basePoint == null) continue;
                        // 1.0 vertical tolerance: with a bottom level of 0, a node at z = 0.8
                        // qualifies and one at z = 1.5 does not.
                        if (Math.Abs(node.basePoint.z - zs.Value.bottom) > 1.0) continue;

                        if (useMoved)
                        {
                            if (GridResolver.QuadContains(mq, node.basePoint.x, node.basePoint.y, 1.0))
                                node.restraint = MbpRestraint.Fixed();
                        }
                        else
                        {
                            // Rectangular test with a 1.0 margin on every side, so a node at x =
                            // maxX + 0.5 still counts.
                            if (node.basePoint.x >= bounds.Value.minX - 1.0 && node.basePoint.x <= bounds.Value.maxX + 1.0 &&
                                node.basePoint.y >= bounds.Value.minY - 1.0 && node.basePoint.y <= bounds.Value.maxY + 1.0)
                            {
                                node.restraint = MbpRestraint.Fixed();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Piles pin the node found at their grid intersection and the floor's bottom level, with
        /// no plan offset. Running after the foundation pass, they replace a fixed restraint set
        /// there on the same node.
        /// </summary>
        private void InjectPileRestraints()
        {
            if (_data.Layout_Pile == null) return;
            foreach (var p in _data.Layout_Pile)
            {
                if (p == null || p.Is_Void) continue;
                var pt = _grid.ResolveGridIntersection(p.Grid_Intersection);
                if (!pt.HasValue) continue;
                var zs = _grid.ResolveColumnZ(p.Floor);
                if (!zs.HasValue) continue;

                var node = _nodeEngine.TryFind(pt.Value.x, pt.Value.y, zs.Value.bottom);
                if (node != null)
                    node.restraint = MbpRestraint.Pinned();
            }
        }

        /// <summary>
        /// Builds a member between two existing nodes, with a millimetre base line taken from the
        /// nodes' basePoint values. Null restraints default to fixed. name and applicationId are
        /// both the instance id. The coarse memberType is derived from the category, while the fine
        /// category is kept in mbp_member_category.
        /// </summary>
        private MbpMember1D MakeMember(
            string instanceId,
            string memberCategory,
            MbpNode n1, MbpNode n2,
            MbpProperty1D prop,
            MbpRestraint end1,
            MbpRestraint end2,
            double rotationDeg)
        {
            var p1 = n1.basePoint;
            var p2 = n2.basePoint;
            var baseLine = new Line
            {
                units = "mm",
                start = p1,
                end = p2
            };

            var member = new MbpMember1D
            {
                name = instanceId,
                applicationId = instanceId,
                baseLine = baseLine,
                end1Node = n1,
                end2Node = n2,
                topology = new List<MbpNode> { n1, n2 },
                property = prop,
                end1Releases = end1 ?? MbpRestraint.Fixed(),
                end2Releases = end2 ?? MbpRestraint.Fixed(),
                memberType = MemberCategoryToType(memberCategory),
                orientationAngle = rotationDeg
            };

            // Set before decoration, so the fine category is already present on the member when
            // the mapper sees it.
            member["mbp_member_category"] = memberCategory;
            _mapper.DecorateMember(member);
            return member;
        }

        /// <summary>
        /// Only "Pin" or "Pinned", ignoring case, yields a pinned end. Null, blank and any other
        /// text, such as "Hinge", yield fixed.
        /// </summary>
        private static MbpRestraint JointToRestraint(string joint)
        {
            if (string.IsNullOrWhiteSpace(joint))
                return MbpRestraint.Fixed();
            if (joint.Equals("Pin", StringComparison.OrdinalIgnoreCase) ||
                joint.Equals("Pinned", StringComparison.OrdinalIgnoreCase))
                return MbpRestraint.Pinned();
            return MbpRestraint.Fixed();
        }

        /// <summary>
        /// Each call gets a new GUID applicationId. A null element list becomes an empty one,
        /// though Build always passes a list.
        /// </summary>
        private static Collection MakeCollection(string name, List<Base> elements)
        {
            return new Collection
            {
                name = name,
                applicationId = Guid.NewGuid().ToString(),
                elements = elements ?? new List<Base>()
            };
        }
    }
}
