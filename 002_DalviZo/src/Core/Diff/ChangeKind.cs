namespace DalviZo.Core.Diff
{
    /// <summary>v5.9 P3-6 — LLM の改変結果に対する差分型。</summary>
    public enum ChangeKind { Add, Remove, Modify }
}
