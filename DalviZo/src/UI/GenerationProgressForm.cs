/*
 * Shows the live state of one generation run in a dialog: the stage, a message, the attempt count,
 * elapsed time and a rolling log. The caller passes UserCancellationToken into its work, feeds
 * UpdateProgress as updates arrive, and finishes with MarkComplete, either directly or through a
 * completing update. Before completion, the Cancel button and closing the window both cancel that
 * token. After completion the same button simply closes the dialog. The construction time anchors
 * both the once-per-second elapsed label and the timestamps in the log.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.AI;
using System;
using System.Collections.Generic;
using System.Threading;

namespace DalviZo.UI
{
    /// <summary>
    /// a progress dialog that shows the generation stage, progress, attempts and a log. User can cancel.
    /// 生成進度對話框:顯示 stage、進度條、log,支援 cancel
    /// </summary>
    public class GenerationProgressForm : Dialog
    {
        private Label _stageLabel;
        private Label _messageLabel;
        private Label _attemptLabel;
        private Label _elapsedLabel;
        private ProgressBar _progressBar;
        private TextArea _logArea;
        private Button _cancelBtn;

        /// <summary>
        /// Cancelled by the button or by closing before completion; work only notices it if it was
        /// given the token from UserCancellationToken.
        /// </summary>
        private CancellationTokenSource _userCancelCts = new CancellationTokenSource();
        /// <summary>
        /// Set when the form is constructed, so elapsed time counts from construction rather than
        /// from the first update.
        /// </summary>
        private DateTime _startTime = DateTime.UtcNow;
        private UITimer _elapsedTimer;
        private List<string> _logLines = new List<string>();
        /// <summary>
        /// Once true, the button acts as Close and closing the window no longer cancels the token.
        /// </summary>
        private bool _completedFlag;

        /// <summary>
        /// if True, form closes as soon as generation completes successfully; if false, keeps open until manual close
        /// 完成後自動關閉(True)或保留顯示(False)
        /// </summary>
        public bool AutoCloseOnComplete { get; set; } = true;

        /// <summary>
        ///  User cancellation token - cancel时传递给 API 调用 
        ///  用戶取消 token — 傳給 API 呼叫用的 cancellation token
        /// </summary>
        public CancellationToken UserCancellationToken => _userCancelCts.Token;

        public GenerationProgressForm()
        {
            Title = "AI Building Generator — Progress";
            ClientSize = new Size(620, 420);
            MinimumSize = new Size(520, 360);
            Padding = new Padding(15);
            Resizable = true;

            _stageLabel = new Label { Text = "Stage: Starting...", Font = new Font(SystemFont.Bold, 12) };
            _messageLabel = new Label { Text = "Preparing generation...",  Wrap = WrapMode.Word, TextColor = Colors.DarkBlue };
            _attemptLabel = new Label { Text = "" };
            _elapsedLabel = new Label { Text = "Elapsed: 0s", TextColor = Colors.Gray };

            _progressBar = new ProgressBar
            {
                Indeterminate = true,     
                Height = 18
            };

            _logArea = new TextArea
            {
                ReadOnly = true,
                Wrap = false,
                Font = new Font(FontFamilies.Monospace, 8),
                Text = ""
            };

            _cancelBtn = new Button { Text = "Cancel" };
            _cancelBtn.Click += (s, e) =>
            {
                // After MarkComplete the button reads "Close", so a click only closes the dialog.
                if (_completedFlag)
                {
                    Close();
                    return;
                }
                // Disabled so that only one cancel request is made; MarkComplete re-enables the
                // button and renames it.
                _cancelBtn.Enabled = false;
                _cancelBtn.Text = "Cancelling...";
                _userCancelCts.Cancel();
            };

            _elapsedTimer = new UITimer { Interval = 1.0 };
            _elapsedTimer.Elapsed += (s, e) =>
            {
                // The cast truncates toward zero, so 2.9 seconds shows as "Elapsed: 2s".
                var elapsed = DateTime.UtcNow - _startTime;
                _elapsedLabel.Text = $"Elapsed: {(int)elapsed.TotalSeconds}s";
            };
            _elapsedTimer.Start();

            // layout
            var header = new TableLayout
            {
                Spacing = new Size(8, 4),
                Rows =
                {
                    new TableRow(new TableCell(_stageLabel)) { ScaleHeight = false },
                    new TableRow(new TableCell(_messageLabel)) { ScaleHeight = false },
                    new TableRow(new TableCell(_progressBar, true)) { ScaleHeight = false },
                    new TableRow(
                        new TableCell(_attemptLabel, true),
                        new TableCell(_elapsedLabel, false)) { ScaleHeight = false }
                }
            };

            var layout = new TableLayout
            {
                Spacing = new Size(8, 8),
                Rows =
                {
                    new TableRow(new TableCell(header)) { ScaleHeight = false },
                    new TableRow(new TableCell(new Label { Text = "Log:", TextColor = Colors.Gray })) { ScaleHeight = false },
                    new TableRow(new TableCell(_logArea)) { ScaleHeight = true },
                    new TableRow(new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalContentAlignment = HorizontalAlignment.Right,
                        Items = { _cancelBtn }
                    })) { ScaleHeight = false }
                }
            };
            Content = layout;

            // Stop timer on close, cancel if still running
            Closed += (s, e) =>
            {
                // Closing mid-run, for example from the window's title bar, counts as a user
                // cancel; after completion nothing is cancelled.
                _elapsedTimer.Stop();
                if (!_completedFlag)
                {
                    _userCancelCts.Cancel();
                }
            };
        }

        /// <summary>
        /// 外面呼叫此方法傳遞 progress 更新
        /// </summary>
        public void UpdateProgress(HybridGenerator.GenerationProgressUpdate update)
        {
            // A null update is ignored and leaves the display unchanged.
            if (update == null) return;

            _stageLabel.Text = "Stage: " + update.Stage;
            _messageLabel.Text = update.Message ?? "";

            // When TotalAttempts is zero or negative, the attempt text is blanked rather than
            // showing "x / 0".
            if (update.TotalAttempts > 0)
                _attemptLabel.Text = $"Attempt: {update.Attempt} / {update.TotalAttempts}";
            else
                _attemptLabel.Text = "";

            // Log line
            var elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;
            // Seconds are right-aligned five wide with one decimal, and the stage is left-aligned
            // ten wide; 12.04 seconds gives "[ 12.0s] " followed by the padded stage.
            _logLines.Add($"[{elapsed,5:F1}s] {update.Stage,-10} {update.Message}");
            // Log capacity 
            if (_logLines.Count > 100)
                _logLines.RemoveRange(0, _logLines.Count - 100);
            // The whole text is rebuilt from the list, which is trimmed to the latest 100 lines;
            // at 101 lines the oldest one is dropped.
            _logArea.Text = string.Join(Environment.NewLine, _logLines);
            // Puts the caret after the newest log line.
            _logArea.CaretIndex = _logArea.Text.Length;

            // Complete Stage
            if (update.IsComplete)
            {
                // An update counts as a failure only if its message starts with "Failed" in any
                // case; a null message makes the comparison null, which is not true, so it counts
                // as success.
                MarkComplete(success: update.Message?.StartsWith("Failed", StringComparison.OrdinalIgnoreCase) != true);
            }
        }

        /// <summary>
        /// 標記完成 — 顯示結果, 成功時自動關閉 (如果 AutoCloseOnComplete = true)
        /// </summary>
        public void MarkComplete(bool success = true)
        {
            // Set first so that the Close below finds the run complete and does not cancel the
            // token.
            _completedFlag = true;
            _progressBar.Indeterminate = false;
            _progressBar.MaxValue = 100;
            _progressBar.Value = 100;
            _elapsedTimer.Stop();

            _cancelBtn.Text = "Close";
            _cancelBtn.Enabled = true;

            // A failure keeps the dialog open whatever AutoCloseOnComplete says, so the log stays
            // readable.
            if (AutoCloseOnComplete && success)
            {
                Close();
            }
        }
    }
}
