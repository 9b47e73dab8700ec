using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalviZo.AI.Providers;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.Security;

namespace DalviZo.AI
{
    /// <summary>
    /// Hybrid pipeline orchestrator:
    /// 
    /// Stage 1: Rule-based extraction (always runs)
    /// Stage 1.5: Structured syntax detection (when user prompt is e.g.
    ///            "RC, 5F, 30m x 24m" — route directly to deterministic parser)
    /// Stage 2: Sanitization (PII / confidential metadata removed)
    /// Stage 3: LLM call only for missing fields (or full LLM if natural language)
    /// Stage 4: Validation + retry on failure
    /// Stage 5: Caching + usage logging
    /// 
    /// Also:
    /// - OnProgress callback for live UI updates
    /// - Detailed logging of every stage transition
    /// - Better error propagation (full exception handler wrapper)
    /// </summary>
    public class HybridGenerator
    {
        /// <summary>Number of validation retries allowed (default 1).</summary>
        public int MaxRetries { get; set; } = 1;

        private readonly RateLimiter _rateLimiter;
        private readonly ResponseCache _cache;
        private readonly bool _useCache;

        public HybridGenerator(RateLimiter rateLimiter, ResponseCache cache, bool useCache = true)
        {
            _rateLimiter = rateLimiter ?? throw new ArgumentNullException(nameof(rateLimiter));
            _cache = cache;
            _useCache = useCache && cache != null;
        }

