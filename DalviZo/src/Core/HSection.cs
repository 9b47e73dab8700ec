namespace DalviZo.Core
{
    /// <summary>
    /// H 形鋼の断面 (SectionProfile の派生)。
    /// </summary>
    public class HSection : SectionProfile
    {
        public override string ShapeType { get { return "H"; } }

        /// <summary>H 形鋼の全高さ (mm)。</summary>
        public double Height { get; set; }

        /// <summary>H 形鋼 フランジ部の幅 (mm)。</summary>
        public double FlangeWidth { get; set; }

        /// <summary>H 形鋼 ウェブ板厚 (mm)。</summary>
        public double WebThickness { get; set; }

        /// <summary>H 形鋼 フランジ板厚 (mm)。</summary>
        public double FlangeThickness { get; set; }

        /// <summary>
        /// 断面の外形寸法を取得する。
        /// キー: Height / FlangeWidth / WebThickness / FlangeThickness
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, double> GetDimensions()
        {
            return new System.Collections.Generic.Dictionary<string, double>
            {
                { "Height",         Height },
                { "FlangeWidth",    FlangeWidth },
                { "WebThickness",   WebThickness },
                { "FlangeThickness", FlangeThickness }
            };
        }

        /// <summary>
        /// This produces the same "H-HxBxtwxtf" shape that the H pattern in JisSteelDatabase
        /// parses. The numbers use the current culture's default double formatting.
        /// </summary>
        public override string ToProfileString()
        {
            return $"H-{Height}x{FlangeWidth}x{WebThickness}x{FlangeThickness}";
        }

        /// <summary>
        /// H 形鋼の断面寸法の妥当性を確認する。
        /// - Height &gt; 0, FlangeWidth &gt; 0, WebThickness &gt; 0, FlangeThickness &gt; 0、
        /// - WebThickness &lt; FlangeWidth、
        /// - FlangeThickness * 2 &lt; Height を判定する。
        /// 誤り時は errorMessage に具体的な内容を返す。
        /// </summary>
        public bool Validate(out string errorMessage)
        {
            // The checks run in order and only the first failure is reported, so a section with
            // several bad values shows one message at a time.
            if (Height <= 0) { errorMessage = $"Height must be > 0, got: {Height}"; return false; }
            if (FlangeWidth <= 0) { errorMessage = $"FlangeWidth must be > 0, got: {FlangeWidth}"; return false; }
            if (WebThickness <= 0) { errorMessage = $"WebThickness must be > 0, got: {WebThickness}"; return false; }
            if (FlangeThickness <= 0) { errorMessage = $"FlangeThickness must be > 0, got: {FlangeThickness}"; return false; }
            // The web must be thinner than the flange width, or the web would be as wide as the
            // flanges.
            if (WebThickness >= FlangeWidth) { errorMessage = $"WebThickness ({WebThickness}) must be < FlangeWidth ({FlangeWidth})"; return false; }
            // Both flanges together must be shorter than the full height, leaving a positive web
            // height. For example, H-100x50x5x7 gives 14 < 100.
            if (FlangeThickness * 2.0 >= Height) { errorMessage = $"FlangeThickness * 2 ({FlangeThickness * 2.0}) must be < Height ({Height})"; return false; }
            errorMessage = null;
            return true;
        }

        public override string ToString() => $"H({Height}x{FlangeWidth}x{WebThickness}x{FlangeThickness})";
    }
}
