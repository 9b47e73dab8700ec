using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalviZo.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalviZo.AI.Providers
{
    /// <summary>
    /// Google Gemini API, generateContent.
    /// <code>
    ///   POST /models/{model}:generateContent      header: x-goog-api-key
    ///   { systemInstruction: { parts: [{ text }] }, contents: [{ role: "user", parts: [{ text }] }],
    ///     generationConfig: { maxOutputTokens, temperature, responseMimeType: "application/json" } }
    ///   → { candidates: [{ content: { parts: [{ text }] }, finishReason }],
    ///       usageMetadata: { promptTokenCount, candidatesTokenCount } }
    /// </code>
    /// finishReason "STOP" is reported as FinishReason "stop" and "MAX_TOKENS" as "length".
    /// </summary>
    public class GeminiProvider : ILLMProvider
    {
        public ProviderId Id => ProviderId.Gemini;
        public string Name => "Gemini";
        public string DefaultModel => ProviderDefaults.GetDefaultModel(ProviderId.Gemini);

        // 概算単価 (USD / 100万トークン)。
        private const decimal InputPricePerMillion = 1.25m;
        private const decimal OutputPricePerMillion = 10.0m;

        /// <summary>
        /// Prices are per million tokens. So 1,000 input and 500 output tokens cost 0.001 × 1.25 +
        /// 0.0005 × 10 = 0.00625 USD.
        /// </summary>
        public decimal EstimateCost(int inputTokens, int outputTokens)
        {
            return (inputTokens / 1_000_000m) * InputPricePerMillion
                 + (outputTokens / 1_000_000m) * OutputPricePerMillion;
        }

        public async Task<LLMResponse> GenerateAsync(LLMRequest req, string apiKey, CancellationToken ct)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            // A missing key throws instead of returning an error response, before any network call
            // is made.
            if (string.IsNullOrEmpty(apiKey)) throw new ArgumentNullException(nameof(apiKey));

            // An empty Model falls back to the provider default. The chosen name also becomes part
            // of the URL path below.
            var model = string.IsNullOrEmpty(req.Model) ? DefaultModel : req.Model;
            // The model name is percent-encoded because it becomes a path segment. A "/" or "?" in
            // it would otherwise change the URL.
            var endpoint = ProviderDefaults.GetDefaultEndpoint(ProviderId.Gemini)
                         + "/models/" + Uri.EscapeDataString(model) + ":generateContent";

            // responseMimeType asks for JSON output on every call, including the connection test.
            // Prompts sent through this provider therefore get a JSON-formatted reply.
            var body = new JObject
            {
                ["systemInstruction"] = new JObject
                {
                    ["parts"] = new JArray { new JObject { ["text"] = req.SystemPrompt ?? "" } },
                },
                ["contents"] = new JArray
                {
                    new JObject
                    {
                        ["role"] = "user",
                        ["parts"] = new JArray { new JObject { ["text"] = req.UserPrompt ?? "" } },
                    },
                },
                ["generationConfig"] = new JObject
                {
                    ["maxOutputTokens"] = req.MaxTokens,
                    ["temperature"] = req.Temperature,
                    ["responseMimeType"] = "application/json",
                },
            };

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                // The key travels as a header, so it never appears in the request URL or in
                // messages that echo the URL.
                httpReq.Headers.Add("x-goog-api-key", apiKey);
                httpReq.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    httpResp = await SharedHttpClient.Instance.SendAsync(httpReq, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    // Exception text can echo request details, so any keys are masked before the
                    // text reaches ErrorMessage.
                    return MakeError("HTTP error: " + LogMasker.MaskAnyKeysInText(ex.Message));
                }
                catch (TaskCanceledException)
                {
                    // This catches both caller cancellation and the client timeout. Neither one
                    // propagates out of this method.
                    return MakeError("Request canceled or timed out.");
                }

                // The body is read before the status check so that a failed call can report the
                // server's error text, masked.
                var respText = await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!httpResp.IsSuccessStatusCode)
                    return MakeError($"HTTP {(int)httpResp.StatusCode}: " + LogMasker.MaskAnyKeysInText(respText));

                return ParseResponse(respText);
            }
        }

        public async Task<string> TestConnectionAsync(string apiKey, CancellationToken ct)
        {
            // One output token at temperature 0 keeps the test call as small as possible.
            var test = new LLMRequest
            {
                SystemPrompt = "You are a test.",
                UserPrompt = "ping",
                Model = DefaultModel,
                MaxTokens = 1,
                Temperature = 0f,
            };
            var resp = await GenerateAsync(test, apiKey, ct).ConfigureAwait(false);
            if (resp == null) return "No response.";
            // Null means the test passed. Any other return value is the error text to show.
            return string.IsNullOrEmpty(resp.ErrorMessage) ? null : resp.ErrorMessage;
        }

        private LLMResponse ParseResponse(string respText)
        {
            try
            {
                var jobj = JObject.Parse(respText);
                // Only the first candidate is read. With no "candidates" at all, the result has
                // empty Content and FinishReason "stop", not an error.
                var candidate = jobj["candidates"]?[0];
                var content = new StringBuilder();
                foreach (var part in candidate?["content"]?["parts"] as JArray ?? new JArray())
                {
                    // A part without "text" appends nothing. Parts are joined with no separator.
                    content.Append((string)part["text"]);
                }
                var reason = candidate?["finishReason"]?.ToString();
                // "MAX_TOKENS" becomes "length". "STOP" or a missing reason becomes "stop". Any
                // other reason is lower-cased, e.g. "SAFETY" becomes "safety".
                var finishReason = reason == "MAX_TOKENS" ? "length"
                                 : reason == null || reason == "STOP" ? "stop"
                                 : reason.ToLowerInvariant();
                // Missing usage metadata counts as zero tokens, which makes CostUSD zero.
                var usageIn = jobj["usageMetadata"]?["promptTokenCount"]?.Value<int>() ?? 0;
                var usageOut = jobj["usageMetadata"]?["candidatesTokenCount"]?.Value<int>() ?? 0;

                return new LLMResponse
                {
                    Content = content.ToString(),
                    InputTokens = usageIn,
                    OutputTokens = usageOut,
                    CostUSD = EstimateCost(usageIn, usageOut),
                    FinishReason = finishReason,
                };
            }
            catch (JsonException ex)
            {
                // Only JSON errors are turned into an error response. Other exceptions from
                // parsing propagate to the caller.
                return MakeError("Response parse failed: " + LogMasker.MaskAnyKeysInText(ex.Message));
            }
        }

        private static LLMResponse MakeError(string msg)
        {
            // Error responses carry empty Content and FinishReason "error". Token counts and cost
            // keep their default values.
            return new LLMResponse { Content = "", FinishReason = "error", ErrorMessage = msg };
        }
    }
}