        /// <summary>
        /// Generate a building configuration using the appropriate stage and updating UI through OnProgress.
        /// </summary>
        public async Task<GenerationResult> GenerateAsync(GenerationRequest req, CancellationToken ct)
        {
            if (req == null) throw new ArgumentNullException(nameof(req));

            var result = new GenerationResult();

            try
            {
                // ============================================================
                // Stage 1.5: Structured syntax fast path
                // If the user typed something already in MakeBuilding's
                // structured syntax (e.g. "RC, 5F, 30m x 24m"), the
                // deterministic parser handles it directly. No LLM, no
                // rule-based extractor — both of which would lose the
                // exact MM values the user typed.
                // ============================================================
                if (req.Mode != GenerationMode.LLMOnly && LooksLikeStructuredSyntax(req.UserPrompt))
                {
                    Emit(req, "Parse", "Detected structured syntax — using deterministic parser (no LLM).");
                    result.Logs.Add("Structured syntax detected. Bypassing extractor/LLM (MB_BuildingPromptParser direct).");
                    // The prompt is trimmed before parsing, but the detector already trims each
                    // comma-separated token on its own.
                    result.Data = GenerateFromStructuredSyntax(req.UserPrompt.Trim(), result);
                    result.UsedLLM = false;
                    result.Success = result.Data != null;
                    Emit(req, "Done", result.Success ? "Generated from structured syntax." : "Structured syntax parse failed.", done: true);
                    return result;
                }

                // ============================================================
                // Stage 1: rule-based extraction
                // ============================================================
                Emit(req, "Extract", "Parsing prompt with rule-based extractor...");
                var extracted = RuleBasedExtractor.Extract(req.UserPrompt);
                result.Logs.Add($"Stage 1: extracted ({CountExtracted(extracted)} fields)");
                if (extracted.Warnings.Count > 0)
                    result.Warnings.AddRange(extracted.Warnings);

                // ============================================================
                // Stage 1 sufficient path
                // ============================================================
                if (req.Mode == GenerationMode.RuleOnly || extracted.IsSufficientForGeneration)
                {
                    // This branch is reachable only when extraction was sufficient, because
                    // RuleOnly and LLMOnly cannot both hold. LLMOnly then falls through to the
                    // language-model path even though the rule-based data would suffice.
                    if (req.Mode == GenerationMode.LLMOnly)
                    {
                        // User explicitly forced LLM; skip rule-based.
                        result.Logs.Add("Mode=LLMOnly: skipping rule-based path.");
                    }
                    else
                    {
                        if (extracted.IsSufficientForGeneration)
                        {
                            result.Logs.Add("Stage 1 sufficient. Using rule-only path.");
                            result.Data = GenerateFromRuleBased(extracted, result);
                            result.UsedLLM = false;
                            result.Success = result.Data != null;
                            return result;
                        }
                        else if (req.Mode == GenerationMode.RuleOnly)
                        {
                            // RuleOnly never calls the language model. When too little was
                            // extracted, GenerateFromRuleBased falls back to its minimal default
                            // shorthand.
                            result.Warnings.Add("RuleOnly mode but insufficient extraction. Using template defaults.");
                            result.Data = GenerateFromRuleBased(extracted, result);
                            result.UsedLLM = false;
                            result.Success = result.Data != null;
                            return result;
                        }
                    }
                }

                // ============================================================
                // Stage 2: LLM path
                // ============================================================
                result.UsedLLM = true;

                // Sanitize partial data built directly from the extracted fields.
                Emit(req, "Sanitize", "Removing confidential metadata from prompt...");
                // Only the stories, structure type and use go into the partial data. Plan sizes,
                // spans and floor height are counted by CountExtracted but are not carried here.
                var partial = ConvertExtractedToPartialBuildingData(extracted);
                var sanitized = PromptSanitizer.Sanitize(partial);
                // The sanitized JSON is part of the cache key and the usage-log payload. A hash of
                // the raw user prompt is also part of the cache key, so prompts that extract to the
                // same fields but differ otherwise get separate cache entries.
                var sanitizedJson = PromptSanitizer.ToJsonForPrompt(sanitized);
                var cacheKey = sanitizedJson + "|" + req.UserPrompt;

                // Cache check
                if (_useCache)
                {
                    Emit(req, "Cache", "Checking response cache...");
                    // A null Model is keyed as "", so requests that rely on the provider's default
                    // model share one cache slot per provider.
                    var cached = _cache.TryGet(req.Provider, req.Model ?? "", cacheKey, req.MaxTokens);
                    if (cached != null && cached.IsSuccess)
                    {
                        result.Logs.Add("Cache hit. Skipping LLM call.");
                        result.CacheHit = true;

                        // Cached content is validated again on every hit. If it fails, CacheHit
                        // stays true while the code falls through and calls the language model
                        // anyway.
                        var validF = ResponseValidator.Validate(cached.Content);
                        if (validF.IsValid)
                        {
                            result.Data = validF.Data;
                            result.Success = true;
                            Emit(req, "Done", "Cache hit — generation complete.", done: true);
                            return result;
                        }
                        else
                        {
                            result.Warnings.Add("Cache content failed validation. Refetching.");
                        }
                    }
                }

                // Build prompt
                Emit(req, "Build", "Building LLM prompt...");
                var missing = extracted.ListMissingFields();
                var llmReq = PromptBuilder.BuildRequest(
                    userPromptRaw: req.UserPrompt,
                    sanitizedContext: sanitized,
                    missingFields: missing,
                    model: req.Model,
                    maxTokens: req.MaxTokens,
                    temperature: 0.2f);

                // Cost check
                int estInput = (llmReq.SystemPrompt.Length + llmReq.UserPrompt.Length) / 4;
                // Assumes half the token budget is used. The default MaxTokens of 16000 therefore
                // gives 8,000 estimated output tokens.
                int estOutput = req.MaxTokens / 2;
                var provider = LLMProviderFactory.Create(req.Provider);
                var estCost = provider.EstimateCost(estInput, estOutput);

                // The check uses only the estimate for a single attempt. Retries can push the
                // actual spend above MaxCostUSD.
                if (estCost > req.MaxCostUSD)
                {
                    result.ErrorMessage = $"Estimated cost ${estCost:F2} exceeds user limit ${req.MaxCostUSD:F2}.";
                    result.Logs.Add(result.ErrorMessage);
                    return result;
                }

                // A callback that returns false aborts before any rate-limit record or network
                // call, so a declined preview costs nothing.
                if (req.OnCostPreview != null && !req.OnCostPreview(estCost, estInput, estOutput))
                {
                    result.ErrorMessage = "User canceled at cost preview.";
                    result.Logs.Add(result.ErrorMessage);
                    return result;
                }

                // This records the estimate once for the whole retry loop, not once per attempt.
                // It may throw RateLimitException or CostLimitException, which the catch blocks
                // below turn into an ErrorMessage.
                _rateLimiter.CheckAndRecord(estCost);

                // Resolve the provider's API key from the key file.
                string apiKey = MbpKeyFile.ResolveProviderKey(req.KeyFilePath, req.Provider.ToString());
                LLMResponse llmResp = null;
                ResponseValidationResult validation = null;

                // This loop makes MaxRetries + 1 attempts in total. With the default of 1, that is
                // 2 calls.
                for (int attempt = 0; attempt <= MaxRetries; attempt++)
                {
                    result.Logs.Add($"LLM attempt {attempt + 1}/{MaxRetries + 1}: {req.Provider}");
                    const string callStage = "LLM";
                    Emit(req, callStage, $"Calling {req.Provider} ({llmReq.Model ?? provider.DefaultModel})... " +
                                          "this may take 30-90 seconds.",
                         attempt: attempt + 1, total: MaxRetries + 1);

                    llmResp = await provider.GenerateAsync(llmReq, apiKey, ct).ConfigureAwait(false);

                    if (!llmResp.IsSuccess)
                    {
                        // IsSuccess requires FinishReason "stop", so a response cut off at the
                        // token limit counts as a failure. It gets its own message because raising
                        // MaxTokens is the remedy.
                        bool isLengthTruncation = string.Equals(llmResp.FinishReason, "length", StringComparison.OrdinalIgnoreCase);
                        string err = isLengthTruncation
                            ? $"length (max_tokens={req.MaxTokens} reached — response was truncated)"
                            : (llmResp.ErrorMessage ?? llmResp.FinishReason);
                        // Error text is masked before logging in case the provider echoed the key
                        // back.
                        result.Logs.Add("LLM error: " + LogMasker.MaskAnyKeysInText(err));
                        // A failed call on the last attempt returns here directly, so it skips the
                        // failure UsageLogger entry below. On earlier attempts the request is
                        // retried unchanged.
                        if (attempt == MaxRetries)
                        {
                            result.ErrorMessage = isLengthTruncation
                                ? $"LLM response truncated at max_tokens={req.MaxTokens}. " +
                                  "Increase MaxTokens (MT input) and retry. For 3-5 story buildings try 16000-32000."
                                : "LLM call failed: " + llmResp.FinishReason;
                            return result;
                        }
                        continue;
                    }

                    // Token and cost totals are added up only from successful calls, across all
                    // attempts, and they include responses that later fail validation.
                    result.ActualInputTokens += llmResp.InputTokens;
                    result.ActualOutputTokens += llmResp.OutputTokens;
                    result.ActualCostUSD += llmResp.CostUSD;

                    const string valStage = "Validate";
                    Emit(req, valStage,
                         $"Validating LLM response ({llmResp.OutputTokens} tokens, ${llmResp.CostUSD:F4})...",
                         attempt: attempt + 1, total: MaxRetries + 1);

                    validation = ResponseValidator.Validate(llmResp.Content);
                    if (validation.IsValid)
                    {
                        result.Data = validation.Data;
                        // Rule-based extraction warnings added earlier are kept, and validator
                        // warnings are appended after them.
                        result.Warnings.AddRange(validation.Warnings);

                        if (_useCache)
                        {
                            // Only validated responses are cached, so a later hit normally passes
                            // validation unless the validator rules have changed.
                            _cache.Set(req.Provider, req.Model ?? "", cacheKey, req.MaxTokens, llmResp);
                        }

                        UsageLogger.Log(
                            req.Provider,
                            llmReq.Model ?? provider.DefaultModel,
                            llmResp.InputTokens,
                            llmResp.OutputTokens,
                            llmResp.CostUSD,
                            success: true,
                            sanitizedPayload: sanitizedJson,
                            errorMessage: null);

                        result.Success = true;
                        const string doneStage = "Done";
                        Emit(req, doneStage, $"Complete. Tokens: {result.ActualInputTokens} in / {result.ActualOutputTokens} out, " +
                                              $"${result.ActualCostUSD:F4}.", done: true);
                        return result;
                    }
                    else
                    {
                        result.Logs.Add("Validation failed: " + string.Join("; ", validation.Errors));

                        if (attempt < MaxRetries)
                        {
                            Emit(req, "Retry", "Validation failed: " + Trunc(string.Join("; ", validation.Errors), 100) + ". Retrying...",
                                 attempt: attempt + 1, total: MaxRetries + 1);
                            // The retry hint is appended to the same request object, so each
                            // further attempt carries every earlier hint.
                            llmReq.UserPrompt += "\n\n" + validation.GetRetryHint();
                        }
                    }
                }

                // validation stays null only if every attempt failed at the call itself. That case
                // already returns inside the loop, so in practice this message always comes from a
                // validation failure.
                result.ErrorMessage = validation != null
                    ? "Validation failed after all retries: " + string.Join("; ", validation.Errors)
                    : "All retries failed.";

                UsageLogger.Log(
                    req.Provider,
                    llmReq.Model ?? provider.DefaultModel,
                    result.ActualInputTokens,
                    result.ActualOutputTokens,
                    result.ActualCostUSD,
                    success: false,
                    sanitizedPayload: sanitizedJson,
                    errorMessage: result.ErrorMessage);

                Emit(req, "Done", "Failed: " + Trunc(result.ErrorMessage, 100), done: true);
                return result;
            }
            catch (RateLimitException ex)
            {
                result.ErrorMessage = "Rate limit: " + ex.Message;
                result.Logs.Add(result.ErrorMessage);
                Emit(req, "Done", result.ErrorMessage, done: true);
                return result;
            }
            catch (CostLimitException ex)
            {
                result.ErrorMessage = "Cost limit: " + ex.Message;
                result.Logs.Add(result.ErrorMessage);
                Emit(req, "Done", result.ErrorMessage, done: true);
                return result;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                result.ErrorMessage = "Cannot decrypt .mbpkey. The file may be created on another machine or user account.";
                result.Logs.Add(result.ErrorMessage);
                Emit(req, "Done", result.ErrorMessage, done: true);
                return result;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = $"Unexpected error: {LogMasker.MaskAnyKeysInText(ex.Message)}";
                result.Logs.Add(result.ErrorMessage);
                Emit(req, "Done", result.ErrorMessage, done: true);
                return result;
            }
        }

