/*
 * Adds a DalviZo drop-down to the Grasshopper document editor's main menu strip and routes each
 * item to a dialog, a message box or the system shell. TryInstallDeferred attaches the menu at
 * once when a canvas already exists, or else waits for the first CanvasCreated event. Install then
 * checks the static _installed flag and the existing item names so the menu is not added twice.
 * Dialog-opening handlers run through SafeInvoke, which turns exceptions into an error box via
 * ShowMessage. Links and bundled files run through OpenUrl, which reports failures as a warning
 * box.
 */
using System;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using DalviZo.Components;
using Rhino;
using WinForms = System.Windows.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// DalviZo custom menu for the Grasshopper main menu bar.
    /// Entry point for help / setup / diagnostics.
    /// </summary>
    public static class MBP_MainMenu
    {
        /// <summary>
        /// Stored as the top-level item's Name; Install compares existing menu items against it to
        /// detect a menu that is already attached.
        /// </summary>
        private const string MenuName = "MBP_MainMenu";
        /// <summary>
        /// Opened as-is by the Documentation Site item.
        /// </summary>
        private const string DocsBaseUrl = "https://docs.vendor.example/manual/";
        /// <summary>
        /// Static, so it lasts for the whole process; it is set after a successful attach or when a
        /// same-named item is found, and nothing resets it.
        /// </summary>
        private static bool _installed = false;

        /// <summary>
        /// Called at plugin load timing.
        /// If GH main window is already up, attach immediately; otherwise attach later via the CanvasCreated route.
        /// </summary>
        public static void TryInstallDeferred()
        {
            try
            {
                // An existing canvas means the editor window is already built, so attaching can
                // happen right away.
                if (Instances.ActiveCanvas != null)
                {
                    Install();
                }
                else
                {
                    // The handler removes itself on its first call, so this subscription fires
                    // Install only once.
                    Instances.CanvasCreated += OnCanvasCreated;
                }
            }
            catch (Exception)
            {
                // Plugin loading must not be interrupted even on menu-attachment failure.
            }
        }

        private static void OnCanvasCreated(GH_Canvas canvas)
        {
            // Unsubscribing first keeps later canvas creations from re-entering Install; the
            // _installed guard would also stop a second attach.
            Instances.CanvasCreated -= OnCanvasCreated;
            Install();
        }

        private static void Install()
        {
            if (_installed) return;

            // When the editor or its menu strip is missing, Install returns without setting
            // _installed, so a later call could still attach.
            var editor = Instances.DocumentEditor;
            if (editor == null || editor.MainMenuStrip == null)
            {
                return;
            }

            try
            {
                // If an item with the same name already exists, skip (avoid duplication).
                foreach (WinForms.ToolStripItem existing in editor.MainMenuStrip.Items)
                {
                    // Marks the menu as installed even though this run did not build it, so later
                    // calls skip the search.
                    if (existing.Name == MenuName)
                    {
                        _installed = true;
                        return;
                    }
                }

                var menu = BuildMenu();
                editor.MainMenuStrip.Items.Add(menu);
                // The flag is set only after Add succeeds; an exception in BuildMenu or Add leaves
                // it false.
                _installed = true;
            }
            catch (Exception)
            {
                // Menu attachment is a UX convenience and does not interrupt the component body when it fails.
            }
        }

        private static WinForms.ToolStripMenuItem BuildMenu()
        {
            var parent = new WinForms.ToolStripMenuItem("DalviZo");
            // The duplicate check in Install depends on this Name being set.
            parent.Name = MenuName;

            AddItem(parent, "Welcome Guide", "MBP の使い方ガイドを開く", OnWelcome);
            AddItem(parent, "AI Setup...", "AI プロバイダ API キー (.mbpkey) を設定", OnAISetup);
            AddItem(parent, "MCP Setup...", "Claude Desktop / Cursor / Cline と連携する MCP セットアップ", OnMCPSetup);
            // The separators split the seven items into groups of three, two and two.
            parent.DropDownItems.Add(new WinForms.ToolStripSeparator());
            AddItem(parent, "Documentation Site", "公式ドキュメントサイトを開く (ブラウザ)", OnDocs);
            AddItem(parent, "AI Terms of Use", "AI 機能の利用規約を表示", OnTerms);
            parent.DropDownItems.Add(new WinForms.ToolStripSeparator());
            AddItem(parent, "License Status...", "ライセンス情報を表示", OnLicense);
            AddItem(parent, "About DalviZo", "バージョン情報", OnAbout);

            return parent;
        }

        private static void AddItem(WinForms.ToolStripMenuItem parent, string text, string tooltip, EventHandler handler)
        {
            var item = new WinForms.ToolStripMenuItem(text);
            item.ToolTipText = tooltip;
            // The handler runs on the WinForms click, so each handler decides its own thread
            // hand-off.
            item.Click += handler;
            parent.DropDownItems.Add(item);
        }

        // ==================================================================
        // Event handlers
        // ==================================================================

        private static void OnWelcome(object sender, EventArgs e)
        {
            SafeInvoke(() =>
            {
                // The Eto dialog is created and shown through Eto's Application.Invoke rather than
                // directly inside the WinForms click handler.
                Application.Instance.Invoke(() =>
                {
                    var dlg = new WelcomeDialog();
                    dlg.ShowModal();
                });
            });
        }

        private static void OnAISetup(object sender, EventArgs e)
        {
            SafeInvoke(() =>
            {
                // The API Key Manager is a modeless form.
                Application.Instance.Invoke(() =>
                {
                    var form = new ApiKeyManagerForm();
                    form.Show();
                });
            });
        }

        private static void OnMCPSetup(object sender, EventArgs e)
        {
            SafeInvoke(() =>
            {
                Application.Instance.Invoke(() =>
                {
                    var dlg = new MCPSetupHelperDialog();
                    dlg.ShowModal();
                });
            });
        }

        private static void OnDocs(object sender, EventArgs e)
        {
            // Errors from the shell are reported by OpenUrl itself rather than by SafeInvoke.
            OpenUrl(DocsBaseUrl);
        }

        private static void OnTerms(object sender, EventArgs e)
        {
            // Prefer the local file bundled with the package; fall back to the docs URL when absent.
            string localPath = TryLocateBundledFile("docs", "AI_Terms_of_Use_v5.5.md");
            // TryLocateBundledFile only builds a path and never checks it, so existence is tested
            // here before the local file is preferred.
            if (!string.IsNullOrEmpty(localPath) && System.IO.File.Exists(localPath))
            {
                OpenUrl(localPath);
            }
            else
            {
                OpenUrl("https://docs.vendor.example/manual/legal/ai-terms-of-use");
            }
        }

        private static void OnLicense(object sender, EventArgs e)
        {
            SafeInvoke(() =>
            {
                // The status dialog is shown on the UI thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // Unlike the other dialogs, this one is dispatched through
                    // RhinoApp.InvokeOnUiThread instead of Eto's Application.Invoke.
                    DalviZo.Components.Comp_L01_LicenseManager.ShowStatusDialog();
                }));
            });
        }

        private static void OnAbout(object sender, EventArgs e)
        {
            // Version can be null, which is shown as "(unknown)"; otherwise Version.ToString gives
            // all four parts, for example 1.2.3.0.
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "(unknown)";
            string message =
                "DalviZo\n" +
                "Version " + version + "\n\n" +
                "Parametric structural design plugin for Grasshopper.\n" +
                "Excel/CSV/JSON I/O, 3D modeling, structural analysis, 2D drawings,\n" +
                "AI Building Generator, Speckle Export, MCP Server (Experimental).\n\n" +
                "Documentation: https://docs.vendor.example/manual/\n\n" +
                "Copyright © 2026 DalviZo";
            ShowMessage(message, "About DalviZo", WinForms.MessageBoxIcon.Information);
        }

        // ==================================================================
        // Helpers
        // ==================================================================

        private static void ShowMessage(string message, string title, WinForms.MessageBoxIcon icon)
        {
            var editor = Instances.DocumentEditor;
            // A live editor is passed as owner so the box is parented to it; a missing or disposed
            // editor falls back to an ownerless box.
            if (editor != null && !editor.IsDisposed)
            {
                WinForms.MessageBox.Show(editor, message, title, WinForms.MessageBoxButtons.OK, icon);
            }
            else
            {
                WinForms.MessageBox.Show(message, title, WinForms.MessageBoxButtons.OK, icon);
            }
        }

        /// <summary>
        /// Build the path of a file inside the plugin package, starting from the folder where the plugin
        /// assembly is located and combining the relative segments.
        /// </summary>
        /// <param name="relativeParts">Relative path with segments split as ("docs", "file.md").</param>
        private static string TryLocateBundledFile(params string[] relativeParts)
        {
            try
            {
                // Location is empty when the assembly has no file on disk, which makes the
                // directory empty and the result null.
                string assemblyDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(assemblyDir)) return null;

                string candidate = assemblyDir;
                foreach (var part in relativeParts)
                {
                    // Segments are joined one at a time, so ("docs", "file.md") gives <assembly
                    // folder>\docs\file.md.
                    candidate = System.IO.Path.Combine(candidate, part);
                }
                return candidate;
            }
            catch
            {
                // Any failure while building the path yields null, which OnTerms treats like a
                // missing file.
                return null;
            }
        }

        private static void OpenUrl(string urlOrPath)
        {
            try
            {
                // URL and local-path strings are both forwarded to ShellExecute via
                // ProcessStartInfo(UseShellExecute=true) and opened by the shell.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = urlOrPath,
                    UseShellExecute = true,
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                // The failing string is shown alongside the exception message so the user can open
                // it by hand.
                ShowMessage(
                    "Failed to open:\n" + urlOrPath + "\n\n" + ex.Message,
                    "DalviZo",
                    WinForms.MessageBoxIcon.Warning);
            }
        }

        private static void SafeInvoke(Action action)
        {
            try
            {
                // Only exceptions thrown synchronously while the action runs reach this catch.
                action();
            }
            catch (Exception ex)
            {
                ShowMessage(
                    "Operation failed:\n" + ex.Message,
                    "DalviZo",
                    WinForms.MessageBoxIcon.Error);
            }
        }
    }
}
