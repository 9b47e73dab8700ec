/*
 * Computes heights in millimetres from a list of named floor levels: floor level, top of beam,
 * slab levels, column heights and wall bottom and top. The constructor stores precomputed sums for
 * FL, T.O.B and Distance + SL_Offset in name-keyed tables, fixed at that moment. GetSlabTopLevel
 * and the upper side of column and wall heights instead read the Level objects directly. "Upper"
 * always means the next entry in list order, so the list has to run from lowest to highest. The
 * plain getters return 0 for an unknown floor, while column and wall calculations throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// ルール5：高さ計算。
    /// 疑似代数式（Excel N列, C列TOSL階）は使わず、プログラムで直接計算。
    /// Ver 2.3: FLとSLの分離計算をサポート。
    /// </summary>
    public class MB_HeightCalculator
    {
        /// <summary>
        /// The list passed to the constructor, or a new empty list for null; its order decides
        /// which level sits above which.
        /// </summary>
        private List<Level> _levels;
        private GlobalSettings _global;

        // Performance caches (built once on construction or when _levels changes)
        private Dictionary<string, Level> _levelByName;
        /// <summary>
        /// Maps a level name to the Level object that follows it in the list; the last level gets
        /// no entry, which is how a floor with nothing above is detected.
        /// </summary>
        private Dictionary<string, Level> _upperLevelByName;
        /// <summary>
        /// Distance + Top_of_Beam_Offset per name; e.g. Distance 3000 and offset -150 store 2850.
        /// </summary>
        private Dictionary<string, double> _topOfBeamCache;
        /// <summary>
        /// Distance + SL_Offset per name, read only by GetSlabLevel.
        /// </summary>
        private Dictionary<string, double> _slabLevelCache;
        private Dictionary<string, double> _floorLevelCache;

        public MB_HeightCalculator(GlobalSettings global, List<Level> levels)
        {
            _global = global;
            // With a null or empty list every getter returns 0 and column or wall calculations
            // throw the "not found" error.
            _levels = levels ?? new List<Level>();
            BuildCaches();
        }

        private void BuildCaches()
        {
            // Ordinal comparers make lookups exact and case-sensitive: "2fl" or "2FL " will not
            // match a level named "2FL".
            _levelByName = new Dictionary<string, Level>(StringComparer.Ordinal);
            _upperLevelByName = new Dictionary<string, Level>(StringComparer.Ordinal);
            _topOfBeamCache = new Dictionary<string, double>(StringComparer.Ordinal);
            _slabLevelCache = new Dictionary<string, double>(StringComparer.Ordinal);
            _floorLevelCache = new Dictionary<string, double>(StringComparer.Ordinal);

            for (int i = 0; i < _levels.Count; i++)
            {
                var level = _levels[i];
                // Entries without a name are skipped but still hold a list position, so the entry
                // before one takes it as its upper neighbour.
                if (level?.Name == null) continue;
                // When two levels share a name, the later one's values replace the earlier ones in
                // these tables.
                _levelByName[level.Name] = level;
                _topOfBeamCache[level.Name] = level.Distance + level.Top_of_Beam_Offset;
                _slabLevelCache[level.Name] = level.Distance + level.SL_Offset;
                _floorLevelCache[level.Name] = level.Distance;

                if (i + 1 < _levels.Count)
                {
                    _upperLevelByName[level.Name] = _levels[i + 1];
                }
            }
        }

        /// <summary>
        /// FL（フロアレベル、仕上げ面高さ）を取得。
        /// 単位：mm
        /// </summary>
        public double GetFloorLevel(string floor)
        {
            // Blank names and names not in the table both return 0, so a missing floor looks the
            // same as one at height 0.
            if (string.IsNullOrWhiteSpace(floor))
            {
                return 0;
            }
            if (_floorLevelCache.TryGetValue(floor, out double level))
            {
                return level;
            }
            return 0;
        }

        /// <summary>
        /// FL（フロアレベル、仕上げ面高さ）。
        /// 単位：mm
        /// [Ver 2.3変更] 引数をposからfloor(階名)に変更。
        /// </summary>
        public double CalculateFloorLevel(string floor)
        {
            return GetFloorLevel(floor);
        }

        /// <summary>
        /// T.O.B（パネルゾーン上端高さ）を取得
        /// </summary>
        /// <param name="floor">階名（例: "2FL", "1FL", "RFL"）</param>
        /// <returns>T.O.B高さ（mm）</returns>
        public double GetTopOfBeamLevel(string floor)
        {
            if (string.IsNullOrWhiteSpace(floor))
            {
                return 0;
            }
            // Returns the stored Distance + Top_of_Beam_Offset; unknown names give 0 like the
            // other getters.
            if (_topOfBeamCache.TryGetValue(floor, out double level))
            {
                return level;
            }
            return 0;
        }

        /// <summary>
        /// SL（Structure Level - 構造スラブ下端高さ）を取得
        /// </summary>
        /// <param name="floor">階名（例: "2FL", "1FL", "RFL"）</param>
        /// <returns>SL高さ（mm）</returns>
        [Obsolete("Use GetSlabTopLevel(floor, thickness) instead. SL is now ToB-based per Specification_Analytical_Physical_v1 § 3.3.")]
        public double GetSlabLevel(string floor)
        {
            if (string.IsNullOrWhiteSpace(floor))
            {
                return 0;
            }
            // This value is Distance + SL_Offset with no beam offset; e.g. Distance 3000 and
            // SL_Offset -50 give 2950, whereas GetSlabTopLevel starts from T.O.B.
            if (_slabLevelCache.TryGetValue(floor, out double level))
            {
                return level;
            }
            return 0;
        }

        /// <summary>
        /// スラブ天端高さを ToB ベースで算定。
        /// スラブ天端 = ToB + (Slab_On_Beam ? thickness : 0) + SL_Offset
        /// </summary>
        /// <param name="floor">階名（例: "2FL", "1FL", "RFL"）</param>
        /// <param name="thickness">スラブ厚（mm）。Catalog_Slab の Thichness1を渡す想定。</param>
        public double GetSlabTopLevel(string floor, double thickness)
        {
            if (string.IsNullOrWhiteSpace(floor)) return 0;
            // Reads the Level object itself rather than a cached sum so the Slab_On_Beam flag can
            // be checked.
            if (!_levelByName.TryGetValue(floor, out var level) || level == null)
            {
                return 0;
            }
            // e.g. Distance 3000, T.O.B offset -150, thickness 150 and SL_Offset 0 give 3000 when
            // Slab_On_Beam is set, or 2850 when it is not.
            double beamExtra = level.Slab_On_Beam ? thickness : 0.0;
            return level.Distance + level.Top_of_Beam_Offset + beamExtra + level.SL_Offset;
        }

        /// <summary>
        /// 柱の高さを計算（単一部材モデル）
        /// 柱の下端：下階のT.O.B
        /// 柱の上端：上階のT.O.B
        /// 高さ = 上階のT.O.B - 下階のT.O.B - Offset_Base - Offset_Top
        /// </summary>
        public double CalculateColumnHeight(LayoutColumn column)
        {
            // 下階のT.O.B（階名そのままでキャッシュ検索）
            double tob_lower = GetTopOfBeamLevel(column.Floor);

            // The upper neighbour supplies the top; e.g. lower T.O.B 2850 and upper 6000 − 150 =
            // 5850 give a 3000 height with zero offsets. With no upper entry the floor is either
            // unknown or the topmost level, and each case throws its own message.
            if (!_upperLevelByName.TryGetValue(column.Floor, out var floorLevel))
            {
                if (!_levelByName.ContainsKey(column.Floor))
                {
                    throw new InvalidOperationException(
                        $"Current floor '{column.Floor}' not found in Levels sheet.");
                }
                throw new InvalidOperationException(
                    $"Upper level not defined for floor {column.Floor}. " +
                    "Please define all levels in Levels sheet.");
            }

            // 上階のT.O.B（定義済みレベルの場合）
            double tob_upper = floorLevel.Distance + floorLevel.Top_of_Beam_Offset;

            // 単一部材：上階のT.O.B - 下階のT.O.B - Offset_Base - Offset_Top
            return tob_upper - tob_lower - column.Offset_Base - column.Offset_Top;
        }

        /// <summary>
        /// 壁の高さを計算（Ver 2.3 FL/SL分離対応）
        /// </summary>
        /// <param name="wall">壁データ</param>
        /// <param name="beamRegistry">梁位置情報（SL計算用、梁壁の場合のみ）</param>
        /// <param name="startPoint">始点座標（m単位）</param>
        /// <param name="endPoint">終点座標（m単位）</param>
        /// <param name="wallThickness">壁厚（m単位）</param>
        /// <param name="conversionFactor">単位変換係数（m単位から図面単位への変換）</param>
        /// <returns>下端と上端の高さ（mm単位、下端FL, 上端SL）</returns>
        public (double bottomHeight, double topHeight) CalculateWallHeight(
            LayoutWall wall, MB_BeamRegistry beamRegistry,
            Point3d startPoint, Point3d endPoint, double wallThickness, double conversionFactor)
        {
            // 下端：下階のT.O.B（階名そのままでキャッシュ検索）
            double bottomHeight = GetTopOfBeamLevel(wall.Floor);

            // 上端：上階のSL（梁壁の精密計算）
            if (!_upperLevelByName.TryGetValue(wall.Floor, out var upperFloorLevel))
            {
                // Same two failure cases as for columns: an unknown floor versus the topmost
                // floor.
                if (!_levelByName.ContainsKey(wall.Floor))
                {
                    throw new InvalidOperationException(
                        $"Current floor '{wall.Floor}' not found in Levels sheet.");
                }
                throw new InvalidOperationException(
                    $"Upper level not defined for floor {wall.Floor}. " +
                    "Please define all levels in Levels sheet.");
            }

            // The default top is the upper floor's T.O.B; it is replaced only when the beam
            // registry returns a value.
            double upperLevelHeight = upperFloorLevel.Distance + upperFloorLevel.Top_of_Beam_Offset;
            double topHeight = upperLevelHeight;

            // 梁壁の精密計算：壁中心点が梁上にある場合は梁壁として扱う
            if (beamRegistry != null)
            {
                // 壁中心点を計算（m単位）
                Point3d wallCenter = new Point3d(
                    (startPoint.X + endPoint.X) / 2.0,
                    (startPoint.Y + endPoint.Y) / 2.0,
                    upperLevelHeight * conversionFactor
                );

                // 梁上の壁かどうかを判定（壁厚の1/2 + 1000m単位以内）
                double toleranceDistance = (wallThickness / 2.0) + 1000.0 * conversionFactor;

                // The probe is the wall midpoint raised to the upper T.O.B times conversionFactor.
                // It is searched on the upper floor's name within half the wall thickness plus
                // 1000 scaled units. A returned level is divided by conversionFactor before use.
                double? beamBottomLevel = beamRegistry.GetBeamBottomLevel(
                    wallCenter, upperFloorLevel.Name, toleranceDistance);
                if (beamBottomLevel.HasValue)
                {
                    // 梁壁：梁の下端に合わせて配置（m単位からmmに変換）
                    topHeight = beamBottomLevel.Value / conversionFactor;
                }
            }

            return (bottomHeight, topHeight);
        }

        /// <summary>
        /// 階名を解析して、階番号の数字部分（屋上階は "R"）を返す（Ver 2.4以降は使用されません）
        /// </summary>
        [Obsolete("Ver 2.4以降は使用されません。階名はそのまま使用してください。")]
        private string ParseFloorName(string floor)
        {
            // Trims and upper-cases, maps "RF" or "R" to "R", and otherwise joins every digit,
            // e.g. "12FL" → "12" and both "B1F" and "1F" → "1". Blank or digit-free names fall
            // back to "1".
            if (string.IsNullOrWhiteSpace(floor))
                return "1";

            floor = floor.Trim().ToUpper();

            // "RF"や"R"はRF（ルーフフロア）を指す
            if (floor == "RF" || floor == "R")
                return "R";

            // 数字のみを抽出
            string numPart = string.Empty;
            foreach (char c in floor)
            {
                if (char.IsDigit(c))
                {
                    numPart += c;
                }
            }

            if (!string.IsNullOrEmpty(numPart))
            {
                return numPart;
            }

            return "1";
        }

        /// <summary>
        /// Ver 2.1: Levelsから直接階情報を取得（階名をキーとして使用）
        /// </summary>
        public List<Level> GetLevels()
        {
            // Returns the same list object the constructor stored, not a copy; adding or renaming
            // levels through it does not rebuild the name tables.
            return _levels;
        }
    }
}
