/*
 * Turns BuildingData grid labels and floor names into world coordinates for the Speckle
 * conversion. The constructor builds case-insensitive lookup tables: X and Y grid labels to a
 * coordinate, and floor names to a cumulative Z that starts at Origin_Z and adds each level's
 * Height in list order. Every resolve method reads only these tables and the Levels list, and
 * returns null for a blank or unknown label or floor instead of throwing. ParseAreaCode and
 * ParseBaseGridEdge split codes with a regex and send each intersection through
 * ResolveGridIntersection. The dictionaries are written only during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalviZo.Data;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// MBP の Grid Intersection (<c>X2-Y1</c> 形式) と Floor 名から
    /// root 座標系の (X, Y, Z) を解決する補助関数群。
    ///
    /// Analytical 変換向けの座標解決 API：
    ///   - <see cref="ParseAreaCode"/>: "X1Y4-X3Y10" → Area 矩形角 (xMin/xMax/yMin/yMax)
    ///   - <see cref="ParseBaseGridEdge"/>: "X1/Y4-X3/Y10" → 梁の始終点
    ///   - <see cref="ParseDirection"/>: "X+"/"X-"/"Y+"/"Y-" → 単位ベクトル (dx/dy)
    /// </summary>
    public class GridResolver
    {
        /// <summary>
        /// Label to coordinate, compared case-insensitively, so "x2" finds "X2".
        /// </summary>
        private readonly Dictionary<string, double> _xCoords;
        private readonly Dictionary<string, double> _yCoords;
        /// <summary>
        /// Holds the data.Levels list itself when one exists, so its order decides the floor
        /// stacking and which level counts as "next" for column tops.
        /// </summary>
        private readonly List<Level> _levels;
        /// <summary>
        /// Floor name to the Z reached after adding that floor's own Height.
        /// </summary>
        private readonly Dictionary<string, double> _floorZ;
        private readonly double _originZ;

        public GridResolver(BuildingData data)
        {
            _xCoords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _yCoords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _levels = data?.Levels ?? new List<Level>();
            _floorZ = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _originZ = data?.Global?.Origin_Z ?? 0d;

            // 軸線座標を解決（Distance が無い場合は Span から累積距離を推定）
            if (data?.Grids != null)
            {
                // Axis is compared with ==, which is ordinal and case-sensitive, so a grid with
                // Axis "x" is ignored. Grids without a label are dropped too.
                var xGrids = data.Grids.Where(g => g?.Axis == "X" && !string.IsNullOrEmpty(g.Label)).ToList();
                var yGrids = data.Grids.Where(g => g?.Axis == "Y" && !string.IsNullOrEmpty(g.Label)).ToList();
                PopulateAxisCoords(xGrids, _xCoords);
                PopulateAxisCoords(yGrids, _yCoords);
            }

            // 各 Floor の床Z（origin_z から順に Height を足し上げる）
            double cumZ = _originZ;
            if (_levels != null)
            {
                foreach (var level in _levels)
                {
                    if (string.IsNullOrEmpty(level?.Name)) continue;
                    // Height is added before the value is stored, so a floor's Z includes its own
                    // height. For example, Origin_Z 0 with 1F Height 4000 and 2F Height 3500 gives
                    // 1F=4000 and 2F=7500. Unnamed levels add nothing, and a repeated name keeps
                    // the later value.
                    cumZ += level.Height;
                    _floorZ[level.Name] = cumZ;
                }
            }
        }

        private static void PopulateAxisCoords(List<GridLine> grids, Dictionary<string, double> coords)
        {
            if (grids == null || grids.Count == 0) return;

            // Distance が設定されていればそれを使用、無ければ先頭から Span を累積
            bool anyDistance = grids.Any(g => g.Distance != 0d);
            // A single non-zero Distance switches the whole axis to explicit mode, where grids
            // with Distance 0 sit at 0.
            if (anyDistance)
            {
                foreach (var g in grids)
                {
                    coords[g.Label] = g.Distance;
                }
            }
            else
            {
                double acc = 0d;
                foreach (var g in grids)
                {
                    // The first grid also gets its own Span, not 0. For example, spans 6000, 6000,
                    // 7000 give 6000, 12000 and 19000. A repeated label keeps its last value.
                    acc += g.Span;
                    coords[g.Label] = acc;
                }
            }
        }

        /// <summary>
        /// "X2-Y1" 形式を (X座標mm, Y座標mm) に解決。失敗時は null。
        /// </summary>
        public (double X, double Y)? ResolveGridIntersection(string gridIntersection)
        {
            if (string.IsNullOrEmpty(gridIntersection)) return null;
            // The text must split into exactly two parts: the first is looked up in the X table,
            // the second in the Y table. "X2-Y1" works, while "Y1-X2" or "X2-Y1-Z" return null.
            var parts = gridIntersection.Split('-', StringSplitOptions.None);
            if (parts.Length != 2) return null;

            var xLabel = parts[0].Trim();
            var yLabel = parts[1].Trim();
            if (!_xCoords.TryGetValue(xLabel, out double x)) return null;
            if (!_yCoords.TryGetValue(yLabel, out double y)) return null;
            return (x, y);
        }

        /// <summary>
        /// FloorName から床スラブ底面（床天端）の世界Z座標(mm)を解決。失敗時は null。
        /// </summary>
        public double? ResolveFloorZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            if (_floorZ.TryGetValue(floorName, out double z)) return z;
            return null;
        }

        /// <summary>
        /// FloorName からスラブ上面の世界Z座標(mm)を解決。失敗時は null。
        ///
        /// 計算式：<c>床Z + Top_of_Beam_Offset + (Slab_On_Beam ? thickness : 0) + SL_Offset</c>
        /// </summary>
        public double? ResolveSlabTopZ(string floorName, double thickness)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            // Takes the first level whose name matches case-insensitively. Its base Z comes from
            // _floorZ, which holds the last level with that name.
            var level = _levels?.FirstOrDefault(l =>
                string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            if (level == null) return null;
            if (!_floorZ.TryGetValue(level.Name, out double floorBottom)) return null;
            // Example: floor Z 7500, Top_of_Beam_Offset -100, Slab_On_Beam true with thickness
            // 150, SL_Offset 0 gives 7550. With Slab_On_Beam false the result is 7400.
            double slabTop = floorBottom + level.Top_of_Beam_Offset
                           + (level.Slab_On_Beam ? thickness : 0d)
                           + level.SL_Offset;
            return slabTop;
        }

        /// <summary>
        /// 梁上面（床Z + Top_of_Beam_Offset）の世界Z座標(mm)を解決。失敗時は null。
        /// </summary>
        public double? ResolveBeamTopZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            var level = _levels?.FirstOrDefault(l =>
                string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            if (level == null) return null;
            if (!_floorZ.TryGetValue(level.Name, out double floorBottom)) return null;
            // This is the same value ResolveColumnZ uses as a column's bottom.
            return floorBottom + level.Top_of_Beam_Offset;
        }

        /// <summary>
        /// FloorName から柱の下端Z・上端Zを取得（次層の Floor.Z + Top_of_Beam_Offset が柱上端）。
        /// 失敗時は null。
        /// </summary>
        public (double BottomZ, double TopZ)? ResolveColumnZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            int idx = _levels.FindIndex(l =>
                string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            // A blank or unknown floor name gives null.
            if (idx < 0) return null;

            var lv = _levels[idx];
            if (lv == null) return null;
            if (!_floorZ.TryGetValue(lv.Name, out double floorZ)) return null;

            double bottomZ = floorZ + lv.Top_of_Beam_Offset;

            double topZ;
            // When a following level has a known Z, the column runs up to that level's beam top.
            // For example, 1F at 4000 with offset 0 and 2F at 7500 with offset -50 give (4000,
            // 7450).
            if (idx < _levels.Count - 1)
            {
                var next = _levels[idx + 1];
                if (next != null && next.Name != null && _floorZ.TryGetValue(next.Name, out double nextFloorZ))
                {
                    topZ = nextFloorZ + next.Top_of_Beam_Offset;
                    return (bottomZ, topZ);
                }
            }

            // 最上層では、柱高は現在層の Height を使う。0 の場合は既定値にフォールバック。
            double layerHeight = idx + 1 < _levels.Count ? _levels[idx + 1].Height : 0d;
            // The height is chosen in a fixed order: the next level's Height (when the next level
            // exists but has no stored Z), then this level's Height, then 4000. For example, a top
            // level with Height 3500 and bottom 4000 gives (4000, 7500).
            if (layerHeight <= 0)
            {
                layerHeight = lv.Height;
            }
            if (layerHeight <= 0)
            {
                layerHeight = 4000d;
            }

            topZ = bottomZ + layerHeight;

            return (bottomZ, topZ);
        }

        public (double BottomZ, double TopZ)? ResolveWallZ(string floorName)
        {
            // Walls take exactly the column range for the same floor.
            var z = ResolveColumnZ(floorName);
            if (z == null) return null;
            return (z.Value.BottomZ, z.Value.TopZ);
        }

        /// <summary>
        /// 全軸線符号のリストを返す（レポート用）
        /// </summary>
        public IReadOnlyList<string> XGridLabels => _xCoords.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
        /// <summary>
        /// Each access builds a new list of labels sorted by coordinate, lowest first.
        /// </summary>
        public IReadOnlyList<string> YGridLabels => _yCoords.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();

        // ============================================================
        // Analytical 変換向け座標解決 API
        // ============================================================

        /// <summary>
        /// Area 矩形コード <c>"X1Y4-X3Y10"</c> を解析し、
        /// 矩形境界 (xMin, xMax, yMin, yMax) mm を返す。失敗時は null。
        ///
        /// ハイフン区切りになっており、片方が左下、もう片方が右上の交点を表す。
        /// </summary>
        public (double xMin, double xMax, double yMin, double yMax)? ParseAreaCode(string areaCode)
        {
            if (string.IsNullOrWhiteSpace(areaCode)) return null;
            var trimmed = areaCode.Trim();
            // Digits only, with no spaces or slash. "X1Y4-X3Y10" matches, but "X1/Y4-X3/Y10" or
            // "X1aY4-..." do not.
            var m = Regex.Match(trimmed, @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;

            var lb = ResolveGridIntersection(m.Groups[1].Value + "-" + m.Groups[2].Value);
            var rt = ResolveGridIntersection(m.Groups[3].Value + "-" + m.Groups[4].Value);
            if (lb == null || rt == null) return null;

            // Min and Max make the corner order irrelevant: "X3Y10-X1Y4" gives the same rectangle
            // as "X1Y4-X3Y10".
            return (
                Math.Min(lb.Value.X, rt.Value.X),
                Math.Max(lb.Value.X, rt.Value.X),
                Math.Min(lb.Value.Y, rt.Value.Y),
                Math.Max(lb.Value.Y, rt.Value.Y));
        }

        /// <summary>
        /// 梁の始終点表記 <c>"X1/Y4-X3/Y10"</c> を解析し、
        /// 始点 (start) と終点 (end) の座標(mm) を返す。失敗時は null。
        ///
        /// 交点内の "/" は省略可。
        /// </summary>
        public ((double X, double Y) Start, (double X, double Y) End)? ParseBaseGridEdge(string baseGrid)
        {
            if (string.IsNullOrWhiteSpace(baseGrid)) return null;
            // X2/Y1-X4/Y2 形式。区切りの / の周囲に空白が入ることもあるため許容。
            var match = Regex.Match(baseGrid.Trim(), @"^(X\d+)\s*/?\s*(Y\d+)\s*-\s*(X\d+)\s*/?\s*(Y\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return null;

            // Unlike ParseAreaCode, start and end stay in written order, so "X3/Y1-X1/Y1" runs in
            // the negative X direction.
            var start = ResolveGridIntersection(match.Groups[1].Value + "-" + match.Groups[2].Value);
            var end = ResolveGridIntersection(match.Groups[3].Value + "-" + match.Groups[4].Value);
            if (start == null || end == null) return null;
            return (start.Value, end.Value);
        }

        /// <summary>
        /// 方向文字列 <c>"X+"</c>/<c>"X-"</c>/<c>"Y+"</c>/<c>"Y-"</c> を
        /// 単位ベクトル (dx, dy) に変換する。失敗時は null。
        /// </summary>
        public static (double dx, double dy)? ParseDirection(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return null;
            // Matching ignores case ("x+" is accepted) and surrounding spaces. Any other form,
            // such as "+X", returns null.
            switch (direction.Trim().ToUpperInvariant())
            {
                case "X+":
                    return (1d, 0d);
                case "X-":
                    return (-1d, 0d);
                case "Y+":
                    return (0d, 1d);
                case "Y-":
                    return (0d, -1d);
                default:
                    return null;
            }
        }
    }
}
