/*
 * Shows a window for choosing a key file, loading three AI provider keys from it into password
 * boxes, editing them, testing each one against its provider and writing them back. Loading goes
 * through MbpKeyFile.Load into the _data field, and its Keys dictionary fills the boxes. Saving
 * runs the other way: CommitUiToData copies the boxes into _data.Keys, then MbpKeyFile.Save writes
 * the file. The path text box decides which file Load and Save act on. Every status message passes
 * through SetStatus, which hands the update to the UI thread so async provider tests can report
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using DalviZo.AI;
using DalviZo.Security;

namespace DalviZo.UI
{
    /// <summary>
    /// Eto-based MBP API Key Manager.
    /// - Keys are encrypted with Windows DPAPI (CurrentUser scope), so the file cannot be
    ///   decoded on other Windows accounts or machines. Safe to host in synced folders.
    /// - Speckle is handled entirely by the Speckle 3 Connector (Yak: speckle); no Speckle
    ///   storage here.
    /// </summary>
    public class ApiKeyManagerForm : Form
    {
        /// <summary>
        /// These controls are created in BuildLayout, so the constructor must call BuildLayout
        /// before anything reads or writes them.
        /// </summary>
        private TextBox _filePathBox;
        private PasswordBox _openAIBox;
        private PasswordBox _anthropicBox;
        private PasswordBox _geminiBox;
        private Label _statusLabel;
        private Label _modifiedLabel;

        private string _currentPath;
        /// <summary>
        /// Starting from a fresh object means a Save with no prior Load still has a Keys dictionary
        /// to commit the boxes into.
        /// </summary>
        private MbpKeyData _data = MbpKeyData.CreateNew();

        public ApiKeyManagerForm()
        {
            Title = "MBP API Key Manager";
            ClientSize = new Size(640, 580);
            Padding = new Padding(15);

            // This must run before the default-path load below, because LoadFromCurrentPath writes
            // into the boxes created here.
            BuildLayout();

            // Try default path on open
            string defaultPath = MbpKeyFile.DefaultPath;
            // If the default file is absent, LoadFromCurrentPath is not called, so the form opens
            // with empty boxes and no error status.
            if (File.Exists(defaultPath))
            {
                _filePathBox.Text = defaultPath;
                LoadFromCurrentPath();
            }

            // Ensure the dialog comes to the foreground (Windows Rhino can push Eto
            // windows behind Rhino's own main window).
            LoadComplete += (s, e) =>
            {
                try
                {
                    // Switching Topmost on and straight off raises the window without leaving it
                    // pinned above others; the empty catch keeps a failure in this cosmetic step
                    // from escaping the LoadComplete handler.
                    Topmost = true;
                    Topmost = false;
                    this.Focus();
                }
                catch { }
            };
        }

        private void BuildLayout()
        {
            // Path row
            _filePathBox = new TextBox { ReadOnly = false };
            // The path box is editable, so a typed path works the same as a browsed one; Load and
            // Save both read its text when clicked.
            var browseBtn = new Button { Text = "..." };
            browseBtn.Click += OnBrowseClick;
            var loadBtn = new Button { Text = "Load" };
            loadBtn.Click += (s, e) => LoadFromCurrentPath();

            // Key rows
            _openAIBox = new PasswordBox();
            _anthropicBox = new PasswordBox();
            _geminiBox = new PasswordBox();

            var testOpenAIBtn = new Button { Text = "Test" };
            // Each handler reads the box text at click time, so unsaved edits can be tested;
            // TestProviderAsync is async void, so the click returns at once.
            testOpenAIBtn.Click += (s, e) => TestProviderAsync(ProviderId.OpenAI, _openAIBox.Text);
            var testAnthropicBtn = new Button { Text = "Test" };
            testAnthropicBtn.Click += (s, e) => TestProviderAsync(ProviderId.Anthropic, _anthropicBox.Text);
            var testGeminiBtn = new Button { Text = "Test" };
            testGeminiBtn.Click += (s, e) => TestProviderAsync(ProviderId.Gemini, _geminiBox.Text);

            // Action row
            var saveBtn = new Button { Text = "Save" };
            saveBtn.Click += OnSaveClick;
            var saveAsBtn = new Button { Text = "Save As..." };
            saveAsBtn.Click += OnSaveAsClick;
            var closeBtn = new Button { Text = "Close" };
            closeBtn.Click += (s, e) => Close();

            _statusLabel = new Label { Text = "Ready.", TextColor = Colors.Black };
            _modifiedLabel = new Label { Text = "(no file loaded)", TextColor = Colors.Gray };

            var pathLayout = new TableLayout
            {
                Spacing = new Size(5, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = "File:" }),
                        new TableCell(_filePathBox, true),
                        new TableCell(browseBtn),
                        new TableCell(loadBtn)
                    )
                }
            };

            var keysLayout = new TableLayout
            {
                Spacing = new Size(8, 8),
                Padding = new Padding(8),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = "OpenAI" }),
                        new TableCell(_openAIBox, true),
                        new TableCell(testOpenAIBtn)
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "Anthropic" }),
                        new TableCell(_anthropicBox, true),
                        new TableCell(testAnthropicBtn)
                    ),
                    new TableRow(
                        new TableCell(new Label { Text = "Gemini" }),
                        new TableCell(_geminiBox, true),
                        new TableCell(testGeminiBtn)
                    )
                }
            };

            // With right alignment and this item order, Save ends up at the far right.
            var actionLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Items = { closeBtn, saveAsBtn, saveBtn }
            };

            var root = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 10,
                Items =
                {
                    new Label { Text = "MBP API Key Manager", Font = new Font(SystemFont.Bold, 14f) },
                    new Label
                    {
                        Text = "All keys are encrypted with Windows DPAPI (current user account). The file can be safely placed in synced folders (Dropbox/iCloud/etc.) as the contents are unreadable on other machines or accounts.",
                        Wrap = WrapMode.Word,
                        TextColor = Colors.DarkBlue
                    },
                    pathLayout,
                    new GroupBox { Text = "AI Provider Keys", Content = keysLayout },
                    new Label
                    {
                        Text = "Note: Speckle authentication has moved to Speckle Manager (Speckle 3 Connector). Install the Speckle Connector for Rhino/Grasshopper (Yak: speckle) and sign in via its Account UI. MBP no longer stores Speckle tokens.",
                        Wrap = WrapMode.Word,
                        TextColor = Colors.DarkGray
                    },
                    new Label { Text = "Encryption: Windows DPAPI (CurrentUser)", TextColor = Colors.Gray },
                    _modifiedLabel,
                    _statusLabel,
                    actionLayout
                }
            };

            Content = root;
        }

        #region Event handlers

        private void OnBrowseClick(object sender, EventArgs e)
        {
            // A save dialog is used so that a file which does not exist yet can be chosen; picking
            // a file only fills the path box and neither loads nor saves it.
            var dialog = new SaveFileDialog
            {
                Title = "Select .mbpkey file location",
                Filters = { new FileFilter(".mbpkey files", ".mbpkey"), new FileFilter("All files", ".*") },
                FileName = "keys.mbpkey"
            };
            if (!string.IsNullOrEmpty(_filePathBox.Text))
            {
                string dir = Path.GetDirectoryName(_filePathBox.Text);
                // Only a rooted directory becomes the start folder: for a box holding just
                // "keys.mbpkey", GetDirectoryName returns "", IsPathRooted("") is false, and the
                // dialog keeps its default folder.
                if (Path.IsPathRooted(dir))
                    dialog.Directory = new Uri(Path.GetFullPath(dir));
            }
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                _filePathBox.Text = dialog.FileName;
            }
        }

        private void LoadFromCurrentPath()
        {
            string path = _filePathBox.Text;
            // A missing file changes only the status; _data and the boxes keep their previous
            // contents.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                SetStatus("File not found.", isError: true);
                return;
            }

            try
            {
                // The boxes and _currentPath are updated only after Load returns without throwing.
                _data = MbpKeyFile.Load(path);
                _currentPath = path;

                // A key missing from the file clears its box instead of keeping an older value.
                // Keys with other names stay in _data.Keys and are written back on Save, because
                // CommitUiToData touches only these three.
                _openAIBox.Text = _data.Keys.TryGetValue("OpenAI", out string oai) ? oai : "";
                _anthropicBox.Text = _data.Keys.TryGetValue("Anthropic", out string ant) ? ant : "";
                _geminiBox.Text = _data.Keys.TryGetValue("Gemini", out string gem) ? gem : "";

                _modifiedLabel.Text = "Last modified: " + _data.ModifiedAt;
                SetStatus("Loaded.", isError: false);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Decryption failure — file originated from another machine/user
                _data = MbpKeyData.CreateNew();
                // _data is reset, but the boxes keep their earlier text, so a later Save writes
                // those visible values into the fresh data. In the general catch below, _data is
                // left as it was.
                SetStatus(
                    "Cannot decrypt this file. It was created on another machine or user account.",
                    isError: true);
            }
            catch (Exception ex)
            {
                SetStatus("Load error: " + ex.Message, isError: true);
            }
        }

        private void OnSaveClick(object sender, EventArgs e)
        {
            string path = _filePathBox.Text;
            if (string.IsNullOrEmpty(path))
            {
                // With no path set, Save acts as Save As, so the user is asked for a location
                // instead of getting an error.
                OnSaveAsClick(sender, e);
                return;
            }
            DoSave(path);
        }

        private void OnSaveAsClick(object sender, EventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Save .mbpkey",
                Filters = { new FileFilter(".mbpkey files", ".mbpkey") },
                FileName = string.IsNullOrEmpty(_filePathBox.Text)
                    ? "keys.mbpkey"
                    : Path.GetFileName(_filePathBox.Text)
            };
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                // The chosen path goes into the box before saving, so a later Save reuses it even
                // if this save fails.
                _filePathBox.Text = dialog.FileName;
                DoSave(dialog.FileName);
            }
        }

        private void DoSave(string path)
        {
            try
            {
                // Committing must come first; otherwise the file would get the values from the
                // last load instead of the current box text.
                CommitUiToData();
                MbpKeyFile.Save(path, _data);
                _currentPath = path;

                // ModifiedAt is read after Save returns, so the label shows its value as it stands
                // after the write.
                _modifiedLabel.Text = "Last modified: " + _data.ModifiedAt;
                SetStatus("Saved.", isError: false);
            }
            catch (Exception ex)
            {
                SetStatus("Save error: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// Write the UI's current values into _data.Keys. Empty values are removed.
        /// </summary>
        private void CommitUiToData()
        {
            SetOrRemoveKey(_data.Keys, "OpenAI", _openAIBox.Text);
            SetOrRemoveKey(_data.Keys, "Anthropic", _anthropicBox.Text);
            SetOrRemoveKey(_data.Keys, "Gemini", _geminiBox.Text);
        }

        private static void SetOrRemoveKey(Dictionary<string, string> dict, string key, string value)
        {
            // Whitespace-only input removes the key, while other input is stored untrimmed. " abc
            // " is saved with its spaces, but TestProviderAsync trims it and tests "abc".
            if (string.IsNullOrWhiteSpace(value))
            {
                if (dict.ContainsKey(key)) dict.Remove(key);
            }
            else
            {
                dict[key] = value;
            }
        }

        #endregion

        #region Provider test

        private async void TestProviderAsync(ProviderId provider, string apiKey)
        {
            // The null-conditional keeps a null box text as null, and the whitespace check below
            // then rejects it as empty.
            apiKey = apiKey?.Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                SetStatus($"Test {provider}: empty key.", isError: true);
                return;
            }
            SetStatus($"Testing {provider}...", isError: false);

            var llm = LLMProviderFactory.Create(provider);
            try
            {
                // The token gives the provider 30 seconds; if the provider observes it and throws
                // on timeout, the catch below reports that.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    // A null result means the connection worked; any other string is the
                    // provider's error text.
                    var error = await llm.TestConnectionAsync(apiKey, cts.Token);
                    if (error == null)
                    {
                        SetStatus($"{provider}: connected.", isError: false);
                    }
                    else
                    {
                        // The status line gets at most 120 characters, while the dialog shows the
                        // full text.
                        SetStatus($"{provider}: failed - {Truncate(error, 120)}", isError: true);
                        // Show the full error in a dialog so scopes/permissions/body
                        // details are readable without resizing the status bar.
                        ShowErrorDialog(provider, error);
                    }
                }
            }
            catch (Exception ex)
            {
                SetStatus($"{provider} test error: {Truncate(ex.Message, 120)}", isError: true);
                // ex.ToString() includes the exception type and stack trace, so the dialog shows
                // more than the truncated message in the status line.
                ShowErrorDialog(provider, ex.ToString());
            }
        }

        private void ShowErrorDialog(ProviderId provider, string detail)
        {
            // Invoke runs the message box on the UI thread, because this can be reached from an
            // await continuation.
            Application.Instance.Invoke(() =>
            {
                MessageBox.Show(
                    this,
                    detail,
                    $"{provider} test failed",
                    MessageBoxButtons.OK,
                    MessageBoxType.Error);
            });
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // A 150-character string with max 120 becomes its first 120 characters plus "...",
            // which is 123 characters; null or empty input is returned unchanged.
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        #endregion

        private void SetStatus(string text, bool isError)
        {
            // Label updates are sent through Invoke because the provider test calls this after an
            // await, which may resume off the UI thread.
            Application.Instance.Invoke(() =>
            {
                _statusLabel.Text = text;
                // Red marks errors and dark green marks progress or success, so "Testing..." shows
                // green before the result arrives.
                _statusLabel.TextColor = isError ? Colors.Red : Colors.DarkGreen;
            });
        }
    }
}
