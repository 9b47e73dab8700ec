/*
 * Converts column, main beam, brace and wall layout rows of BuildingData into Speckle DataObject
 * wrappers for export. Each builder resolves grid intersections and floor elevations through _grid
 * and adds the per-member offsets. In Physical mode it builds a box mesh from catalog section
 * sizes, and otherwise a line. It then attaches mbp_-prefixed properties and records a success or
 * a skip in _reporter. Analytical mode ignores Z offsets, produces no walls, and adds support or
 * load data to columns and main beams. Walls become rectangular panels left over after
 * SubtractOpeningsFromWall cuts their openings out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Converts BuildingData (layout-based) into Speckle DataObject wrappers
    /// Each element is converted to a DataObject with geometry and rich properties
    /// </summary>
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Returns one wrapper per usable column, or an empty list when the layout is null. Every
        /// wrapper shares the same Path list instance.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildColumnWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Column == null) return result;

            // Copies rootPath before appending "Columns", so the caller's list is never changed.
            var path = new List<string>(rootPath) { "Columns" };
            foreach (var col in data.Layout_Column)
            {
                // Null and void rows are dropped silently, with nothing recorded in the reporter.
                // Only resolve failures count as skips.
                if (col == null || col.Is_Void) continue;

                var gridXY = _grid.ResolveGridIntersection(col.Grid_Intersection);
                // A column whose grid label cannot be resolved is recorded as a skip under
                // "Columns", and no wrapper is produced for it.
                if (!gridXY.HasValue) { _reporter.RecordSkip("Columns", $"Cannot resolve grid '{col.Grid_Intersection}'"); continue; }

                (double baseZ, double topZ)? zRange = _grid.ResolveColumnZ(col.Floor);
                if (!zRange.HasValue) { _reporter.RecordSkip("Columns", $"Cannot resolve floor '{col.Floor}'"); continue; }

                // The XY offsets apply in both modes. For example, a grid point at (6000, 0) with
                // Offset_X 100 and Offset_Y 0 places the column at (6100, 0).
                double px    = gridXY.Value.x + col.Offset_X;
                double py    = gridXY.Value.y + col.Offset_Y;
                // Analytical mode uses the bare floor base and top Z, so the analytical column
                // runs exactly between the levels that ResolveColumnZ reports.
                double bz    = zRange.Value.baseZ + (_mode == SpeckleExportMode.Analytical ? 0 : col.Offset_Base);
                double tz    = zRange.Value.topZ  + (_mode == SpeckleExportMode.Analytical ? 0 : col.Offset_Top);

                SpeckleGeometryWrapper geomWrapper = null;

                // Physical mode: try to produce a BoxMesh from the catalog section dimensions
                if (_mode == SpeckleExportMode.Physical && data.Catalog_Column != null)
                {
                    // Takes the first catalog entry whose Type_ID matches exactly and
                    // case-sensitively, so a later duplicate ID is never used. The c?. guard
                    // tolerates null catalog entries.
                    var catalog = data.Catalog_Column.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, col.Type_ID, StringComparison.Ordinal));

                    if (catalog != null)
                    {
                        var (secB, secH) = JustificationHelper.GetSectionDims(catalog);
                        // A section with a zero or negative width or depth produces no mesh. The
                        // column then falls through to the plain line.
                        if (secB > 0 && secH > 0)
                        {
                            // Column is vertical: bz and tz are the bottom/top Z of the column.
                            // Rotation rotates the section in the plan plane.
                            geomWrapper = CreateBeamBoxMeshGeometryWrapper(
                                px, py, bz,
                                px, py, tz,
                                secB, secH,
                                col.Rotation, path);
                        }
                    }
                }

                // Fallback or analytical mode: Line geometry
                if (geomWrapper == null)
                    geomWrapper = CreateLineGeometryWrapper(px, py, bz, px, py, tz, path);

                // The properties keep the raw offsets even in Analytical mode, where the geometry
                // ignored the Z offsets. Null strings are written as "" so every key is always
                // present.
                var properties = new Dictionary<string, object>
                {
                    ["mbp_member_type"]                     = "Column",
                    ["mbp_floor"]                       = col.Floor ?? "",
                    ["mbp_grid_intersection"]           = col.Grid_Intersection ?? "",
                    ["mbp_type_id"]                         = col.Type_ID ?? "",
                    ["mbp_column_base_type"]            = col.Column_Base_Type ?? "",
                    ["mbp_rotation"]                        = col.Rotation,
                    ["mbp_offset_x"]                        = col.Offset_X,
                    ["mbp_offset_y"]                        = col.Offset_Y,
                    ["mbp_offset_base"]                     = col.Offset_Base,
                    ["mbp_offset_top"]                      = col.Offset_Top,
                    ["mbp_notes"]                           = col.Notes ?? "",
                    ["mbp_custom_properties_json"]          = SerializeCustomProperties(col.CustomProperties)
                };

                if (_mode == SpeckleExportMode.Analytical)
                {
                    // The support data is attached only when ResolveAnalyticalSupport returns
                    // non-null. Otherwise the key is absent rather than null.
                    var supportProps = ResolveAnalyticalSupport(data, col);
                    if (supportProps != null)
                        properties["mbp_analytical_support"] = supportProps;
                }

                // The name falls back to "Column" only when Instance_ID is null, so an empty
                // Instance_ID gives an empty name. A missing ID gets a fresh Guid as
                // applicationId, which differs on every export.
                var dataObject = new DataObject
                {
                    name       = col.Instance_ID ?? "Column",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties = properties,
                    applicationId  = !string.IsNullOrEmpty(col.Instance_ID) ? col.Instance_ID : Guid.NewGuid().ToString()
                };

                // Base and DataObject point to the same instance, and the single geometry is also
                // the displayValue.
                result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geomWrapper }, Path = path });
                _reporter.RecordSuccess("Columns");
            }
            return result;
        }

        /// <summary>
        /// Builds main beams between two grid intersections at the floor's beam-top Z. Any row
        /// where a grid or the floor cannot be resolved is skipped and recorded under "MainBeams".
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildMainBeamWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_MainBeam == null) return result;

            var path = new List<string>(rootPath) { "Beams" };
            foreach (var beam in data.Layout_MainBeam)
            {
                if (beam == null || beam.Is_Void) continue;

                var startXY = _grid.ResolveGridIntersection(beam.Start_Grid);
                var endXY   = _grid.ResolveGridIntersection(beam.End_Grid);
                var topZOpt = _grid.ResolveBeamTopZ(beam.Floor);

                // One combined check covers all three lookups, so the skip message names the grids
                // but does not say which lookup failed.
                if (!startXY.HasValue || !endXY.HasValue || !topZOpt.HasValue)
                { _reporter.RecordSkip("MainBeams", $"resolve failed: {beam.Start_Grid}→{beam.End_Grid}"); continue; }

                // In analytical mode, suppress structural offsets so the model sits at its true topZ.
                double zOffsetStart = _mode == SpeckleExportMode.Analytical ? 0 : beam.Offset_Start_Z;
                // Outside Analytical mode, each end keeps its own Z offset, which lets the beam
                // slope.
                double zOffsetEnd   = _mode == SpeckleExportMode.Analytical ? 0 : beam.Offset_End_Z;

                // Base grid intersection + per-member XY offset (constant across all justifications)
                double sx0 = startXY.Value.x + beam.Offset_Start_X;
                double sy0 = startXY.Value.y + beam.Offset_Start_Y;
                // Both ends start from the same beam-top level plus their own Z offset. This
                // line-level Z is also what the line fallback uses.
                double sz  = topZOpt.Value + zOffsetStart;
                double ex0 = endXY.Value.x   + beam.Offset_End_X;
                double ey0 = endXY.Value.y   + beam.Offset_End_Y;
                double ez  = topZOpt.Value + zOffsetEnd;

                SpeckleGeometryWrapper geomWrapper = null;
                if (_mode == SpeckleExportMode.Physical && data.Catalog_MainBeam != null)
                {
                    var catalog = data.Catalog_MainBeam.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, beam.Type_ID, StringComparison.Ordinal));

                    if (catalog != null)
                    {
                        var (b, h) = JustificationHelper.GetSectionDims(catalog);
                        if (b > 0 && h > 0)
                        {
                            // The vertical shift is the helper's floor-level offset for this
                            // justification and depth, minus half the depth. It moves the box axis
                            // so that the section sits where the justification puts it relative to
                            // sz.
                            double zShift = JustificationHelper.GetFloorLevelOffset(beam.Justification, h, 1.0) - h / 2.0;
                            double sz2 = sz + zShift; // section-corrected axis-line Z for start
                            double ez2 = ez + zShift; // same for end (XY positions unchanged)
                            // Taper mode: 2-section or 3-section beam with different section at end
                            bool isTapered = catalog.Number_Of_Sections == "2" || catalog.Number_Of_Sections == "3";
                            if (isTapered)
                            {
                                var (endB, endH) = JustificationHelper.GetSectionDimsEnd(catalog);
                                // If the end section has no positive dimensions, geomWrapper stays
                                // null. The uniform box below is then used with the start section.
                                if (endB > 0 && endH > 0)
                                {
                                    // The end Z is shifted using the end depth, so each end is
                                    // justified against its own section height. The start shift
                                    // passed below equals sz2.
                                    double endZShift = JustificationHelper.GetFloorLevelOffset(beam.Justification, endH, 1.0) - endH / 2.0;
                                    geomWrapper = CreateTaperedBeamBoxMeshGeometryWrapper(
                                        sx0, sy0, sz + zShift,
                                        ex0, ey0, ez + endZShift,
                                        b, h, endB, endH,
                                        beam.Rotation, path);
                                }
                            }
                            // This covers non-tapered beams and tapered beams whose end section
                            // could not be sized.
                            if (geomWrapper == null)
                                geomWrapper = CreateBeamBoxMeshGeometryWrapper(
                                    sx0, sy0, sz2,
                                    ex0, ey0, ez2,
                                    b, h, beam.Rotation, path);
                        }
                    }
                }
                // The line fallback uses the unshifted sz and ez, so an analytical or catalog-less
                // beam lies on the beam-top level plus its offsets, with no justification shift.
                if (geomWrapper == null)
                    geomWrapper = CreateLineGeometryWrapper(sx0, sy0, sz, ex0, ey0, ez, path);

                // "Top" is only the default for the written property. The geometry helper received
                // beam.Justification unchanged, even when it is null.
                var properties = new Dictionary<string, object>
                {
                    ["mbp_member_type"]                    = "MainBeam",
                    ["mbp_floor"]                       = beam.Floor ?? "",
                    ["mbp_start_grid"]                  = beam.Start_Grid ?? "",
                    ["mbp_end_grid"]                    = beam.End_Grid ?? "",
                    ["mbp_type_id"]                         = beam.Type_ID ?? "",
                    ["mbp_rotation"]                        = beam.Rotation,
                    ["mbp_justification"]                   = beam.Justification ?? "Top",
                    ["mbp_joint_start"]                     = beam.Joint_Start ?? "",
                    ["mbp_joint_end"]                       = beam.Joint_End ?? "",
                    ["mbp_offset_start_z"]                  = beam.Offset_Start_Z,
                    ["mbp_offset_end_z"]                    = beam.Offset_End_Z,
                    ["mbp_notes"]                           = beam.Notes ?? "",
                    ["mbp_custom_properties_json"]          = SerializeCustomProperties(beam.CustomProperties)
                };

                if (_mode == SpeckleExportMode.Analytical)
                {
                    // Loads are looked up by a key built from floor, start grid and end grid. A
                    // beam that shares all three with another beam also shares its load lists.
                    var beamKey = MakeBeamKey(beam.Floor, beam.Start_Grid, beam.End_Grid);
                    // The load indexes may be null, and then no load keys are added at all.
                    if (_analyticalPointLoadIdx != null
                        && _analyticalPointLoadIdx.TryGetValue(beamKey, out var pls)
                        && pls.Count > 0)
                    {
                        // Only non-empty lists are attached, so a beam without loads carries no
                        // mbp_point_loads key.
                        properties["mbp_point_loads"] = pls;
                    }
                    if (_analyticalLineLoadIdx != null
                        && _analyticalLineLoadIdx.TryGetValue(beamKey, out var lls)
                        && lls.Count > 0)
                    {
                        properties["mbp_line_loads"] = lls;
                    }
                }

                var dataObject = new DataObject
                {
                    name         = beam.Instance_ID ?? "MainBeam",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties   = properties,
                    applicationId    = !string.IsNullOrEmpty(beam.Instance_ID) ? beam.Instance_ID : Guid.NewGuid().ToString()
                };

                result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geomWrapper }, Path = path });
                _reporter.RecordSuccess("MainBeams");
            }
            return result;
        }

        /// <summary>
        /// Braces run diagonally through a storey. They start at the floor base Z of the start grid
        /// and end at the top Z of the end grid. A "Double" brace emits two crossing wrappers.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildBraceWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Brace == null) return result;

            var path = new List<string>(rootPath) { "Braces" };
            foreach (var br in data.Layout_Brace)
            {
                if (br == null || br.Is_Void) continue;

                var startXY = _grid.ResolveGridIntersection(br.Start_Grid);
                var endXY   = _grid.ResolveGridIntersection(br.End_Grid);
                (double baseZ, double topZ)? zRange = _grid.ResolveColumnZ(br.Floor);

                if (!startXY.HasValue || !endXY.HasValue || !zRange.HasValue)
                { _reporter.RecordSkip("Braces", $"resolve failed: {br.Floor} {br.Start_Grid}→{br.End_Grid}"); continue; }

                double sx0 = startXY.Value.x + br.Offset_Start_X;
                double sy0 = startXY.Value.y + br.Offset_Start_Y;
                double sz0 = zRange.Value.baseZ + (_mode == SpeckleExportMode.Analytical ? 0 : br.Offset_Start_Z);
                double ex0 = endXY.Value.x   + br.Offset_End_X;
                double ey0 = endXY.Value.y   + br.Offset_End_Y;
                // The end Z offset is applied to the top end, and the start Z offset to the bottom
                // end.
                double ez0 = zRange.Value.topZ  + (_mode == SpeckleExportMode.Analytical ? 0 : br.Offset_End_Z);

                // Only Type "Double", in any letter case, gives two diagonals. Null or any other
                // value gives one.
                bool isDouble = string.Equals(br.Type, "Double", StringComparison.OrdinalIgnoreCase);
                int count = isDouble ? 2 : 1;

                // The catalog is looked up once per brace and shared by both diagonals. It stays
                // null in Analytical mode, which forces line geometry.
                BraceCatalog brCatalog = null;
                if (_mode == SpeckleExportMode.Physical && data.Catalog_Brace != null)
                {
                    brCatalog = data.Catalog_Brace.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, br.Type_ID, StringComparison.Ordinal));
                }

                for (int diag = 1; diag <= count; diag++)
                {
                    double sx, sy, ex, ey;
                    // The second diagonal swaps the XY ends but keeps the Z values, forming an X.
                    // With ends (0,0) and (6000,0) and Z from 0 to 3500, diagonal 1 runs
                    // (0,0,0)→(6000,0,3500) and diagonal 2 runs (6000,0,0)→(0,0,3500).
                    if (diag == 1)
                    { sx = sx0; sy = sy0; ex = ex0; ey = ey0; }
                    else // reverse
                    { sx = ex0; sy = ey0; ex = sx0; ey = sy0; }

                    SpeckleGeometryWrapper geomWrapper = null;
                    if (brCatalog != null)
                    {
                        var (secB, secH) = JustificationHelper.GetSectionDims(brCatalog);
                        if (secB > 0 && secH > 0)
                        {
                            // A blank justification is treated as "Center" for the Z shift. This
                            // matches the default written to mbp_justification.
                            var justForZ = string.IsNullOrWhiteSpace(br.Justification) ? "Center" : br.Justification;
                            // Shift the axis line so the section spans the desired top/center/bottom region.
                            double zShift = JustificationHelper.GetFloorLevelOffset(justForZ, secH, 1.0) - secH / 2.0;
                            geomWrapper = CreateBeamBoxMeshGeometryWrapper(
                                sx, sy, sz0 + zShift,
                                ex, ey, ez0 + zShift,
                                secB, secH, br.Rotation, path);
                        }
                    }
                    if (geomWrapper == null)
                        geomWrapper = CreateLineGeometryWrapper(sx, sy, sz0, ex, ey, ez0, path);

                    // With Instance_ID "BR1", a double brace yields "BR1#brace1" and "BR1#brace2",
                    // and a single brace keeps "BR1". Without an ID, each diagonal gets its own
                    // new Guid.
                    string dataObjectId = !string.IsNullOrEmpty(br.Instance_ID)
                        ? (isDouble ? $"{br.Instance_ID}#brace{diag}" : br.Instance_ID)
                        : Guid.NewGuid().ToString();

                    // Unlike the other members, the name equals the computed ID, so it is never
                    // the bare member type.
                    var dataObject = new DataObject { name = dataObjectId };
                    dataObject.displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base };
                    var properties = new Dictionary<string, object> { ["mbp_member_type"] = "Brace" };
                    properties["mbp_floor"]                  = br.Floor ?? "";
                    properties["mbp_start_grid"]             = br.Start_Grid ?? "";
                    properties["mbp_end_grid"]               = br.End_Grid ?? "";
                    properties["mbp_type_id"]                    = br.Type_ID ?? "";
                    properties["mbp_brace_type"]             = br.Type ?? "Single";
                    properties["mbp_rotation"]               = br.Rotation;
                    properties["mbp_justification"]          = br.Justification ?? "Center";
                    properties["mbp_offset_start_x"]        = br.Offset_Start_X;
                    properties["mbp_offset_start_y"]        = br.Offset_Start_Y;
                    properties["mbp_offset_start_z"]        = br.Offset_Start_Z;
                    properties["mbp_offset_end_x"]          = br.Offset_End_X;
                    properties["mbp_offset_end_y"]          = br.Offset_End_Y;
                    properties["mbp_offset_end_z"]          = br.Offset_End_Z;
                    // The parent ID is set only for double braces, so each diagonal can be traced
                    // back to its layout row. Single braces write "".
                    properties["mbp_parent_instance_id"]    = isDouble ? br.Instance_ID ?? "" : "";
                    properties["mbp_diagonal_index"]        = diag;
                    properties["mbp_notes"]                 = br.Notes ?? "";
                    properties["mbp_custom_properties_json"] = SerializeCustomProperties(br.CustomProperties);
                    dataObject.properties = properties;
                    dataObject.applicationId = dataObjectId;

                    result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geomWrapper }, Path = path });
                      // Success is recorded per diagonal, so one double brace adds two to the
                      // "Braces" count.
                      _reporter.RecordSuccess("Braces");
                }
            }
            return result;
        }

        /// <summary>
        /// Builds each wall as a single mesh of planar panels along the line between its two grid
        /// points, with openings cut out.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildWallWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Wall == null) return result;
            // Analytical mode returns no walls and records neither skips nor successes for them.
            if (_mode == SpeckleExportMode.Analytical) return result;

            var path = new List<string>(rootPath) { "Walls" };
            foreach (var w in data.Layout_Wall)
            {
                if (w == null || w.Is_Void) continue;

                var startXY = _grid.ResolveGridIntersection(w.Start_Grid);
                var endXY   = _grid.ResolveGridIntersection(w.End_Grid);
                (double baseZ, double topZ)? zRange = _grid.ResolveWallZ(w.Floor);

                if (!startXY.HasValue || !endXY.HasValue || !zRange.HasValue)
                { _reporter.RecordSkip("Walls", $"resolve failed: {w.Floor} {w.Start_Grid}→{w.End_Grid}"); continue; }

                double sx0 = startXY.Value.x + w.Offset_Start_X;
                double sy0 = startXY.Value.y + w.Offset_Start_Y;
                double ex0 = endXY.Value.x   + w.Offset_End_X;
                double ey0 = endXY.Value.y   + w.Offset_End_Y;
                // Wall height comes straight from ResolveWallZ. Walls have no Z offsets, only the
                // XY offsets at each end.
                double wallBaseZ = zRange.Value.baseZ;
                double wallTopZ  = zRange.Value.topZ;

                double dx = ex0 - sx0, dy = ey0 - sy0;
                // Length is measured in plan. For example, ends at (0,0) and (3000,4000) give a
                // length of 5000 and a unit direction of (0.6, 0.8).
                double wallLen = Math.Sqrt(dx * dx + dy * dy);
                // A wall whose offset ends meet has no direction, so it is skipped rather than
                // divided by zero.
                if (wallLen < 1e-9) { _reporter.RecordSkip("Walls", $"wall length=0: {w.Floor} {w.Start_Grid}→{w.End_Grid}"); continue; }
                double ux = dx / wallLen, uy = dy / wallLen;

                // Collect child openings
                var openings = (data.Layout_WallOpening ?? new List<LayoutWallOpening>())
                    .Where(o => o != null && !o.Is_Void &&
                        (( !string.IsNullOrWhiteSpace(o.Parent_Instance_ID) &&
                           string.Equals(o.Parent_Instance_ID, w.Instance_ID, StringComparison.OrdinalIgnoreCase))
                      || (string.IsNullOrWhiteSpace(o.Parent_Instance_ID) &&
                          string.Equals(o.Floor, w.Floor, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(o.Start_Grid, w.Start_Grid, StringComparison.OrdinalIgnoreCase) &&
                          string.Equals(o.End_Grid, w.End_Grid, StringComparison.OrdinalIgnoreCase))))
                    .OrderBy(o => o.Offset_From_Start).ToList();

                // Compute panel rectangles
                var rects = SubtractOpeningsFromWall(wallLen, wallBaseZ, wallTopZ, openings);

                // Convert each panel rect to a planar rectangle wire along the wall
                var rectWires = new List<List<(double, double, double)>>();
                // Each panel's wall-local t is mapped to plan as start + unit·t. With the example
                // above, t = 1000 gives (600, 800). The corners run bottom-start, bottom-end,
                // top-end, top-start.
                foreach (var r in rects)
                {
                    rectWires.Add(new List<(double, double, double)>
                    {
                        (sx0 + ux * r.tStart, sy0 + uy * r.tStart, r.zBot),
                        (sx0 + ux * r.tEnd,   sy0 + uy * r.tEnd,   r.zBot),
                        (sx0 + ux * r.tEnd,   sy0 + uy * r.tEnd,   r.zTop),
                        (sx0 + ux * r.tStart, sy0 + uy * r.tStart, r.zTop),
                    });
                }

                // If the mesh helper returns null, the wall is recorded as a geometry skip and
                // dropped.
                var geomWrapper = CreateMultiPolygonMeshGeometryWrapper(rectWires, path);
                if (geomWrapper == null)
                { _reporter.RecordSkip("Walls", $"geom failed: {w.Floor} {w.Start_Grid}→{w.End_Grid}"); continue; }

                // No Z offsets are written for walls, because the wall geometry never used any.
                var wallProperties = new Dictionary<string, object>
                {
                    ["mbp_member_type"]       = "Wall",
                    ["mbp_floor"]         = w.Floor ?? "",
                    ["mbp_start_grid"]    = w.Start_Grid ?? "",
                    ["mbp_end_grid"]      = w.End_Grid ?? "",
                    ["mbp_type_id"]           = w.Type_ID ?? "",
                    ["mbp_wall_load_id"]  = w.Wall_Load_ID ?? "",
                    ["mbp_offset_start_x"]= w.Offset_Start_X,
                    ["mbp_offset_start_y"]= w.Offset_Start_Y,
                    ["mbp_offset_end_x"]  = w.Offset_End_X,
                    ["mbp_offset_end_y"]  = w.Offset_End_Y,
                    ["mbp_notes"]         = w.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(w.CustomProperties)
                };
                // The Instance_ID and Guid fallbacks work the same way as for columns and main
                // beams.
                var dataObject = new DataObject
                {
                    name         = w.Instance_ID ?? "Wall",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties   = wallProperties,
                    applicationId = !string.IsNullOrEmpty(w.Instance_ID) ? w.Instance_ID : Guid.NewGuid().ToString()
                };

                result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geomWrapper }, Path = path });
                _reporter.RecordSuccess("Walls");
            }
            return result;
        }

        /// <summary>
        /// Works in wall-local coordinates, with t from 0 to wallLen along the wall and z absolute.
        /// The wall starts as one full rectangle. Each opening then splits every rectangle it
        /// overlaps into up to four pieces.
        /// </summary>
        private static List<(double tStart, double tEnd, double zBot, double zTop)> SubtractOpeningsFromWall(
            double wallLen, double bz, double tz, List<LayoutWallOpening> openings)
        {
            var rects = new List<(double, double, double, double)> { (0, wallLen, bz, tz) };
            // A null list returns the full, uncut wall.
            if (openings == null) return rects;

            foreach (var op in openings)
            {
                double os = op.Offset_From_Start;
                double oe = os + op.Width;
                // The sill height is measured up from the wall base bz, not from zero.
                double ob = bz + op.Sill_Height_From_FL;
                double ot = ob + op.Height;

                // Clip opening to wall
                os = Math.Max(0, os); oe = Math.Min(wallLen, oe);
                // The opening is clipped to the wall, so a part that sticks out beyond an end or
                // above the top is ignored.
                ob = Math.Max(bz, ob); ot = Math.Min(tz, ot);
                // An opening that is empty after clipping, within a 1e-6 tolerance, cuts nothing.
                if (oe <= os + 1e-6 || ot <= ob + 1e-6) continue;

                var next = new List<(double, double, double, double)>();
                foreach (var r in rects)
                {
                    double ts = Math.Max(r.Item1, os), te = Math.Min(r.Item2, oe);
                    double zb = Math.Max(r.Item3, ob), zt = Math.Min(r.Item4, ot);
                    // A rectangle the opening does not touch is carried over unchanged.
                    if (te <= ts + 1e-6 || zt <= zb + 1e-6) { next.Add(r); continue; } // no overlap

                    // Above and below pieces span the rectangle's full width. Left and right
                    // pieces span only the overlap's Z band, so no two pieces overlap. Take a wall
                    // of length 5000 and height 0–3000 with an opening at 1000, width 1000, sill
                    // 900 and height 1200. It gives (0,5000,2100,3000), (0,5000,0,900),
                    // (0,1000,900,2100) and (2000,5000,900,2100).
                    if (r.Item4 > zt + 1e-6) next.Add((r.Item1, r.Item2, zt, r.Item4));           // above opening
                    if (zb > r.Item3 + 1e-6)  next.Add((r.Item1, r.Item2, r.Item3, zb));           // below opening
                    if (ts > r.Item1 + 1e-6)  next.Add((r.Item1, ts, zb, zt));                      // left of opening
                    if (r.Item2 > te + 1e-6)  next.Add((te, r.Item2, zb, zt));                      // right of opening
                }
                // Later openings are cut from the pieces left by earlier ones. An opening covering
                // the whole wall leaves an empty list.
                rects = next;
            }
            return rects;
        }
    }
}