        /// <summary>
        /// Null or empty input is returned as is. For example, a 150-character string with max 100
        /// becomes its first 100 characters plus "...".
        /// </summary>
        private static string Trunc(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }

        // ============================================================
        // Helpers
        // ============================================================

        private BuildingData GenerateFromRuleBased(RuleBasedExtractionResult extracted, GenerationResult result)
        {
            // Build a structured-syntax string from extracted fields and let
            // MB_BuildingPromptParser parse it.
            string structured = extracted.ToStructuredSyntax();
            // An empty shorthand would give the parser nothing to work with. The fixed fallback
            // keeps RuleOnly producing a model.
            if (string.IsNullOrEmpty(structured))
            {
                result.Warnings.Add("No information could be extracted. Using minimal default (Office, 3F, 3x3).");
                structured = "Office, 3F, 3x3";
            }

            result.Logs.Add("Generating from structured syntax: " + structured);
            return GenerateFromStructuredSyntax(structured, result);
        }

        /// <summary>
        /// A null return, together with a warning, stands for parse or generation failure, and
        /// callers set Success from that null. Parser and cut warnings are merged into the shared
        /// result.
        /// </summary>
        private BuildingData GenerateFromStructuredSyntax(string structuredSyntax, GenerationResult result)
        {
            try
            {
                var parsed = MB_BuildingPromptParser.Parse(structuredSyntax);
                if (parsed.Warnings.Count > 0) result.Warnings.AddRange(parsed.Warnings);
                var data = MB_BuildingGenerator.Generate(parsed);
                // Cuts are applied after the base model is generated, because they change the data
                // that was just built.
                if (parsed.Cuts.Count > 0)
                {
                    result.Warnings.AddRange(MB_BuildingGenerator.ApplyCuts(data, parsed.Cuts));
                }
                return data;
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Structured syntax generation failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Detect MakeBuilding's native structured syntax in a free-text prompt.
        /// Returns true if the prompt is sufficiently structured that running
        /// it through the deterministic parser is preferable to the
        /// rule-based extractor or LLM. Examples that should match:
        ///   "RC, 5F, 30m x 24m"
        ///   "S_SRC, above 8 + below 1, 12x12 + 6x6 cut (addition), 30m"
        ///   "CFT, 3F, 38x30 + 4x8 pit"
        /// Examples that should not match (natural language):
        ///   "鉄筋コンクリート5階、幅30m"
        ///   "Tokyo standard office, RC"
        /// </summary>
        private static bool LooksLikeStructuredSyntax(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt)) return false;

            // Structured signature is: [StructureType], [StoryK]F, [StructSpecs]
            // First token must be a known MakeBuilding structure type code.
            // Second token must start with digits followed by F (the story
            // floor count). If both match, this is structured syntax.
            var tokens = prompt.Split(',');
            // At least one comma is required. A single-token prompt such as "RC" is never treated
            // as structured syntax.
            if (tokens.Length < 2) return false;

            var first = tokens[0].Trim();
            // The first token is accepted only if the template lookup recognizes it as a structure
            // type, which rules out free text that merely contains commas.
            if (MB_BuildingTemplate.Get(first) == null) return false;

            var second = tokens[1].Trim();
            // "5F" / "5f" — digits + optional whitespace + F
            return System.Text.RegularExpressions.Regex.IsMatch(second, @"^\d+\s*[Ff]\b");
        }

