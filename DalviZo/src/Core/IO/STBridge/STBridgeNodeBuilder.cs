/*
 * Resolves grid intersections and floor names into 3D points and issues 1-based node Ids, reusing
 * an Id when a point lies within 1 cm on every axis of one already registered. The constructor
 * builds the lookup tables once: X and Y grid labels shifted by the global origin, named levels
 * sorted by Distance, and an XY offset map built from grid nodes with a nonzero offset.
 * GetOrCreateNode resolves through TryResolveCoordinate and then hands the point to
 * GetOrCreateNodeAt. Nodes accumulate for the builder's lifetime, so each Id depends on the order
 * of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;

namespace DalviZo.Core.IO.STBridge
{
    /// <summary>
    /// グリッド交点名（"1/A" など）と床名から3D座標を解決し、{x,y,z} をキーに
    /// Node Id を発行する。同じグリッド交点でも床違いなら別 Id になる。
    ///
    /// v5.12.1 offset均し: MB_GridNode の Offset_X / Offset_Y （cm 単位、BIM_State 永続化）を
    /// ONGRID 自動接合ノード / 柱脚座標 / 柱頭座標 / 梁端座標に反映する。
    /// キー算出は MB_GridGeometry.ComposeNodeKey に統一し、
    /// MB_GridNode / MB_ColumnBase / GH_GridSystem と揃える。
    /// </summary>
    internal class STBridgeNodeBuilder
    {
        // 同位置とみなす距離の閾値 (cm)
        private const double Tolerance = 1.0;

        /// <summary>
        /// Nodes in creation order; since entries are only appended, each Id equals its index plus
        /// one.
        /// </summary>
        private readonly List<NodeRecord> _nodes = new List<NodeRecord>();
        private readonly Dictionary<string, double> _xGrid = new Dictionary<string, double>(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _yGrid = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Level name to Distance; when two levels share a name, the one later in sorted order
        /// overwrites the earlier.
        /// </summary>
        private readonly Dictionary<string, double> _levelZ = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// GetZAbove treats the next entry in this ascending list as the floor above.
        /// </summary>
        private List<Level> _levelsSorted;

        // ノードオフセット辞書（v5.12.1 offset均し）。
        // グリッド交点名合成キー（MB_GridGeometry.ComposeNodeKey）→ (Offset_X, Offset_Y)。
        private readonly Dictionary<string, (double dx, double dy)> _nodeOffsets;

        public STBridgeNodeBuilder(BuildingData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            double ox = data.Global?.Origin_X ?? 0;
            double oy = data.Global?.Origin_Y ?? 0;

            if (data.Grids != null)
            {
                foreach (var g in data.Grids)
                {
                    if (string.IsNullOrEmpty(g?.Label)) continue;
                    // Axis "X" adds Origin_X and any other axis adds Origin_Y, but only "X" and
                    // "Y" are stored; a repeated label overwrites. Example: Origin_X 100 and
                    // Distance 600 give 700.
                    double coord = (g.Axis == "X") ? (ox + g.Distance) : (oy + g.Distance);
                    if (g.Axis == "X") _xGrid[g.Label] = coord;
                    else if (g.Axis == "Y") _yGrid[g.Label] = coord;
                }
            }

            if (data.Levels != null)
            {
                // OrderBy is stable, so levels with equal Distance keep their input order.
                _levelsSorted = data.Levels
                    .Where(l => !string.IsNullOrEmpty(l?.Name))
                    .OrderBy(l => l.Distance)
                    .ToList();
                foreach (var lv in _levelsSorted)
                    _levelZ[lv.Name] = lv.Distance;
            }
            else
            {
                _levelsSorted = new List<Level>();
            }

            // v5.12.1: ノードオフセット辞書。
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (data.Grid_Nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));
        }

        /// <summary>登録済みノードリスト。テスト・デバッグ用。</summary>
        public IReadOnlyList<NodeRecord> Nodes => _nodes;

        /// <summary>
        /// グリッド交点（"1/A"）と床名から座標を解決してId を返す。
        /// 解決不能な場合は 0 を返す（呼び出し側でスキップ判定に使う）。
        /// kind: "ON_GRID"（自動接合・ノードオフセット反映済み）/ "FREE"（手動指定・オフセット反映済み）
        /// / "GUID_OFFSET"（コアノード由来の GUID 位置決め）。
        /// v5.12.1: 自動接合ノードにノードオフセットを反映するため kind="ON_GRID" を明示的に使う。
        /// </summary>
        public int GetOrCreateNode(string gridIntersection, string floorName, string kind = "ON_GRID")
        {
            if (!TryResolveCoordinate(gridIntersection, floorName, out double x, out double y, out double z))
                return 0;
            return GetOrCreateNodeAt(x, y, z, kind);
        }

        /// <summary>
        /// 指定床の上床レベル Z（cm）を返す。「床の上に配置する」場面（柱脚・床東面 等）はこちらで座標解決する。
        /// 最上階より上の床など上床が定義されていない場合は現床の天端レベル（Distance + Height）を代用する。
        /// 例: 3FL天端への柱脚は "Node,1/A,4FL" （GetZAbove("3FL") = 4FLのZ）。
        /// v5.12.3: 上床が無いときに 0cm に落ちないよう、
        /// 上床が無い場合は現床の天端レベル（Distance + Height）にフォールバックする。
        /// </summary>
        public double GetZAbove(string floorName)
        {
            if (string.IsNullOrEmpty(floorName) || _levelsSorted == null || _levelsSorted.Count == 0)
                return 0;
            // Example: 1FL at 0, 2FL at 400, 3FL at 800 with Height 350; "2FL" returns 800, while
            // "3FL" has no next entry and falls through to 800 + 350 = 1150.
            int idx = _levelsSorted.FindIndex(l => string.Equals(l.Name, floorName, StringComparison.Ordinal));
            // An unknown floor returns 0, the same as an empty name, so callers cannot tell it
            // from a level at 0.
            if (idx < 0) return 0;
            if (idx + 1 < _levelsSorted.Count)
                return _levelsSorted[idx + 1].Distance;

            // v5.12.3: 最上階より上にレベルが無い床（屋根直下の床等）のフォールバック。
            // 上床が定義されていない場合は現床の天端レベル（Distance + Height）を使う。
            Level current = _levelsSorted[idx];
            return current.Distance + current.Height;
        }

        /// <summary>指定床のZ座標（Level.Distance）を返す。未定義なら 0。「床の上に配置する」場合はGetZAbove()を使う。</summary>
        public double GetZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return 0;
            return _levelZ.TryGetValue(floorName, out double z) ? z : 0;
        }

        /// <summary>グリッドラベルから座標を解決する（公開）。</summary>
        public bool TryResolveGridLabel(string label, bool isX, out double coord)
        {
            // On failure coord stays 0.
            coord = 0;
            if (string.IsNullOrEmpty(label)) return false;
            return isX ? _xGrid.TryGetValue(label, out coord)
                       : _yGrid.TryGetValue(label, out coord);
        }

        private bool TryResolveCoordinate(string gridIntersection, string floorName,
            out double x, out double y, out double z)
        {
            x = y = z = 0;
            if (string.IsNullOrEmpty(gridIntersection)) return false;

            // "1/A" or "1-A" ──"-" を含めば "-" で、それ以外は "/" で区切る
            var parts = gridIntersection.Contains("-")
                ? gridIntersection.Split('-')
                : gridIntersection.Split('/');
            // If either label itself contains '-', the split yields more than two parts and
            // resolution fails.
            if (parts.Length != 2) return false;
            string xLabel = parts[0];
            string yLabel = parts[1];

            // Both labels must resolve; a failed lookup leaves that out value at 0 and returns
            // false.
            if (!_xGrid.TryGetValue(xLabel, out x)) return false;
            if (!_yGrid.TryGetValue(yLabel, out y)) return false;

            // v5.12.1 offset均し: MB_GridNode のオフセットを XY 座標に反映する（cm、加算）。
            //   Z（高さ）には適用しない。
            // ONGRID 自動接合・柱脚座標・柱頭座標はいずれもこの GetOrCreateNode を経由するため、
            // ここで一括反映すれば梁のみ一致または柱のみ一致が起きない。
            if (_nodeOffsets.Count > 0 &&
                _nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xLabel, yLabel), out var off))
            {
                // Example: grid X 700 with dx 5 gives 705.
                x += off.dx;
                y += off.dy;
            }

            // An undefined floor still succeeds with z = 0, so only grid failures make
            // GetOrCreateNode return 0.
            z = GetZ(floorName);
            return true;
        }

        /// <summary>座標を直接指定して Node を発行する。kind は ON_GRID / FREE / GUID_OFFSET。</summary>
        public int GetOrCreateNodeAt(double x, double y, double z, string kind = "ON_GRID")
        {
            // 各軸 1cm 未満の差は同一座標とみなす。
            for (int i = 0; i < _nodes.Count; i++)
            {
                var n = _nodes[i];
                // A linear scan where the first match wins; the comparison is strict, so points
                // exactly 1.0 cm apart on any axis become separate nodes.
                if (Math.Abs(n.X - x) < Tolerance &&
                    Math.Abs(n.Y - y) < Tolerance &&
                    Math.Abs(n.Z - z) < Tolerance)
                {
                    return n.Id;
                }
            }
            // Ids start at 1, which leaves 0 free as the unresolved result of GetOrCreateNode.
            int id = _nodes.Count + 1;
            // Kind is set only when the node is created; a later match with another kind returns
            // the existing Id and keeps the first Kind.
            _nodes.Add(new NodeRecord { Id = id, X = x, Y = y, Z = z, Kind = kind ?? "ON_GRID" });
            return id;
        }

        public class NodeRecord
        {
            public int    Id;
            public double X;
            public double Y;
            public double Z;
            public string Kind = "ON_GRID";   // ON_GRID / FREE / GUID_OFFSET
        }
    }
}
