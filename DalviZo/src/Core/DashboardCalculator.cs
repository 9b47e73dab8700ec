/*
 * Computes a structural quantity takeoff from a BuildingData model: a count, length, area, volume
 * and weight for each floor, member category, material and type. The constructor first resolves
 * grid label positions and storey heights, and the Collect methods use them to turn grid
 * references, area codes and floor names into millimetre lengths and areas. CalculateQuantityTable
 * runs every Collect method, which each add one InternalRecord per layout member found in its
 * catalog, then groups the records, converts them to metres, tonnes and Japanese category names,
 * and sorts them. Where grid nodes carry offsets, a grid system and mitered cantilever corners are
 * built lazily once, and moved quadrilaterals then replace rectangular areas.
 */
using DalviZo.Data;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalviZo.Core
{
    public class DashboardCalculator
    {
        /// <summary>
        /// Fallback densities in kg/m³, used only when a member's material has no positive density.
        /// Weight is computed as volume in mm³ × 1e-9 × density.
        /// </summary>
        private const double DEFAULT_DENSITY_STEEL = 7850.0;
        private const double DEFAULT_DENSITY_RC = 2400.0;
        private const double DEFAULT_DENSITY_WOOD = 600.0;

        /// <summary>
        /// Source model read by every Collect method. Building the calculator also writes resolved
        /// distances back into its grid objects.
        /// </summary>
        private readonly BuildingData _data;
        /// <summary>
        /// Grid label to position in mm along its axis, case-insensitive. X and Y labels share one
        /// dictionary.
        /// </summary>
        private Dictionary<string, double> _gridPos;
        /// <summary>
        /// Extra per-node XY shifts, keyed by the composed X/Y node key. Only nodes with a nonzero
        /// offset are stored.
        /// </summary>
        private Dictionary<string, (double ox, double oy)> _nodeOffsets;
        /// <summary>
        /// Floor label or name to storey height in mm. The top level maps to 0.
        /// </summary>
        private Dictionary<string, double> _floorHeight;
        /// <summary>
        /// Lazily built grid system. It stays null when no node offsets exist or when construction
        /// throws.
        /// </summary>
        private MB_GridSystem _gridSystemForQuad;
        /// <summary>
        /// Set on the first attempt, so a null grid system is not rebuilt on every area lookup.
        /// </summary>
        private bool _gridSystemForQuadTried;
        /// <summary>
        /// Mitered cantilever slab corner points, keyed by the slab objects from _data, or null
        /// when none were produced.
        /// </summary>
        private Dictionary<LayoutCantileverSlab, Point3d[]> _cantQuadCorners;
        /// <summary>
        /// Guards the single build attempt of _cantQuadCorners, just as _gridSystemForQuadTried
        /// does for the grid system.
        /// </summary>
        private bool _cantQuadCornersTried;

        /// <summary>
        /// Grid positions and floor heights are precomputed here because every Collect method reads
        /// them. The calculator reflects the model's grids and levels as they were at construction.
        /// </summary>
        public DashboardCalculator(BuildingData data)
        {
            _data = data;
            BuildGridPositions();
            BuildFloorHeights();
        }

        /// <summary>
        /// Each Collect method appends raw per-member records. Their order does not matter, because
        /// the rows are grouped afterwards.
        /// </summary>
        public List<QuantityRow> CalculateQuantityTable()
        {
            if (_data == null)
                return new List<QuantityRow>();

            var records = new List<InternalRecord>();

            CollectColumns(records);
            CollectPosts(records);
            CollectMainBeams(records);
            CollectSecondaryBeams(records);
            CollectTertiaryBeams(records);
            CollectCantileverBeams(records);
            CollectWalls(records);
            CollectSlabs(records);
            CollectCantileverSlabs(records);
            CollectBraces(records);
            CollectIsolatedFoundations(records);
            CollectStripFoundations(records);
            CollectMatFoundations(records);
            CollectPiles(records);

            // Levels in ascending elevation, with both labels and names, used to sort rows from
            // bottom to top.
            var floorOrder = BuildFloorOrder();

            // Groups by floor, category key, material and type. Length is null when the group's
            // first record is an area or point member, and area is shown only for area members.
            // Units convert mm→m, mm²→m², mm³→m³ and kg→t; for example, 3e7 mm³ becomes 0.03 m³
            // and 235.5 kg becomes 0.2355 t. Floors absent from the level order sort last, by
            // name. CategorySortOrder receives the Japanese name that CategoryJpName has already
            // produced.
            return records
                .GroupBy(r => new { r.Floor, r.Category, r.Material, r.TypeID })
                .Select(g => new QuantityRow
                {
                    Floor = g.Key.Floor,
                    Category = CategoryJpName(g.Key.Category),
                    Material = g.Key.Material,
                    TypeID = g.Key.TypeID,
                    Count = g.Count(),
                    Length_m = g.First().IsAreaMember || g.First().IsPointMember ? (double?)null : (double?)(g.Sum(r => r.Length_mm) * 0.001),
                    Area_m2 = !g.First().IsAreaMember ? (double?)null : (double?)(g.Sum(r => r.Area_mm2) * 1e-6),
                    Volume_m3 = g.Sum(r => r.Volume_mm3) * 1e-9,
                    Weight_t = g.Sum(r => r.Weight_kg) * 1e-3
                })
                .OrderBy(r => { int idx = floorOrder.IndexOf(r.Floor); return idx < 0 ? int.MaxValue : idx; })
                .ThenBy(r => r.Floor)
                .ThenBy(r => CategorySortOrder(r.Category))
                .ThenBy(r => r.Material)
                .ThenBy(r => r.TypeID)
                .ToList();
        }

        // ================================================================
        // 集計処理部分
        // ================================================================

        private void CollectColumns(List<InternalRecord> records)
        {
            // Type_IDs in the catalog must be unique and non-null, because ToDictionary throws on
            // a duplicate or null key. A null catalog becomes an empty one, so no columns are
            // recorded.
            if (_data.Layout_Column == null) return;
            var catalog = _data.Catalog_Column?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, ColumnCatalog>();

            // Void members are skipped in every Collect method.
            foreach (var col in _data.Layout_Column.Where(c => !c.Is_Void))
            {
                // Column length is the storey height of its floor. Columns on the top level get 0
                // and are skipped. With levels at 0 and 3500, a 1F column is 3500 mm long.
                double len = GetFloorHeight(col.Floor);
                if (len <= 0) continue;
                // A null Type_ID is looked up as "", so it misses instead of throwing. Members
                // with unknown types produce no record.
                if (catalog.TryGetValue(col.Type_ID ?? "", out var cat))
                {
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    // S and SRC columns take the steel shape and profile, W takes the wood ones,
                    // and everything else takes RC. The section area times the length gives a
                    // volume in mm³, despite the variable's name.
                    double area = ComputeSectionArea(
                        cat.Member_Type == "S" || cat.Member_Type == "SRC" ? cat.ShapeType_S :
                        cat.Member_Type == "W" ? cat.ShapeType_W : cat.ShapeType_RC,
                        cat.Member_Type == "S" || cat.Member_Type == "SRC" ? cat.Section_Profile_S_Start :
                        cat.Member_Type == "W" ? cat.Section_Profile_W_Start : cat.Section_Profile_RC_Start) * len;
                    // For an SRC column the density comes from the first non-null material of S,
                    // RC or W, so a set steel grade's density is used. Other member types use the
                    // material shown in the row.
                    double density = GetDensity(cat.Member_Type == "SRC" ? cat.Material_S ?? cat.Material_RC ?? cat.Material_W : mat, cat.Member_Type);
                    // Example: a 10000 mm² steel section × 3000 mm gives 3e7 mm³. That is 0.03 m³
                    // × 7850 kg/m³ = 235.5 kg.
                    records.Add(new InternalRecord { Floor = col.Floor, Category = "Column", Material = mat, TypeID = col.Type_ID, IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density });
                }
            }
        }

        private void CollectPosts(List<InternalRecord> records)
        {
            if (_data.Layout_Post == null) return;
            var catalog = _data.Catalog_Post?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, PostCatalog>();

            foreach (var post in _data.Layout_Post.Where(p => !p.Is_Void))
            {
                // Posts also span one full storey, so posts on the top level are skipped as well.
                double len = GetFloorHeight(post.Floor);
                if (len <= 0) continue;
                if (catalog.TryGetValue(post.Type_ID ?? "", out var cat))
                {
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    // Unlike columns, posts use ComputePrimarySection, which takes the RC section
                    // for SRC members.
                    double area = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start, cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start) * len;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord { Floor = post.Floor, Category = "Post", Material = mat, TypeID = post.Type_ID, IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density });
                }
            }
        }

        private void CollectMainBeams(List<InternalRecord> records)
        {
            if (_data.Layout_MainBeam == null) return;
            var catalog = _data.Catalog_MainBeam?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, MainBeamCatalog>();

            foreach (var mb in _data.Layout_MainBeam.Where(b => !b.Is_Void))
            {
                // Endpoints are grid intersections such as "X1-Y1". Unknown or unparsable grids
                // resolve to (0, 0).
                var (sx, sy) = GetIntersectionXY(mb.Start_Grid);
                var (ex, ey) = GetIntersectionXY(mb.End_Grid);
                // The end Z offset relative to the start gives the beam's slope. Example: a 6000
                // mm plan run with an end 200 mm lower gives sqrt(6000² + 200²) ≈ 6003.3 mm.
                double dz = mb.Offset_End_Z - mb.Offset_Start_Z;
                double len = ComputeActualLength(sx, sy, ex, ey, mb.Offset_Start_X, mb.Offset_Start_Y, mb.Offset_End_X, mb.Offset_End_Y, dz);
                if (len <= 0) continue;
                if (catalog.TryGetValue(mb.Type_ID ?? "", out var cat))
                {
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    double area = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start, cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start) * len;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord { Floor = mb.Floor, Category = "MainBeam", Material = mat, TypeID = mb.Type_ID, IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density });
                }
            }
        }

        private void CollectSecondaryBeams(List<InternalRecord> records)
        {
            if (_data.Layout_SecondaryBeam == null)
                return;

            var catalog = _data.Catalog_SecondaryBeam?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, SecondaryBeamCatalog>();

            foreach (var sb in _data.Layout_SecondaryBeam.Where(b => !b.Is_Void))
            {
                // The area code's rectangle gives both spans. The beam runs along its Direction:
                // "X" takes spanX, and anything else, including a null direction, takes spanY.
                var (spanX, spanY) = ComputeAreaSpans(sb.Area_Code);
                double areaLength = (sb.Direction?.Equals("X", StringComparison.OrdinalIgnoreCase) ?? false) ? spanX : spanY;
                if (areaLength <= 0) continue;
                if (sb.Spans == null || sb.Spans.Count == 0) continue;

                // Example: a 12000 mm span with Division 3 gives 4000 mm per beam. A Division of 0
                // or less uses the whole span.
                double nominalSpan = sb.Division > 0 ? areaLength / sb.Division : areaLength;
                double[] beamLengths = null;
                // Per-beam lengths from the moved quadrilateral are used only when the area is
                // affected by a node offset and its code parses. The beam positions are spread
                // across the perpendicular nominal extent.
                if (sb.Division > 0 && TryGetMovedAreaQuad(sb.Area_Code, out var areaQuad) &&
                    TryGetAreaNominalBounds(sb.Area_Code, out double nxMin, out double nxMax,
                        out double nyMin, out double nyMax))
                {
                    bool xDir = sb.Direction?.Equals("X", StringComparison.OrdinalIgnoreCase) ?? false;
                    beamLengths = xDir
                        ? TertiaryQuantityGeometry.ComputeQuadBeamLengths(areaQuad, true, nyMin, nyMax, sb.Division)
                        : TertiaryQuantityGeometry.ComputeQuadBeamLengths(areaQuad, false, nxMin, nxMax, sb.Division);
                }

                // The index advances even for spans that are skipped, so each span stays paired
                // with its own entry in beamLengths.
                int spanIdx = -1;
                foreach (var span in sb.Spans)
                {
                    spanIdx++;
                    string typeId = span.Type_ID?.Trim() ?? "";
                    if (string.IsNullOrEmpty(typeId) || !catalog.TryGetValue(typeId, out var cat))
                        continue;

                    // When quad lengths exist, each entry is divided by Division. Spans past the
                    // end of the array, or with no quad, fall back to the nominal span.
                    double len = beamLengths != null && spanIdx < beamLengths.Length
                        ? beamLengths[spanIdx] / sb.Division
                        : nominalSpan;
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    double area = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start, cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start) * len;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord { Floor = sb.Floor, Category = "SecondaryBeam", Material = mat, TypeID = typeId, IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density });
                }
            }
        }

        private void CollectTertiaryBeams(List<InternalRecord> records)
        {
            // Tertiary beams are placed inside secondary-beam strips, so without secondary beams
            // there is no parent geometry.
            if (_data.Layout_TertiaryBeam == null || _data.Layout_SecondaryBeam == null)
                return;

            var sbCatalog = _data.Catalog_SecondaryBeam?.ToDictionary(c => c.Type_ID, c => c)
                ?? new Dictionary<string, SecondaryBeamCatalog>();
            var slabCatalog = _data.Catalog_Slab?.ToDictionary(c => c.Type_ID, c => c)
                ?? new Dictionary<string, SlabCatalog>();

            // Parent lookup by instance ID. When IDs repeat, the first secondary beam with that ID
            // wins.
            var parentByInstance = _data.Layout_SecondaryBeam
                .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                .GroupBy(sb => sb.Instance_ID)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var tb in _data.Layout_TertiaryBeam.Where(t => !t.Is_Void))
            {
                LayoutSecondaryBeam parent = null;
                if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) &&
                    parentByInstance.TryGetValue(tb.Parent_Instance_ID, out var byInstance))
                {
                    parent = byInstance;
                }
                else
                {
                    // Without a usable instance ID, the parent is the first secondary beam on the
                    // same floor with the same area code and direction, compared
                    // case-insensitively.
                    parent = _data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                        string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                }

                // A parent whose area code does not parse gives no bounds, so its tertiary beams
                // and slabs are not counted.
                if (parent == null ||
                    !TryGetAreaNominalBounds(parent.Area_Code, out double xMin, out double xMax, out double yMin, out double yMax))
                    continue;

                // Division and span index are clamped to at least 1. A zero or negative value is
                // treated as a single strip, or as the first strip.
                int parentDiv = Math.Max(1, parent.Division);
                int spanIndex = Math.Max(1, tb.Parent_Span_Index);
                // Nominal rectangle of the parent strip that holds this tertiary beam group.
                var subRect = TertiaryQuantityGeometry.ComputeSubRect(xMin, xMax, yMin, yMax,
                    parent.Direction, parentDiv, spanIndex);

                // The same parent strip as a quadrilateral, used only when a node offset moves the
                // parent area.
                bool usedQuad = TryGetMovedAreaQuad(parent.Area_Code, out var parentQuad);
                MB_GridGeometry.GridQuad parentSubQuad = default;
                if (usedQuad)
                    parentSubQuad = TertiaryQuantityGeometry.ComputeParentSubQuad(parentQuad,
                        parent.Direction, parentDiv, spanIndex);

                int childDiv = Math.Max(1, tb.Division);
                bool xDir = tb.Direction?.Equals("X", StringComparison.OrdinalIgnoreCase) ?? false;
                double[] childBeamLengths = null;
                if (usedQuad)
                {
                    // X-direction children pass the sub-rectangle's Y extent and other directions
                    // pass its X extent, in the same way the secondary beam calculation passes the
                    // perpendicular range.
                    double subStart = xDir ? subRect.YMin : subRect.XMin;
                    double subEnd = xDir ? subRect.YMax : subRect.XMax;
                    childBeamLengths = TertiaryQuantityGeometry.ComputeQuadBeamLengths(
                        parentSubQuad, xDir, subStart, subEnd, childDiv);
                }
                // Fallback length used whenever no quad length is available for a span.
                double nominalPerBeam = TertiaryQuantityGeometry.NominalBeamLengthPerBeam(tb.Direction, subRect, childDiv);

                // The index is kept aligned with childBeamLengths even for spans that are skipped.
                int childSpanIdx = -1;
                foreach (var span in tb.Spans ?? new List<SpanEntry>())
                {
                    childSpanIdx++;
                    string typeId = span.Type_ID?.Trim() ?? "";
                    // Tertiary beam types are resolved in the secondary beam catalog, so both
                    // share type IDs.
                    if (string.IsNullOrEmpty(typeId) || !sbCatalog.TryGetValue(typeId, out var cat))
                        continue;

                    double len = childBeamLengths != null && childSpanIdx < childBeamLengths.Length
                        ? childBeamLengths[childSpanIdx] / childDiv
                        : nominalPerBeam;
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    double area = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start,
                        cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start) * len;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord
                    {
                        Floor = tb.Floor, Category = "TertiaryBeam", Material = mat, TypeID = typeId,
                        IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density
                    });
                }

                // Slabs between tertiary beams form childDiv + 1 strips. Entries past that count
                // are ignored.
                var completeSpans = tb.GetSpansWithTrailing().ToList();
                int expectedSlabSpans = childDiv + 1;
                for (int i = 0; i < completeSpans.Count && i < expectedSlabSpans; i++)
                {
                    string typeId = completeSpans[i].Slab_Type_ID?.Trim() ?? "";
                    if (string.IsNullOrEmpty(typeId) || !slabCatalog.TryGetValue(typeId, out var cat))
                        continue;

                    // Slab thickness is the first number of the RC profile. A zero or unparsable
                    // thickness skips the strip.
                    double thickness = ParseSingleDimension(cat.Section_Profile_RC_Start);
                    if (thickness <= 0)
                        continue;

                    // With a moved quad, strip i is cut across the V direction for X-running beams
                    // and across U otherwise. Without one, every strip gets the same nominal area.
                    double area = usedQuad
                        ? (xDir ? parentSubQuad.SubQuadV(childDiv, i) : parentSubQuad.SubQuadU(childDiv, i)).Area()
                        : TertiaryQuantityGeometry.NominalTertiarySlabArea(tb.Direction, subRect, childDiv);
                    if (area <= 0) continue;

                    double vol = area * thickness;
                    records.Add(new InternalRecord
                    {
                        Floor = tb.Floor,
                        Category = "Slab",
                        Material = cat.Material_RC ?? "-",
                        TypeID = typeId,
                        IsAreaMember = true,
                        Area_mm2 = area,
                        Volume_mm3 = vol,
                        Weight_kg = vol * 1e-9 * GetDensity(cat.Material_RC, "RC")
                    });
                }
            }
        }

        private void CollectCantileverBeams(List<InternalRecord> records)
        {
            if (_data.Layout_CantileverBeam == null) return;
            // Cantilever beams use the secondary beam catalog for their types.
            var catalog = _data.Catalog_SecondaryBeam?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, SecondaryBeamCatalog>();
            foreach (var cb in _data.Layout_CantileverBeam.Where(b => !b.Is_Void))
            {
                double len;
                // A BeamNose spans two grid points written with slashes. For example,
                // "X1/Y1-X2/Y1" becomes "X1-Y1" and "X2-Y1".
                if (cb.Type?.Equals("BeamNose", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    string[] parts = (cb.Base_Grid ?? "").Split('-');
                    if (parts.Length < 2) continue;
                    string gridA = parts[0].Replace("/", "-");
                    string gridB = parts[1].Replace("/", "-");
                    var (sx, sy) = GetIntersectionXY(gridA);
                    var (ex, ey) = GetIntersectionXY(gridB);
                    double dz = cb.Offset_End_Z - cb.Offset_Start_Z;
                    len = ComputeActualLength(sx, sy, ex, ey, cb.Offset_Start_X, cb.Offset_Start_Y, cb.Offset_End_X, cb.Offset_End_Y, dz);
                }
                else
                {
                    // Other cantilevers run Length along a signed axis from the base. Example:
                    // "Y-" with Length 2000 and zero offsets gives (0, -2000), so the length is
                    // 2000 mm.
                    var (dirX, dirY) = ParseDirectionXY(cb.Direction);
                    double ex = dirX * cb.Length + cb.Offset_End_X;
                    double ey = dirY * cb.Length + cb.Offset_End_Y;
                    double dz = cb.Offset_End_Z - cb.Offset_Start_Z;
                    len = Math.Sqrt(ex * ex + ey * ey + dz * dz);
                }
                if (len <= 0) continue;
                if (catalog.TryGetValue(cb.Type_ID ?? "", out var cat))
                {
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    double area = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start, cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start) * len;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord { Floor = cb.Floor, Category = "CantileverBeam", Material = mat, TypeID = cb.Type_ID, IsAreaMember = false, Length_mm = len, Volume_mm3 = area, Weight_kg = area * 1e-9 * density });
                }
            }
        }

        private void CollectWalls(List<InternalRecord> records)
        {
            if (_data.Layout_Wall == null) return;
            var catalog = _data.Catalog_Wall?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, WallCatalog>();

            // Walls follow the same grid-to-grid length as beams, but with no Z component.
            foreach (var wall in _data.Layout_Wall.Where(w => !w.Is_Void))
            {
                var (sx, sy) = GetIntersectionXY(wall.Start_Grid);
                var (ex, ey) = GetIntersectionXY(wall.End_Grid);
                double len = ComputeActualLength(sx, sy, ex, ey, wall.Offset_Start_X, wall.Offset_Start_Y, wall.Offset_End_X, wall.Offset_End_Y, 0);
                double wallH = GetFloorHeight(wall.Floor);
                // Walls on the top level have no storey height and are skipped.
                if (len <= 0 || wallH <= 0) continue;

                if (catalog.TryGetValue(wall.Type_ID ?? "", out var cat))
                {
                    double thickness = ParseSingleDimension(cat.Section_Profile_RC_Start);
                    if (thickness <= 0) continue;

                    // Example: a 6000 mm wall × 3500 mm storey gives 21 m². At 200 mm thickness
                    // that is 4.2 m³, or 10080 kg at 2400 kg/m³.
                    double area = len * wallH;
                    double vol = area * thickness;
                    double density = GetDensity(cat.Material_RC, "RC");
                    records.Add(new InternalRecord { Floor = wall.Floor, Category = "Wall", Material = cat.Material_RC ?? "-", TypeID = wall.Type_ID, IsAreaMember = true, Area_mm2 = area, Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density });
                }
            }
        }

        private void CollectSlabs(List<InternalRecord> records)
        {
            if (_data.Layout_Slab != null)
            {
                var catalog = _data.Catalog_Slab?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, SlabCatalog>();
                foreach (var slab in _data.Layout_Slab.Where(s => !s.Is_Void))
                {
                    // The rectangle from the area code is replaced by the moved quadrilateral's
                    // area when a node offset affects the area.
                    var (spanX, spanY) = ComputeAreaSpans(slab.Area_Code);
                    double area = spanX * spanY;
                    if (TryGetMovedAreaQuad(slab.Area_Code, out var areaQuad))
                        area = areaQuad.Area();
                    if (area <= 0) continue;
                    if (catalog.TryGetValue(slab.Type_ID ?? "", out var cat))
                    {
                        double thickness = ParseSingleDimension(cat.Section_Profile_RC_Start);
                        if (thickness <= 0) continue;
                        double vol = area * thickness;
                        double density = GetDensity(cat.Material_RC, "RC");
                        records.Add(new InternalRecord { Floor = slab.Floor, Category = "Slab", Material = cat.Material_RC ?? "-", TypeID = slab.Type_ID, IsAreaMember = true, Area_mm2 = area, Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density });
                    }
                }
            }

            // Slabs can also be declared on secondary beam spans. These become "Slab" records too
            // and merge with Layout_Slab rows that share floor, material and type.
            if (_data.Layout_SecondaryBeam != null) {
                var catalog = _data.Catalog_Slab?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, SlabCatalog>();
                // Strips already counted as tertiary slabs are excluded here so they are not
                // counted twice.
                var tertiaryCoverage = TertiarySpanCoverageMap.Build(_data);
                foreach (var sb in _data.Layout_SecondaryBeam.Where(s => s.Is_Void == false)) {
                    // Beams with no span slab type and no trailing slab type are skipped before
                    // any geometry is computed.
                    bool hasSlab = sb.Spans?.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID)) == true
                        || !string.IsNullOrWhiteSpace(sb.Trailing_Slab_Type_ID);
                    if (!hasSlab) continue;

                    var (spanX, spanY) = ComputeAreaSpans(sb.Area_Code);
                    if (spanX <= 0 || spanY <= 0) continue;

                    // A Division of 0 or less is treated as 1, so the nominal split always has at
                    // least two strips.
                    int div = sb.Division > 0 ? sb.Division : 1;
                    bool xDir = sb.Direction?.Equals("X", StringComparison.OrdinalIgnoreCase) ?? false;
                    // The area is cut into div + 1 strips perpendicular to the beams. Example: X
                    // direction, 12000 × 6000 with div 2 gives 12000 × 2000 = 24 m² per strip.
                    double nominalArea = xDir ? spanX * (spanY / (div + 1)) : (spanX / (div + 1)) * spanY;

                    bool usedQuad = TryGetMovedAreaQuad(sb.Area_Code, out var areaQuad);
                    int slabSpanIdx = -1;
                    foreach (var span in sb.Spans ?? new List<SpanEntry>()) {
                        slabSpanIdx++;
                        // Coverage is checked with a 1-based strip number, while the sub-quad uses
                        // the 0-based index.
                        if (tertiaryCoverage.IsCoveredByTertiary(sb, slabSpanIdx + 1)) continue;

                        string typeId = span.Slab_Type_ID?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(typeId) || !catalog.TryGetValue(typeId, out var cat)) continue;

                        double thickness = ParseSingleDimension(cat.Section_Profile_RC_Start);
                        if (thickness <= 0) continue;

                        double area = usedQuad
                            ? (xDir ? areaQuad.SubQuadV(sb.Division, slabSpanIdx) : areaQuad.SubQuadU(sb.Division, slabSpanIdx)).Area()
                            : nominalArea;
                        double vol = area * thickness;
                        records.Add(new InternalRecord
                        {
                            Floor = sb.Floor,
                            Category = "Slab",
                            Material = cat.Material_RC ?? "-",
                            TypeID = typeId,
                            IsAreaMember = true,
                            Area_mm2 = area,
                            Volume_mm3 = vol,
                            Weight_kg = vol * 1e-9 * GetDensity(cat.Material_RC, "RC")
                        });
                    }

                    // The trailing slab fills the last strip: number Division + 1 in the coverage
                    // check and index Division in the sub-quad.
                    string trailingTypeId = sb.Trailing_Slab_Type_ID?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(trailingTypeId)
                        && !tertiaryCoverage.IsCoveredByTertiary(sb, sb.Division + 1)
                        && catalog.TryGetValue(trailingTypeId, out var trailingCat))
                    {
                        double trailingThickness = ParseSingleDimension(trailingCat.Section_Profile_RC_Start);
                        if (trailingThickness > 0) {
                            double area = usedQuad
                                ? (xDir ? areaQuad.SubQuadV(sb.Division, sb.Division) : areaQuad.SubQuadU(sb.Division, sb.Division)).Area()
                                : nominalArea;
                            double vol = area * trailingThickness;
                            records.Add(new InternalRecord
                            {
                                Floor = sb.Floor,
                                Category = "Slab",
                                Material = trailingCat.Material_RC ?? "-",
                                TypeID = trailingTypeId,
                                IsAreaMember = true,
                                Area_mm2 = area,
                                Volume_mm3 = vol,
                                Weight_kg = vol * 1e-9 * GetDensity(trailingCat.Material_RC, "RC")
                            });
                        }
                    }
                }
            }
        }

        private void CollectCantileverSlabs(List<InternalRecord> records)
        {
            if (_data.Layout_CantileverSlab == null) return;
            var catalog = _data.Catalog_Slab?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, SlabCatalog>();

            foreach (var cs in _data.Layout_CantileverSlab.Where(s => !s.Is_Void))
            {
                // A cantilever slab with no positive length is skipped before its catalog is read.
                double cantLen = cs.Length;
                if (cantLen <= 0) continue;
                if (catalog.TryGetValue(cs.Type_ID ?? "", out var cat))
                {
                    // The base grid is read as an area code, and its span across the projection
                    // direction becomes the slab width.
                    var (gridX, gridY) = ComputeAreaSpans(cs.Base_Grid);
                    // Slabs projecting along X take the Y span as their width, and other
                    // directions take the X span.
                    double baseWidth = (cs.Direction?.StartsWith("X", StringComparison.OrdinalIgnoreCase) ?? false) ? gridY : gridX;
                    // An unparsable or zero-width base gives a square of side Length.
                    if (baseWidth <= 0) baseWidth = cantLen;
                    // Example: a 6000 mm base with a 1500 mm projection gives 9 m².
                    double area = baseWidth * cantLen;
                    // When mitered corners exist for this slab, their polygon area replaces the
                    // rectangle.
                    var quads = GetCantileverQuadCorners();
                    if (quads != null && quads.TryGetValue(cs, out var mitered))
                        area = ShoelaceArea(mitered);
                    double thickness = ParseSingleDimension(cat.Section_Profile_RC_Start);
                    if (thickness <= 0) continue;
                    double vol = area * thickness;
                    double density = GetDensity(cat.Material_RC, "RC");
                    records.Add(new InternalRecord { Floor = cs.Floor, Category = "CantileverSlab", Material = cat.Material_RC ?? "-", TypeID = cs.Type_ID, IsAreaMember = true, Area_mm2 = area, Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density });
                }
            }
        }

        private void CollectBraces(List<InternalRecord> records)
        {
            if (_data.Layout_Brace == null) return;
            var catalog = _data.Catalog_Brace?.ToDictionary(c => c.Type_ID, c => c) ?? new Dictionary<string, BraceCatalog>();

            foreach (var brace in _data.Layout_Brace.Where(b => !b.Is_Void))
            {
                var start = GetIntersectionXY(brace.Start_Grid);
                var end = GetIntersectionXY(brace.End_Grid);
                // Braces combine the grid run with the difference of their end and start offsets,
                // as ComputeActualLength does.
                double dx = end.x - start.x + brace.Offset_End_X - brace.Offset_Start_X;
                double dy = end.y - start.y + brace.Offset_End_Y - brace.Offset_Start_Y;
                // A brace rises one storey height plus its Z offsets. On the top level only the
                // offsets remain.
                double dz = GetFloorHeight(brace.Floor) + brace.Offset_End_Z - brace.Offset_Start_Z;
                double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (len <= 0) continue;
                // A "Double" brace is two members in one record: the row count stays 1 and the
                // length is doubled.
                int count = (brace.Type?.Equals("Double", StringComparison.OrdinalIgnoreCase) ?? false) ? 2 : 1;
                if (catalog.TryGetValue(brace.Type_ID ?? "", out var cat))
                {
                    string mat = GetPrimaryMaterial(cat.Member_Type, cat.Material_S, cat.Material_RC, cat.Material_W);
                    double crossSection = ComputePrimarySection(cat.Member_Type, cat.ShapeType_S, cat.Section_Profile_S_Start, cat.ShapeType_RC, cat.Section_Profile_RC_Start, cat.ShapeType_W, cat.Section_Profile_W_Start);
                    double totalLen = len * count;
                    double vol = crossSection * totalLen;
                    double density = GetDensity(mat, cat.Member_Type);
                    records.Add(new InternalRecord { Floor = brace.Floor, Category = "Brace", Material = mat, TypeID = brace.Type_ID, IsAreaMember = false, Length_mm = totalLen, Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density });
                }
            }
        }

        private void CollectIsolatedFoundations(List<InternalRecord> records)
        {
            if (_data.Layout_IsolatedFoundation == null) return;
            var catalog = _data.Catalog_IsolatedFoundation?.ToDictionary(c => c.Type_ID, c => c)
                          ?? new Dictionary<string, IsolatedFoundationCatalog>();

            foreach (var fnd in _data.Layout_IsolatedFoundation.Where(f => !f.Is_Void))
            {
                if (!catalog.TryGetValue(fnd.Type_ID ?? "", out var cat)) continue;
                // Foundations with any non-positive dimension are skipped.
                if (cat.Width_X <= 0 || cat.Width_Y <= 0 || cat.Depth <= 0) continue;

                // Example: 2000 × 2000 × 800 mm gives 3.2 m³. Isolated foundations are point
                // members, so the table shows no length or area for them.
                double vol = cat.Width_X * cat.Width_Y * cat.Depth;
                double density = GetDensity(cat.Material_RC, "RC");
                records.Add(new InternalRecord
                {
                    Floor = fnd.Floor, Category = "IsolatedFoundation",
                    Material = cat.Material_RC ?? "-", TypeID = fnd.Type_ID,
                    IsPointMember = true,
                    Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density
                });
            }
        }

        private void CollectStripFoundations(List<InternalRecord> records)
        {
            if (_data.Layout_StripFoundation == null) return;
            var catalog = _data.Catalog_StripFoundation?.ToDictionary(c => c.Type_ID, c => c)
                          ?? new Dictionary<string, StripFoundationCatalog>();

            foreach (var fnd in _data.Layout_StripFoundation.Where(f => !f.Is_Void))
            {
                if (!catalog.TryGetValue(fnd.Type_ID ?? "", out var cat)) continue;
                var s = GetIntersectionXY(fnd.Start_Grid);
                var e = GetIntersectionXY(fnd.End_Grid);
                // The plan distance between grid points ignores node Z, minus the trimmed ends.
                // Example: 6000 − 300 − 300 = 5400 mm.
                double len = Math.Sqrt((e.x - s.x) * (e.x - s.x) + (e.y - s.y) * (e.y - s.y))
                           - fnd.Offset_Start - fnd.Offset_End;
                if (len <= 0) continue;
                // The section is width × (footing depth + stem height). Example: 800 × (300 + 500)
                // = 640000 mm², which over 5400 mm gives 3.456 m³.
                double crossSection = cat.Footing_Width * (cat.Footing_Depth + cat.Stem_Height);
                if (cat.Footing_Width <= 0 || cat.Footing_Depth + cat.Stem_Height <= 0) continue;
                double vol = len * crossSection;
                double density = GetDensity(cat.Material_RC, "RC");
                records.Add(new InternalRecord
                {
                    Floor = fnd.Floor, Category = "StripFoundation",
                    Material = cat.Material_RC ?? "-", TypeID = fnd.Type_ID,
                    IsAreaMember = false, Length_mm = len,
                    Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density
                });
            }
        }

        private void CollectMatFoundations(List<InternalRecord> records)
        {
            if (_data.Layout_MatFoundation == null) return;
            var catalog = _data.Catalog_MatFoundation?.ToDictionary(c => c.Type_ID, c => c)
                          ?? new Dictionary<string, MatFoundationCatalog>();

            foreach (var fnd in _data.Layout_MatFoundation.Where(f => !f.Is_Void))
            {
                if (!catalog.TryGetValue(fnd.Type_ID ?? "", out var cat)) continue;
                // Mat area is taken in the same way as a floor slab: a rectangle from the area
                // code, or the moved quadrilateral.
                var (spanX, spanY) = ComputeAreaSpans(fnd.Area_Code);
                double area = spanX * spanY;
                if (TryGetMovedAreaQuad(fnd.Area_Code, out var areaQuad))
                    area = areaQuad.Area();
                if (area <= 0 || cat.Slab_Thickness <= 0) continue;
                double vol = area * cat.Slab_Thickness;
                double density = GetDensity(cat.Material_RC, "RC");
                records.Add(new InternalRecord
                {
                    Floor = fnd.Floor, Category = "MatFoundation",
                    Material = cat.Material_RC ?? "-", TypeID = fnd.Type_ID,
                    IsAreaMember = true,
                    Area_mm2 = area, Volume_mm3 = vol, Weight_kg = vol * 1e-9 * density
                });
            }
        }

        private void CollectPiles(List<InternalRecord> records)
        {
            if (_data.Layout_Pile == null) return;
            var catalog = _data.Catalog_Pile?.ToDictionary(c => c.Type_ID, c => c)
                          ?? new Dictionary<string, PileCatalog>();

            foreach (var pile in _data.Layout_Pile.Where(p => !p.Is_Void))
            {
                if (!catalog.TryGetValue(pile.Type_ID ?? "", out var cat)) continue;
                if (cat.Diameter <= 0 || cat.Length <= 0) continue;
                // One record is added per pile in the arrangement, so the row count is the number
                // of piles. A count of 0 adds nothing.
                int count = TertiaryQuantityGeometry.ParsePileCount(pile.Arrangement);
                double r = cat.Diameter * 0.5;
                // A solid circular section: Diameter 600 gives π × 300² ≈ 282743 mm².
                double areaOne = Math.PI * r * r;
                double volOne = areaOne * cat.Length;
                double density = GetDensity(cat.Material_RC, "RC");
                for (int i = 0; i < count; i++)
                {
                    records.Add(new InternalRecord
                    {
                        Floor = pile.Floor, Category = "Pile",
                        Material = cat.Material_RC ?? "-", TypeID = pile.Type_ID,
                        IsAreaMember = false,
                        Length_mm = cat.Length,
                        Volume_mm3 = volOne, Weight_kg = volOne * 1e-9 * density
                    });
                }
            }
        }

        // ================================================================
        // 補助メソッド
        // ================================================================

        private double ComputePrimarySection(string memberType, string shapeType_S, string profile_S,
            string shapeType_RC, string profile_RC, string shapeType_W, string profile_W)
        {
            // The section chosen by member type. SRC takes the RC shape and profile, and unknown
            // types give 0, so their volume and weight are 0.
            return memberType switch
            {
                "S" => ComputeSectionArea(shapeType_S, profile_S),
                "RC" => ComputeSectionArea(shapeType_RC, profile_RC),
                "SRC" => ComputeSectionArea(shapeType_RC, profile_RC),
                "W" => ComputeSectionArea(shapeType_W, profile_W),
                _ => 0
            };
        }

        private double ComputeSectionArea(string shapeType, string profile)
        {
            // Missing shape or profile text, parse exceptions and unhandled shape classes all give
            // an area of 0 instead of failing the table.
            if (string.IsNullOrWhiteSpace(shapeType) || string.IsNullOrWhiteSpace(profile))
                return 0;
            try
            {
                var section = SectionProfileParser.Parse(shapeType, profile);
                // H and C sections: two flanges plus the web between them. Example: height 400,
                // flange 200 × 13, web 8 gives 5200 + 374 × 8 = 8192 mm². Box: outer minus inner
                // rectangle. Pipe: the annulus. L: both legs with the corner counted once.
                return section switch
                {
                    HSection h => 2 * h.FlangeWidth * h.FlangeThickness + (h.Height - 2 * h.FlangeThickness) * h.WebThickness,
                    BoxSection b => b.Width * b.Depth - (b.Width - 2 * b.Thickness) * (b.Depth - 2 * b.Thickness),
                    RectSection r => r.Width * r.Depth,
                    PipeSection p => Math.PI / 4.0 * (p.OuterDiameter * p.OuterDiameter - p.InnerDiameter * p.InnerDiameter),
                    CSection c => 2 * c.FlangeWidth * c.FlangeThickness + (c.Height - 2 * c.FlangeThickness) * c.WebThickness,
                    LSection l => (l.LegALength + l.LegBLength - l.Thickness) * l.Thickness,
                    _ => 0
                };
            }
            catch { return 0; }
        }

        /// <summary>
        /// The material shown in the row. SRC reports its RC material, and a missing material
        /// becomes "-".
        /// </summary>
        private static string GetPrimaryMaterial(string memberType, string mat_S, string mat_RC, string mat_W)
        {
            return memberType switch
            {
                "S" => mat_S ?? "-",
                "RC" => mat_RC ?? "-",
                "SRC" => mat_RC ?? "-",
                "W" => mat_W ?? "-",
                _ => "-"
            };
        }

        /// <summary>
        /// A material density is used only when it is present and positive. Otherwise the member
        /// type picks a default: RC and SRC use 2400, W uses 600, and S or an unknown type uses
        /// 7850.
        /// </summary>
        private double GetDensity(string materialId, string memberType)
        {
            var mat = _data.FindMaterial(materialId);
            if (mat != null && mat.Density != null && mat.Density > 0)
                return mat.Density.Value;

            return memberType switch
            {
                "S" => DEFAULT_DENSITY_STEEL,
                "RC" => DEFAULT_DENSITY_RC,
                "SRC" => DEFAULT_DENSITY_RC,
                "W" => DEFAULT_DENSITY_WOOD,
                _ => DEFAULT_DENSITY_STEEL
            };
        }

        // --- グリッド・座標計算 ---

        private void BuildGridPositions()
        {
            // Case-insensitive, so "x1" and "X1" resolve to the same position.
            _gridPos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Only nodes with a nonzero offset are stored. An empty map later makes
            // GetGridSystemForQuad skip the quad geometry entirely.
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (_data.Grid_Nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));
            if (_data.Grids == null) return;

            // Positions are resolved separately for each axis from label order and spans. Blank
            // labels are left out of the ordering.
            foreach (var axisGroup in _data.Grids.GroupBy(g => g.Axis))
            {
                var axisGrids = axisGroup.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Label)).ToList();
                var axisPositions = MB_GridGeometry.BuildAxisNaturalOrder(
                    axisGrids.Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
                foreach (var g in axisGrids)
                {
                    if (axisPositions.TryGetPosition(g.Label, out double distance))
                    {
                        g.Distance = distance; // 通り芯に距離を書き戻す
                        // X and Y grids share this dictionary, so a label repeated on another axis
                        // overwrites the earlier position.
                        _gridPos[g.Label] = distance;
                    }
                }
            }
        }

        private (double x, double y) GetIntersectionXY(string grid)
        {
            if (string.IsNullOrWhiteSpace(grid)) return (0, 0);
            // Expects "X…-Y…", for example "X2-Y3". Any other form, including a Y-first order,
            // resolves to (0, 0).
            var match = Regex.Match(grid.Trim(), @"^(X[\d\w]+)-(Y[\d\w]+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return (0, 0);
            // Labels missing from _gridPos give 0 for that coordinate.
            _gridPos.TryGetValue(match.Groups[1].Value, out double x);
            _gridPos.TryGetValue(match.Groups[2].Value, out double y);
            // ノード固有オフセットを加算する。
            if (_nodeOffsets != null && _nodeOffsets.Count > 0 &&
                _nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(match.Groups[1].Value, match.Groups[2].Value), out var off))
            {
                x += off.ox; y += off.oy;
            }
            return (x, y);
        }

        private double ComputeGridDistance(string start, string end)
        {
            if (string.IsNullOrWhiteSpace(start) || string.IsNullOrWhiteSpace(end)) return 0;
            var s = GetIntersectionXY(start);
            var e = GetIntersectionXY(end);
            return Math.Sqrt(Math.Pow(e.x - s.x, 2) + Math.Pow(e.y - s.y, 2));
        }

        /// <summary>
        /// Grid delta plus the end offset minus the start offset in plan, combined with dz into a
        /// 3D length.
        /// </summary>
        private static double ComputeActualLength(double x1, double y1, double x2, double y2,
            double offStartX, double offStartY, double offEndX, double offEndY, double dz)
        {
            double dx = x2 - x1 + offEndX - offStartX;
            double dy = y2 - y1 + offEndY - offStartY;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Case-insensitive. A null or unrecognized direction falls back to +X.
        /// </summary>
        private static (double x, double y) ParseDirectionXY(string direction) => (direction ?? "").ToUpperInvariant() switch
        {
            "X+" => (1, 0), "X-" => (-1, 0), "Y+" => (0, 1), "Y-" => (0, -1), _ => (1, 0)
        };

        /// <summary>
        /// Parses "X…Y…-X…Y…" area codes. Example: with X1 = 0, X3 = 12000, Y1 = 0, Y2 = 6000,
        /// "X1Y1-X3Y2" gives (12000, 6000). Absolute values make the corner order irrelevant.
        /// </summary>
        private (double spanX, double spanY) ComputeAreaSpans(string areaCode)
        {
            if (string.IsNullOrWhiteSpace(areaCode)) return (0, 0);
            var match = Regex.Match(areaCode.Trim(), @"^(X[\d\w]+)(Y[\d\w]+)-(X[\d\w]+)(Y[\d\w]+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return (0, 0);
            _gridPos.TryGetValue(match.Groups[1].Value, out double x1);
            _gridPos.TryGetValue(match.Groups[3].Value, out double x2);
            _gridPos.TryGetValue(match.Groups[2].Value, out double y1);
            _gridPos.TryGetValue(match.Groups[4].Value, out double y2);
            return (Math.Abs(x2 - x1), Math.Abs(y2 - y1));
        }

        /// <summary>
        /// Built at most once. Without node offsets or grids it stays null, and all areas stay
        /// rectangular.
        /// </summary>
        private MB_GridSystem GetGridSystemForQuad()
        {
            if (_gridSystemForQuadTried)
                return _gridSystemForQuad;
            _gridSystemForQuadTried = true;
            if (_nodeOffsets == null || _nodeOffsets.Count == 0 || _data?.Grids == null)
                return null;
            try { _gridSystemForQuad = new MB_GridSystem(_data); }
            catch { _gridSystemForQuad = null; }
            return _gridSystemForQuad;
        }

        /// <summary>
        /// Succeeds only when the area touches an offset node and its quad resolves. Otherwise
        /// callers keep their nominal rectangle.
        /// </summary>
        private bool TryGetMovedAreaQuad(string areaCode, out MB_GridGeometry.GridQuad quad)
        {
            quad = default;
            var gs = GetGridSystemForQuad();
            if (gs == null)
                return false;
            return gs.AreaTouchesNodeOffset(areaCode) &&
                   gs.TryGetAreaQuad(areaCode, out quad);
        }

        /// <summary>
        /// Built at most once, with the same grid system. An empty result is stored as null, so
        /// lookups then fall back to rectangles.
        /// </summary>
        private IReadOnlyDictionary<LayoutCantileverSlab, Point3d[]> GetCantileverQuadCorners()
        {
            if (_cantQuadCornersTried)
                return _cantQuadCorners;
            _cantQuadCornersTried = true;
            var gs = GetGridSystemForQuad();
            if (gs == null)
                return null;
            try
            {
                var mitered = MB_CantileverMiter.BuildQuadCorners(_data, gs, null);
                _cantQuadCorners = mitered != null && mitered.Count > 0 ? mitered : null;
            }
            catch { _cantQuadCorners = null; }
            return _cantQuadCorners;
        }

        /// <summary>
        /// Plan polygon area from X and Y only. The absolute value makes winding irrelevant.
        /// Example: a 1000 mm square gives |2e6| / 2 = 1e6 mm².
        /// </summary>
        private static double ShoelaceArea(Point3d[] pts)
        {
            if (pts == null || pts.Length < 3)
                return 0;
            double sum = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Length];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return Math.Abs(sum) * 0.5;
        }

        /// <summary>エリア記号から矩形XY範囲を返す。</summary>
        private bool TryGetAreaNominalBounds(string areaCode, out double xMin, out double xMax,
            out double yMin, out double yMax)
        {
            // Same parse as ComputeAreaSpans, but it returns ordered extents. It returns true even
            // when a label is unknown, with 0 used for that edge.
            xMin = xMax = yMin = yMax = 0;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            var match = Regex.Match(areaCode.Trim(), @"^(X[\d\w]+)(Y[\d\w]+)-(X[\d\w]+)(Y[\d\w]+)$",
                RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            _gridPos.TryGetValue(match.Groups[1].Value, out double x1);
            _gridPos.TryGetValue(match.Groups[3].Value, out double x2);
            _gridPos.TryGetValue(match.Groups[2].Value, out double y1);
            _gridPos.TryGetValue(match.Groups[4].Value, out double y2);
            xMin = Math.Min(x1, x2); xMax = Math.Max(x1, x2);
            yMin = Math.Min(y1, y2); yMax = Math.Max(y1, y2);
            return true;
        }

        private void BuildFloorHeights()
        {
            _floorHeight = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (_data.Levels == null || _data.Levels.Count == 0) return;

            // Each level's height is the gap to the next level up. Example: 1F at 0, 2F at 3500,
            // RF at 7000 give 3500, 3500 and 0.
            var sortedLevels = _data.Levels.OrderBy(l => l.Distance).ToList();

            for (int i = 0; i < sortedLevels.Count; i++)
            {
                double h = (i + 1 < sortedLevels.Count)
                    ? sortedLevels[i + 1].Distance - sortedLevels[i].Distance
                    : 0;

                // Label と Name の両方で引ける。
                if (!string.IsNullOrEmpty(sortedLevels[i].Label))
                    _floorHeight[sortedLevels[i].Label] = h;
                // A name equal to the label is not stored again, and later levels overwrite
                // duplicate keys.
                if (!string.IsNullOrEmpty(sortedLevels[i].Name) && sortedLevels[i].Name != sortedLevels[i].Label)
                    _floorHeight[sortedLevels[i].Name] = h;
            }
        }

        private double GetFloorHeight(string floor)
        {
            // Unknown or empty floors give 0, which makes the storey-based Collect methods skip
            // the member.
            if (string.IsNullOrEmpty(floor)) return 0;
            return _floorHeight.TryGetValue(floor, out double h) ? h : 0;
        }

        /// <summary>
        /// Labels and names in ascending elevation, with duplicates removed, used as the primary
        /// floor sort key.
        /// </summary>
        private List<string> BuildFloorOrder()
        {
            if (_data.Levels == null) return new List<string>();
            return _data.Levels.OrderBy(l => l.Distance)
                               .SelectMany(l => new[] { l.Label, l.Name }.Where(s => !string.IsNullOrEmpty(s)))
                               .Distinct().ToList();
        }

        /// <summary>
        /// Takes the whole profile when it is a number, otherwise the part before the first
        /// lowercase 'x'. Example: "150x200" gives 150. Anything unparsable gives 0.
        /// </summary>
        private static double ParseSingleDimension(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return 0;
            if (double.TryParse(profile.Trim(), out double v)) return v;
            return double.TryParse(profile.Split('x')[0].Trim(), out double vx) ? vx : 0;
        }

        /// <summary>
        /// Maps internal category keys to the Japanese names shown in the table. Unknown keys pass
        /// through unchanged.
        /// </summary>
        public static string CategoryJpName(string key) => key switch
        {
            "Column" => "柱",
            "Post" => "間柱",
            "MainBeam" => "大梁",
            "SecondaryBeam" => "小梁",
            "TertiaryBeam" => "孫梁",
            "CantileverBeam" => "片持ち梁",
            "Wall" => "壁",
            "Slab" => "床",
            "CantileverSlab" => "片持ちスラブ",
            "Brace" => "ブレース",
            "IsolatedFoundation" => "独立基礎",
            "StripFoundation" => "布基礎",
            "MatFoundation" => "べた基礎",
            "Pile" => "杭",
            _ => key
        };

        /// <summary>
        /// Takes the Japanese name, not the internal key. Unlisted names sort last, at 14.
        /// </summary>
        public static int CategorySortOrder(string jpName) => jpName switch
        {
            "柱" => 0, "間柱" => 1, "大梁" => 2, "小梁" => 3, "孫梁" => 4,
            "片持ち梁" => 5, "壁" => 6, "床" => 7, "片持ちスラブ" => 8,
            "ブレース" => 9, "独立基礎" => 10, "布基礎" => 11, "べた基礎" => 12, "杭" => 13,
            _ => 14
        };

        // ================================================================
        // DTO・データ構造
        // ================================================================

        public class QuantityRow
        {
            /// <summary>
            /// Output row, one per floor, category, material and type group. Category holds the
            /// Japanese name.
            /// </summary>
            public string Floor { get; set; }
            public string Category { get; set; }
            public string Material { get; set; }
            public string TypeID { get; set; }
            public int Count { get; set; }
            /// <summary>
            /// Null for area and point members.
            /// </summary>
            public double? Length_m { get; set; }
            /// <summary>
            /// Set only for area members such as walls, slabs and mats.
            /// </summary>
            public double? Area_m2 { get; set; }
            public double Volume_m3 { get; set; }
            public double Weight_t { get; set; }
        }

        /// <summary>
        /// Per-member record in mm, mm², mm³ and kg. Only the first record of each group decides
        /// whether length and area are shown.
        /// </summary>
        private class InternalRecord
        {
            public string Floor { get; set; }
            public string Category { get; set; }
            public string Material { get; set; }
            public string TypeID { get; set; }
            /// <summary>
            /// True for walls, slabs and mat foundations, which report area instead of length.
            /// </summary>
            public bool IsAreaMember { get; set; }
            /// <summary>点状の部材（独立基礎など）。長さも面積も持たない。</summary>
            public bool IsPointMember { get; set; }
            public double Length_mm { get; set; }
            public double Area_mm2 { get; set; }
            public double Volume_mm3 { get; set; }
            public double Weight_kg { get; set; }
        }
    }
}
