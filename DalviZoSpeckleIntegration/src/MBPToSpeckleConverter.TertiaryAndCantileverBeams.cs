/*
 * Turns the tertiary and cantilever beam layout rows of BuildingData into Speckle DataObject
 * wrappers, each holding one piece of geometry under a "TertiaryBeams" or "CantileverBeams" path
 * below rootPath. For a tertiary row, the code finds its parent secondary beam and cuts the
 * parent's area into Division + 1 equal strips. It picks one strip and places the row's Division
 * lines evenly inside it, making one object per line. A cantilever starts at a grid intersection
 * and runs Length along a parsed direction. In Physical mode, both use a Catalog_SecondaryBeam
 * section to build a box mesh, and otherwise fall back to a plain line. Analytical mode drops Z
 * offsets, and each skip or emitted object is reported to _reporter.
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
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Tertiary beams: one object per division line inside the parent secondary beam's span
        /// (Parent_Span_Index), laid out as BuildSlabWrappers splits that span, with the span data
        /// of BuildSecondaryBeamWrappers. Sections come from Catalog_SecondaryBeam.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildTertiaryBeamWrappers(BuildingData data, List<string> rootPath)
        {
            // The result is empty when either layout list is null, because no tertiary beam can be
            // placed without a parent secondary beam.
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_TertiaryBeam == null || data.Layout_SecondaryBeam == null) return result;

            var path = new List<string>(rootPath) { "TertiaryBeams" };
            foreach (var tb in data.Layout_TertiaryBeam)
            {
                // Null, void or undivided rows (Division zero or negative) are skipped quietly,
                // with no skip entry in the report.
                if (tb == null || tb.Is_Void || tb.Division <= 0) continue;

                // The parent is found by Parent_Instance_ID, else by floor, area and direction.
                var parentSb = data.Layout_SecondaryBeam.FirstOrDefault(sb => sb != null
                        && !string.IsNullOrWhiteSpace(tb.Parent_Instance_ID)
                        && string.Equals(sb.Instance_ID, tb.Parent_Instance_ID, StringComparison.OrdinalIgnoreCase))
                    ?? data.Layout_SecondaryBeam.FirstOrDefault(sb => sb != null
                        && string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                // Neither the ID match nor the floor/area/direction match found a parent, so the
                // row is reported and yields no objects.
                if (parentSb == null)
                { _reporter.RecordSkip("TertiaryBeams", $"parent SecondaryBeam not found: {tb.Floor} {tb.Parent_Area_Code}"); continue; }

                var area = _grid.ParseAreaCode(parentSb.Area_Code);
                var beamTopZ = _grid.ResolveBeamTopZ(tb.Floor);
                if (area == null || beamTopZ == null)
                { _reporter.RecordSkip("TertiaryBeams", $"resolve failed: {tb.Floor} {parentSb.Area_Code}"); continue; }

                // The parent's span band: span (Parent_Span_Index) of Division + 1 equal strips.
                int spanIdx = Math.Max(1, tb.Parent_Span_Index);
                // Clamping to at least 1 makes the strip count at least 2, so the step below never
                // divides by zero or a negative number.
                int parentDiv = Math.Max(1, parentSb.Division);
                bool hostIsX = string.Equals(parentSb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                double xMin = area.Value.xMin, xMax = area.Value.xMax, yMin = area.Value.yMin, yMax = area.Value.yMax;
                if (hostIsX)
                {
                    // X-direction secondary beams lie along X and split the area in Y, so the band
                    // becomes a Y strip. Example: y from 0 to 12000 with parentDiv 2 gives stepY
                    // 4000, and spanIdx 2 selects y 4000..8000.
                    double stepY = (area.Value.yMax - area.Value.yMin) / (parentDiv + 1);
                    yMin = area.Value.yMin + (spanIdx - 1) * stepY;
                    yMax = area.Value.yMin + spanIdx * stepY;
                }
                else
                {
                    double stepX = (area.Value.xMax - area.Value.xMin) / (parentDiv + 1);
                    xMin = area.Value.xMin + (spanIdx - 1) * stepX;
                    xMax = area.Value.xMin + spanIdx * stepX;
                }
                // bandQuad is built either way, but it is only read when a moved quad exists.
                // Otherwise the straight axis-aligned band from above is used.
                bool hasMovedQuad = _grid.TryGetMovedAreaQuad(parentSb.Area_Code, out MB_GridGeometry.GridQuad parentQuad);
                MB_GridGeometry.GridQuad bandQuad = hostIsX
                    ? parentQuad.SubQuadV(parentDiv, spanIdx - 1)
                    : parentQuad.SubQuadU(parentDiv, spanIdx - 1);

                // Spans are sorted by Span_Index. A null Spans list becomes empty, so every line
                // then takes the defaults below.
                var spanList = tb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();
                bool isX = string.Equals(tb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                for (int i = 1; i <= tb.Division; i++)
                {
                    double x1, y1, x2, y2;
                    // The lines sit at interior fractions of the band. Example: Division 3 gives t
                    // = 0.25, 0.5 and 0.75, and no line lies on the band edges.
                    double t = (double)i / (tb.Division + 1);
                    if (isX)
                    {
                        // An X beam spans the full band width at a fixed y. A moved quad swaps
                        // this for the matching line across the distorted band.
                        x1 = xMin; x2 = xMax; y1 = y2 = yMin + (yMax - yMin) * t;
                        if (hasMovedQuad) { var (sl, el) = bandQuad.SpanLineAtV(t); x1 = sl.x; y1 = sl.y; x2 = el.x; y2 = el.y; }
                    }
                    else
                    {
                        y1 = yMin; y2 = yMax; x1 = x2 = xMin + (xMax - xMin) * t;
                        if (hasMovedQuad) { var (sl, el) = bandQuad.SpanLineAtU(t); x1 = sl.x; y1 = sl.y; x2 = el.x; y2 = el.y; }
                    }

                    // A span is matched by exact Span_Index first, then by position i - 1 in the
                    // sorted list. With no match, offsets and rotation are 0, type is "", and
                    // justification is "Top".
                    var span = spanList.FirstOrDefault(s => s.Span_Index == i) ?? (i - 1 < spanList.Count ? spanList[i - 1] : null);
                    double offsetStartZ = span?.Offset_Start_Z ?? 0;
                    double offsetEndZ = span?.Offset_End_Z ?? 0;
                    double rotation = span?.Rotation ?? 0;
                    string typeId = span?.Type_ID ?? "";
                    string justification = string.IsNullOrWhiteSpace(span?.Justification) ? "Top" : span.Justification;
                    // Analytical export puts the beam at the plain beam top level.
                    double zStart = beamTopZ.Value + (_mode == SpeckleExportMode.Analytical ? 0 : offsetStartZ);
                    double zEnd = beamTopZ.Value + (_mode == SpeckleExportMode.Analytical ? 0 : offsetEndZ);

                    SpeckleGeometryWrapper geom = null;
                    // A mesh is attempted only in Physical mode, with a catalog and a non-empty
                    // type ID. Every other case ends in the line fallback.
                    if (_mode == SpeckleExportMode.Physical && data.Catalog_SecondaryBeam != null && !string.IsNullOrEmpty(typeId))
                    {
                        var catalog = data.Catalog_SecondaryBeam.FirstOrDefault(c => c != null
                            && string.Equals(c.Type_ID, typeId, StringComparison.OrdinalIgnoreCase));
                        if (catalog != null)
                        {
                            var (w, h) = JustificationHelper.GetSectionDims(catalog);
                            if (w > 0 && h > 0)
                            {
                                // The justification offset for height h, less half the height,
                                // moves the given beam-top z. Start and end share this shift
                                // unless the section tapers.
                                double zShift = JustificationHelper.GetFloorLevelOffset(justification, h, 1.0) - h / 2.0;
                                // A two- or three-section catalog entry gives a tapered box whose
                                // end z uses the end height hEnd. If the end dimensions are not
                                // positive, geom stays null and a uniform box is built instead.
                                if (catalog.Number_Of_Sections == "2" || catalog.Number_Of_Sections == "3")
                                {
                                    var (wEnd, hEnd) = JustificationHelper.GetSectionDimsEnd(catalog);
                                    if (wEnd > 0 && hEnd > 0)
                                        geom = CreateTaperedBeamBoxMeshGeometryWrapper(x1, y1, zStart + zShift, x2, y2,
                                            zEnd + JustificationHelper.GetFloorLevelOffset(justification, hEnd, 1.0) - hEnd / 2.0,
                                            w, h, wEnd, hEnd, rotation, path);
                                }
                                if (geom == null)
                                    geom = CreateBeamBoxMeshGeometryWrapper(x1, y1, zStart + zShift, x2, y2, zEnd + zShift, w, h, rotation, path);
                            }
                        }
                    }
                    // The line fallback uses the unshifted z values, with no justification offset.
                    if (geom == null) geom = CreateLineGeometryWrapper(x1, y1, zStart, x2, y2, zEnd, path);

                    // Each line of one row gets its own ID, so "TB1" with Division 2 yields
                    // "TB1#span1" and "TB1#span2". Without an Instance_ID, every export draws a
                    // fresh GUID, so the ID differs between runs.
                    string objectId = string.IsNullOrEmpty(tb.Instance_ID) ? Guid.NewGuid().ToString() : $"{tb.Instance_ID}#span{i}";
                    // mbp_parent_instance_id holds the row's own Instance_ID, and
                    // mbp_parent_sb_instance_id holds the parent's. Notes and custom properties
                    // are written on the first line only, so they are not repeated across
                    // siblings. Joints default to "Pin".
                    var dataObject = new DataObject
                    {
                        name = objectId,
                        displayValue = new List<Speckle.Sdk.Models.Base> { geom.Base },
                        properties = new Dictionary<string, object>
                        {
                            ["mbp_member_type"] = "TertiaryBeam",
                            ["mbp_floor"] = tb.Floor ?? "",
                            ["mbp_parent_instance_id"] = tb.Instance_ID ?? "",
                            ["mbp_parent_sb_instance_id"] = parentSb.Instance_ID ?? "",
                            ["mbp_parent_area_code"] = parentSb.Area_Code ?? "",
                            ["mbp_parent_span_index"] = spanIdx,
                            ["mbp_direction"] = tb.Direction ?? "",
                            ["mbp_tb_division"] = tb.Division,
                            ["mbp_span_index"] = i,
                            ["mbp_type_id"] = typeId,
                            ["mbp_offset_start_z"] = offsetStartZ,
                            ["mbp_offset_end_z"] = offsetEndZ,
                            ["mbp_rotation"] = rotation,
                            ["mbp_justification"] = justification,
                            ["mbp_joint_start"] = tb.Joint_Start ?? "Pin",
                            ["mbp_joint_end"] = tb.Joint_End ?? "Pin",
                            ["mbp_notes"] = i == 1 ? (tb.Notes ?? "") : "",
                            ["mbp_custom_properties_json"] = i == 1 ? SerializeCustomProperties(tb.CustomProperties) : ""
                        },
                        applicationId = objectId
                    };

                    result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geom }, Path = path });
                    // Success is counted once per emitted line, so a row with Division 3 adds
                    // three successes.
                    _reporter.RecordSuccess("TertiaryBeams");
                }
            }
            return result;
        }

        /// <summary>
        /// Cantilever beams: from the Base_Grid point (plus start offsets) Length along Direction
        /// (plus end offsets), at the floor's beam top, like BuildMainBeamWrappers. Sections come
        /// from Catalog_SecondaryBeam.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildCantileverBeamWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // Only the cantilever layout is needed, since cantilevers have no parent lookup.
            if (data.Layout_CantileverBeam == null) return result;

            var path = new List<string>(rootPath) { "CantileverBeams" };
            foreach (var cb in data.Layout_CantileverBeam)
            {
                if (cb == null || cb.Is_Void) continue;

                var startXY = _grid.ResolveGridIntersection(cb.Base_Grid);
                var topZOpt = _grid.ResolveBeamTopZ(cb.Floor);
                var dir = GridResolver.ParseDirection(cb.Direction);
                // If the grid point, floor level or direction fails to resolve, the beam is
                // reported as skipped.
                if (!startXY.HasValue || !topZOpt.HasValue || !dir.HasValue)
                { _reporter.RecordSkip("CantileverBeams", $"resolve failed: {cb.Floor} {cb.Base_Grid} dir={cb.Direction}"); continue; }

                double sx = startXY.Value.x + cb.Offset_Start_X;
                double sy = startXY.Value.y + cb.Offset_Start_Y;
                // The end point is measured from the offset start, so start offsets move both
                // ends. Example: start (1000, 2000), direction (1, 0), Length 3000 and zero
                // offsets give an end at (4000, 2000).
                double ex = sx + dir.Value.dx * cb.Length + cb.Offset_End_X;
                double ey = sy + dir.Value.dy * cb.Length + cb.Offset_End_Y;
                // As for tertiary beams, Analytical mode keeps both ends at the plain beam top.
                double sz = topZOpt.Value + (_mode == SpeckleExportMode.Analytical ? 0 : cb.Offset_Start_Z);
                double ez = topZOpt.Value + (_mode == SpeckleExportMode.Analytical ? 0 : cb.Offset_End_Z);

                SpeckleGeometryWrapper geomWrapper = null;
                if (_mode == SpeckleExportMode.Physical && data.Catalog_SecondaryBeam != null)
                {
                    // The Type_ID is not checked for emptiness here. A null Type_ID matches the
                    // first catalog entry whose Type_ID is also null, because string.Equals treats
                    // two nulls as equal.
                    var catalog = data.Catalog_SecondaryBeam.FirstOrDefault(c =>
                        string.Equals(c?.Type_ID, cb.Type_ID, StringComparison.OrdinalIgnoreCase));
                    if (catalog != null)
                    {
                        var (b, h) = JustificationHelper.GetSectionDims(catalog);
                        if (b > 0 && h > 0)
                        {
                            double zShift = JustificationHelper.GetFloorLevelOffset(cb.Justification, h, 1.0) - h / 2.0;
                            // Cantilevers always get a uniform box; a multi-section catalog entry
                            // does not produce a taper here.
                            geomWrapper = CreateBeamBoxMeshGeometryWrapper(sx, sy, sz + zShift, ex, ey, ez + zShift, b, h, cb.Rotation, path);
                        }
                    }
                }
                if (geomWrapper == null)
                    geomWrapper = CreateLineGeometryWrapper(sx, sy, sz, ex, ey, ez, path);

                // Joint properties default to "" here, unlike the "Pin" default used for tertiary
                // beams. applicationId falls back to a new GUID when Instance_ID is missing.
                var dataObject = new DataObject
                {
                    name = cb.Instance_ID ?? "CantileverBeam",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geomWrapper.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "CantileverBeam",
                        ["mbp_floor"] = cb.Floor ?? "",
                        ["mbp_base_grid"] = cb.Base_Grid ?? "",
                        ["mbp_direction"] = cb.Direction ?? "",
                        ["mbp_length"] = cb.Length,
                        ["mbp_cantilever_type"] = cb.Type ?? "",
                        ["mbp_type_id"] = cb.Type_ID ?? "",
                        ["mbp_rotation"] = cb.Rotation,
                        ["mbp_justification"] = cb.Justification ?? "Top",
                        ["mbp_joint_start"] = cb.Joint_Start ?? "",
                        ["mbp_joint_end"] = cb.Joint_End ?? "",
                        ["mbp_offset_start_z"] = cb.Offset_Start_Z,
                        ["mbp_offset_end_z"] = cb.Offset_End_Z,
                        ["mbp_notes"] = cb.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(cb.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(cb.Instance_ID) ? cb.Instance_ID : Guid.NewGuid().ToString()
                };

                result.Add(new SpeckleDataObjectWrapper { Base = dataObject, DataObject = dataObject, Geometries = new List<SpeckleGeometryWrapper> { geomWrapper }, Path = path });
                // Success is counted once per cantilever row, since each row yields exactly one
                // object.
                _reporter.RecordSuccess("CantileverBeams");
            }
            return result;
        }
    }
}
