namespace DalviZo.Core
{
    /// <summary>
    /// 鋼材1断面の全断面性能を保持するクラス。
    /// ProfileKey は正規化（小文字化）された断面名の内部キー文字列。
    /// </summary>
    public class JisSteelSection
    {
        /// <summary>内部キー（例："h-500x200x10x16"、"box-400x400x16"、"p-318.5x12.0"）</summary>
        public string ProfileKey { get; set; }

        /// <summary>
        /// Set from the shape string at parse time and used by the finders to filter candidates.
        /// </summary>
        public SteelShapeCategory Category { get; set; }

        /// <summary>H形鋼：高さ / 角形鋼管：外寸法 / 円形鋼管：外径</summary>
        public double H { get; set; }
        /// <summary>H形鋼：フランジ幅 / 角形鋼管：外寸法 / 円形鋼管：外径</summary>
        public double B { get; set; }

        /// <summary>H形鋼：ウェブ厚 / それ以外：0</summary>
        public double tw { get; set; }
        /// <summary>H形鋼：フランジ厚 / それ以外：0</summary>
        public double tf { get; set; }
        /// <summary>角形鋼管 / 円形鋼管：肉厚</summary>
        public double t { get; set; }

        /// <summary>断面積 A (mm²)</summary>
        public double A { get; set; }
        /// <summary>
        /// These fields are all in mm-based units and derived from H, B and the thicknesses. For
        /// pipes, the x and y values are equal.
        /// </summary>
        public double Ix { get; set; }   // mm⁴
        public double Iy { get; set; }
        public double Zx { get; set; }   // mm³
        public double Zy { get; set; }
        public double ix { get; set; }   // mm
        /// <summary>
        /// FindMinForColumn uses this weak-axis radius for slenderness, so a value of 0 disables
        /// that check.
        /// </summary>
        public double iy { get; set; }   // mm
        /// <summary>単位重量（kg/m）</summary>
        public double WeightPerM { get; set; }
    }
}
