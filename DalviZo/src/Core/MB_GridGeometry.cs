/*
 * Turns labelled span lists into cumulative axis coordinates, then into rectangles, four-corner
 * quads and division points for a beam grid. Two axis builders fill the AxisPositions lookup. One
 * passes the spans through Validation.VoidOffsetRuleCore.BuildAxis and keeps the first of any
 * repeated label. The other accumulates the input in the order given and lets later duplicates
 * win. Intersection strings and area codes are split by VoidOffsetRuleCore and resolved against an
 * X axis and a Y axis, while BuildAreaQuad takes axis indices and adds per-node offsets built by
 * BuildNodeOffsetMap. GridQuad is a value type holding four corners, with bilinear (u,v)
 * evaluation, sub-strips and shape measures such as signed area, convexity, minimum angle and edge
 * ratios.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.Core
{
    // MB_GridGeometry — 梁グリッド矩形への区画線・スパン寸法のパラメトリック配置の計算幾何層（四辺形基底）。
    // Validation.VoidOffsetRuleCore（BuildAxis / TrySplitIntersection / TryParseAreaCode）へ委譲し、
    // Rhino/Grasshopper には依存しない純粋な計算レイヤー。
    //
    // 座標系：X=横＝通り芯・グリッド方向（通し番号／スパン）、Y=縦＝梁間方向。
    /// <summary>
    /// 片辺グリッドの通り芯座標（ラベル→累積座標）を作る計算群。
    /// <para>
    /// <c>BuildAxisGivenOrder</c> はスパン寸法グリッド専用です。<c>VoidOffsetRuleCore.BuildAxis</c>
    /// を通す <c>BuildAxisNaturalOrder</c> と異なり、ラベルとスパン値の順序列をそのまま累積して軸を得ます。
    /// </para>
    /// </summary>
    public static class MB_GridGeometry
    {
        /// <summary>軸ごとのラベル→座標対応。<c>BuildAxisNaturalOrder</c>／<c>BuildAxisGivenOrder</c> の結果を表す。</summary>
        public sealed class AxisPositions
        {
            /// <summary>
            /// Labels and Positions are parallel lists in insertion order. With overwrite, a
            /// repeated label appears in them more than once, so Count counts each insertion rather
            /// than each distinct label.
            /// </summary>
            public List<string> Labels { get; } = new List<string>();
            public List<double> Positions { get; } = new List<double>();
            /// <summary>
            /// Label lookups use ordinal comparison that ignores case, so "x1" and "X1" name the
            /// same grid line.
            /// </summary>
            private readonly Dictionary<string, double> _byLabel = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // ラベル→並び位置 index（上書き追加時は最後に追加された位置）。
            private readonly Dictionary<string, int> _indexByLabel = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public int Count => Labels.Count;

            /// <summary>
            /// With overwrite false, a repeated label is ignored and the first coordinate stays.
            /// With overwrite true, the lookup moves to the new coordinate and index while the
            /// older list entry stays where it is. A null label makes the dictionary throw
            /// ArgumentNullException.
            /// </summary>
            internal void Add(string label, double position, bool overwrite)
            {
                if (_byLabel.ContainsKey(label))
                {
                    if (!overwrite) return;
                    // 上書き：座標と index を更新し、ラベル列にも追加する。
                    _byLabel[label] = position;
                    // The recorded index is the new last slot, so TryGetIndex points at the latest
                    // occurrence, in step with TryGetPosition.
                    _indexByLabel[label] = Labels.Count;
                    Labels.Add(label);
                    Positions.Add(position);
                    return;
                }
                _byLabel[label] = position;
                _indexByLabel[label] = Labels.Count;
                Labels.Add(label);
                Positions.Add(position);
            }

            /// <summary>
            /// Null is replaced before the lookup so that the dictionary does not throw on a null
            /// key.
            /// </summary>
            public bool TryGetPosition(string label, out double position)
                => _byLabel.TryGetValue(label ?? "", out position);

            public bool TryGetIndex(string label, out int index)
                => _indexByLabel.TryGetValue(label ?? "", out index);

            /// <summary>
            /// An empty axis reports 0 for both bounds instead of letting Enumerable.Min or Max
            /// throw on an empty sequence.
            /// </summary>
            public double MinPosition => Positions.Count == 0 ? 0 : Positions.Min();
            public double MaxPosition => Positions.Count == 0 ? 0 : Positions.Max();
        }

        /// <summary>
        /// ラベル列を <c>VoidOffsetRuleCore.BuildAxis</c> に通して軸を作る。
        /// <para>
        /// 挙動は <c>VoidOffsetRuleCore.BuildAxis</c> にそのまま委譲し、得られたスパンを累積して座標とする。
        /// 重複ラベルは最初のものを残す。
        /// </para>
        /// </summary>
        public static AxisPositions BuildAxisNaturalOrder(IEnumerable<KeyValuePair<string, double>> labelSpans)
        {
            // A null input yields an empty axis rather than an exception.
            var a = new AxisPositions();
            if (labelSpans == null) return a;
            // Ordering and filtering of labels come from BuildAxis; this method only turns the
            // returned spans into running totals.
            Validation.VoidOffsetRuleCore.GridAxis axis = Validation.VoidOffsetRuleCore.BuildAxis(labelSpans);
            double acc = 0;
            for (int i = 0; i < axis.Count; i++)
            {
                // The running total is increased before storing, so each label's coordinate
                // includes its own span. Spans X1:0, X2:6000, X3:7200 give 0, 6000, 13200, and a
                // first span that is not zero shifts the whole axis.
                acc += axis.Spans[i];
                // Because overwrite is false, a repeated label keeps its first coordinate, but its
                // span still counts toward every later total.
                a.Add(axis.Labels[i], acc, false);
            }
            return a;
        }

        /// <summary>
        /// スパン寸法グリッド<strong>専用</strong>の軸（ラベル列そのまま順序保持・累積寸法だけ）を作る。
        /// <para>
        /// <c>BuildAxis</c> を通さず、入力列の順にスパン値を累積する。
        /// </para>
        /// <para>
        /// ラベル欠損（null／空白のみ）の行は除外して累積する。重複ラベルは後のもので上書きする。
        /// </para>
        /// </summary>
        public static AxisPositions BuildAxisGivenOrder(IEnumerable<KeyValuePair<string, double>> labelSpans)
        {
            var a = new AxisPositions();
            if (labelSpans == null) return a;
            double acc = 0;
            foreach (KeyValuePair<string, double> kv in labelSpans)
            {
                // Blank rows are skipped before accumulating, so their span is not added to the
                // total either.
                if (string.IsNullOrWhiteSpace(kv.Key)) continue;
                acc += kv.Value;
                // Example: (A,0), (B,6000), (" ",900), (B,3000) gives A=0 and B=6000, then B=9000.
                // Labels becomes A, B, B, and lookups of B return 9000 at index 2.
                a.Add(kv.Key, acc, true);
            }
            return a;
        }

        /// <summary>交点文字列（"X4-Y5"）から軸上の座標へ（無効書式・未知ラベルは false）。</summary>
        public static bool TryGetIntersection(AxisPositions x, AxisPositions y, string intersection, out double px, out double py)
        {
            // Outputs start at zero. If X resolves but Y does not, px keeps the X coordinate while
            // the method returns false, so callers must check the result.
            px = py = 0;
            // Splitting a string such as "X4-Y5" is delegated; the first part is looked up only on
            // x and the second only on y.
            if (!Validation.VoidOffsetRuleCore.TrySplitIntersection(intersection, out string a, out string b)) return false;
            if (!x.TryGetPosition(a, out px)) return false;
            if (!y.TryGetPosition(b, out py)) return false;
            return true;
        }

        /// <summary>空間区画（AreaCode）から軸上の矩形へ（無効書式・未知ラベルは false）。</summary>
        public static bool TryGetAreaRect(AxisPositions x, AxisPositions y, string areaCode,
            out double xMin, out double xMax, out double yMin, out double yMax)
        {
            // Corners are read into locals, so on any failure all four outputs stay 0.
            xMin = xMax = yMin = yMax = 0;
            if (!Validation.VoidOffsetRuleCore.TryParseAreaCode(areaCode, out string ax, out string ay,
                out string bx, out string by)) return false;
            // Both X labels must exist on the x axis and both Y labels on the y axis.
            if (!x.TryGetPosition(ax, out double x0) || !x.TryGetPosition(bx, out double x1)) return false;
            if (!y.TryGetPosition(ay, out double y0) || !y.TryGetPosition(by, out double y1)) return false;
            // Min and Max normalise the order of the two corners, so an area code naming them
            // either way gives the same rectangle; for example, x0=13200 and x1=6000 give
            // 6000..13200.
            xMin = Math.Min(x0, x1);
            xMax = Math.Max(x0, x1);
            yMin = Math.Min(y0, y1);
            yMax = Math.Max(y0, y1);
            return true;
        }

        /// <summary>等分の分割点列（min + step*i、step = (max-min)/(division+1)）。</summary>
        public static IEnumerable<double> DivisionPositionsByStep(double min, double max, int division)
        {
            // The range is cut into division+1 equal parts, and only the inner division points are
            // yielded, never min or max. For example, min 0, max 9000, division 2 gives step 3000
            // and yields 3000 and 6000. Division 0 or less yields nothing. The body runs lazily on
            // enumeration.
            double step = (max - min) / (division + 1);
            for (int i = 1; i <= division; i++) yield return min + step * i;
        }

        /// <summary>比率による等分の分割点列（min + (max-min)*i/(division+1)）。</summary>
        public static IEnumerable<double> DivisionPositionsByRatio(double min, double max, int division)
        {
            // Gives the same points as DivisionPositionsByStep, but multiplies before dividing
            // instead of reusing one step, so results can differ in the last bits.
            for (int i = 1; i <= division; i++) yield return min + (max - min) * i / (division + 1);
        }

        /// <summary>v1→v2 の線形補間による分割点列。</summary>
        public static IEnumerable<double> DivisionPositionsByLerp(double v1, double v2, int division)
        {
            // Also works when v1 is greater than v2, yielding points from v1 toward v2: v1 9000,
            // v2 0, division 2 yields 6000 then 3000.
            for (int i = 0; i < division; i++)
            {
                double per = (i + 1.0) / (division + 1);
                yield return v1 + (v2 - v1) * per;
            }
        }

        /// <summary>等分割時の第 index 区画帯の区間（開始／終了座標）。</summary>
        public static (double d1, double d2) StripIntervalByStep(double min, double max, int division, int index)
        {
            // With division d there are d+1 strips, numbered 0 to d. Index 0 starts at min and
            // index d ends at max, up to rounding. The index is not clamped, so other values give
            // intervals beyond the range.
            double step = (max - min) / (division + 1);
            return (min + step * index, min + step * (index + 1));
        }

        /// <summary>線形補間による第 index 区画帯の区間（Lerp(t0),Lerp(t1)）。</summary>
        public static (double d1, double d2) StripIntervalByLerp(double v1, double v2, int division, int index)
        {
            // Gives the same strips as StripIntervalByStep, but parameterised from v1 to v2, so d1
            // is greater than d2 when v1 is greater than v2.
            double t0 = (double)index / (division + 1);
            double t1 = (index + 1.0) / (division + 1);
            return (v1 + (v2 - v1) * t0, v1 + (v2 - v1) * t1);
        }

        /// <summary>Node キー（"{xLabel}-{yLabel}"）を組む。</summary>
        public static string ComposeNodeKey(string xLabel, string yLabel) => (xLabel ?? "").Trim() + "-" + (yLabel ?? "").Trim();

        /// <summary>
        /// Keys come from ComposeNodeKey, so labels are trimmed and compared ignoring case,
        /// matching the lookup made in BuildAreaQuad.
        /// </summary>
        public static Dictionary<string, (double ox, double oy)> BuildNodeOffsetMap(IEnumerable<(string xLabel, string yLabel, double ox, double oy)> nodes)
        {
            var dict = new Dictionary<string, (double ox, double oy)>(StringComparer.OrdinalIgnoreCase);
            if (nodes == null) return dict;
            foreach ((string xLabel, string yLabel, double ox, double oy) in nodes)
            {
                // Rows with a blank label or a NaN or infinite offset are dropped.
                if (string.IsNullOrWhiteSpace(xLabel) || string.IsNullOrWhiteSpace(yLabel)) continue;
                if (double.IsNaN(ox) || double.IsInfinity(ox) || double.IsNaN(oy) || double.IsInfinity(oy)) continue;
                string key = ComposeNodeKey(xLabel, yLabel);
                // The first offset for a key wins. A later row for the same node, even in
                // different case or with extra spaces, is ignored.
                if (!dict.ContainsKey(key)) dict[key] = (ox, oy);
            }
            return dict;
        }

        /// <summary>軸の index 対から四辺形の4コーナー座標を解決する（Node オフセットがあれば加算する）。</summary>
        public static GridQuad BuildAreaQuad(AxisPositions x, AxisPositions y, IReadOnlyDictionary<string, (double ox, double oy)> nodeOffsets,
            int x0, int y0, int x1, int y1)
        {
            (double px, double py) Corner(int xi, int yj)
            {
                // xi and yj index the Positions and Labels lists directly, so an index outside
                // them throws ArgumentOutOfRangeException.
                double bx = x.Positions[xi];
                double by = y.Positions[yj];
                // The offset is found by label text, not by index. A null or empty map, or a
                // missing key, leaves the base grid point unchanged.
                if (nodeOffsets != null && nodeOffsets.Count > 0 && nodeOffsets.TryGetValue(ComposeNodeKey(x.Labels[xi], y.Labels[yj]), out (double ox, double oy) off))
                {
                    bx += off.ox;
                    by += off.oy;
                }
                return (bx, by);
            }
            (double c00x, double c00y) = Corner(x0, y0);
            (double c10x, double c10y) = Corner(x1, y0);
            (double c11x, double c11y) = Corner(x1, y1);
            (double c01x, double c01y) = Corner(x0, y1);
            // Corners are passed as (x0,y0), (x1,y0), (x1,y1), (x0,y1), so u runs along x from x0
            // to x1 and v along y from y0 to y1. With x0<x1 and y0<y1 on rising axes and no
            // offsets, the quad is counterclockwise and SignedArea is positive.
            return new GridQuad(c00x, c00y, c10x, c10y, c11x, c11y, c01x, c01y);
        }

        /// <summary>
        /// 四辺形 <c>pt0:(0,0) pt1:(1,0) pt2:(1,1) pt3:(0,1)</c> の純粋幾何表現（ファイル I/O 非依存）。
        /// <para>
        /// <c>u</c> は pt0→pt1 方向、<c>v</c> は pt0→pt3 方向のパラメータ。
        /// </para>
        /// </summary>
        public readonly struct GridQuad
        {
            /// <summary>
            /// Corner fields are named by their (u,v) parameters: X10,Y10 is pt1 at u=1,v=0, and
            /// X01,Y01 is pt3 at u=0,v=1.
            /// </summary>
            public readonly double X00, Y00, X10, Y10, X11, Y11, X01, Y01;

            public GridQuad(double x00, double y00, double x10, double y10, double x11, double y11, double x01, double y01)
            {
                X00 = x00; Y00 = y00; X10 = x10; Y10 = y10; X11 = x11; Y11 = y11; X01 = x01; Y01 = y01;
            }

            /// <summary>軸平行矩形から作る（pt0=左下, pt1=右下, pt2=右上, pt3=左上）。</summary>
            public static GridQuad FromRect(double xMin, double xMax, double yMin, double yMax)
                => new GridQuad(xMin, yMin, xMax, yMin, xMax, yMax, xMin, yMax);

            /// <summary>双線形補間の点（u,v∈[0,1]）。</summary>
            public (double x, double y) PointAt(double u, double v)
            {
                // Each corner is weighted by the product of its closeness in u and in v, so at
                // u=v=0 only pt0 counts. Example: FromRect(0,6000,0,4000).PointAt(0.5,0.25) is
                // (3000,1000). Values of u or v outside 0..1 are not clamped and extrapolate.
                double x = (1 - u) * (1 - v) * X00 + u * (1 - v) * X10 + u * v * X11 + (1 - u) * v * X01;
                double y = (1 - u) * (1 - v) * Y00 + u * (1 - v) * Y10 + u * v * Y11 + (1 - u) * v * Y01;
                return (x, y);
            }

            /// <summary>v 方向の第 index 区画（v∈[index/(d+1), (index+1)/(d+1)]）。</summary>
            public GridQuad SubQuadV(int division, int index)
            {
                // The strip keeps the full u range and the same pt0..pt3 corner order. A bilinear
                // map restricted to a parameter rectangle is again bilinear, so PointAt on the
                // result matches the parent quad at the mapped parameters. For example, division
                // 1, index 0 covers v from 0 to 0.5.
                double v0 = (double)index / (division + 1);
                double v1 = (index + 1.0) / (division + 1);
                (double ax, double ay) = PointAt(0, v0);
                (double bx, double by) = PointAt(1, v0);
                (double cx, double cy) = PointAt(1, v1);
                (double dx, double dy) = PointAt(0, v1);
                return new GridQuad(ax, ay, bx, by, cx, cy, dx, dy);
            }

            /// <summary>u 方向の第 index 区画（u∈[index/(d+1), (index+1)/(d+1)]）。</summary>
            public GridQuad SubQuadU(int division, int index)
            {
                // Mirrors SubQuadV along u. Chaining SubQuadU and then SubQuadV selects one cell
                // of a (du+1) by (dv+1) grid.
                double u0 = (double)index / (division + 1);
                double u1 = (index + 1.0) / (division + 1);
                (double ax, double ay) = PointAt(u0, 0);
                (double bx, double by) = PointAt(u1, 0);
                (double cx, double cy) = PointAt(u1, 1);
                (double dx, double dy) = PointAt(u0, 1);
                return new GridQuad(ax, ay, bx, by, cx, cy, dx, dy);
            }

            /// <summary>符号付き面積（頂点順が反時計回りなら正、時計回りなら負）。</summary>
            public double SignedArea()
                => 0.5 * (X00 * Y10 - X10 * Y00 + (X10 * Y11 - X11 * Y10) + (X11 * Y01 - X01 * Y11) + (X01 * Y00 - X00 * Y01));

            /// <summary>
            /// For FromRect(0,6000,0,4000), the shoelace sum gives 24,000,000 whichever orientation
            /// the corners take.
            /// </summary>
            public double Area() => Math.Abs(SignedArea());

            /// <summary>狭義凸の四辺形か。各コーナーのクロス積が全て同符号（0 を含まない）なら真。</summary>
            public bool IsStrictlyConvex()
            {
                // Each Cross value is the turn at one corner, from the incoming edge to the
                // outgoing edge. A zero from collinear or coincident corners makes the test false.
                double c0 = Cross(X00, Y00, X10, Y10, X11, Y11);
                double c1 = Cross(X10, Y10, X11, Y11, X01, Y01);
                double c2 = Cross(X11, Y11, X01, Y01, X00, Y00);
                double c3 = Cross(X01, Y01, X00, Y00, X10, Y10);
                // Both all-positive (counterclockwise) and all-negative (clockwise) orders count,
                // so mirrored quads pass too.
                return (c0 > 0 && c1 > 0 && c2 > 0 && c3 > 0) || (c0 < 0 && c1 < 0 && c2 < 0 && c3 < 0);
            }

            /// <summary>
            /// At u=v=0.5 every corner weighs 0.25, so this is the mean of the four corners. For a
            /// quad that is not a parallelogram, it can differ from the area centroid.
            /// </summary>
            public (double x, double y) Centroid() => PointAt(0.5, 0.5);

            /// <summary>原点基準で各座標を s 倍する。</summary>
            public GridQuad Scaled(double s) => new GridQuad(X00 * s, Y00 * s, X10 * s, Y10 * s, X11 * s, Y11 * s, X01 * s, Y01 * s);

            /// <summary>平行移動。</summary>
            public GridQuad Translated(double dx, double dy) => new GridQuad(X00 + dx, Y00 + dy, X10 + dx, Y10 + dy, X11 + dx, Y11 + dy, X01 + dx, Y01 + dy);

            /// <summary>固定 v での線（u：0→1）。</summary>
            public ((double x, double y) from, (double x, double y) to) SpanLineAtV(double v)
                => (PointAt(0, v), PointAt(1, v));

            /// <summary>固定 u での線（v：0→1）。</summary>
            public ((double x, double y) from, (double x, double y) to) SpanLineAtU(double u)
                => (PointAt(u, 0), PointAt(u, 1));

            /// <summary>四辺形の最小内角（度）。</summary>
            public double MinInteriorAngleDeg()
            {
                // Each angle is measured at one corner, between its two neighbouring corners. Acos
                // limits it to 0..180, so a reflex corner is reported as 360 minus its angle, and
                // a zero-length edge yields 0.
                double i0 = AngleDeg(X00, Y00, X10, Y10, X01, Y01);
                double i1 = AngleDeg(X10, Y10, X11, Y11, X00, Y00);
                double i2 = AngleDeg(X11, Y11, X01, Y01, X10, Y10);
                double i3 = AngleDeg(X01, Y01, X00, Y00, X11, Y11);
                return Math.Min(Math.Min(i0, i1), Math.Min(i2, i3));
            }

            /// <summary>u 方向の対辺（pt0-pt1 と pt3-pt2）の短/長。長辺が 0 以下なら 0。</summary>
            public double EdgeLengthRatioU()
            {
                // Compares the bottom edge pt0-pt1 with the top edge pt3-pt2. A rectangle gives 1,
                // and lengths 6000 and 4500 give 0.75.
                double l0 = Dist(X00, Y00, X10, Y10);
                double l1 = Dist(X01, Y01, X11, Y11);
                double max = Math.Max(l0, l1);
                // Max is 0 only when both edges have zero length, and then 0 is returned instead
                // of dividing by zero.
                return !(max <= 0) ? Math.Min(l0, l1) / max : 0;
            }

            /// <summary>v 方向の対辺（pt0-pt3 と pt1-pt2）の短/長（<see cref="EdgeLengthRatioU"/> と対称）。</summary>
            public double EdgeLengthRatioV()
            {
                // Compares the side edges pt0-pt3 and pt1-pt2.
                double l0 = Dist(X00, Y00, X01, Y01);
                double l1 = Dist(X10, Y10, X11, Y11);
                double max = Math.Max(l0, l1);
                return !(max <= 0) ? Math.Min(l0, l1) / max : 0;
            }

            /// <summary>固定 v の線と v 方向の両側辺とが作る角度（0〜90度）の小さい方。</summary>
            public double SpanSupportAngleDegAtV(double v)
            {
                // The iso-v line's direction is compared with both side edges. A rectangle gives
                // 90 at any v, and the value falls as the quad skews.
                var line = SpanLineAtV(v);
                double dx = line.to.x - line.from.x;
                double dy = line.to.y - line.from.y;
                double a0 = VecAngleDeg(dx, dy, X01 - X00, Y01 - Y00);
                double a1 = VecAngleDeg(dx, dy, X11 - X10, Y11 - Y10);
                return Math.Min(a0, a1);
            }

            /// <summary>固定 u の線と u 方向の両辺とが作る角度（0〜90度）の小さい方（<see cref="SpanSupportAngleDegAtV"/> と双対）。</summary>
            public double SpanSupportAngleDegAtU(double u)
            {
                // Compares the iso-u line with the bottom edge pt0-pt1 and the top edge pt3-pt2.
                var line = SpanLineAtU(u);
                double dx = line.to.x - line.from.x;
                double dy = line.to.y - line.from.y;
                double a0 = VecAngleDeg(dx, dy, X10 - X00, Y10 - Y00);
                double a1 = VecAngleDeg(dx, dy, X11 - X01, Y11 - Y01);
                return Math.Min(a0, a1);
            }

            /// <summary>
            /// Angle at p between the rays to q and to r.
            /// </summary>
            private static double AngleDeg(double px, double py, double qx, double qy, double rx, double ry)
                => VecAngleDegRaw(qx - px, qy - py, rx - px, ry - py);

            private static double VecAngleDegRaw(double ax, double ay, double bx, double by)
            {
                double la = Math.Sqrt(ax * ax + ay * ay);
                double lb = Math.Sqrt(bx * bx + by * by);
                // A zero-length vector has no direction, so 0 is returned instead of dividing by
                // zero.
                if (la <= 0 || lb <= 0) return 0;
                double c = (ax * bx + ay * by) / (la * lb);
                // Rounding can push the cosine slightly past ±1, where Math.Acos would return NaN.
                if (c > 1) c = 1; else if (c < -1) c = -1;
                return Math.Acos(c) * 180.0 / Math.PI;
            }

            /// <summary>向きは ±方向で同意味のため、0〜90度に畳み込む。</summary>
            private static double VecAngleDeg(double ax, double ay, double bx, double by)
            {
                // Example: a raw angle of 120 degrees becomes 60.
                double raw = VecAngleDegRaw(ax, ay, bx, by);
                return raw > 90 ? 180 - raw : raw;
            }

            private static double Dist(double ax, double ay, double bx, double by)
                => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));

            /// <summary>
            /// The z-component of (b−a)×(c−b), which is positive for a left turn when y points up.
            /// </summary>
            private static double Cross(double ax, double ay, double bx, double by, double cx, double cy)
                => (bx - ax) * (cy - by) - (by - ay) * (cx - bx);
        }
    }
}
