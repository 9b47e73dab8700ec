using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// グローバル設定 - 建物全体の基本情報
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// 単位系 (metric / imperial)
        /// </summary>
        public string UnitSystem { get; set; } = "metric";

        /// <summary>
        /// 基準点 X座標
        /// </summary>
        public double Origin_X { get; set; }

        /// <summary>
        /// 基準点 Y座標
        /// </summary>
        public double Origin_Y { get; set; }

        /// <summary>
        /// 基準点 Z座標
        /// </summary>
        public double Origin_Z { get; set; }

        /// <summary>
        /// 北方向 (X+ / Y+ / 0-360度)
        /// </summary>
        public string North_Direction { get; set; } = "Y+";

        /// <summary>
        /// 真北方向の角度 (0-360度)
        /// </summary>
        public double True_North_Angle { get; set; }
    }
}
