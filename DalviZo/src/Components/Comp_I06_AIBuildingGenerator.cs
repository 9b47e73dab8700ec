/*
 * Grasshopper component that turns a text prompt into BuildingData by running a HybridGenerator,
 * but only on the solve where the Run input flips from false to true. On that solve it checks the
 * inputs and asks for privacy consent when the mode calls an LLM. It then runs generation on a
 * background task while a modal progress form is open on the UI thread. A cost-preview callback
 * lets the generator ask the user, through another modal, to approve an estimated cost. The last
 * result is kept on the instance and re-emitted on every solve that does not start a run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.AI;
using DalviZo.Security;
using DalviZo.UI;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// Generate BuildingData from natural language using AI (Multi-LLM).
    ///
    /// Output is a BuildingData object (not file path) — load only.
    /// Privacy: confidential fields (X_*) are automatically removed by the
    /// AIInputSanitizer pipeline before the prompt is sent to the LLM.
    /// </summary>
    public class Comp_I06_AIBuildingGenerator : GH_Component
    {
        // Heavy service classes are static singletons shared across components
        // Static: shared across hot-reloads / 複数 component instance で rate-limit /
        // cache が分かれて穴が空く問題を防ぐ。
        private static readonly RateLimiter _rateLimiter = new RateLimiter();
        /// <summary>
        /// Handed, with the rate limiter, to every HybridGenerator built in SolveInstance; being
        /// static, it outlives any single component instance.
        /// </summary>
        private static readonly ResponseCache _cache = new ResponseCache();

        public Comp_I06_AIBuildingGenerator()
            : base("AI Building Generator", "AIGen",
                   "Generate BuildingData from natural language using AI (OpenAI/Anthropic/Gemini).\n" +
                   "Privacy: confidential project metadata is automatically removed before LLM calls.\n" +
                   "Cost: protected by user-input limits and a confirmation modal.",
                   "DalviZo", "1. Import & Generate")
        { }

        /// <summary>
        /// Grasshopper identifies the component type in saved documents by this GUID, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E1F8C2A3-D9B4-4E70-9F12-7A3C5E6B0148");

        protected override Bitmap Icon => IconLoader.LoadIcon("Icon_AIBuildingGenerator.png");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // (HybridGenerator instantiated once in SolveInstance after UI concerns
        //  are settled; components don't share instances across solves.)

        private bool _previousRun = false;
        /// <summary>
        /// Stays null until a run finishes; while null, EmitResult writes placeholder outputs. A
        /// cancelled or failed run stores null here and so clears the earlier result.
        /// </summary>
        private HybridGenerator.GenerationResult? _lastResult = null;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Prompt", "P",
                "Natural language description of the building. Multilingual.\n" +
                "Examples:\n" +
                "  \"3F RC office, 30m x 20m\"\n" +
                "  \"5 階建ての S 造工場、平面 50m × 30m、階高 6000\"\n" +
                "  \"10F mansion B1F, RC, 3x4\"",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter("Provider", "Pro",
                "AI provider: 0=OpenAI, 1=Anthropic, 2=Gemini.",
                GH_ParamAccess.item, 1);

            pManager.AddTextParameter("Model", "M",
                "Model name (empty for provider default).",
                GH_ParamAccess.item, "");
            // Parameter indices follow registration order (2 = Model, 3 = KeyFile). Inserting a
            // parameter earlier shifts these and every DA.GetData index in SolveInstance.
            pManager[2].Optional = true;

            pManager.AddTextParameter("KeyFile", "K",
                "Absolute path to .mbpkey file. Create via Comp_L02 ApiKeyManager.",
                GH_ParamAccess.item);
            pManager[3].Optional = true;

            pManager.AddIntegerParameter("MaxTokens", "MT",
                "Maximum tokens for LLM response (default 16000). Increase for " +
                "larger buildings; truncated responses fail JSON validation.",
                GH_ParamAccess.item, 16000);

            pManager.AddNumberParameter("MaxCostUSD", "MC",
                "Maximum cost per generation request, USD (default 1.0).",
                GH_ParamAccess.item, 1.0);

            pManager.AddIntegerParameter("Mode", "Mo",
                "Generation mode: 0=Hybrid, 1=RuleOnly (no LLM), 2=LLMOnly.",
                GH_ParamAccess.item, 0);

            // Without edge detection, every recompute while Run is held true would start a new
            // paid LLM call.
            pManager.AddBooleanParameter("Run", "R",
                "Set true to execute. Edge-detected: only triggers on false→true transition.",
                GH_ParamAccess.item, false);

            pManager.AddBooleanParameter("UseCache", "C",
                "Use response cache (60-min TTL).",
                GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("BuildingData", "Data",
                "Generated BuildingData. Empty until first successful run.",
                GH_ParamAccess.item);

            pManager.AddNumberParameter("Cost", "$",
                "Actual cost of last generation (USD).",
                GH_ParamAccess.item);

            pManager.AddTextParameter("Log", "L",
                "Generation process log.",
                GH_ParamAccess.list);

            pManager.AddBooleanParameter("Success", "S",
                "True if last generation succeeded.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs on every recompute. Only a rising Run edge passes validation, consent, generation
        /// and error reporting. Every other solve just re-emits _lastResult.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Locals start at the registered defaults; an unconnected input leaves its local
            // unchanged.
            string prompt = "";
            int providerInt = 1;
            string model = "";
            string keyFilePath = "";
            int maxTokens = 16000;
            double maxCostUSD = 1.0;
            int modeInt = 0;
            bool currentRun = false;
            bool useCache = true;

            DA.GetData(0, ref prompt);
            DA.GetData(1, ref providerInt);
            DA.GetData(2, ref model);
            DA.GetData(3, ref keyFilePath);
            DA.GetData(4, ref maxTokens);
            DA.GetData(5, ref maxCostUSD);
            DA.GetData(6, ref modeInt);
            DA.GetData(7, ref currentRun);
            DA.GetData(8, ref useCache);

            // Edge detection
            bool shouldRun = currentRun && !_previousRun;
            // The previous value is stored before any validation return. A held-true Run that
            // fails a check does not retry on the next solve. For example, Run=true with an empty
            // prompt warns once, and later solves see shouldRun=false until Run is set to false
            // and back to true.
            _previousRun = currentRun;

            if (!shouldRun)
            {
                // Output last result (or empty placeholder)
                EmitResult(DA);
                return;
            }

            if (string.IsNullOrWhiteSpace(prompt))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Prompt is empty.");
                // Early returns after a rising edge set no outputs for this solve.
                return;
            }

            // Only RuleOnly (mode 1) can run without a key file, since it makes no LLM call.
            if (string.IsNullOrWhiteSpace(keyFilePath) && modeInt != 1 /* RuleOnly */)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "KeyFile is required for AI calls. Create one via Comp_L02 ApiKeyManager, " +
                    "or set Mode=1 (RuleOnly) to skip AI.");
                return;
            }

            // Enum-range validate before casting (DA is the only path that
            // bypasses boxing-time validation).
            if (!Enum.IsDefined(typeof(ProviderId), providerInt))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Invalid Provider value {providerInt}. Use 0=OpenAI, 1=Anthropic, 2=Gemini.");
                return;
            }
            if (!Enum.IsDefined(typeof(GenerationMode), modeInt))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Invalid Mode value {modeInt}. Use 0=Hybrid, 1=RuleOnly, 2=LLMOnly.");
                return;
            }
            // The cast comes after IsDefined has passed, so mode is one of the declared enum
            // members.
            var mode = (GenerationMode)modeInt;

            // Ensure privacy notice is shown when required.
            if (mode != GenerationMode.RuleOnly && !PrivacyNoticeForm.HasConsented())
            {
                bool consented = false;
                // Invoke runs the modal synchronously on the UI thread, so consented is already
                // set when this call returns.
                Application.Instance.Invoke(() =>
                {
                    var form = new PrivacyNoticeForm();
                    consented = form.ShowModal();
                });
                if (!consented)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "User declined privacy notice.");
                    return;
                }
            }

            // An empty or whitespace Model becomes null, which leaves model choice to the
            // generator. The decimal cast carries the USD limit in the request's money type.
            var req = new HybridGenerator.GenerationRequest
            {
                UserPrompt = prompt,
                Provider = (ProviderId)providerInt,
                Model = string.IsNullOrWhiteSpace(model) ? null : model,
                KeyFilePath = keyFilePath,
                MaxTokens = maxTokens,
                MaxCostUSD = (decimal)maxCostUSD,
                Mode = mode,
                OnCostPreview = (estimatedCost, inputTokens, outputTokens) =>
                {
                    // The generator calls this from the background task. Invoke blocks that task
                    // until the user closes the cost modal, and the modal's choice is returned.
                    // The modal shows the provider's DefaultModel when Model is empty.
                    bool consent = false;
                    Application.Instance.Invoke(() =>
                    {
                        var modal = new CostPreviewModal(
                            ((ProviderId)providerInt).ToString(),
                            string.IsNullOrEmpty(model)
                                ? LLMProviderFactory.Create((ProviderId)providerInt).DefaultModel
                                : model,
                            inputTokens, outputTokens, estimatedCost,
                            maxTokens, (decimal)maxCostUSD);
                        consent = modal.ShowModal();
                    });
                    return consent;
                }
            };

            // A new generator is built for each run, but the rate limiter and cache are the shared
            // static ones.
            var generator = new HybridGenerator(_rateLimiter, _cache, useCache);
            HybridGenerator.GenerationResult? result = null;
            Exception? bgError = null;
            GenerationProgressForm? progressForm = null;

            // Create the form synchronously so progress events have a target.
            Application.Instance.Invoke(() =>
            {
                // The form must exist before OnProgress is wired and before its cancellation token
                // is linked below.
                progressForm = new GenerationProgressForm();
            });

            req.OnProgress = upd =>
            {
                if (progressForm is null) return;
                // AsyncInvoke posts the update without stalling the worker. Errors are swallowed
                // because the form may already be closing.
                Application.Instance.AsyncInvoke(() =>
                {
                    try { progressForm.UpdateProgress(upd); } catch { }
                });
            };

            try
            {
                // ct is cancelled after five minutes or when the user cancels from the progress
                // form, whichever comes first.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(5));
                using var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
                    cts.Token, progressForm.UserCancellationToken);
                var ct = linkedCts.Token;

                System.Threading.Tasks.Task? generation = null;
                // The task starts only when the form's Shown event fires. As a result,
                // MarkComplete is never posted before the modal is on screen and able to close
                // itself.
                Action onShown = () => generation = System.Threading.Tasks.Task.Run(async () =>
                {
                    try
                    {
                        result = await generator.GenerateAsync(req, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A background exception cannot propagate through Task.Run here, so it is
                        // saved and reported after the modal returns.
                        bgError = ex;
                    }
                    finally
                    {
                        Application.Instance.AsyncInvoke(() =>
                        {
                            // MarkComplete can throw if the form is mid-close (user
                            // X-clicked while a result was in flight). Without this
                            // guard the finally-callback unwinds with an unhandled
                            // exception instead of cleanly closing the form.
                            try { progressForm.MarkComplete(result?.Success ?? false); }
                            catch { }
                        });
                    }
                });

                Application.Instance.Invoke(() =>
                {
                    progressForm.Shown += (s, e) => onShown();
                    // ShowModal inside Invoke blocks the solve thread until the form closes.
                    progressForm.ShowModal();
                });
                // ShowModal returns once the form closes. The worker closes it itself on completion
                // (MarkComplete) a moment before the task ends, so the task is awaited unless the
                // user cancelled or closed the form while it was still running.
                if (!progressForm.UserCancellationToken.IsCancellationRequested) generation?.Wait();
                // When the user cancelled, result is still null here, so the earlier output is
                // replaced by placeholders.
                _lastResult = result;
            }
            catch (Exception ex)
            {
                // Exception text passes through LogMasker, so any API key in the message is masked
                // before it reaches the canvas.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Generation error: " + LogMasker.MaskAnyKeysInText(ex.Message));
                return;
            }

            if (bgError is not null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Generation error: " + LogMasker.MaskAnyKeysInText(bgError.Message));
                return;
            }

            // Warnings from the result become runtime messages. An error message is added only
            // when the result reports failure and carries text.
            if (_lastResult is not null)
            {
                // Log warnings and errors
                foreach (var w in _lastResult.Warnings)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                if (!_lastResult.Success && !string.IsNullOrEmpty(_lastResult.ErrorMessage))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _lastResult.ErrorMessage!);
            }

            // Added after every completed run, whether generation succeeded or not.
            AIWarningMessages.AddDirectAIWarning(this);
            EmitResult(DA);
        }

        /// <summary>
        /// Writes all four outputs on every call, so downstream components always receive a value.
        /// </summary>
        private void EmitResult(IGH_DataAccess DA)
        {
            // Use SetData/SetDataList to avoid duplicating outputs in DataTree.
            if (_lastResult is null)
            {
                // The placeholders are null data, zero cost, an empty log and Success=false.
                DA.SetData(0, null);
                DA.SetData(1, 0.0);
                DA.SetDataList(2, new List<string>());
                DA.SetData(3, false);
                return;
            }
            DA.SetData(0, _lastResult.Data);
            // ActualCostUSD is converted to double for the Number output.
            DA.SetData(1, (double)_lastResult.ActualCostUSD);
            DA.SetDataList(2, _lastResult.Logs);
            DA.SetData(3, _lastResult.Success);
        }
    }
}
