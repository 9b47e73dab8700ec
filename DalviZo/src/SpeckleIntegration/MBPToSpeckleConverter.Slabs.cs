/*
 * Turns the slab-related layout records of a building into Speckle data objects that carry flat
 * slab meshes, all filed under one "Slabs" path below the caller's root path. Four passes run in
 * order and append to one list: spans between secondary beams, spans between tertiary beams inside
 * a parent secondary-beam span, cantilever slabs pushed out from a grid edge, and standalone area
 * slabs with matching openings cut out. Every pass asks the shared `_grid` for plan bounds and
 * elevations, uses `_mode` to choose between the bare beam-top elevation and a slab-top elevation
 * plus offset, and tells `_reporter` about successes and some skips. A separate helper builds a
 * six-faced box mesh through the same multi-polygon mesh routine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Grasshopper;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;
using Rhino.Geometry;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects;
using Speckle.Objects.Data;
using Speckle.Objects.Other;
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration;

/// <summary>
/// DalviZo &lt;-&gt; Speckle converter producing SpeckleDataObjectWrapper output.
/// </summary>
public partial class MBPToSpeckleConverter
{
    /// <summary>
    /// Collects the four slab passes into one list, in pass order, and returns it. Records that are
    /// null, void, unresolved or have no slab type are dropped. Only some of those drops are
    /// reported. A failed mesh build is dropped without a report in every pass.
    /// </summary>
    private List<SpeckleDataObjectWrapper> BuildSlabWrappers(BuildingData data, List<string> rootPath)
    {
        var result = new List<SpeckleDataObjectWrapper>();
        // Copying the root path keeps the caller's list unchanged. The one `slabPath` instance is
        // then shared by every wrapper this call returns.
        var slabPath = new List<string>(rootPath) { "Slabs" };
        // Built once and checked per secondary span, so a span claimed by a tertiary beam is
        // skipped here. The tertiary-beam pass below covers that span instead.
        var tertiaryCoverage = TertiarySpanCoverageMap.Build(data);

        // 1. Slabs between secondary beams (Division + 1 spans)
        foreach (var sb in data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>())
        {
            // Null and void secondary beams yield nothing and are not reported.
            if (sb is null || sb.Is_Void) continue;
            var area = _grid.ParseAreaCode(sb.Area_Code);
            var topZ = _grid.ResolveBeamTopZ(sb.Floor);
            // An area code or floor that cannot be resolved skips the whole beam quietly, with no
            // reporter entry.
            if (area is null || topZ is null) continue;

            // After sorting, each span entry is taken by list position, not by its `Span_Index`
            // value. With indices 1 and 3, span 2 therefore reads the entry whose index is 3.
            var spans = (sb.Spans ?? new List<SpanEntry>())
                .OrderBy(s => s.Span_Index).ToList();
            bool isX = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
            // `Division` counts the beams, and the spans between them are one more. For example,
            // Division 2 gives 3 equal spans, and Division 0 gives a single span over the whole
            // area.
            int totalSpanCount = sb.Division + 1;

            for (int spanIdx = 1; spanIdx <= totalSpanCount; spanIdx++)
            {
                if (tertiaryCoverage.IsCoveredByTertiary(sb, spanIdx))
                {
                    _reporter.RecordSkip("Slabs", $"dummy (covered by TertiaryBeam): {sb.Floor} {sb.Area_Code} span{spanIdx}");
                    continue;
                }

                double u0, u1, v0, v1;
                // An X-direction beam set splits the area along Y into equal strips that span the
                // full X range. Otherwise the area is split along X. Example: yMin 0, yMax 9, 3
                // spans, spanIdx 2 gives v0 = 3 and v1 = 6.
                if (isX)
                {
                    v0 = area.Value.yMin + (area.Value.yMax - area.Value.yMin) * (spanIdx - 1) / totalSpanCount;
                    v1 = area.Value.yMin + (area.Value.yMax - area.Value.yMin) * spanIdx / totalSpanCount;
                    u0 = area.Value.xMin;
                    u1 = area.Value.xMax;
                }
                else
                {
                    u0 = area.Value.xMin + (area.Value.xMax - area.Value.xMin) * (spanIdx - 1) / totalSpanCount;
                    u1 = area.Value.xMin + (area.Value.xMax - area.Value.xMin) * spanIdx / totalSpanCount;
                    v0 = area.Value.yMin;
                    v1 = area.Value.yMax;
                }

                string slabTypeId;
                double slabOffsetZ;
                // Spans past the end of the explicit list fall back to the beam's trailing type
                // and offset. With Division 2 and two entries, span 3 uses the trailing values.
                if (spanIdx <= spans.Count)
                {
                    slabTypeId = spans[spanIdx - 1].Slab_Type_ID ?? "";
                    slabOffsetZ = spans[spanIdx - 1].Offset_Slab_Z;
                }
                else
                {
                    slabTypeId = sb.Trailing_Slab_Type_ID ?? "";
                    slabOffsetZ = sb.Trailing_Offset_Slab_Z;
                }
                // An empty type ID means the span has no slab. It is skipped without a report.
                if (string.IsNullOrEmpty(slabTypeId)) continue;

                // Thickness only matters outside Analytical mode, where the grid turns floor and
                // thickness into a slab top. If that lookup returns null, the beam top is used
                // instead.
                double thickness = ResolveSlabCatalogThickness(data, slabTypeId);
                double baseTopZ = _mode == SpeckleExportMode.Analytical
                    ? topZ.Value
                    : (_grid.ResolveSlabTopZ(sb.Floor, thickness) ?? topZ.Value);
                // Analytical mode ignores the per-span Z offset and keeps the slab at the beam
                // top.
                double slabTopZ = _mode == SpeckleExportMode.Analytical
                    ? baseTopZ
                    : baseTopZ + slabOffsetZ;

                // The corners go (u0,v0) → (u1,v0) → (u1,v1) → (u0,v1), which is anticlockwise
                // seen from +Z when u0 < u1 and v0 < v1.
                var pts = new List<(double x, double y, double z)>
                {
                    (u0, v0, slabTopZ), (u1, v0, slabTopZ),
                    (u1, v1, slabTopZ), (u0, v1, slabTopZ),
                };

                var slabGeom = CreatePolygonMeshGeometryWrapper(pts, slabPath);
                if (slabGeom is null) continue;

                // Instance ID plus span number gives the same ID on every export. Without an
                // instance ID, a fresh GUID is made on each run. The value serves as both `name`
                // and `applicationId`.
                string id = !string.IsNullOrEmpty(sb.Instance_ID)
                    ? $"{sb.Instance_ID}#slab{spanIdx}"
                    : Guid.NewGuid().ToString();

                // The parent beam's identity, direction, division and span index are stored so
                // that each slab can be traced back to the span it came from.
                var dataObj = new DataObject
                {
                    name = id,
                    displayValue = new List<Base> { slabGeom.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Slab",
                        ["mbp_slab_source"] = "SecondaryBeam",
                        ["mbp_floor"] = sb.Floor ?? "",
                        ["mbp_parent_instance_id"] = sb.Instance_ID ?? "",
                        ["mbp_parent_area_code"] = sb.Area_Code ?? "",
                        ["mbp_parent_direction"] = sb.Direction ?? "X",
                        ["mbp_parent_division"] = sb.Division,
                        ["mbp_slab_index"] = spanIdx,
                        ["mbp_type_id"] = slabTypeId,
                        ["mbp_offset_z"] = slabOffsetZ,
                    },
                    applicationId = id,
                };

                // The same `DataObject` is assigned to both `Base` and `DataObject`.
                result.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObj,
                    DataObject = dataObj,
                    Geometries = new List<SpeckleGeometryWrapper> { slabGeom },
                    Path = slabPath,
                });
                // Counts one success per emitted span slab, not per beam.
                _reporter.RecordSuccess("Slabs");
            }
        }

        // 2. Slabs between tertiary beams inside a parent secondary-beam span
        if (data.Layout_TertiaryBeam is not null && data.Layout_SecondaryBeam is not null)
        {
            // Parent lookup by Instance_ID first, falling back to (Floor, Area_Code, Direction)
            var sbIndex = data.Layout_SecondaryBeam
                .Where(sb => sb is not null && !string.IsNullOrWhiteSpace(sb.Instance_ID))
                .GroupBy(sb => sb.Instance_ID, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Each tertiary beam is placed inside one span cell of its parent secondary beam, and
            // that cell is then subdivided by the tertiary beam's own division.
            foreach (var tb in data.Layout_TertiaryBeam)
            {
                if (tb is null || tb.Is_Void) continue;
                LayoutSecondaryBeam? parentSb = null;
                // The parent is found by `Parent_Instance_ID` in the case-insensitive index, where
                // duplicate IDs keep the first record. If there is no ID or no match, the first
                // secondary beam with the same floor, area code and direction is used.
                if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) && sbIndex.TryGetValue(tb.Parent_Instance_ID!, out var bySb))
                    parentSb = bySb;
                else
                    parentSb = data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                        sb is not null
                        && string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                // A tertiary beam with no parent found is skipped without a report.
                if (parentSb is null) continue;

                var sbArea = _grid.ParseAreaCode(parentSb.Area_Code);
                // The elevation comes from the tertiary beam's own floor, while the plan area
                // comes from the parent.
                var sbTopZ = _grid.ResolveBeamTopZ(tb.Floor);
                if (sbArea is null || sbTopZ is null) continue;

                // A parent span index below 1 maps to the first span. A parent division below 1 is
                // treated as 1, so the parent area is cut into at least two spans here.
                int parentSpanIdx = Math.Max(1, tb.Parent_Span_Index);
                int parentSbDivision = Math.Max(1, parentSb.Division);

                double perpMin, perpMax, parentSpanMin, parentSpanMax;
                // After either branch, `perpMin`/`perpMax` hold the X bounds and
                // `parentSpanMin`/`parentSpanMax` hold the Y bounds of the parent span cell.
                // Example for an X parent: yMin 0, yMax 12, division 2 gives a step of 4, and
                // parent span 2 covers y 4 to 8.
                if (string.Equals(parentSb.Direction, "X", StringComparison.OrdinalIgnoreCase))
                {
                    var parentSpanStep = (sbArea.Value.yMax - sbArea.Value.yMin) / (parentSbDivision + 1);
                    parentSpanMin = sbArea.Value.yMin + (parentSpanIdx - 1) * parentSpanStep;
                    parentSpanMax = sbArea.Value.yMin + parentSpanIdx * parentSpanStep;
                    perpMin = sbArea.Value.xMin;
                    perpMax = sbArea.Value.xMax;
                }
                else
                {
                    var parentSpanStep = (sbArea.Value.xMax - sbArea.Value.xMin) / (parentSbDivision + 1);
                    perpMin = sbArea.Value.xMin + (parentSpanIdx - 1) * parentSpanStep;
                    perpMax = sbArea.Value.xMin + parentSpanIdx * parentSpanStep;
                    parentSpanMin = sbArea.Value.yMin;
                    parentSpanMax = sbArea.Value.yMax;
                }

                // The tertiary division is not clamped. The cell is split into `Division + 1`
                // strips using the same rule as the secondary pass, with the X bounds as u and the
                // Y bounds as v.
                int tbDivision = tb.Division;
                int totalSpanCount = tbDivision + 1;
                var spans = (tb.Spans ?? new List<SpanEntry>())
                    .OrderBy(s => s.Span_Index).ToList();
                bool tbIsX = string.Equals(tb.Direction, "X", StringComparison.OrdinalIgnoreCase);

                // Tertiary spans are not checked against the coverage map. Every strip with a slab
                // type is emitted.
                for (int spanIdx = 1; spanIdx <= totalSpanCount; spanIdx++)
                {
                    double u0, u1, v0, v1;
                    if (tbIsX)
                    {
                        v0 = parentSpanMin + (parentSpanMax - parentSpanMin) * (spanIdx - 1) / totalSpanCount;
                        v1 = parentSpanMin + (parentSpanMax - parentSpanMin) * spanIdx / totalSpanCount;
                        u0 = perpMin;
                        u1 = perpMax;
                    }
                    else
                    {
                        u0 = perpMin + (perpMax - perpMin) * (spanIdx - 1) / totalSpanCount;
                        u1 = perpMin + (perpMax - perpMin) * spanIdx / totalSpanCount;
                        v0 = parentSpanMin;
                        v1 = parentSpanMax;
                    }

                    string slabTypeId;
                    double slabOffsetZ;
                    // The span entry or trailing fallback is chosen by list position, exactly as
                    // in the secondary pass.
                    if (spanIdx <= spans.Count)
                    {
                        slabTypeId = spans[spanIdx - 1].Slab_Type_ID ?? "";
                        slabOffsetZ = spans[spanIdx - 1].Offset_Slab_Z;
                    }
                    else
                    {
                        slabTypeId = tb.Trailing_Slab_Type_ID ?? "";
                        slabOffsetZ = tb.Trailing_Offset_Slab_Z;
                    }
                    if (string.IsNullOrEmpty(slabTypeId)) continue;

                    double thickness = ResolveSlabCatalogThickness(data, slabTypeId);
                    // Elevation uses the same mode rule as the secondary pass, with the tertiary
                    // floor and the beam top of that floor as fallback.
                    double baseTopZ = _mode == SpeckleExportMode.Analytical
                        ? sbTopZ.Value
                        : (_grid.ResolveSlabTopZ(tb.Floor, thickness) ?? sbTopZ.Value);
                    double slabTopZ = _mode == SpeckleExportMode.Analytical
                        ? baseTopZ
                        : baseTopZ + slabOffsetZ;

                    var pts = new List<(double x, double y, double z)>
                    {
                        (u0, v0, slabTopZ), (u1, v0, slabTopZ),
                        (u1, v1, slabTopZ), (u0, v1, slabTopZ),
                    };

                    var slabGeom = CreatePolygonMeshGeometryWrapper(pts, slabPath);
                    if (slabGeom is null) continue;

                    // The ID is built from the tertiary beam's instance ID, with a random GUID
                    // when it is empty.
                    string id2 = !string.IsNullOrEmpty(tb.Instance_ID)
                        ? $"{tb.Instance_ID}#slab{spanIdx}"
                        : Guid.NewGuid().ToString();

                    // Both the tertiary beam's ID and the parent secondary beam's ID are stored,
                    // along with the clamped parent span index.
                    var dataObj2 = new DataObject
                    {
                        name = id2,
                        displayValue = new List<Base> { slabGeom.Base },
                        properties = new Dictionary<string, object?>
                        {
                            ["mbp_member_type"] = "Slab",
                            ["mbp_slab_source"] = "TertiaryBeam",
                            ["mbp_floor"] = tb.Floor ?? "",
                            ["mbp_parent_instance_id"] = tb.Instance_ID ?? "",
                            ["mbp_parent_sb_instance_id"] = parentSb.Instance_ID ?? "",
                            ["mbp_parent_area_code"] = parentSb.Area_Code ?? "",
                            ["mbp_parent_direction"] = parentSb.Direction ?? "X",
                            ["mbp_parent_span_index"] = parentSpanIdx,
                            ["mbp_tb_division"] = tbDivision,
                            ["mbp_slab_index"] = spanIdx,
                            ["mbp_type_id"] = slabTypeId,
                            ["mbp_offset_z"] = slabOffsetZ,
                        },
                        applicationId = id2,
                    };

                    result.Add(new SpeckleDataObjectWrapper
                    {
                        Base = dataObj2,
                        DataObject = dataObj2,
                        Geometries = new List<SpeckleGeometryWrapper> { slabGeom },
                        Path = slabPath,
                    });
                    // Counts one success per emitted tertiary span slab.
                    _reporter.RecordSuccess("Slabs");
                }
            }
        }

        // 3. CantileverSlab
        if (data.Layout_CantileverSlab is not null)
        {
            // Each cantilever slab becomes one quad, extruded from a grid edge.
            foreach (var cslab in data.Layout_CantileverSlab)
            {
                if (cslab is null || cslab.Is_Void) continue;
                var topZ = _grid.ResolveBeamTopZ(cslab.Floor);
                var edge = _grid.ParseBaseGridEdge(cslab.Base_Grid);
                var dir = GridResolver.ParseDirection(cslab.Direction);
                // If the floor elevation, base grid edge or direction fails to resolve, the
                // failure is reported and the slab is skipped.
                if (topZ is null || edge is null || dir is null)
                {
                    _reporter.RecordSkip("Slabs", $"CantileverSlab resolve failed: {cslab.Floor} {cslab.Base_Grid} dir={cslab.Direction}");
                    continue;
                }

                double thickness = ResolveSlabCatalogThickness(data, cslab.Type_ID);
                double baseTopZ = _mode == SpeckleExportMode.Analytical
                    ? topZ.Value
                    : (_grid.ResolveSlabTopZ(cslab.Floor, thickness) ?? topZ.Value);
                // The cantilever's own `Offset_Z` is applied only outside Analytical mode.
                double slabTopZ = _mode == SpeckleExportMode.Analytical
                    ? baseTopZ
                    : baseTopZ + cslab.Offset_Z;
                // The direction's components are scaled by `Length` to give the extrusion offset.
                // Example: edge (0,0)–(6,0), direction (0,1), length 2 gives corners (0,0), (6,0),
                // (6,2), (0,2).
                double dx = dir.Value.dx * cslab.Length;
                double dy = dir.Value.dy * cslab.Length;

                var geom = CreatePolygonMeshGeometryWrapper(new()
                {
                    (edge.Value.Item1.Item1, edge.Value.Item1.Item2, slabTopZ),
                    (edge.Value.Item2.Item1, edge.Value.Item2.Item2, slabTopZ),
                    (edge.Value.Item2.Item1 + dx, edge.Value.Item2.Item2 + dy, slabTopZ),
                    (edge.Value.Item1.Item1 + dx, edge.Value.Item1.Item2 + dy, slabTopZ),
                }, slabPath);

                if (geom is null) continue;

                // The name falls back to a fixed label, and `applicationId` falls back to a new
                // GUID, so nameless cantilevers share a name but not an ID.
                var dataObj = new DataObject
                {
                    name = cslab.Instance_ID ?? "CantileverSlab",
                    displayValue = new List<Base> { geom.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Slab",
                        ["mbp_slab_source"] = "CantileverSlab",
                        ["mbp_floor"] = cslab.Floor ?? "",
                        ["mbp_base_grid"] = cslab.Base_Grid ?? "",
                        ["mbp_direction"] = cslab.Direction ?? "",
                        ["mbp_length"] = cslab.Length,
                        ["mbp_type_id"] = cslab.Type_ID ?? "",
                        ["mbp_offset_z"] = cslab.Offset_Z,
                        ["mbp_notes"] = cslab.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(cslab.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(cslab.Instance_ID)
                        ? cslab.Instance_ID : Guid.NewGuid().ToString(),
                };

                result.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObj,
                    DataObject = dataObj,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = slabPath,
                });
                _reporter.RecordSuccess("Slabs");
            }
        }

        // 4. Standalone Slab over an Area_Code, with Layout_SlabOpening cut out
        if (data.Layout_Slab is not null)
        {
            // Each standalone slab covers its whole area code, minus any openings on the same
            // floor and area.
            foreach (var slab in data.Layout_Slab)
            {
                if (slab is null || slab.Is_Void) continue;
                var area = _grid.ParseAreaCode(slab.Area_Code);
                var topZ = _grid.ResolveBeamTopZ(slab.Floor);
                // Unresolved area or floor is reported, then the slab is skipped.
                if (area is null || topZ is null)
                {
                    _reporter.RecordSkip("Slabs", $"standalone slab resolve failed: {slab.Floor} {slab.Area_Code}");
                    continue;
                }

                double thickness = ResolveSlabCatalogThickness(data, slab.Type_ID);
                double baseTopZ = _mode == SpeckleExportMode.Analytical
                    ? topZ.Value
                    : (_grid.ResolveSlabTopZ(slab.Floor, thickness) ?? topZ.Value);
                double slabTopZ = _mode == SpeckleExportMode.Analytical
                    ? baseTopZ
                    : baseTopZ + slab.Offset_Z;
                // Openings match on floor and area code, case-insensitively. Null and void
                // openings are left out. A missing opening list counts as none.
                var openings = data.Layout_SlabOpening?
                    .Where(op => op != null && !op.Is_Void
                        && string.Equals(op.Floor, slab.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(op.Area_Code, slab.Area_Code, StringComparison.OrdinalIgnoreCase))
                    .ToList() ?? new List<LayoutSlabOpening>();

                SpeckleGeometryWrapper? geom;
                // With no openings, the slab is a single quad over the full area.
                if (openings.Count == 0)
                {
                    geom = CreatePolygonMeshGeometryWrapper(new()
                    {
                        (area.Value.xMin, area.Value.yMin, slabTopZ),
                        (area.Value.xMax, area.Value.yMin, slabTopZ),
                        (area.Value.xMax, area.Value.yMax, slabTopZ),
                        (area.Value.xMin, area.Value.yMax, slabTopZ),
                    }, slabPath);
                }
                else
                {
                    // The area bounds and its minimum corner are passed together with the matched
                    // openings. Each returned rectangle becomes a quad at `slabTopZ`, and all of
                    // them go into one mesh.
                    var rects = SubtractOpeningsFromSlab(
                        area.Value.xMin, area.Value.xMax, area.Value.yMin, area.Value.yMax,
                        area.Value.xMin, area.Value.yMin, openings);
                    var polygons = rects.Select(r => new List<(double x, double y, double z)>
                    {
                        (r.xMin, r.yMin, slabTopZ),
                        (r.xMax, r.yMin, slabTopZ),
                        (r.xMax, r.yMax, slabTopZ),
                        (r.xMin, r.yMax, slabTopZ),
                    }).ToList();
                    geom = CreateMultiPolygonMeshGeometryWrapper(polygons, slabPath);
                }
                // A null mesh skips the slab without a report.
                if (geom is null) continue;

                // Records how many openings matched, whether or not they changed the shape.
                var dataObj = new DataObject
                {
                    name = slab.Instance_ID ?? "Slab",
                    displayValue = new List<Base> { geom.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "Slab",
                        ["mbp_slab_source"] = "Standalone",
                        ["mbp_floor"] = slab.Floor ?? "",
                        ["mbp_area_code"] = slab.Area_Code ?? "",
                        ["mbp_type_id"] = slab.Type_ID ?? "",
                        ["mbp_offset_z"] = slab.Offset_Z,
                        ["mbp_opening_count"] = openings.Count,
                        ["mbp_notes"] = slab.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(slab.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(slab.Instance_ID)
                        ? slab.Instance_ID : Guid.NewGuid().ToString(),
                };

                result.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObj,
                    DataObject = dataObj,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = slabPath,
                });
                _reporter.RecordSuccess("Slabs");
            }
        }

        // Results are in pass order: secondary spans, tertiary spans, cantilevers, then standalone
        // slabs.
        return result;
    }

    // Axis-aligned box centred on (centerX, centerY), hanging down from topZ by height.
    private static SpeckleGeometryWrapper? CreateBoxMeshGeometryWrapper(
        double centerX, double centerY, double topZ,
        double widthX, double widthY, double height,
        List<string> path)
    {
        // Any non-positive size gives no mesh at all.
        if (widthX <= 0 || widthY <= 0 || height <= 0)
            return null;

        double hx = widthX / 2.0;
        double hy = widthY / 2.0;
        // The box hangs down from `topZ`. Example: centre (0,0), widths 2 and 4, top 10, height 3
        // gives x from −1 to 1, y from −2 to 2 and z from 7 to 10.
        double zBot = topZ - height;

        var p0 = (centerX - hx, centerY - hy, zBot);
        var p1 = (centerX + hx, centerY - hy, zBot);
        var p2 = (centerX + hx, centerY + hy, zBot);
        var p3 = (centerX - hx, centerY + hy, zBot);
        var p4 = (centerX - hx, centerY - hy, topZ);
        var p5 = (centerX + hx, centerY - hy, topZ);
        var p6 = (centerX + hx, centerY + hy, topZ);
        var p7 = (centerX - hx, centerY + hy, topZ);

        // The top face runs anticlockwise seen from above, and the bottom face runs in reverse.
        // The side faces follow the right-hand rule so that each face's normal points out of the
        // box.
        return CreateMultiPolygonMeshGeometryWrapper(new List<List<(double x, double y, double z)>>
        {
            new() { p4, p5, p6, p7 },   // top
            new() { p0, p3, p2, p1 },   // bottom
            new() { p0, p1, p5, p4 },   // south
            new() { p1, p2, p6, p5 },   // east
            new() { p2, p3, p7, p6 },   // north
            new() { p3, p0, p4, p7 },   // west
        }, path);
    }
}
