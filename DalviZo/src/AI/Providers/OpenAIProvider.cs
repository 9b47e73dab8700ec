/*
 * Sends a system prompt and a user prompt to the OpenAI chat completions endpoint with JSON-object
 * output forced, and turns the reply into an LLMResponse. GenerateAsync builds the request body
 * and posts it through the shared HTTP client. It hands a successful body to ParseResponse, which
 * reads the content, finish reason and token usage and prices them with EstimateCost. Transport
 * errors, cancellation, non-success status codes and unparseable JSON come back as MakeError
 * responses rather than exceptions. TestConnectionAsync reuses GenerateAsync with a one-token
 * request and reports only the error text.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalviZo.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalviZo.AI.Providers
{
    /// <summary>
    /// OpenAI Chat Completions.
    ///
    /// 仕様:
    /// <code>
    ///   POST /chat/completions
    ///   model: "gpt-4o-mini"
    ///   response_format: {"type": "json_object"}   // ← JSON Mode
    ///   temperature: 0.0 〜 0.4
    /// </code>
    /// response_format は gpt-4o / gpt-4o-mini 群で利用可。古い gpt-4 / gpt-3.5-turbo では
    /// 400 が返るので、それらは DefaultModel に含めない方針。
    /// </summary>
    public class OpenAIProvider : ILLMProvider
    {
        public ProviderId Id => ProviderId.OpenAI;
        public string Name => "OpenAI";
        public string DefaultModel => ProviderDefaults.GetDefaultModel(ProviderId.OpenAI);

        // 概算単価 (USD / 100万トークン)。
        private const decimal InputPricePerMillion = 5.0m;
        private const decimal OutputPricePerMillion = 15.0m;

        /// <summary>
        /// Dividing by the decimal 1_000_000m keeps fractions that integer division would drop. For
        /// example, 2000 input and 500 output tokens give 0.002×5 + 0.0005×15 = 0.0175 USD.
        /// </summary>
        public decimal EstimateCost(int inputTokens, int outputTokens)
        {
            return (inputTokens / 1_000_000m) * InputPricePerMillion
                 + (outputTokens / 1_000_000m) * OutputPricePerMillion;
        }

        public async Task<LLMResponse> GenerateAsync(LLMRequest req, string apiKey, CancellationToken ct)
        {
            // These two argument checks throw before any request is built, unlike the later
            // failures, which are returned as error responses.
            if (req == null) throw new ArgumentNullException(nameof(req));
            if (string.IsNullOrEmpty(apiKey)) throw new ArgumentNullException(nameof(apiKey));

            // A null or empty model on the request falls back to DefaultModel.
            var model = string.IsNullOrEmpty(req.Model) ? DefaultModel : req.Model;
            var endpoint = ProviderDefaults.GetDefaultEndpoint(ProviderId.OpenAI) + "/chat/completions";

            // Null prompts are sent as empty strings. The system message goes first, then the user
            // message.
            var body = new JObject
            {
                ["model"] = model,
                ["max_tokens"] = req.MaxTokens,
                ["temperature"] = req.Temperature,
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "system", ["content"] = req.SystemPrompt ?? "" },
                    new JObject { ["role"] = "user",   ["content"] = req.UserPrompt   ?? "" },
                },
                // ── JSON Mode を強制 ──
                ["response_format"] = new JObject { ["type"] = "json_object" },
            };

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                // The bearer key is set on this one request, so the shared client carries no
                // per-key state.
                httpReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                httpReq.Content = new StringContent(body.ToString(Formatting.None),
                                                    Encoding.UTF8, "application/json");

                string respText;
                System.Net.Http.HttpResponseMessage httpResp;
                // Only the send is wrapped. A cancelled token and a client timeout both surface as
                // TaskCanceledException and give the same message.
                try
                {
                    httpResp = await SharedHttpClient.Instance.SendAsync(httpReq, ct).ConfigureAwait(false);
                }
                catch (System.Net.Http.HttpRequestException ex)
                {
                    return MakeError("HTTP error: " + LogMasker.MaskAnyKeysInText(ex.Message));
                }
                catch (TaskCanceledException)
                {
                    return MakeError("Request canceled or timed out.");
                }

                // The body is read before the status check so that the error path can include the
                // server's text.
                respText = await httpResp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // For example, a 401 reply yields "HTTP 401: " followed by the body after it has
                // passed through MaskAnyKeysInText.
                if (!httpResp.IsSuccessStatusCode)
                    return MakeError($"HTTP {(int)httpResp.StatusCode}: " + LogMasker.MaskAnyKeysInText(respText));

                return ParseResponse(respText);
            }
        }

        public async Task<string> TestConnectionAsync(string apiKey, CancellationToken ct)
        {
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
            // A null return means the call succeeded. Otherwise the caller gets the error message
            // to show.
            return string.IsNullOrEmpty(resp.ErrorMessage) ? null : resp.ErrorMessage;
        }

        private LLMResponse ParseResponse(string respText)
        {
            try
            {
                var jobj = JObject.Parse(respText);
                // Only the first choice is read. A missing content gives an empty string rather
                // than null.
                var content = jobj["choices"]?[0]?["message"]?["content"]?.ToString() ?? "";
                // A missing finish_reason reads as "stop", while MakeError uses "error", so
                // callers can tell a failure from a normal finish.
                var finishReason = jobj["choices"]?[0]?["finish_reason"]?.ToString() ?? "stop";
                var usageIn  = jobj["usage"]?["prompt_tokens"]?.Value<int>()     ?? 0;
                var usageOut = jobj["usage"]?["completion_tokens"]?.Value<int>() ?? 0;

                return new LLMResponse
                {
                    Content = content,
                    InputTokens = usageIn,
                    OutputTokens = usageOut,
                    CostUSD = EstimateCost(usageIn, usageOut),
                    FinishReason = finishReason,
                };
            }
            catch (JsonException ex)
            {
                return MakeError("Response parse failed: " + LogMasker.MaskAnyKeysInText(ex.Message));
            }
        }

        /// <summary>
        /// Zero tokens and zero cost keep a failed call from adding to any usage or cost totals.
        /// </summary>
        private static LLMResponse MakeError(string msg)
        {
            return new LLMResponse
            {
                Content = "",
                InputTokens = 0,
                OutputTokens = 0,
                CostUSD = 0m,
                FinishReason = "error",
                ErrorMessage = msg,
            };
        }
    }
}
