/*
 * Shows rule-based validation results for a BuildingData instance in a resizable, always-on-top
 * window, and also declares two small result types. The form builds its controls once in BuildUI.
 * RunValidation then calls MB_DataValidator.ValidateWithReport, turns each rule result into a
 * RuleRow for the upper grid, and flattens each rule's errors, warnings and execution failure into
 * IssueRow entries for the lower grid. ApplyFilter narrows the issues by the severity chosen in
 * the drop-down, and UpdateRuleDetail writes the selected rule's description and findings into a
 * scrollable label. UpdateData and the Re-run button both repeat the whole pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;

namespace DalviZo.UI
{
    #region ValidationResults Type
    /// <summary>
    /// Errors starts as an empty list, so a new result has a non-null list unless a caller assigns
    /// null.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        
        public static ValidationResult Success() => new ValidationResult { IsValid = true };
        /// <summary>
        /// Failure copies the given messages into a new list. Calling it with no arguments gives a
        /// failed result with an empty error list.
        /// </summary>
        public static ValidationResult Failure(params string[] errors) => 
            new ValidationResult { IsValid = false, Errors = new List<string>(errors) };
    }
    
    public class ValidationError
    {
        public int RowIndex { get; set; }
        public string ColumnName { get; set; }
        public string Message { get; set; }
        public string Category { get; set; }
        
        public override string ToString()
        {
            // RowIndex is zero-based but shown one-based: RowIndex 0 with ColumnName "Width"
            // prints as "Row 1 - Width: " followed by the message.
            return $"Row {RowIndex + 1} - {ColumnName}: {Message}";
        }
    }
    #endregion
    
    /// <summary>
    /// Validation viewer form for displaying building data validation results.
    /// v5.5.0: rebuilt on top of MB_DataValidator's rule-based report.
    ///   - Top: overall summary line
    ///   - Middle: rule list with status + findings per rule, and the selected rule's details
    ///   - Bottom: issue list with severity + rule + message (filterable, multi-select)
    /// </summary>
    public class ValidationViewerForm : Form
    {
        // Data storage
        private DalviZo.Data.BuildingData _data;
        private readonly GH_Component _ownerComponent;

        // Cached grid views so we can refresh rows in RunValidation.
        private GridView _ruleGrid;
        /// <summary>
        /// These controls are created in BuildUI and are written by RunValidation, ApplyFilter and
        /// UpdateRuleDetail, so BuildUI must run before any of them.
        /// </summary>
        private GridView _issueGrid;
        private Label _summaryLabel;
        private Label _statusLabel;
        private DropDown _filterDropDown;
        private Label _ruleDetailLabel;

        // Last validation report (for detail panel).
        private DalviZo.Core.Validation.ValidationRunReport _lastReport;

        // Flat row models for the issue grid (rule name attached for context).
        private class IssueRow
        {
            /// <summary>
            /// IsError and IsWarning drive ApplyFilter. SeverityText is only displayed, and
            /// RunValidation sets exactly one of the two flags on each row it creates.
            /// </summary>
            public string SeverityText { get; set; } = "";
            public bool IsError { get; set; }
            public bool IsWarning { get; set; }
            public string Location { get; set; } = "";
            public string Message { get; set; } = "";
        }

        // Rule summary row for top panel.
        private class RuleRow
        {
            public string StatusText { get; set; } = "";
            public string Category { get; set; } = "";
            public string RuleName { get; set; } = "";
            public string FindingsText { get; set; } = "";
            /// <summary>
            /// Source keeps the full rule result, so UpdateRuleDetail can show the description and
            /// individual findings that the grid columns leave out.
            /// </summary>
            public DalviZo.Core.Validation.RuleExecutionResult Source { get; set; }
        }

        /// <summary>
        /// Both lists hold the complete output of the last run. The issue grid normally shows a
        /// filtered copy of _allIssues, so changing the filter never loses rows.
        /// </summary>
        private List<RuleRow> _allRuleRows = new List<RuleRow>();
        private List<IssueRow> _allIssues = new List<IssueRow>();

        public ValidationViewerForm(DalviZo.Data.BuildingData data, GH_Component ownerComponent)
        {
            _data = data;
            _ownerComponent = ownerComponent;

            Title = "Building Data Validator (v5.5.0)";
            ClientSize = new Eto.Drawing.Size(960, 680);
            MinimumSize = new Eto.Drawing.Size(720, 480);
            Resizable = true;
            Topmost = true;

            // BuildUI must come first, because RunValidation writes to the grids and labels that
            // BuildUI creates.
            BuildUI();
            RunValidation();
        }

        /// <summary>
        /// Replaces the data and re-runs validation at once. Passing null clears both grids and
        /// shows the no-data message.
        /// </summary>
        public void UpdateData(DalviZo.Data.BuildingData data)
        {
            _data = data;
            RunValidation();
        }

        private void BuildUI()
        {
            // Summary line + re-run button.
            _summaryLabel = new Label
            {
                Text = "Run validation to see results",
                Font = new Font(SystemFont.Bold, 11),
                VerticalAlignment = VerticalAlignment.Center
            };

            var reRunButton = new Button { Text = "Re-run validation", Width = 140 };
            // The Re-run button validates the current _data again, which picks up any changes made
            // to that object since the last run.
            reRunButton.Click += (s, e) => RunValidation();

            var summaryRow = new TableLayout
            {
                Padding = new Eto.Drawing.Padding(8, 6),
                Spacing = new Eto.Drawing.Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_summaryLabel, true),
                        reRunButton
                    )
                }
            };

            // Rule grid.
            _ruleGrid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Horizontal
            };
            // TextBoxCell binds by property name given as a string, so each column name here must
            // match a RuleRow property name exactly.
            _ruleGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Status",
                Width = 80,
                DataCell = new TextBoxCell("StatusText")
            });
            _ruleGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Category",
                Width = 110,
                DataCell = new TextBoxCell("Category")
            });
            _ruleGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Rule",
                Width = 280,
                DataCell = new TextBoxCell("RuleName")
            });
            _ruleGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Findings",
                Width = 200,
                DataCell = new TextBoxCell("FindingsText")
            });
            // Each change of rule selection rebuilds the detail text from the selected row's
            // Source.
            _ruleGrid.SelectionChanged += (s, e) => UpdateRuleDetail();

            // Rule detail panel.
            _ruleDetailLabel = new Label
            {
                Text = "Select a rule above to see its description and findings.",
                TextColor = Eto.Drawing.Colors.Gray,
                Wrap = WrapMode.Word
            };

            // Filter dropdown.
            _filterDropDown = new DropDown { Width = 140 };
            // ApplyFilter compares against the Key values, so the display Text can change without
            // affecting filtering.
            _filterDropDown.Items.Add(new ListItem { Text = "All issues", Key = "all" });
            _filterDropDown.Items.Add(new ListItem { Text = "Errors only", Key = "error" });
            _filterDropDown.Items.Add(new ListItem { Text = "Warnings only", Key = "warning" });
            // The filter starts at "All issues", so the first run shows every row.
            _filterDropDown.SelectedIndex = 0;
            _filterDropDown.SelectedIndexChanged += (s, e) => ApplyFilter();

            // Issue grid.
            _issueGrid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = true,
                GridLines = GridLines.Both
            };
            _issueGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Severity",
                Width = 80,
                DataCell = new TextBoxCell("SeverityText")
            });
            // The Rule column binds to IssueRow.Location, which RunValidation fills as the rule
            // name, a colon, and the finding's location.
            _issueGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Rule",
                Width = 220,
                DataCell = new TextBoxCell("Location")
            });
            _issueGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Message",
                Width = 540,
                DataCell = new TextBoxCell("Message")
            });

            // Status bar.
            _statusLabel = new Label
            {
                Text = "",
                VerticalAlignment = VerticalAlignment.Center,
                TextColor = Eto.Drawing.Colors.DimGray
            };

            var closeButton = new Button { Text = "Close", Width = 100 };
            closeButton.Click += (s, e) => this.Close();

            var statusRow = new TableLayout
            {
                Padding = new Eto.Drawing.Padding(8, 6),
                Spacing = new Eto.Drawing.Size(8, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_statusLabel, true),
                        new TableCell(new Label { Text = "Filter:", VerticalAlignment = VerticalAlignment.Center }),
                        _filterDropDown,
                        closeButton
                    )
                }
            };

            // Bottom detail panel: rule detail label inside a scrollable panel.
            var detailPanel = new Panel
            {
                Padding = new Eto.Drawing.Padding(10, 8),
                Content = new Scrollable
                {
                    Content = _ruleDetailLabel,
                    ExpandContentWidth = true
                }
            };

            // Vertical splitter: rule grid on top, detail+issue grid on bottom.
            var bottomSplitter = new Splitter
            {
                Orientation = Orientation.Vertical,
                Position = 220,
                Panel1 = _ruleGrid,
                Panel2 = new Splitter
                {
                    Orientation = Orientation.Vertical,
                    Position = 120,
                    Panel1 = detailPanel,
                    Panel2 = _issueGrid
                }
            };

            // The summary and status rows keep their natural height while the nested splitters
            // take all the extra space. The rule grid gets the top 220 pixels, and below it the
            // detail panel gets 120 pixels above the issue grid.
            var layout = new DynamicLayout();
            layout.Add(summaryRow, false, false);
            layout.Add(bottomSplitter, true, true);
            layout.Add(statusRow, false, false);

            Content = layout;
        }

        /// <summary>
        /// Run the rule-based validation against the current BuildingData and
        /// rebuild both grids. v5.5.0: pulls from MB_DataValidator.ValidateWithReport.
        /// </summary>
        private void RunValidation()
        {
            // With no data, both lists and both grids are emptied, and the labels say what input
            // is missing instead of running the validator.
            if (_data == null)
            {
                _allIssues.Clear();
                _allRuleRows.Clear();
                _issueGrid.DataStore = new List<IssueRow>();
                _ruleGrid.DataStore = new List<RuleRow>();
                _summaryLabel.Text = "No BuildingData provided.";
                _summaryLabel.TextColor = Eto.Drawing.Colors.Gray;
                _statusLabel.Text = "";
                _ruleDetailLabel.Text = "Connect BuildingData to the V01 component to run validation.";
                _ruleDetailLabel.TextColor = Eto.Drawing.Colors.Gray;
                return;
            }

            // A validator exception is caught here and turned into one synthetic Error row, so it
            // does not escape from the constructor, UpdateData or the button handler.
            try
            {
                _lastReport = DalviZo.Core.Validation.MB_DataValidator.ValidateWithReport(_data);
            }
            catch (Exception ex)
            {
                _allIssues = new List<IssueRow>
                {
                    new IssueRow
                    {
                        SeverityText = "Error",
                        IsError = true,
                        Location = "Validator",
                        Message = $"Validator threw an exception: {ex.Message}"
                    }
                };
                // The single error row is assigned directly to the issue grid, and the rule grid
                // is emptied, because a failed run produces no rule results.
                _issueGrid.DataStore = _allIssues;
                _ruleGrid.DataStore = new List<RuleRow>();
                _summaryLabel.Text = "Validator failed";
                _summaryLabel.TextColor = Eto.Drawing.Colors.Red;
                _statusLabel.Text = $"Last run: {System.DateTime.Now:HH:mm:ss}";
                return;
            }

            // Rule rows for top panel.
            _allRuleRows = _lastReport.RuleResults.Select(r => new RuleRow
            {
                StatusText = r.StatusText,
                Category = r.Category ?? "General",
                RuleName = r.RuleName ?? "",
                FindingsText = r.FindingsText,
                Source = r
            }).ToList();
            // Each rule result becomes one RuleRow: a missing category falls back to "General" and
            // a missing rule name to empty text. The rule grid always receives the full list,
            // without filtering.
            _ruleGrid.DataStore = _allRuleRows;

            // Issue rows for bottom grid — one row per error/warning across all rules.
            _allIssues = new List<IssueRow>();
            // For each rule, errors are added first, then warnings, then one extra Error row if
            // the rule itself failed to execute. For example, a rule with 2 errors, 1 warning and
            // an execution error adds 4 rows: 3 flagged IsError and 1 flagged IsWarning.
            foreach (var rule in _lastReport.RuleResults)
            {
                foreach (var err in rule.Errors)
                {
                    _allIssues.Add(new IssueRow
                    {
                        SeverityText = "Error",
                        IsError = true,
                        Location = $"{rule.RuleName}: {err.Location}",
                        Message = err.Message ?? ""
                    });
                }
                foreach (var warn in rule.Warnings)
                {
                    _allIssues.Add(new IssueRow
                    {
                        SeverityText = "Warning",
                        IsWarning = true,
                        Location = $"{rule.RuleName}: {warn.Location}",
                        Message = warn.Message ?? ""
                    });
                }
                if (rule.ExecutionError != null)
                {
                    _allIssues.Add(new IssueRow
                    {
                        SeverityText = "Error",
                        IsError = true,
                        Location = $"{rule.RuleName}: (rule execution)",
                        Message = rule.ExecutionError
                    });
                }
            }

            _summaryLabel.Text = _lastReport.SummaryText;
            // The colour reflects the worst outcome across all rules. Any rule with errors gives
            // red; otherwise any rule with warnings gives the colour with RGB components 0.7, 0.5
            // and 0.0; otherwise the colour is dark green.
            _summaryLabel.TextColor = _lastReport.RulesWithErrors > 0
                ? Eto.Drawing.Colors.Red
                : (_lastReport.RulesWithWarnings > 0
                    ? new Eto.Drawing.Color(0.7f, 0.5f, 0.0f, 1.0f)
                    : Eto.Drawing.Colors.DarkGreen);

            // ApplyFilter keeps the user's current severity choice across re-runs.
            // UpdateRuleDetail runs after the rule grid's data has been replaced, so it reflects
            // whatever selection the grid now holds, or shows the placeholder if there is none.
            ApplyFilter();
            UpdateRuleDetail();
            _statusLabel.Text = $"Last run: {System.DateTime.Now:HH:mm:ss}  /  {_lastReport.TotalRules} rules executed";
        }

        /// <summary>
        /// Show the selected rule's description and findings in the detail panel.
        /// </summary>
        private void UpdateRuleDetail()
        {
            // The placeholder is shown when no rule row is selected, or when the selected row
            // carries no Source.
            var sel = _ruleGrid?.SelectedItem as RuleRow;
            if (sel == null || sel.Source == null)
            {
                _ruleDetailLabel.Text = "Select a rule above to see its description and findings.";
                _ruleDetailLabel.TextColor = Eto.Drawing.Colors.Gray;
                return;
            }

            var rule = sel.Source;
            // A missing description falls back to the rule name. After joining with newlines, the
            // empty strings become blank lines that separate the header, the description and the
            // findings.
            var lines = new List<string>
            {
                $"[{rule.StatusText}] {rule.RuleName}  ({rule.Category})",
                "",
                rule.Description ?? rule.RuleName,
                ""
            };

            // An execution failure takes priority: when ExecutionError is set, the rule's errors
            // and warnings are not listed here, although the issue grid still lists them.
            if (rule.ExecutionError != null)
            {
                lines.Add($"⚠ Rule execution failed: {rule.ExecutionError}");
            }
            else if (rule.Errors.Count == 0 && rule.Warnings.Count == 0)
            {
                lines.Add("— No findings (rule passed) —");
            }
            else
            {
                lines.Add("Findings:");
                foreach (var e in rule.Errors)
                    lines.Add($"  [Error]   {e.Location}: {e.Message}");
                foreach (var w in rule.Warnings)
                    lines.Add($"  [Warning] {w.Location}: {w.Message}");
            }

            _ruleDetailLabel.Text = string.Join("\n", lines);
            // This uses the same three colours as the summary line, but decides between them from
            // this single rule's HasErrors and HasWarningsOnly flags.
            _ruleDetailLabel.TextColor = rule.HasErrors
                ? Eto.Drawing.Colors.Red
                : (rule.HasWarningsOnly
                    ? new Eto.Drawing.Color(0.7f, 0.5f, 0.0f, 1.0f)
                    : Eto.Drawing.Colors.DarkGreen);
        }

        /// <summary>
        /// Filter the issue grid by severity.
        /// </summary>
        private void ApplyFilter()
        {
            // If no drop-down exists or no item has a key, the filter falls back to "all" and
            // shows every issue.
            var key = _filterDropDown?.SelectedKey ?? "all";

            IEnumerable<IssueRow> filtered = _allIssues;
            if (key == "error")
                filtered = _allIssues.Where(i => i.IsError);
            else if (key == "warning")
                filtered = _allIssues.Where(i => i.IsWarning);

            // ToList hands the grid a new list on each call, so the grid holds a snapshot of
            // _allIssues taken at the time of this call.
            _issueGrid.DataStore = filtered.ToList();
        }
    }
}
