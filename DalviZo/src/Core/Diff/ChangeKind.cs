namespace DalviZo.Core.Diff
{
    /// <summary>LLM の改変結果に対する差分型。</summary>
    public enum ChangeKind { Add, Remove, Modify }
}
