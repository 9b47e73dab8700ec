namespace DalviZo.Core
{
    /// <summary>v5.9 P2-17b — 鉄骨形状カテゴリ。</summary>
    public enum SteelShapeCategory { HSection, BoxSection, PipeSection }

    /// <summary>
    /// v5.9 P2-3 の検証結果の重要度。
    /// </summary>
    public enum ValidationSeverity { Error, Warning }
}
