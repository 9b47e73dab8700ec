/*
 * Converts post, isolated-foundation and strip-foundation records from BuildingData into Speckle
 * data objects, each holding one display geometry and a flat property dictionary. Each Build
 * method walks one layout list, silently skips null or void entries, resolves plan position and
 * level through _grid, looks up a catalog entry, computes world coordinates and then calls a mesh
 * or line builder. The three static mesh builders turn a shape into outward-facing quads and pass
 * them to CreateMultiPolygonMeshGeometryWrapper. Resolution failures go to _reporter.RecordSkip
 * and each added object to RecordSuccess, keyed by the same name as the path segment. In
 * Analytical mode no foundations are produced at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Speckle.Objects.Data;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Sdk.Models;
using DalviZo.Data;
using DalviZo.Core;

namespace DalviZo.SpeckleIntegration;

/// <summary>
/// MBP 建築データを Speckle 型に変換する中核クラス。
/// 座標系は Z-up。
/// </summary>
public partial class MBPToSpeckleConverter
{
    /// <summary>
    /// 付け柱（上段）とフーチング（下段）の 2 段からなる独立基礎を
    /// 四角形面のメッシュで表現して SpeckleGeometryWrapper に詰める。
    /// </summary>
    private static SpeckleGeometryWrapper? CreateSteppedFoundationMeshGeometryWrapper(
        double centerX, double centerY,
        double pedW, double pedD, double pedTop, double pedBot,
        double footW, double footD, double footTop, double footBot,
        List<string> path)
    {
        // Only the plan sizes are checked; the four elevations are used as given.
        if (pedW <= 0 || pedD <= 0 || footW <= 0 || footD <= 0)
            return null;

        // Half extents let every vertex be placed symmetrically about (centerX, centerY), so both
        // blocks share one plan centre.
        double pHalfW = pedW / 2, pHalfD = pedD / 2;
        double fHalfW = footW / 2, fHalfD = footD / 2;

        // 付け柱 8 頂点 (下面 0a-3a, 上面 0b-3b)
        var p0a = (centerX - pHalfW, centerY - pHalfD, pedBot);
        var p1a = (centerX + pHalfW, centerY - pHalfD, pedBot);
        var p2a = (centerX + pHalfW, centerY + pHalfD, pedBot);
        var p3a = (centerX - pHalfW, centerY + pHalfD, pedBot);

        var p0b = (centerX - pHalfW, centerY - pHalfD, pedTop);
        var p1b = (centerX + pHalfW, centerY - pHalfD, pedTop);
        var p2b = (centerX + pHalfW, centerY + pHalfD, pedTop);
        var p3b = (centerX - pHalfW, centerY + pHalfD, pedTop);

        // フーチング 8 頂点 (下面 0a-3a, 上面 0b-3b)
        var f0a = ((centerX - fHalfW), centerY - fHalfD, footBot);
        var f1a = (centerX + fHalfW, centerY - fHalfD, footBot);
        var f2a = (centerX + fHalfW, centerY + fHalfD, footBot);
        var f3a = (centerX - fHalfW, centerY + fHalfD, footBot);

        var f0b = ((centerX - fHalfW), centerY - fHalfD, footTop);
        var f1b = (centerX + fHalfW, centerY - fHalfD, footTop);
        var f2b = (centerX + fHalfW, centerY + fHalfD, footTop);
        var f3b = (centerX - fHalfW, centerY + fHalfD, footTop);

        // Fourteen quads make the closed stepped solid. The pedestal has no bottom face because it
        // sits on the footing, and the footing top is drawn only where it shows, as four strips
        // around the pedestal. The left and right strips span the full footing depth in Y, and the
        // front and back strips fill the gap between them. For footW 1200 and pedW 400, the left
        // strip runs from centerX-600 to centerX-200. Corners are ordered counter-clockwise seen
        // from outside, so the top lists 0→3 and the bottom lists 0,3,2,1.
        var rings = new List<List<(double x, double y, double z)>>
        {
            // 付け柱の上面と側面 4 枚
            new List<(double, double, double)> { p0b, p1b, p2b, p3b },  // Top
            new List<(double, double, double)> { p0a, p1a, p1b, p0b },  // Front (-Y)
            new List<(double, double, double)> { p1a, p2a, p2b, p1b },  // Right (+X)
            new List<(double, double, double)> { p2a, p3a, p3b, p2b },  // Back (+Y)
            new List<(double, double, double)> { p3a, p0a, p0b, p3b },  // Left (-X)

            // フーチング上面のうち付け柱の外側にあたる 4 枚
            new List<(double, double, double)> { new(centerX - fHalfW, centerY - fHalfD, footTop), new(centerX - pHalfW, centerY - fHalfD, footTop), new(centerX - pHalfW, centerY + fHalfD, footTop), new(centerX - fHalfW, centerY + fHalfD, footTop) },
            new List<(double, double, double)> { new(centerX + pHalfW, centerY - fHalfD, footTop), new(centerX + fHalfW, centerY - fHalfD, footTop), new(centerX + fHalfW, centerY + fHalfD, footTop), new(centerX + pHalfW, centerY + fHalfD, footTop) },
            new List<(double, double, double)> { new(centerX - pHalfW, centerY - fHalfD, footTop), new(centerX + pHalfW, centerY - fHalfD, footTop), new(centerX + pHalfW, centerY - pHalfD, footTop), new(centerX - pHalfW, centerY - pHalfD, footTop) },
            new List<(double, double, double)> { new(centerX - pHalfW, centerY + pHalfD, footTop), new(centerX + pHalfW, centerY + pHalfD, footTop), new(centerX + pHalfW, centerY + fHalfD, footTop), new(centerX - pHalfW, centerY + fHalfD, footTop) },

            // フーチングの底面と側面 4 枚
            new List<(double, double, double)> { f0a, f3a, f2a, f1a }, // Bottom
            new List<(double, double, double)> { f0a, f1a, f1b, f0b }, // Front
            new List<(double, double, double)> { f1a, f2a, f2b, f1b }, // Right
            new List<(double, double, double)> { f2a, f3a, f3b, f2b }, // Back
            new List<(double, double, double)> { f3a, f0a, f0b, f3b }  // Left
        };
        // Null input checks have already returned, so a null result here can only come from the
        // polygon mesh helper.
        return CreateMultiPolygonMeshGeometryWrapper(rings, path);
    }

    /// <summary>
    /// 始点→終点の線分を、幅 crossSectionWidth・高さ height の直方体メッシュで表現して SpeckleGeometryWrapper に詰める。
    /// 上面は topZ、線に垂直な水平方向へ幅を振り分ける。
    /// </summary>
    private static SpeckleGeometryWrapper? CreateExtrudedLineBoxMeshGeometryWrapper(double sx, double sy, double ex, double ey, double topZ, double crossSectionWidth, double height, List<string> path)
    {
        // A zero or negative section would give a flat or inverted box, so the caller receives
        // null instead.
        if (crossSectionWidth <= 0 || height <= 0) return null;
        double dx = ex - sx, dy = ey - sy;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // A line shorter than 1e-6 has no usable direction, and dividing by its length below would
        // blow up.
        if (length < 1e-6) return null;

        // The line direction is rotated 90° counter-clockwise in plan. For a line along +X,
        // dx=1000 and dy=0 give n=(0,1), so the width spreads ±half in Y.
        double nx = -dy / length, ny = dx / length;   // 水平面内で線に垂直な単位法線
        double half = crossSectionWidth / 2.0;
        // The box hangs down from topZ. For topZ 0 and height 300, the faces lie at 0 and -300.
        double topZCalc = topZ, botZ = topZ - height;
        var s0 = (sx + nx*half, sy + ny*half, topZCalc);
        var s1 = (sx + nx*half, sy + ny*half, botZ);
        var s2 = (sx - nx*half, sy - ny*half, topZCalc);
        var s3 = (sx - nx*half, sy - ny*half, botZ);
        var e4 = (ex + nx*half, ey + ny*half, topZCalc);
        var e5 = (ex + nx*half, ey + ny*half, botZ);
        var e6 = (ex - nx*half, ey - ny*half, topZCalc);
        var e7 = (ex - nx*half, ey - ny*half, botZ);
        var rings = new List<List<(double x, double y, double z)>>
        {
            // The six faces are top, bottom, the +normal side, the -normal side, the start end and
            // the end end. The end faces sit exactly at the given endpoints, with no extension
            // past them.
            new() { s0, e4, e6, s2 }, new() { s1, s3, e7, e5 },
            new() { s1, e5, e4, s0 }, new() { s3, s2, e6, e7 },
            new() { s1, s0, s2, s3 }, new() { e5, e7, e6, e4 }
        };
        return CreateMultiPolygonMeshGeometryWrapper(rings, path);
    }

    /// <summary>
    /// 始点→終点の線に沿って、立上り（幅 stemW・高さ stemH）とその下のフーチング（幅 footingW・厚さ footingD）からなる
    /// 逆 T 字断面をメッシュで表現して SpeckleGeometryWrapper に詰める。
    /// </summary>
    private static SpeckleGeometryWrapper? CreateExtrudedTShapeMeshGeometryWrapper(double sx, double sy, double ex, double ey, double topZ, double stemW, double stemH, double footingW, double footingD, List<string> path)
    {
        // Any non-positive dimension returns null, so callers must handle a missing geometry.
        if (stemW <= 0 || stemH <= 0 || footingW <= 0 || footingD <= 0) return null;
        double dx = ex - sx, dy = ey - sy;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Coincident endpoints give no direction vector, so no mesh is produced.
        if (length < 1e-6) return null;

        double ux = dx / length, uy = dy / length;    // 線方向の単位ベクトル
        double nx = -uy, ny = ux;                    // 水平面内で線に垂直な単位法線
        double halfStemW = stemW / 2.0;
        double halfFootW = footingW / 2.0;
        double f_topZ = topZ;
        // The stem spans topZ down by stemH, and the footing sits directly under it. For topZ 0,
        // stemH 500 and footingD 250, the stem runs 0 to -500 and the footing -500 to -750.
        double f_botZ = f_topZ - stemH;            // 立上り下面は上端から stemH 下がる
        double footTopZ = f_botZ;                  // フーチング上面は立上り下面と一致
        double footBotZ = footTopZ - footingD;

        // 基点 (px, py) から法線方向に offset だけずらし、高さ z に置いた点
        (double x, double y, double z) Local(double px, double py, double offset, double z) => (
            px + nx * offset,
            py + ny * offset,
            z
        );

        // 立上りの頂点（P = +法線側, N = -法線側）
        var sTopP = Local(sx, sy, +halfStemW, f_topZ); var sTopN = Local(sx, sy, -halfStemW, f_topZ);
        // Each stem corner comes from the start or end point shifted ±halfStemW along the normal.
        // "Stem" vertices are at the stem bottom, which is also the footing top.
        var sStemP = Local(sx, sy, +halfStemW, f_botZ); var sStemN = Local(sx, sy, -halfStemW, f_botZ);
        var eTopP = Local(ex, ey, +halfStemW, f_topZ); var eTopN = Local(ex, ey, -halfStemW, f_topZ);
        var eStemP = Local(ex, ey, +halfStemW, f_botZ); var eStemN = Local(ex, ey, -halfStemW, f_botZ);

        // フーチングの頂点
        var sFootTopP = Local(sx, sy, +halfFootW, footTopZ); var sFootTopN = Local(sx, sy, -halfFootW, footTopZ);
        // Footing corners use the wider half width, so the footing projects (halfFootW -
        // halfStemW) beyond each stem face.
        var sFootBotP = Local(sx, sy, +halfFootW, footBotZ); var sFootBotN = Local(sx, sy, -halfFootW, footBotZ);
        var eFootTopP = Local(ex, ey, +halfFootW, footTopZ); var eFootTopN = Local(ex, ey, -halfFootW, footTopZ);
        var eFootBotP = Local(ex, ey, +halfFootW, footBotZ); var eFootBotN = Local(ex, ey, -halfFootW, footBotZ);

        // Twelve quads close the inverted T. The stem has no bottom face because it rests on the
        // footing, and the footing top is drawn only as the two strips outside the stem, between
        // ±halfStemW and ±halfFootW. The strips assume stemW is smaller than footingW, which the
        // strip-foundation caller checks before choosing this shape.
        var rings = new List<List<(double x, double y, double z)>>
        {
            // 立上りの上面と両側面
            new() { sTopP, eTopP, eTopN, sTopN },
            new() { sTopP, sStemP, eStemP, eTopP },
            new() { sTopN, eTopN, eStemN, sStemN },

            // フーチングの底面と両側面
            new() { sFootBotP, sFootBotN, eFootBotN, eFootBotP },
            new() { sFootTopP, sFootBotP, eFootBotP, eFootTopP },
            new() { sFootTopN, eFootTopN, eFootBotN, sFootBotN },

            // フーチング上面のうち立上りの外側にあたる帯
            new() { sFootTopP, eFootTopP, Local(ex, ey, +halfStemW, footTopZ), Local(sx, sy, +halfStemW, footTopZ) },
            new() { Local(sx, sy, -halfStemW, footTopZ), Local(ex, ey, -halfStemW, footTopZ), eFootTopN, sFootTopN },

            // 始点側の端面（立上り・フーチング）
            new() { sTopP, sTopN, sStemN, sStemP },
            new() { sFootTopP, sFootTopN, sFootBotN, sFootBotP },

            // 終点側の端面（立上り・フーチング）
            new() { eTopP, eStemP, eStemN, eTopN },
            new() { eFootTopP, eFootBotP, eFootBotN, eFootTopN }
        };
        // The ring list goes unchanged to the shared polygon-to-mesh helper together with the
        // layer path.
        return CreateMultiPolygonMeshGeometryWrapper(rings, path);
    }

    /// <summary>
    /// Builds one DataObject per post, spanning vertically between two elevations from
    /// _grid.ResolveColumnZ. In Physical mode the post is a rotated catalog section box; otherwise
    /// it is a centre line.
    /// </summary>
    private System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper> BuildPostWrappers(BuildingData data, List<string> rootPath)
    {
        var wrappers = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper>();
        // A missing layout list yields an empty result with nothing reported.
        if (data.Layout_Post == null) return wrappers;
        // A copy is made so rootPath is not mutated. The same path instance is then shared by
        // every post wrapper built in this call.
        var path = new List<string>(rootPath) { "Posts" };

        foreach (var post in data.Layout_Post)
        {
            // Null and void entries are skipped without a skip record, so they appear in neither
            // the success nor the skip counts.
            if (post == null || post.Is_Void) continue;

            var resolved = _grid.ResolveGridIntersection(post.Grid_Intersection);
            var colZ = _grid.ResolveColumnZ(post.Floor);
            // Both the grid intersection and the floor's column elevations must resolve; if either
            // fails the post is reported and left out.
            if (resolved == null || colZ == null)
            {
                _reporter.RecordSkip("Posts", $"resolve failed: {post.Floor} {post.Grid_Intersection}");
                continue;
            }
            var (xBase, yBase) = resolved.Value;
            // The plan position is the grid intersection plus the post's own X/Y offsets.
            double cx = xBase + post.Position_X, cy = yBase + post.Position_Y;
            var (topBase, topTop) = colZ.Value;
            // Analytical mode ignores both offsets, so the member runs exactly between the
            // resolved levels. In Physical mode, with base 0, top 3000, Offset_Base 100 and
            // Offset_Top -200, it spans 100 to 2800.
            double topCap = (_mode == SpeckleExportMode.Analytical ? 0.0 : post.Offset_Base) + topBase;
            double topHead = (_mode == SpeckleExportMode.Analytical ? 0.0 : post.Offset_Top) + topTop;

            SpeckleGeometryWrapper? geom = null;
            // The catalog match is ordinal and case-sensitive, unlike the case-insensitive match
            // used for foundations, and the first match wins.
            if (_mode == SpeckleExportMode.Physical && data.Catalog_Post != null)
            {
                var cp = data.Catalog_Post.FirstOrDefault(c => string.Equals(c?.Type_ID, post.Type_ID, StringComparison.Ordinal));
                // A missing catalog entry yields (0, 0), which fails the size test below and leads
                // to the line fallback.
                var section = cp != null ? JustificationHelper.GetSectionDims(cp) : (0.0, 0.0);
                double catH = section.Item1, catW = section.Item2;
                // Item1 is passed as the section height and Item2 as the width. The box runs
                // vertically from topCap to topHead and is turned by post.Rotation.
                if (catH > 0 && catW > 0)
                    geom = CreateBeamBoxMeshGeometryWrapper(cx, cy, topCap, cx, cy, topHead, catH, catW, post.Rotation, path);
            }
            // This covers non-Physical modes, a missing catalog, a catalog entry with a zero
            // section, and a null box result.
            if (geom == null)
            {
                // A line is drawn even in Physical mode when no section is available, so every
                // resolved post gets some geometry.
                geom = CreateLineGeometryWrapper(cx, cy, topCap, cx, cy, topHead, path)!;
            }

            // The properties record the raw input values (offsets, position, rotation), not the
            // computed world coordinates. Posts without an Instance_ID get a fresh GUID on every
            // export, so their applicationId is not stable between runs.
            var d = new Speckle.Objects.Data.DataObject
            {
                name = post.Instance_ID ?? "Post",
                displayValue = new System.Collections.Generic.List<Speckle.Sdk.Models.Base> { geom.Base },
                properties = new Dictionary<string, object?>
                {
                    ["mbp_member_type"] = "Post",
                    ["mbp_floor"] = post.Floor ?? "",
                    ["mbp_grid_intersection"] = post.Grid_Intersection ?? "",
                    ["mbp_type_id"] = post.Type_ID ?? "",
                    ["mbp_position_x"] = post.Position_X,
                    ["mbp_position_y"] = post.Position_Y,
                    ["mbp_rotation"] = post.Rotation,
                    ["mbp_offset_base"] = post.Offset_Base,
                    ["mbp_offset_top"] = post.Offset_Top,
                    ["mbp_notes"] = post.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(post.CustomProperties)
                },
                applicationId = !string.IsNullOrEmpty(post.Instance_ID) ? post.Instance_ID : Guid.NewGuid().ToString()
            };
            // The same DataObject serves as both Base and DataObject, and the geometry list holds
            // exactly the one wrapper shown in displayValue.
            wrappers.Add(new Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper { Base = d, DataObject = d, Geometries = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleGeometryWrapper> { geom }, Path = path });
            _reporter.RecordSuccess("Posts");
        }
        return wrappers;
    }

    /// <summary>
    /// 独立基礎（解析モデルへは出さない）で、基礎 1 個ずつに
    /// 「付け柱」と「フーチング」の二段構成メッシュを生成する。
    /// 付け柱の寸法がない場合はフーチングのみの直方体とする。
    /// </summary>
    private System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper> BuildIsolatedFoundationWrappers(BuildingData data, List<string> rootPath)
    {
        // Builds one DataObject per isolated foundation: a stepped pedestal-plus-footing mesh when
        // the catalog gives pedestal dimensions, otherwise a single box.
        var wrappers = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper>();
        if (data.Layout_IsolatedFoundation == null) return wrappers;
        // 解析モデル側では独立基礎を出力しない
        if (_mode == SpeckleExportMode.Analytical) return wrappers;
        // The path is copied once and shared by all foundation wrappers from this call.
        var path = new List<string>(rootPath) { "IsolatedFoundations" };

        foreach (var ifn in data.Layout_IsolatedFoundation)
        {
            if (ifn == null || ifn.Is_Void) continue;

            var intersection = _grid.ResolveGridIntersection(ifn.Grid_Intersection);
            // The foundation level comes from ResolveBeamTopZ for the floor, not from the column
            // elevations used by posts.
            var fz = _grid.ResolveBeamTopZ(ifn.Floor);
            if (intersection == null || fz == null)
            {
                _reporter.RecordSkip("IsolatedFoundations", $"resolve failed: {ifn.Floor} {ifn.Grid_Intersection}");
                continue;
            }

            // Type IDs match case-insensitively; if the catalog holds duplicates, the first entry
            // wins.
            var catEntry = data.Catalog_IsolatedFoundation?.FirstOrDefault(c => string.Equals(c?.Type_ID, ifn.Type_ID, StringComparison.OrdinalIgnoreCase));
            if (catEntry == null)
            {
                // An unknown type is reported and skipped, because the footing size comes only
                // from the catalog.
                _reporter.RecordSkip("IsolatedFoundations", $"catalog not found: {ifn.Type_ID}");
                continue;
            }

            // Offset_X and Offset_Y shift the centre away from the grid intersection in plan.
            double cx = intersection.Value.Item1 + ifn.Offset_X;
            double cy = intersection.Value.Item2 + ifn.Offset_Y;

            // 配置 = base + offsets。
            double flangeTopZ = fz.Value + ifn.Offset_Top;

            SpeckleGeometryWrapper geom;
            // The pedestal fields are nullable; a null value fails its comparison, so any missing
            // pedestal dimension falls through to the plain box.
            if (catEntry.Pedestal_Width_X > 0 && catEntry.Pedestal_Width_Y > 0 && catEntry.Pedestal_Height > 0)
            {
                // 付け柱＋フーチングの段付きメッシュを生成する
                double pedTop = flangeTopZ;
                // Everything hangs below the placement elevation. For flangeTopZ 0, pedestal
                // height 300 and depth 500, the pedestal spans 0 to -300 and the footing -300 to
                // -800.
                double pedBot = flangeTopZ - catEntry.Pedestal_Height.Value;
                double footTop = pedBot;
                double footBot = footTop - catEntry.Depth;
                geom = CreateSteppedFoundationMeshGeometryWrapper(cx, cy, catEntry.Pedestal_Width_X.Value, catEntry.Pedestal_Width_Y.Value, pedTop, pedBot, catEntry.Width_X, catEntry.Width_Y, footTop, footBot, path)!;
            }
            else
            {
                // The single box is built from flangeTopZ with the footing plan size and Depth; no
                // pedestal is drawn.
                geom = CreateBoxMeshGeometryWrapper(cx, cy, flangeTopZ, catEntry.Width_X, catEntry.Width_Y, catEntry.Depth, path)!;
            }

            // A null result, for example from non-positive catalog widths, drops the foundation
            // without a skip record.
            if (geom == null) continue;

            // The properties include the footing catalog sizes but not the pedestal sizes.
            var d = new Speckle.Objects.Data.DataObject
            {
                name = ifn.Instance_ID ?? "IsolatedFoundation",
                displayValue = new System.Collections.Generic.List<Speckle.Sdk.Models.Base> { geom.Base },
                properties = new Dictionary<string, object?>
                {
                    ["mbp_member_type"] = "IsolatedFoundation",
                    ["mbp_floor"] = ifn.Floor ?? "",
                    ["mbp_grid_intersection"] = ifn.Grid_Intersection ?? "",
                    ["mbp_type_id"] = ifn.Type_ID ?? "",
                    ["mbp_offset_x"] = ifn.Offset_X,
                    ["mbp_offset_y"] = ifn.Offset_Y,
                    ["mbp_offset_top"] = ifn.Offset_Top,
                    ["mbp_catalog_width_x"] = catEntry.Width_X,
                    ["mbp_catalog_width_y"] = catEntry.Width_Y,
                    ["mbp_catalog_depth"] = catEntry.Depth,
                    ["mbp_notes"] = ifn.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(ifn.CustomProperties)
                },
                applicationId = !string.IsNullOrEmpty(ifn.Instance_ID) ? ifn.Instance_ID : Guid.NewGuid().ToString()
            };
            // Added only after the geometry exists, so success counts match the objects returned.
            wrappers.Add(new Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper { Base = d, DataObject = d, Geometries = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleGeometryWrapper> { geom }, Path = path });
            _reporter.RecordSuccess("IsolatedFoundations");
        }
        return wrappers;
    }

    /// <summary>
    /// Builds one DataObject per strip foundation running between two grid intersections. It uses
    /// an inverted-T mesh when a narrower stem exists, and a full-height box otherwise.
    /// </summary>
    private System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper> BuildStripFoundationWrappers(BuildingData data, List<string> rootPath)
    {
        var wrappers = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper>();
        if (data.Layout_StripFoundation == null) return wrappers;
        // As with isolated foundations, the Analytical export carries no strip foundations.
        if (_mode == SpeckleExportMode.Analytical) return wrappers;
        var path = new List<string>(rootPath) { "StripFoundations" };

        foreach (var sf in data.Layout_StripFoundation)
        {
            if (sf == null || sf.Is_Void) continue;
            var start = _grid.ResolveGridIntersection(sf.Start_Grid);
            var end = _grid.ResolveGridIntersection(sf.End_Grid);
            var fz = _grid.ResolveBeamTopZ(sf.Floor);
            // The start, end and level must all resolve; any failure is reported with both grid
            // names.
            if (start == null || end == null || fz == null)
            {
                _reporter.RecordSkip("StripFoundations", $"resolve failed: {sf.Floor} {sf.Start_Grid}→{sf.End_Grid}");
                continue;
            }
            // The catalog lookup is case-insensitive and first-match, as with isolated
            // foundations.
            var catEntry = data.Catalog_StripFoundation?.FirstOrDefault(c => string.Equals(c?.Type_ID, sf.Type_ID, StringComparison.OrdinalIgnoreCase));
            if (catEntry == null)
            {
                _reporter.RecordSkip("StripFoundations", $"catalog not found: {sf.Type_ID}");
                continue;
            }

            // 始点→終点の方向へ長さ方向に沿ってオフセットを補正
            double dx = end.Value.Item1 - start.Value.Item1;
            // The direction is taken from the grid points before the end offsets are applied.
            double dy = end.Value.Item2 - start.Value.Item2;
            double length = Math.Sqrt(dx * dx + dy * dy);
            // Coincident grid points are dropped silently, without a skip record.
            if (length < 1e-6) continue;
            double ux = dx / length, uy = dy / length;
            // A positive Offset_Start moves the start toward the end, and a positive Offset_End
            // moves the end back toward the start. For grids at (0,0) and (6000,0) with offsets
            // 100 and 200, the strip runs from x=100 to x=5800.
            double sx = start.Value.Item1 + ux * sf.Offset_Start;
            double sy = start.Value.Item2 + uy * sf.Offset_Start;
            double ex = end.Value.Item1 - ux * sf.Offset_End;
            double ey = end.Value.Item2 - uy * sf.Offset_End;

            // 配置 = base + offsets。
            double flangeTopZ = fz.Value + sf.Offset_Top;
            // Non-positive catalog values fall back to a 600 width and 250 depth. A missing stem
            // width becomes the footing width, and a missing stem height becomes 0, which means no
            // stem.
            double fw = catEntry.Footing_Width > 0 ? catEntry.Footing_Width : 600;
            double fd = catEntry.Footing_Depth > 0 ? catEntry.Footing_Depth : 250;
            double sw = catEntry.Stem_Width > 0 ? catEntry.Stem_Width : fw;
            double sh = catEntry.Stem_Height > 0 ? catEntry.Stem_Height : 0;

            SpeckleGeometryWrapper geom;
            // The T shape is used only when a stem exists and is strictly narrower than the
            // footing, since the T builder's top strips assume that.
            if (sh > 0 && sw > 0 && sw < fw)
                geom = CreateExtrudedTShapeMeshGeometryWrapper(sx, sy, ex, ey, flangeTopZ, sw, sh, fw, fd, path)!;
            else
            {
                // 逆 T 字にならない場合は、フーチング幅で全高の直方体として描画する
                double totalH = fd + (sh > 0 ? sh : 0);
                if (totalH <= 0) totalH = fd;
                // The fallback box uses the footing width over the combined height. For fw=sw=600,
                // sh=400 and fd=250, it is a 600-wide box 650 deep below flangeTopZ.
                geom = CreateExtrudedLineBoxMeshGeometryWrapper(sx, sy, ex, ey, flangeTopZ, fw, totalH, path)!;
            }

            if (geom == null) continue;
            // The properties keep the raw catalog values, not the defaulted ones used for the
            // geometry, and do not record the stem width.
            var d = new Speckle.Objects.Data.DataObject
            {
                name = sf.Instance_ID ?? "StripFoundation",
                displayValue = new System.Collections.Generic.List<Speckle.Sdk.Models.Base> { geom.Base },
                properties = new Dictionary<string, object?>
                {
                    ["mbp_member_type"] = "StripFoundation",
                    ["mbp_floor"] = sf.Floor ?? "",
                    ["mbp_start_grid"] = sf.Start_Grid ?? "",
                    ["mbp_end_grid"] = sf.End_Grid ?? "",
                    ["mbp_type_id"] = sf.Type_ID ?? "",
                    ["mbp_offset_start"] = sf.Offset_Start,
                    ["mbp_offset_end"] = sf.Offset_End,
                    ["mbp_offset_top"] = sf.Offset_Top,
                    ["mbp_catalog_footing_width"] = catEntry.Footing_Width,
                    ["mbp_catalog_footing_depth"] = catEntry.Footing_Depth,
                    ["mbp_catalog_stem_height"] = catEntry.Stem_Height,
                    ["mbp_notes"] = sf.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(sf.CustomProperties)
                },
                applicationId = !string.IsNullOrEmpty(sf.Instance_ID) ? sf.Instance_ID : Guid.NewGuid().ToString()
            };
            // As for the other members, the data object doubles as Base, and the path list is
            // shared by every strip wrapper from this call.
            wrappers.Add(new Speckle.Connectors.GrasshopperShared.Parameters.SpeckleDataObjectWrapper { Base = d, DataObject = d, Geometries = new System.Collections.Generic.List<Speckle.Connectors.GrasshopperShared.Parameters.SpeckleGeometryWrapper> { geom }, Path = path });
            _reporter.RecordSuccess("StripFoundations");
        }
        return wrappers;
    }
}
