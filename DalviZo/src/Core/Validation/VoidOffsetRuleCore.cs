/*
 * Checks a structural grid model for unsupported slab edges, beams left between void cells,
 * columns with no attachment or support, columns standing only on void columns below, and
 * oversized or purely internal plan offsets. Each grid axis is built by BuildAxis. Area codes are
 * expanded into unit cells, and grid-aligned lines into unit edges, both as integer index pairs.
 * BuildCellStates merges the cells of each floor into one state map. EvaluateVoidRules,
 * EvaluateOffsetLimits and EvaluateInternalOffsetRule each return their own list of Finding
 * objects, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalviZo.Core.Validation
{
    /// <summary>
    /// 挖空与位置校验纯逻辑（V 系列）。
    ///
    /// 校验对象：
    ///   V-VOID-1  非挖空楼板区域边界上未留支撑（主梁/墙）
    ///   V-VOID-2  两侧均为挖空格单元的主梁
    ///   V-VOID-3  未与梁/墙/支撑/基础相连且周围无覆盖楼板或筏板的柱
    ///   V-VOID-4  下层同位置仅有挖空柱且本层无梁相连的柱
    ///   V-OFF-1   偏移量 ≥ 相邻网格间距的 50%
    ///   V-OFF-2   偏移量 > 相邻网格间距的 25% 或 > 1000 mm 建议上限
    ///   V-OFF-3   完全位于已覆盖楼板区域内的带偏移构件
    ///
    /// 本文件无 Rhino/GH 依赖。
    /// </summary>
    public static class VoidOffsetRuleCore
    {
        /// <summary>
        /// Absolute offset in the same units as the spans. Any component above this raises V-OFF-2
        /// even when no usable neighbouring span exists.
        /// </summary>
        public const double OffsetAbsoluteWarningLimit = 1000d;
        /// <summary>
        /// Offset components whose magnitude is at or below this are treated as zero and never
        /// checked.
        /// </summary>
        public const double OffsetEpsilon = 1e-06;

        // ============================ 输入类型 ============================

        /// <summary>网格轴：按自然序排列的标签、对应的间距值及标签 → 序号索引。</summary>
        public sealed class GridAxis
        {
            /// <summary>
            /// Labels held in natural order, so the position of a label in this list is its grid
            /// index.
            /// </summary>
            public List<string> Labels { get; } = new List<string>();
            /// <summary>
            /// Spans[i] is read by CheckAxisComponent as the span between label i-1 and label i.
            /// Spans[0] is therefore never used as a span.
            /// </summary>
            public List<double> Spans { get; } = new List<double>();
            /// <summary>
            /// Lookup ignores case, so "x1" and "X1" resolve to the same index and count as
            /// duplicates in BuildAxis.
            /// </summary>
            public Dictionary<string, int> Index { get; } =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);          // 标签 → 序号

            /// <summary>
            /// n labels give n-1 cells along this axis, so rules need Count of at least 2.
            /// </summary>
            public int Count => Labels.Count;
        }

        /// <summary>楼板区域（Area 键如 "X0Y0-X6Y2"）及是否挖空。</summary>
        public sealed class AreaInput
        {
            public string Floor;
            /// <summary>
            /// Parsed by TryParseAreaCode. Only codes of the form
            /// X&lt;digits&gt;Y&lt;digits&gt;-X&lt;digits&gt;Y&lt;digits&gt; yield cells.
            /// </summary>
            public string AreaCode;
            /// <summary>
            /// A void area marks its cells VoidDeclared, which a covering area on the same floor
            /// overrides.
            /// </summary>
            public bool IsVoid;
            public string Location;
        }

        /// <summary>线状构件（主梁 / 墙 / 支撑 / 条形基础）。</summary>
        public sealed class LineInput
        {
            public string Floor;
            /// <summary>
            /// An intersection string "X..-Y.." that is split by TrySplitIntersection.
            /// </summary>
            public string StartGrid;
            public string EndGrid;
            public bool IsVoid;
            public string Location;
            /// <summary>存在平面偏移（V-OFF-3 用）。</summary>
            public bool HasPlanOffset;
        }

        /// <summary>点状构件（柱 / 独立基础）：节点即相交点。</summary>
        public sealed class NodeInput
        {
            public string Floor;
            /// <summary>
            /// Resolved through the X and Y axis indexes. If either label is unknown, the node is
            /// skipped by every rule.
            /// </summary>
            public string Intersection;              // "X{i}-Y{j}"
            public bool IsVoid;
            public string Location;
            public bool HasPlanOffset;
        }

        /// <summary>一条偏移参数。</summary>
        public sealed class OffsetInput
        {
            public string Location;
            /// <summary>目标相交点（"X{i}-Y{j}"）。</summary>
            public string Intersection;
            /// <summary>X 轴方向偏移。</summary>
            public double OffsetX;
            /// <summary>Y 轴方向偏移。</summary>
            public double OffsetY;
            /// <summary>
            /// Combined with "_X" or "_Y" to name the offending field in V-OFF findings, for
            /// example "Offset_X".
            /// </summary>
            public string FieldPrefix = "Offset";
        }

        /// <summary>本文件规则的输入全貌。</summary>
        public sealed class Model
        {
            /// <summary>
            /// Both axes must be built by BuildAxis before evaluation, because every rule resolves
            /// labels through their Index dictionaries.
            /// </summary>
            public GridAxis X = new GridAxis();
            public GridAxis Y = new GridAxis();
            /// <summary>楼层标签，自下而上（B1 ... R1）。</summary>
            public List<string> FloorsBottomUp = new List<string>();

            /// <summary>
            /// Supplies slab coverage for V-VOID-1 boundaries and for the cell states used by
            /// V-VOID-2, V-VOID-3 and V-OFF-3.
            /// </summary>
            public List<AreaInput> Areas = new List<AreaInput>();
            public List<LineInput> MainBeams = new List<LineInput>();
            public List<LineInput> Walls = new List<LineInput>();
            public List<LineInput> Braces = new List<LineInput>();
            /// <summary>
            /// Columns are read by V-VOID-3, V-VOID-4 and V-OFF-3, with different filters in each.
            /// </summary>
            public List<NodeInput> Columns = new List<NodeInput>();

            // V-VOID-3 支撑源：同层基础
            public List<NodeInput> FoundationNodes = new List<NodeInput>();
            /// <summary>
            /// Strip foundations support every grid node they pass through, not just their end
            /// nodes.
            /// </summary>
            public List<LineInput> StripFoundations = new List<LineInput>();
            /// <summary>
            /// Mat cells are kept separate from Areas and count only as support for V-VOID-3.
            /// </summary>
            public List<AreaInput> MatFoundations = new List<AreaInput>();
        }

        /// <summary>单条发现。</summary>
        public sealed class Finding
        {
            public string RuleId;
            public bool IsError;              // 各规则已内置严重度
            public string Location;
            public string MessageKey;
            /// <summary>
            /// Positional message arguments; their order differs per rule and must match the
            /// message key.
            /// </summary>
            public object[] Args;
        }

        /// <summary>格单元（Xi, Yi 为下界网格序号）。</summary>
        public readonly struct Cell : IEquatable<Cell>
        {
            /// <summary>
            /// Xi and Yi are the lower-left grid indices, so cell (i,j) spans labels i..i+1 and
            /// j..j+1.
            /// </summary>
            public readonly int Xi;
            public readonly int Yi;

            public Cell(int xi, int yi)
            {
                Xi = xi;
                Yi = yi;
            }

            public bool Equals(Cell o) => Xi == o.Xi && Yi == o.Yi;

            public override bool Equals(object o) => o is Cell c && Equals(c);

            /// <summary>
            /// Cells are used as keys in dictionaries and hash sets, so this must stay consistent
            /// with Equals.
            /// </summary>
            public override int GetHashCode() => Xi * 397 ^ Yi;
        }

        /// <summary>单位边：Horizontal 时连接 (Xi,Yi) 与 (Xi+1,Yi)，否则连接 (Xi,Yi) 与 (Xi,Yi+1)。</summary>
        public readonly struct Edge : IEquatable<Edge>
        {
            /// <summary>
            /// The flag and the two indices together identify one unit grid segment. (0,1)
            /// horizontal and (0,1) vertical are different edges.
            /// </summary>
            public readonly bool Horizontal;
            public readonly int Xi;
            public readonly int Yi;

            public Edge(bool horizontal, int xi, int yi)
            {
                Horizontal = horizontal;
                Xi = xi;
                Yi = yi;
            }

            public bool Equals(Edge o) => Horizontal == o.Horizontal && Xi == o.Xi && Yi == o.Yi;

            public override bool Equals(object o) => o is Edge e && Equals(e);

            /// <summary>
            /// Mixes all three fields so that horizontal and vertical edges at the same node hash
            /// differently in most cases.
            /// </summary>
            public override int GetHashCode() => (Horizontal ? 1 : 0) * 1000003 ^ Xi * 397 ^ Yi;
        }

        /// <summary>
        /// 格单元状态；同层重叠时取较大值（Covered 优先于 VoidDeclared）。
        /// </summary>
        public enum CellState { Absent = 0, VoidDeclared = 1, Covered = 2 }

        // ============================ 入口 ============================

        /// <summary>由 (标签, 间距) 列表按自然序建立网格轴；重复标签只取第一个。</summary>
        public static GridAxis BuildAxis(IEnumerable<KeyValuePair<string, double>> grids)
        {
            // A null source yields an empty axis, which makes every rule that needs two labels
            // return nothing.
            var axis = new GridAxis();
            if (grids == null) return axis;
            // Blank labels are dropped. Ordering is stable, so among labels that compare equal the
            // earliest input wins the duplicate check below.
            var ordered = grids.Where(g => !string.IsNullOrWhiteSpace(g.Key))
                               .OrderBy(g => g.Key, NaturalComparer.Instance)
                               .ToList();
            foreach (var g in ordered)
            {
                // A repeated label keeps the first span; later spans are ignored.
                if (axis.Index.ContainsKey(g.Key)) continue;
                axis.Index[g.Key] = axis.Labels.Count;
                axis.Labels.Add(g.Key);
                axis.Spans.Add(g.Value);
            }
            return axis;
        }

        /// <summary>把 "X{i}-Y{j}" 形式的相交点拆成两个标签。</summary>
        public static bool TrySplitIntersection(string s, out string xLabel, out string yLabel)
        {
            // Both outputs are null on every failure path except a non-empty split with a blank
            // side, where trimmed strings are returned together with false.
            xLabel = yLabel = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Exactly one hyphen is required, so a label that itself contains a hyphen cannot be
            // split.
            var parts = s.Split('-');
            if (parts.Length != 2) return false;
            xLabel = parts[0].Trim();
            yLabel = parts[1].Trim();
            return xLabel.Length > 0 && yLabel.Length > 0;
        }

        /// <summary>解析 "X0Y0-X6Y2"；四分量分别输出。</summary>
        public static bool TryParseAreaCode(string s, out string x1, out string y1, out string x2, out string y2)
        {
            x1 = y1 = x2 = y2 = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Groups are returned as written. Case is matched loosely here, and the axis Index
            // also ignores case.
            var m = Regex.Match(s.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return false;
            x1 = m.Groups[1].Value; y1 = m.Groups[2].Value;
            x2 = m.Groups[3].Value; y2 = m.Groups[4].Value;
            return true;
        }

        /// <summary>把 Area 键展开为它覆盖的格单元集合（Cell.Xi 下界，Yi 下界）。</summary>
        public static List<Cell> DecomposeAreaToCells(string areaCode, GridAxis x, GridAxis y)
        {
            var cells = new List<Cell>();
            // Any parse failure or unknown label yields an empty list rather than an error.
            if (!TryParseAreaCode(areaCode, out string x1, out string y1, out string x2, out string y2)) return cells;
            if (!x.Index.TryGetValue(x1, out int xa) || !x.Index.TryGetValue(x2, out int xb)) return cells;
            if (!y.Index.TryGetValue(y1, out int ya) || !y.Index.TryGetValue(y2, out int yb)) return cells;
            // Corners may be given in either order. For "X2Y1-X0Y0" with labels X0..X2 and Y0..Y1,
            // the result is cells (0,0) and (1,0).
            int xlo = Math.Min(xa, xb), xhi = Math.Max(xa, xb);
            int ylo = Math.Min(ya, yb), yhi = Math.Max(ya, yb);
            // Equal indices on either axis give zero width, so the area produces no cells.
            for (int i = xlo; i < xhi; i++)                       // 格单元 i 覆盖 [i,i+1]
                for (int j = ylo; j < yhi; j++)
                    cells.Add(new Cell(i, j));
            return cells;
        }

        /// <summary>楼层 → 格单元状态表（重叠时取较大状态值，Covered 压 Void）。</summary>
        public static Dictionary<string, Dictionary<Cell, CellState>> BuildCellStates(Model m)
        {
            var states = new Dictionary<string, Dictionary<Cell, CellState>>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in m.Areas)
            {
                // Areas without a floor are ignored. A floor that has only such areas gets no map
                // entry.
                if (a == null || string.IsNullOrWhiteSpace(a.Floor)) continue;
                if (!states.TryGetValue(a.Floor, out var d)) { d = new Dictionary<Cell, CellState>(); states[a.Floor] = d; }
                var state = a.IsVoid ? CellState.VoidDeclared : CellState.Covered;
                foreach (var c in DecomposeAreaToCells(a.AreaCode, m.X, m.Y))
                {
                    // The numeric order of CellState makes Covered win over VoidDeclared, whatever
                    // the order of the areas.
                    if (!d.TryGetValue(c, out var old) || state > old) d[c] = state;
                }
            }
            return states;
        }

        /// <summary>
        /// 重心线展开为单位边；只处理沿单一网格轴的线，斜线返回空集合。
        /// </summary>
        public static List<Edge> DecomposeLineToEdges(string startGrid, string endGrid, GridAxis x, GridAxis y)
        {
            var edges = new List<Edge>();
            // Both endpoints must parse and resolve on both axes, otherwise the line contributes
            // no edges.
            if (!TrySplitIntersection(startGrid, out string sx, out string sy)) return edges;
            if (!TrySplitIntersection(endGrid, out string ex, out string ey)) return edges;
            if (!x.Index.TryGetValue(sx, out int sxi) || !x.Index.TryGetValue(ex, out int exi)) return edges;
            if (!y.Index.TryGetValue(sy, out int syi) || !y.Index.TryGetValue(ey, out int eyi)) return edges;

            // Example: X0-Y1 to X3-Y1 gives horizontal edges at (0,1), (1,1) and (2,1). A
            // zero-length or diagonal line falls through both branches and gives none.
            if (syi == eyi && sxi != exi)                 // X 变化，Y 固定
            {
                int lo = Math.Min(sxi, exi), hi = Math.Max(sxi, exi);
                for (int i = lo; i < hi; i++) edges.Add(new Edge(true, i, syi));
            }
            else if (sxi == exi && syi != eyi)            // Y 变化，X 固定
            {
                int lo = Math.Min(syi, eyi), hi = Math.Max(syi, eyi);
                for (int j = lo; j < hi; j++) edges.Add(new Edge(false, sxi, j));
            }
            return edges;
        }

        // ============================ 规则 ============================

        /// <summary>V-VOID-1 / V-VOID-2 / V-VOID-3 / V-VOID-4。</summary>
        public static List<Finding> EvaluateVoidRules(Model m)
        {
            var findings = new List<Finding>();
            // With fewer than two labels on an axis there are no cells, so no void rule can apply.
            if (m == null || m.X.Count < 2 || m.Y.Count < 2) return findings;

            // Cell states are built once here and shared by V-VOID-2 and V-VOID-3.
            var cellStates = BuildCellStates(m);

            // 各层支撑边集合（主梁 + 墙）。
            var supportEdges = new Dictionary<string, HashSet<Edge>>(StringComparer.OrdinalIgnoreCase);
            // Per floor, the grid nodes that are endpoints of non-void main beams. Only V-VOID-4
            // reads this.
            var beamNodesByFloor = new Dictionary<string, HashSet<(int, int)>>(StringComparer.OrdinalIgnoreCase);
            // Per floor, the endpoints of any non-void beam, wall or brace. V-VOID-3 uses these to
            // treat a column as attached. Interior nodes along a line are not included.
            var attachedNodes = new Dictionary<string, HashSet<(int, int)>>(StringComparer.OrdinalIgnoreCase);

            // Adds the node only when the floor is non-blank and both labels resolve. Otherwise
            // the call does nothing.
            void AddNode(Dictionary<string, HashSet<(int, int)>> map, string floor, string grid)
            {
                if (!string.IsNullOrWhiteSpace(floor) && TrySplitIntersection(grid, out string gx, out string gy)
                    && m.X.Index.TryGetValue(gx, out int ix) && m.Y.Index.TryGetValue(gy, out int iy))
                {
                    if (!map.TryGetValue(floor, out var s)) { s = new HashSet<(int, int)>(); map[floor] = s; }
                    s.Add((ix, iy));
                }
            }

            void AddLine(LineInput line, bool isBeam, bool isSupport)
            {
                // Void lines are ignored entirely: they do not attach columns and do not support
                // slab edges.
                if (line == null || line.IsVoid || string.IsNullOrWhiteSpace(line.Floor)) return;
                AddNode(attachedNodes, line.Floor, line.StartGrid);
                AddNode(attachedNodes, line.Floor, line.EndGrid);
                if (isBeam)
                {
                    AddNode(beamNodesByFloor, line.Floor, line.StartGrid);
                    AddNode(beamNodesByFloor, line.Floor, line.EndGrid);
                }

                // Braces stop here, so they attach columns but never count as slab-edge support.
                if (!isSupport) return;
                var edges = DecomposeLineToEdges(line.StartGrid, line.EndGrid, m.X, m.Y);
                // Diagonal or unresolved lines still attach their endpoints above but add no
                // support edges.
                if (edges.Count == 0) return;
                if (!supportEdges.TryGetValue(line.Floor, out var es))
                {
                    es = new HashSet<Edge>();
                    supportEdges[line.Floor] = es;
                }
                foreach (var edge in edges) es.Add(edge);
            }

            // All three line lists must be processed before the rule loops, because each rule
            // reads the maps built here.
            foreach (var mb in m.MainBeams) AddLine(mb, true, true);
            foreach (var w in m.Walls) AddLine(w, false, true);
            foreach (var b in m.Braces) AddLine(b, false, false);


            // ---------------- V-VOID-1 ----------------
            foreach (var a in m.Areas)
            {
                if (a == null || a.IsVoid || string.IsNullOrWhiteSpace(a.Floor)) continue;
                // Each non-void area is checked on its own. A neighbouring cell covered by a
                // different area still counts as outside this area's boundary.
                var cells = DecomposeAreaToCells(a.AreaCode, m.X, m.Y);
                if (cells.Count == 0) continue;
                var cellSet = new HashSet<Cell>(cells);
                // A floor with no beams or walls leaves supportEdgeSet null, so every boundary
                // edge of the area is reported.
                supportEdges.TryGetValue(a.Floor, out var supportEdgeSet);

                foreach (var c in cells)
                {
                    // Each pair is one side of cell c and the cell across that side, in the order
                    // bottom, top, left, right.
                    var edges = new[]
                    {
                        (new Edge(true, c.Xi, c.Yi), new Cell(c.Xi, c.Yi - 1)),
                        (new Edge(true, c.Xi, c.Yi + 1), new Cell(c.Xi, c.Yi + 1)),
                        (new Edge(false, c.Xi, c.Yi), new Cell(c.Xi - 1, c.Yi)),
                        (new Edge(false, c.Xi + 1, c.Yi), new Cell(c.Xi + 1, c.Yi)),
                    };

                    foreach (var (edge, cell) in edges)
                    {
                        // A side shared with another cell of the same area is interior and needs
                        // no support.
                        if (cellSet.Contains(cell)) continue;
                        if (supportEdgeSet != null && supportEdgeSet.Contains(edge)) continue;
                        // One finding is raised per unsupported unit edge. A 2x1 area with no
                        // supports yields 6 findings.
                        findings.Add(new Finding
                        {
                            RuleId = "V-VOID-1",
                            IsError = true,
                            Location = a.Location,
                            MessageKey = "rule.void.support_missing",
                            Args = new object[] { a.AreaCode, a.Floor, DescribeEdge(edge, m) },
                        });
                    }
                }
            }

            // ---------------- V-VOID-2 ----------------
            foreach (var mb in m.MainBeams)
            {
                if (mb == null || mb.IsVoid || string.IsNullOrWhiteSpace(mb.Floor)) continue;
                // A floor with no areas has no cell states, so beams on it are never reported by
                // V-VOID-2.
                if (!cellStates.TryGetValue(mb.Floor, out var floorCells)) continue;
                var edges = DecomposeLineToEdges(mb.StartGrid, mb.EndGrid, m.X, m.Y);
                foreach (var edge in edges)
                {
                    GetFlankingCells(edge, out var left, out var right);
                    // Perimeter edges have one flank outside the grid and are skipped, so a beam
                    // along the grid border never triggers this rule.
                    if (!InGrid(left, m) || !InGrid(right, m)) continue;

                    var ls = GetState(floorCells, left);
                    var rs = GetState(floorCells, right);
                    // Absent or Covered on either side clears the edge. Only void on both sides
                    // counts.
                    if (ls == CellState.VoidDeclared && rs == CellState.VoidDeclared)
                    {
                        findings.Add(new Finding
                        {
                            RuleId = "V-VOID-2",
                            IsError = false,
                            Location = mb.Location,
                            MessageKey = "rule.void.residual_beam",
                            Args = new object[] { mb.StartGrid, mb.EndGrid, mb.Floor },
                        });
                        // One finding per beam, even if several of its edges lie between void
                        // cells.
                        break;
                    }
                }
            }

            // ---------------- V-VOID-3 ----------------
            var nodeMap = new Dictionary<string, HashSet<(int, int)>>(StringComparer.OrdinalIgnoreCase);
            // Non-void isolated foundations support the column at their own node.
            foreach (var fn in m.FoundationNodes) if (fn != null && !fn.IsVoid) AddNode(nodeMap, fn.Floor, fn.Intersection);
            foreach (var sf in m.StripFoundations)
            {
                if (sf == null || sf.IsVoid || string.IsNullOrWhiteSpace(sf.Floor)) continue;
                AddNode(nodeMap, sf.Floor, sf.StartGrid);
                AddNode(nodeMap, sf.Floor, sf.EndGrid);
                foreach (var e in DecomposeLineToEdges(sf.StartGrid, sf.EndGrid, m.X, m.Y))
                {
                    if (!nodeMap.TryGetValue(sf.Floor, out var s)) { s = new HashSet<(int, int)>(); nodeMap[sf.Floor] = s; }
                    // Both ends of every unit edge are added, so every node along the strip
                    // counts, including interior ones.
                    s.Add((e.Xi, e.Yi));
                    s.Add(e.Horizontal ? (e.Xi + 1, e.Yi) : (e.Xi, e.Yi + 1));
                }
            }

            var matMap = new Dictionary<string, HashSet<Cell>>(StringComparer.OrdinalIgnoreCase);
            foreach (var ma in m.MatFoundations)
            {
                if (ma == null || ma.IsVoid || string.IsNullOrWhiteSpace(ma.Floor)) continue;
                if (!matMap.TryGetValue(ma.Floor, out var s)) { s = new HashSet<Cell>(); matMap[ma.Floor] = s; }
                // Cells are added without regard to coverage state. A mat overlapping a void area
                // still supports columns.
                foreach (var c in DecomposeAreaToCells(ma.AreaCode, m.X, m.Y)) s.Add(c);
            }

            foreach (var col in m.Columns)
            {
                if (col == null || col.IsVoid || string.IsNullOrWhiteSpace(col.Floor)) continue;
                if (!TrySplitIntersection(col.Intersection, out string cx, out string cy)) continue;
                if (!m.X.Index.TryGetValue(cx, out int ci) || !m.Y.Index.TryGetValue(cy, out int cj)) continue;

                // Attachment comes first. A column at the end of any non-void beam, wall or brace
                // on its floor is never orphaned.
                attachedNodes.TryGetValue(col.Floor, out var att);
                if (att != null && att.Contains((ci, cj))) continue;
                nodeMap.TryGetValue(col.Floor, out var supportedNodes);
                if (supportedNodes != null && supportedNodes.Contains((ci, cj))) continue;

                cellStates.TryGetValue(col.Floor, out var floorCells);
                matMap.TryGetValue(col.Floor, out var floorMat);
                // Passes if any in-grid cell touching the node is covered by a slab or a mat on
                // the same floor. A corner node has only one such cell to check.
                bool ok = AdjacentCells(ci, cj, m).Any(cell =>
                    GetState(floorCells, cell) == CellState.Covered ||
                    (floorMat != null && floorMat.Contains(cell)));

                if (!ok)
                {
                    findings.Add(new Finding
                    {
                        RuleId = "V-VOID-3",
                        IsError = false,
                        Location = col.Location,
                        MessageKey = "rule.void.orphan_column",
                        Args = new object[] { col.Intersection, col.Floor },
                    });
                }
            }

            // ---------------- V-VOID-4 ----------------
            var floorIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Floor order comes only from FloorsBottomUp. A repeated label keeps its lowest
            // position, and columns on unlisted floors are skipped by V-VOID-4.
            for (int i = 0; i < m.FloorsBottomUp.Count; i++)
                if (!string.IsNullOrWhiteSpace(m.FloorsBottomUp[i]) && !floorIndex.ContainsKey(m.FloorsBottomUp[i]))
                    floorIndex[m.FloorsBottomUp[i]] = i;

            // Key is (floor index, x index, y index). The value is true when at least one non-void
            // column stands there.
            var columnByCell = new Dictionary<(int, int, int), bool>();
            foreach (var col in m.Columns)
            {
                if (col == null || string.IsNullOrWhiteSpace(col.Floor)) continue;
                if (!floorIndex.TryGetValue(col.Floor, out int fi)) continue;
                if (!TrySplitIntersection(col.Intersection, out string cx, out string cy)) continue;
                if (!m.X.Index.TryGetValue(cx, out int ci) || !m.Y.Index.TryGetValue(cy, out int cj)) continue;
                var key = (fi, ci, cj);
                // Parses as (found and old) or not void. The value ORs across duplicate columns,
                // so a single non-void column at a node makes it true.
                columnByCell[key] = columnByCell.TryGetValue(key, out bool old) && old || !col.IsVoid;
            }

            foreach (var col in m.Columns)
            {
                if (col == null || col.IsVoid || string.IsNullOrWhiteSpace(col.Floor)) continue;
                // The bottom floor has nothing beneath it and is never checked.
                if (!floorIndex.TryGetValue(col.Floor, out int fi) || fi == 0) continue;
                if (!TrySplitIntersection(col.Intersection, out string cx, out string cy)) continue;
                if (!m.X.Index.TryGetValue(cx, out int ci) || !m.Y.Index.TryGetValue(cy, out int cj)) continue;

                // The check continues only when columns exist directly below and all of them are
                // void. A node with no column below is not reported.
                if (!columnByCell.TryGetValue((fi - 1, ci, cj), out bool silent) || silent) continue;
                beamNodesByFloor.TryGetValue(col.Floor, out var beamNodes);
                // A main beam ending at this node on the same floor clears the column. Walls and
                // braces do not.
                if (beamNodes != null && beamNodes.Contains((ci, cj))) continue;

                findings.Add(new Finding
                {
                    RuleId = "V-VOID-4",
                    IsError = true,
                    Location = col.Location,
                    MessageKey = "rule.void.floating_column",
                    Args = new object[] { col.Intersection, col.Floor, m.FloorsBottomUp[fi - 1] },
                });
            }

            return findings;
        }

        /// <summary>V-OFF-1 / V-OFF-2。按目标节点各轴的相邻两格间距判定。</summary>
        public static List<Finding> EvaluateOffsetLimits(Model m, IEnumerable<OffsetInput> offsets)
        {
            var findings = new List<Finding>();
            // A null model or null offsets list returns no findings. Axis labels are resolved per
            // component below.
            if (m == null || offsets == null) return findings;

            foreach (var o in offsets)
            {
                if (o == null) continue;
                // An intersection that cannot be split is skipped for both axes.
                if (!TrySplitIntersection(o.Intersection, out string lx, out string ly)) continue;

                // X 轴分量 vs X 轴网格间距
                CheckAxisComponent(o, "X", o.OffsetX, lx, m.X, findings);
                // Y 轴分量 vs Y 轴网格间距
                CheckAxisComponent(o, "Y", o.OffsetY, ly, m.Y, findings);
            }
            return findings;
        }

        private static void CheckAxisComponent(OffsetInput o, string axisName, double offset,
            string label, GridAxis axis, List<Finding> findings)
        {
            // Only the magnitude is compared, so negative offsets are judged like positive ones.
            if (Math.Abs(offset) <= OffsetEpsilon) return;
            // An unknown label skips this axis without a finding.
            if (!axis.Index.TryGetValue(label, out int i)) return;

            // 相邻两间距的较小者。
            double minSpan = double.MaxValue;
            // Spans of zero or less are ignored. If both neighbours are ignored or missing,
            // minSpan stays at MaxValue and only the absolute limit applies.
            if (i > 0 && axis.Spans[i] > 0.0) minSpan = Math.Min(minSpan, axis.Spans[i]);
            if (i + 1 < axis.Count && axis.Spans[i + 1] > 0.0) minSpan = Math.Min(minSpan, axis.Spans[i + 1]);

            string field = o.FieldPrefix + "_" + axisName;

            // V-OFF-1：≥ 50% 是错误
            if (minSpan != double.MaxValue && Math.Abs(offset) >= minSpan * 0.5)
            {
                findings.Add(new Finding
                {
                    RuleId = "V-OFF-1",
                    IsError = true,
                    Location = o.Location,
                    MessageKey = "rule.offset.exceeds_half_span",
                    Args = new object[] { field, offset, minSpan * 0.5, label },
                });
                // Returning here keeps one component from being reported under both V-OFF-1 and
                // V-OFF-2.
                return;
            }

            // V-OFF-2：严格超过 25% 或超过 1000 mm 即提醒
            bool overSpanLimit = minSpan != double.MaxValue && Math.Abs(offset) > minSpan * 0.25;
            bool overAbsLimit = Math.Abs(offset) > OffsetAbsoluteWarningLimit;
            if (overSpanLimit || overAbsLimit)
            {
                // The suggested value is the tighter of the two limits, or just the absolute limit
                // when no span is usable.
                double recommended = minSpan == double.MaxValue
                                        ? OffsetAbsoluteWarningLimit
                                        : Math.Min(minSpan * 0.25, OffsetAbsoluteWarningLimit);
                findings.Add(new Finding
                {
                    RuleId = "V-OFF-2",
                    IsError = false,
                    Location = o.Location,
                    MessageKey = "rule.offset.exceeds_recommended",
                    Args = new object[] { field, offset, recommended },
                });
            }
        }

        /// <summary>V-OFF-3：带平面偏移的柱/主梁完全位于已覆盖楼板区域内。</summary>
        public static List<Finding> EvaluateInternalOffsetRule(Model m)
        {
            var findings = new List<Finding>();
            // Needs at least two labels per axis, since both checks depend on cells.
            if (m == null || m.X.Count < 2 || m.Y.Count < 2) return findings;

            var cellStates = BuildCellStates(m);

            foreach (var col in m.Columns)
            {
                // Only non-void members flagged HasPlanOffset are considered.
                if (col == null || col.IsVoid || !col.HasPlanOffset) continue;
                if (string.IsNullOrWhiteSpace(col.Floor)) continue;
                if (!TrySplitIntersection(col.Intersection, out string cx, out string cy)) continue;
                if (!m.X.Index.TryGetValue(cx, out int ci) || !m.Y.Index.TryGetValue(cy, out int cj)) continue;

                cellStates.TryGetValue(col.Floor, out var floorCells);
                var adj = AdjacentCells(ci, cj, m).ToList();
                // Nodes on the grid border have fewer than four adjacent cells and are never
                // reported.
                if (adj.Count != 4) continue;

                // GetState returns Absent when the floor has no cell map, so a floor without areas
                // never passes this test.
                if (adj.All(cell => GetState(floorCells, cell) == CellState.Covered))
                {
                    findings.Add(new Finding
                    {
                        RuleId = "V-OFF-3",
                        IsError = false,
                        Location = col.Location,
                        MessageKey = "rule.offset.internal_member",
                        Args = new object[] { col.Intersection, col.Floor },
                    });
                }
            }

            foreach (var mb in m.MainBeams)
            {
                if (mb == null || mb.IsVoid || !mb.HasPlanOffset) continue;
                if (string.IsNullOrWhiteSpace(mb.Floor)) continue;

                cellStates.TryGetValue(mb.Floor, out var floorCells);
                // A floor without any areas cannot be covered, so its beams are skipped.
                if (floorCells == null) continue;

                var edges = DecomposeLineToEdges(mb.StartGrid, mb.EndGrid, m.X, m.Y);
                if (edges.Count == 0) continue;

                // Every unit edge of the beam must lie between two in-grid covered cells. A single
                // perimeter or uncovered edge clears the beam.
                bool allInternal = edges.All(e =>
                {
                    GetFlankingCells(e, out var c1, out var c2);
                    return InGrid(c1, m) && InGrid(c2, m) && GetState(floorCells, c1) == CellState.Covered && GetState(floorCells, c2) == CellState.Covered;
                });
                if (allInternal)
                {
                    findings.Add(new Finding
                    {
                        RuleId = "V-OFF-3",
                        IsError = false,
                        Location = mb.Location,
                        MessageKey = "rule.offset.internal_member",
                        Args = new object[] { mb.StartGrid + "→" + mb.EndGrid, mb.Floor },
                    });
                }
            }

            return findings;
        }

        // ============================ 内部工具 ============================

        /// <summary>Edge 连接 (Xi,Yi) 与 (Xi+1,Yi) 时的两侧单元格；否则是 (Xi,Yi) 与 (Xi,Yi+1)。</summary>
        private static void GetFlankingCells(Edge e, out Cell c1, out Cell c2)
        {
            // A horizontal edge lies on grid line Yi, with cell Yi-1 below it and cell Yi above
            // it.
            if (e.Horizontal)          // 边 (Xi,Yi)→(Xi+1,Yi)：下侧与上侧单元格
            {
                c1 = new Cell(e.Xi, e.Yi - 1);
                c2 = new Cell(e.Xi, e.Yi);
            }
            else                        // 边 (Xi,Yi)→(Xi,Yi+1)：左侧与右侧单元格
            {
                // A vertical edge lies on grid line Xi, with cell Xi-1 to its left and cell Xi to
                // its right.
                c1 = new Cell(e.Xi - 1, e.Yi);
                c2 = new Cell(e.Xi, e.Yi);
            }
        }

        /// <summary>单元格是否落在网格内。</summary>
        private static bool InGrid(Cell c, Model m) =>
            c.Xi >= 0 && c.Xi <= m.X.Count - 2 && c.Yi >= 0 && c.Yi <= m.Y.Count - 2;

        /// <summary>单元格状态查表（缺省 Absent）。</summary>
        private static CellState GetState(Dictionary<Cell, CellState> floorCells, Cell c) =>
            floorCells != null && floorCells.TryGetValue(c, out var s) ? s : CellState.Absent;

        /// <summary>
        /// Yields the up to four cells that have the node (xi, yi) as a corner. An interior node
        /// has four, a border node two and a corner node one.
        /// </summary>
        private static IEnumerable<Cell> AdjacentCells(int xi, int yi, Model m)
        {
            var cand = new[]
            {
                new Cell(xi - 1, yi - 1), new Cell(xi, yi - 1),
                new Cell(xi - 1, yi),     new Cell(xi, yi),
            };
            foreach (var c in cand) if (InGrid(c, m)) yield return c;
        }

        /// <summary>
        /// Produces text such as "X0-Y1 ↔ X1-Y1". The edge indices and their +1 neighbours must be
        /// valid label indices, which holds for edges built from resolved cells.
        /// </summary>
        public static string DescribeEdge(Edge e, Model m)
        {
            if (e.Horizontal)
                return $"{m.X.Labels[e.Xi]}-{m.Y.Labels[e.Yi]} ↔ {m.X.Labels[e.Xi + 1]}-{m.Y.Labels[e.Yi]}";
            return $"{m.X.Labels[e.Xi]}-{m.Y.Labels[e.Yi]} ↔ {m.X.Labels[e.Xi]}-{m.Y.Labels[e.Yi + 1]}";
        }

        /// <summary>
        /// Orders labels by the first run of digits in each, so "X2" sorts before "X10". It falls
        /// back to case-insensitive ordinal order when the numbers tie or either label has no
        /// digits.
        /// </summary>
        private sealed class NaturalComparer : IComparer<string>
        {
            public static readonly NaturalComparer Instance = new NaturalComparer();
            public int Compare(string x, string y)
            {
                var mx = Regex.Match(x ?? "", @"(\d+)");
                var my = Regex.Match(y ?? "", @"(\d+)");
                if (mx.Success && my.Success)
                {
                    // Only the first digit run is compared numerically. "X1Y9" and "X1Y2" tie here
                    // and are decided by the string comparison below.
                    int c = int.Parse(mx.Value).CompareTo(int.Parse(my.Value));
                    if (c != 0) return c;
                }
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
