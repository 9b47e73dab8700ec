/*
 * Builds a modal Eto dialog that shows estimated token counts and USD cost for one generation
 * request beside the caller's limits. It returns true only when the user clicks Confirm. All work
 * happens in the constructor. It sums input and output tokens, compares the total and the cost
 * against the two limits, and feeds that result to the status text, the red table cells and the
 * Confirm button's enabled state. The caller supplies every figure; the dialog computes no
 * estimate itself and keeps no state after building its layout.
 */
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Estimated-cost preview shown BEFORE each AI generation call.
    /// Compares predicted input/output tokens and projected USD cost against
    /// the file owner's configured per-request max tokens / per-request USD ceiling.
    ///
    /// This is a pure ESTIMATE. Actual cost depends on:
    ///  - LLM model used (different token rates)
    ///  - Length of user prompt, schedule, and keynote content
    ///  - Length of LLM response (which can vary widely)
    /// Estimate accuracy is roughly +/-30% relative to actual usage.
    /// </summary>
    public class CostPreviewModal : Eto.Forms.Dialog<bool>
    {
        /// <summary>
        /// No argument is validated. A limit of zero blocks any positive estimate, because both
        /// checks below use strict greater-than.
        /// </summary>
        public CostPreviewModal(
            string providerName,
            string modelName,
            int estimatedInputTokens,
            int estimatedOutputTokens,
            decimal estimatedCostUSD,
            int userMaxTokens,
            decimal userMaxCostUSD)
        {
            this.Title = "AI Generator: Cost Preview";
            // The size is fixed and resizing is off, so long provider or model names rely on the
            // word wrap set on their label further down.
            this.ClientSize = new Size(520, 420);
            this.Padding = new Eto.Drawing.Padding(20);
            this.Resizable = false;

            // Determine whether UI elements should enable Confirm button
            // Combined check uses estimated values to block confirmation automatically
            int estimatedTotalTokens = estimatedInputTokens + estimatedOutputTokens;
            // Example: 9,000 input plus 2,000 output gives 11,000. Against a userMaxTokens of
            // 10,000 this is true, so Confirm is disabled even when the cost is within its own
            // limit.
            bool exceedsMaxTokens = estimatedTotalTokens > userMaxTokens;
            // This is a decimal comparison with no rounding. An estimate of 0.0500 against a limit
            // of 0.05 is equal, so it does not exceed.
            bool exceedsMaxCost = estimatedCostUSD > userMaxCostUSD;
            // Either limit alone is enough to block. This one flag drives the status text, its
            // colour and Confirm's Enabled state, so those three cannot disagree.
            bool exceedsLimits = exceedsMaxTokens || exceedsMaxCost;

            var statusLabel = new Eto.Forms.Label
            {
                Text = exceedsLimits
                    ? $"EXCEEDS LIMIT — cannot proceed. Adjust limits or shorten prompt."
                    : "Within limit. You may proceed.",
                Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 11),
                TextColor = exceedsLimits ? Eto.Drawing.Colors.Red : Eto.Drawing.Colors.DarkGreen
            };

            // Nothing in the dialog re-enables this button. An over-limit preview can therefore
            // only be left through Cancel, which yields false.
            var confirmButton = new Eto.Forms.Button { Text = "Confirm and Generate", Enabled = !exceedsLimits };
            var cancelButton = new Eto.Forms.Button { Text = "Cancel" };

            // Close(true) sets the result the caller gets back when the modal closes. Cancel
            // passes false.
            confirmButton.Click += (s, e) => Close(true);
            cancelButton.Click += (s, e) => Close(false);

            // The three columns are row label, estimate and limit. Input and output rows carry no
            // limit of their own. Only the total-token and cost rows show a limit and turn red on
            // their own exceed flag. The estimated cost uses four decimals so sub-cent amounts
            // stay visible, while the limit uses two.
            var tableLayout = new Eto.Forms.TableLayout
            {
                Spacing = new Eto.Drawing.Size(15, 6),
                Padding = new Eto.Drawing.Padding(10),
                Rows =
                {
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10) }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Estimated", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10) }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Your Limit", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10) })
                    ),
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Input tokens" }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = estimatedInputTokens.ToString("N0") }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "—" })
                    ),
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Output tokens" }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "~" + estimatedOutputTokens.ToString("N0") }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "" })
                    ),
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Total tokens", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10) }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label
                        {
                            Text = "~" + estimatedTotalTokens.ToString("N0"),
                            TextColor = exceedsMaxTokens ? Eto.Drawing.Colors.Red : Eto.Drawing.Colors.Black
                        }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = userMaxTokens.ToString("N0") })
                    ),
                    new Eto.Forms.TableRow(
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "Cost (USD)", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10) }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label
                        {
                            Text = "~$" + estimatedCostUSD.ToString("F4"),
                            TextColor = exceedsMaxCost ? Eto.Drawing.Colors.Red : Eto.Drawing.Colors.Black
                        }),
                        new Eto.Forms.TableCell(new Eto.Forms.Label { Text = "$" + userMaxCostUSD.ToString("F2") })
                    )
                }
            };

            // Items stack top to bottom: heading, provider and model line, the estimate caveat,
            // the figures table, the status line, then the buttons with Cancel placed left of
            // Confirm.
            var contentStack = new Eto.Forms.StackLayout
            {
                Padding = new Eto.Drawing.Padding(10),
                Spacing = 10,
                Items =
                {
                    new Eto.Forms.Label { Text = "AI Generation Cost Preview", Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 14) },
                    new Eto.Forms.Label { Text = $"Provider: {providerName}    Model: {modelName}", Wrap = Eto.Forms.WrapMode.Word },
                    new Eto.Forms.Label
                    {
                        Text = "⚠️  Cost shown is an ESTIMATE only (typical accuracy: ±30%). Actual cost depends on the LLM's response length and may differ.",
                        Wrap = Eto.Forms.WrapMode.Word,
                        TextColor = Eto.Drawing.Colors.DarkOrange
                    },
                    tableLayout,
                    statusLabel,
                    new Eto.Forms.StackLayout
                    {
                        Orientation = Eto.Forms.Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Center,
                        Items = { cancelButton, confirmButton }
                    }
                }
            };

            Content = contentStack;
            // Enter maps to Confirm, so a keyboard accept goes through the same Close(true)
            // handler as a click.
            DefaultButton = confirmButton;
            // Escape maps to Cancel and so reaches Close(false), matching a Cancel click.
            AbortButton = cancelButton;
        }
    }
}
