/*
 * Shows a modal dialog that explains which confidential fields are stripped before data goes to AI
 * providers, and records the user's acceptance so it need not be asked again. The Continue button
 * is enabled only while the consent box is ticked. Clicking it writes a small JSON record holding
 * a version string and a UTC timestamp, then closes with true; Cancel closes with false and writes
 * nothing. The static HasConsented reads that record so a caller can decide whether to show the
 * dialog, and ResetConsent deletes it. All three static methods share one file path and swallow
 * I/O errors instead of throwing.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace DalviZo.UI
{
    /// <summary>
    /// プライバシー注意喚起フォーム。
    ///
    /// AI に送信される設計スナップショットからプロジェクト名・識別子等の機密情報が
    /// どのような規則で除外されるかをユーザーに明示し、同意を得る。
    /// 一度同意すると %AppData%\Roaming\DalviZo\ai_consent.json に保存され、
    /// 以降は AI Generator の起動時に再表示されない。
    /// </summary>
    public class PrivacyNoticeForm : Dialog<bool>
    {
        /// <summary>
        /// HasConsented accepts a stored record only when its version string equals this value
        /// exactly. Changing it therefore invalidates every consent file written earlier, and the
        /// user must accept the terms again.
        /// </summary>
        private const string ConsentVersion = "5";
        /// <summary>
        /// Resolves to the current user's roaming application data folder. The path is built once,
        /// when the type is first used, and all the static methods share it.
        /// </summary>
        private static readonly string ConsentFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DalviZo", "ai_consent.json");

        public PrivacyNoticeForm()
        {
            Title = "AI Generator: Privacy Notice";
            // The dialog opens at 720x780 but can be shrunk to 560x480. The long text stays
            // reachable at small sizes because it sits in the scroll area, not because the labels
            // are clipped.
            ClientSize = new Size(720, 780);
            MinimumSize = new Size(560, 480);
            Padding = new Padding(20);
            Resizable = true;

            var consentCheck = new CheckBox
            {
                Text = "I understand and accept these terms"
            };

            // Starts disabled, so the dialog cannot be confirmed until the checkbox handler
            // enables it.
            var proceedBtn = new Button { Text = "Continue", Enabled = false };
            var abortBtn = new Button { Text = "Cancel" };

            consentCheck.CheckedChanged += (s, e) =>
            {
                // Checked is a nullable bool. Comparing it with true treats the indeterminate
                // state as unticked, so the button is enabled only for an explicit tick.
                proceedBtn.Enabled = consentCheck.Checked == true;
            };

            proceedBtn.Click += (s, e) =>
            {
                // Consent is written before the dialog closes. If the write fails it is silently
                // ignored and the dialog still returns true; HasConsented will then keep reporting
                // false on later checks.
                SaveConsent();
                Close(true);
            };

            // Any consent file written earlier is left in place, so cancelling never revokes an
            // earlier acceptance.
            abortBtn.Click += (s, e) => Close(false);

            // ============================================================
            // コンテンツ（Scrollable で長文を縦スクロール・タブ画面内に収める）
            // ============================================================
            var content = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 12,
                Items =
                {
                    new Label
                    {
                        Text = "Privacy Notice — AI Building Generator",
                        Font = new Font(SystemFont.Bold, 14)
                    },
                    new Label
                    {
                        Text = "Before sending data to AI providers (OpenAI / Anthropic / Gemini), MBP automatically removes the following confidential fields from your prompt:",
                        Wrap = WrapMode.Word
                    },
                    new Label
                    {
                        Text =
                            "  • Project / Building / Client / Architect names\n" +
                            "  • Project codes and internal identifiers\n" +
                            "  • Created / Modified dates\n" +
                            "  • All Notes fields (free-text content)\n" +
                            "  • CustomProperties (user-defined fields)\n" +
                            "  • Mark (drawing legend markers)",
                        Wrap = WrapMode.Word
                    },
                    new Label
                    {
                        Text = "MBP only sends abstract structural information:",
                        Font = new Font(SystemFont.Bold, 10)
                    },
                    new Label
                    {
                        Text =
                            "  • Structure type (S / RC / SRC / W / Mixed)\n" +
                            "  • Number of stories (above and below ground)\n" +
                            "  • Approximate plan dimensions\n" +
                            "  • Floor heights\n" +
                            "  • Building use category (Office / Mansion / etc.)\n" +
                            "  • Design standard",
                        Wrap = WrapMode.Word
                    },
                    new Label
                    {
                        Text = "Note: AI provider data retention policies vary. For sensitive projects, use a Zero Data Retention (ZDR) account or an enterprise tier. See your provider's privacy policy for details.",
                        Wrap = WrapMode.Word
                    },
                    new Label
                    {
                        Text = "Residual risk: even abstracted structural data can sometimes identify specific buildings (e.g., \"60F RC office in Tokyo\"). Avoid using AI Generator for highly confidential projects.",
                        Wrap = WrapMode.Word,
                        TextColor = Colors.DarkOrange
                    },
                    new Label
                    {
                        Text = "⚠\uFE0F 重要: AI は誤りを犯す可能性があります。" + "\n"
                            + "AI が生成した設計内容に対する法的・実務的責任は、AI 提供者・DalviZo 提供者ではなく、" + "\n"
                            + "本ソフトウェアを使用する構造設計者本人にあります。" + "\n"
                            + "Comp_I09 (Diff & Approval) で全変更を個別承認し、別ツール (SS7/SEIN 等) で再検証してください。" + "\n"
                            + "詳細は docs/AI_Terms_of_Use_v5.5.md を参照。" + "\n"
                            + "\n"
                            + "⚠\uFE0F Important: AI can make mistakes. Legal and practical responsibility for AI-generated design content lies with the structural designer using this software, not with the AI provider or DalviZo author. Approve every change via Comp_I09 and re-verify with external structural analysis tools (SS7/SEIN/etc.). See docs/AI_Terms_of_Use_v5.5.md.",
                        Wrap = WrapMode.Word,
                        Font = new Font(SystemFont.Bold, 9),
                        TextColor = Color.FromArgb(150, 0, 0, 255)
                    }
                }
            };

            // ExpandContentHeight is false, so the label stack keeps its natural height. When that
            // height exceeds the window, the area scrolls vertically.
            var scrollable = new Scrollable
            {
                Border = BorderType.None,
                // ExpandContentWidth = true で幅が親ビューに追従し、
                // タブ/ドック化されたコンテナ内で横スクロールバーが出ない
                ExpandContentWidth = true,
                ExpandContentHeight = false,
                Content = content
            };

            // 同意チェック欄
            var consentLayout = new StackLayout
            {
                Padding = new Padding(10, 8, 10, 0),
                Items = { consentCheck }
            };

            var buttonLayout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(10, 4, 10, 4),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items =
                {
                    abortBtn,
                    proceedBtn
                }
            };

            // 三段構成: スクロール領域 + 同意チェック + ボタン行
            var layout = new TableLayout();
            // Only the first row scales, so extra window height goes to the scroll area. The
            // consent row and the button row keep their natural heights at the bottom.
            layout.Rows.Add(new TableRow(new TableCell(scrollable)) { ScaleHeight = true });
            layout.Rows.Add(new TableRow(new TableCell(consentLayout)));
            layout.Rows.Add(new TableRow(new TableCell(buttonLayout)));
            Content = layout;

            // In Eto, Enter triggers DefaultButton and Escape triggers AbortButton, so Enter does
            // nothing while Continue is disabled.
            DefaultButton = proceedBtn;
            AbortButton = abortBtn;
        }

        /// <summary>
        /// 既に同意済みかどうかをチェック
        /// </summary>
        public static bool HasConsented()
        {
            try
            {
                // A missing file means the user has never accepted, or the file was reset.
                if (!File.Exists(ConsentFilePath))
                    return false;

                string json = File.ReadAllText(ConsentFilePath);
                // The anonymous template fixes the expected shape. Properties absent from the JSON
                // keep their default values, and a literal null document yields null, which the ?.
                // operator below absorbs. For example, a record with version "4" returns false,
                // and a record with version "5" but no consentedAt also returns false.
                var consent = JsonConvert.DeserializeAnonymousType(json, new { version = "", consentedAt = "" });
                return consent?.version == ConsentVersion
                    && !string.IsNullOrEmpty(consent.consentedAt);
            }
            catch
            {
                // Any read or parse failure, such as a locked file or malformed JSON, is treated
                // as no consent. The caller then gets false instead of an exception.
                return false;
            }
        }

        /// <summary>
        /// 同意をファイルに保存
        /// </summary>
        private static void SaveConsent()
        {
            try
            {
                string dir = Path.GetDirectoryName(ConsentFilePath);
                // Creates the application's folder on the first save. CreateDirectory also builds
                // any missing parent folders.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var consentData = new
                {
                    version = ConsentVersion,
                    consentedAt = DateTime.UtcNow.ToString("o")
                };
                // WriteAllText replaces any existing record, so a newer version string overwrites
                // an older one.
                File.WriteAllText(ConsentFilePath, JsonConvert.SerializeObject(consentData, Formatting.Indented));
            }
            catch
            {
                // 保存失敗は致命的でないので握りつぶし
            }
        }

        /// <summary>
        /// 同意状態を破棄（テスト・再同意用）
        /// </summary>
        public static void ResetConsent()
        {
            try
            {
                // Deleting the file makes HasConsented return false. If the delete fails, the
                // error is ignored and the old consent stays in effect.
                if (File.Exists(ConsentFilePath))
                    File.Delete(ConsentFilePath);
            }
            catch { }
        }
    }
}
