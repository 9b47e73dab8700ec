/*
 * Converts building layout records for main beams, braces and external walls into Speckle
 * data-object wrappers, each holding one geometry and one property dictionary, filed under the
 * caller's root path plus "Beams", "Braces" or "Walls". Each builder resolves grid intersections
 * and levels through the shared _grid resolver and adds the member's own offsets. It then picks a
 * box mesh or a plain line from _mode and a catalog lookup, and records each skip or success in
 * _reporter. Walls first pass through SubtractOpeningsFromWall, which tiles the wall face into
 * free rectangles around its openings, and are then meshed. Analytical mode drops Z offsets for
 * beams and braces and makes no walls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Common;
using Speckle.Sdk.Models.Collections;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Build wrappers for all active main beams. Each wrapper carries a box mesh
        /// when mode=Physical and a catalog entry is found; falls back to Line geometry otherwise.
        /// Beams whose grids or floor cannot be resolved are skipped with a warning.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildMainBeamWrappers(BuildingData data, List<string> rootPath)
        {
            // A null beam layout gives an empty list; callers never receive null.
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_MainBeam == null) return result;
            // Copies rootPath so the caller's list is left unchanged; this one mainPath instance
            // is shared by every beam wrapper and its geometry.
            var mainPath = new List<string>(rootPath) { "Beams" };

            foreach (var beam in data.Layout_MainBeam)
            {
                // Null and void entries are skipped without any reporter record, unlike the
                // resolve failures below.
                if (beam == null || beam.Is_Void) continue;

                // A null result from any of the three lookups sends the beam to the skip branch,
                // so no partial beam is emitted.
                var startInt = _grid.ResolveGridIntersection(beam.Start_Grid!);
                var endInt = _grid.ResolveGridIntersection(beam.End_Grid!);
                // Both ends share this single top level; only the per-end Z offsets can make the
                // beam slope.
                var topZ = _grid.ResolveBeamTopZ(beam.Floor!);

                if (startInt == null || endInt == null || topZ == null)
                {
                    _reporter.RecordSkip("MainBeams", $"resolve failed: {beam.Start_Grid}→{beam.End_Grid}");
                    continue;
                }

                // Apply user offsets
                double sx = startInt.Value.X + beam.Offset_Start_X;
                // X and Y offsets apply in every mode; only Z offsets depend on _mode.
                double sy = startInt.Value.Y + beam.Offset_Start_Y;
                // Analytical mode intentionally drops Z offsets — analytical models use line-end positions
                double effectiveOffStartZ = _mode == SpeckleExportMode.Analytical ? 0.0 : beam.Offset_Start_Z;
                double effectiveOffEndZ = _mode == SpeckleExportMode.Analytical ? 0.0 : beam.Offset_End_Z;
                // Example: with topZ 3.0 and Offset_Start_Z -0.1, Physical gives sz 2.9 while
                // Analytical keeps 3.0.
                double sz = topZ.Value + effectiveOffStartZ;
                double ex = endInt.Value.X + beam.Offset_End_X;
                double ey = endInt.Value.Y + beam.Offset_End_Y;
                double ez = topZ.Value + effectiveOffEndZ;

                // Try to use catalog for Solid geometry — only in Physical mode
                SpeckleGeometryWrapper? geomWrapper = null;
                // Any mode other than Physical, or a missing catalog, skips the solid path and
                // ends in the line fallback.
                if (_mode == SpeckleExportMode.Physical && data.Catalog_MainBeam != null)
                {
                    // Takes the first entry whose Type_ID matches exactly and case-sensitively;
                    // later duplicates are ignored, and null entries are tolerated by c?.
                    var catalog = data.Catalog_MainBeam
                        .FirstOrDefault(c => string.Equals(c?.Type_ID, beam.Type_ID, StringComparison.Ordinal));

                    if (catalog != null)
                    {
                        var (B, D) = JustificationHelper.GetSectionDims(catalog);
                        // Zero or negative section dimensions leave geomWrapper null, so the beam
                        // becomes a line.
                        if (B > 0 && D > 0)
                        {
                            // Justification: shift the centreline vertically so the cross-section
                            // sits relative to the structural grid line.
                            double jz = JustificationHelper.GetFloorLevelOffset(beam.Justification, D, 1.0) - D / 2.0;
                            double szJ = sz + jz;
                            double ezJ = ez + jz;

                            // The section count is compared as a string; only "2" or "3" mean
                            // tapered, and any other value, including null, gives a prismatic box.
                            bool isTapered = catalog.Number_Of_Sections == "2" || catalog.Number_Of_Sections == "3";
                            if (isTapered)
                            {
                                var (B2, D2) = JustificationHelper.GetSectionDimsEnd(catalog);
                                if (B2 > 0 && D2 > 0)
                                {
                                    // The end elevation uses jz2, taken from the end depth D2, so
                                    // it can differ from ezJ. The start still uses B, D and jz.
                                    double jz2 = JustificationHelper.GetFloorLevelOffset(beam.Justification, D2, 1.0) - D2 / 2.0;
                                    geomWrapper = CreateTaperedBeamBoxMeshGeometryWrapper(
                                        sx, sy, szJ, ex, ey, ez + jz2,
                                        B, D, B2, D2, beam.Rotation, mainPath)!;
                                }
                            }

                            // Reached for prismatic beams, for tapered beams with non-positive end
                            // dimensions, and when the tapered builder returned null.
                            if (geomWrapper == null)
                                geomWrapper = CreateBeamBoxMeshGeometryWrapper(sx, sy, szJ, ex, ey, ezJ, B, D, beam.Rotation, mainPath)!;
                        }
                    }
                }

                // Fallback: analytical line
                if (geomWrapper == null)
                    geomWrapper = CreateLineGeometryWrapper(sx, sy, sz, ex, ey, ez, mainPath)!;

                // The Z offsets are stored as entered even in Analytical mode, where the geometry
                // ignores them. "Top" is only a property default here and is not fed back into jz.
                var props = new Dictionary<string, object?>
                {
                    ["mbp_member_type"] = "MainBeam",
                    ["mbp_floor"] = beam.Floor ?? "",
                    ["mbp_start_grid"] = beam.Start_Grid ?? "",
                    ["mbp_end_grid"] = beam.End_Grid ?? "",
                    ["mbp_type_id"] = beam.Type_ID ?? "",
                    ["mbp_rotation"] = beam.Rotation,
                    ["mbp_justification"] = beam.Justification ?? "Top",
                    ["mbp_joint_start"] = beam.Joint_Start ?? "",
                    ["mbp_joint_end"] = beam.Joint_End ?? "",
                    ["mbp_offset_start_z"] = beam.Offset_Start_Z,
                    ["mbp_offset_end_z"] = beam.Offset_End_Z,
                    ["mbp_notes"] = beam.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(beam.CustomProperties)
                };

                // Attach load tables in analytical mode (loads keyed off beam identity)
                if (_mode == SpeckleExportMode.Analytical)
                {
                    // The key is built from floor and both grids only, so two beams with the same
                    // floor and grid pair receive the same load lists.
                    string key = MakeBeamKey(beam.Floor, beam.Start_Grid, beam.End_Grid);
                    // A null index, a missing key or an empty list leaves the property absent
                    // rather than empty.
                    if (_analyticalPointLoadIdx != null && _analyticalPointLoadIdx.TryGetValue(key, out var pls) && pls.Count > 0)
                        props["mbp_point_loads"] = pls;
                    if (_analyticalLineLoadIdx != null && _analyticalLineLoadIdx.TryGetValue(key, out var lls) && lls.Count > 0)
                        props["mbp_line_loads"] = lls;
                }

                // name falls back only on null, so an empty Instance_ID is kept as the name.
                // applicationId treats empty like null and takes a fresh GUID, which differs on
                // every export.
                var dataObject = new DataObject
                {
                    name = beam.Instance_ID ?? "MainBeam",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties = props,
                    applicationId = !string.IsNullOrEmpty(beam.Instance_ID) ? beam.Instance_ID : Guid.NewGuid().ToString()
                };

                // Base and DataObject point to the same instance.
                var w = new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geomWrapper },
                    Path = mainPath
                };
                result.Add(w);
                // Success is counted once per emitted wrapper, after the wrapper has been added.
                _reporter.RecordSuccess("MainBeams");
            }

            return result;
        }

        /// <summary>
        /// Build wrappers for all active braces. Double-brace produces 2 wrappers (braceID_1, braceID_2).
        /// Braces whose grids or levels cannot be resolved are skipped.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildBraceWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Brace == null) return result;
            // Shared by every brace wrapper, including both diagonals of a double brace.
            var bracePath = new List<string>(rootPath) { "Braces" };

            foreach (var br in data.Layout_Brace)
            {
                if (br == null || br.Is_Void) continue;

                var startInt = _grid.ResolveGridIntersection(br.Start_Grid!);
                var endInt = _grid.ResolveGridIntersection(br.End_Grid!);
                // The column level gives a Bottom/Top pair. The brace rises from Bottom at its
                // start point to Top at its end point.
                var topZ = _grid.ResolveColumnZ(br.Floor!);

                if (startInt == null || endInt == null || topZ == null)
                {
                    _reporter.RecordSkip("Braces", $"resolve failed: {br.Floor} {br.Start_Grid}→{br.End_Grid}");
                    continue;
                }

                double sx = startInt.Value.X + br.Offset_Start_X;
                double sy = startInt.Value.Y + br.Offset_Start_Y;
                // Analytical mode drops Z offsets — analytical members are line-defined
                double startBottomZ = topZ.Value.Bottom + (_mode == SpeckleExportMode.Analytical ? 0.0 : br.Offset_Start_Z);
                double ex = endInt.Value.X + br.Offset_End_X;
                double ey = endInt.Value.Y + br.Offset_End_Y;
                double endBottomZ = topZ.Value.Top + (_mode == SpeckleExportMode.Analytical ? 0.0 : br.Offset_End_Z);

                // Only "Double", matched case-insensitively, makes two members; any other Type,
                // including null, makes one.
                bool isDouble = string.Equals(br.Type, "Double", StringComparison.OrdinalIgnoreCase);
                int count = isDouble ? 2 : 1;

                // Try to resolve brace catalog (for Physical mode cross-section)
                BraceCatalog? braceCatalog = null;
                // The catalog is looked up once per brace and shared by both diagonals.
                if (_mode == SpeckleExportMode.Physical && data.Catalog_Brace != null)
                {
                    braceCatalog = data.Catalog_Brace
                        .FirstOrDefault(c => string.Equals(c?.Type_ID, br.Type_ID, StringComparison.Ordinal));
                }

                // bIdx is 1-based and feeds both the #brace suffix and mbp_diagonal_index.
                for (int bIdx = 1; bIdx <= count; bIdx++)
                {
                    double actualSx, actualSy, actualEx, actualEy;
                    // The second diagonal swaps only the plan points. The Z values stay tied to
                    // start and end, so it runs from the first end point at Bottom up to the first
                    // start point at Top, crossing the first member.
                    if (bIdx == 1)
                    {
                        actualSx = sx; actualSy = sy; actualEx = ex; actualEy = ey;
                    }
                    else
                    {
                        // Double-brace diagonal: swap start/end for the opposite diagonal
                        actualSx = ex; actualSy = ey; actualEx = sx; actualEy = sy;
                    }

                    SpeckleGeometryWrapper? geomWrapper = null;

                    // Try to build a Solid box mesh from catalog cross-section
                    if (braceCatalog != null)
                    {
                        // Non-positive dimensions leave geomWrapper null and fall through to the
                        // line.
                        var (B, D) = JustificationHelper.GetSectionDims(braceCatalog);
                        if (B > 0 && D > 0)
                        {
                            // Brace justification: use brace's own or default "Center"
                            string brJust = string.IsNullOrWhiteSpace(br.Justification) ? "Center" : br.Justification;
                            // A blank justification becomes "Center" for geometry only. The
                            // property below keeps a whitespace value as it is and defaults only
                            // on null.
                            double jz = JustificationHelper.GetFloorLevelOffset(brJust, D, 1.0) - D / 2.0;
                            double bottomZ = startBottomZ + jz;
                            double btmEz = endBottomZ + jz;

                            // Braces have no tapered branch. A null result here also falls to the
                            // line below.
                            geomWrapper = CreateBeamBoxMeshGeometryWrapper(
                                actualSx, actualSy, bottomZ, actualEx, actualEy, btmEz,
                                B, D, br.Rotation, bracePath);
                        }
                    }

                    // Fallback: analytical line
                    if (geomWrapper == null)
                        geomWrapper = CreateLineGeometryWrapper(actualSx, actualSy, startBottomZ, actualEx, actualEy, endBottomZ, bracePath)!;

                    // With an ID, a double brace yields "ID#brace1" and "ID#brace2" and a single
                    // brace yields the ID itself. Without one, each diagonal gets its own fresh
                    // GUID, used as both name and applicationId.
                    string braceObjName = !string.IsNullOrEmpty(br.Instance_ID)
                        ? (isDouble ? $"{br.Instance_ID}#brace{bIdx}" : br.Instance_ID!)
                        : Guid.NewGuid().ToString();

                    // mbp_parent_instance_id is filled only for double braces, tying both
                    // diagonals back to the source record.
                    var dataObject = new DataObject
                    {
                        name = braceObjName,
                        displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                        properties = new Dictionary<string, object?>
                        {
                            ["mbp_member_type"] = "Brace",
                            ["mbp_floor"] = br.Floor ?? "",
                            ["mbp_start_grid"] = br.Start_Grid ?? "",
                            ["mbp_end_grid"] = br.End_Grid ?? "",
                            ["mbp_type_id"] = br.Type_ID ?? "",
                            ["mbp_brace_type"] = br.Type ?? "Single",
                            ["mbp_rotation"] = br.Rotation,
                            ["mbp_justification"] = br.Justification ?? "Center",
                            ["mbp_offset_start_x"] = br.Offset_Start_X,
                            ["mbp_offset_start_y"] = br.Offset_Start_Y,
                            ["mbp_offset_start_z"] = br.Offset_Start_Z,
                            ["mbp_offset_end_x"] = br.Offset_End_X,
                            ["mbp_offset_end_y"] = br.Offset_End_Y,
                            ["mbp_offset_end_z"] = br.Offset_End_Z,
                            ["mbp_parent_instance_id"] = isDouble ? (br.Instance_ID ?? "") : "",
                            ["mbp_diagonal_index"] = bIdx,
                            ["mbp_notes"] = br.Notes ?? "",
                            ["mbp_custom_properties_json"] = SerializeCustomProperties(br.CustomProperties)
                        },
                        applicationId = braceObjName
                    };

                    var w = new SpeckleDataObjectWrapper
                    {
                        Base = dataObject,
                        DataObject = dataObject,
                        Geometries = new List<SpeckleGeometryWrapper> { geomWrapper },
                        Path = bracePath
                    };
                    result.Add(w);
                    // Counted per diagonal, so a double brace adds two successes.
                    _reporter.RecordSuccess("Braces");
                }
            }

            return result;
        }
        /// <summary>
        /// Build wrappers for external walls. Each wall becomes a mesh spanning the floor's Z range,
        /// with the rectangles of its openings cut out.
        /// Wall_Load_ID and offsets are preserved in properties.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildWallWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Wall == null) return result;
            // Walls are physical only — analytical mode produces no wall geometry
            if (_mode == SpeckleExportMode.Analytical) return result;
            // Reached only when the mode is not Analytical.
            var wallPath = new List<string>(rootPath) { "Walls" };

            foreach (var wall in data.Layout_Wall)
            {
                if (wall == null || wall.Is_Void) continue;

                var startInt = _grid.ResolveGridIntersection(wall.Start_Grid!);
                var endInt = _grid.ResolveGridIntersection(wall.End_Grid!);
                // The wall spans the resolved Base to Top range; walls carry no Z offsets.
                var floorZ = _grid.ResolveWallZ(wall.Floor!);

                if (startInt == null || endInt == null || floorZ == null)
                {
                    _reporter.RecordSkip("Walls", $"resolve failed: {wall.Floor} {wall.Start_Grid}→{wall.End_Grid}");
                    continue;
                }

                // Only plan offsets apply; they move the wall line before the length and direction
                // are derived.
                double sx = startInt.Value.X + wall.Offset_Start_X;
                double sy = startInt.Value.Y + wall.Offset_Start_Y;
                double ex = endInt.Value.X + wall.Offset_End_X;
                double ey = endInt.Value.Y + wall.Offset_End_Y;
                double bottomZ = floorZ.Value.Base;
                double topZ = floorZ.Value.Top;

                double dx = ex - sx, dy = ey - sy;
                double wallLen = System.Math.Sqrt(dx * dx + dy * dy);
                // A zero plan length is skipped here, before the division that would follow.
                if (wallLen < 1e-9)
                {
                    _reporter.RecordSkip("Walls", $"wall length=0: {wall.Floor} {wall.Start_Grid}→{wall.End_Grid}");
                    continue;
                }
                // (nx, ny) is the unit plan direction, so an along-wall distance t maps to (sx +
                // nx*t, sy + ny*t). Openings are then matched case-insensitively, either by a
                // non-blank Parent_Instance_ID equal to the wall's Instance_ID, or, when the
                // parent is blank, by the same floor, start grid and end grid.
                double nx = dx / wallLen, ny = dy / wallLen;

                // Collect openings for this wall, sorted by Offset_From_Start
                var openings = (data.Layout_WallOpening ?? new List<LayoutWallOpening>())
                    .Where(o => o != null && !o.Is_Void && (
                        (!string.IsNullOrWhiteSpace(o.Parent_Instance_ID) &&
                         string.Equals(o.Parent_Instance_ID, wall.Instance_ID, StringComparison.OrdinalIgnoreCase)) ||
                        (string.IsNullOrWhiteSpace(o.Parent_Instance_ID) &&
                         string.Equals(o.Floor, wall.Floor, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(o.Start_Grid, wall.Start_Grid, StringComparison.OrdinalIgnoreCase) &&
                         string.Equals(o.End_Grid, wall.End_Grid, StringComparison.OrdinalIgnoreCase))))
                    .OrderBy(o => o.Offset_From_Start)
                    .ToList();

                // Build list of free rectangles (along-wall x-ranges and Z-ranges) after subtracting all openings
                var freeIntervals = SubtractOpeningsFromWall(wallLen, bottomZ, topZ, openings);

                // Build a multi-polygon Mesh wall
                var allPolys = new List<List<(double, double, double)>>();
                // Each free rectangle becomes one vertical zero-thickness quad ordered
                // bottom-start, bottom-end, top-end, top-start. Example: start (0,0), direction
                // (1,0) and interval (1,2,0,0.9) give (1,0,0), (2,0,0), (2,0,0.9), (1,0,0.9).
                foreach (var ivl in freeIntervals)
                {
                    allPolys.Add(new List<(double, double, double)>
                    {
                        (sx + nx * ivl.axialOffsetStart, sy + ny * ivl.axialOffsetStart, ivl.bzStart),
                        (sx + nx * ivl.axialOffsetEnd, sy + ny * ivl.axialOffsetEnd, ivl.bzStart),
                        (sx + nx * ivl.axialOffsetEnd, sy + ny * ivl.axialOffsetEnd, ivl.tzStart),
                        (sx + nx * ivl.axialOffsetStart, sy + ny * ivl.axialOffsetStart, ivl.tzStart)
                    });
                }

                // A null mesh is reported as a geometry skip and nothing is emitted for that wall.
                var geomWrapper = CreateMultiPolygonMeshGeometryWrapper(allPolys, wallPath);
                if (geomWrapper == null)
                {
                    _reporter.RecordSkip("Walls", $"geom failed: {wall.Floor} {wall.Start_Grid}→{wall.End_Grid}");
                    continue;
                }

                // Unlike beams, walls use no catalog, and the same mesh path applies whatever the
                // mode.
                var dataObject = new DataObject
                {
                    name = wall.Instance_ID ?? "Wall",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Wall",
                        ["mbp_floor"] = wall.Floor ?? "",
                        ["mbp_start_grid"] = wall.Start_Grid ?? "",
                        ["mbp_end_grid"] = wall.End_Grid ?? "",
                        ["mbp_type_id"] = wall.Type_ID ?? "",
                        ["mbp_wall_load_id"] = wall.Wall_Load_ID ?? "",
                        ["mbp_offset_start_x"] = wall.Offset_Start_X,
                        ["mbp_offset_start_y"] = wall.Offset_Start_Y,
                        ["mbp_offset_end_x"] = wall.Offset_End_X,
                        ["mbp_offset_end_y"] = wall.Offset_End_Y,
                        ["mbp_notes"] = wall.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(wall.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(wall.Instance_ID)
                        ? wall.Instance_ID
                        : Guid.NewGuid().ToString()
                };

                var w = new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geomWrapper },
                    Path = wallPath
                };
                result.Add(w);
                _reporter.RecordSuccess("Walls");
            }

            return result;
        }

        /// <summary>
        /// Given a wall with total axial length L, base Z = bz, top Z = tz, and a list of openings
        /// (each with known axial offset from wall start and rectangular extent), returns the
        /// remaining "free" rectangles tiling the wall surface.
        ///
        /// Algorithm: start with one full-wall rectangle [0,L]×[bz,tz]. For each opening, subtract its
        /// rectangle, which splits each overlapping rectangle into up to 4 leftover pieces (above
        /// opening, below opening, left of opening, right of opening — all clipped to wall bounds).
        ///
        /// Returns list of (axialOffsetStart, axialOffsetEnd, bzStart, tzStart) non-overlapping quads.
        /// </summary>
        private static List<(double axialOffsetStart, double axialOffsetEnd, double bzStart, double tzStart)> SubtractOpeningsFromWall(
            double wallLen, double bz, double tz,
            List<LayoutWallOpening> openings)
        {
            // Tuples are (axial start, axial end, bottom Z, top Z) in wall-local coordinates,
            // starting from the whole face.
            var free = new List<(double, double, double, double)>
            {
                (0.0, wallLen, bz, tz)
            };

            // A null list returns the uncut face.
            if (openings == null) return free;

            foreach (var op in openings)
            {
                // Offset_From_Start is the distance along the wall from its start, and the sill is
                // measured up from bz.
                double ox0 = op.Offset_From_Start;
                double ox1 = ox0 + op.Width;
                double oz0 = bz + op.Sill_Height_From_FL;
                double oz1 = oz0 + op.Height;

                // Clip opening rect to wall bounds
                ox0 = System.Math.Max(0.0, ox0);
                // Clipping keeps pieces inside the wall. Example: wallLen 5, offset 4.5 and width
                // 1 clip ox1 to 5.
                ox1 = System.Math.Min(wallLen, ox1);
                oz0 = System.Math.Max(bz, oz0);
                oz1 = System.Math.Min(tz, oz1);

                // An opening with no extent of more than 1e-6 in either direction after clipping,
                // such as one lying outside the wall, is ignored.
                if (ox1 <= ox0 + 1e-6 || oz1 <= oz0 + 1e-6) continue;

                // Each opening rebuilds the free list from scratch, cutting every current
                // rectangle.
                var next = new List<(double, double, double, double)>();
                foreach (var rect in free)
                {
                    // The overlap between this rectangle and the opening.
                    double rx0 = System.Math.Max(rect.Item1, ox0);
                    double rx1 = System.Math.Min(rect.Item2, ox1);
                    double rz0 = System.Math.Max(rect.Item3, oz0);
                    double rz1 = System.Math.Min(rect.Item4, oz1);

                    // A rectangle the opening does not touch is kept whole.
                    if (rx1 <= rx0 + 1e-6 || rz1 <= rz0 + 1e-6)
                    {
                        next.Add(rect);
                        continue;
                    }

                    // The above and below pieces span the full rectangle width, while the left and
                    // right pieces are limited to the overlap's Z band, so no pieces overlap.
                    // Example: face [0,4]×[0,3] and opening x 1–2, z 0.9–2.1 give (0,4,2.1,3),
                    // (0,4,0,0.9), (0,1,0.9,2.1) and (2,4,0.9,2.1).
                    if (rect.Item4 > rz1 + 1e-6) next.Add((rect.Item1, rect.Item2, rz1, rect.Item4));
                    if (rz0 > rect.Item3 + 1e-6) next.Add((rect.Item1, rect.Item2, rect.Item3, rz0));
                    if (rx0 > rect.Item1 + 1e-6) next.Add((rect.Item1, rx0, rz0, rz1));
                    if (rect.Item2 > rx1 + 1e-6) next.Add((rx1, rect.Item2, rz0, rz1));
                }
                // The next opening cuts against the pieces left by all earlier ones.
                free = next;
            }

            // An opening covering the whole face leaves this list empty.
            return free;
        }
    }
}