        private BuildingData ConvertExtractedToPartialBuildingData(RuleBasedExtractionResult extracted)
        {
            // Build a minimal BuildingData with whatever fields were extracted,
            // for the sanitizer.
            var data = new BuildingData();
            // This guards against a BuildingData whose constructor leaves Metadata unset.
            if (data.Metadata == null) data.Metadata = new BuildingMetadata();

            if (extracted.StoriesAbove.HasValue) data.Metadata.Stories_Above = extracted.StoriesAbove.Value;
            if (extracted.StoriesBelow.HasValue) data.Metadata.Stories_Below = extracted.StoriesBelow.Value;
            if (!string.IsNullOrEmpty(extracted.StructureType)) data.Metadata.Structure_Type = extracted.StructureType;
            if (!string.IsNullOrEmpty(extracted.BuildingUse)) data.Metadata.Building_Use = extracted.BuildingUse;

            return data;
        }

        /// <summary>
        /// These are the nine optional fields the extractor can fill. The count is used only for
        /// the Stage 1 log line.
        /// </summary>
        private static int CountExtracted(RuleBasedExtractionResult r)
        {
            int n = 0;
            if (r.StoriesAbove.HasValue) n++;
            if (r.StoriesBelow.HasValue) n++;
            if (!string.IsNullOrEmpty(r.StructureType)) n++;
            if (!string.IsNullOrEmpty(r.BuildingUse)) n++;
            if (r.PlanWidthXMm.HasValue) n++;
            if (r.PlanWidthYMm.HasValue) n++;
            if (r.SpansX.HasValue) n++;
            if (r.SpansY.HasValue) n++;
            if (r.FloorHeightMm.HasValue) n++;
            return n;
        }

