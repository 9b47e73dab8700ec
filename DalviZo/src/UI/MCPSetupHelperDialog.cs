/*
 * Shows a setup helper for a bundled MCP server executable that is expected in a fixed subfolder
 * beside the plugin assembly. The constructor computes that path and checks once whether the file
 * exists, and BuildLayout uses that one result to build either the detected layout or the missing
 * layout. In the detected layout, buttons copy a JSON config snippet, open the exe's folder in the
 * shell, or run the exe with --selftest and report its exit code and output. In the missing
 * layout, the expected path is shown with a button for the setup guide. Both layouts end with a
 * Close button that closes the dialog with a false result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// MCP Server setup helper dialog.
    ///
    ///   - Show bundled-executable detection result
    ///   - Provide a claude_desktop_config.json snippet copy button
    ///   - Open the containing folder / run a self-test of the bundled executable
    ///   - Provide a link to the manual setup guide
    /// </summary>
    public class MCPSetupHelperDialog : Dialog<bool>
    {
        // Location of the bundled server executable relative to the plugin assembly.
        private const string ServerExeRelative = "mcp-server/mbp-mcp-server.exe";

        // Official setup documentation.
        private const string SetupGuideUrl =
            "https://docs.vendor.example/manual/mcp/setup";

        /// <summary>
        /// Both fields are assigned in BuildLayout, which the constructor always calls, so the
        /// null-forgiving initialisers never remain in use.
        /// </summary>
        private Label _statusLabel = null!;
        private TextBox _pathBox = null!;

        public MCPSetupHelperDialog()
        {
            Title = "MCP Setup Helper";
            Padding = new Padding(20);
            // A resizable dialog with a minimum size keeps the wrapped description labels and the
            // button row readable.
            MinimumSize = new Size(620, 380);
            Resizable = true;

            // Detect the bundled MCP executable
            string? detectedPath = LocateBundledExe();
            // The path is built whether or not the file exists, so the missing layout can still
            // show where the exe is expected; the null-forgiving operator is sound because
            // IsNullOrEmpty has already excluded null.
            bool exeExists = !string.IsNullOrEmpty(detectedPath) && File.Exists(detectedPath!);

            // Detection happens once, before layout; nothing re-checks the file while the dialog
            // is open.
            BuildLayout(detectedPath, exeExists);
        }

        private void BuildLayout(string? detectedPath, bool exeExists)
        {
            var titleLabel = new Label
            {
                Text = "MCP Server Setup (Claude Desktop / Cursor / Cline)",
                Font = new Font(SystemFont.Bold, 12),
            };

            var descLabel = new Label
            {
                Text =
                    "DalviZo bundles an MCP server that lets AI assistants (Claude Desktop,\n" +
                    "Cursor, Cline) read and edit your .mbp.json BuildingData files.\n\n" +
                    "Status: Experimental in v5.5.0. Auto-Config (one-click) is planned for v5.5.1/v5.6.0.",
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.DarkGray,
                Wrap = WrapMode.Word,
            };

            _statusLabel = new Label { Font = new Font(SystemFont.Bold, 10) };
            // "(not detected)" appears only when LocateBundledExe returned null, not when the file
            // is merely absent.
            _pathBox = new TextBox { ReadOnly = true, Text = detectedPath ?? "(not detected)" };

            var layout = new DynamicLayout { Spacing = new Size(5, 8) };
            layout.AddRow(titleLabel);
            layout.AddRow(descLabel);
            // An empty AddRow inserts a blank spacer row, as it does throughout this layout.
            layout.AddRow();

            if (exeExists)
            {
                _statusLabel.Text = "✓ MCP server executable detected.";
                _statusLabel.TextColor = Colors.DarkGreen;
                layout.AddRow(_statusLabel);

                layout.AddRow(new Label
                {
                    Text = "Bundled executable path:",
                    Font = new Font(SystemFont.Bold, 9),
                });
                layout.AddRow(_pathBox);

                layout.AddRow();
                var copyButton = new Button { Text = "Copy claude_desktop_config Snippet", Width = 260 };
                // detectedPath is non-null in this branch, since exeExists needs a non-empty path.
                copyButton.Click += (_, __) => CopySnippet(detectedPath!);

                var openFolderButton = new Button { Text = "Open Containing Folder", Width = 180 };
                openFolderButton.Click += (_, __) => OpenFolder(detectedPath!);

                var selftestButton = new Button { Text = "Run Self-Test", Width = 140 };
                selftestButton.Click += (_, __) => RunSelftest(detectedPath!);

                // The trailing null cell takes up the spare width, which keeps the buttons packed
                // to the left.
                layout.AddRow(new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows = { new TableRow(copyButton, openFolderButton, selftestButton, null) },
                });
                layout.AddRow();

                layout.AddRow(new Label
                {
                    Text =
                        "Manual setup steps:\n" +
                        "1. Click 'Copy ... Snippet' to copy the entry to clipboard.\n" +
                        "2. Open Claude Desktop's claude_desktop_config.json and paste under \"mcpServers\".\n" +
                        "3. Restart Claude Desktop.",
                    Font = new Font(SystemFont.Default, 9),
                    Wrap = WrapMode.Word,
                });
            }
            else
            {
                _statusLabel.Text = "⚠ MCP server executable not yet bundled in this build.";
                _statusLabel.TextColor = Colors.DarkOrange;
                layout.AddRow(_statusLabel);

                layout.AddRow(new Label
                {
                    Text =
                        "v5.5.0 will bundle  mbp-mcp-server.exe  via the Yak package (Phase A in\n" +
                        "MCP_Server_Distribution_Plan_v1.md). Until that distribution is complete, follow\n" +
                        "the manual Node.js setup in the documentation.",
                    Font = new Font(SystemFont.Default, 9),
                    TextColor = Colors.DarkGray,
                    Wrap = WrapMode.Word,
                });

                layout.AddRow();
                layout.AddRow(new Label
                {
                    Text = "Expected path (when bundled):",
                    Font = new Font(SystemFont.Bold, 9),
                });
                // The same read-only box is reused, now showing the expected rather than a
                // confirmed path.
                layout.AddRow(_pathBox);

                layout.AddRow();
                var guideButton = new Button { Text = "Open MCP Setup Guide", Width = 200 };
                // Uses this class's OpenUrl, which ignores failures, unlike the menu's version,
                // which shows a warning.
                guideButton.Click += (_, __) => OpenUrl(SetupGuideUrl);
                layout.AddRow(new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows = { new TableRow(guideButton, null) },
                });
            }

            var closeButton = new Button { Text = "Close", Width = 100 };
            // Closing always returns false; the menu caller ignores the result.
            closeButton.Click += (_, __) => Close(false);

            layout.AddRow();
            layout.AddRow(new TableLayout
            {
                Spacing = new Size(10, 10),
                Rows = { new TableRow(null, closeButton) },
            });

            Content = layout;
            // Making Close both the default and the abort button lets Enter and Escape dismiss the
            // dialog as well.
            DefaultButton = closeButton;
            AbortButton = closeButton;

            // Bring to front and give focus
            LoadComplete += (_, __) =>
            {
                try
                {
                    // Toggling Topmost on and off raises the window above others without leaving
                    // it pinned there.
                    Topmost = true;
                    Topmost = false;
                    Focus();
                }
                catch { /* best-effort */ }
            };
        }

        private static string? LocateBundledExe()
        {
            try
            {
                string? assemblyDir = Path.GetDirectoryName(
                    Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(assemblyDir)) return null;
                // The relative path is written with '/' and converted here to the platform
                // separator before combining, giving <assembly
                // folder>\mcp-server\mbp-mcp-server.exe on Windows.
                return Path.Combine(assemblyDir, ServerExeRelative.Replace('/', Path.DirectorySeparatorChar));
            }
            catch
            {
                return null;
            }
        }

        private void CopySnippet(string exePath)
        {
            try
            {
                // Backslashes are doubled so the path is a valid JSON string, for example
                // C:\a\b.exe becomes C:\\a\\b.exe.
                string escapedPath = exePath.Replace("\\", "\\\\");
                // The snippet is a single named property, not a whole JSON object, so it must be
                // pasted inside an existing mcpServers block; it starts the server with no
                // arguments and with MBP_WRITE_ENABLED set to "false".
                string snippet =
                    "\"dalvizo\": {\n" +
                    $"  \"command\": \"{escapedPath}\",\n" +
                    "  \"args\": [],\n" +
                    "  \"env\": {\n" +
                    "    \"MBP_WRITE_ENABLED\": \"false\"\n" +
                    "  }\n" +
                    "}";

                Clipboard.Instance.Text = snippet;
                MessageBox.Show(this,
                    "Snippet copied to clipboard.\n\n" +
                    "Paste it inside the \"mcpServers\": { ... } block of\n" +
                    "claude_desktop_config.json, then restart Claude Desktop.",
                    "DalviZo",
                    MessageBoxType.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this,
                    "Failed to copy snippet:\n" + ex.Message,
                    MessageBoxType.Error);
            }
        }

        private void OpenFolder(string exePath)
        {
            try
            {
                string? folder = Path.GetDirectoryName(exePath);
                // Directory.Exists is checked before the shell is asked to open the folder, so a
                // missing folder gets a warning instead of a shell error.
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = folder,
                        UseShellExecute = true,
                    });
                }
                else
                {
                    MessageBox.Show(this, "Folder not found.", MessageBoxType.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Failed to open folder:\n" + ex.Message, MessageBoxType.Error);
            }
        }

        private void RunSelftest(string exePath)
        {
            try
            {
                // Redirecting stdout and stderr requires UseShellExecute to be false, and
                // CreateNoWindow keeps a console window from appearing.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--selftest",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };

                using var proc = Process.Start(psi);
                // Process.Start can return null instead of throwing, so that case gets its own
                // error box.
                if (proc == null)
                {
                    MessageBox.Show(this, "Failed to start MCP server selftest.", MessageBoxType.Error);
                    return;
                }

                // After 15000 ms the process is killed and the exit code is not read,
                // since it is unavailable while the run is unfinished.
                bool exited = proc.WaitForExit(15000);  // 15s safety timeout
                if (!exited)
                {
                    try { proc.Kill(); } catch { }
                }

                // Both streams are read only after the process has exited or been killed, so their
                // whole output is captured.
                string stdout = proc.StandardOutput.ReadToEnd();
                string stderr = proc.StandardError.ReadToEnd();

                // A pass needs both a finished run and exit code 0; for example, exit code 0 with
                // stdout "ok" shows an information box titled MCP Self-Test OK.
                bool ok = exited && proc.ExitCode == 0;
                string title = ok ? "MCP Self-Test OK" : "MCP Self-Test Failed";
                MessageBoxType type = ok ? MessageBoxType.Information : MessageBoxType.Error;

                // A timeout is reported as "timeout" in place of a number, and empty streams are
                // left out of the message entirely.
                string message =
                    $"Exit code: {(exited ? proc.ExitCode.ToString() : "timeout")}\n\n" +
                    (string.IsNullOrEmpty(stdout) ? "" : "--- stdout ---\n" + stdout + "\n") +
                    (string.IsNullOrEmpty(stderr) ? "" : "--- stderr ---\n" + stderr);

                MessageBox.Show(this, message, title, type);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Self-test invocation failed:\n" + ex.Message, MessageBoxType.Error);
            }
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // The shell opens the URL with the default handler for it.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Silently ignore failures to open the URL.
            }
        }
    }
}
