namespace DalviZo.Data
{
    /// <summary>
    /// 通芯交点
    /// </summary>
    public class GridNode
    {
        /// <summary>
        /// X方向通芯ラベル
        /// </summary>
        public string X_Label { get; set; } = "";

        /// <summary>
        /// Y方向通芯ラベル
        /// </summary>
        public string Y_Label { get; set; } = "";

        /// <summary>
        /// X方向オフセット
        /// </summary>
        public double Offset_X { get; set; }

        /// <summary>
        /// Y方向オフセット
        /// </summary>
        public double Offset_Y { get; set; }

        /// <summary>
        /// 備考
        /// </summary>
        public string Notes { get; set; } = "";
    }
}