        /// <summary>
        /// Invoke the caller's OnProgress callback safely so a UI bug doesn't abort generation.
        /// </summary>
        private static void Emit(GenerationRequest req, string stage, string message,
                                  int attempt = 0, int total = 0, bool done = false)
        {
            try
            {
                req.OnProgress?.Invoke(new GenerationProgressUpdate
                {
                    Stage = stage,
                    Message = message,
                    Attempt = attempt,
                    TotalAttempts = total,
                    IsComplete = done,
                });
            }
            catch
            {
                // swallow; never let UI errors derail generation
            }
        }

        // ============================================================
        // Public DTOs
        // ============================================================

        public class GenerationRequest
        {
            public string UserPrompt { get; set; }
            public ProviderId Provider { get; set; }
            public string Model { get; set; }
            public string KeyFilePath { get; set; }
            public GenerationMode Mode { get; set; }
            /// <summary>
            /// The default exceeds LLMRequest's own default of 8000. The value is also used in the
            /// cost estimate and the cache key.
            /// </summary>
            public int MaxTokens { get; set; } = 16000;
            /// <summary>
            /// The callback receives the estimated cost, input tokens and output tokens, and
            /// returns true to proceed.
            /// </summary>
            public Func<decimal, int, int, bool> OnCostPreview { get; set; }
            /// <summary>
            /// The estimate must not exceed this limit. A value of 0 rejects every language-model
            /// call whose estimate is above zero.
            /// </summary>
            public decimal MaxCostUSD { get; set; } = 1.0m;

            /// <summary>
            /// Optional callback invoked at every pipeline stage for live
            /// status updates.
            /// </summary>
            public Action<GenerationProgressUpdate> OnProgress { get; set; }
        }

        /// <summary>
        /// Progress update emitted by HybridGenerator.GenerateAsync
        /// at every significant pipeline stage.
        /// </summary>
        public class GenerationProgressUpdate
        {
            public string Stage { get; set; }       // "Extract" / "Build" / "Sanitize" / "Cache" / "LLM" / "Validate" / "Retry" / "Parse" / "Done"
            public string Message { get; set; }     // human-readable
            /// <summary>
            /// Set only on the LLM, Validate and Retry stages. Every other stage reports 0,
            /// including the final Done.
            /// </summary>
            public int Attempt { get; set; }        // 1-based; 0 if N/A
            public int TotalAttempts { get; set; }
            public bool IsComplete { get; set; }
        }

        public class GenerationResult
        {
            public BuildingData Data { get; set; }
            public bool Success { get; set; }
            public bool UsedLLM { get; set; }
            public bool CacheHit { get; set; }
            public decimal ActualCostUSD { get; set; }
            public int ActualInputTokens { get; set; }
            public int ActualOutputTokens { get; set; }
            public string ErrorMessage { get; set; }
            public List<string> Logs { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
        }
    }
}
