using System.Threading;
using System.Threading.Tasks;

namespace DalviZo.AI
{
    /// <summary>
    /// 対応 LLM ProviderId。
    /// </summary>
    public enum ProviderId
    {
        /// <summary>
        /// Members have implicit numeric values, so new providers belong at the end if values are
        /// stored anywhere.
        /// </summary>
        OpenAI,
        Anthropic,
        Gemini,
    }

    /// <summary>
    /// 全 LLM プロバイダ共通の I/F。
    /// プロンプトの組み立てと HTTP 通信はすべて各実装クラスで完結し、
    /// 呼び出し側はプロバイダ依存しない形で `GenerateAsync` を呼ぶ。
    /// </summary>
    public interface ILLMProvider
    {
        /// <summary>
        /// Each implementation should report a distinct Id that matches its own provider.
        /// </summary>
        ProviderId Id { get; }
        string Name { get; }

        /// <summary>推奨モデル名（JSON Mode 対応を最優先）</summary>
        string DefaultModel { get; }

        /// <summary>
        /// プロンプトを送信して応答を取得する。
        /// 失敗時も例外を投げず <see cref="LLMResponse.ErrorMessage"/> に詰める。
        /// </summary>
        Task<LLMResponse> GenerateAsync(LLMRequest req, string apiKey, CancellationToken ct);

        /// <summary>トークン数から見積りコスト (USD) を計算する。</summary>
        decimal EstimateCost(int inputTokens, int outputTokens);

        /// <summary>設定ダイアログの「接続テスト」から呼ぶ。</summary>
        Task<string> TestConnectionAsync(string apiKey, CancellationToken ct);
    }
}
