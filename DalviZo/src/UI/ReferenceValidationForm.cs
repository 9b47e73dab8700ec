/*
 * Shows a list of reference-validation errors in a grid. The user can jump to the row behind a
 * selected error through a caller-supplied callback, or export the list as CSV. The constructor
 * builds the controls in InitializeUI before LoadErrors fills the grid; that order matters because
 * LoadErrors writes to the grid created there. Each grid item wraps its source ValidationError.
 * The grid displays one-based row numbers, while the jump passes back the raw zero-based RowIndex.
 * Double-click and the Jump button both go through JumpToSelectedRow, which closes the dialog
 * after invoking the callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;

namespace DalviZo.UI
{
    /// <summary>
    /// 参照チェック結果を表示するウィンドウ
    /// </summary>
    public class ReferenceValidationForm : Dialog
    {
        private List<ValidationError> _errors;
        /// <summary>
        /// Receives the error's zero-based row index and its category string. It may be null, in
        /// which case a jump only closes the window.
        /// </summary>
        private Action<int, string> _jumpToRowCallback;
        private Label _summaryLabel;
        private GridView _errorGridView;
        private Button _saveLogButton;
        private Button _jumpButton;
        private Button _closeButton;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="errors">検証エラーリスト</param>
        /// <param name="jumpToRowCallback">行へジャンプするコールバック</param>
        public ReferenceValidationForm(List<ValidationError> errors, Action<int, string> jumpToRowCallback)
        {
            // A null list is replaced with an empty one, so Count and Select below never see null.
            // In that case the summary shows the all-passed message.
            _errors = errors ?? new List<ValidationError>();
            _jumpToRowCallback = jumpToRowCallback;

            Title = "Reference Validation Results";
            MinimumSize = new Size(800, 500);
            Resizable = true;

            // Must run before LoadErrors, which assigns DataStore on the grid that this call
            // creates.
            InitializeUI();
            LoadErrors();
        }

        private void InitializeUI()
        {
            // サマリーラベル
            if (_errors.Count > 0)
            {
                // The summary is chosen once, at construction, from the error count at that
                // moment. It does not update afterwards.
                _summaryLabel = new Label
                {
                    Text = $"⚠\uFE0F {_errors.Count} reference error(s) found",
                    Font = new Font(SystemFont.Bold, 12),
                    TextColor = Colors.DarkOrange
                };
            }
            else
            {
                _summaryLabel = new Label
                {
                    Text = "✅ All reference checks passed!",
                    Font = new Font(SystemFont.Bold, 12),
                    TextColor = Colors.Green
                };
            }

            // エラーリスト
            _errorGridView = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Both
            };

            // Every column binds a string property of ErrorRowData, so the numeric row index is
            // formatted to text in LoadErrors.
            _errorGridView.Columns.Add(new GridColumn
            {
                HeaderText = "Row",
                DataCell = new TextBoxCell { Binding = Binding.Property<ErrorRowData, string>(r => r.RowNumber) },
                Width = 60
            });

            _errorGridView.Columns.Add(new GridColumn
            {
                HeaderText = "Category",
                DataCell = new TextBoxCell { Binding = Binding.Property<ErrorRowData, string>(r => r.Category) },
                Width = 100
            });

            _errorGridView.Columns.Add(new GridColumn
            {
                HeaderText = "Column",
                DataCell = new TextBoxCell { Binding = Binding.Property<ErrorRowData, string>(r => r.ColumnName) },
                Width = 120
            });

            // Only the message column auto-sizes, because messages vary most in length; the other
            // columns have fixed widths.
            _errorGridView.Columns.Add(new GridColumn
            {
                HeaderText = "Error",
                DataCell = new TextBoxCell { Binding = Binding.Property<ErrorRowData, string>(r => r.ErrorMessage) },
                AutoSize = true
            });

            // ダブルクリック時にジャンプ
            _errorGridView.CellDoubleClick += (sender, e) =>
            {
                JumpToSelectedRow();
            };

            // ボタン
            _saveLogButton = new Button { Text = "Save Log", Width = 100 };
            _saveLogButton.Click += SaveLogButton_Click;

            _jumpButton = new Button { Text = "Jump to Row", Width = 120 };
            _jumpButton.Click += (sender, e) => JumpToSelectedRow();

            _closeButton = new Button { Text = "Close", Width = 100 };
            _closeButton.Click += (sender, e) => Close();

            // レイアウト
            var mainLayout = new DynamicLayout();
            mainLayout.BeginVertical(new Padding(10), new Size(5, 5));
            mainLayout.Add(_summaryLabel);
            mainLayout.Add(_errorGridView, yscale: true);

            var buttonLayout = new DynamicLayout { Spacing = new Size(5, 5) };
            buttonLayout.BeginHorizontal();
            buttonLayout.Add(_saveLogButton);
            // The null spacer with xscale takes all the free width. Save Log stays on the left
            // while Jump and Close are pushed to the right.
            buttonLayout.Add(null, xscale: true);
            buttonLayout.Add(_jumpButton);
            buttonLayout.Add(_closeButton);
            buttonLayout.EndHorizontal();

            mainLayout.Add(buttonLayout);
            mainLayout.EndVertical();

            Content = mainLayout;

            // H キーで閉じる
            KeyDown += (sender, e) =>
            {
                // Pressing H closes the dialog, and the key is marked handled so it goes no
                // further.
                if (e.Key == Keys.H)
                {
                    Close();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// エラーリストをロード
        /// </summary>
        private void LoadErrors()
        {
            // Select supplies each item's position as Index. RowNumber shifts the zero-based
            // RowIndex by one, so an error with RowIndex 0 is shown as row "1". Null column names
            // and messages become empty strings.
            var rowDataList = _errors.Select((error, index) => new ErrorRowData
            {
                Index = index,
                RowNumber = (error.RowIndex + 1).ToString(),
                Category = GetCategoryFromError(error),
                ColumnName = error.ColumnName ?? "",
                ErrorMessage = error.Message ?? "",
                OriginalError = error
            }).ToList();

            _errorGridView.DataStore = rowDataList;
        }

        /// <summary>
        /// エラーの分類を取得
        /// </summary>
        private string GetCategoryFromError(ValidationError error)
        {
            // エラー分類は既に ValidationError.Category に格納されているため
            // ここでは補助的なロジックは不要（既存値を返す）
            return error.Category ?? "";
        }

        /// <summary>
        /// 選択行へジャンプ
        /// </summary>
        private void JumpToSelectedRow()
        {
            // If nothing is selected, or the item is not an ErrorRowData, nothing happens and the
            // dialog stays open.
            var selectedRowData = _errorGridView.SelectedItem as ErrorRowData;
            if (selectedRowData != null)
            {
                // The jump uses the original zero-based RowIndex, not the one-based text shown in
                // the grid.
                var error = selectedRowData.OriginalError;

                // コールバックで行へジャンプ
                _jumpToRowCallback?.Invoke(error.RowIndex, selectedRowData.Category);

                // ウィンドウを閉じる
                Close();
            }
        }

        /// <summary>
        /// ログ保存ボタンのクリックイベント
        /// </summary>
        private void SaveLogButton_Click(object sender, EventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Title = "Save Validation Log",
                    FileName = $"ValidationErrors_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    Filters =
                    {
                        new FileFilter("CSV Files", ".csv"),
                        new FileFilter("Text Files", ".txt")
                    }
                };

                // If the user cancels the file dialog, nothing is written and no message is shown.
                if (saveDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    SaveLogToFile(saveDialog.FileName);
                    MessageBox.Show(this, $"Log saved successfully:\n{saveDialog.FileName}", "Save Log", MessageBoxType.Information);
                }
            }
            catch (Exception ex)
            {
                // Errors from the file dialog and I/O failures thrown inside SaveLogToFile both
                // end up here. The dialog stays open, so the user can try another path.
                MessageBox.Show(this, $"Error saving log:\n{ex.Message}", "Save Log Error", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// ログをファイルに保存
        /// </summary>
        private void SaveLogToFile(string filePath)
        {
            // Passing false overwrites any existing file. Encoding.UTF8 writes a byte order mark
            // at the start of the file.
            using (var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
            {
                // CSVヘッダー
                writer.WriteLine("Row,Category,Column,Error,Timestamp");

                // データ行
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Rows are written from the original error list in its original order. Every row
                // carries the single timestamp taken above, which is the export time.
                foreach (var error in _errors)
                {
                    var row = (error.RowIndex + 1).ToString();
                    var category = GetCategoryFromError(error);
                    var column = EscapeCsv(error.ColumnName ?? "");
                    var message = EscapeCsv(error.Message ?? "");

                    // Row numbers are one-based, matching the grid. The message is always wrapped
                    // in quotes here, so EscapeCsv only has to double its inner quotes. For
                    // example, the message He said "x", y is written as "He said ""x"", y".
                    writer.WriteLine($"{row},{category},{column},\"{message}\",{timestamp}");
                }
            }
        }

        /// <summary>
        /// CSV用のエスケープ
        /// </summary>
        private string EscapeCsv(string value)
        {
            // Null and empty values both become an empty field.
            if (string.IsNullOrEmpty(value))
                return "";

            // カンマや改行、ダブルクォートが含まれる場合はダブルクォートを二重化
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n"))
            {
                // Only the quotes are doubled. Surrounding quotes are added by the caller at the
                // point where the field is written.
                return value.Replace("\"", "\"\"");
            }

            return value;
        }

        /// <summary>
        /// グリッド表示用のデータ行
        /// </summary>
        private class ErrorRowData
        {
            public int Index { get; set; }
            public string RowNumber { get; set; }
            public string Category { get; set; }
            public string ColumnName { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Keeps the source error so JumpToSelectedRow can pass its raw RowIndex to the
            /// callback.
            /// </summary>
            public ValidationError OriginalError { get; set; }
        }
    }
}
