namespace DalviZo.AI
{
    /// <summary>
    /// 自動生成のモード。
    /// <list type="bullet">
    ///   <item><description><see cref="Hybrid"/>  : Rule → 検証 → （任意）LLM refinement → 再検証</description></item>
    ///   <item><description><see cref="RuleOnly"/>: API を呼ばず <c>AutoGenerateRules.GenerateAllLogic</c> のみで完結</description></item>
    ///   <item><description><see cref="LLMOnly"/> : LLM から生成を取得し、検証する</description></item>
    /// </list>
    /// </summary>
    public enum GenerationMode
    {
        /// <summary>
        /// Members are declared without explicit values, so reordering them changes their numeric
        /// values.
        /// </summary>
        Hybrid,
        RuleOnly,
        LLMOnly
    }
}
