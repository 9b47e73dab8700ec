/*
 * Maps screen clicks to grid intersections, area cells and grid lines, and draws grid cells that
 * are no longer rectangles because individual grid nodes have been moved by the offsets in
 * _nodeOffsets. When no offset exists, cells are axis-aligned ranges found by plain coordinate
 * comparison. When a corner node is offset, the cell becomes a quad built by
 * MB_GridGeometry.BuildAreaQuad from the actual corner nodes. That quad is turned into screen
 * points by QuadToScreen, then used by PointInQuad for hit tests and by ClipSegmentToConvexQuad
 * and DrawDiagonalHatchQuad for hatching. The public snapping methods use ScreenToWorld or the
 * elevation pan/zoom and FindNearest over the grid and level lists. Those lists must be sorted by
 * ascending Pos for the binary search to work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using Rhino.Geometry;

namespace DalviZo.UI
{
    // =====================================================================
    // LayoutCanvasのラインヒット判定結果
    // =====================================================================

    /// <summary>
    /// 3次梁の設置先ヒット情報（設置先の2次大梁と、その SpanPoints 内インデックス）。
    /// </summary>
    public sealed class TertiaryPlacementHit
    {
        /// <summary>設置先である2次大梁</summary>
        public LayoutSecondaryBeam Parent { get; }

        /// <summary>クリックされた2次 SpanPoints 内インデックス</summary>
        public int SpanIndex { get; }

        /// <summary>
        /// Stores both values unchanged; nothing here checks that spanIndex lies within the
        /// parent's span points.
        /// </summary>
        public TertiaryPlacementHit(LayoutSecondaryBeam parent, int spanIndex)
        {
            Parent    = parent;
            SpanIndex = spanIndex;
        }
    }

    // =====================================================================
    // LayoutCanvas
    // =====================================================================

    /// <summary>
    /// Eto.Forms.Drawable 継承のカスタム 2D 描画キャンバス（平面図 / 立面図）。
    /// </summary>
    public partial class LayoutCanvas : Drawable
    {
        // -----------------------------------------------------------------
        // 通り芯位置ずれ対応の交点解析
        // -----------------------------------------------------------------

        /// <summary>
        /// 交点アドレスを解析し、通り芯位置ずれ（_nodeOffsets）を反映した座標を返す。
        /// </summary>
        private bool TryParseIntersectionActual(
            string address, out double xPos, out double yPos)
        {
            // When parsing fails, no offset is applied and the out values are left as
            // TryParseIntersection set them.
            if (!TryParseIntersection(address, out xPos, out yPos)) return false;
            ApplyNodeOffset(address, ref xPos, ref yPos);
            return true;
        }

        /// <summary>
        /// 基準線文字列 "X?/Y?-X?/Y?" の始点・終点それぞれに通り芯位置ずれを加える。
        /// </summary>
        private void ApplyNodeOffsetBaseGridLine(
            string baseGrid, ref double sx, ref double sy, ref double ex, ref double ey)
        {
            // Regex groups 1 and 2 are the start X/Y labels and groups 3 and 4 the end labels. For
            // "X1/Y2-X3/Y2", the start is offset by node X1-Y2 and the end by node X3-Y2. Text
            // that does not match leaves all four coordinates untouched.
            if (_nodeOffsets.Count == 0 || string.IsNullOrEmpty(baseGrid)) return;
            var m = _rxBaseGridLine.Match(baseGrid.Trim());
            if (!m.Success) return;
            ApplyNodeOffsetAt(m.Groups[1].Value, m.Groups[2].Value, ref sx, ref sy);
            ApplyNodeOffsetAt(m.Groups[3].Value, m.Groups[4].Value, ref ex, ref ey);
        }

        // -----------------------------------------------------------------
        // 通り芯位置ずれ対応の面ジオメトリ:
        // 面は移動後の 4 隅ノードから求めた四角形として扱う。
        // -----------------------------------------------------------------

        /// <summary>指定ノード（軸インデックス）に通り芯位置ずれが掛かっているか。</summary>
        private bool NodeMovedAt(int xi, int yi)
        {
            // xi and yi index the axis label arrays directly, so both must be valid indices into
            // them.
            return _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(_axisX.Labels[xi], _axisY.Labels[yi]));
        }

        /// <summary>指定セルの 4 頂点のいずれかに通り芯位置ずれが掛かっているか。</summary>
        private bool CellTouchesNodeOffset(int xi, int yi)
        {
            // Checks the corners in the order (xi,yi), (xi+1,yi), (xi+1,yi+1), (xi,yi+1), so xi+1
            // and yi+1 must also be valid indices.
            return NodeMovedAt(xi, yi) || NodeMovedAt(xi + 1, yi) ||
                   NodeMovedAt(xi + 1, yi + 1) || NodeMovedAt(xi, yi + 1);
        }

        /// <summary>
        /// 画面点 sp を含む、通り芯位置ずれノードに接するセルを検索する。
        /// </summary>
        private bool TryFindMovedCellAt(PointF sp, out int cellXi, out int cellYi)
        {
            // A moved node can only change the four cells it is a corner of. Those cells are the
            // ones whose lower index is the node's index or one less. For a node at (2,3), the
            // candidates are (1,2), (1,3), (2,2) and (2,3).
            cellXi = cellYi = -1;
            if (_nodeOffsets.Count == 0) return false;
            var cands = new SortedSet<(int, int)>();
            foreach (var key in _nodeOffsets.Keys)
            {
                int sep = key.IndexOf('-');
                // Keys are split at the first '-'. A key with no separator, or one starting with
                // '-', is skipped.
                if (sep <= 0) continue;
                if (!_axisX.TryGetIndex(key.Substring(0, sep), out int xi)) continue;
                if (!_axisY.TryGetIndex(key.Substring(sep + 1), out int yi)) continue;
                for (int dx = -1; dx <= 0; dx++)
                    for (int dy = -1; dy <= 0; dy++)
                    {
                        int cxi = xi + dx, cyi = yi + dy;
                        // A cell spans index i to i+1, so the last valid cell index is Count-2.
                        if (cxi >= 0 && cyi >= 0 && cxi < _axisX.Count - 1 && cyi < _axisY.Count - 1)
                            cands.Add((cxi, cyi));
                    }
            }
            // The SortedSet drops cells shared by several moved nodes and orders them by xi and
            // then yi. If neighbouring quads both contain the point, the first one in this order
            // wins.
            foreach (var (cxi, cyi) in cands)
            {
                var q = MB_GridGeometry.BuildAreaQuad(_axisX, _axisY, _nodeOffsets, cxi, cyi, cxi + 1, cyi + 1);
                if (PointInQuad(sp, QuadToScreen(q))) { cellXi = cxi; cellYi = cyi; return true; }
            }
            return false;
        }
        /// <summary>
        /// クリック点から面セルを最終決定する。ずれの掛かっていないセルはそのまま、
        /// ずれの掛かったセルは四角形内判定で決め、該当が無ければ -1 とする。
        /// </summary>
        private void ResolveAreaCellQuadFinal(PointF sp, ref int xi, ref int yi)
        {
            // With no offsets, the rectangular result is kept as is, including -1 for a miss.
            if (_nodeOffsets.Count == 0) return;
            bool has = xi >= 0 && yi >= 0;
            // A cell from the rectangular search with no moved corner keeps its rectangular shape,
            // so the plain range test already decided it.
            if (has && !CellTouchesNodeOffset(xi, yi)) return;            // 通り芯位置ずれ無関係
            if (has && PointInQuad(sp, QuadToScreen(
                MB_GridGeometry.BuildAreaQuad(_axisX, _axisY, _nodeOffsets, xi, yi, xi + 1, yi + 1))))
                return;                                                   // 直接命中
            // Reached when the rectangular cell's actual quad misses the point, or when the range
            // search found nothing. A moved node can pull a cell over points outside the unmoved
            // grid ranges.
            if (TryFindMovedCellAt(sp, out int mxi, out int myi))
            {
                xi = mxi; yi = myi;
            }
            else { xi = yi = -1; }                                        // 該当なし
        }

        /// <summary>
        /// 面アドレスに対応する、通り芯位置ずれ反映済みの四角形（ワールド座標）。
        /// 4 隅のいずれにもずれが無ければ false。
        /// </summary>
        private bool TryGetAreaQuadActual(string areaCode, out MB_GridGeometry.GridQuad quad)
        {
            // Both corners of the area code may be given in either order, because indices are
            // normalised with Min/Max. The area may span several cells. Only its four outer
            // corners are examined, so offsets on nodes inside a multi-cell area are not
            // considered.
            quad = default;
            if (_nodeOffsets.Count == 0 || string.IsNullOrEmpty(areaCode)) return false;
            var m = _rxAreaCode.Match(areaCode.Trim());
            if (!m.Success) return false;
            if (!_axisX.TryGetIndex(m.Groups[1].Value, out int xa)) return false;
            if (!_axisY.TryGetIndex(m.Groups[2].Value, out int ya)) return false;
            if (!_axisX.TryGetIndex(m.Groups[3].Value, out int xb)) return false;
            if (!_axisY.TryGetIndex(m.Groups[4].Value, out int yb)) return false;
            int xi0 = Math.Min(xa, xb), xi1 = Math.Max(xa, xb);
            int yi0 = Math.Min(ya, yb), yi1 = Math.Max(ya, yb);
            if (!NodeMovedAt(xi0, yi0) && !NodeMovedAt(xi1, yi0) &&
                !NodeMovedAt(xi1, yi1) && !NodeMovedAt(xi0, yi1))
                return false;
            quad = MB_GridGeometry.BuildAreaQuad(_axisX, _axisY, _nodeOffsets, xi0, yi0, xi1, yi1);
            return true;
        }

        /// <summary>
        /// The order X00, X10, X11, X01 walks around the quad without crossing itself. PointInQuad,
        /// ClipSegmentToConvexQuad and the path helpers all rely on that loop order.
        /// </summary>
        private PointF[] QuadToScreen(MB_GridGeometry.GridQuad q)
        {
            return new[] {
                WorldToScreen(q.X00, q.Y00), WorldToScreen(q.X10, q.Y10),
                WorldToScreen(q.X11, q.Y11), WorldToScreen(q.X01, q.Y01) };
        }

        private PointF QuadPointToScreen(MB_GridGeometry.GridQuad q, double u, double v)
        {
            var (wx, wy) = q.PointAt(u, v);
            return WorldToScreen(wx, wy);
        }

        /// <summary>
        /// FillQuad and DrawQuadOutline close a path through every point given, so they accept any
        /// point count of at least one.
        /// </summary>
        private static void FillQuad(Graphics g, Brush brush, PointF[] pts)
        {
            using var path = new GraphicsPath();
            path.MoveTo(pts[0]);
            for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i]);
            path.CloseFigure();
            g.FillPath(brush, path);
        }

        private static void DrawQuadOutline(Graphics g, Pen pen, PointF[] pts)
        {
            using var path = new GraphicsPath();
            path.MoveTo(pts[0]);
            for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i]);
            path.CloseFigure();
            g.DrawPath(pen, path);
        }

        /// <summary>点が凸四角形の内部（または辺上）にあるか（向き非依存）。</summary>
        private static bool PointInQuad(PointF p, PointF[] q)
        {
            // Takes the cross product of each edge with the point. A convex polygon contains the
            // point exactly when all non-zero signs agree, whatever the winding. Zero (the point
            // lies on an edge line) sets neither flag, so boundary points count as inside.
            // Example: square (0,0),(10,0),(10,10),(0,10) with point (5,5) gives +50 on every
            // edge, so true. Point (15,5) gives +50 on the first edge and -50 on the second, so
            // false. q must hold at least four points.
            bool neg = false, pos = false;
            for (int i = 0; i < 4; i++)
            {
                var a = q[i]; var b = q[(i + 1) % 4];
                float cp = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
                if (cp > 0) pos = true; else if (cp < 0) neg = true;
                if (neg && pos) return false;
            }
            return true;
        }

        /// <summary>
        /// 線分を凸四角形にクリッピングする（画面座標、Liang–Barsky 方式。
        /// 四角形は CCW／CW どちらの向きでも可）。クリップ済み線分を返し、完全に外ならば
        /// false。
        /// </summary>
        private static bool ClipSegmentToConvexQuad(ref PointF p1, ref PointF p2, PointF[] q)
        {
            // The shoelace sum gives twice the signed area. Its sign tells the winding, and s
            // flips the edge normals so they always point inward. A zero area is treated as
            // positive.
            float area = 0f;
            for (int i = 0; i < 4; i++)
            {
                var a = q[i]; var b = q[(i + 1) % 4];
                area += a.X * b.Y - b.X * a.Y;
            }
            float s = area >= 0f ? 1f : -1f; // CCW なら 1、CW なら -1
            float t0 = 0f, t1 = 1f;
            float dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            for (int i = 0; i < 4; i++)
            {
                var a = q[i]; var b = q[(i + 1) % 4];
                // 辺の内向き法線
                float nx0 = -(b.Y - a.Y) * s;
                float ny0 = (b.X - a.X) * s;
                // numer is positive when p1 is on the inner side of this edge. D is how fast that
                // value changes along the segment. D greater than 0 means the segment enters
                // across this edge, which raises t0; D less than 0 means it leaves, which lowers
                // t1.
                float D = nx0 * dx + ny0 * dy;
                float numer = nx0 * (p1.X - a.X) + ny0 * (p1.Y - a.Y);
                if (Math.Abs(D) < 1e-12f)
                {
                    // A segment parallel to an edge is either wholly inside or wholly outside that
                    // edge's half-plane, decided by p1.
                    if (numer < 0) return false;
                    continue;
                }
                // Example with square (0,0),(10,0),(10,10),(0,10) and segment (-5,5) to (15,5):
                // the left edge gives t = 0.25 and the right edge t = 0.75. The clipped segment is
                // therefore (0,5) to (10,5).
                float t = -numer / D;
                if (D > 0) { if (t > t0) t0 = t; }
                else { if (t < t1) t1 = t; }
                if (t0 > t1) return false;
            }
            var np1 = new PointF(p1.X + dx * t0, p1.Y + dy * t0);
            var np2 = new PointF(p1.X + dx * t1, p1.Y + dy * t1);
            p1 = np1; p2 = np2;
            return true;
        }

        /// <summary>
        /// 四角形の内部に斜線ハッチを敷き詰める。
        /// positiveSlope=true は y = x − K 方向、false は y = K − x 方向。
        /// 斜線族を cStep で等間隔に置き、各線分を四角形へクリップして描く。
        /// 四角形は凸のためクリップ結果は 1 区間となる。
        /// </summary>
        private static void DrawDiagonalHatchQuad(
            Graphics g, Pen pen, PointF[] quad, float cStep, bool positiveSlope)
        {
            // Lines are first trimmed to the bounding box of the quad and then clipped to the quad
            // itself. An empty box or a non-positive step draws nothing.
            float minX = quad[0].X, maxX = quad[0].X, minY = quad[0].Y, maxY = quad[0].Y;
            for (int i = 1; i < 4; i++)
            {
                minX = Math.Min(minX, quad[i].X); maxX = Math.Max(maxX, quad[i].X);
                minY = Math.Min(minY, quad[i].Y); maxY = Math.Max(maxY, quad[i].Y);
            }
            if (maxX - minX <= 0 || maxY - minY <= 0 || cStep <= 0) return;

            if (positiveSlope)
            {
                // y = x − K : K = x − y。線族 K の範囲は (minX − maxY) .. (maxX − minY)
                float kmin = minX - maxY, kmax = maxX - minY;
                // Starts one step past kmin and stops before kmax, so lines that would only touch
                // a bounding-box corner are never drawn. Adjacent lines are cStep apart in K,
                // which is a perpendicular gap of cStep/√2.
                for (float K = kmin + cStep; K < kmax; K += cStep)
                {
                    // On y = x − K, the condition minY ≤ y ≤ maxY means minY+K ≤ x ≤ maxY+K,
                    // intersected with [minX,maxX]. Example: box 0..10 and K = −5 give x from 0 to
                    // 5, so the segment runs from (0,5) to (5,10).
                    float x1 = Math.Max(minX, minY + K);
                    float x2 = Math.Min(maxX, maxY + K);
                    if (x1 >= x2) continue;
                    var a = new PointF(x1, x1 - K);
                    var b = new PointF(x2, x2 - K);
                    if (ClipSegmentToConvexQuad(ref a, ref b, quad) &&
                        Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y) > 0.01f)
                        g.DrawLine(pen, a, b);
                }
            }
            else
            {
                // y = K − x : K = x + y。線族 K の範囲は (minX + minY) .. (maxX + maxY)
                float kmin = minX + minY, kmax = maxX + maxY;
                for (float K = kmin + cStep; K < kmax; K += cStep)
                {
                    // On y = K − x, the condition minY ≤ y ≤ maxY means K−maxY ≤ x ≤ K−minY,
                    // intersected with [minX,maxX].
                    float x1 = Math.Max(minX, K - maxY);
                    float x2 = Math.Min(maxX, K - minY);
                    if (x1 >= x2) continue;
                    var a = new PointF(x1, K - x1);
                    var b = new PointF(x2, K - x2);
                    if (ClipSegmentToConvexQuad(ref a, ref b, quad) &&
                        Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y) > 0.01f)
                        g.DrawLine(pen, a, b);
                }
            }
        }

        /// <summary>
        /// 片持スラブごとの通り芯位置ずれ対応コーナー座標（原点基準のワールド座標）を取得する。
        /// ずれが無い場合や取得できない場合は null。
        /// </summary>
        private Dictionary<LayoutCantileverSlab, (double x, double y)[]> BuildCantileverQuadCorners()
        {
            // Returns null unless node offsets and cantilever slabs both exist. The corner
            // calculation itself is delegated to MB_CantileverMiter.
            if (_nodeOffsets.Count == 0) return null;
            if (_data?.Layout_CantileverSlab == null || _data.Layout_CantileverSlab.Count == 0) return null;
            try
            {
                var gs = new MB_GridSystem(_data);
                var quads = MB_CantileverMiter.BuildQuadCorners(_data, gs, null);
                if (quads == null || quads.Count == 0) return null;
                // Subtracting the global origin moves the corners into the same coordinates the
                // canvas draws in. A missing Global counts as an origin of 0.
                double ox = _data.Global?.Origin_X ?? 0.0;
                double oy = _data.Global?.Origin_Y ?? 0.0;
                var res = new Dictionary<LayoutCantileverSlab, (double x, double y)[]>();
                foreach (var kv in quads)
                {
                    res[kv.Key] = kv.Value
                        .Select(p => (p.X - ox, p.Y - oy)).ToArray();
                }
                return res;
            }
            catch { return null; }
        }

        // -----------------------------------------------------------------
        // ヘルパー
        // -----------------------------------------------------------------

        private double GetFloorZ(string floorLabel)
        {
            // An empty or unknown floor label yields 0.0, which cannot be told apart from a floor
            // really at 0.
            if (string.IsNullOrEmpty(floorLabel)) return 0.0;
            return _floorZDict.TryGetValue(floorLabel, out double z) ? z : 0.0;
        }

        private string GetUpperFloor(string floorLabel)
        {
            // A label with no entry in _upperFloorDict maps to itself; null or empty is returned
            // unchanged.
            if (string.IsNullOrEmpty(floorLabel)) return floorLabel;
            return _upperFloorDict.TryGetValue(floorLabel, out string up) ? up : floorLabel;
        }

        private double GetElevationHorizCoord(double worldX, double worldY)
        {
            // Xグリッド選択時: Y座標を軸に。Yグリッド選択時: X座標を軸に。
            if (string.IsNullOrEmpty(_selectedGrid)) return worldX;
            // Any selected label not starting with "Y" (case-insensitive) uses worldY.
            return _selectedGrid.StartsWith("Y", StringComparison.OrdinalIgnoreCase)
                ? worldX : worldY;
        }

        private double GetFramePosition()
        {
            if (string.IsNullOrEmpty(_selectedGrid)) return double.NaN;
            // A label starting with "X" is looked up among X grids and anything else among Y
            // grids. A missing entry gives NaN, which callers test with IsNaN.
            var dict     = _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? _xGridDict : _yGridDict;
            return dict.TryGetValue(_selectedGrid, out double pos) ? pos : double.NaN;
        }

        private static (string Label, double Pos) FindNearest(
            List<(string Label, double Pos)> sortedList, double pos)
        {
            // An empty list returns default, meaning a null label and position 0.
            if (sortedList.Count == 0) return default;
            if (sortedList.Count == 1) return sortedList[0];
            int lo = 0, hi = sortedList.Count - 1;
            // Lower-bound binary search: lo ends at the first entry with Pos ≥ pos, or at the last
            // entry if all are smaller.
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sortedList[mid].Pos < pos) lo = mid + 1; else hi = mid;
            }
            // A tie goes to the lower entry. Example: positions [0, 6000, 12000] with pos 3000
            // give lo = 1, and both distances are 3000, so the entry at 0 is returned.
            if (lo > 0 && Math.Abs(sortedList[lo - 1].Pos - pos) <= Math.Abs(sortedList[lo].Pos - pos))
                return sortedList[lo - 1];
            return sortedList[lo];
        }

        private bool IsInElevationFrame(double wx, double wy)
        {
            // With no selected grid, or a grid whose position is unknown, every point counts as
            // inside the frame.
            if (string.IsNullOrEmpty(_selectedGrid)) return true;
            double framePos = GetFramePosition();
            if (double.IsNaN(framePos)) return true;
            double val = _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? wx : wy;
            // The tolerance test is inclusive.
            return Math.Abs(val - framePos) <= _elevationTolerance;
        }

        private PointF GetCantileverTip(double wx, double wy, string direction, double length)
        {
            double tx = wx, ty = wy;
            // An empty or unrecognised direction leaves the tip at the base point. Matching
            // ignores case.
            if (!string.IsNullOrEmpty(direction))
            {
                switch (direction.ToUpperInvariant())
                {
                    case "X+": tx += length; break;
                    case "X-": tx -= length; break;
                    case "Y+": ty += length; break;
                    case "Y-": ty -= length; break;
                }
            }
            return WorldToScreen(tx, ty);
        }

        private void ExtendByDirection(string direction, double length,
            ref double x1, ref double y1, ref double x2, ref double y2)
        {
            // A "+" direction moves the second point and a "−" direction moves the first. For the
            // extension to lengthen the segment, x1,y1 should therefore be the lower end.
            if (string.IsNullOrEmpty(direction)) return;
            switch (direction.ToUpperInvariant())
            {
                case "X+": x2 += length; break;
                case "X-": x1 -= length; break;
                case "Y+": y2 += length; break;
                case "Y-": y1 -= length; break;
            }
        }

        /// <summary>
        /// 片持梁先端のオフセット（向き方向に長さ分）を返す。
        /// Length が 0 以下の場合は、同じ階・同じ向きの Type "Beam" の片持梁定義から長さを採る。
        /// </summary>
        private (double dx, double dy) GetBeamNoseTipOffset(LayoutCantileverBeam bnose)
        {
            double len = bnose.Length;
            // The fallback uses the first non-void "Beam" entry with the same floor and direction,
            // compared without case. Example: Length 0, Direction "y-" and a matching beam of
            // length 1500 give (0, −1500). If the fallback length is also ≤ 0, the offset is zero.
            if (len <= 0 && _data?.Layout_CantileverBeam != null)
            {
                var sameDirectionBeam = _data.Layout_CantileverBeam.FirstOrDefault(c => c != null && !c.Is_Void
                    && string.Equals(c.Type, "Beam", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Floor, bnose.Floor, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.Direction, bnose.Direction, StringComparison.OrdinalIgnoreCase));
                if (sameDirectionBeam != null) len = sameDirectionBeam.Length;
            }
            if (len <= 0 || string.IsNullOrEmpty(bnose.Direction)) return (0.0, 0.0);
            switch (bnose.Direction.ToUpperInvariant())
            {
                case "X+": return ( len, 0.0);
                case "X-": return (-len, 0.0);
                case "Y+": return (0.0,  len);
                case "Y-": return (0.0, -len);
                default:   return (0.0, 0.0);
            }
        }

        private static float Distance(PointF a, PointF b)
        {
            float dx = a.X - b.X, dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        private static float DistanceToSegment(PointF p, PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float lenSq = dx * dx + dy * dy;
            // A near-zero-length segment is measured as a single point.
            if (lenSq < 1e-6f) return Distance(p, a);
            // Clamping t to 0..1 measures to the nearest point on the segment, not on the infinite
            // line. Example: a=(0,0), b=(10,0), p=(15,3) gives t = 1.5, clamped to 1, so the
            // distance is √34 ≈ 5.83.
            float t = Math.Max(0f, Math.Min(1f, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq));
            return Distance(p, new PointF(a.X + t * dx, a.Y + t * dy));
        }

        // -----------------------------------------------------------------
        // グリッドスナップ用ヘルパー API
        // 外部クラス（LayoutGridContextMenu 等）からも参照できるように public。
        // -----------------------------------------------------------------

        /// <summary>
        /// スクリーン座標に最も近い通り芯交点アドレスを返す。
        /// </summary>
        public string GetNearestGridIntersection(PointF screenPt, out PointF snappedScreen)
            => GetNearestGridIntersection(screenPt, out snappedScreen, out _);

        /// <summary>
        /// スクリーン座標に最も近い通り芯交点アドレス（"X?-Y?"）を返す。
        /// 平面図モード: 最も近い X 通り芯と Y 通り芯の交点。
        /// 立面図モード: 選択通り芯上で最も近い直交通り芯と最も近い階。階ラベルも返す。
        /// スナップ先スクリーン座標も返す。
        /// </summary>
        public string GetNearestGridIntersection(PointF screenPt, out PointF snappedScreen, out string floorLabel)
        {
            // These defaults are what a caller receives on every null return: the point unchanged
            // and no floor.
            snappedScreen = screenPt;
            floorLabel    = null;

            if (_viewMode == ViewMode.Plan)
            {
                if (_xGrids.Count == 0 || _yGrids.Count == 0) return null;

                var (wx, wy) = ScreenToWorld(screenPt);
                // X and Y are chosen independently from unmoved grid positions. The node offset is
                // applied only after the choice, so the snap lands on the moved node of the chosen
                // pair.
                var nearestX = FindNearest(_xGrids, wx);   // 最も近い X 通り芯
                var nearestY = FindNearest(_yGrids, wy);   // 最も近い Y 通り芯
                // 通り芯位置ずれが掛かっている交点は、ずれを反映した座標へスナップする。
                double snX = nearestX.Pos, snY = nearestY.Pos;
                ApplyNodeOffsetAt(nearestX.Label, nearestY.Label, ref snX, ref snY);
                snappedScreen = WorldToScreen(snX, snY);

                return $"{nearestX.Label}-{nearestY.Label}";
            }
            else
            {
                if (string.IsNullOrEmpty(_selectedGrid)) return null;

                var elevationPts = GetElevationGrids();
                if (elevationPts.Count == 0 || _levels.Count == 0) return null;

                // Converts straight from _pan and _zoom with the vertical axis flipped, since
                // screen Y grows downward while elevation grows upward.
                double horizCoord = (screenPt.X - _pan.X) / _zoom;
                double vertCoord  = (_pan.Y - screenPt.Y) / _zoom;

                var nearestH = FindNearest(elevationPts, horizCoord);  // 選択通り芯上で最も近い通り芯
                var nearestZ = FindNearest(_levels, vertCoord);        // 最も近い階
                snappedScreen = ElevationToScreen(nearestH.Pos, nearestZ.Pos);
                floorLabel    = nearestZ.Label;

                string otherLbl = nearestH.Label;
                // The address always puts the X label first. Example: selected grid "X2" with
                // nearest crossing line "Y3" gives "X2-Y3".
                return _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase)
                    ? $"{_selectedGrid}-{otherLbl}"
                    : $"{otherLbl}-{_selectedGrid}";
            }
        }

        /// <summary>
        /// スクリーン座標を含む面セルのアドレス "X?Y?-X?Y?" を返す。該当が無ければ null。
        /// </summary>
        public string GetNearestAreaCode(PointF screenPt)
        {
            // At least two lines per axis are needed to form a cell.
            if (_xGrids.Count < 2 || _yGrids.Count < 2) return null;
            var (wx, wy) = ScreenToWorld(screenPt);

            // クリック座標を含む通り芯区間を求める。
            int xi = -1;
            // Scans in list order with inclusive bounds, so a point exactly on a shared line goes
            // to the lower cell. A point outside every span leaves the index at -1.
            for (int i = 0; i < _xGrids.Count - 1; i++)
                if (_xGrids[i].Pos <= wx && wx <= _xGrids[i + 1].Pos) { xi = i; break; }
            int yi = -1;
            for (int i = 0; i < _yGrids.Count - 1; i++)
                if (_yGrids[i].Pos <= wy && wy <= _yGrids[i + 1].Pos) { yi = i; break; }

            // 通り芯位置ずれが掛かっている場合は四角形内判定でセルを決め直す。
            ResolveAreaCellQuadFinal(screenPt, ref xi, ref yi);

            if (xi < 0 || yi < 0) return null;
            // Example: cell 0,0 with labels X1, X2, Y1, Y2 gives "X1Y1-X2Y2".
            return $"{_xGrids[xi].Label}{_yGrids[yi].Label}-{_xGrids[xi + 1].Label}{_yGrids[yi + 1].Label}";
        }

        /// <summary>
        /// スクリーン座標に最も近い通り芯（X または Y）を返す。
        /// X 通り芯の方が近い（同距離を含む）場合は isXAxis = true。
        /// </summary>
        public string GetNearestGridLine(PointF screenPt, out bool isXAxis)
        {
            isXAxis = false;
            if (_xGrids.Count == 0 && _yGrids.Count == 0) return null;

            var (wx, wy) = ScreenToWorld(screenPt);
            // An axis with no grids counts as infinitely far away, so the other axis wins. Equal
            // distances favour X.
            double minXDist = _xGrids.Count > 0 ? _xGrids.Min(g => Math.Abs(g.Pos - wx)) : double.MaxValue;
            double minYDist = _yGrids.Count > 0 ? _yGrids.Min(g => Math.Abs(g.Pos - wy)) : double.MaxValue;

            if (minXDist <= minYDist)
            {
                isXAxis = true;
                return FindNearest(_xGrids, wx).Label;
            }
            else
            {
                isXAxis = false;
                return FindNearest(_yGrids, wy).Label;
            }
        }

        public List<string> GetFloorLabels()
            => _levels.Select(l => l.Label).ToList();

        public List<string> GetXGridLabels()
            => _xGrids.Select(g => g.Label).ToList();

        public List<string> GetYGridLabels()
            => _yGrids.Select(g => g.Label).ToList();

        /// <summary>
        /// 選択状態をクリアする。複数選択の集合も解除する。
        /// </summary>
        public void ClearSelection()
        {
            _selectedItem      = null;
            _firstClickAddress = null;
            // Clears the single selection, the multi-selection and any pending first click
            // together, then requests a repaint.
            _selectedItems.Clear();
            Invalidate();
        }

        /// <summary>2クリックモードの1クリック目を設定する。</summary>
        public void SetFirstClickAddress(string address)
        {
            _firstClickAddress = address;
            Invalidate();
        }

        /// <summary>2クリックモードの1クリック目を解除する。</summary>
        public void ClearFirstClickAddress()
        {
            _firstClickAddress = null;
            Invalidate();
        }

        public void SelectItem(object item)
        {
            // Replaces only the single selected item; _selectedItems is left as it is.
            _selectedItem = item;
            Invalidate();
        }

        /// <summary>
        /// All three patterns are anchored and case-insensitive, and each label must be X or Y
        /// followed by digits only. The accepted forms are "X1-Y2", "X1Y1-X2Y2" and "X1/Y1-X2/Y1".
        /// </summary>
        private static readonly Regex _rxIntersection =
            new Regex("^(X\\d+)-(Y\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _rxAreaCode =
            new Regex("^(X\\d+)(Y\\d+)-(X\\d+)(Y\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex _rxBaseGridLine =
            new Regex("^(X\\d+)/(Y\\d+)-(X\\d+)/(Y\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Color LoadAccentColor   = new Color(0.8f, 0.1f, 0.1f, 1f);
        private static readonly Color LoadDimColor      = new Color(0.85f, 0.5f, 0.5f, 0.75f);
        private static readonly Color LoadDimLabelColor = new Color(0.75f, 0.35f, 0.35f, 1f);
        private static readonly Color LoadWarnColor     = new Color(0.85f, 0f, 0f, 1f);

        /// <summary>
        /// IsValid depends only on Kind, so default(SnapInfo) is invalid. The remaining fields are
        /// not checked.
        /// </summary>
        private struct SnapInfo
        {
            public SnapKind Kind;
            public string   Label;
            public PointF   Pt1;
            public PointF   Pt2;
            public PointF[] QuadPts;
            public bool IsValid => Kind != SnapKind.None;
        }

        private enum SnapKind
        {
            None         = 0,
            Intersection = 1,
            Area         = 2,
        }

        /// <summary>
        /// GetNearestGridIntersection treats any value other than Plan as elevation mode.
        /// </summary>
        public enum ViewMode
        {
            Plan      = 0,
            Elevation = 1,
        }
    }
}
