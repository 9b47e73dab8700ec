using System;

namespace DalviZo.AI
{
    /// <summary>
    /// Maps each provider to its default model name and API base URL.
    /// </summary>
    public static class ProviderDefaults
    {
        /// <summary>
        /// Any provider not listed here throws, so adding a ProviderId value needs a case in both
        /// switches.
        /// </summary>
        public static string GetDefaultModel(ProviderId provider) => provider switch
        {
            ProviderId.OpenAI => "gpt-5",
            ProviderId.Anthropic => "claude-opus-4-7",
            ProviderId.Gemini => "gemini-2-pro",
            _ => throw new ArgumentOutOfRangeException(nameof(provider))
        };

        /// <summary>
        /// The environment variable MBP_LLM_ENDPOINT, when set, replaces the base URL for every
        /// provider (e.g. http://127.0.0.1:8765 for the local stand-in server); unset, the public one.
        /// </summary>
        public static string GetDefaultEndpoint(ProviderId provider)
        {
            string endpoint = provider switch
            {
                ProviderId.OpenAI => "https://api.openai.com/v1",
                ProviderId.Anthropic => "https://api.anthropic.com/v1",
                ProviderId.Gemini => "https://generativelanguage.googleapis.com/v1beta",
                _ => throw new ArgumentOutOfRangeException(nameof(provider))
            };
            string overrideUrl = Environment.GetEnvironmentVariable("MBP_LLM_ENDPOINT");
            return string.IsNullOrWhiteSpace(overrideUrl) ? endpoint : overrideUrl.Trim().TrimEnd('/');
        }
    }
}
