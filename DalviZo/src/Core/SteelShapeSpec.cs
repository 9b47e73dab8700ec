namespace DalviZo.Core
{
    /// <summary>鉄骨形状カテゴリ。</summary>
    public enum SteelShapeCategory { HSection, BoxSection, PipeSection }

    /// <summary>
    /// 検証結果の重要度。
    /// </summary>
    public enum ValidationSeverity { Error, Warning }
}
