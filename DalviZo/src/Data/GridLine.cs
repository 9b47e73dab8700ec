using System.ComponentModel;
using System.Text.Json.Serialization;
using CsvHelper.Configuration.Attributes;

namespace DalviZo.Data
{
    /// <summary>
    /// 通芯
    /// </summary>
    public class GridLine
    {
        /// <summary>
        /// 軸方向
        /// </summary>
        public string Axis { get; set; }

        /// <summary>
        /// 通芯ラベル
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// スパン
        /// </summary>
        public double Span { get; set; }

        /// <summary>
        /// 基準からの距離（計算値）
        /// </summary>
        [Ignore]
        [JsonIgnore]
        [Browsable(false)]
        public double Distance { get; set; }
    }
}
