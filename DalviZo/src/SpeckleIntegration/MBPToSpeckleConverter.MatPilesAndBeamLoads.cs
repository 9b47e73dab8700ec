/*
 * Turns building layout records into Speckle data objects with display geometry: mat foundations
 * as box meshes, piles as vertical lines, and beam point and line loads as clusters of downward
 * arrow meshes. Each builder walks one layout list and drops records that are null or voided. It
 * resolves grid text to coordinates through _grid, looks up a case-insensitive catalog entry where
 * one is used, and builds a DataObject with flat mbp_* properties. Each record is wrapped with its
 * geometry under a path of rootPath plus a category name, and every outcome is reported to
 * _reporter. Foundations and piles are skipped in Analytical mode, and loads are skipped in both
 * Analytical and Physical modes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Connectors.GrasshopperShared.HostApps.Extras;
using Speckle.Sdk.Common;
using Speckle.Sdk.Models;
using Speckle.Objects.Data;
using Speckle.Sdk.Models.Proxies;
using DalviZo.Data;
using DalviZo.Services;
using SpeckleGeo = Speckle.Objects.Geometry;
using SpeckleStructural = Speckle.Objects.Structural.Geometry;
using RhinoGeom = Rhino.Geometry;

namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
        // ============================================================
        // Foundations（MatFoundation / Pile）, Beam Loads
        // 設計方針:
        //   - Foundations は物理のみで、解析用では skip
        //   - Beam Loads は両方 (物理 + 解析) モードのみ出力
        //   - Pile は Line ジオメトリ（杭頭 → 杭先端）
        // ============================================================

        private List<SpeckleDataObjectWrapper> BuildMatFoundationWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // A null layout list gives an empty result, not an error, so callers can always
            // concatenate the returned lists.
            if (data.Layout_MatFoundation == null) return result;
            // 物理のみ
            if (_mode == SpeckleExportMode.Analytical) return result;

            // Every wrapper built in this loop is given this same list instance as its Path, so
            // changing one wrapper's Path would change all of them.
            var matFdPath = new List<string>(rootPath) { "MatFoundations" };

            foreach (var mf in data.Layout_MatFoundation)
            {
                // Void entries are skipped silently, and nothing is recorded with the reporter for
                // them.
                if (mf == null || mf.Is_Void) continue;

                // Both the area box and the floor height must resolve. If either is null, the
                // record is reported as a skip and no geometry is made.
                var areaBbox = _grid.ParseAreaCode(mf.Area_Code);
                double? floorZ = _grid.ResolveFloorZ(mf.Floor);
                if (areaBbox == null || floorZ == null)
                {
                    _reporter.RecordSkip("MatFoundations", $"resolve failed: {mf.Floor} {mf.Area_Code}");
                    continue;
                }

                // Type_ID is matched case-insensitively and the first match wins, so duplicate
                // catalog IDs resolve to the earliest entry. Unlike piles, a mat foundation with
                // no catalog entry is skipped rather than given default sizes.
                var catMatFd = data.Catalog_MatFoundation?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, mf.Type_ID, StringComparison.OrdinalIgnoreCase));
                if (catMatFd == null)
                {
                    _reporter.RecordSkip("MatFoundations", $"catalog not found: {mf.Type_ID}");
                    continue;
                }

                // zBaseTop is the floor height shifted by the record's own Z offset, and it is
                // passed to the box builder together with the thickness.
                double zBaseTop = floorZ.Value + mf.Offset_Z;
                // A non-positive catalog thickness falls back to 200 mm, but the raw catalog value
                // is still written to mbp_catalog_slab_thickness below.
                double thickness = catMatFd.Slab_Thickness > 0 ? catMatFd.Slab_Thickness : 200.0;

                // Area_Code bbox から (width, depth, centerXY) を算出して Box Mesh を生成
                // 退化 Area_Code 検証（0 幅 box が silent 生成されるのを防ぐ）
                var hCx = (areaBbox.Value.MinX + areaBbox.Value.MaxX) / 2.0;
                var hCy = (areaBbox.Value.MinY + areaBbox.Value.MaxY) / 2.0;
                // Worked example: a box with MinX 0, MaxX 6000, MinY 0, MaxY 8000 gives centre
                // (3000, 4000), width 6000 and depth 8000.
                var hW = areaBbox.Value.MaxX - areaBbox.Value.MinX;
                var hD = areaBbox.Value.MaxY - areaBbox.Value.MinY;

                // Zero or negative extent happens when the area code names a single intersection
                // or a reversed pair. The record is skipped so that no flat box is emitted.
                if (hW <= 0 || hD <= 0)
                {
                    _reporter.RecordSkip("MatFoundations",
                        $"degenerate Area_Code: {mf.Area_Code} (w={hW}, d={hD}). " +
                        "Area_Code は対角の 2 グリッド交点 (例: X1Y1-X2Y2) を指定してください。");
                    continue;
                }

                // If the box builder returns null, the record is dropped without a skip record or
                // a success record.
                var matFdGeo = CreateBoxMeshGeometryWrapper(hCx, hCy, zBaseTop, hW, hD, thickness, matFdPath);
                if (matFdGeo == null) continue;

                // 汎用カスタムプロパティ (mbp_custom_properties_json)
                var matdo = new DataObject
                {
                    name = mf.Instance_ID ?? "MatFoundation",
                    displayValue = new List<Base> { matFdGeo.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "MatFoundation",
                        ["mbp_floor"] = mf.Floor ?? "",
                        ["mbp_area_code"] = mf.Area_Code ?? "",
                        ["mbp_type_id"] = mf.Type_ID ?? "",
                        ["mbp_offset_z"] = mf.Offset_Z,
                        ["mbp_catalog_slab_thickness"] = catMatFd.Slab_Thickness,
                        ["mbp_notes"] = mf.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(mf.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(mf.Instance_ID)
                        ? mf.Instance_ID
                        : Guid.NewGuid().ToString()
                };

                // Base and DataObject point to the same object. Geometries holds the one box mesh
                // that is also used as displayValue.
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = matdo,
                    DataObject = matdo,
                    Geometries = new List<SpeckleGeometryWrapper> { matFdGeo },
                    Path = matFdPath
                };

                // Success is counted once per mat foundation, after the wrapper has been added.
                result.Add(wrapper);
                _reporter.RecordSuccess("MatFoundations");
            }

            return result;
        }

        private List<SpeckleDataObjectWrapper> BuildPileWrappers(BuildingData data, List<string> rootPath)
        {
            // This follows the same guards as the mat foundation builder: a null list gives an
            // empty result, and Analytical mode emits nothing.
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Pile == null) return result;
            // 物理のみ
            if (_mode == SpeckleExportMode.Analytical) return result;

            var pilePath = new List<string>(rootPath) { "Piles" };

            foreach (var pile in data.Layout_Pile)
            {
                if (pile == null || pile.Is_Void) continue;

                // The pile head height comes from the beam-top height of the record's floor, not
                // the floor height used for mat foundations.
                var intxy = _grid.ResolveGridIntersection(pile.Grid_Intersection);
                double? beamTopZ = _grid.ResolveBeamTopZ(pile.Floor);
                if (intxy == null || beamTopZ == null)
                {
                    _reporter.RecordSkip("Piles", $"resolve failed: {pile.Floor} {pile.Grid_Intersection}");
                    continue;
                }

                // A missing catalog entry does not skip the pile. Length falls back to 15000 mm
                // and diameter to 600 mm, and these effective values are what get written into the
                // properties.
                var catPile = data.Catalog_Pile?.FirstOrDefault(c =>
                    string.Equals(c?.Type_ID, pile.Type_ID, StringComparison.OrdinalIgnoreCase));
                double pileLen = catPile?.Length ?? 15000;
                double pileDia = catPile?.Diameter ?? 600;

                // Example: a beam top of -1000 with Offset_Top -200 puts the pile head at -1200.
                // With the default 15000 length, the tip is at -16200. The line runs from head to
                // tip.
                double zPileTop = beamTopZ.Value + pile.Offset_Top;
                double zPileBottom = zPileTop - pileLen;

                // Arrangement（1P〜9P）に応じて
                // ピット中心からの配置オフセットを算出して、複数杭を出力する。
                var pilePositions = ResolvePileArrangement(
                    pile.Arrangement, pile.Pile_Cap_Width_X, pile.Pile_Cap_Width_Y);
                // isMulti controls both the "#pileN" ID suffix and whether mbp_parent_instance_id
                // is filled, so a single-pile arrangement keeps the plain Instance_ID.
                bool isMulti = pilePositions.Count > 1;
                int locIdx = 0;
                // Each offset becomes its own pile object. A 4P cap with widths 2000 by 2000 gives
                // offsets of ±700 in X and Y, so four wrappers and four success records come from
                // one layout record.
                foreach (var pos in pilePositions)
                {
                    locIdx++;
                    double cx = intxy.Value.X + pos.dx;
                    double cy = intxy.Value.Y + pos.dy;

                    var pileGeo = CreateLineGeometryWrapper(
                        cx, cy, zPileTop,
                        cx, cy, zPileBottom,
                        pilePath);

                    // For Instance_ID "P1" in a 4P group, the IDs are "P1#pile1" to "P1#pile4".
                    // Without an Instance_ID, each pile gets a fresh GUID, so its applicationId
                    // changes on every export.
                    string instId = !string.IsNullOrEmpty(pile.Instance_ID)
                        ? (isMulti ? $"{pile.Instance_ID}#pile{locIdx}" : pile.Instance_ID)
                        : Guid.NewGuid().ToString();

                    // 汎用カスタムプロパティ (mbp_custom_properties_json)
                    // Notes とカスタムプロパティは第 1 本のみに持たせ、
                    // 各杭インスタンスには Pile_Index (1-based) を入れて識別可能にする。
                    var pdo = new DataObject
                    {
                        name = instId,
                        displayValue = new List<Base> { pileGeo.Base },
                        properties = new Dictionary<string, object>
                        {
                            ["mbp_member_type"] = "Pile",
                            ["mbp_floor"] = pile.Floor ?? "",
                            ["mbp_grid_intersection"] = pile.Grid_Intersection ?? "",
                            ["mbp_type_id"] = pile.Type_ID ?? "",
                            ["mbp_arrangement"] = pile.Arrangement ?? "1P",
                            ["mbp_pile_cap_width_x"] = pile.Pile_Cap_Width_X,
                            ["mbp_pile_cap_width_y"] = pile.Pile_Cap_Width_Y,
                            ["mbp_pile_cap_depth"] = pile.Pile_Cap_Depth,
                            ["mbp_offset_top"] = pile.Offset_Top,
                            ["mbp_catalog_diameter"] = pileDia,
                            ["mbp_catalog_length"] = pileLen,
                            ["mbp_parent_instance_id"] = isMulti ? (pile.Instance_ID ?? "") : "",
                            ["mbp_pile_index"] = locIdx,
                            ["mbp_notes"] = locIdx == 1 ? (pile.Notes ?? "") : "",
                            ["mbp_custom_properties_json"] = locIdx == 1 ? SerializeCustomProperties(pile.CustomProperties) : "",
                        },
                        applicationId = instId
                    };

                    // Success is recorded once per emitted pile position, not once per layout
                    // record.
                    var wrapper = new SpeckleDataObjectWrapper
                    {
                        Base = pdo,
                        DataObject = pdo,
                        Geometries = new List<SpeckleGeometryWrapper> { pileGeo },
                        Path = pilePath
                    };

                    result.Add(wrapper);
                    _reporter.RecordSuccess("Piles");
                }
            }

            return result;
        }

        /// <summary>
        /// Arrangement 文字列から「ピット中心からの杭位置オフセット」(dx, dy) のリストを返す。
        ///   1P → 中央 1 本
        ///   2P → 直線 2 本
        ///   3P → 3 本（下側 2 本＋上側中央 1 本）
        ///   4P → 4 本（矩形四隅）
        ///   5P → 5 本（四隅＋中央）
        ///   6P → 2 列 × 3 行
        ///   7P → 中央 1 本 + 外周 6 本（六角形）
        ///   8P → 四隅 + 各辺中点
        ///   9P → 3×3 等間隔
        /// 不明な値は中央 1 本。
        /// </summary>
        private static List<(double dx, double dy)> ResolvePileArrangement(
            string arrangement, double capWidthX, double capWidthY)
        {
            // The offsets are relative to the grid intersection. The caller adds them to the
            // intersection XY, so (0, 0) places the pile on the grid point.
            var result = new List<(double, double)>();
            // Matching ignores surrounding spaces and letter case, so " 4p" selects the 4P layout.
            // A null arrangement is treated as 1P.
            string a = (arrangement ?? "1P").Trim().ToUpperInvariant();
            // Example: a cap width of 2000 gives a half-offset of 700, so the piles sit 1400 apart
            // across the cap. A zero cap width puts every pile at the centre.
            double halfX = capWidthX * 0.35;   // キャップ幅の 35% を杭配置半径に
            double halfY = capWidthY * 0.35;
            switch (a)
            {
                case "1P":
                    result.Add((0, 0));
                    break;
                case "2P":
                    result.Add((-halfX, 0));
                    result.Add((halfX, 0));
                    break;
                case "3P":
                    result.Add((-halfX, -halfY));
                    result.Add((halfX, -halfY));
                    result.Add((0, halfY));
                    break;
                case "4P":
                    result.Add((-halfX, -halfY));
                    result.Add((halfX, -halfY));
                    result.Add((halfX,  halfY));
                    result.Add((-halfX,  halfY));
                    break;
                case "5P":
                    result.Add((-halfX, -halfY));
                    result.Add((halfX, -halfY));
                    result.Add((halfX, halfY));
                    result.Add((-halfX, halfY));
                    result.Add((0, 0));
                    break;
                // The loops go row by row from bottom to top, with two piles per row. With a
                // half-offset of 700, the order is (-700,-700), (700,-700), (-700,0), (700,0),
                // (-700,700), (700,700).
                case "6P":
                    // 2 列 × 3 行（Y 方向に 3 段、各段 X 方向に 2 本）
                    for (int j = -1; j <= 1; j++)
                        for (int i = 0; i < 2; i++)
                            result.Add((-halfX + i * 2 * halfX, j * halfY));
                    break;
                // The centre pile is listed first, then the six ring piles.
                case "7P":
                    // 中央 1 + 外周 6 本（六角形 1 重）
                    result.Add((0, 0));
                    for (int i = 0; i < 6; i++)
                    {
                        // The angles step by 60 degrees from 0 to 300. Scaling cos by halfX and
                        // sin by halfY gives an ellipse when the cap is not square. With both at
                        // 700, the 60-degree pile sits at about (350, 606.2).
                        double ang = i * Math.PI / 3.0;
                        result.Add((Math.Cos(ang) * halfX, Math.Sin(ang) * halfY));
                    }
                    break;
                case "8P":
                    // 四隅 + 各辺中点
                    result.Add((-halfX, -halfY));
                    result.Add((halfX, -halfY));
                    result.Add((halfX, halfY));
                    result.Add((-halfX, halfY));
                    result.Add((0, -halfY));
                    result.Add((halfX, 0));
                    result.Add((0, halfY));
                    result.Add((-halfX, 0));
                    break;
                // The outer loop is the row (Y) and the inner loop is the column (X), so the piles
                // are listed bottom-left to top-right, with (0, 0) fifth.
                case "9P":
                    // 3×3 等間隔
                    for (int m = -1; m <= 1; m++)
                        for (int k = -1; k <= 1; k++)
                            result.Add((k * halfX, m * halfY));
                    break;
                // Any unrecognised text, such as "10P" or an empty string, falls back to a single
                // centred pile rather than failing.
                default:
                    result.Add((0, 0));
                    break;
            }
            return result;
        }

        /// <summary>
        /// 下向き矢印を Mesh で生成する（荷重用）。
        /// 各矢印は先端 (tip) を頂点とする四角錐の矢頭（底辺 300mm 角、高さ 200mm）と、
        /// その上に載る矢軸（200mm 角、高さ 600mm）で構成される。
        /// 全頂点に colorArgb の頂点色を付ける。
        /// </summary>
        private static SpeckleGeometryWrapper CreateDownwardArrowsMeshGeometryWrapper(
            List<(double x, double y, double z)> tips, int colorArgb, List<string> path)
        {
            // The caller checks for this null and drops the record, so an empty tip list produces
            // no object.
            if (tips == null || tips.Count == 0) return null;

            // Capacities are sized per arrow: 13 vertices of 3 doubles each, 61 face ints, and 13
            // colours.
            var verticesFlat = new List<double>(tips.Count * 13 * 3);
            // 61 is four triangles at 4 ints each (count plus 3 indices) plus nine quads at 5 ints
            // each (count plus 4 indices), which is 16 + 45.
            var faces = new List<int>(tips.Count * 61);
            var colors = new List<int>(tips.Count * 13);

            // Adding the colour inside the same helper keeps one colour per vertex, a one-to-one
            // match the mesh colour list relies on.
            void AddV(double x, double y, double z)
            {
                verticesFlat.Add(x); verticesFlat.Add(y); verticesFlat.Add(z); colors.Add(colorArgb);
            }

            // baseIdx is the index of the current arrow's tip vertex in the combined mesh. Face
            // indices are offset from it so that every arrow shares one vertex list.
            int baseIdx = 0;
            foreach (var t in tips)
            {
                double cx = t.x, cy = t.y, top = t.z;

                // === Vertex 配置（矢印 1 本あたり 13 頂点）===
                // 先端 1 + 矢頭底面 4（half 150）+ 矢軸下端 4（half 100）+ 矢軸上端 4（+600）
                AddV(cx, cy, top);
                // Local indices 1 to 4 are the arrowhead base corners, 300 mm square, 200 mm above
                // the tip. This makes the pyramid point down onto the tip.
                AddV(cx - 150, cy - 150, top + 200);
                AddV(cx + 150, cy - 150, top + 200);
                AddV(cx + 150, cy + 150, top + 200);
                AddV(cx - 150, cy + 150, top + 200);
                // Local indices 5 to 8 are the shaft's bottom corners. They sit at the same height
                // as the head base, inset to a 200 mm square.
                AddV(cx - 100, cy - 100, top + 200);
                AddV(cx + 100, cy - 100, top + 200);
                AddV(cx + 100, cy + 100, top + 200);
                AddV(cx - 100, cy + 100, top + 200);
                // Local indices 9 to 12 are the shaft's top corners, 600 mm above the head base,
                // so each arrow reaches 800 mm above its tip.
                AddV(cx - 100, cy - 100, top + 200 + 600);
                AddV(cx + 100, cy - 100, top + 200 + 600);
                AddV(cx + 100, cy + 100, top + 200 + 600);
                AddV(cx - 100, cy + 100, top + 200 + 600);

                // === Faces ===
                int b = baseIdx;
                // The four triangles fan from the tip to each pair of adjacent head-base corners
                // and form the pyramid's sides.
                faces.AddRange(new int[] { 3, b, b + 1, b + 2 });
                faces.AddRange(new int[] { 3, b, b + 2, b + 3 });
                faces.AddRange(new int[] { 3, b, b + 3, b + 4 });
                faces.AddRange(new int[] { 3, b, b + 4, b + 1 });
                // These four quads fill the flat ring between the 300 mm head square and the 200
                // mm shaft square, which closes the top of the arrowhead.
                faces.AddRange(new int[] { 4, b + 1, b + 2, b + 6, b + 5 });
                faces.AddRange(new int[] { 4, b + 2, b + 3, b + 7, b + 6 });
                faces.AddRange(new int[] { 4, b + 3, b + 4, b + 8, b + 7 });
                faces.AddRange(new int[] { 4, b + 4, b + 1, b + 5, b + 8 });
                // These four quads are the shaft's sides, each joining a bottom edge to the
                // matching top edge.
                faces.AddRange(new int[] { 4, b + 5, b + 6, b + 10, b + 9 });
                faces.AddRange(new int[] { 4, b + 6, b + 7, b + 11, b + 10 });
                faces.AddRange(new int[] { 4, b + 7, b + 8, b + 12, b + 11 });
                faces.AddRange(new int[] { 4, b + 8, b + 5, b + 9, b + 12 });
                // This final quad caps the top of the shaft. The arrow is closed on every side
                // except the head base inside the shaft, which no face covers.
                faces.AddRange(new int[] { 4, b + 9, b + 10, b + 11, b + 12 });

                // The step of 13 matches the vertex count above. For example, the second arrow's
                // faces start at index 13.
                baseIdx += 13;
            }

            // The vertex, face and colour lists built above are passed to the Speckle mesh in
            // millimetres. A parallel Rhino mesh is built from the same data below.
            var meshGeo = new SpeckleGeo.Mesh
            {
                vertices = verticesFlat,
                faces = faces,
                colors = colors,
                textureCoordinates = new List<double>(),
                units = "mm"
            };

            // The flat coordinate list is read three values at a time, so Rhino vertex i matches
            // Speckle vertex i and the face indices carry over unchanged.
            var rhinoMesh = new RhinoGeom.Mesh();
            for (int i = 0; i < verticesFlat.Count; i += 3)
                rhinoMesh.Vertices.Add(verticesFlat[i], verticesFlat[i + 1], verticesFlat[i + 2]);
            int p = 0;
            // Each face record is a count followed by that many indices. The guards stop a
            // truncated final record from indexing past the list.
            while (p < faces.Count)
            {
                int cnt = faces[p];
                if (cnt == 3 && p + 3 < faces.Count)
                    rhinoMesh.Faces.AddFace(faces[p + 1], faces[p + 2], faces[p + 3]);
                else if (cnt == 4 && p + 4 < faces.Count)
                    rhinoMesh.Faces.AddFace(faces[p + 1], faces[p + 2], faces[p + 3], faces[p + 4]);
                // The loop advances by count plus one, so it moves 4 ints past a triangle and 5
                // past a quad. The same formula also steps over any other count without adding a
                // face.
                p += cnt + 1;
            }
            // Normals are computed after all faces exist. Compact then removes unused or invalid
            // parts before the mesh is wrapped.
            rhinoMesh.Normals.ComputeNormals();
            rhinoMesh.Compact();

            // Colour and material are left null because colour is carried by the per-vertex
            // colours. Unlike the foundation and pile builders, this copies the path, so each
            // arrow mesh owns its Path list.
            return new SpeckleGeometryWrapper
            {
                Base = meshGeo,
                GeometryBase = rhinoMesh,
                Path = new List<string>(path),
                Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>()),
                Color = null,
                Material = null,
            };
        }

        /// <summary>
        /// 荷重配置の親部材（梁）の始点・終点 XY を (startGrid, endGrid) から解決する。
        /// どちらかのグリッド交点が解決できない場合は null。
        /// </summary>
        private (double x1, double y1, double x2, double y2)? ResolveLoadParentBeamXY(string startGrid, string endGrid)
        {
            // Only the two grid intersections are used. The beam is taken as the straight segment
            // between them, and its height is resolved separately by the caller.
            var s = _grid.ResolveGridIntersection(startGrid);
            var e = _grid.ResolveGridIntersection(endGrid);
            // The tuple's start and end follow the argument order, so swapping Start_Grid and
            // End_Grid reverses the direction that load positions are measured along.
            if (s == null || e == null) return null;
            return (s.Value.X, s.Value.Y, e.Value.X, e.Value.Y);
        }

        /// <summary>
        /// 「積載荷重集約（点荷重）」layout 由来の点荷重を下向き矢印 Mesh で生成する。
        /// 配置: 親梁軸（梁天端高さ）上、始点から Position（mm）の位置。
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildBeamPointLoadWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // The mode check that follows returns early for both Analytical and Physical, so point
            // loads appear only in the remaining export mode.
            if (data.Layout_BeamPointLoad == null) return result;
            // 荷重は物理のみ・解析のみのモードでは出さない（両方モードのみ）
            if (_mode == SpeckleExportMode.Analytical || _mode == SpeckleExportMode.Physical) return result;

            // Point-load arrows and their data objects both use this path. The arrow builder
            // copies it while the wrapper shares it.
            var loadPath = new List<string>(rootPath) { "BeamPointLoads" };

            foreach (var pl in data.Layout_BeamPointLoad)
            {
                if (pl == null) continue;

                // A load whose grids or floor cannot be resolved is reported as a skip and
                // produces no arrow.
                var beam = ResolveLoadParentBeamXY(pl.Start_Grid, pl.End_Grid);
                double? zTop = _grid.ResolveBeamTopZ(pl.Floor);
                if (beam == null || zTop == null)
                {
                    _reporter.RecordSkip("BeamPointLoads", $"resolve failed: {pl.Floor} {pl.Start_Grid}→{pl.End_Grid}");
                    continue;
                }

                // dx and dy give the beam direction in plan. Its length is used both to normalise
                // the direction and to reject zero-length beams.
                double dx = beam.Value.x2 - beam.Value.x1;
                double dy = beam.Value.y2 - beam.Value.y1;
                double beamLen = Math.Sqrt(dx * dx + dy * dy);
                // When both grids resolve to the same point, no direction exists and dividing by
                // the length would fail. Such loads are dropped without a skip record.
                if (beamLen < 1e-6) continue;

                double ux = dx / beamLen;
                double uy = dy / beamLen;
                // Position is measured in mm from the start grid along the beam axis. Example: a
                // beam from (0,0) to (6000,0) with Position 2000 puts the tip at (2000, 0) at
                // beam-top height.
                double tipX = beam.Value.x1 + ux * pl.Position;
                double tipY = beam.Value.y1 + uy * pl.Position;
                double tipZ = zTop.Value;

                // A single-tip list gives exactly one 13-vertex arrow, coloured with the
                // point-load colour constant.
                var loadMesh = CreateDownwardArrowsMeshGeometryWrapper(
                    new List<(double, double, double)> { (tipX, tipY, tipZ) },
                    LOAD_COLOR_POINT, loadPath);
                if (loadMesh == null) continue;

                var ldo = new DataObject
                {
                    name = pl.Instance_ID ?? "BeamPointLoad",
                    displayValue = new List<Base> { loadMesh.Base },
                    // 汎用カスタムプロパティ (mbp_custom_properties_json)
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "BeamPointLoad",
                        ["mbp_floor"] = pl.Floor ?? "",
                        ["mbp_parent_member_type"] = pl.Parent_Member_Type ?? "MainBeam",
                        ["mbp_start_grid"] = pl.Start_Grid ?? "",
                        ["mbp_end_grid"] = pl.End_Grid ?? "",
                        ["mbp_parent_span_index"] = pl.Parent_Span_Index ?? 0,
                        ["mbp_load_id"] = pl.Load_ID ?? "",
                        ["mbp_position"] = pl.Position,
                        ["mbp_notes"] = pl.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(pl.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(pl.Instance_ID)
                        ? pl.Instance_ID
                        : Guid.NewGuid().ToString()
                };

                // The wrapper shares the arrow mesh as both its displayValue entry and its only
                // geometry, as in the other builders.
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = ldo,
                    DataObject = ldo,
                    Geometries = new List<SpeckleGeometryWrapper> { loadMesh },
                    Path = loadPath
                };
                result.Add(wrapper);
                _reporter.RecordSuccess("BeamPointLoads");
            }

            return result;
        }

        /// <summary>
        /// 「積載荷重集約（線荷重）」layout 由来の線荷重を下向き矢印 Mesh 群として生成する。
        /// 配置: 親梁軸（梁天端高さ）上の Range_Start〜Range_End 区間に、間隔 1.5m 以下で両端を含めて均等配置。
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildBeamLineLoadWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // The mode handling matches the point-load builder: line loads are emitted only when
            // the mode is neither Analytical nor Physical.
            if (data.Layout_BeamLineLoad == null) return result;
            // 荷重は物理のみ・解析のみのモードでは出さない（両方モードのみ）
            if (_mode == SpeckleExportMode.Analytical || _mode == SpeckleExportMode.Physical) return result;

            var loadPath = new List<string>(rootPath) { "BeamLineLoads" };
            // 1500 mm is the largest allowed gap between neighbouring arrows. The actual gap is
            // usually smaller because the arrows are spread evenly across the range.
            const double arrowSpacingMax = 1500; // 矢印間隔の上限 (mm)

            foreach (var ll in data.Layout_BeamLineLoad)
            {
                if (ll == null) continue;

                // The beam is resolved the same way as for point loads, so range values are
                // measured from the Start_Grid end.
                var beam = ResolveLoadParentBeamXY(ll.Start_Grid, ll.End_Grid);
                double? zTop = _grid.ResolveBeamTopZ(ll.Floor);
                if (beam == null || zTop == null)
                {
                    _reporter.RecordSkip("BeamLineLoads", $"resolve failed: {ll.Floor} {ll.Start_Grid}→{ll.End_Grid}");
                    continue;
                }

                double dx = beam.Value.x2 - beam.Value.x1;
                double dy = beam.Value.y2 - beam.Value.y1;
                double beamLen = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length beam is dropped without a record, because the range and direction
                // below would be undefined.
                if (beamLen < 1e-6) continue;

                double ux = dx / beamLen;
                double uy = dy / beamLen;

                // 範囲: Range_Start（負値は 0）〜 Range_End
                //   Range_End が <=0 の場合は梁全長
                double rangeStart = Math.Max(0, ll.Range_Start);
                // Example: on a 6000 mm beam, Range_End 8000 is clamped to 6000, and Range_End 0
                // or below means the whole beam. A negative Range_Start becomes 0.
                double rangeEnd = (ll.Range_End > 0) ? Math.Min(beamLen, ll.Range_End) : beamLen;
                // An empty or reversed range, such as a start past the clamped end, is reported as
                // invalid and skipped. The 1e-6 margin also rejects ranges of near-zero length.
                if (rangeEnd <= rangeStart + 1e-6)
                {
                    _reporter.RecordSkip("BeamLineLoads", $"invalid range: {ll.Range_Start}..{ll.Range_End} (beam len={beamLen})");
                    continue;
                }
                double rangeLen = rangeEnd - rangeStart;
                // Example: a 6000 mm range gives ceil(4) + 1 = 5 arrows, 1500 apart. A 1000 mm
                // range gives ceil(0.67) + 1 = 2 arrows, one at each end. Every range yields at
                // least 2 arrows.
                int nArrows = Math.Max(2, (int)Math.Ceiling(rangeLen / arrowSpacingMax) + 1);

                var tips = new List<(double x, double y, double z)>(nArrows);
                for (int i = 0; i < nArrows; i++)
                {
                    double t = (nArrows == 1) ? 0 : (double)i / (nArrows - 1);
                    // t runs from 0 to 1 inclusive, so the first and last arrows land exactly on
                    // rangeStart and rangeEnd.
                    double pos = rangeStart + t * rangeLen;
                    double tipX = beam.Value.x1 + ux * pos;
                    double tipY = beam.Value.y1 + uy * pos;
                    double tipZ = zTop.Value;
                    tips.Add((tipX, tipY, tipZ));
                }

                // All arrows for one line load go into a single combined mesh, so one line load
                // produces one data object and one success record.
                var loadMesh = CreateDownwardArrowsMeshGeometryWrapper(tips, LOAD_COLOR_LINE, loadPath);
                if (loadMesh == null) continue;

                var ldo = new DataObject
                {
                    name = ll.Instance_ID ?? "BeamLineLoad",
                    displayValue = new List<Base> { loadMesh.Base },
                    // 汎用カスタムプロパティ (mbp_custom_properties_json)
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "BeamLineLoad",
                        ["mbp_floor"] = ll.Floor ?? "",
                        ["mbp_parent_member_type"] = ll.Parent_Member_Type ?? "MainBeam",
                        ["mbp_start_grid"] = ll.Start_Grid ?? "",
                        ["mbp_end_grid"] = ll.End_Grid ?? "",
                        ["mbp_parent_span_index"] = ll.Parent_Span_Index ?? 0,
                        ["mbp_load_id"] = ll.Load_ID ?? "",
                        ["mbp_range_start"] = ll.Range_Start,
                        ["mbp_range_end"] = ll.Range_End,
                        ["mbp_notes"] = ll.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(ll.CustomProperties),
                    },
                    applicationId = !string.IsNullOrEmpty(ll.Instance_ID)
                        ? ll.Instance_ID
                        : Guid.NewGuid().ToString()
                };

                // The properties written above keep the raw Range_Start and Range_End values, not
                // the clamped range actually drawn.
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = ldo,
                    DataObject = ldo,
                    Geometries = new List<SpeckleGeometryWrapper> { loadMesh },
                    Path = loadPath
                };
                result.Add(wrapper);
                _reporter.RecordSuccess("BeamLineLoads");
            }

            return result;
        }
    }
}
