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
    /// Anthropic Messages API.
    /// <code>
    ///   POST /messages            headers: x-api-key, anthropic-version
    ///   { model, max_tokens, temperature, system, messages: [{ role: "user", content }] }
    ///   → { content: [{ type: "text", text }], stop_reason, usage: { input_tokens, output_tokens } }
    /// </code>
    /// stop_reason "end_turn" is reported as FinishReason "stop" and "max_tokens" as "length", the
    /// names HybridGenerator checks.
    /// </summary>
    public class AnthropicProvider : ILLMProvider
    {
        public ProviderId Id => ProviderId.Anthropic;
        public string Name => "Anthropic";
        public string DefaultModel => ProviderDefaults.GetDefaultModel(ProviderId.Anthropic);

        // 概算単価 (USD / 100万トークン)。
        private const decimal InputPricePerMillion = 15.0m;
        private const decimal OutputPricePerMillion = 75.0m;

        /// <summary>
        /// Prices are per million tokens. So 1,000 input and 500 output tokens cost 0.001 × 15 +
        /// 0.0005 × 75 = 0.0525 USD. Decimal keeps these small fractions exact.
        /// </summary>
        public decimal EstimateCost(int inputTokens, int outputTokens)
        {
            return (inputTokens / 1_000_000m) * InputPricePerMillion
                 + (outputTokens / 1_000_000m) * OutputPricePerMillion;
        }

        public async Task<LLMResponse> GenerateAsync(LLMRequest req, string apiKey, CancellationToken ct)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));
            // A missing key throws here instead of returning an error response, so the caller
            // finds out before any network call is made.
            if (string.IsNullOrEmpty(apiKey)) throw new ArgumentNullException(nameof(apiKey));

            // An empty Model falls back to the provider default, so a request never goes out
            // without a model name.
            var model = string.IsNullOrEmpty(req.Model) ? DefaultModel : req.Model;
            // The endpoint is always the provider's default base plus "/messages". No request can
            // override it.
            var endpoint = ProviderDefaults.GetDefaultEndpoint(ProviderId.Anthropic) + "/messages";

            // Only a single user turn is sent. Null prompts become empty strings, so the "system"
            // and "content" fields are always present in the body.
            var body = new JObject
            {
                ["model"] = model,
                ["max_tokens"] = req.MaxTokens,
                ["temperature"] = req.Temperature,
                ["system"] = req.SystemPrompt ?? "",
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "user", ["content"] = req.UserPrompt ?? "" },
                },
            };

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                // The key is set on this request message, not on the shared client. Concurrent
                // calls with different keys therefore never share headers.
                httpReq.Headers.Add("x-api-key", apiKey);
                httpReq.Headers.Add("anthropic-version", "2023-06-01");
                httpReq.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage httpResp;
                try
                {
                    // Every call goes through one shared client instance.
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
                    // propagates; the caller gets an error response instead of an exception.
                    return MakeError("Request canceled or timed out.");
                }

                // The body is read before the status check so that a failed call can report the
                // server's error text, masked the same way.
                var respText = await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!httpResp.IsSuccessStatusCode)
                    return MakeError($"HTTP {(int)httpResp.StatusCode}: " + LogMasker.MaskAnyKeysInText(respText));

                return ParseResponse(respText);
            }
        }

        public async Task<string> TestConnectionAsync(string apiKey, CancellationToken ct)
        {
            // This is the smallest call that still proves the key and endpoint work: one output
            // token at temperature 0.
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
                var content = new StringBuilder();
                // A missing "content" array yields empty text, not an error. Non-text blocks are
                // skipped, and text blocks are joined with no separator.
                foreach (var block in jobj["content"] as JArray ?? new JArray())
                {
                    if ((string)block["type"] == "text") content.Append((string)block["text"]);
                }
                var stopReason = jobj["stop_reason"]?.ToString();
                // "end_turn", "stop_sequence" and a missing stop_reason all become "stop".
                // "max_tokens" becomes "length". Any other value is passed on unchanged.
                var finishReason = stopReason == "max_tokens" ? "length"
                                 : stopReason == null || stopReason == "end_turn" || stopReason == "stop_sequence" ? "stop"
                                 : stopReason;
                // Missing usage counts as zero tokens, which makes CostUSD zero.
                var usageIn = jobj["usage"]?["input_tokens"]?.Value<int>() ?? 0;
                var usageOut = jobj["usage"]?["output_tokens"]?.Value<int>() ?? 0;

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
                // Only JSON errors are turned into an error response here. JObject.Parse reports
                // malformed text as a JsonException subtype; other exceptions propagate.
                return MakeError("Response parse failed: " + LogMasker.MaskAnyKeysInText(ex.Message));
            }
        }

        private static LLMResponse MakeError(string msg)
        {
            // Error responses carry empty Content and FinishReason "error". Token counts and
            // CostUSD keep their default values.
            return new LLMResponse { Content = "", FinishReason = "error", ErrorMessage = msg };
        }
    }
}
