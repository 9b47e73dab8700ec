/*
 * Validates per-node offsets on a rectangular axis grid and reports each problem as a Finding that
 * carries a rule id, an error/warning flag, a location, and a message key with format arguments.
 * EvaluateAll lazily chains three passes in a fixed order: entry checks on the raw node rows, then
 * geometry checks on the offset grid, then quality checks on caller-supplied areas. Each pass that
 * needs geometry builds its own offset map from rows whose two labels resolve on the axes, and
 * drops near-zero offsets from that map. Indexes become actual coordinates as axis position plus
 * offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.Core.Validation
{
    /// <summary>
    /// GridNode 节点偏移规则 —— 纯逻辑内核（framework-less，可单测）。
    /// 校验规则：
    ///   V-N1  整体顺序保持    （错误）
    ///   V-N2  Voxel 凸性      （仅被 Area 引用的 Bay → 错误，否则警告）
    ///   V-N3  Area 边直线度    （错误）
    ///   V-N4  节点悬空        （错误）
    ///   V-N5  节点重复        （错误）
    ///   V-N6  偏移过大 / 域非法（错误 / 警告 ×2）
    ///   V-N7  近距节点        （警告）
    ///   V-N8  等差检查        （警告；等差线优先 NodeMarkers，[NodeMakers] 拼写为历史遗留）
    ///   V-N9  零偏移诊断      （警告）
    ///   V-Q1  Q-VoxelArea 最小内角 45°（警告）
    ///   V-Q2  Q-VoxelQuad 扫掠夹角 30°（警告）
    ///   V-Q3  Q-VoxelQuad 条带比 0.5（警告）
    /// 调用方（GridNodeRuleSet.cs）负责把真实数据（NodeMarkers 条目、Voxel、Area）转换成
    /// <see cref="Model"/>；本类不引用任何 BuildingData 类型。
    /// </summary>
    public static class GridNodeRuleCore
    {
        // ------------------------------------------------------------------
        // 阈值常量
        // ------------------------------------------------------------------
        public const double ProximityThreshold = 100.0;     // V-N7 近距节点（mm）
        public const double EdgeStraightTolerance = 1.0;    // V-N3 边直线度内任意点偏离（mm）
        /// <summary>
        /// Shared tolerance: an offset component whose absolute value is at most 1e-9 counts as
        /// zero (V-N9 and the offset map), and two offsets that differ by at most 1e-9 per
        /// component count as equal (V-N8).
        /// </summary>
        public const double OffsetEpsilon = 1e-9;           // V-N8 / 零偏移诊断数值容差
        /// <summary>
        /// The quality thresholds are compared with strict less-than, so a value of exactly 45°,
        /// 30° or 0.5 does not warn.
        /// </summary>
        public const double QualityMinInteriorAngleDeg = 45.0; // V-Q1
        public const double QualitySupportAngleDeg = 30.0;     // V-Q2
        public const double QualityStripRatioMin = 0.5;        // V-Q3

        /// <summary>运行全部规则（EvaluateEntries + EvaluateGeometry + EvaluateQuality）。</summary>
        public static IEnumerable<Finding> EvaluateAll(Model m)
        {
            // Because this is an iterator, the null check and all work run only when the caller
            // enumerates; a null model yields an empty sequence instead of throwing.
            if (m == null)
            {
                yield break;
            }

            // Entry findings come first, then geometry, then quality. Each sub-pass is lazy as
            // well, so a caller that stops enumerating early never runs the later passes.
            foreach (var f in EvaluateEntries(m))
            {
                yield return f;
            }

            foreach (var f in EvaluateGeometry(m))
            {
                yield return f;
            }

            foreach (var f in EvaluateQuality(m))
            {
                yield return f;
            }
        }

        /// <summary>
        /// 设定值校验（不依赖网格几何）：V-N4 悬空 / V-N5 重复 / V-N6 数值非法与偏移过大 /
        /// V-N9 零偏移诊断 / V-N8 等差线 Lint。
        /// </summary>
        public static IEnumerable<Finding> EvaluateEntries(Model m)
        {
            // A null or empty node list yields nothing at all, not even V-N8 lint, because the
            // lint reads offsets built from these same rows.
            if (m == null || m.Nodes == null)
            {
                yield break;
            }

            if (m.Nodes.Count == 0)
            {
                yield break;
            }

            // Extent is the span of axis positions; for example, X positions 0..12000 give 12000.
            // With fewer than two lines it stays 0, which turns off the offset-too-large warning
            // for that axis below.
            double xExtent = m.X.Count >= 2 ? m.X.MaxPosition - m.X.MinPosition : 0.0;
            double yExtent = m.Y.Count >= 2 ? m.Y.MaxPosition - m.Y.MinPosition : 0.0;

            // Holds node keys already accepted, so the second and later rows for the same label
            // pair become V-N5 duplicates; the comparison ignores case.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var n in m.Nodes)
            {
                if (n == null)
                {
                    continue;
                }

                string key = MB_GridGeometry.ComposeNodeKey(n.XLabel, n.YLabel);

                // 数值合法性（NaN / Infinity）。
                if (double.IsNaN(n.OffsetX) || double.IsInfinity(n.OffsetX)
                    || double.IsNaN(n.OffsetY) || double.IsInfinity(n.OffsetY))
                {
                    // A non-finite offset is reported once as an error, and the row then skips
                    // every later check in this loop, including the label and duplicate checks.
                    yield return Error("V-N6", n.Location, "rule.gridnode.invalid_number", key);
                    continue;
                }

                // A label counts as resolved only if it is non-blank and its trimmed form is found
                // on the axis; a label made only of spaces is dangling.
                bool xOk = !string.IsNullOrWhiteSpace(n.XLabel) && m.X.TryGetIndex(n.XLabel.Trim(), out _);
                bool yOk = !string.IsNullOrWhiteSpace(n.YLabel) && m.Y.TryGetIndex(n.YLabel.Trim(), out _);

                if (!xOk)
                {
                    // Each unresolved side gets its own V-N4 error, so a row with both labels
                    // wrong gives two findings; a null label is reported as an empty argument.
                    yield return Error("V-N4", n.Location, "rule.gridnode.dangling_label", n.XLabel ?? string.Empty);
                }
                if (!yOk)
                {
                    yield return Error("V-N4", n.Location, "rule.gridnode.dangling_label", n.YLabel ?? string.Empty);
                }
                // A row with any dangling label stops here. It is not registered as seen and is
                // not checked for zero or oversized offsets.
                if (!xOk || !yOk)
                {
                    continue;
                }

                // 重复节点。
                if (!seen.Add(key))
                {
                    // Only the repeat is reported. The first row for the key keeps its zero and
                    // extent checks, while the repeat skips them.
                    yield return Error("V-N5", n.Location, "rule.gridnode.duplicate_node", key);
                    continue;
                }

                // 零偏移诊断：零偏移不影响铺设，仅提示。
                if (Math.Abs(n.OffsetX) <= OffsetEpsilon && Math.Abs(n.OffsetY) <= OffsetEpsilon)
                {
                    // A zero-offset row is still valid and still reaches the extent checks below,
                    // which it cannot trigger.
                    yield return Warning("V-N9", n.Location, "rule.gridnode.zero_row", key);
                }

                // 偏移过大：> 网格域 extent → Warning（Offset_X 与 Offset_Y 分别检查）。
                if (xExtent > 0 && Math.Abs(n.OffsetX) > xExtent)
                {
                    // The test uses the absolute offset, so -13000 against an extent of 12000
                    // warns just as +13000 does. The arguments are key, column name, raw offset
                    // and extent.
                    yield return Warning("V-N6", n.Location, "rule.gridnode.offset_exceeds_axis", key, "Offset_X", n.OffsetX, xExtent);
                }
                if (yExtent > 0 && Math.Abs(n.OffsetY) > yExtent)
                {
                    yield return Warning("V-N6", n.Location, "rule.gridnode.offset_exceeds_axis", key, "Offset_Y", n.OffsetY, yExtent);
                }
            }

            // 等差线 Lint（V-N8）。
            foreach (var f in EvaluateUniformAxisLint(m))
            {
                // V-N8 lint findings come after all per-row findings and are computed from the
                // offset map, not from row order.
                yield return f;
            }
        }

        /// <summary>
        /// 几何规则（V-N1 / V-N3 / V-N2 / V-N7）。需要网格轴线，外加可选的 Voxel 与 Area 数据。
        /// 无网格（X/Y 为空）时自动跳过。
        /// </summary>
        public static IEnumerable<Finding> EvaluateGeometry(Model m)
        {
            // Without at least one line on each axis there is no grid node, so all geometry rules
            // are skipped.
            if (m == null || m.X.Count == 0 || m.Y.Count == 0)
            {
                yield break;
            }

            // With no non-zero offset on a resolved node, every actual coordinate equals its axis
            // position, and the pass returns nothing.
            var map = BuildValidOffsetMap(m);
            if (map.Count == 0)
            {
                yield break;
            }

            // V-N1 整体单调性：每条轴线上偏移后的实际坐标必须沿轴向严格递增。
            for (int yi = 0; yi < m.Y.Count; yi++)
            {
                // Along each Y line, adjacent nodes are compared by actual X, and a difference of
                // zero also counts as a violation. For example, positions 0 and 6000 with an
                // Offset_X of -6500 on the second node give -500, which yields one error whose
                // last argument is -500.
                for (int xi = 1; xi < m.X.Count; xi++)
                {
                    double prev = ActualX(m, map, xi - 1, yi);
                    double cur = ActualX(m, map, xi, yi);
                    if (cur - prev <= 0.0)
                    {
                        yield return Error(
                            "V-N1",
                            "Grids[" + m.Y.Labels[yi] + "]",
                            "rule.gridnode.order_violation",
                            m.Y.Labels[yi],
                            m.X.Labels[xi - 1],
                            m.X.Labels[xi],
                            Math.Round(cur - prev, 3));
                    }
                }
            }

            // Same check transposed: along each X line, adjacent nodes must have strictly
            // increasing actual Y.
            for (int xi = 0; xi < m.X.Count; xi++)
            {
                for (int yi = 1; yi < m.Y.Count; yi++)
                {
                    double prev = ActualY(m, map, xi, yi - 1);
                    double cur = ActualY(m, map, xi, yi);
                    if (cur - prev <= 0.0)
                    {
                        yield return Error(
                            "V-N1",
                            "Grids[" + m.X.Labels[xi] + "]",
                            "rule.gridnode.order_violation",
                            m.X.Labels[xi],
                            m.Y.Labels[yi - 1],
                            m.Y.Labels[yi],
                            Math.Round(cur - prev, 3));
                    }
                }
            }

            // V-N2 Voxel 凸性：偏移过的 Bay 必须严格凸。被 Area 引用的 Bay 严重度 = 错误，否则警告；
            // 仅检查偏移节点触达的 Bay（未偏移的 Bay 的边不可能被偏移改变）。
            for (int xi = 0; xi < m.X.Count - 1; xi++)
            {
                for (int yi = 0; yi < m.Y.Count - 1; yi++)
                {
                    // A bay is the cell from corner (xi,yi) to corner (xi+1,yi+1). Bays whose four
                    // corners all lack a non-zero offset are skipped, since those corners sit on
                    // the axis positions.
                    if (!BayTouchesOffset(m, map, xi, yi))
                    {
                        continue;
                    }

                    // The corners are passed in the order (xi,yi), (xi+1,yi), (xi+1,yi+1),
                    // (xi,yi+1), which walks the cell's perimeter.
                    var quad = BayQuad(m, map, xi, yi);
                    if (!quad.IsStrictlyConvex())
                    {
                        // The bay code joins the lower-left labels and the upper-right labels with
                        // a dash.
                        string bayCode = $"{m.X.Labels[xi]}{m.Y.Labels[yi]}-{m.X.Labels[xi + 1]}{m.Y.Labels[yi + 1]}";
                        // Severity depends on the caller-supplied ReferencedBays set, keyed by the
                        // bay's lower-left index pair. That is why this finding is built inline
                        // rather than through Error or Warning.
                        bool referenced = m.ReferencedBays.Contains((xi, yi));
                        yield return new Finding
                        {
                            RuleId = "V-N2",
                            IsError = referenced,
                            Location = "Bay[" + bayCode + "]",
                            MessageKey = "rule.gridnode.nonconvex_bay",
                            Args = new object[] { bayCode }
                        };
                    }
                }
            }

            // V-N3 Area 边直线度：多 Bay Area 的四条边分别检查。
            foreach (var area in m.MultiBayAreas ?? new List<(int X0, int Y0, int X1, int Y1, string Location)>())
            {
                // A null area list counts as empty. Each area is checked on its two X-direction
                // edges (at Y0 and at Y1) and its two Y-direction edges (at X0 and at X1); each
                // edge can yield one error per bent intermediate node.
                foreach (var f in CheckEdgeStraight(m, map, area.Location, horizontal: true, i0: area.X0, i1: area.X1, fixedIndex: area.Y0))
                {
                    yield return f;
                }
                foreach (var f in CheckEdgeStraight(m, map, area.Location, horizontal: true, i0: area.X0, i1: area.X1, fixedIndex: area.Y1))
                {
                    yield return f;
                }
                foreach (var f in CheckEdgeStraight(m, map, area.Location, horizontal: false, i0: area.Y0, i1: area.Y1, fixedIndex: area.X0))
                {
                    yield return f;
                }
                foreach (var f in CheckEdgeStraight(m, map, area.Location, horizontal: false, i0: area.Y0, i1: area.Y1, fixedIndex: area.X1))
                {
                    yield return f;
                }
            }

            // V-N7 近距节点：任意两节点偏移后实际坐标间距 < 100mm（只报首对，附总计数）。
            Finding nearFor = null;
            // Only the first close pair found becomes a finding; the count of all close pairs
            // accumulates alongside it.
            int nearTotal = 0;
            // Every grid intersection is compared, offset or not, so two axis lines closer than
            // 100 mm also count. The work grows with the square of this node count.
            int totalNodes = m.X.Count * m.Y.Count;
            for (int a = 0; a < totalNodes; a++)
            {
                // Flat index a decodes to X index a / Y.Count and Y index a % Y.Count; for
                // example, with 3 Y lines, a = 4 is node (1,1). Index b starts at a + 1, so each
                // unordered pair is visited once.
                int axi = a / m.Y.Count;
                int ayj = a % m.Y.Count;
                double ax = ActualX(m, map, axi, ayj);
                double ay = ActualY(m, map, axi, ayj);
                for (int b = a + 1; b < totalNodes; b++)
                {
                    int bxi = b / m.Y.Count;
                    int byj = b % m.Y.Count;
                    double bx = ActualX(m, map, bxi, byj);
                    double by = ActualY(m, map, bxi, byj);
                    double dist = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                    // Exactly 100 mm is not close; only strictly smaller distances count.
                    if (dist >= ProximityThreshold)
                    {
                        continue;
                    }

                    nearTotal++;
                    if (nearFor == null)
                    {
                        // The last argument is a placeholder 0 that is overwritten with the final
                        // pair count once the scan ends.
                        nearFor = Warning(
                            "V-N7",
                            "Grid_Nodes",
                            "rule.gridnode.near_nodes",
                            MB_GridGeometry.ComposeNodeKey(m.X.Labels[axi], m.Y.Labels[ayj]),
                            MB_GridGeometry.ComposeNodeKey(m.X.Labels[bxi], m.Y.Labels[byj]),
                            Math.Round(dist, 1),
                            0);
                    }
                }
            }
            if (nearFor != null)
            {
                // This writes the total into that last slot. Args is the params array stored by
                // Warning, so the yielded finding carries the count.
                nearFor.Args[nearFor.Args.Length - 1] = nearTotal;
                yield return nearFor;
            }
        }

        /// <summary>
        /// 质量警告规则（V-Q1 / V-Q2 / V-Q3，均 Warning）。只检查至少一个角点偏移过的 Voxel，
        /// 未偏移的轴网自身即满足验收标准。
        /// </summary>
        public static IEnumerable<Finding> EvaluateQuality(Model m)
        {
            // Quality checks need both axes and at least one area. Like the geometry pass, they
            // also end early when no node has a real offset.
            if (m == null || m.QualityAreas == null || m.QualityAreas.Count == 0 || m.X.Count == 0 || m.Y.Count == 0)
            {
                yield break;
            }

            var map = BuildValidOffsetMap(m);
            if (map.Count == 0)
            {
                yield break;
            }

            foreach (var area in m.QualityAreas)
            {
                // Areas with no offset corner are skipped. Only the four outer corners are tested,
                // so an offset node strictly inside a multi-bay area does not trigger these
                // checks.
                if (area == null || !CornerTouchesOffset(m, map, area))
                {
                    continue;
                }

                // The quad is built by the shared geometry helper from the area's corner indexes
                // and the same offset map.
                var quad = MB_GridGeometry.BuildAreaQuad(m.X, m.Y, map, area.X0, area.Y0, area.X1, area.Y1);
                // A quad that is not strictly convex gets no quality warnings at all; the angle
                // and ratio measures are taken only on strictly convex shapes.
                if (!quad.IsStrictlyConvex())
                {
                    continue;
                }

                // V-Q1 最小内角 < 45°
                double minAngle = quad.MinInteriorAngleDeg();
                if (minAngle < QualityMinInteriorAngleDeg)
                {
                    yield return Warning(
                        "V-Q1",
                        area.Location,
                        "rule.gridnode.q_min_angle",
                        area.AreaCode,
                        Math.Round(minAngle, 1));
                }

                // V-Q1 applies to every touched convex area, but V-Q2 and V-Q3 also require beams
                // and at least one division.
                if (!area.HasBeams || area.Division < 1)
                {
                    continue;
                }

                // V-Q2 扫掠夹角 < 30°（BeamsSpanU 取 V 向，否则取 U 向；取各划分处最差值）
                double minSupport = double.MaxValue;
                // The loop samples evenly spaced interior positions t = k / (Division + 1) and
                // keeps the smallest angle; for example, Division 3 gives 0.25, 0.5 and 0.75.
                // minSupport starts at double.MaxValue, so the first sample always replaces it.
                for (int divisionIndex = 1; divisionIndex <= area.Division; divisionIndex++)
                {
                    double t = (double)divisionIndex / (area.Division + 1);
                    // When BeamsSpanU is true, the angle is measured at V positions; otherwise it
                    // is measured at U positions.
                    double angle = area.BeamsSpanU
                        ? quad.SpanSupportAngleDegAtV(t)
                        : quad.SpanSupportAngleDegAtU(t);
                    if (angle < minSupport)
                    {
                        minSupport = angle;
                    }
                }

                if (minSupport < QualitySupportAngleDeg)
                {
                    yield return Warning(
                        "V-Q2",
                        area.Location,
                        "rule.gridnode.q_support_angle",
                        area.AreaCode,
                        Math.Round(minSupport, 1));
                }

                // V-Q3 条带比 < 0.5（边长度比）
                double ratio = area.BeamsSpanU
                    ? quad.EdgeLengthRatioV()
                    : quad.EdgeLengthRatioU();
                // V-Q3 uses the same BeamsSpanU switch to choose between the V and U edge-length
                // ratios, and reports the ratio rounded to two decimals.
                if (ratio < QualityStripRatioMin)
                {
                    yield return Warning(
                        "V-Q3",
                        area.Location,
                        "rule.gridnode.q_strip_ratio",
                        area.AreaCode,
                        Math.Round(ratio, 2));
                }
            }
        }

        /// <summary>
        /// Returns true if any of the area's four corner nodes has a non-zero offset in the map.
        /// The corner indexes go straight into the label lists, so they must be in range.
        /// </summary>
        private static bool CornerTouchesOffset(
            Model m,
            Dictionary<string, (double OffsetX, double OffsetY)> map,
            QualityArea a)
        {
            return map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[a.X0], m.Y.Labels[a.Y0]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[a.X1], m.Y.Labels[a.Y0]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[a.X1], m.Y.Labels[a.Y1]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[a.X0], m.Y.Labels[a.Y1]));
        }

        // ==================================================================
        // 内部工具
        // ==================================================================

        private static Dictionary<string, (double, double)> BuildValidOffsetMap(Model m)
        {
            // Keeps only rows whose two labels are non-blank and resolve on their axis after
            // trimming, which is the same test V-N4 uses in EvaluateEntries.
            var triples = m.Nodes?
                .Where(n => n != null
                    && !string.IsNullOrWhiteSpace(n.XLabel)
                    && m.X.TryGetIndex(n.XLabel.Trim(), out _)
                    && !string.IsNullOrWhiteSpace(n.YLabel)
                    && m.Y.TryGetIndex(n.YLabel.Trim(), out _))
                .Select(n => (n.XLabel, n.YLabel, n.OffsetX, n.OffsetY));

            var map = MB_GridGeometry.BuildNodeOffsetMap(triples);

            // 本模块自身的"偏移"语义：零偏移不影响任何计算，从激活集剔除，
            // 使下游规则（V-N2/V-N7/V-Q*）只把真实偏移视为"已偏移"。
            // 零偏移的诊断仍由 EvaluateEntries 的 V-N9 负责，不在此处发出。
            foreach (var key in map.Where(kv => Math.Abs(kv.Value.Item1) <= OffsetEpsilon
                                                && Math.Abs(kv.Value.Item2) <= OffsetEpsilon).Select(kv => kv.Key).ToList())
            {
                // The keys are copied to a list first, because removing entries while enumerating
                // the dictionary itself would throw.
                map.Remove(key);
            }

            return map;
        }

        /// <summary>
        /// A node's actual X is its X axis position plus its Offset_X, or the bare position when
        /// the node has no non-zero offset; for example, position 6000 with Offset_X -500 gives
        /// 5500.
        /// </summary>
        private static double ActualX(Model m, Dictionary<string, (double, double)> map, int xi, int yj)
        {
            return m.X.Positions[xi] + (map.TryGetValue(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi], m.Y.Labels[yj]), out var off) ? off.Item1 : 0.0);
        }

        /// <summary>
        /// Mirror of ActualX for the Y coordinate, using Offset_Y.
        /// </summary>
        private static double ActualY(Model m, Dictionary<string, (double, double)> map, int xi, int yj)
        {
            return m.Y.Positions[yj] + (map.TryGetValue(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi], m.Y.Labels[yj]), out var off) ? off.Item2 : 0.0);
        }

        /// <summary>
        /// Tests the bay's four corners. Indexes xi + 1 and yj + 1 must be valid, which the
        /// geometry loop guarantees by stopping at Count - 1.
        /// </summary>
        private static bool BayTouchesOffset(Model m, Dictionary<string, (double, double)> map, int xi, int yj)
        {
            return map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi], m.Y.Labels[yj]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi + 1], m.Y.Labels[yj]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi + 1], m.Y.Labels[yj + 1]))
                || map.ContainsKey(MB_GridGeometry.ComposeNodeKey(m.X.Labels[xi], m.Y.Labels[yj + 1]));
        }

        private static MB_GridGeometry.GridQuad BayQuad(
            Model m,
            Dictionary<string, (double OffsetX, double OffsetY)> map,
            int xi,
            int yj)
        {
            return new MB_GridGeometry.GridQuad(
                ActualX(m, map, xi, yj), ActualY(m, map, xi, yj),
                ActualX(m, map, xi + 1, yj), ActualY(m, map, xi + 1, yj),
                ActualX(m, map, xi + 1, yj + 1), ActualY(m, map, xi + 1, yj + 1),
                ActualX(m, map, xi, yj + 1), ActualY(m, map, xi, yj + 1));
        }

        /// <summary>
        /// V-N3 单条边的直线度检查：边上中间节点到两端点连线的距离超过 1mm 即报错。
        /// </summary>
        private static IEnumerable<Finding> CheckEdgeStraight(
            Model m,
            Dictionary<string, (double OffsetX, double OffsetY)> map,
            string areaLocation,
            bool horizontal,
            int i0,
            int i1,
            int fixedIndex)
        {
            // The test uses the index difference, so it expects i0 to be no greater than i1.
            if (i1 - i0 < 2)
            {
                yield break; // 中间无控制点，直线度恒满足
            }

            // 取边两端实际坐标
            var (x0, y0) = ActualSeg(i0);
            // Both ends use actual offset coordinates, so moving an end node tilts the reference
            // line rather than counting as a bend.
            var (x1, y1) = ActualSeg(i1);
            string edgeCode = horizontal
                ? $"{m.X.Labels[i0]}-{m.X.Labels[i1]} ({m.Y.Labels[fixedIndex]})"
                : $"{m.Y.Labels[i0]}-{m.Y.Labels[i1]} ({m.X.Labels[fixedIndex]})";

            // Each intermediate node is measured against the segment between the two end nodes;
            // for example, ends (0,0) and (12000,0) with a middle node at (6000,2) give 2 mm,
            // which yields one error.
            for (int step = i0 + 1; step < i1; step++)
            {
                var (px, py) = ActualSeg(step);
                double distance = DistancePointToSegment(px, py, x0, y0, x1, y1);
                if (distance <= EdgeStraightTolerance)
                {
                    continue;
                }

                string nodeKey = horizontal
                    ? MB_GridGeometry.ComposeNodeKey(m.X.Labels[step], m.Y.Labels[fixedIndex])
                    : MB_GridGeometry.ComposeNodeKey(m.X.Labels[fixedIndex], m.Y.Labels[step]);
                // Each offending node gets its own error, located at the area, with the distance
                // rounded to 0.01 mm.
                yield return Error(
                    "V-N3",
                    areaLocation,
                    "rule.gridnode.edge_not_straight",
                    edgeCode,
                    nodeKey,
                    Math.Round(distance, 2));
            }

            (double, double) ActualSeg(int i)
            {
                // The local function reads horizontal, fixedIndex, m and map from the enclosing
                // call. When horizontal is true it walks X indexes along Y line fixedIndex;
                // otherwise it walks Y indexes along X line fixedIndex.
                return horizontal
                    ? (ActualX(m, map, i, fixedIndex), ActualY(m, map, i, fixedIndex))
                    : (ActualX(m, map, fixedIndex, i), ActualY(m, map, fixedIndex, i));
            }
        }

        /// <summary>
        /// Projects the point onto the line through a and b, clamps the projection parameter to
        /// [0,1] so the closest point stays on the segment, and returns the Euclidean distance to
        /// that point.
        /// </summary>
        private static double DistancePointToSegment(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax;
            double dy = by - ay;
            double lenSq = dx * dx + dy * dy;
            // When the segment's ends coincide, the result falls back to the distance from the
            // point to that end.
            if (lenSq <= 0.0)
            {
                return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
            }

            double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
            // Example: a=(0,0), b=(10,0), p=(15,3) gives t=1.5, which is clamped to 1, so the
            // closest point is (10,0) and the distance is about 5.83.
            if (t < 0.0)
            {
                t = 0.0;
            }
            else if (t > 1.0)
            {
                t = 1.0;
            }

            double cx = ax + t * dx;
            double cy = ay + t * dy;
            return Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        }

        // ==================================================================
        // V-N8 等差检查 Lint
        // ==================================================================

        private static IEnumerable<Finding> EvaluateUniformAxisLint(Model m)
        {
            // The lint also reads the non-zero offset map, so a line whose nodes all have zero
            // offset is never flagged.
            var map = BuildValidOffsetMap(m);
            if (map.Count == 0)
            {
                yield break;
            }

            // 整条轴线上每个节点都有偏移且偏移向量恒等 → 等差线
            for (int yj = 0; yj < m.Y.Count; yj++)
            {
                // A line must contain at least two nodes to be reported; with only one X line no
                // horizontal line qualifies, so the loop stops at once.
                if (m.X.Count < 2)
                {
                    break;
                }

                if (TryUniformLine(m, map, horizontal: true, lineIndex: yj, out _))
                {
                    yield return Warning(
                        "V-N8",
                        "Grids[" + m.Y.Labels[yj] + "]",
                        "rule.gridnode.uniform_axis",
                        m.Y.Labels[yj]);
                }
            }
            for (int xi = 0; xi < m.X.Count; xi++)
            {
                // Same rule for vertical lines: fewer than two Y lines means no vertical line is
                // reported.
                if (m.Y.Count < 2)
                {
                    break;
                }

                if (TryUniformLine(m, map, horizontal: false, lineIndex: xi, out _))
                {
                    yield return Warning(
                        "V-N8",
                        "Grids[" + m.X.Labels[xi] + "]",
                        "rule.gridnode.uniform_axis",
                        m.X.Labels[xi]);
                }
            }
        }

        /// <summary>
        /// Returns true only if every node on the line has a non-zero map entry and all entries
        /// equal the first within OffsetEpsilon per component. The first offset is passed back
        /// through offset, which the callers here discard.
        /// </summary>
        private static bool TryUniformLine(
            Model m,
            Dictionary<string, (double, double)> map,
            bool horizontal,
            int lineIndex,
            out (double OffsetX, double OffsetY) offset)
        {
            offset = (0.0, 0.0);
            int total = horizontal ? m.X.Count : m.Y.Count;
            for (int i = 0; i < total; i++)
            {
                string key = horizontal
                    ? MB_GridGeometry.ComposeNodeKey(m.X.Labels[i], m.Y.Labels[lineIndex])
                    : MB_GridGeometry.ComposeNodeKey(m.X.Labels[lineIndex], m.Y.Labels[i]);
                // A single node without an entry, including one whose zero offset was removed from
                // the map, makes the line non-uniform.
                if (!map.TryGetValue(key, out var current))
                {
                    return false;
                }

                // The first node sets the reference, and later nodes are compared against it, not
                // against their neighbour.
                if (i == 0)
                {
                    offset = current;
                }
                else if (Math.Abs(current.Item1 - offset.OffsetX) > OffsetEpsilon
                         || Math.Abs(current.Item2 - offset.OffsetY) > OffsetEpsilon)
                {
                    return false;
                }
            }

            return true;
        }

        // ==================================================================
        // Finding 工厂
        // ==================================================================

        private static Finding Error(string ruleId, string location, string key, params object[] args)
        {
            // Both factories store the params array itself as Args, which is what lets V-N7 patch
            // its last argument in place.
            return new Finding { RuleId = ruleId, IsError = true, Location = location, MessageKey = key, Args = args };
        }

        private static Finding Warning(string ruleId, string location, string key, params object[] args)
        {
            return new Finding { RuleId = ruleId, IsError = false, Location = location, MessageKey = key, Args = args };
        }

        // ==================================================================
        // 公开 DTO（调用方装配；内核不做输入校验）
        // ==================================================================

        /// <summary>一条节点设定（调用方按「等差线优先 NodeMarkers / 整表协议 NodeMakers」装配）。</summary>
        public sealed class NodeEntry
        {
            /// <summary>
            /// Labels are raw text; the rules trim them for axis lookup and treat a blank label as
            /// dangling.
            /// </summary>
            public string XLabel;

            public string YLabel;

            /// <summary>
            /// Offsets are added to the node's axis positions and use the same units as those
            /// positions; the thresholds above are in mm.
            /// </summary>
            public double OffsetX;

            public double OffsetY;

            /// <summary>定位信息（行号或单元格地址），用于结果的 Location。</summary>
            public string Location;
        }

        /// <summary>质量规则输入（Voxel_Area 面板行）。</summary>
        public sealed class QualityArea
        {
            /// <summary>
            /// Corner indexes into the X and Y axes, given as a lower pair and an upper pair; they
            /// are used directly as list indexes.
            /// </summary>
            public int X0;
            public int Y0;
            public int X1;
            public int Y1;
            public string AreaCode;
            public string Location;

            /// <summary>是否设有梁/肋（V-Q2/V-Q3 仅在此时检查）。</summary>
            public bool HasBeams;

            /// <summary>true 时 V-Q2/V-Q3 按 V 向取值，否则按 U 向。</summary>
            public bool BeamsSpanU;

            /// <summary>单元间划分数（V-Q2 取最差值）。</summary>
            public int Division;
        }

        /// <summary>
        /// GridNode 校验内核输入模型。调用方（GridNodeRuleSet.cs）把真实数据全部转换进来。
        /// </summary>
        public sealed class Model
        {
            /// <summary>
            /// The axes supply labels, positions and label lookup. They start empty, which makes
            /// the geometry and quality passes return nothing.
            /// </summary>
            public MB_GridGeometry.AxisPositions X = new MB_GridGeometry.AxisPositions();

            public MB_GridGeometry.AxisPositions Y = new MB_GridGeometry.AxisPositions();

            /// <summary>节点设定（已由调用方按等差线优先规则装配）。</summary>
            public List<NodeEntry> Nodes = new List<NodeEntry>();

            /// <summary>"被 Area 引用"的 Voxel 集合，用于 V-N2 严重度升级。</summary>
            public HashSet<(int XIdx, int YIdx)> ReferencedBays = new HashSet<(int XIdx, int YIdx)>();

            /// <summary>
            /// 多 Bay Area（X0≠X1 或 Y0≠Y1）：V-N3 在 Area 边界上做直线度检查
            /// （X0 / Y0 / X1 / Y1 / Location）。
            /// </summary>
            public List<(int X0, int Y0, int X1, int Y1, string Location)> MultiBayAreas = new List<(int X0, int Y0, int X1, int Y1, string Location)>();

            /// <summary>Voxel 面板行（仅在至少一个角点偏移过时执行 V-Q*）。</summary>
            public List<QualityArea> QualityAreas = new List<QualityArea>();
        }

        /// <summary>单条结果。调用方的 GridNodeRuleSet 负责本地化。</summary>
        public sealed class Finding
        {
            /// <summary>
            /// Rules V-N2 and V-N6 each produce both errors and warnings, so IsError, not the rule
            /// id, decides severity.
            /// </summary>
            public string RuleId;

            /// <summary>true = 错误；false = 警告。</summary>
            public bool IsError;

            public string Location;

            /// <summary>本地化资源键（如 "rule.gridnode.offset_exceeds_axis"）。</summary>
            public string MessageKey;

            /// <summary>格式参数（顺序与资源串 {0} {1}… 对应）。</summary>
            public object[] Args;
        }
    }
}
