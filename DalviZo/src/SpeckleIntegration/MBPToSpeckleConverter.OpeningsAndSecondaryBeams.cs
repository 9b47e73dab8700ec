/*
 * Turns wall openings, slab openings and secondary beams from BuildingData into Speckle DataObject
 * wrappers, each carrying one display geometry and a flat set of "mbp_" properties. Every builder
 * resolves grid, area and level coordinates through _grid, skips void or unresolvable members, and
 * logs skips and successes per category through _reporter. _mode changes the output: analytical
 * export drops wall openings, puts slab openings at beam-top level and ignores secondary-beam Z
 * offsets, while physical export can give secondary beams box meshes from the catalog.
 * SubtractOpeningsFromSlab is a separate static helper that splits a slab rectangle around its
 * openings into rectangles that do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Sdk.Models;
using Speckle.Sdk;

using DalviZo.SpeckleIntegration;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// BuildingData の各部材を Speckle の DataObject Wrapper に変換する。
    /// </summary>
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// WallOpening 部材を DataObject Wrapper に変換する。
        /// 親 Wall の ResolveGridIntersection + オフセットで Offset_From_Start 起点に配置し、
        /// Sill_Height_From_FL + Height から垂直範囲を計算して矩形メッシュを生成する。
        /// 親 Wall が Parent_Instance_ID で見つからない場合は Floor + Grid 座標マッチにフォールバック。
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildWallOpeningWrappers(
            BuildingData data, List<string> rootPath)
        {
            // The list stays empty, not null, when there is no input or when the mode leaves wall
            // openings out, so callers can merge the results without null checks.
            var result = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_WallOpening == null) return result;

            // 解析モードでは開口を生成しない
            if (_mode == SpeckleExportMode.Analytical) return result;

            // A new list is made so that appending the category does not change the caller's
            // rootPath; every wrapper and geometry built in this call shares this one list
            // instance.
            var path = new List<string>(rootPath) { "WallOpenings" };

            // InstanceID → LayoutWall の逆引きマップ（親 Wall 検索）
            var wallById = (data.Layout_Wall ?? new List<LayoutWall>())
                .Where(w => w != null && !string.IsNullOrWhiteSpace(w.Instance_ID))
                .GroupBy(w => w.Instance_ID!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Each opening that survives the checks yields exactly one wrapper and one
            // RecordSuccess call; openings that fail a check are skipped and the loop goes on.
            foreach (var wo in data.Layout_WallOpening)
            {
                // Openings flagged Is_Void are dropped silently, without a skip record.
                if (wo == null || wo.Is_Void) continue;

                // The parent is found by Parent_Instance_ID first; the grid match below runs only
                // when that ID is blank or not in the map.
                LayoutWall? parentWall = null;
                if (!string.IsNullOrWhiteSpace(wo.Parent_Instance_ID) &&
                    wallById.TryGetValue(wo.Parent_Instance_ID!, out var byId))
                {
                    // Because the map groups IDs case-insensitively, walls whose IDs differ only
                    // by letter case share one key, and the first such wall in Layout_Wall is
                    // used.
                    parentWall = byId;
                }
                else
                {
                    // フォールバック: Floor + Start_Grid + End_Grid でマッチ
                    parentWall = (data.Layout_Wall ?? new List<LayoutWall>()).FirstOrDefault(w => w != null
                        && string.Equals(w.Floor, wo.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(w.Start_Grid, wo.Start_Grid, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(w.End_Grid, wo.End_Grid, StringComparison.OrdinalIgnoreCase));
                }

                // Without a parent wall the opening has no line to sit on, so it is logged as
                // skipped.
                if (parentWall == null)
                {
                    _reporter.RecordSkip("WallOpenings",
                        $"parent Wall not found: {wo.Floor} {wo.Start_Grid}→{wo.End_Grid}");
                    continue;
                }

                // 親 Wall の座標解決
                var startGrid = _grid.ResolveGridIntersection(parentWall.Start_Grid);
                // Only the parent wall's grids and floor are used for placement; the opening's own
                // Start_Grid and End_Grid serve only the fallback match and the exported
                // properties.
                var endGrid = _grid.ResolveGridIntersection(parentWall.End_Grid);
                // Only baseZ from the resolved wall Z is used here, as the floor level that the
                // sill height is measured from.
                var wallZ = _grid.ResolveWallZ(parentWall.Floor);
                // If any of the three values fails to resolve, the whole opening is skipped.
                if (startGrid == null || endGrid == null || wallZ == null)
                {
                    _reporter.RecordSkip("WallOpenings",
                        $"parent wall resolve failed: {wo.Floor}");
                    continue;
                }

                // The wall end points are the grid intersections shifted by the wall's per-end X/Y
                // offsets, in the same units as the grid coordinates.
                double x1 = startGrid.Value.x + parentWall.Offset_Start_X;
                double y1 = startGrid.Value.y + parentWall.Offset_Start_Y;
                double x2 = endGrid.Value.x + parentWall.Offset_End_X;
                double y2 = endGrid.Value.y + parentWall.Offset_End_Y;
                // The opening's vertical range starts from the wall's base level, not from its
                // top.
                double wallBottomZ = wallZ.Value.baseZ;

                // 水平方向単位ベクトル（Start→End）
                double dx = x2 - x1, dy = y2 - y1;
                // The wall length is used to normalise the direction vector, and the 1e-9 check
                // below keeps that division from blowing up on a wall whose two ends coincide.
                double wallLen = Math.Sqrt(dx * dx + dy * dy);
                if (wallLen < 1e-9)
                {
                    _reporter.RecordSkip("WallOpenings",
                        $"parent wall length=0: {wo.Floor}");
                    continue;
                }
                // Worked example: a wall from (0,0) to (6000,0) gives ux=1, uy=0; an opening with
                // Offset_From_Start 1000 and Width 900 then spans x 1000 to 1900 at y 0.
                double ux = dx / wallLen, uy = dy / wallLen;

                // 開口開始点・終了点（水平 + Z）
                double fromX = x1 + ux * wo.Offset_From_Start;
                // The offset is measured along the wall axis from the wall's start point; nothing
                // here limits the opening to the wall length, so larger offsets place it past the
                // end.
                double fromY = y1 + uy * wo.Offset_From_Start;
                double toX = x1 + ux * (wo.Offset_From_Start + wo.Width);
                double toY = y1 + uy * (wo.Offset_From_Start + wo.Width);
                // The first Z is the sill level (base + Sill_Height_From_FL) and the second adds
                // Height to it; for example base 3000, sill 800 and height 1200 give 3800 and
                // 5000.
                double zTop = wallBottomZ + wo.Sill_Height_From_FL;
                double zBottom = zTop + wo.Height;

                // 矩形メッシュ（壁面に沿った鉛直な開口面）
                var pts = new List<(double x, double y, double z)>
                {
                    (fromX, fromY, zTop),
                    (toX, toY, zTop),
                    (toX, toY, zBottom),
                    (fromX, fromY, zBottom),
                };
                // The four corners run start-low, end-low, end-high, start-high, so the mesh is
                // one vertical quad in the wall plane with no thickness.
                var geom = CreatePolygonMeshGeometryWrapper(pts, path);
                if (geom == null)
                {
                    // A null geometry is skipped without a _reporter record, so such openings show
                    // up in neither the success nor the skip counts.
                    continue;
                }

                // The display mesh is embedded in the DataObject, and the parent wall's identity
                // is exported next to the opening's own grids so a receiver can rebuild the link.
                var dataObj = new DataObject
                {
                    name = wo.Instance_ID ?? "WallOpening",
                    displayValue = new List<Base> { geom.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "WallOpening",
                        ["mbp_floor"] = wo.Floor ?? "",
                        ["mbp_parent_instance_id"] = parentWall.Instance_ID ?? "",
                        ["mbp_parent_start_grid"] = parentWall.Start_Grid ?? "",
                        ["mbp_parent_end_grid"] = parentWall.End_Grid ?? "",
                        ["mbp_start_grid"] = wo.Start_Grid ?? "",
                        ["mbp_end_grid"] = wo.End_Grid ?? "",
                        ["mbp_offset_from_start"] = wo.Offset_From_Start,
                        ["mbp_width"] = wo.Width,
                        ["mbp_height"] = wo.Height,
                        ["mbp_sill_height"] = wo.Sill_Height_From_FL,
                        ["mbp_opening_type"] = wo.Opening_Type ?? "",
                        ["mbp_notes"] = wo.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(wo.CustomProperties),
                    }
                };
                // With no Instance_ID a fresh GUID is generated, so such openings get a different
                // applicationId on each export.
                dataObj.applicationId = !string.IsNullOrEmpty(wo.Instance_ID) ? wo.Instance_ID : Guid.NewGuid().ToString();

                // Base and DataObject point to the same instance; the wrapper also keeps the
                // geometry wrapper and the shared category path.
                result.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObj,
                    DataObject = dataObj,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = path
                });
                _reporter.RecordSuccess("WallOpenings");
            }

            // Results keep the order of Layout_WallOpening, minus the skipped entries.
            return result;
        }


        /// <summary>
        /// スラブ矩形 (xMin,xMax,yMin,yMax) から開口矩形を差し引き、残りの矩形リストを返す。
        /// 開口の中心座標は TargetArea のローカル座標で、areaMin (worldX,worldY) を加えて実座標に変換する。
        /// 開口と交差する矩形は上・下・左・右の最大4矩形に分割される。
        /// </summary>
        private static List<(double xMin, double xMax, double yMin, double yMax)> SubtractOpeningsFromSlab(
            double xMin, double xMax, double yMin, double yMax,
            double areaMinX, double areaMinY,
            List<DalviZo.Data.LayoutSlabOpening>? openings)
        {
            // The working set starts as the whole slab rectangle; each opening replaces every
            // rectangle it touches with up to four pieces around it.
            var result = new List<(double xMin, double xMax, double yMin, double yMax)>
            {
                (xMin, xMax, yMin, yMax)
            };
            // A null list returns the untouched slab rectangle.
            if (openings == null) return result;

            foreach (var op in openings)
            {
                if (op == null || op.Is_Void) continue;
                // Openings with no positive width are ignored, and void openings are ignored as
                // well.
                if (op.Width <= 0) continue;

                // 開口の実座標（矩形）
                double w = op.Width;
                // Unlike BuildSlabOpeningWrappers, which skips a rectangle opening whose Depth is
                // not positive, this helper treats such an opening as a square of side Width.
                double d = op.Depth > 0 ? op.Depth : op.Width;  // 未指定時は Width を流用
                double worldCx = areaMinX + op.Center_X;
                // The opening center is given relative to the area's minimum corner, so areaMin is
                // added to get world coordinates, in the same way as in BuildSlabOpeningWrappers.
                double worldCy = areaMinY + op.Center_Y;
                double opXmin = worldCx - w / 2;
                double opXmax = worldCx + w / 2;
                double opYmin = worldCy - d / 2;
                double opYmax = worldCy + d / 2;

                // スラブ矩形と重なる範囲にクリップ
                opXmin = Math.Max(xMin, opXmin);
                opXmax = Math.Min(xMax, opXmax);
                opYmin = Math.Max(yMin, opYmin);
                opYmax = Math.Min(yMax, opYmax);
                // After clipping to the slab, an opening lying wholly outside it, or one thinner
                // than 1e-6 in either direction, removes nothing.
                if (opXmax <= opXmin + 1e-6 || opYmax <= opYmin + 1e-6) continue;

                // 現在の矩形リストから開口と重なる矩形を取り除き、開口周囲の部分に置き換える
                // 4辺分割：上辺・下辺・左辺・右辺（開口直外側）
                var newResult = new List<(double, double, double, double)>();
                // The intersection with the opening is computed for each current rectangle, so
                // openings that overlap earlier ones only split the pieces that remain.
                foreach (var rect in result)
                {
                    double rxMin = Math.Max(rect.xMin, opXmin);
                    double rxMax = Math.Min(rect.xMax, opXmax);
                    double ryMin = Math.Max(rect.yMin, opYmin);
                    double ryMax = Math.Min(rect.yMax, opYmax);

                    // 交差なし → そのまま保持
                    if (rxMax <= rxMin + 1e-6 || ryMax <= ryMin + 1e-6)
                    {
                        // Rectangles that only touch the opening edge, within 1e-6, are kept
                        // whole.
                        newResult.Add(rect);
                        continue;
                    }

                    // 交差あり → 上辺・下辺・左辺・右辺を生成
                    if (rect.yMax > ryMax + 1e-6)
                        newResult.Add((rect.xMin, rect.xMax, ryMax, rect.yMax));     // 上
                    // Example: slab 0–10 × 0–10 with an opening centred at (5,5), Width 2 and no
                    // Depth gives top (0,10,6,10), bottom (0,10,0,4), left (0,4,4,6) and right
                    // (6,10,4,6).
                    if (ryMin > rect.yMin + 1e-6)
                        newResult.Add((rect.xMin, rect.xMax, rect.yMin, ryMin));     // 下
                    if (rxMin > rect.xMin + 1e-6)
                        newResult.Add((rect.xMin, rxMin, ryMin, ryMax));             // 左
                    // A strip is emitted only if it is wider than 1e-6, so an opening flush with
                    // an edge makes fewer than four pieces and one covering the whole rectangle
                    // removes it.
                    if (rect.xMax > rxMax + 1e-6)
                        newResult.Add((rxMax, rect.xMax, ryMin, ryMax));             // 右
                }
                // The split list becomes the input for the next opening, so the pieces build up
                // across all openings in list order.
                result = newResult;
            }
            // The returned rectangles together cover the slab minus the clipped openings; their
            // count and order depend on the order of the openings.
            return result;
        }

        /// <summary>
        /// SlabOpening 部材を DataObject Wrapper に変換する。
        /// 開口領域を表す水平なポリゴンメッシュ（円形または矩形）を生成する。
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildSlabOpeningWrappers(
            BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // The empty list stands for having no slab openings at all; unlike wall openings, this
            // builder runs in both export modes.
            if (data.Layout_SlabOpening == null) return result;

            var path = new List<string>(rootPath) { "SlabOpenings" };

            foreach (var op in data.Layout_SlabOpening)
            {
                if (op == null || op.Is_Void) continue;
                // 座標解決: Area_Code + Floor から矩形 + 天端 Z
                var area = _grid.ParseAreaCode(op.Area_Code);
                var beamTopZ = _grid.ResolveBeamTopZ(op.Floor);
                // Both the area and the floor's beam-top level must resolve, or the opening is
                // skipped, since the analytical height falls back on beamTopZ.
                if (area == null || beamTopZ == null)
                {
                    _reporter.RecordSkip("SlabOpenings",
                        $"resolve failed: {op.Floor} {op.Area_Code}");
                    continue;
                }

                // 幅 0 以下はスキップ
                if (op.Width <= 0)
                {
                    _reporter.RecordSkip("SlabOpenings", $"invalid Width: {op.Width}");
                    continue;
                }

                // 親スラブから Instance_ID と Offset_Z とType_ID を取得（形状表示用）
                string parentSlabId = "";
                double parentSlabOffsetZ = 0;
                string parentSlabTypeId = "";
                if (data.Layout_Slab != null)
                {
                    // The parent slab is the first non-void slab on the same Floor and Area_Code,
                    // compared case-insensitively; without one, the ID and type stay empty and the
                    // Z offset stays 0.
                    var parentSlab = data.Layout_Slab.FirstOrDefault(s => s != null
                        && !s.Is_Void
                        && string.Equals(s.Floor, op.Floor, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Area_Code, op.Area_Code, StringComparison.OrdinalIgnoreCase));
                    if (parentSlab != null)
                    {
                        parentSlabId = parentSlab.Instance_ID ?? "";
                        parentSlabOffsetZ = parentSlab.Offset_Z;
                        parentSlabTypeId = parentSlab.Type_ID ?? "";
                    }
                }

                double worldCx = area.Value.xMin + op.Center_X;
                double worldCy = area.Value.yMin + op.Center_Y;
                // The thickness comes from the parent slab's Type_ID, which is an empty string
                // when no parent was found.
                double slabThickness = ResolveSlabCatalogThickness(data, parentSlabTypeId);
                double cz;
                // Analytical mode puts the opening quad at the floor's beam-top level with no slab
                // Z offset.
                if (_mode == SpeckleExportMode.Analytical)
                {
                    // 解析モードでは標準ZレベルにQuadを配置する（親スラブと同じ高さ、Offset_Zなし）
                    cz = beamTopZ.Value;
                }
                else
                {
                    // In physical mode the slab-top level from the thickness is preferred,
                    // beamTopZ is used when it cannot be resolved, and the parent slab's Offset_Z
                    // is then added.
                    double? slabTopZ = _grid.ResolveSlabTopZ(op.Floor, slabThickness);
                    cz = (slabTopZ ?? beamTopZ.Value) + parentSlabOffsetZ;
                }

                SpeckleGeometryWrapper? geom;
                // Only the Shape "Circle", in any letter case, makes a polygon; every other value,
                // null included, is drawn as a rectangle.
                if (string.Equals(op.Shape, "Circle", StringComparison.OrdinalIgnoreCase))
                {
                    // 円形：多角形（24分割、半径=Width/2）
                    double r = op.Width / 2;
                    var pts = new List<(double x, double y, double z)>();
                    for (int i = 0; i < 24; i++)
                    {
                        double theta = 2 * Math.PI * i / 24.0;
                        // Every vertex shares the height cz, so the mesh is a flat horizontal
                        // face.
                        pts.Add((worldCx + r * Math.Cos(theta), worldCy + r * Math.Sin(theta), cz));
                    }
                    geom = CreatePolygonMeshGeometryWrapper(pts, path);
                }
                else
                {
                    // 矩形（デフォルト）: W×D の矩形
                    if (op.Depth <= 0)
                    {
                        // A rectangle needs a positive Depth; the opening is skipped instead of
                        // falling back to Width.
                        _reporter.RecordSkip("SlabOpenings", $"invalid Depth: {op.Depth}");
                        continue;
                    }
                    // Half sizes: Width 1000 and Depth 600 around center (2000,3000) give corners
                    // x 1500–2500 and y 2700–3300.
                    double w = op.Width / 2, d = op.Depth / 2;
                    var pts = new List<(double x, double y, double z)>
                    {
                        (worldCx - w, worldCy - d, cz),
                        (worldCx + w, worldCy - d, cz),
                        (worldCx + w, worldCy + d, cz),
                        (worldCx - w, worldCy + d, cz),
                    };
                    // Corners go counter-clockwise when seen from +Z, starting at the minimum
                    // corner.
                    geom = CreatePolygonMeshGeometryWrapper(pts, path);
                }
                if (geom == null)
                {
                    // As with wall openings, a null geometry is dropped without a skip record.
                    continue;
                }

                // The raw local Center_X/Center_Y are exported, not the world coordinates,
                // together with the parent slab ID found above.
                var dataObj = new DataObject
                {
                    name = op.Instance_ID ?? "SlabOpening",
                    displayValue = new List<Base> { geom.Base },
                    properties = new Dictionary<string, object?>
                    {
                        ["mbp_member_type"] = "SlabOpening",
                        ["mbp_floor"] = op.Floor ?? "",
                        ["mbp_area_code"] = op.Area_Code ?? "",
                        ["mbp_parent_instance_id"] = parentSlabId,
                        ["mbp_center_x"] = op.Center_X,
                        ["mbp_center_y"] = op.Center_Y,
                        ["mbp_width"] = op.Width,
                        ["mbp_depth"] = op.Depth,
                        ["mbp_shape"] = op.Shape ?? "Rect",
                        ["mbp_notes"] = op.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(op.CustomProperties),
                    }
                };
                // The applicationId falls back to a new GUID for each export when Instance_ID is
                // empty.
                dataObj.applicationId = !string.IsNullOrEmpty(op.Instance_ID) ? op.Instance_ID : Guid.NewGuid().ToString();

                // Each valid opening produces exactly one wrapper with a single geometry.
                result.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObj,
                    DataObject = dataObj,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = path
                });
                _reporter.RecordSuccess("SlabOpenings");
            }

            return result;
        }


        /// <summary>
        /// SecondaryBeam 部材を DataObject Wrapper に変換する。
        /// MainBeam と同パターン（2D矩形線Line 始点終点 1組 per 分割点）。
        /// Spans 内の Offset_Start_Z は分割点単位で適用され、梁軸と垂直方向（Z）のみにオフセットを加算する。
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildSecondaryBeamWrappers(
            BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();
            // Each secondary-beam record can produce several wrappers, one for each division
            // point.
            if (data.Layout_SecondaryBeam == null) return result;

            var path = new List<string>(rootPath) { "SecondaryBeams" };

            foreach (var sb in data.Layout_SecondaryBeam)
            {
                // A null entry, a void entry or a Division of zero or less produces no beams and
                // no skip record.
                if (sb == null || sb.Is_Void || sb.Division <= 0) continue;

                // エリア上面の X/Y 範囲 + 梁天端の Z
                var area = _grid.ParseAreaCode(sb.Area_Code);
                var beamTopZ = _grid.ResolveBeamTopZ(sb.Floor);
                // Area bounds and beam-top Z are resolved once per record and shared by all its
                // division beams.
                if (area == null || beamTopZ == null)
                {
                    _reporter.RecordSkip("SecondaryBeams",
                        $"resolve failed: {sb.Floor} {sb.Area_Code}");
                    continue;
                }

                // Span関連付け: Spans を Span_Index 順に並べ、分割点ごとに対応する値を適用（該当なしはデフォルト値）
                var spanList = sb.Spans?.OrderBy(s => s.Span_Index).ToList() ?? new List<SpanEntry>();

                // 分割点配置
                bool isX = string.Equals(sb.Direction, "X", StringComparison.OrdinalIgnoreCase);
                // Beam i sits at fraction i/(Division+1) across the area, so the beams are spread
                // evenly and none lies on the area edges: Division 3 over 0–8 puts them at 2, 4
                // and 6.
                for (int i = 1; i <= sb.Division; i++)
                {
                    double x1, y1, x2, y2;
                    if (isX)
                    {
                        // X 方向に配置、Y は Division 等分
                        double yPos = area.Value.yMin + (area.Value.yMax - area.Value.yMin) * i / (sb.Division + 1);
                        x1 = area.Value.xMin; y1 = yPos;
                        x2 = area.Value.xMax; y2 = yPos;
                    }
                    else
                    {
                        // Y 方向に配置、X は Division 等分
                        double xPos = area.Value.xMin + (area.Value.xMax - area.Value.xMin) * i / (sb.Division + 1);
                        x1 = xPos; y1 = area.Value.yMin;
                        x2 = xPos; y2 = area.Value.yMax;
                    }

                    // Span該当データの検索: Span_Index == i、なければ i 番目の要素
                    var span = spanList.FirstOrDefault(s => s.Span_Index == i)
                        ?? (i - 1 < spanList.Count ? spanList[i - 1] : null);
                    double offsetStartZ = span?.Offset_Start_Z ?? 0;
                    double offsetEndZ = span?.Offset_End_Z ?? 0;
                    double rotation = span?.Rotation ?? 0;
                    string beamTypeId = span?.Type_ID ?? "";
                    string slabTypeId = span?.Slab_Type_ID ?? "";
                    // Slab type and slab Z offset do not change the geometry; they are only
                    // exported as properties of this beam.
                    double offsetSlabZ = span?.Offset_Slab_Z ?? 0;
                    
                    // Justification の取得（未指定時は Top）
                    string effectiveJustification = !string.IsNullOrWhiteSpace(span?.Justification)
                        ? span!.Justification!
                        : "Top";
                    string justification = effectiveJustification;

                    // 垂直方向オフセットを加算（解析モード時はオフセットなし）
                    double soz, eoz;
                    // Analytical mode zeroes the offsets for geometry only; the properties below
                    // still export the span's original offsets.
                    if (_mode == SpeckleExportMode.Analytical)
                    {
                        soz = 0;
                        eoz = 0;
                    }
                    else
                    {
                        soz = offsetStartZ;
                        eoz = offsetEndZ;
                    }

                    // Start and end can have different Z, so a beam can slope; for example
                    // beamTopZ 4000 with offsets 0 and -200 gives 4000 and 3800.
                    double zStart = beamTopZ.Value + soz;
                    double zEnd = beamTopZ.Value + eoz;

                    // 物理モードで Type_ID が指定されていれば BeamBox Mesh、それ以外は Line
                    SpeckleGeometryWrapper? geom = null;
                    // A box mesh is tried only in Physical mode, with a catalog present and a
                    // non-empty span Type_ID; every other case falls through to the line below.
                    if (_mode == SpeckleExportMode.Physical && data.Catalog_SecondaryBeam != null &&
                        !string.IsNullOrEmpty(beamTypeId))
                    {
                        var catalog = data.Catalog_SecondaryBeam.FirstOrDefault(c => c != null
                            && string.Equals(c.Type_ID, beamTypeId, StringComparison.OrdinalIgnoreCase));
                        if (catalog != null)
                        {
                            // Both section dimensions must be positive, or no mesh is built and
                            // the beam becomes a line.
                            var (w, h) = DalviZo.Core.JustificationHelper.GetSectionDims(catalog);
                            if (w > 0 && h > 0)
                            {
                                // 断面高さ適用（Justificationに基づいて位置計算）
                                double zOffsetForStartMesh = DalviZo.Core.JustificationHelper.GetFloorLevelOffset(
                                    effectiveJustification, h, 1.0) - (h / 2.0);
                                double zOffsetForStart = zStart + zOffsetForStartMesh;
                                
                                // テーパー対応（材端で断面異なる場合）
                                if (catalog.Number_Of_Sections == "2" || catalog.Number_Of_Sections == "3")
                                {
                                    // The end section needs its own positive dimensions, and its
                                    // own Z shift based on hEnd, for a tapered mesh to be built.
                                    var (wEnd, hEnd) = DalviZo.Core.JustificationHelper.GetSectionDimsEnd(catalog);
                                    if (wEnd > 0 && hEnd > 0)
                                    {
                                        double zOffsetForEndMesh = DalviZo.Core.JustificationHelper.GetFloorLevelOffset(
                                            effectiveJustification, hEnd, 1.0) - (hEnd / 2.0);
                                        double zOffsetForEnd = zEnd + zOffsetForEndMesh;
                                        
                                        geom = CreateTaperedBeamBoxMeshGeometryWrapper(
                                            x1, y1, zOffsetForStart, x2, y2, zOffsetForEnd, w, h, wEnd, hEnd, rotation, path);
                                    }
                                }
                                
                                // テーパー材型検出失敗時のフォールバック（等断面）
                                if (geom == null)
                                {
                                    // The single-section box uses the start section's Z shift at
                                    // both ends, since the section height does not change along
                                    // the beam.
                                    geom = CreateBeamBoxMeshGeometryWrapper(
                                        x1, y1, zOffsetForStart, x2, y2, zEnd + zOffsetForStartMesh, w, h, rotation, path);
                                }
                            }
                        }
                    }
                    // The line runs along the beam axis at beam-top Z plus the offsets, with no
                    // justification shift; it is used when there is no mesh.
                    if (geom == null) geom = CreateLineGeometryWrapper(x1, y1, zStart, x2, y2, zEnd, path);

                    // Instance_ID が空の場合は自動生成
                    string baseInstanceId;
                    // Without an Instance_ID each division beam gets its own GUID, so beams of the
                    // same record share no common ID prefix and change on every export.
                    if (string.IsNullOrEmpty(sb.Instance_ID))
                    {
                        baseInstanceId = Guid.NewGuid().ToString();
                    }
                    else
                    {
                        // With an Instance_ID, each beam gets a suffix with its 1-based division
                        // number, e.g. "SB1#span2", which is unique within the record.
                        baseInstanceId = $"{sb.Instance_ID}#span{i}";
                    }

                    // 分割点ごとに DataObject.properties に Span情報を分割付与
                    var dataObj = new DataObject
                    {
                        name = baseInstanceId,
                        displayValue = new List<Base> { geom.Base },
                        properties = new Dictionary<string, object?>
                        {
                            ["mbp_member_type"] = "SecondaryBeam",
                            ["mbp_floor"] = sb.Floor ?? "",
                            ["mbp_parent_instance_id"] = sb.Instance_ID ?? "",
                            ["mbp_parent_area_code"] = sb.Area_Code ?? "",
                            ["mbp_parent_direction"] = sb.Direction ?? "X",
                            ["mbp_parent_division"] = sb.Division,
                            ["mbp_span_index"] = i,
                            ["mbp_type_id"] = beamTypeId,
                            ["mbp_slab_type_id"] = slabTypeId,
                            ["mbp_offset_start_z"] = offsetStartZ,
                            ["mbp_offset_end_z"] = offsetEndZ,
                            ["mbp_offset_slab_z"] = offsetSlabZ,
                            ["mbp_rotation"] = rotation,
                            ["mbp_justification"] = justification,
                            ["mbp_joint_start"] = sb.Joint_Start ?? "Pin",
                            ["mbp_joint_end"] = sb.Joint_End ?? "Pin",
                            ["mbp_trailing_slab_type_id"] = i == sb.Division ? (sb.Trailing_Slab_Type_ID ?? "") : "",
                            ["mbp_trailing_offset_slab_z"] = i == sb.Division ? sb.Trailing_Offset_Slab_Z : 0,
                            ["mbp_notes"] = i == 1 ? (sb.Notes ?? "") : "",
                            ["mbp_custom_properties_json"] = i == 1 ? SerializeCustomProperties(sb.CustomProperties) : ""
                        }
                    };
                    // The applicationId reuses the name, so it is stable across exports only when
                    // Instance_ID is set.
                    dataObj.applicationId = baseInstanceId;

                    result.Add(new SpeckleDataObjectWrapper
                    {
                        Base = dataObj,
                        DataObject = dataObj,
                        Geometries = new List<SpeckleGeometryWrapper> { geom },
                        Path = path
                    });
                    // Success is counted once per division beam, so a record with Division 3 adds
                    // three successes.
                    _reporter.RecordSuccess("SecondaryBeams");
                }
            }

            // Wrappers are ordered by record and then by division index.
            return result;
        }
    }
}
