/*
 * Grasshopper component that shows the current license state on five outputs. When one of its
 * three Boolean inputs is True, it opens an Eto dialog to activate a key, view status or
 * deactivate. Each solve queues the requested dialogs onto the Rhino UI thread and then writes the
 * outputs straight from the static LicenseManager state. After a change, the activate and
 * deactivate paths call ExpireSolution, so the component recomputes and its outputs pick up the
 * new state. Activation runs the license call on a worker task and hands every UI update back to
 * the UI thread.
 */
using System;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Eto.Forms;
using Eto.Drawing;
using DalviZo.Licensing;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// DalviZo 라이선스 관리 컴포넌트
    ///
    /// 기능:
    /// - 라이선스 상태 확인
    /// - 라이선스 키 활성화
    /// - 트라이얼 상태 확인
    /// - 라이선스 유형 표시
    /// </summary>
    public class Comp_L01_LicenseManager : GH_Component
    {
        /// <summary>
        /// Registers the component under the DalviZo tab, in the license-and-setup panel, with its
        /// display name, nickname and description.
        /// </summary>
        public Comp_L01_LicenseManager()
            : base("License Manager", "License",
                   "Manage DalviZo license and view status",
                   "DalviZo", "0. License & Setup")
        {
        }

        /// <summary>
        /// Three Boolean item inputs that each default to false, so an unconnected input never
        /// opens a dialog.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Activate", "Activate", "Set True to activate license", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Status", "Status", "Set True to view status", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Deactivate", "Deactivate", "Set True to deactivate license", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// The order of these outputs fixes the indices that DA.SetData uses in SolveInstance.
        /// Reordering one side without the other sends values to the wrong outputs.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Is Pro", "IsPro", "True if Pro features are enabled", GH_ParamAccess.item);
            pManager.AddTextParameter("License Type", "Type", "Free, Trial, or Pro", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Trial Days", "Days", "Remaining trial days", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "Status", "Status message", GH_ParamAccess.item);
            pManager.AddTextParameter("Install Date", "Installed", "Installation date", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool activate = false;
            bool showStatus = false;
            bool deactivate = false;

            // The return values are ignored. If an input has no data, the false default set above
            // stays in place.
            DA.GetData(0, ref activate);
            DA.GetData(1, ref showStatus);
            DA.GetData(2, ref deactivate);

            // 활성화 요청
            if (activate)
            {
                // The input is not edge-detected, so every solve while an input stays True queues
                // another dialog of that kind.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => ShowActivateDialog()));
            }

            // 상태 보기 요청
            if (showStatus)
            {
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => ShowStatusDialog()));
            }

            // 비활성화 요청
            if (deactivate)
            {
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => ShowDeactivateDialog()));
            }

            // 현재 상태 출력
            DA.SetData(0, LicenseManager.IsPro);
            // The license type is written as its enum member name through ToString.
            DA.SetData(1, LicenseManager.CurrentLicenseType.ToString());
            DA.SetData(2, LicenseManager.TrialDaysRemaining);
            DA.SetData(3, LicenseManager.GetStatusMessage());
            // The install date is written in a fixed year-month-day pattern rather than the user's
            // date format.
            DA.SetData(4, LicenseManager.InstallDate.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// License activation dialog
        /// </summary>
        private void ShowActivateDialog()
        {
            // The dialog's bool result is true only when activation succeeds and calls
            // Close(true). Cancel, or closing the window, returns false, and this decides whether
            // ShowModal at the end triggers a recompute.
            var dialog = new Dialog<bool>
            {
                Title = "DalviZo License Activation",
                Padding = new Padding(15),
                MinimumSize = new Size(450, 250)
            };

            var layout = new DynamicLayout { Spacing = new Size(5, 5) };

            // Status info
            var statusLabel = new Label
            {
                Text = $"Current Status: {LicenseManager.GetStatusMessage()}",
                Font = new Font(SystemFont.Default, 10)
            };
            layout.AddRow(statusLabel);
            // Adding a null row inserts an empty spacer row. The cast picks the Control[] overload
            // so the null literal is not ambiguous.
            layout.AddRow((Control[])null);

            // License Key input
            layout.AddRow(new Label { Text = "License Key:", Font = new Font(SystemFont.Bold, 10) });
            var keyInput = new TextBox
            {
                PlaceholderText = "XXXX-XXXX-XXXX-XXXX-XXXX",
                Width = 350
            };
            layout.AddRow(keyInput);
            layout.AddRow((Control[])null);

            // Instructions
            var instructions = new Label
            {
                Text = "Enter your license key received via email after purchase.",
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.Gray
            };
            layout.AddRow(instructions);
            layout.AddRow((Control[])null);

            // Buttons
            var buttonLayout = new TableLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(0, 10, 0, 0)
            };

            var activateButton = new Button { Text = "Activate", Width = 100 };
            var cancelButton = new Button { Text = "Cancel", Width = 100 };

            activateButton.Click += (sender, e) =>
            {
                // Trimming removes stray spaces from a pasted key. The null-conditional turns a
                // null Text into null, which then fails the empty check below.
                string key = keyInput.Text?.Trim();
                if (string.IsNullOrEmpty(key))
                {
                    MessageBox.Show(dialog, "Please enter a license key.", "Missing License Key", MessageBoxType.Warning);
                    return;
                }

                // Show activating state
                activateButton.Enabled = false;
                // The button is disabled and relabelled before the task starts, so a second click
                // cannot start a parallel activation. Only the failure paths below restore it,
                // because on success the dialog closes instead.
                activateButton.Text = "Activating...";

                // Run in async task
                Task.Run(async () =>
                {
                    // The activation call runs on a thread-pool task so the modal dialog stays
                    // responsive. The click handler returns at once without awaiting it.
                    try
                    {
                        // Any exception from ActivateKeyAsync, or from the code after it, lands in
                        // the catch below instead of escaping the task, because the task itself is
                        // never awaited.
                        var result = await LicenseManager.ActivateKeyAsync(key);

                        // Eto controls and message boxes are touched only from the UI thread, so
                        // the result is handled inside InvokeOnUiThread.
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            if (result.Success)
                            {
                                MessageBox.Show(dialog,
                                    "License activated successfully!\n\n" +
                                    "You now have access to all Pro features.",
                                    "Activation Success",
                                    MessageBoxType.Information);

                                // Closing with true makes ShowModal return true, and that leads to
                                // ExpireSolution at the end of this method.
                                dialog.Close(true);
                            }
                            else
                            {
                                // Handle specific error cases
                                string errorMsg = result.Message;

                                // Known error codes append a hint to the returned message, and any
                                // other code shows the message alone. For example, INVALID_KEY
                                // with message M shows "Activation failed:", then M, then the
                                // key-check hint.
                                if (result.ErrorCode == "NOT_IMPLEMENTED")
                                {
                                    errorMsg += "\n\n" +
                                        "Note: License activation is not yet implemented.\n" +
                                        $"You can use the trial version for {LicenseManager.TrialDaysRemaining} days.";
                                }
                                else if (result.ErrorCode == "NETWORK_ERROR")
                                {
                                    errorMsg += "\n\nPlease check your internet connection and try again.";
                                }
                                else if (result.ErrorCode == "INVALID_KEY")
                                {
                                    errorMsg += "\n\nPlease check your license key and try again.\n" +
                                                "If you need help, contact support@product.example";
                                }

                                MessageBox.Show(dialog,
                                    $"Activation failed:\n\n{errorMsg}",
                                    "Activation Failed",
                                    MessageBoxType.Error);

                                // Reset button state
                                activateButton.Enabled = true;
                                // Restoring the button lets the user correct the key and try again
                                // within the same dialog.
                                activateButton.Text = "Activate";
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // An exception is reported with its message, and the button is restored
                        // just as in the failure branch.
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            MessageBox.Show(dialog,
                                $"An error occurred during activation:\n\n{ex.Message}",
                                "Activation Error",
                                MessageBoxType.Error);

                            // Reset button state
                            activateButton.Enabled = true;
                            activateButton.Text = "Activate";
                        }));
                    }
                });
            };

            // Cancel closes the dialog with false, so no recompute follows.
            cancelButton.Click += (sender, e) =>
            {
                dialog.Close(false);
            };

            // A leading null cell is placed before the two buttons in the same row.
            buttonLayout.Rows.Add(new TableRow(
                null,
                activateButton,
                cancelButton
            ));

            layout.AddRow(buttonLayout);

            dialog.Content = layout;

            // ShowModal blocks until the dialog closes. Only a successful activation recomputes
            // this component so that its outputs show the new license.
            if (dialog.ShowModal())
            {
                this.ExpireSolution(true);
            }
        }

        /// <summary>
        /// Show status dialog
        /// </summary>
        public static void ShowStatusDialog()
        {
            // Public and static, so it can be opened without a component instance. LicenseManager
            // is read once while the labels are built, so the values do not refresh while the
            // dialog is open.
            var dialog = new Dialog<bool>
            {
                Title = "DalviZo License Status",
                Padding = new Padding(15),
                MinimumSize = new Size(450, 350)
            };

            // Once the dialog has loaded, switching Topmost on and then off raises the window
            // above others without leaving it pinned on top. Any failure here is swallowed so the
            // dialog still shows.
            dialog.LoadComplete += (s, e) =>
            {
                try
                {
                    dialog.Topmost = true;
                    dialog.Topmost = false;
                    dialog.Focus();
                }
                catch { }
            };

            var layout = new DynamicLayout { Spacing = new Size(5, 5) };

            // Header
            var headerLabel = new Label
            {
                Text = "License Information",
                Font = new Font(SystemFont.Bold, 12)
            };
            layout.AddRow(headerLabel);
            layout.AddRow((Control[])null);

            // Status table
            var statusTable = new TableLayout
            {
                Spacing = new Size(10, 8),
                Padding = new Padding(0, 0, 0, 10)
            };

            statusTable.Rows.Add(new TableRow(
                new TableCell(new Label { Text = "License Type:", Font = new Font(SystemFont.Bold) }),
                new TableCell(new Label { Text = LicenseManager.CurrentLicenseType.ToString() })
            ));

            statusTable.Rows.Add(new TableRow(
                new TableCell(new Label { Text = "Pro Features:", Font = new Font(SystemFont.Bold) }),
                new TableCell(new Label { Text = LicenseManager.IsPro ? "✓ Enabled" : "✗ Disabled" })
            ));

            // The days row is added only during the trial. The total shown is a fixed 14 rather
            // than a value read from LicenseManager.
            if (LicenseManager.IsTrialPeriod)
            {
                statusTable.Rows.Add(new TableRow(
                    new TableCell(new Label { Text = "Days Remaining:", Font = new Font(SystemFont.Bold) }),
                    new TableCell(new Label { Text = $"{LicenseManager.TrialDaysRemaining} of 14" })
                ));
            }

            statusTable.Rows.Add(new TableRow(
                new TableCell(new Label { Text = "Install Date:", Font = new Font(SystemFont.Bold) }),
                new TableCell(new Label { Text = LicenseManager.InstallDate.ToString("yyyy-MM-dd") })
            ));

            layout.AddRow(statusTable);
            layout.AddRow((Control[])null);

            // Status message
            string message = "";
            Color messageColor = Colors.Black;

            // The branches are checked in order, so a valid license takes precedence over a trial.
            // The free-version text appears only when neither applies.
            if (LicenseManager.HasValidLicense)
            {
                message = "Thank you for supporting DalviZo!\nYou have access to all Pro features.";
                messageColor = Colors.DarkGreen;
            }
            else if (LicenseManager.IsTrialPeriod)
            {
                message = $"Trial Period:\nEnjoying Pro features? Purchase a license to keep them!";
                messageColor = Colors.DarkOrange;
            }
            else
            {
                message = "Free Version:\nUpgrade to Pro for unlimited processing and advanced features!";
                messageColor = Colors.DarkRed;
            }

            var messageLabel = new Label
            {
                Text = message,
                Font = new Font(SystemFont.Default, 10),
                TextColor = messageColor
            };
            layout.AddRow(messageLabel);
            layout.AddRow((Control[])null);

            // Limitations (only for Free version)
            if (!LicenseManager.IsPro && !LicenseManager.IsTrialPeriod)
            {
                // This list is shown only when Pro is off and no trial is running. The text is
                // fixed and does not query the actual limits.
                layout.AddRow(new Label
                {
                    Text = "Free Version Limitations:\n" +
                           "• BuildModel: Limited to 50 items per category\n" +
                           "• StructuralAnalysisModel: Not available\n" +
                           "• GeneratePlans: Not available\n" +
                           "• BakePlansToRhino: Preview mode only",
                    Font = new Font(SystemFont.Default, 9),
                    TextColor = Colors.Gray
                });
                layout.AddRow((Control[])null);
            }

            var buttonLayout = new TableLayout
            {
                Spacing = new Size(10, 10),
                Padding = new Padding(0, 10, 0, 0)
            };

            var upgradeButton = new Button { Text = "Upgrade to Pro", Width = 120 };
            var closeButton = new Button { Text = "Close", Width = 100 };

            upgradeButton.Click += (sender, e) =>
            {
                try
                {
                    string purchaseUrl = CryptolensConfig.PurchaseUrl;

                    // If no purchase URL is configured, the user gets a warning and no browser is
                    // started.
                    if (!CryptolensConfig.IsPurchaseUrlConfigured)
                    {
                        MessageBox.Show(
                            "Purchase URL is not yet configured.\n\n" +
                            "Please update CryptolensConfig.PurchaseUrl with your LemonSqueezy checkout link.\n" +
                            "See CryptolensConfig.cs for instructions.",
                            "Configuration Required",
                            MessageBoxType.Warning);
                        return;
                    }

                    // With UseShellExecute set to true, the operating system opens the URL in its
                    // default handler instead of treating it as an executable path.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = purchaseUrl,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // A failed launch is shown in a message box rather than thrown out of the
                    // click handler.
                    MessageBox.Show($"Failed to open browser:\n{ex.Message}", MessageBoxType.Error);
                }
            };

            closeButton.Click += (sender, e) =>
            {
                dialog.Close(false);
            };

            buttonLayout.Rows.Add(new TableRow(
                null,
                upgradeButton,
                closeButton
            ));

            layout.AddRow(buttonLayout);

            dialog.Content = layout;
            // The dialog's bool result is ignored, because closing it changes nothing in the
            // license state.
            dialog.ShowModal();
        }

        /// <summary>
        /// Deactivate dialog
        /// </summary>
        private void ShowDeactivateDialog()
        {
            // Without a valid license there is nothing to release. The user is told whether a
            // trial or the free version is active, and the method returns.
            if (!LicenseManager.HasValidLicense)
            {
                MessageBox.Show(
                    "No active license to deactivate.\n\n" +
                    (LicenseManager.IsTrialPeriod ? "You are currently using the trial version." : "You are currently using the free version."),
                    "No Active License",
                    MessageBoxType.Information);
                return;
            }

            // Deactivation needs confirmation, and any answer other than Yes leaves the license in
            // place.
            var result = MessageBox.Show(
                "Are you sure you want to deactivate your Pro license?\n\n" +
                "You will be able to reactivate it on another machine.\n" +
                "This machine will revert to Free version.\n\n" +
                "Do you want to continue?",
                "Deactivate License?",
                MessageBoxButtons.YesNo,
                MessageBoxType.Warning,
                MessageBoxDefaultButton.Default);

            if (result == DialogResult.Yes)
            {
                // Deactivate runs synchronously on the UI thread before the completion message
                // appears.
                LicenseManager.Deactivate();

                MessageBox.Show(
                    "License deactivated successfully.\n\n" +
                    "You can now activate this license on another machine.\n" +
                    "This machine will use the Free version.",
                    "Deactivation Complete",
                    MessageBoxType.Information);

                // Recomputes the component so that IsPro and the other outputs reflect the
                // deactivated state.
                this.ExpireSolution(true);
            }
        }

        /// <summary>
        /// This GUID identifies the component in saved Grasshopper files. Changing it would leave
        /// existing definitions unable to find the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-1000-0000-0000-000000000001");
        /// <summary>
        /// The icon is loaded by file name through IconLoader.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_LicenseManager.png");
    }
}
