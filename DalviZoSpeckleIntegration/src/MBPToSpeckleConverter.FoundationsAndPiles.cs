/*
 * Turns the strip foundation, mat foundation and pile records of a BuildingData into Speckle
 * data-object wrappers that carry mesh or line display geometry. Each builder walks one layout
 * list and resolves plan points and levels through _grid. It then looks up a catalog entry by
 * case-insensitive Type_ID, builds the geometry, and attaches mbp_ properties. Every emitted
 * object or skipped record is reported to _reporter. All three builders return nothing in
 * Analytical mode. ResolvePileArrangement supplies the per-pile plan offsets, and two helpers
 * build coloured downward-arrow meshes and resolve beam end points from grid names.
 */
using System.Collections.Generic;
using DalviZo.Data;
using DalviZo.Core;
using Speckle.Sdk.Models;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Rhino.Geometry;
using Rhino;
using System.Linq;
using System;
using Rhino.Collections;
using Grasshopper.Kernel;
using SpeckleMesh = Speckle.Objects.Geometry.Mesh;

namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
        // =========================================================
        // 基礎梁
        // =========================================================
        private List<SpeckleDataObjectWrapper> BuildStripFoundationWrappers(BuildingData data, List<string> rootPath)
        {
            // Callers always get a non-null list, including when the layout is null or the mode is
            // Analytical.
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_StripFoundation == null) return wrappers;
                // The mode check comes after the null check, so both early exits return the same
                // empty list.
                if (_mode == SpeckleExportMode.Analytical) return wrappers;

            // Every wrapper produced by this call holds this single list instance as its Path, so
            // a later change to it shows up on all of them.
            var path = new List<string>(rootPath) { "StripFoundations" };

            foreach (var sf in data.Layout_StripFoundation)
            {
                // Null and void records are dropped silently, with no skip recorded.
                if (sf == null || sf.Is_Void) continue;

                var start = _grid.ResolveGridIntersection(sf.Start_Grid);
                var end = _grid.ResolveGridIntersection(sf.End_Grid);
                var topZ = _grid.ResolveBeamTopZ(sf.Floor);
                // A failure of either grid point or the beam-top level records one skip that names
                // the floor and both grids.
                if (start == null || end == null || topZ == null)
                {
                    _reporter.RecordSkip("StripFoundations", $"resolve failed: {sf.Floor} {sf.Start_Grid}→{sf.End_Grid}");
                    continue;
                }

                // string.Equals is true for two nulls, so a record with a null Type_ID matches a
                // catalog entry whose Type_ID is also null. A null catalog list gives null through
                // ?. and is reported as not found.
                var catalog = data.Catalog_StripFoundation?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, sf.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (catalog == null)
                {
                    _reporter.RecordSkip("StripFoundations", "catalog not found: " + sf.Type_ID);
                    continue;
                }

                var dx = end.Value.x - start.Value.x;
                var dy = end.Value.y - start.Value.y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                // Coincident or nearly coincident grid points (plan length under 1e-6) are skipped
                // without a skip record. Example: start (0,0) and end (6000,0) give len 6000 and
                // unit vector (1,0).
                if (len < 0.000001) continue;
                var ux = dx / len;
                var uy = dy / len;

                // Offset_Start moves the start toward the end, and Offset_End moves the end back
                // toward the start, so positive offsets shorten the member. Example: offsets 100
                // and 200 on a 6000 span along X give sx=100 and ex=5800.
                var sx = start.Value.x + ux * sf.Offset_Start;
                var sy = start.Value.y + uy * sf.Offset_Start;
                var ex = end.Value.x - ux * sf.Offset_End;
                var ey = end.Value.y - uy * sf.Offset_End;
                // The top of the section sits at the floor's beam-top level plus Offset_Top.
                var topRaw = topZ.Value + sf.Offset_Top;

                // Zero or negative catalog values fall back to defaults: footing width 600 and
                // depth 250, stem width equal to the footing width, and no stem.
                var footingWidth = catalog.Footing_Width > 0 ? catalog.Footing_Width : 600.0;
                var footingDepth = catalog.Footing_Depth > 0 ? catalog.Footing_Depth : 250.0;
                var stemWidth = catalog.Stem_Width > 0 ? catalog.Stem_Width : footingWidth;
                var stemHeight = catalog.Stem_Height > 0 ? catalog.Stem_Height : 0.0;

                SpeckleGeometryWrapper geo;
                // The T section is used only when a stem exists and is narrower than the footing.
                // Otherwise the stem height is merged into one rectangular box of footing width.
                if (stemHeight > 0.0 && stemWidth > 0.0 && stemWidth < footingWidth)
                {
                    geo = CreateExtrudedTShapeMeshGeometryWrapper(sx, sy, ex, ey, topRaw, stemWidth, stemHeight, footingWidth, footingDepth, path);
                }
                else
                {
                    // Example: stem width 600 equal to footing width 600, stem height 300 and
                    // depth 250 give a 600-wide box 550 high.
                    var boxHeight = footingDepth + stemHeight;
                    if (boxHeight <= 0) boxHeight = footingDepth;
                    geo = CreateExtrudedLineBoxMeshGeometryWrapper(sx, sy, ex, ey, topRaw, footingWidth, boxHeight, path);
                }
                // A null geometry result drops the record without a skip or success entry.
                if (geo == null) continue;

                // The catalog properties hold the raw values, which may be 0, not the defaults
                // used for the geometry. Without an Instance_ID the applicationId is a new GUID,
                // so that object gets a different id on each export.
                var dataObject = new DataObject
                {
                    name = sf.Instance_ID ?? "StripFoundation",
                    displayValue = new List<Base> { geo.Base },
                    properties = new Dictionary<string, object>
                    {
                        { "mbp_member_type", "StripFoundation" },
                        { "mbp_floor", sf.Floor ?? "" },
                        { "mbp_start_grid", sf.Start_Grid ?? "" },
                        { "mbp_end_grid", sf.End_Grid ?? "" },
                        { "mbp_type_id", sf.Type_ID ?? "" },
                        { "mbp_offset_start", sf.Offset_Start },
                        { "mbp_offset_end", sf.Offset_End },
                        { "mbp_offset_top", sf.Offset_Top },
                        { "mbp_catalog_footing_width", catalog.Footing_Width },
                        { "mbp_catalog_footing_depth", catalog.Footing_Depth },
                        { "mbp_catalog_stem_height", catalog.Stem_Height },
                        { "mbp_notes", sf.Notes ?? "" },
                        { "mbp_custom_properties_json", SerializeCustomProperties(sf.CustomProperties) }
                    },
                    applicationId = !string.IsNullOrEmpty(sf.Instance_ID) ? sf.Instance_ID : Guid.NewGuid().ToString()
                };

                // Base and DataObject refer to the same instance.
                wrappers.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geo },
                    Path = path
                });
                // Success is counted once per emitted strip foundation.
                _reporter.RecordSuccess("StripFoundations");
            }

            return wrappers;
        }

        // =========================================================
        // 基礎マット
        // =========================================================
        private List<SpeckleDataObjectWrapper> BuildMatFoundationWrappers(BuildingData data, List<string> rootPath)
        {
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_MatFoundation == null) return wrappers;
                // As for strip foundations, the Analytical mode yields no mats.
                if (_mode == SpeckleExportMode.Analytical) return wrappers;

            var path = new List<string>(rootPath) { "MatFoundations" };

            foreach (var mf in data.Layout_MatFoundation)
            {
                if (mf == null || mf.Is_Void) continue;
                // Mats use the plain floor level from ResolveFloorZ, whereas strips and piles use
                // the beam-top level.
                var rect = _grid.ParseAreaCode(mf.Area_Code);
                var z = _grid.ResolveFloorZ(mf.Floor);
                if (rect == null || z == null)
                {
                    _reporter.RecordSkip("MatFoundations", "resolve failed: " + mf.Floor + " " + mf.Area_Code);
                    continue;
                }

                // The lookup is a case-insensitive Type_ID match, and the first matching entry
                // wins.
                var catalog = data.Catalog_MatFoundation?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, mf.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (catalog == null)
                {
                    _reporter.RecordSkip("MatFoundations", "catalog not found: " + mf.Type_ID);
                    continue;
                }

                // The slab reference Z is the floor level plus Offset_Z. A non-positive catalog
                // thickness falls back to 200.
                var slabZ = z.Value + mf.Offset_Z;
                var thickness = catalog.Slab_Thickness > 0 ? catalog.Slab_Thickness : 200.0;
                // Example: an area spanning x 0..6000 and y 0..4000 gives centre (3000,2000),
                // w=6000 and d=4000.
                var cx = (rect.Value.xMin + rect.Value.xMax) / 2.0;
                var cy = (rect.Value.yMin + rect.Value.yMax) / 2.0;
                var w = rect.Value.xMax - rect.Value.xMin;
                var d = rect.Value.yMax - rect.Value.yMin;
                // A zero or negative extent, such as two corners on the same grid line, is
                // reported with a message asking for two diagonal grid intersections.
                if (w <= 0 || d <= 0)
                {
                    _reporter.RecordSkip("MatFoundations", $"degenerate Area_Code: {mf.Area_Code} (w={w}, d={d}). " +
                            "Area_Code は対角の 2 グリッド交点 (例: X1Y1-X2Y2) を指定してください。");
                    continue;
                }

                SpeckleGeometryWrapper geo;
                // When the grid holds a moved quadrilateral for this area code, the prism follows
                // its four corners. Otherwise an axis-aligned box is built from the centre and
                // size. The w/d check above still applies in both cases.
                if (_grid.TryGetMovedAreaQuad(mf.Area_Code, out var movedQuad))
                {
                    geo = CreateQuadPrismMeshGeometryWrapper(movedQuad, slabZ, thickness, path);
                }
                else
                {
                    geo = CreateBoxMeshGeometryWrapper(cx, cy, slabZ, w, d, thickness, path);
                }
                // A null geometry result drops the mat without a report.
                if (geo == null) continue;

                // The mbp_catalog_slab_thickness property stores the raw catalog thickness, not
                // the 200 fallback.
                var dataObject = new DataObject
                {
                    name = mf.Instance_ID ?? "MatFoundation",
                    displayValue = new List<Base> { geo.Base },
                    properties = new Dictionary<string, object>
                    {
                        { "mbp_member_type", "MatFoundation" },
                        { "mbp_floor", mf.Floor ?? "" },
                        { "mbp_area_code", mf.Area_Code ?? "" },
                        { "mbp_type_id", mf.Type_ID ?? "" },
                        { "mbp_offset_z", mf.Offset_Z },
                        { "mbp_catalog_slab_thickness", catalog.Slab_Thickness },
                        { "mbp_notes", mf.Notes ?? "" },
                        { "mbp_custom_properties_json", SerializeCustomProperties(mf.CustomProperties) }
                    },
                    applicationId = !string.IsNullOrEmpty(mf.Instance_ID) ? mf.Instance_ID : Guid.NewGuid().ToString()
                };

                wrappers.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geo },
                    Path = path
                });
                // Success is counted once per emitted mat.
                _reporter.RecordSuccess("MatFoundations");
            }

            return wrappers;
        }

        // =========================================================
        // 基礎杭 (Line 0) + 杭配置 custom property
        // =========================================================
        private List<SpeckleDataObjectWrapper> BuildPileWrappers(BuildingData data, List<string> rootPath)
        {
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Pile == null) return wrappers;
                // Piles are also skipped entirely in Analytical mode.
                if (_mode == SpeckleExportMode.Analytical) return wrappers;

            var path = new List<string>(rootPath) { "Piles" };

            foreach (var pile in data.Layout_Pile)
            {
                if (pile == null || pile.Is_Void) continue;
                var xy = _grid.ResolveGridIntersection(pile.Grid_Intersection);
                // The pile head is measured from the floor's beam-top level.
                var topZ = _grid.ResolveBeamTopZ(pile.Floor);
                if (xy == null || topZ == null)
                {
                    _reporter.RecordSkip("Piles", $"resolve failed: {pile.Floor} {pile.Grid_Intersection}");
                    continue;
                }

                // Unlike strips and mats, a missing catalog entry is not a skip. The pile is still
                // emitted, using the fallback length and diameter below.
                var catalog = data.Catalog_Pile?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, pile.Type_ID, StringComparison.OrdinalIgnoreCase));
                // With no matching catalog entry, the pile uses length 15000 and diameter 600.
                double length = catalog?.Length ?? 15000.0;
                double diameter = catalog?.Diameter ?? 600.0;

                double pileTop = topZ.Value + pile.Offset_Top;
                // Example: beam top -500 and Offset_Top -100 give pileTop -600, and with the
                // default length pileBottom is -15600.
                double pileBottom = pileTop - length;

                // The offsets are plan displacements from the grid intersection, sized from the
                // pile cap widths.
                var offsets = ResolvePileArrangement(pile.Arrangement, pile.Pile_Cap_Width_X, pile.Pile_Cap_Width_Y);
                bool multiPile = offsets.Count > 1;
                int pileIndex = 0;

                foreach (var (ox, oy) in offsets)
                {
                    // The index is 1-based and is incremented before use, so the first pile is 1.
                    pileIndex++;
                    double px = xy.Value.x + ox;
                    double py = xy.Value.y + oy;

                    // Each pile is drawn as a vertical line from head to toe. The diameter is kept
                    // only as a property.
                    var geo = CreateLineGeometryWrapper(px, py, pileTop, px, py, pileBottom, path);
                    // Example: Instance_ID "P1" with arrangement 4P gives ids "P1#pile1" to
                    // "P1#pile4", while a single pile keeps "P1". Without an Instance_ID, each
                    // pile gets its own new GUID.
                    string appId = !string.IsNullOrEmpty(pile.Instance_ID)
                        ? (multiPile ? $"{pile.Instance_ID}#pile{pileIndex}" : pile.Instance_ID)
                        : Guid.NewGuid().ToString();

                    // Notes and custom properties go only on the first pile, so they are not
                    // repeated. The parent id is filled only when the record expands to several
                    // piles.
                    var dataObject = new DataObject
                    {
                        name = appId,
                        displayValue = new List<Base> { geo.Base },
                        properties = new Dictionary<string, object>
                        {
                            { "mbp_member_type", "Pile" },
                            { "mbp_floor", pile.Floor ?? "" },
                            { "mbp_grid_intersection", pile.Grid_Intersection ?? "" },
                            { "mbp_type_id", pile.Type_ID ?? "" },
                            { "mbp_arrangement", pile.Arrangement ?? "1P" },
                            { "mbp_pile_cap_width_x", pile.Pile_Cap_Width_X },
                            { "mbp_pile_cap_width_y", pile.Pile_Cap_Width_Y },
                            { "mbp_pile_cap_depth", pile.Pile_Cap_Depth },
                            { "mbp_offset_top", pile.Offset_Top },
                            { "mbp_catalog_diameter", diameter },
                            { "mbp_catalog_length", length },
                            { "mbp_parent_instance_id", multiPile ? (pile.Instance_ID ?? "") : "" },
                            { "mbp_pile_index", pileIndex },
                            { "mbp_notes", pileIndex == 1 ? (pile.Notes ?? "") : "" },
                            { "mbp_custom_properties_json", pileIndex == 1 ? SerializeCustomProperties(pile.CustomProperties) : "" }
                        },
                        applicationId = appId
                    };

                    wrappers.Add(new SpeckleDataObjectWrapper
                    {
                        Base = dataObject,
                        DataObject = dataObject,
                        Geometries = new List<SpeckleGeometryWrapper> { geo },
                        Path = path
                    });
                    // Success is counted per pile, not per pile record, so a 9P record adds nine.
                    _reporter.RecordSuccess("Piles");
                }
            }

            return wrappers;
        }

        // =========================================================
        // Pile 配置 1P/2P/.../9P
        // =========================================================
        private static List<(double, double)> ResolvePileArrangement(string arrangement, double capWidthX, double capWidthY)
        {
            var list = new List<(double, double)>();
            // A null arrangement becomes "1P", and trimming plus upper-casing make " 4p " match
            // "4P".
            string key = (arrangement ?? "1P").Trim().ToUpperInvariant();
            // The offsets are 35% of the cap widths. Example: a 2000×1500 cap gives dx=700 and
            // dy=525.
            double dx = capWidthX * 0.35;
            double dy = capWidthY * 0.35;

            switch (key)
            {
                case "1P": list.Add((0, 0)); break;
                // 2P places two piles along X only.
                case "2P": list.Add((-dx, 0)); list.Add((dx, 0)); break;
                // 3P places two piles on the lower row and one centred on the upper row.
                case "3P": list.Add((-dx, -dy)); list.Add((dx, -dy)); list.Add((0, dy)); break;
                // The corners run counterclockwise from the lower-left.
                case "4P": list.Add((-dx, -dy)); list.Add((dx, -dy)); list.Add((dx, dy)); list.Add((-dx, dy)); break;
                // 5P is the four 4P corners plus the centre.
                case "5P": list.Add((-dx, -dy)); list.Add((dx, -dy)); list.Add((dx, dy)); list.Add((-dx, dy)); list.Add((0, 0)); break;
                case "6P":
                    // 6P is two columns (x = -dx or +dx) by three rows (y = -dy, 0, +dy), filled
                    // row by row from the bottom.
                    for (int yIdx = -1; yIdx <= 1; yIdx++)
                        for (int xIdx = 0; xIdx < 2; xIdx++)
                            list.Add((-dx + xIdx * 2 * dx, yIdx * dy));
                    break;
                case "7P":
                    // 7P is the centre plus six points at 60° steps on an ellipse with semi-axes
                    // dx and dy. i=0 gives (dx,0) and i=1 gives (0.5dx, about 0.866dy).
                    list.Add((0, 0));
                    for (int i = 0; i < 6; i++)
                    {
                        double ang = i * Math.PI / 3.0;
                        list.Add((Math.Cos(ang) * dx, Math.Sin(ang) * dy));
                    }
                    break;
                case "8P":
                    // 8P is the four corners followed by the four edge midpoints, which leaves the
                    // centre empty.
                    list.Add((-dx, -dy)); list.Add((dx, -dy)); list.Add((dx, dy)); list.Add((-dx, dy));
                    list.Add((0, -dy)); list.Add((dx, 0)); list.Add((0, dy)); list.Add((-dx, 0));
                    break;
                case "9P":
                    // 9P is a full 3×3 grid at steps of dx and dy, including the centre.
                    for (int yIdx = -1; yIdx <= 1; yIdx++)
                        for (int xIdx = -1; xIdx <= 1; xIdx++)
                            list.Add((xIdx * dx, yIdx * dy));
                    break;
                default:
                    // An unrecognised key falls back to a single central pile, the same as 1P.
                    list.Add((0, 0));
                    break;
            }
            return list;
        }

        /// <summary>指定点列に、方向指示用の頂点カラー付き「下矢印」立体の Speckle.Mesh を作成する。</summary>
        private static SpeckleGeometryWrapper CreateDownwardArrowsMeshGeometryWrapper(
            List<(double x, double y, double z)> tips,
            int colorArgb,
            List<string> path)
        {
            // The helper returns null, not an empty mesh, when no tips are given.
            if (tips == null || tips.Count == 0) return null;

            // Each arrow has 13 vertices. Its faces take 61 ints: 4 triangles at 4 ints each plus
            // 9 quads at 5 ints each.
            var verticesFlat = new List<double>(tips.Count * 13 * 3);
            var faces = new List<int>(tips.Count * 61);
            var colors = new List<int>(tips.Count * 13);

            // Each vertex appends one colour, which keeps colors index-aligned with the vertices.
            void AddV(double x, double y, double z)
            {
                verticesFlat.Add(x);
                verticesFlat.Add(y);
                verticesFlat.Add(z);
                colors.Add(colorArgb);
            }

            int bv = 0;
            foreach (var t in tips)
            {
                // The tip is the lowest point, so the arrow points down. The head base is 300
                // square at tz+200, and the 200-square shaft rises to tz+800.
                double tx = t.x, ty = t.y, tz = t.z;
                // ピラミッドの先端を tz に置く
                AddV(tx, ty, tz);
                // ピラミッド底面 4 頂点
                AddV(tx - 150, ty - 150, tz + 200);
                AddV(tx + 150, ty - 150, tz + 200);
                AddV(tx + 150, ty + 150, tz + 200);
                AddV(tx - 150, ty + 150, tz + 200);
                // 軸の細いボックス 8 頂点
                AddV(tx - 100, ty - 100, tz + 200);
                AddV(tx + 100, ty - 100, tz + 200);
                AddV(tx + 100, ty + 100, tz + 200);
                AddV(tx - 100, ty + 100, tz + 200);
                AddV(tx - 100, ty - 100, tz + 200 + 600);
                AddV(tx + 100, ty - 100, tz + 200 + 600);
                AddV(tx + 100, ty + 100, tz + 200 + 600);
                AddV(tx - 100, ty + 100, tz + 200 + 600);

                // bv is the index of this arrow's first vertex. The face indices below are offsets
                // from it: 0 is the tip, 1 to 4 the pyramid base, 5 to 8 the shaft bottom, 9 to 12
                // the shaft top.
                // ピラミッド 4 三角
                faces.AddRange(new[] { 3, bv, bv + 1, bv + 2 });
                faces.AddRange(new[] { 3, bv, bv + 2, bv + 3 });
                faces.AddRange(new[] { 3, bv, bv + 3, bv + 4 });
                faces.AddRange(new[] { 3, bv, bv + 4, bv + 1 });
                // 軸ボックス
                faces.AddRange(new[] { 4, bv + 1, bv + 2, bv + 6, bv + 5 });
                faces.AddRange(new[] { 4, bv + 2, bv + 3, bv + 7, bv + 6 });
                faces.AddRange(new[] { 4, bv + 3, bv + 4, bv + 8, bv + 7 });
                faces.AddRange(new[] { 4, bv + 4, bv + 1, bv + 5, bv + 8 });
                // These four quads are the shaft sides, from the bottom ring (5–8) to the top ring
                // (9–12).
                faces.AddRange(new[] { 4, bv + 5, bv + 6, bv + 10, bv + 9 });
                faces.AddRange(new[] { 4, bv + 6, bv + 7, bv + 11, bv + 10 });
                faces.AddRange(new[] { 4, bv + 7, bv + 8, bv + 12, bv + 11 });
                faces.AddRange(new[] { 4, bv + 8, bv + 5, bv + 9, bv + 12 });
                // This quad caps the shaft top.
                faces.AddRange(new[] { 4, bv + 9, bv + 10, bv + 11, bv + 12 });

                // The next arrow's indices start 13 vertices further on.
                bv += 13;
            }

            // The Speckle face list prefixes each face with its vertex count. The coordinates are
            // in millimetres.
            var speckleMesh = new SpeckleMesh
            {
                vertices = verticesFlat,
                faces = faces,
                colors = colors,
                textureCoordinates = new List<double>(),
                units = "mm"
            };

            // A Rhino mesh is built from the same flat vertex and face data, so both geometries
            // match.
            var rhinoMesh = new Rhino.Geometry.Mesh();
            for (int i = 0; i < verticesFlat.Count; i += 3)
                rhinoMesh.Vertices.Add(verticesFlat[i], verticesFlat[i + 1], verticesFlat[i + 2]);
            int ix = 0;
            while (ix < faces.Count)
            {
                int k = faces[ix];
                // The bounds checks skip a face whose indices run past the end of the list. A
                // count other than 3 or 4 adds no face but is still stepped over by 1+k.
                if (k == 3 && ix + 3 < faces.Count)
                    rhinoMesh.Faces.AddFace(faces[ix + 1], faces[ix + 2], faces[ix + 3]);
                else if (k == 4 && ix + 4 < faces.Count)
                    rhinoMesh.Faces.AddFace(faces[ix + 1], faces[ix + 2], faces[ix + 3], faces[ix + 4]);
                ix += 1 + k;
            }
            // Normals are computed before Compact.
            rhinoMesh.Normals.ComputeNormals();
            rhinoMesh.Compact();

            // Unlike the builders' wrappers, this geometry gets its own copy of the path list.
            var wrapper = new SpeckleGeometryWrapper
            {
                Base = speckleMesh,
                GeometryBase = rhinoMesh,
                Path = new List<string>(path),
                Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>()),
                Color = null,
                Material = null
            };
            return wrapper;
        }

        /// <summary>始点・終点グリッドから梁両端の XY 座標を解決する。</summary>
        private (double X1, double Y1, double X2, double Y2)? ResolveLoadParentBeamXY(string startGrid, string endGrid)
        {
            // The method returns null if either grid name fails to resolve. Otherwise the tuple is
            // (start X, start Y, end X, end Y).
            var s = _grid.ResolveGridIntersection(startGrid);
            var e = _grid.ResolveGridIntersection(endGrid);
            if (s == null || e == null) return null;
            return (s.Value.x, s.Value.y, e.Value.x, e.Value.y);
        }
    }
}
