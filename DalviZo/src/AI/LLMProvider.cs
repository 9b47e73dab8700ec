using System;
using System.Threading;
using System.Threading.Tasks;
using DalviZo.AI.Providers;

namespace DalviZo.AI
{
    /// <summary>
    /// Request payload sent to an LLM provider, constructed per call.
    /// </summary>
    public class LLMRequest
    {
        public string SystemPrompt { get; set; }
        public string UserPrompt { get; set; }

        /// <summary>
        /// JSON Schema text for the structured output. Defaults to null.
        /// </summary>
        public string StructuredOutputSchema { get; set; }

        public int MaxTokens { get; set; } = 8000;
        public float Temperature { get; set; } = 0.2f;
        public string Model { get; set; }
    }

    /// <summary>
    /// Response from an LLM provider.
    /// </summary>
    public class LLMResponse
    {
        public string Content { get; set; }
        public int InputTokens { get; set; }
        public int OutputTokens { get; set; }
        public decimal CostUSD { get; set; }
        public string FinishReason { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Only a "stop" finish counts as success, compared without regard to case. A null
        /// FinishReason, an error or "length" are all failures.
        /// </summary>
        public bool IsSuccess => string.Equals(FinishReason, "stop", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The sum can overflow for extreme counts, since it is plain int addition.
        /// </summary>
        public int TotalTokens => InputTokens + OutputTokens;
    }

    /// <summary>
    /// Provider factory.
    /// </summary>
    public static class LLMProviderFactory
    {
        /// <summary>
        /// A new provider instance is returned on each call, and it is not shared between
        /// generations.
        /// </summary>
        public static ILLMProvider Create(ProviderId id)
        {
            switch (id)
            {
                case ProviderId.OpenAI:
                    return new OpenAIProvider();
                case ProviderId.Anthropic:
                    return new AnthropicProvider();
                case ProviderId.Gemini:
                    return new GeminiProvider();
                default:
                    // Guards against casting an out-of-range integer to ProviderId.
                    throw new ArgumentOutOfRangeException(nameof(id), $"Unknown provider id: {id}");
            }
        }
    }
}
