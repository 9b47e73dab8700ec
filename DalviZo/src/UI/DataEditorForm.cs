/*
 * Edits one category of building data at a time in an Eto grid, wrapping each source row in a
 * GridRowWrapper that holds a display number and the row's source position. Cell edits, row
 * additions and deletions, bulk edits and Type_ID picks become history operations whose callbacks
 * write back through SetCellValue, RestoreRow and the view model's DeleteRow, so undo works on
 * source positions. Worker-thread validation, cached by source position, decides whether Apply is
 * enabled, and a separate check compares rows with Grids, Levels and Catalog indexes. Apply, Reset
 * and closing with pending changes call ExpireSolution on the owning component.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Core.IO;
using DalviZo.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DalviZo.UI
{
    /// <summary>
    /// Data Editing Dialog (Eto.Forms)
    /// </summary>
    public class DataEditorForm : Form
    {
        /// <summary>
        /// The shared model object. Reset writes the reloaded lists into this same instance rather
        /// than replacing the reference, so any other holder of the object sees the reloaded data
        /// too.
        /// </summary>
        private BuildingData _buildingData;
        /// <summary>
        /// Supplies the column definitions and the data source of the selected category; Reset
        /// replaces it with a new instance built over the reloaded lists.
        /// </summary>
        private MemberGridViewModel _viewModel;
        private GridView _gridView;
        private DropDown _categoryDropDown;
        private Label _statusLabel;
        private Button _addButton;
        private Button _deleteButton;
        private Button _resetButton;
        private Button _applyButton;
        private Button _exportCsvButton;
        private Button _importCsvButton;
        private Button _copyButton;
        private Button _pasteButton;
        private Button _bulkEditButton;
        private Button _validateButton;
        private Button _typeIdRefButton;
        /// <summary>
        /// Header text of the last sorted column; a second click on the same header flips
        /// _sortAscending instead of restarting at ascending.
        /// </summary>
        private string _currentSortColumn;
        private bool _sortAscending = true;
        private TextBox _floorSearchBox;
        private TextBox _sectionSearchBox;
        private TextBox _gridSearchBox;
        /// <summary>
        /// One-shot System.Threading timer that is disposed and recreated on every keystroke, so
        /// only the timer from the last keystroke survives to run the filter.
        /// </summary>
        private Timer _searchDebounceTimer;
        private Panel _errorSummaryPanel;
        /// <summary>
        /// Errors from the last full validation run started by UpdateSaveButtonState.
        /// </summary>
        private List<ValidationError> _currentErrors = new List<ValidationError>();
        /// <summary>
        /// Component whose solution is expired to push changes out; it may be null, in which case
        /// TriggerModelUpdate only shows a warning.
        /// </summary>
        private GH_Component _ownerComponent;
        /// <summary>
        /// Excel file that Reset reloads from; a null or empty path makes Reset refuse with a
        /// warning.
        /// </summary>
        private string _excelPath;

        // Unapplied change tracking flag
        private bool _hasUnappliedChanges = false;

        // Filtered data store
        private List<GridRowWrapper> _filteredDataStore;

        // Unfiltered data store (cached for row number persistence)
        private List<GridRowWrapper> _allWrappedData;

        // Search indexes (cached for performance)
        private Dictionary<string, HashSet<int>> _floorIndex;
        /// <summary>
        /// Maps exact cell text to the source positions that hold it. The section index also takes
        /// Type_ID values, so one search box finds rows by either column.
        /// </summary>
        private Dictionary<string, HashSet<int>> _sectionIndex;
        /// <summary>
        /// Keyed by the value of any of the grid-like columns a row type has, so one row can sit
        /// under several keys.
        /// </summary>
        private Dictionary<string, HashSet<int>> _gridIndex;

        // Reference validation indexes
        private Dictionary<string, HashSet<string>> _referenceGridIndex;
        /// <summary>
        /// Level names, compared exactly and case-sensitively by CheckFloor.
        /// </summary>
        private HashSet<string> _referenceFloorIndex;
        /// <summary>
        /// Type_ID to the catalog list it was found in; when two catalogs share an ID, the one
        /// added last in BuildReferenceIndexes wins.
        /// </summary>
        private Dictionary<string, string> _referenceCatalogIndex;

        // Validation state management
        private CancellationTokenSource _validationCts;
        /// <summary>
        /// Validation results keyed by the row's position in the data source, not by its grid
        /// position.
        /// </summary>
        private Dictionary<int, List<ValidationError>> _validationCache;

        // Undo/Redo history management
        private HistoryManager _historyManager;
        private Button _undoButton;
        private Button _redoButton;

        // Record cell edits (backup)
        private Dictionary<(int rowIndex, int columnIndex), object> _cellEditBackup;
        private ChangeTracker _changeTracker;

        /// <summary>
        /// Order matters: the view model must exist before InitializeUI fills the grid,
        /// InitializeUI must run before the Add and Delete buttons are touched, and LoadData
        /// returns early if the grid has not been created.
        /// </summary>
        public DataEditorForm(BuildingData data, GH_Component ownerComponent, string excelPath)
        {
            _buildingData = data;
            _viewModel = new MemberGridViewModel(data);
            _ownerComponent = ownerComponent;
            _excelPath = excelPath;
            // Holds the value a cell had when editing began, keyed by grid row and column, until
            // CellEdited takes it out to build the undo record.
            _cellEditBackup = new Dictionary<(int, int), object>();

            // Initialize Undo/Redo management
            _historyManager = new HistoryManager(20); // Save latest 20 operations
            _changeTracker = new ChangeTracker();


            // Initialize validation cache
            _validationCache = new Dictionary<int, List<ValidationError>>();

            InitializeUI();
            // Matches the dropdown's starting value set in InitializeUI, so the view model and the
            // dropdown agree before any selection event fires.
            _viewModel.SetCategory("Global");

            // Disable Add/Delete button for Global
            _addButton.Enabled = false;
            _deleteButton.Enabled = false;

            // Build reference validation indexes
            BuildReferenceIndexes();

            // Builds the columns, the search indexes and the first filtered view for the Global
            // category.
            LoadData();
        }

        /// <summary>
        /// Creates the controls, wires every event handler and stacks the category row, search
        /// boxes, error summary, grid, two button rows and status label in one vertical layout.
        /// </summary>
        private void InitializeUI()
        {
            Title = "Data Editor - MakeBuilding Pro";
            ClientSize = new Size(1000, 600);
            Resizable = true;
            // Keeps the editor above other windows.
            Topmost = true;

            // Category selection dropdown
            _categoryDropDown = new DropDown
            {
                DataStore = MemberGridViewModel.GetAvailableCategories()
            };
            // Set before the handler below is attached, so the initial value does not start a
            // category switch.
            _categoryDropDown.SelectedValue = "Global";
            _categoryDropDown.SelectedIndexChanged += CategoryDropDown_SelectedIndexChanged;

            // DataGridView
            _gridView = new GridView
            {
                AllowMultipleSelection = true,
                ShowHeader = true,
                RowHeight = 24,
                AllowColumnReordering = false
            };
            // CellEditing captures the old value and CellEdited turns it into a history record;
            // both must stay attached for a cell undo to restore the right value.
            _gridView.CellEditing += GridView_CellEditing;
            _gridView.CellEdited += GridView_CellEdited;
            _gridView.ColumnHeaderClick += GridView_ColumnHeaderClick;
            // Shortcuts are handled both here and on the form, so Ctrl+Z and Ctrl+Y also work
            // while the grid has focus.
            _gridView.KeyDown += GridView_KeyDown;

            // Buttons
            _addButton = new Button { Text = "Add Data", Width = 110 };
            _addButton.Click += AddButton_Click;

            _deleteButton = new Button { Text = "Delete Data", Width = 110 };
            _deleteButton.Click += DeleteButton_Click;

            _copyButton = new Button { Text = "Copy", Width = 110 };
            _copyButton.Click += CopyButton_Click;

            _pasteButton = new Button { Text = "Paste", Width = 110 };
            _pasteButton.Click += PasteButton_Click;

            _bulkEditButton = new Button { Text = "Bulk Edit", Width = 110 };
            _bulkEditButton.Click += BulkEditButton_Click;

            _typeIdRefButton = new Button { Text = "Type_ID Ref", Width = 110 };
            _typeIdRefButton.Click += TypeIdRefButton_Click;
            // Starts disabled because the editor opens on Global; the category handler enables it
            // for the layout categories.
            _typeIdRefButton.Enabled = false; // Disabled by default

            _undoButton = new Button { Text = "Undo", Width = 110 };
            _undoButton.Click += UndoButton_Click;
            // UpdateUndoRedoButtons enables undo and redo once the history manager reports
            // something to undo or redo.
            _undoButton.Enabled = false; // Disabled by default

            _redoButton = new Button { Text = "Redo", Width = 110 };
            _redoButton.Click += RedoButton_Click;
            _redoButton.Enabled = false; // Disabled by default

            _exportCsvButton = new Button { Text = "Export CSV", Width = 110 };
            _exportCsvButton.Click += ExportCsvButton_Click;

            _importCsvButton = new Button { Text = "Import CSV", Width = 110 };
            _importCsvButton.Click += ImportCsvButton_Click;

            _applyButton = new Button { Text = "Apply Changes", Width = 130 };
            _applyButton.BackgroundColor = Colors.LightBlue;
            _applyButton.Click += ApplyButton_Click;

            _resetButton = new Button { Text = "Reset to Initial", Width = 130 };
            _resetButton.Click += ResetButton_Click;

            _validateButton = new Button { Text = "Validate Data", Width = 130 };
            _validateButton.BackgroundColor = Colors.LightGreen;
            _validateButton.Click += ValidateButton_Click;

            // Search boxes
            _floorSearchBox = new TextBox { PlaceholderText = "Search by floor..." };
            // All three boxes share one handler, so a change in any box refilters using the
            // current text of all three.
            _floorSearchBox.TextChanged += SearchBox_TextChanged;

            _sectionSearchBox = new TextBox { PlaceholderText = "Search by section..." };
            _sectionSearchBox.TextChanged += SearchBox_TextChanged;

            _gridSearchBox = new TextBox { PlaceholderText = "Search by grid..." };
            _gridSearchBox.TextChanged += SearchBox_TextChanged;

            // Error summary panel
            _errorSummaryPanel = new Panel();

            // Status label
            _statusLabel = new Label { Text = "Ready" };

            // Category row
            var categoryRow = new DynamicLayout();
            categoryRow.BeginHorizontal();
            categoryRow.Add(new Label { Text = "Category:", VerticalAlignment = VerticalAlignment.Top }, false);
            categoryRow.Add(_categoryDropDown, true);
            categoryRow.EndHorizontal();

            // Search row
            var searchRow = new DynamicLayout();
            // Each search field sits on its own row with a fixed 80-pixel label, so the three text
            // boxes line up.
            searchRow.BeginVertical(spacing: new Size(5, 5));
            searchRow.BeginHorizontal();
            searchRow.Add(new Label { Text = "Floor:", VerticalAlignment = VerticalAlignment.Top, Width = 80 }, false);
            searchRow.Add(_floorSearchBox, true);
            searchRow.EndHorizontal();
            searchRow.BeginHorizontal();
            searchRow.Add(new Label { Text = "Section:", VerticalAlignment = VerticalAlignment.Top, Width = 80 }, false);
            searchRow.Add(_sectionSearchBox, true);
            searchRow.EndHorizontal();
            searchRow.BeginHorizontal();
            searchRow.Add(new Label { Text = "Grid:", VerticalAlignment = VerticalAlignment.Top, Width = 80 }, false);
            searchRow.Add(_gridSearchBox, true);
            searchRow.EndHorizontal();
            searchRow.EndVertical();

            // Button row (two rows, layered vertically)
            var buttonRow = new DynamicLayout();
            // Two horizontal rows of buttons, each split by an expanding spacer so the right-hand
            // buttons sit at the right edge.
            buttonRow.BeginVertical(spacing: new Size(5, 5));

            // First row: Basic operations (Import CSV, Undo, Add, Copy, Bulk Edit, Validate, Reset)
            buttonRow.BeginHorizontal();
            buttonRow.Add(_importCsvButton);
            buttonRow.Add(_undoButton);
            buttonRow.Add(_addButton);
            buttonRow.Add(_copyButton);
            buttonRow.Add(_bulkEditButton);
            // A null control with expansion enabled acts as a spacer that takes up the free width.
            buttonRow.Add(null, true); // Expandable spacer
            buttonRow.Add(_validateButton);
            buttonRow.Add(_resetButton);
            buttonRow.EndHorizontal();

            // Second row: Data operations (Export CSV, Redo, Delete, Paste, Type_ID Ref, Apply Changes)
            buttonRow.BeginHorizontal();
            buttonRow.Add(_exportCsvButton);
            buttonRow.Add(_redoButton);
            buttonRow.Add(_deleteButton);
            buttonRow.Add(_pasteButton);
            buttonRow.Add(_typeIdRefButton);
            buttonRow.Add(null, true); // Expandable spacer
            buttonRow.Add(_applyButton);
            // Empty panel as wide as the Reset button above it, so Apply sits under Validate and
            // both rows end at the same column.
            buttonRow.Add(new Panel { Width = 130 }); // Same width as apply button
            buttonRow.EndHorizontal();

            buttonRow.EndVertical();

            // Main layout
            var contentLayout = new DynamicLayout();
            // Ten pixels of padding around the whole layout and five pixels between rows.
            contentLayout.BeginVertical(new Padding(10), new Size(5, 5));
            contentLayout.Add(categoryRow, null, false);
            contentLayout.Add(searchRow, null, false);
            contentLayout.Add(_errorSummaryPanel, null, false);
            // The grid is the only row allowed to grow when the form is resized.
            contentLayout.Add(_gridView, null, true);
            contentLayout.Add(buttonRow, null, false);
            contentLayout.Add(_statusLabel, null, false);
            contentLayout.EndVertical();

            Content = contentLayout;

            // KeyDown event handling (after Content is set)
            KeyDown += DataEditorForm_KeyDown;
        }

        /// <summary>
        /// Form-level shortcut hook; shares HandleUndoRedoShortcut with the grid's handler.
        /// </summary>
        private void DataEditorForm_KeyDown(object sender, KeyEventArgs e)
        {
            HandleUndoRedoShortcut(e);
        }

        private void GridView_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyDown event handling within GridView
            HandleUndoRedoShortcut(e);
        }

        /// <summary>
        /// Ctrl+Z without Shift triggers undo; Ctrl+Y or Ctrl+Shift+Z triggers redo. The key is
        /// marked handled only when an undo or redo actually ran, so the shortcut with empty
        /// history still reaches the focused control. Any exception is swallowed so a key press
        /// never surfaces an error.
        /// </summary>
        private void HandleUndoRedoShortcut(KeyEventArgs e)
        {
            try
            {
                // Ctrl+Z (Undo)
                if (e.Control && e.Key == Keys.Z && !e.Shift)
                {
                    // With nothing to undo, the method returns without setting Handled.
                    if (_historyManager.CanUndo)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        UndoButton_Click(this, EventArgs.Empty);
                        sw.Stop();
                        e.Handled = true;
                    }
                    return;
                }

                // Ctrl+Y or Ctrl+Shift+Z (Redo)
                if ((e.Control && e.Key == Keys.Y) || (e.Control && e.Shift && e.Key == Keys.Z))
                {
                    // Redo runs through the same click handler as the Redo button, so status text
                    // and validation timing match.
                    if (_historyManager.CanRedo)
                    {
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        RedoButton_Click(this, EventArgs.Empty);
                        sw.Stop();
                        e.Handled = true;
                    }
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the grid for the current category: a read-only "#" column bound to the
        /// wrapper's row number, then each view-model column rebound to GridRowWrapper, then fresh
        /// search indexes and a filter pass; errors go to the status label. _allWrappedData is
        /// dropped first because ApplySearchFilters reuses it whenever the row count is unchanged:
        /// switching from one 12-row category to another would otherwise keep the old wrappers.
        /// </summary>
        private void LoadData()
        {
            try
            {
                // Guards calls made before InitializeUI has created the grid.
                if (_gridView == null)
                {
                    return;
                }

                // Clear cache
                _allWrappedData = null;
                // Source positions may now refer to other row objects, so every cached validation
                // result is dropped.
                ClearValidationCache();

                // Columns differ per category, so they are rebuilt from scratch each time.
                _gridView.Columns.Clear();

                // Add row number column
                _gridView.Columns.Add(new GridColumn
                {
                    HeaderText = "#",
                    DataCell = new TextBoxCell
                    {
                        Binding = Binding.Property<GridRowWrapper, string>(r => r.RowNumber.ToString())
                    },
                    Editable = false,
                    Width = 50
                });

                // Wrap binding of each data column
                foreach (var col in _viewModel.GetGridColumns())
                {
                    // The view model's columns bind to the raw row type, but the grid's data store
                    // holds wrappers, so each column is recreated with a binding through the
                    // wrapper.
                    var wrappedColumn = WrapColumnBinding(col);
                    _gridView.Columns.Add(wrappedColumn);
                }

                // Build search indexes
                BuildSearchIndexes();

                // Apply filters
                ApplySearchFilters();

                // Replaces the "Showing X of Y" text set by ApplySearchFilters with the
                // category-prefixed summary.
                UpdateStatusLabel();
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error loading data: {ex.Message}");
            }
        }

        /// <summary>
        /// Switches the view model to the chosen category and reloads the grid, resetting the
        /// search boxes and the category-dependent buttons. When undo or redo history exists, the
        /// user must confirm its loss before the switch goes ahead.
        /// </summary>
        private void CategoryDropDown_SelectedIndexChanged(object? sender, EventArgs e)
        {
            var selectedCategory = _categoryDropDown.SelectedValue as string;
            var previousCategory = _viewModel.CurrentCategory;

            // An empty or non-string selection leaves everything as it is.
            if (!string.IsNullOrEmpty(selectedCategory))
            {
                // Warn about history loss when switching categories (only if changing categories)
                if (selectedCategory != previousCategory && (_historyManager.CanUndo || _historyManager.CanRedo))
                {
                    // Defaults to No, so pressing Enter keeps the current category and its
                    // history.
                    var result = MessageBox.Show(this,
                        "Switching categories will clear the current Undo/Redo history to prevent unintended changes.\n\n" +
                        "(Your changes in the current category will be preserved.)\n\n" +
                        "Continue?",
                        "Clear Undo/Redo History",
                        MessageBoxButtons.YesNo,
                        MessageBoxType.Question,
                        MessageBoxDefaultButton.No);

                    // Restoring the previous value may raise this handler again; the selected and
                    // current categories are then equal, so the prompt is skipped and the same
                    // category is reloaded.
                    if (result != DialogResult.Yes)
                    {
                        // Cancel - restore the previous selection
                        _categoryDropDown.SelectedValue = previousCategory;
                        return;
                    }

                    // Clear history when switching categories
                    _historyManager.Clear();
                    UpdateUndoRedoButtons();
                }

                // Switch category (no longer saving current category's data here to avoid overwriting Undo/Redo results)
                _viewModel.SetCategory(selectedCategory);

                // Reset search boxes
                if (_floorSearchBox != null) _floorSearchBox.Text = "";
                if (_sectionSearchBox != null) _sectionSearchBox.Text = "";
                if (_gridSearchBox != null) _gridSearchBox.Text = "";

                // LoadData filters with the emptied boxes; each box that was not already empty
                // also raised TextChanged, so one more debounced filter pass follows 150 ms later.
                LoadData();

                // Ensure Apply button is enabled after switching categories
                if (_applyButton != null)
                {
                    // Apply is re-enabled here without validating the new category; the next
                    // change that runs validation sets it again.
                    _applyButton.Enabled = true;
                    _applyButton.ToolTip = "";
                }

                // Add/Delete button control
                if (selectedCategory == "Global")
                {
                    // Disabled for Global category
                    _addButton.Enabled = false;
                    _deleteButton.Enabled = false;
                }
                else
                {
                    // Enabled for other categories
                    _addButton.Enabled = true;
                    _deleteButton.Enabled = true;
                }

                // Type_ID Ref button control (only for Layout categories)
                var layoutCategories = new[] { "Column", "MainBeam", "SecondaryBeam", "Wall", "Slab", "CantileverBeam", "CantileverSlab", "Brace", "Post" };
                // The Type_ID picker works only for these nine layout categories;
                // TypeIdRefButton_Click checks the same list.
                _typeIdRefButton.Enabled = layoutCategories.Contains(selectedCategory);
            }
        }

        /// <summary>
        /// Runs when a cell enters edit mode: reads the current value of the property named by the
        /// column header from the wrapped row and stores it as the undo value. The header text must
        /// equal a property name; when no readable property matches, null is stored, and a failed
        /// read is ignored.
        /// </summary>
        private void GridView_CellEditing(object sender, GridViewCellEventArgs e)
        {
            try
            {
                if (e.Item == null || e.GridColumn == null) return;

                var wrapper = e.Item as GridRowWrapper;
                if (wrapper != null && wrapper.OriginalData != null)
                {
                    var rowIndex = e.Row;
                    var columnIndex = e.Column;
                    var columnName = e.GridColumn.HeaderText;

                    object previousValue = null;
                    try
                    {
                        // Looked up by reflection on the unwrapped row, so the stored value has
                        // the property's own type, not the grid's display text.
                        var prop = wrapper.OriginalData.GetType().GetProperty(columnName);
                        if (prop != null && prop.CanRead)
                        {
                            previousValue = prop.GetValue(wrapper.OriginalData);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Store backup of the value at edit start
                    _cellEditBackup[(rowIndex, columnIndex)] = previousValue;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after a cell value has been written to the row. It marks pending changes, drops all
        /// cached validation, records the edit for undo and starts the validation that decides the
        /// Apply button's state; the model itself is pushed only on Apply.
        /// </summary>
        private void GridView_CellEdited(object sender, GridViewCellEventArgs e)
        {
            try
            {
                // Change application to the model is done by pressing the Apply button.

                // Set flag that there are unapplied changes
                _hasUnappliedChanges = true;

                // Invalidate cache for the edited row, and for every other row: an edit can make
                // or end a duplicate with another row, whose cached errors would then be stale.
                ClearValidationCache();

                // Update button state if a column other than "Category" was edited (only maintain Apply if Category is changed)
                bool isCategoryColumn = false;
                if (e.GridColumn != null && e.GridColumn.HeaderText == "Category")
                {
                    isCategoryColumn = true;
                }

                // Category-column edits keep Apply enabled without starting validation; every
                // other column goes through the asynchronous validation in UpdateSaveButtonState.
                if (!isCategoryColumn)
                {
                    UpdateSaveButtonState();
                }
                else
                {
                    // When Category column is changed, maintain button state
                    if (_applyButton != null)
                    {
                        _applyButton.Enabled = true;
                        _applyButton.ToolTip = "";
                    }
                }

                // Record history
                RecordCellEdit(e);

                UpdateStatusLabel("Data modified (click Apply to update model)");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a row through the view model, detects it by comparing the row count before and
        /// after, and records a history operation holding the new row object, whose two callbacks
        /// reinsert that same object at its position or delete the row there. Global is refused
        /// because it has a single settings row.
        /// </summary>
        private void AddButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Add button only available for layout categories
                if (_viewModel.CurrentCategory == "Global")
                {
                    MessageBox.Show(this, "Global settings cannot have multiple rows", MessageBoxType.Warning);
                    return;
                }

                var currentData = _viewModel.CurrentDataSource;
                // A null data source counts as zero rows.
                int initialCount = currentData?.Count ?? 0;

                // The new row is taken to be the last element of the list; if the count did not
                // grow, nothing is recorded.
                _viewModel.AddRow();

                // Invalidate cache
                ClearValidationCache();

                if (currentData != null)
                {
                    int newCount = currentData.Count;
                    if (newCount > initialCount)
                    {
                        // New row added
                        int newIndex = newCount - 1;
                        // For example, five rows before and six after give newIndex 5, the last
                        // element.
                        var newRow = currentData.Cast<object>().ElementAtOrDefault(newIndex);
                        if (newRow != null)
                        {
                            var operation = new RowAddOperation(
                                _viewModel.CurrentCategory,
                                newIndex,
                                newRow,
                                (idx) => RestoreRow(idx, newRow),
                                (idx) => _viewModel.DeleteRow(idx)
                            );
                            _historyManager.RecordOperation(operation);
                            UpdateUndoRedoButtons();
                        }
                    }
                }

                // Apply search filters
                ApplySearchFilters();

                // Validation runs on the enlarged list; the cache clear above ensures the new row
                // is checked.
                _hasUnappliedChanges = true;
                UpdateSaveButtonState();
                UpdateStatusLabel("Row added (click Apply to update model)");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes the single row at the grid selection, even when several rows are selected. The
        /// grid position is mapped to a source position through the wrapper: if the filter shows
        /// source rows 3 and 7, deleting the second grid row removes source row 7. The history
        /// record is made before the deletion so it holds the live row object for reinsertion.
        /// </summary>
        private void DeleteButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_viewModel.CurrentCategory == "Global")
                {
                    MessageBox.Show(this, "Global settings cannot be deleted", MessageBoxType.Warning);
                    return;
                }

                // SelectedRow is -1 when nothing is selected.
                if (_gridView.SelectedRow >= 0)
                {
                    // Get the original index of the selected row from the filtered data store
                    var filteredRowIndex = _gridView.SelectedRow;
                    // A selection beyond the displayed store deletes nothing, though the view is
                    // still refiltered.
                    if (_filteredDataStore != null && filteredRowIndex < _filteredDataStore.Count)
                    {
                        var wrapper = _filteredDataStore[filteredRowIndex];
                        var rowData = wrapper.OriginalData;
                        var originalIndex = wrapper.OriginalIndex;

                        // Record history (data deleted)
                        var operation = new RowDeleteOperation(
                            _viewModel.CurrentCategory,
                            originalIndex,
                            rowData,
                            (idx) => _viewModel.DeleteRow(idx),
                            (idx, data) => RestoreRow(idx, data)
                        );
                        _historyManager.RecordOperation(operation);
                        UpdateUndoRedoButtons();

                        _viewModel.DeleteRow(originalIndex);
                        // Rows after the deleted one move down one position, so every cached entry
                        // keyed by position is stale.
                        ClearValidationCache();
                    }

                    // Apply search filters
                    ApplySearchFilters();

                    _hasUnappliedChanges = true;
                    UpdateSaveButtonState();
                    UpdateStatusLabel("Row deleted (click Apply to update model)");
                }
                else
                {
                    UpdateStatusLabel("No row selected");
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Reloads the whole model from the Excel file after confirmation. The reloaded lists are
        /// copied into the existing BuildingData instance, the catalog cache is rebuilt, a new view
        /// model is made for the current dropdown category, history is cleared and the owner
        /// component recomputes at once, so nothing is left pending.
        /// </summary>
        private void ResetButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_excelPath))
                {
                    MessageBox.Show(this,
                        "Excel path not specified. Cannot reset to initial model.",
                        MessageBoxType.Warning);
                    UpdateStatusLabel("Reset failed: No Excel file loaded");
                    return;
                }

                // Confirmation dialog
                var result = MessageBox.Show(this,
                    "This will discard all unsaved changes and reload the model from the Excel file.\n" +
                    "Do you want to continue?",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.Default);

                if (result == DialogResult.Yes)
                {
                    // Reload building data from Excel file
                    var reloadedData = MB_ExcelReader.Load(_excelPath);
                    // A null result from the reader is treated as a failed load and leaves the
                    // current data untouched.
                    if (reloadedData != null)
                    {
                        // Directly copy all properties of BuildingData
                        _buildingData.Metadata = reloadedData.Metadata;
                        _buildingData.Global = reloadedData.Global;
                        _buildingData.Grids = reloadedData.Grids;
                        _buildingData.Levels = reloadedData.Levels;
                        _buildingData.Catalog_Column = reloadedData.Catalog_Column;
                        _buildingData.Catalog_MainBeam = reloadedData.Catalog_MainBeam;
                        _buildingData.Catalog_SecondaryBeam = reloadedData.Catalog_SecondaryBeam;
                        _buildingData.Catalog_Wall = reloadedData.Catalog_Wall;
                        _buildingData.Catalog_Slab = reloadedData.Catalog_Slab;
                        _buildingData.Catalog_Brace = reloadedData.Catalog_Brace;
                        _buildingData.Catalog_Post = reloadedData.Catalog_Post;
                        _buildingData.Catalog_Material = reloadedData.Catalog_Material;
                        _buildingData.Catalog_IsolatedFoundation = reloadedData.Catalog_IsolatedFoundation;
                        _buildingData.Catalog_MatFoundation = reloadedData.Catalog_MatFoundation;
                        _buildingData.Catalog_Pile = reloadedData.Catalog_Pile;
                        _buildingData.Catalog_Connection = reloadedData.Catalog_Connection;
                        _buildingData.Catalog_WallLoad = reloadedData.Catalog_WallLoad;
                        _buildingData.Catalog_PointLoad = reloadedData.Catalog_PointLoad;
                        _buildingData.Catalog_LineLoad = reloadedData.Catalog_LineLoad;
                        _buildingData.Load_Settings = reloadedData.Load_Settings;
                        _buildingData.Load_Settings_JPN = reloadedData.Load_Settings_JPN;
                        _buildingData.Load_Settings_INT = reloadedData.Load_Settings_INT;
                        _buildingData.Snow_Load_Settings = reloadedData.Snow_Load_Settings;
                        _buildingData.Load_Combinations = reloadedData.Load_Combinations;
                        _buildingData.Layout_Column = reloadedData.Layout_Column;
                        _buildingData.Layout_MainBeam = reloadedData.Layout_MainBeam;
                        _buildingData.Layout_SecondaryBeam = reloadedData.Layout_SecondaryBeam;
                        _buildingData.Layout_Wall = reloadedData.Layout_Wall;
                        _buildingData.Layout_Slab = reloadedData.Layout_Slab;
                        _buildingData.Layout_CantileverBeam = reloadedData.Layout_CantileverBeam;
                        _buildingData.Layout_CantileverSlab = reloadedData.Layout_CantileverSlab;
                        _buildingData.Layout_Brace = reloadedData.Layout_Brace;
                        _buildingData.Layout_Post = reloadedData.Layout_Post;
                        _buildingData.Layout_TertiaryBeam = reloadedData.Layout_TertiaryBeam;
                        _buildingData.Layout_WallOpening = reloadedData.Layout_WallOpening;
                        _buildingData.Layout_SlabOpening = reloadedData.Layout_SlabOpening;
                        _buildingData.Layout_IsolatedFoundation = reloadedData.Layout_IsolatedFoundation;
                        _buildingData.Layout_MatFoundation = reloadedData.Layout_MatFoundation;
                        _buildingData.Layout_Pile = reloadedData.Layout_Pile;
                        _buildingData.Layout_BeamPointLoad = reloadedData.Layout_BeamPointLoad;
                        _buildingData.Layout_BeamLineLoad = reloadedData.Layout_BeamLineLoad;
                        _buildingData.Structural_Plan = reloadedData.Structural_Plan;

                        // Cache catalog types (rebuild after reset)
                        _buildingData.BuildCatalogCache();

                        // The previous view model refers to the old lists, so a fresh one is
                        // built; the dropdown's value, or Global when it is not a string, selects
                        // the category.
                        _viewModel = new MemberGridViewModel(_buildingData);
                        _viewModel.SetCategory(_categoryDropDown.SelectedValue as string ?? "Global");
                        // LoadData clears the wrapper and validation caches, so no row object from
                        // before the reload stays in the grid.
                        LoadData();

                        // Reset pushes the reloaded model at once, so nothing is pending
                        // afterwards. Undo history referred to the discarded rows, so it is
                        // cleared.
                        _historyManager.Clear();
                        UpdateUndoRedoButtons();
                        _hasUnappliedChanges = false;
                        UpdateSaveButtonState();

                        // Trigger GH model update
                        TriggerModelUpdate();

                        UpdateStatusLabel($"Model reset to initial state (loaded from {Path.GetFileName(_excelPath)})");
                        MessageBox.Show(this,
                            $"Model successfully reset to initial state.\n\n" +
                            $"Loaded from:\n{_excelPath}",
                            MessageBoxType.Information);
                    }
                    else
                    {
                        UpdateStatusLabel("Failed to reload Excel file");
                        MessageBox.Show(this, $"Failed to reload data from:\n{_excelPath}", MessageBoxType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error: {ex.Message}");
                MessageBox.Show(this, $"Error resetting to initial model: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Pushes the edited data to the owner component and clears the pending flag. When the
        /// current category is one of the reference sources, the reference indexes are rebuilt so
        /// later reference checks see the new grids, levels or catalog types. Validation state and
        /// history are left as they are.
        /// </summary>
        private void ApplyButton_Click(object sender, EventArgs e)
        {
            try
            {
                TriggerModelUpdate();
                _hasUnappliedChanges = false;

                // Update Reference validation index for specific categories
                string currentCategory = _viewModel.CurrentCategory;
                // Other categories do not feed the reference indexes, so rebuilding them would
                // change nothing.
                if (currentCategory == "Grids" || currentCategory == "Levels" || currentCategory == "Catalog")
                {
                    // Rebuild Reference validation index for Grids/Levels/Catalog
                    BuildReferenceIndexes();
                }

                UpdateStatusLabel("Changes applied to model");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Undoes the last recorded operation, refreshes the current view and marks changes as
        /// pending; the Apply button state is recomputed half a second later instead of at once.
        /// </summary>
        private void UndoButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_historyManager.CanUndo)
                {
                    _historyManager.Undo();
                    RefreshCurrentView();
                    UpdateUndoRedoButtons();
                    _hasUnappliedChanges = true;

                    // Delay validation update so the grid has time to fully recalculate
                    System.Threading.Timer validationTimer = null;
                    // One-shot timer that fires after 500 ms and never repeats. Its callback runs
                    // on a pool thread, so the work is marshalled to the UI thread with Invoke;
                    // the closure captures the variable so the timer can dispose itself, and the
                    // null-conditional covers the variable not yet being assigned.
                    validationTimer = new System.Threading.Timer(_ =>
                    {
                        Eto.Forms.Application.Instance.Invoke(() =>
                        {
                            UpdateSaveButtonState();
                            validationTimer?.Dispose();
                        });
                    }, null, 500, Timeout.Infinite);

                    UpdateStatusLabel($"Undo completed");
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Undo error: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirror of the undo path: redoes the next operation, refreshes, marks changes pending and
        /// recomputes the Apply state after a 500 ms delay.
        /// </summary>
        private void RedoButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_historyManager.CanRedo)
                {
                    _historyManager.Redo();
                    RefreshCurrentView();
                    UpdateUndoRedoButtons();
                    _hasUnappliedChanges = true;

                    // Delay validation update so the grid has time to fully recalculate
                    System.Threading.Timer validationTimer = null;
                    // Same self-disposing one-shot timer as in the undo path.
                    validationTimer = new System.Threading.Timer(_ =>
                    {
                        Eto.Forms.Application.Instance.Invoke(() =>
                        {
                            UpdateSaveButtonState();
                            validationTimer?.Dispose();
                        });
                    }, null, 500, Timeout.Infinite);

                    UpdateStatusLabel("Redo completed");
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Redo error: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks Grasshopper to recompute through ExpireSolution(true), which expires the component
        /// and schedules a new solution. Failures and a missing owner are reported in the status
        /// label instead of being thrown, so callers such as Apply and OnClosing carry on.
        /// </summary>
        private void TriggerModelUpdate()
        {
            if (_ownerComponent != null)
            {
                try
                {
                    _ownerComponent.ExpireSolution(true);
                }
                catch (Exception ex)
                {
                    UpdateStatusLabel($"Error triggering update: {ex.Message}");
                }
            }
            else
            {
                UpdateStatusLabel("Warning: Owner component is null");
            }
        }

        /// <summary>
        /// Shows the given message, or without one builds a count summary from the data source and
        /// the displayed store. For example, 40 rows with 12 shown gives "Column: Showing 12 of 40
        /// items"; with no displayed store yet, the displayed count equals the total and only
        /// "Column: 40 items" appears.
        /// </summary>
        private void UpdateStatusLabel(string message = null)
        {
            if (_statusLabel == null) return;

            if (message != null)
            {
                _statusLabel.Text = message;
            }
            else
            {
                // A null data source counts as zero rows.
                var totalCount = _viewModel.CurrentDataSource?.Count ?? 0;
                var displayedCount = _filteredDataStore?.Count ?? totalCount;
                if (displayedCount < totalCount)
                {
                    _statusLabel.Text = $"{_viewModel.CurrentCategory}: Showing {displayedCount} of {totalCount} items";
                }
                else
                {
                    _statusLabel.Text = $"{_viewModel.CurrentCategory}: {totalCount} items";
                }
            }
        }

        /// <summary>
        /// Mirrors the history manager's CanUndo and CanRedo into the button states; called after
        /// each change to the history.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            if (_undoButton != null)
            {
                _undoButton.Enabled = _historyManager.CanUndo;
            }
            if (_redoButton != null)
            {
                _redoButton.Enabled = _historyManager.CanRedo;
            }
        }

        /// <summary>
        /// Turns a finished cell edit into an undoable operation. The old value comes from the
        /// backup stored by GridView_CellEditing for the same grid row and column (null if none),
        /// the new value is read from the row by reflection, and nothing is recorded when the two
        /// are equal, such as an edit that was started and left unchanged.
        /// </summary>
        private void RecordCellEdit(GridViewCellEventArgs e)
        {
            try
            {
                if (e.Item == null || e.GridColumn == null) return;

                var wrapper = e.Item as GridRowWrapper;
                if (wrapper == null || wrapper.OriginalData == null) return;

                var rowIndex = e.Row;
                var columnIndex = e.Column;
                var columnName = e.GridColumn.HeaderText;

                // Backup value before the change (before editing began)
                object oldValue = null;
                // The backup is removed once used, so a later edit of the same cell cannot pick up
                // an old value.
                if (_cellEditBackup.TryGetValue((rowIndex, columnIndex), out var backupValue))
                {
                    oldValue = backupValue;
                    _cellEditBackup.Remove((rowIndex, columnIndex));
                }

                // Get the current value (after the change)
                object newValue = null;
                try
                {
                    var prop = wrapper.OriginalData.GetType().GetProperty(columnName);
                    if (prop != null && prop.CanRead)
                    {
                        newValue = prop.GetValue(wrapper.OriginalData);
                    }
                }
                catch (Exception)
                {
                }

                // Do not record if the value has not changed
                if (Equals(oldValue, newValue)) return;

                // Record the operation (indexed by position in the data source)
                var operation = new CellEditOperation(
                    _viewModel.CurrentCategory,
                    wrapper.OriginalIndex,
                    columnName,
                    oldValue,
                    newValue,
                    (row, col, value) => SetCellValue(row, col, value)
                );

                // The operation stores the wrapper's source position rather than the grid row, so
                // undo still reaches the right row after sorting or filtering moves it in the
                // grid.
                _historyManager.RecordOperation(operation);
                UpdateUndoRedoButtons();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Selects the current category in the view model again, drops cached validation and
        /// reapplies the search filters with the text still in the boxes, then restores the default
        /// status text. History callbacks call it so the grid shows what they changed; exceptions
        /// are swallowed.
        /// </summary>
        private void RefreshCurrentView()
        {
            try
            {
                // Only refresh the view state of the current category.
                var category = _viewModel.CurrentCategory;
                if (!string.IsNullOrEmpty(category))
                {
                    _viewModel.SetCategory(category);

                    // Invalidate validation cache
                    ClearValidationCache();

                    // Reapply filters (keep current filter state)
                    ApplySearchFilters();
                }

                UpdateStatusLabel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// History callback that writes one value into the row at a source position. Out-of-range
        /// positions, a missing row and a property that is missing or read-only are ignored. The
        /// write goes through a temporary GridRowWrapper so it takes the same SetProperty path as a
        /// value typed into a grid cell; afterwards the view is refreshed.
        /// </summary>
        private void SetCellValue(int rowIndex, string columnName, object value)
        {
            try
            {
                var currentData = _viewModel.CurrentDataSource;
                // rowIndex is a source position, such as a wrapper's OriginalIndex, not a grid
                // row.
                if (currentData == null || rowIndex < 0 || rowIndex >= currentData.Count) return;

                var row = currentData.Cast<object>().ElementAtOrDefault(rowIndex);
                if (row == null) return;

                var prop = row.GetType().GetProperty(columnName);
                if (prop != null && prop.CanWrite)
                {
                    new GridRowWrapper { OriginalData = row }.SetProperty(columnName, value); // a bulk edit's redo value is text
                }

                RefreshCurrentView();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// History callback that puts a row object back into the data source. A position from 0 to
        /// the list length inserts there; any other position appends. For a list of 5 rows, index 5
        /// inserts at the end and index 9 or -1 appends. A data source that is not an IList is left
        /// unchanged, but the view is still refreshed.
        /// </summary>
        private void RestoreRow(int index, object rowData)
        {
            try
            {
                var currentData = _viewModel.CurrentDataSource;
                if (currentData == null || rowData == null) return;

                if (currentData is IList list)
                {
                    if (index >= 0 && index <= list.Count)
                    {
                        list.Insert(index, rowData);
                    }
                    else
                    {
                        list.Add(rowData);
                    }
                }

                RefreshCurrentView();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Debounces search input: every keystroke disposes the pending timer and starts a new 150
        /// ms one-shot timer, so typing "2F" quickly runs one filter pass, 150 ms after the last
        /// key. The timer callback runs on a pool thread and marshals the filter to the UI thread
        /// through Invoke.
        /// </summary>
        private void SearchBox_TextChanged(object sender, EventArgs e)
        {
            // Execute search with Debounce (wait 150ms after user stops input)
            _searchDebounceTimer?.Dispose();
            _searchDebounceTimer = new Timer(_ =>
            {
                Eto.Forms.Application.Instance.Invoke(() => ApplySearchFilters());
            }, null, 150, Timeout.Infinite);
        }

        /// <summary>
        /// Rebuilds the displayed rows from the current data source. Wrappers are reused while the
        /// row count is unchanged, the search indexes are rebuilt from current values, matching
        /// source positions are collected through the indexes, results are put back in source order
        /// and numbered from 1, and the grid's store is replaced only when the sequence differs.
        /// Any sort from SortData is lost because results follow source order.
        /// </summary>
        private void ApplySearchFilters()
        {
            try
            {
                if (_gridView == null) return;

                // Get search keywords
                var floorFilter = _floorSearchBox?.Text?.Trim() ?? string.Empty;
                var sectionFilter = _sectionSearchBox?.Text?.Trim() ?? string.Empty;
                var gridFilter = _gridSearchBox?.Text?.Trim() ?? string.Empty;

                // Retrieve full data from the current data source
                var allCurrentData = _viewModel.CurrentDataSource?.Cast<object>().ToList();

                // An empty source binds the grid to a new empty list, and the wrapper cache is
                // emptied too so no earlier wrapper is reused later.
                if (allCurrentData == null || allCurrentData.Count == 0)
                {
                    _allWrappedData = new List<GridRowWrapper>();
                    _filteredDataStore = new List<GridRowWrapper>();
                    _gridView.DataStore = _filteredDataStore;
                    UpdateStatusLabel("No data");
                    return;
                }

                // Reuse cached wrapped data if data count has not changed
                if (_allWrappedData == null || _allWrappedData.Count != allCurrentData.Count)
                {
                    // Rewrapping gives every row an OriginalIndex that matches its current
                    // position; with an unchanged count the old wrappers, and the row objects they
                    // hold, are kept.
                    _allWrappedData = WrapDataWithRowNumbers(allCurrentData);
                }
                // Cells are edited in place, so the indexes are rebuilt from the current values.
                BuildSearchIndexes();

                // No filter without search keywords, otherwise filter using index
                List<GridRowWrapper> filteredData;
                // With all three boxes empty, every wrapper is shown in source order.
                if (string.IsNullOrEmpty(floorFilter) && string.IsNullOrEmpty(sectionFilter) && string.IsNullOrEmpty(gridFilter))
                {
                    filteredData = _allWrappedData;
                }
                else
                {
                    // Efficient filtering using indexes
                    var matchingIndices = GetMatchingRowsFromIndex(floorFilter, sectionFilter, gridFilter, allCurrentData);

                    if (matchingIndices.Count == 0)
                    {
                        filteredData = new List<GridRowWrapper>();
                    }
                    else
                    {
                        // Sorting the positions restores source order: matches {9, 2, 5} show
                        // source rows 2, 5 and 9.
                        filteredData = matchingIndices.OrderBy(idx => idx).Select(idx => _allWrappedData[idx]).ToList();
                    }
                }

                // Update row numbers
                for (int i = 0; i < filteredData.Count; i++)
                {
                    // Row numbers are positions in the view, not in the source: matches at source
                    // rows 4 and 9 are numbered 1 and 2. The same wrapper objects sit in
                    // _allWrappedData, so their numbers change there too.
                    filteredData[i].RowNumber = i + 1;
                }

                // Update display only when data changes
                if (_filteredDataStore == null || _filteredDataStore.Count != filteredData.Count || !_filteredDataStore.SequenceEqual(filteredData))
                {
                    _filteredDataStore = filteredData;
                    _gridView.DataStore = _filteredDataStore;
                }

                // Update status label (filtered results and total count)
                UpdateStatusLabel($"Showing {filteredData.Count} of {allCurrentData.Count} items");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Search error: {ex.Message}");
            }
        }

        /// <summary>
        /// Determine matching rows using indexes
        /// </summary>
        private HashSet<int> GetMatchingRowsFromIndex(string floorFilter, string sectionFilter, string gridFilter, List<object> allData)
        {
            // Searches each non-empty box separately and combines the boxes with AND. Within one
            // box the text is split on spaces, an index key matches when it contains every word
            // (ordinal, case-sensitive), and the rows of all matching keys are united. Example:
            // floor "1F" with section "B1" keeps rows whose floor contains "1F", such as "1F" or
            // "11F", and whose Section or Type_ID contains "B1". A null result means no box had
            // text, and then every position is returned.
            HashSet<int> result = null;

            // Filter by floor
            if (!string.IsNullOrEmpty(floorFilter))
            {
                var floorMatches = new HashSet<int>();
                var floorKeywords = floorFilter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (_floorIndex != null)
                {
                    foreach (var kvp in _floorIndex)
                    {
                        // For example, the words "2" and "F" both occur in the key "12F", so that
                        // key matches.
                        if (floorKeywords.All(kw => kvp.Key.Contains(kw)))
                        {
                            floorMatches.UnionWith(kvp.Value);
                        }
                    }
                }
                // An index that has not been built yields an empty set, so that box matches
                // nothing.
                result = floorMatches;
            }

            // Filter by section
            if (!string.IsNullOrEmpty(sectionFilter))
            {
                var sectionMatches = new HashSet<int>();
                var sectionKeywords = sectionFilter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (_sectionIndex != null)
                {
                    foreach (var kvp in _sectionIndex)
                    {
                        if (sectionKeywords.All(kw => kvp.Key.Contains(kw)))
                        {
                            sectionMatches.UnionWith(kvp.Value);
                        }
                    }
                }

                if (result == null)
                {
                    result = sectionMatches;
                }
                else
                {
                    // IntersectWith narrows the set in place; result is a set created in this
                    // call, so no index entry is modified.
                    result.IntersectWith(sectionMatches);
                }
            }

            // Filter by Grid
            if (!string.IsNullOrEmpty(gridFilter))
            {
                var gridMatches = new HashSet<int>();
                var gridKeywords = gridFilter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (_gridIndex != null)
                {
                    foreach (var kvp in _gridIndex)
                    {
                        if (gridKeywords.All(kw => kvp.Key.Contains(kw)))
                        {
                            gridMatches.UnionWith(kvp.Value);
                        }
                    }
                }

                if (result == null)
                {
                    result = gridMatches;
                }
                else
                {
                    result.IntersectWith(gridMatches);
                }
            }

            // Return all when no filter is applied
            if (result == null)
            {
                result = new HashSet<int>(Enumerable.Range(0, allData.Count));
            }

            return result;
        }

        /// <summary>
        /// True when the value is non-empty and contains every space-separated word of keywords;
        /// "1F-A" with "1F A" is true. An empty value is always false.
        /// </summary>
        private bool MatchesKeywords(string value, string keywords)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            var keywordArray = keywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return keywordArray.All(kw => value.Contains(kw));
        }

        /// <summary>
        /// Returns a column's value as text for indexing and validation. For LayoutSecondaryBeam
        /// the span-based columns come from SpanSegmentSerializer.Serialize over its Spans, run
        /// again for each requested column; other columns and row types are read by reflection. A
        /// null row, a missing property or a null value gives an empty string.
        /// </summary>
        private string GetRowValue(object row, string columnName)
        {
            if (row == null) return string.Empty;

            // Special handling for LayoutSecondaryBeam (Type_ID serialization)
            if (row is LayoutSecondaryBeam lb)
            {
                switch (columnName)
                {
                    case "Type_ID":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Type_ID;
                    case "Slab_Type_ID":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Slab_Type_ID;
                    case "Offset_Start_Z":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Offset_Start_Z;
                    case "Offset_End_Z":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Offset_End_Z;
                    case "Offset_Slab_Z":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Offset_Slab_Z;
                    case "Rotation":
                        return SpanSegmentSerializer.Serialize(lb.Spans).Rotation;
                }
            }

            // Public property lookup by the exact column name; numbers are turned into text with
            // the current culture.
            var prop = row.GetType().GetProperty(columnName);
            return prop?.GetValue(row)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Build search indexes (cached for improved performance)
        /// </summary>
        private void BuildSearchIndexes()
        {
            // A row's position in this list is the value stored in every index set.
            var allData = _viewModel.CurrentDataSource?.Cast<object>().ToList();
            // An empty source keeps the previous dictionaries; ApplySearchFilters returns before
            // reading them in that case.
            if (allData == null || allData.Count == 0)
                return;

            // Fresh dictionaries on each call, so values changed by in-place edits never leave old
            // keys behind.
            _floorIndex = new Dictionary<string, HashSet<int>>();
            _sectionIndex = new Dictionary<string, HashSet<int>>();
            _gridIndex = new Dictionary<string, HashSet<int>>();

            for (int i = 0; i < allData.Count; i++)
            {
                var row = allData[i];

                // Floor index
                string floor = GetRowValue(row, "Floor");
                if (!string.IsNullOrEmpty(floor))
                {
                    if (!_floorIndex.ContainsKey(floor))
                        _floorIndex[floor] = new HashSet<int>();
                    _floorIndex[floor].Add(i);
                }

                // Section index (includes Type_ID and Section)
                string section = GetRowValue(row, "Section");
                // Keys are the whole cell text; partial matching happens later in
                // GetMatchingRowsFromIndex.
                if (!string.IsNullOrEmpty(section))
                {
                    if (!_sectionIndex.ContainsKey(section))
                        _sectionIndex[section] = new HashSet<int>();
                    _sectionIndex[section].Add(i);
                }

                // For Type_ID: also treat as Section
                string typeId = GetRowValue(row, "Type_ID");
                // Section and Type_ID share one index, so a section search finds rows by either.
                if (!string.IsNullOrEmpty(typeId))
                {
                    if (!_sectionIndex.ContainsKey(typeId))
                        _sectionIndex[typeId] = new HashSet<int>();
                    _sectionIndex[typeId].Add(i);
                }

                // Grid index
                var gridColumns = new[] { "Grid_Intersection", "GridIntersection", "GridPosition", "Start_Grid", "End_Grid", "Base_Grid", "Area_Code" };
                // Row types lack most of these columns and GetRowValue returns empty text for
                // them, so only the columns a type has add keys; a MainBeam row with Start_Grid
                // "X1-Y1" and End_Grid "X2-Y1" appears under both keys.
                foreach (var gridCol in gridColumns)
                {
                    string gridValue = GetRowValue(row, gridCol);
                    if (!string.IsNullOrEmpty(gridValue))
                    {
                        if (!_gridIndex.ContainsKey(gridValue))
                            _gridIndex[gridValue] = new HashSet<int>();
                        _gridIndex[gridValue].Add(i);
                    }
                }
            }
        }

        /// <summary>
        /// Build Reference validation indexes
        /// </summary>
        private void BuildReferenceIndexes()
        {
            // Extract grid label indexes from Grids
            _referenceGridIndex = new Dictionary<string, HashSet<string>>
            {
                { "X", new HashSet<string>() },
                { "Y", new HashSet<string>() }
            };

            // Grid labels are stored per axis with a leading X or Y removed, so "X1" and a bare
            // "1" both become "1" and "Y12" becomes "12"; a one-character label is kept as it is.
            // CheckGridIntersection and CheckAreaCode look up the number part of a reference in
            // these sets.
            if (_buildingData.Grids != null)
            {
                foreach (var grid in _buildingData.Grids)
                {
                    var label = grid.Label;

                    // Remove axis prefix if label uses "X1", "Y2" format
                    if (label.Length > 1)
                    {
                        // A label is stripped whatever axis it belongs to, so "Y3" on the X axis
                        // is stored as "3" under X.
                        if (label.StartsWith("X") || label.StartsWith("Y"))
                        {
                            label = label.Substring(1);
                        }
                    }

                    // Axis match is exact, so grids with a lower-case or any other axis value are
                    // not indexed.
                    if (grid.Axis == "X")
                    {
                        _referenceGridIndex["X"].Add(label);
                    }
                    else if (grid.Axis == "Y")
                    {
                        _referenceGridIndex["Y"].Add(label);
                    }
                }
            }

            // Extract floor names from Levels
            _referenceFloorIndex = new HashSet<string>();
            // Level names are taken as they are; duplicates collapse in the set.
            if (_buildingData.Levels != null)
            {
                foreach (var level in _buildingData.Levels)
                {
                    _referenceFloorIndex.Add(level.Name);
                }
            }

            // Extract Type_ID from Catalog
            _referenceCatalogIndex = new Dictionary<string, string>();

            // Only these seven catalogs are indexed, and in this order, so for a Type_ID present
            // in several of them the category added last is kept; Type_IDs from other catalogs
            // count as not found.
            if (_buildingData.Catalog_Column != null)
                foreach (var catalog in _buildingData.Catalog_Column)
                    _referenceCatalogIndex[catalog.Type_ID] = "Column";

            if (_buildingData.Catalog_MainBeam != null)
                foreach (var catalog in _buildingData.Catalog_MainBeam)
                    _referenceCatalogIndex[catalog.Type_ID] = "MainBeam";

            if (_buildingData.Catalog_SecondaryBeam != null)
                foreach (var catalog in _buildingData.Catalog_SecondaryBeam)
                    _referenceCatalogIndex[catalog.Type_ID] = "SecondaryBeam";

            if (_buildingData.Catalog_Wall != null)
                foreach (var catalog in _buildingData.Catalog_Wall)
                    _referenceCatalogIndex[catalog.Type_ID] = "Wall";

            if (_buildingData.Catalog_Slab != null)
                foreach (var catalog in _buildingData.Catalog_Slab)
                    _referenceCatalogIndex[catalog.Type_ID] = "Slab";

            if (_buildingData.Catalog_Brace != null)
                foreach (var catalog in _buildingData.Catalog_Brace)
                    _referenceCatalogIndex[catalog.Type_ID] = "Brace";

            if (_buildingData.Catalog_Post != null)
                foreach (var catalog in _buildingData.Catalog_Post)
                    _referenceCatalogIndex[catalog.Type_ID] = "Post";
        }

        /// <summary>
        /// Checks one grid intersection such as "X1-Y2" or "X1Y2": the pattern accepts either axis
        /// first, the axes must differ, and each number must be among the labels of its axis.
        /// Tracing "Y3-X1" gives the groups Y, 3, X and 1, so Y3 and X1 are looked up. Numbers
        /// compare as text, so "X01" looks for label "01" and not "1", and letter suffixes such as
        /// "X1a" fail the format check.
        /// </summary>
        private List<string> CheckGridIntersection(string gridIntersection)
        {
            var errors = new List<string>();

            if (string.IsNullOrEmpty(gridIntersection))
                return errors;

            // Check format "X1-Y1" - must be alternating X and Y axes
            var pattern = @"^([XY])(\d+)[-]?([XY])(\d+)$";
            var match = Regex.Match(gridIntersection, pattern);

            if (!match.Success)
            {
                errors.Add($"Invalid grid format: '{gridIntersection}' (expected: X1-Y1 or X1Y1)");
                return errors;
            }

            // Groups 1 and 3 can only be "X" or "Y", so the index lookups below always find their
            // key.
            var firstAxis = match.Groups[1].Value;
            var firstNumber = match.Groups[2].Value;
            var secondAxis = match.Groups[3].Value;
            var secondNumber = match.Groups[4].Value;

            // Verify that axes differ (X and Y must be combined)
            if (firstAxis == secondAxis)
            {
                // For example, "X1-X2" matches the pattern but is rejected here.
                errors.Add($"Grid intersection must combine X and Y axes: '{gridIntersection}'");
                return errors;
            }

            // Verify first grid
            if (!_referenceGridIndex[firstAxis].Contains(firstNumber))
            {
                errors.Add($"Grid {firstAxis}{firstNumber} not found in Grids sheet");
            }

            // Verify second grid
            if (!_referenceGridIndex[secondAxis].Contains(secondNumber))
            {
                errors.Add($"Grid {secondAxis}{secondNumber} not found in Grids sheet");
            }

            return errors;
        }

        /// <summary>
        /// Exact, case-sensitive lookup of a floor name among the Levels names; an empty floor
        /// produces no error.
        /// </summary>
        private List<string> CheckFloor(string floor)
        {
            var errors = new List<string>();

            if (string.IsNullOrEmpty(floor))
                return errors;

            if (!_referenceFloorIndex.Contains(floor))
            {
                errors.Add($"Floor '{floor}' not found in Levels sheet");
            }

            return errors;
        }

        /// <summary>
        /// Checks an area given by two corners, as "X1Y1-X3Y2" or "X1-Y1 X3-Y2"; both patterns
        /// capture the same four groups, so either gives startX 1, startY 1, endX 3 and endY 2.
        /// Lower-case letter suffixes are allowed, so "X2aY1-X3Y2" needs an X grid labelled "2a" or
        /// "X2a". Each corner coordinate is checked on its own, so one value can produce up to four
        /// errors.
        /// </summary>
        private List<string> CheckAreaCode(string areaCode)
        {
            var errors = new List<string>();

            if (string.IsNullOrEmpty(areaCode))
                return errors;

            // Verify format "X1Y1-X2Y2" or "X1-Y1 X2-Y2" (space-separated)
            var patterns = new[]
            {
                @"^X(\d+[a-z]*)Y(\d+[a-z]*)-X(\d+[a-z]*)Y(\d+[a-z]*)$",  // X1Y1-X2Y2
                @"^X(\d+[a-z]*)-Y(\d+[a-z]*)\s+X(\d+[a-z]*)-Y(\d+[a-z]*)$"  // X1-Y1 X2-Y2
            };

            // The loop stops at the first matching pattern; a value matching neither leaves the
            // failed match of the second one.
            Match match = null;
            foreach (var pattern in patterns)
            {
                match = Regex.Match(areaCode, pattern);
                if (match.Success) break;
            }

            if (match == null || !match.Success)
            {
                errors.Add($"Invalid Area_Code format: '{areaCode}' (expected: X1Y1-X2Y2 or X1-Y1 X2-Y2)");
                return errors;
            }

            var startX = match.Groups[1].Value;
            var startY = match.Groups[2].Value;
            var endX = match.Groups[3].Value;
            var endY = match.Groups[4].Value;

            // Verify grid
            if (!_referenceGridIndex["X"].Contains(startX))
                errors.Add($"Grid X{startX} not found in Grids sheet");

            if (!_referenceGridIndex["Y"].Contains(startY))
                errors.Add($"Grid Y{startY} not found in Grids sheet");

            if (!_referenceGridIndex["X"].Contains(endX))
                errors.Add($"Grid X{endX} not found in Grids sheet");

            if (!_referenceGridIndex["Y"].Contains(endY))
                errors.Add($"Grid Y{endY} not found in Grids sheet");

            return errors;
        }

        /// <summary>
        /// Validates a cantilever base grid. A BeamNose value such as "X1/Y1-X2/Y1" is split into
        /// the intersections "X1-Y1" and "X2-Y1", each checked by CheckGridIntersection. Any other
        /// value is checked as an area when it contains an X..Y..-X..Y.. sequence anywhere, since
        /// that pattern is unanchored, and otherwise as one intersection.
        /// </summary>
        private List<string> CheckBaseGrid(string baseGrid, string type = null)
        {
            var errors = new List<string>();

            if (string.IsNullOrEmpty(baseGrid))
                return errors;

            // Verify BeamNose X1/Y1-X2/Y2 format
            if (type == "BeamNose")
            {
                var beamNosePattern = new Regex(@"^(X\d+[a-z]*)/(Y\d+[a-z]*)-(X\d+[a-z]*)/(Y\d+[a-z]*)$");
                Match match = beamNosePattern.Match(baseGrid);
                if (match.Success)
                {
                    // Verify each grid
                    var X1Label = match.Groups[1].Value;
                    var Y1Label = match.Groups[2].Value;
                    var X2Label = match.Groups[3].Value;
                    var Y2Label = match.Groups[4].Value;

                    string intersection1 = $"{X1Label}-{Y1Label}";
                    var err1 = CheckGridIntersection(intersection1);
                    errors.AddRange(err1);

                    string intersection2 = $"{X2Label}-{Y2Label}";
                    var err2 = CheckGridIntersection(intersection2);
                    errors.AddRange(err2);
                }
                else
                {
                    errors.Add($"Invalid BeamNose Base_Grid format: '{baseGrid}'. Expected X{{number}}/Y{{number}}-X{{number}}/Y{{number}}");
                }
                return errors;
            }

            // Area (X1Y1-X2Y2) format is checked as an area code, otherwise as a grid intersection
            if (Regex.IsMatch(baseGrid, @"X\d+[a-z]*Y\d+[a-z]*-X\d+[a-z]*Y\d+[a-z]*"))
            {
                // For example, "X1Y1-X2Y2" is an area; "X1-Y1" is not and goes to
                // CheckGridIntersection.
                return CheckAreaCode(baseGrid);
            }
            else
            {
                return CheckGridIntersection(baseGrid);
            }
        }

        /// <summary>
        /// Check the existence of Type_ID in Catalog and category verification
        /// </summary>
        private List<string> CheckTypeID(string typeID, string currentCategory)
        {
            // Every Type_ID must be in the catalog index and come from the catalog that
            // GetExpectedCatalogCategory names for the current layout category. SecondaryBeam
            // values are split on '/', so "B1/B2" checks "B1" and "B2", and blank parts are
            // skipped. A CantileverBeam whose ID is indexed under MainBeam is reported, because
            // cantilever beams expect Catalog_SecondaryBeam.
            var errors = new List<string>();

            if (string.IsNullOrEmpty(typeID))
                return errors;

            // Split and check Type_ID if it contains slashes (for SecondaryBeam)
            var typeIDs = new string[] { typeID };
            // Other categories check the whole text as one ID, slashes included.
            if (currentCategory == "SecondaryBeam" && typeID.Contains("/"))
            {
                typeIDs = typeID.Split('/');
            }

            foreach (var id in typeIDs)
            {
                var trimmedId = id.Trim();
                if (string.IsNullOrWhiteSpace(trimmedId))
                    continue;

                // Check if Type_ID exists in Catalog
                if (!_referenceCatalogIndex.ContainsKey(trimmedId))
                {
                    var expectedCatalogCategory = GetExpectedCatalogCategory(currentCategory);
                    errors.Add($"Type_ID '{trimmedId}' used in '{currentCategory}' is not found in Catalog. " +
                               $"Please add it to Catalog_{expectedCatalogCategory} sheet.");
                }
                else
                {
                    // Verify the category of Type_ID exists in the correct Catalog
                    var actualCatalogCategory = _referenceCatalogIndex[trimmedId];
                    var expectedCatalogCategory = GetExpectedCatalogCategory(currentCategory);

                    if (actualCatalogCategory != expectedCatalogCategory)
                    {
                        errors.Add($"Layout '{currentCategory}' uses Type_ID '{trimmedId}', but this Type is defined in 'Catalog_{actualCatalogCategory}'. " +
                                   $"Expected 'Catalog_{expectedCatalogCategory}'.");
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Check the existence of Slab_Type_ID in Catalog_Slab
        /// </summary>
        private List<string> CheckSlabTypeID(string slabTypeID)
        {
            // Every slash-separated part must be indexed under Slab; with "S1/S2" and S2 defined
            // in Catalog_Wall, S2 is reported. Unlike Type_ID, the split applies in every
            // category, and blank parts such as the middle of "S1//S2" are skipped.
            var errors = new List<string>();

            if (string.IsNullOrEmpty(slabTypeID))
                return errors;

            // Check each slash-separated Slab_Type_ID
            var slabTypeIDs = slabTypeID.Split(new[] { '/' }, StringSplitOptions.None);
            foreach (var id in slabTypeIDs)
            {
                var trimmedId = id.Trim();
                if (string.IsNullOrWhiteSpace(trimmedId))
                    continue;

                // Check if Type_ID exists in Catalog_Slab
                if (!_referenceCatalogIndex.ContainsKey(trimmedId))
                {
                    errors.Add($"Slab_Type_ID '{trimmedId}' is not found in Catalog. Please add it to Catalog_Slab sheet.");
                }
                else
                {
                    var actualCatalogCategory = _referenceCatalogIndex[trimmedId];
                    if (actualCatalogCategory != "Slab")
                    {
                        errors.Add($"Slab_Type_ID '{trimmedId}' is defined in 'Catalog_{actualCatalogCategory}'. " +
                                   $"Expected 'Catalog_Slab'.");
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Determine the expected Catalog category based on the layout type
        /// </summary>
        private string GetExpectedCatalogCategory(string layoutCategory)
        {
            // Maps a layout category to the catalog its Type_IDs must come from: cantilever beams
            // use SecondaryBeam, cantilever slabs use Slab, and the other listed layouts map to
            // their own name. A "Catalog_" name loses its eight-character prefix, so
            // "Catalog_Wall" gives "Wall"; anything else comes back unchanged.
            switch (layoutCategory)
            {
                case "Column":
                    return "Column";
                case "MainBeam":
                    return "MainBeam";
                case "SecondaryBeam":
                case "CantileverBeam":
                    return "SecondaryBeam";
                case "Wall":
                    return "Wall";
                case "CantileverSlab":
                case "Slab":
                    return "Slab";
                case "Brace":
                    return "Brace";
                case "Post":
                    return "Post";
                default:
                    // For sections of Catalog_XXX type
                    if (layoutCategory.StartsWith("Catalog_"))
                    {
                        return layoutCategory.Substring(8); // Remove "Catalog_" prefix and return category name
                    }
                    return layoutCategory;
            }
        }

        /// <summary>
        /// Reference check over every row of the current category. Each row's Floor and Type_ID are
        /// looked up in the Levels and Catalog indexes, then the grid columns of that layout type
        /// are checked against the Grids index. Row indexes in the result are positions in the data
        /// source. Reference-source categories are skipped, and nothing is checked until all three
        /// reference indexes exist.
        /// </summary>
        private List<ValidationError> ValidateReferences()
        {
            var errors = new List<ValidationError>();
            // Snapshot of the source rows; when started from the Validate button this runs on a
            // worker thread.
            var allData = _viewModel.CurrentDataSource?.Cast<object>().ToList();

            if (allData == null || allData.Count == 0)
                return errors;

            var category = _viewModel.CurrentCategory;

            // For reference categories (Global, Building_Metadata, Grids, Levels, Load_Setting, Catalog_*), no reference validation
            // Catalog_* is a sheet for types themselves - types cannot have integrity checks with their own names
            if (category == "Global" || category == "Building_Metadata" || category == "Grids" || category == "Levels" ||
                category == "Load_Setting" || category == "Load_Setting_JPN" || category == "Load_Setting_INT" ||
                category == "SnowLoad_Setting" || category == "LoadCombination_Setting" ||
                category.StartsWith("Catalog_"))
                return errors;

            // Skip processing if indexes are not built
            if (_referenceFloorIndex == null || _referenceGridIndex == null || _referenceCatalogIndex == null)
                return errors;

            // Check each row
            for (int i = 0; i < allData.Count; i++)
            {
                // Floor is checked for every row; Type_ID only when it is not empty.
                var row = allData[i];

                // Floor check (common)
                string floor = GetRowValue(row, "Floor");
                var floorErrors = CheckFloor(floor);
                foreach (var error in floorErrors)
                {
                    errors.Add(new ValidationError
                    {
                        RowIndex = i,
                        ColumnName = "Floor",
                        Message = error,
                        Category = category
                    });
                }

                // Type_ID check (common)
                string typeID = GetRowValue(row, "Type_ID");
                if (!string.IsNullOrEmpty(typeID))
                {
                    var typeIDErrors = CheckTypeID(typeID, category);
                    foreach (var error in typeIDErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "Type_ID",
                            Message = error,
                            Category = category
                        });
                    }
                }

                // Check grid references by layout type
                if (category == "Column")
                {
                    // Column rows reference one intersection.
                    string gridInt = GetRowValue(row, "Grid_Intersection");
                    var gridIntErrors = CheckGridIntersection(gridInt);
                    foreach (var error in gridIntErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "Grid_Intersection",
                            Message = error,
                            Category = category
                        });
                    }
                }
                else if (category == "MainBeam" || category == "Wall")
                {
                    string startGrid = GetRowValue(row, "Start_Grid");
                    var startErrors = CheckGridIntersection(startGrid);
                    foreach (var error in startErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "Start_Grid",
                            Message = error,
                            Category = category
                        });
                    }

                    string endGrid = GetRowValue(row, "End_Grid");
                    var endErrors = CheckGridIntersection(endGrid);
                    foreach (var error in endErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "End_Grid",
                            Message = error,
                            Category = category
                        });
                    }
                }
                else if (category == "SecondaryBeam" || category == "Slab")
                {
                    // SecondaryBeam and Slab rows reference an area; SecondaryBeam rows also name
                    // slab types per span.
                    string areaCode = GetRowValue(row, "Area_Code");
                    var areaErrors = CheckAreaCode(areaCode);
                    foreach (var error in areaErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "Area_Code",
                            Message = error,
                            Category = category
                        });
                    }

                    // Check Slab_Type_ID for SecondaryBeam
                    if (category == "SecondaryBeam")
                    {
                        string slabTypeID = GetRowValue(row, "Slab_Type_ID");
                        if (!string.IsNullOrEmpty(slabTypeID))
                        {
                            var slabTypeErrors = CheckSlabTypeID(slabTypeID);
                            foreach (var error in slabTypeErrors)
                            {
                                errors.Add(new ValidationError
                                {
                                    RowIndex = i,
                                    ColumnName = "Slab_Type_ID",
                                    Message = error,
                                    Category = category
                                });
                            }
                        }
                    }
                }
                else if (category == "CantileverBeam" || category == "CantileverSlab")
                {
                    // Type is passed on so BeamNose rows are checked in their composite format.
                    string baseGrid = GetRowValue(row, "Base_Grid");
                    string type = GetRowValue(row, "Type");
                    var baseErrors = CheckBaseGrid(baseGrid, type);
                    foreach (var error in baseErrors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = i,
                            ColumnName = "Base_Grid",
                            Message = error,
                            Category = category
                        });
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Declared async void so the click handler can await the reference check on a worker
        /// thread; the results are then shown in a modal window whose jump callback selects a row.
        /// An exception from the worker is rethrown at the await and ends in the catch below.
        /// </summary>
        private async void ValidateButton_Click(object sender, EventArgs e)
        {
            try
            {
                UpdateStatusLabel("Validating references...");

                // The form stays responsive while the reference check reads the view model's data
                // on a pool thread.
                var errors = await Task.Run(() => ValidateReferences());

                // The result window hands a row index and category back through this callback to
                // JumpToRow.
                var resultForm = new ReferenceValidationForm(errors, (rowIndex, category) => JumpToRow(rowIndex, category));
                resultForm.ShowModal(this);

                if (errors.Count > 0)
                {
                    UpdateStatusLabel($"⚠\uFE0F {errors.Count} reference error(s) found");
                }
                else
                {
                    UpdateStatusLabel("✅ All reference checks passed!");
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Validation error: {ex.Message}");
                MessageBox.Show(this, $"Error during validation: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Moves to an error's row: if the category differs, the dropdown item whose text equals it
        /// is selected, which runs the category switch; then the row at that index in the displayed
        /// store is selected and scrolled into view. An index outside the displayed store is
        /// ignored.
        /// </summary>
        private void JumpToRow(int rowIndex, string category)
        {
            try
            {
                // Switch category if different
                if (!string.IsNullOrEmpty(category) && _viewModel.CurrentCategory != category)
                {
                    // A category with no matching dropdown item leaves the selection unchanged.
                    var targetItem = _categoryDropDown.Items.ToList().Cast<ListItem>()
                        .FirstOrDefault(item => item.Text == category);
                    if (targetItem != null)
                    {
                        _categoryDropDown.SelectedValue = targetItem.Key;
                    }
                }

                if (_filteredDataStore != null && rowIndex >= 0 && rowIndex < _filteredDataStore.Count)
                {
                    // Select (scroll to) the row
                    _gridView.SelectRow(rowIndex);
                    _gridView.ScrollToRow(rowIndex);
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Jump to row error: {ex.Message}");
            }
        }

        /// <summary>
        /// Cell-level validation (validates value only)
        /// </summary>
        private ValidationResult ValidateCell(string category, int rowIndex, string columnName, object value)
        {
            // Validates one value by column name. An empty value fails only for Category and the
            // required columns and otherwise passes without further checks. A non-empty value is
            // checked in order for length, leading characters, markup and code fragments, numeric
            // range, grid formats and SecondaryBeam slash lists, and all failures are collected.
            // Examples: Offset_Z "-150" passes because the column is numeric; Section "-H300"
            // fails the leading "-" check; Thickness "0" fails "greater than 0"; Rotation "-90"
            // passes because Rotation has no sign rule.
            var errors = new List<string>();

            // Category column is always required
            if (columnName == "Category")
            {
                if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
                {
                    errors.Add("This field is required");
                    return ValidationResult.Failure(errors.ToArray());
                }
                return ValidationResult.Success();
            }

            // Null/empty value validation
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            {
                // Type_ID, Member_Type, Number_Of_Sections, Floor, Grid_Intersection, Area_Code are required
                if (columnName == "Type_ID" || columnName == "Member_Type" ||
                    columnName == "Number_Of_Sections" || columnName == "Floor" ||
                    columnName == "Grid_Intersection" || columnName == "Area_Code")
                {
                    // For example, an empty Floor fails while an empty Section passes.
                    errors.Add("This field is required");
                    return ValidationResult.Failure(errors.ToArray());
                }
                return ValidationResult.Success();
            }

            string strValue = value.ToString();

            // 1. Common check: Length limit
            if (strValue.Length > 1000)
                errors.Add("Maximum 1000 characters allowed");

            // 2. Prevent Excel formula injection
            bool isNumeric = IsNumericColumn(columnName);
            // "=" and "@" are refused in any column; "+" and "-" only in columns that are not
            // numeric, so negative numbers stay allowed in numeric columns.
            if (strValue.StartsWith("=") || strValue.StartsWith("@"))
            {
                errors.Add("Values starting with =, @ are not allowed");
            }
            else if (strValue.StartsWith("+") && !isNumeric)
            {
                errors.Add("Values starting with + are not allowed");
            }
            else if (strValue.StartsWith("-") && !isNumeric)
            {
                errors.Add("Values starting with - are not allowed (except for negative numbers)");
            }

            // 3. Exclude HTML tags
            if (ContainsHtmlTags(strValue))
                errors.Add("HTML tags are not allowed");

            // 4. Exclude dangerous code patterns
            if (ContainsDangerousCode(strValue))
                errors.Add("Dangerous code patterns detected");

            // 5. Numeric value check (Offset is allowed for negative values, Width/Height/Length/Thickness are positive only)
            if (IsNumericColumn(columnName))
            {
                // Parsed with the current culture. Length must exceed 0, Offset_ columns may hold
                // any number, and Width, Height and Thickness must exceed 0 except Width in the
                // Catalog category.
                if (!double.TryParse(strValue, out double numValue))
                {
                    errors.Add("Must be a numeric value");
                }
                else if (columnName == "Length")
                {
                    if (numValue <= 0)
                    {
                        errors.Add("Must be greater than 0");
                    }
                }
                else if (!IsOffsetColumn(columnName))
                {
                    // Skip positive check for Width/Depth of Catalog category
                    if (category == "Catalog" && (columnName == "Width" || columnName == "Depth"))
                    {
                        // Wall can have 0 Width, Slab can have 0 Depth
                        // Detailed validation is done in ValidateRow
                    }
                    else if (IsPositiveNumericColumn(columnName) && numValue <= 0)
                    {
                        errors.Add("Must be greater than 0");
                    }
                }
            }

            // 6. GridPosition/GridIntersection/Grid_Intersection format validation (X1Y1 or X1-Y1)
            if (columnName == "GridPosition" || columnName == "GridIntersection" || columnName == "Grid_Intersection")
            {
                // For example, "X1Y1", "X1-Y1" and "X10aY20a" pass, while "Y1-X1" and "X1_Y1"
                // fail.
                var gridPattern = new Regex(@"^X\d+[a-z]*-?Y\d+[a-z]*$");
                if (!gridPattern.IsMatch(strValue))
                {
                    errors.Add("Grid format must be X{number}Y{number} or X{number}-Y{number} (e.g. X1Y1, X1-Y1, X10aY20a)");
                }
            }

            // 7. Start_Grid/End_Grid/Area_Code format validation (X1Y1-X2Y2 or X1-Y1)
            if (columnName == "Start_Grid" || columnName == "End_Grid" || columnName == "Area_Code")
            {
                // Hyphen is required: X1-Y1 or X1Y1-X2Y2
                var areaPattern = new Regex(@"^X\d+[a-z]*-Y\d+[a-z]*$|^X\d+[a-z]*Y\d+[a-z]*-X\d+[a-z]*Y\d+[a-z]*$");
                // A single intersection here needs the hyphen: "X1-Y1" and "X1Y1-X2Y2" pass,
                // "X1Y1" fails.
                if (!areaPattern.IsMatch(strValue))
                {
                    errors.Add("Grid format must be X{number}-Y{number} or X{number}Y{number}-X{number}Y{number} (e.g. X1-Y1, X1Y1-X2Y2)");
                }
            }

            // 8. SecondaryBeam: Validate slash-separated values (multiple spans)
            if (category == "SecondaryBeam")
            {
                if (columnName == "Type_ID" || columnName == "Offset_Start_Z" || columnName == "Offset_End_Z" ||
                    columnName == "Slab_Type_ID" || columnName == "Offset_Slab_Z")
                {
                    // Validate if containing slash-separated values
                    if (strValue.Contains("/"))
                    {
                        // For example, Offset_Start_Z "100/abc" reports "abc" and stops at the
                        // first bad segment, while "100//-50" skips the empty middle part; Type_ID
                        // "B1//B2" or "B1/" reports an empty segment.
                        var segments = strValue.Split('/');

                        // Validate each segment if Offset columns
                        if (columnName == "Offset_Start_Z" || columnName == "Offset_End_Z" || columnName == "Offset_Slab_Z")
                        {
                            foreach (var segment in segments)
                            {
                                if (!string.IsNullOrWhiteSpace(segment))
                                {
                                    // Invariant culture here, so a decimal point is expected
                                    // whatever the system settings.
                                    if (!double.TryParse(segment.Trim(), System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out _))
                                    {
                                        errors.Add($"'{segment.Trim()}' is not a numeric value (slash-separated format)");
                                        break;
                                    }
                                }
                            }
                        }

                        // Validate that Type_ID has no empty segments
                        if (columnName == "Type_ID")
                        {
                            foreach (var segment in segments)
                            {
                                if (string.IsNullOrWhiteSpace(segment))
                                {
                                    errors.Add("Empty segment in Type_ID (e.g., 'B1/B2' is valid, 'B1//B2' is invalid)");
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (errors.Count > 0)
                return ValidationResult.Failure(errors.ToArray());

            return ValidationResult.Success();
        }

        /// <summary>
        /// Row-level validation (validates consistency among multiple columns)
        /// </summary>
        private List<ValidationError> ValidateRow(string category, int rowIndex, object row)
        {
            // Checks rules that span several columns. Catalog rows: Width and Depth by member
            // kind. Other categories except Global, Grids and Levels: Start_Grid differs from
            // End_Grid, a cantilever Base_Grid has the shape its Type needs, and the unique key
            // occurs in no other row. The uniqueness test builds the key of every other row, so
            // checking n rows costs about n² key builds; 1,000 rows mean about a million. Both
            // rows of a duplicate pair get an error, because each finds the other.
            var errors = new List<ValidationError>();

            // Catalog category does cross-column validation at row level
            if (category == "Catalog")
            {
                // Validate Width/Depth combination based on member category
                var memberType = GetRowValue(row, "Category");
                var widthStr = GetRowValue(row, "Width");
                var depthStr = GetRowValue(row, "Depth");

                // If either value does not parse, nothing is reported here; member kinds other
                // than Column, MainBeam, SecondaryBeam, Wall and Slab get no rule.
                if (double.TryParse(widthStr, out double width) && double.TryParse(depthStr, out double depth))
                {
                    switch (memberType)
                    {
                        case "Column":
                        case "MainBeam":
                        case "SecondaryBeam":
                            // Column/beam: both Width and Depth must be > 0
                            if (width <= 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Width",
                                    Message = $"{memberType}: Width must be greater than 0"
                                });
                            if (depth <= 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Depth",
                                    Message = $"{memberType}: Depth must be greater than 0"
                                });
                            break;
                        case "Wall":
                            // Wall: Width > 0 and Depth = 0
                            if (width <= 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Width",
                                    Message = "Wall: Width must be greater than 0"
                                });
                            // Exact comparison with 0; a Depth of "0.0" parses to 0 and passes.
                            if (depth != 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Depth",
                                    Message = "Wall: Depth must be 0"
                                });
                            break;
                        case "Slab":
                            // Slab: Width = 0 and Depth > 0
                            if (width != 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Width",
                                    Message = "Slab: Width must be 0"
                                });
                            if (depth <= 0)
                                errors.Add(new ValidationError
                                {
                                    RowIndex = rowIndex,
                                    ColumnName = "Depth",
                                    Message = "Slab: Depth must be greater than 0"
                                });
                            break;
                    }
                }
                return errors;  // For Catalog, only Width/Depth validation
            }

            // Reference categories do not need to check uniqueness (Global, Grids, Levels only)
            if (category == "Global" || category == "Grids" || category == "Levels")
                return errors;

            var allData = _viewModel.CurrentDataSource?.Cast<object>().ToList();

            if (allData == null || allData.Count == 0)
                return errors;

            // 1. Equality check between Start_Grid and End_Grid (MainBeam, Wall)
            if (category == "MainBeam" || category == "Wall")
            {
                var startGrid = GetRowValue(row, "Start_Grid");
                var endGrid = GetRowValue(row, "End_Grid");

                // Compared as text, so "X1-Y1" and "X1Y1" count as different.
                if (!string.IsNullOrEmpty(startGrid) && !string.IsNullOrEmpty(endGrid) && startGrid == endGrid)
                {
                    errors.Add(new ValidationError
                    {
                        RowIndex = rowIndex,
                        ColumnName = "Start_Grid",
                        Message = "Start_Grid and End_Grid must be different"
                    });
                }
            }

            // 2. Type to Base_Grid format check (CantileverBeam)
            if (category == "CantileverBeam")
            {
                var baseGrid = GetRowValue(row, "Base_Grid");
                var type = GetRowValue(row, "Type");

                if (!string.IsNullOrEmpty(baseGrid) && !string.IsNullOrEmpty(type))
                {
                    if (type == "Beam")
                    {
                        // Beam type: Needs a line format like X1-Y1
                        var linePattern = new Regex(@"^X\d+[a-z]*-Y\d+[a-z]*$");
                        // For example, a Beam with "X1-Y1" passes and one with "X1Y1" fails; any
                        // Type other than Beam or BeamNose gets no format rule here.
                        if (!linePattern.IsMatch(baseGrid))
                        {
                            errors.Add(new ValidationError
                            {
                                RowIndex = rowIndex,
                                ColumnName = "Base_Grid",
                                Message = "Beam type: Base_Grid must be X{number}-Y{number} (e.g. X1-Y1, X2-Y3)"
                            });
                        }
                    }
                    else if (type == "BeamNose")
                    {
                        // BeamNose type: Needs a composite format like X1/Y1-X2/Y1
                        var beamNosePattern = new Regex(@"^X\d+[a-z]*/Y\d+[a-z]*-X\d+[a-z]*/Y\d+[a-z]*$");
                        if (!beamNosePattern.IsMatch(baseGrid))
                        {
                            errors.Add(new ValidationError
                            {
                                RowIndex = rowIndex,
                                ColumnName = "Base_Grid",
                                Message = "BeamNose type: Base_Grid must be X{number}/Y{number}-X{number}/Y{number} (e.g. X1/Y1-X2/Y1)"
                            });
                        }
                    }
                }
            }

            // 3. Unique constraint check per category

            // Build the unique key of this row
            var uniqueKey = GetUniqueKey(row, category);
            // An empty key, for a category without a uniqueness rule or with all key parts empty,
            // skips the duplicate search.
            if (string.IsNullOrEmpty(uniqueKey))
                return errors;

            // Check for duplicates (excluding its own row)
            var duplicateCount = allData
                .Where((r, i) => i != rowIndex && GetUniqueKey(r, category) == uniqueKey)
                .Count();

            // The error names the key columns of the category and is attached to the first of
            // them.
            if (duplicateCount > 0)
            {
                // Determine message and column name according to category
                string message;
                string columnName;

                var floor = GetRowValue(row, "Floor");

                switch (category)
                {
                    case "Column":
                        var gridIntersection = GetRowValue(row, "Grid_Intersection");
                        message = $"Duplicate entry (Floor: {floor}, Grid_Intersection: {gridIntersection})";
                        columnName = "Grid_Intersection";
                        break;
                    case "MainBeam":
                    case "Wall":
                        var startGrid = GetRowValue(row, "Start_Grid");
                        var endGrid = GetRowValue(row, "End_Grid");
                        message = $"Duplicate entry (Floor: {floor}, Start_Grid: {startGrid}, End_Grid: {endGrid})";
                        columnName = "Start_Grid";
                        break;
                    case "SecondaryBeam":
                        var areaCode = GetRowValue(row, "Area_Code");
                        message = $"Duplicate entry (Floor: {floor}, Area_Code: {areaCode})";
                        columnName = "Area_Code";
                        break;
                    case "Slab":
                        var areaCodeSlab = GetRowValue(row, "Area_Code");
                        message = $"Duplicate entry (Floor: {floor}, Area_Code: {areaCodeSlab})";
                        columnName = "Area_Code";
                        break;
                    case "CantileverBeam":
                        var baseGridCB = GetRowValue(row, "Base_Grid");
                        var directionCB = GetRowValue(row, "Direction");
                        var typeCB = GetRowValue(row, "Type");
                        message = $"Duplicate entry (Floor: {floor}, Base_Grid: {baseGridCB}, Direction: {directionCB}, Type: {typeCB})";
                        columnName = "Base_Grid";
                        break;
                    case "CantileverSlab":
                        var baseGridCS = GetRowValue(row, "Base_Grid");
                        var directionCS = GetRowValue(row, "Direction");
                        message = $"Duplicate entry (Floor: {floor}, Base_Grid: {baseGridCS}, Direction: {directionCS})";
                        columnName = "Base_Grid";
                        break;
                    default:
                        message = "Duplicate entry detected";
                        columnName = "Floor";
                        break;
                }

                errors.Add(new ValidationError
                {
                    RowIndex = rowIndex,
                    ColumnName = columnName,
                    Message = message
                });
            }

            return errors;
        }

        /// <summary>
        /// Process validation for a single row
        /// </summary>
        private List<ValidationError> ValidateSingleRow(int rowIndex)
        {
            // Validates one row at a source position: each public property name is checked with
            // ValidateCell using the text from GetRowValue, then ValidateRow adds the cross-column
            // errors. Because values arrive as text, a null property is validated as an empty
            // string.
            var errors = new List<ValidationError>();
            var currentData = _viewModel.CurrentDataSource?.Cast<object>().ToList();
            if (currentData == null || rowIndex < 0 || rowIndex >= currentData.Count)
                return errors;

            var row = currentData[rowIndex];

            // Cell-level validation
            var columnNames = GetColumnNames(row);
            // Property names double as column names; a property with no matching rule passes the
            // cell checks.
            foreach (var columnName in columnNames)
            {
                var value = GetRowValue(row, columnName);
                var cellResult = ValidateCell(_viewModel.CurrentCategory, rowIndex, columnName, value);

                if (!cellResult.IsValid)
                {
                    foreach (var error in cellResult.Errors)
                    {
                        errors.Add(new ValidationError
                        {
                            RowIndex = rowIndex,
                            ColumnName = columnName,
                            Message = error
                        });
                    }
                }
            }

            // Row-level validation
            var rowErrors = ValidateRow(_viewModel.CurrentCategory, rowIndex, row);
            errors.AddRange(rowErrors);

            return errors;
        }

        /// <summary>
        /// Perform validation of all rows (uses cache and processes only changed rows)
        /// </summary>
        private List<ValidationError> ValidateAll()
        {
            // Returns the errors of all rows, taking a row's list from the cache when present and
            // otherwise validating it and caching the result. The cache is cleared as a whole by
            // cell edits, row additions and deletions, reloads and history refreshes, so after
            // such a change every row is validated again.
            var errors = new List<ValidationError>();
            var currentData = _viewModel.CurrentDataSource?.Cast<object>().ToList();

            if (currentData == null || currentData.Count == 0)
                return errors;

            int cachedCount = 0;
            int validatedCount = 0;

            // The cache key is the row's position in the data source. Any insert, delete or
            // reorder of the source shifts positions, so those paths clear the whole cache rather
            // than single entries. This runs on a worker while the UI thread may clear the cache,
            // so every use of it holds its lock.
            lock (_validationCache)
            for (int i = 0; i < currentData.Count; i++)
            {
                // Check cache
                if (_validationCache.ContainsKey(i))
                {
                    errors.AddRange(_validationCache[i]);
                    cachedCount++;
                }
                else
                {
                    // Row not cached -> validate and store in cache
                    var rowErrors = ValidateSingleRow(i);
                    // An empty list is cached too, so valid rows are not validated again until the
                    // next clear.
                    _validationCache[i] = rowErrors;
                    errors.AddRange(rowErrors);
                    validatedCount++;
                }
            }

            return errors;
        }

        /// <summary>
        /// Clear validation cache
        /// </summary>
        private void ClearValidationCache()
        {
            // Locks the same dictionary that ValidateAll locks, so a clear from the UI thread
            // waits for a running validation pass to finish.
            if (_validationCache != null) lock (_validationCache) _validationCache.Clear();
        }

        /// <summary>
        /// Unique key for rows occurring in the same layout in the same floor (composite key of multiple columns)
        /// </summary>
        private string GetUniqueKey(object row, string category)
        {
            // Categories without uniqueness constraints (Global, Grids, Levels, Catalog)
            if (category == "Global" || category == "Grids" || category == "Levels" || category == "Catalog")
            {
                return string.Empty;
            }

            var floor = GetRowValue(row, "Floor");

            string uniqueKey;
            switch (category)
            {
                case "Column":
                    var gridIntersection = GetRowValue(row, "Grid_Intersection");
                    uniqueKey = $"{floor}_{gridIntersection}";
                    break;
                case "MainBeam":
                case "Wall":
                    var startGrid = GetRowValue(row, "Start_Grid");
                    var endGrid = GetRowValue(row, "End_Grid");
                    // In either order (normalized because Start_Grid-End_Grid is same as End_Grid-Start_Grid)
                    var gridPair = new[] { startGrid, endGrid }.OrderBy(g => g).ToArray();
                    // Start and End are sorted, so a 2F beam from "X2-Y1" to "X1-Y1" and one from
                    // "X1-Y1" to "X2-Y1" both give "2F_X1-Y1_X2-Y1" and count as duplicates.
                    uniqueKey = $"{floor}_{gridPair[0]}_{gridPair[1]}";
                    break;
                case "SecondaryBeam":
                    var areaCode = GetRowValue(row, "Area_Code");
                    uniqueKey = $"{floor}_{areaCode}";
                    break;
                case "Slab":
                    var areaCodeSlab = GetRowValue(row, "Area_Code");
                    uniqueKey = $"{floor}_{areaCodeSlab}";
                    break;
                case "CantileverBeam":
                    var baseGridCB = GetRowValue(row, "Base_Grid");
                    var directionCB = GetRowValue(row, "Direction");
                    var typeCB = GetRowValue(row, "Type");
                    uniqueKey = $"{floor}_{baseGridCB}_{directionCB}_{typeCB}";
                    break;
                case "CantileverSlab":
                    var baseGridCS = GetRowValue(row, "Base_Grid");
                    var directionCS = GetRowValue(row, "Direction");
                    uniqueKey = $"{floor}_{baseGridCS}_{directionCS}";
                    break;
                default:
                    // Use empty string key for categories without uniqueness constraints
                    return string.Empty;
            }

            // Consider empty if all parts of the key are empty
            if (string.IsNullOrEmpty(uniqueKey) || (uniqueKey.Contains("_") && uniqueKey.Replace("_", "").Length == 0))
                return string.Empty;

            // Key examples: a Column on floor "2F" at "X1-Y1" gives "2F_X1-Y1"; a Column with
            // empty floor and grid gives "_", which counts as empty and is never a duplicate.
            return uniqueKey;
        }

        /// <summary>
        /// Display validation error summary
        /// </summary>
        private void ShowErrorSummary(List<ValidationError> errors)
        {
            // Shows the first five errors in a pink panel, with the list height at 25 pixels per
            // error capped at 100 and a "... and N more" line beyond five: 3 errors give a
            // 75-pixel list, 8 errors a 100-pixel list plus "... and 3 more". A null or empty list
            // removes the panel content.
            if (_errorSummaryPanel == null) return;

            if (errors == null || errors.Count == 0)
            {
                _errorSummaryPanel.Content = null;
                return;
            }

            var layout = new DynamicLayout();

            layout.BeginVertical(new Padding(5), new Size(5, 5));

            layout.BackgroundColor = Colors.LightPink;

            var title = new Label
            {
                Text = $"⚠\uFE0F {errors.Count} validation error(s) found",
                Font = new Font(SystemFont.Bold)
            };
            layout.Add(title, null, false);

            // Limit display to 5 errors
            var errorList = new ListBox
            {
                DataStore = errors.Take(5).Select(e => e.ToString()).ToList(),
                Height = Math.Min(errors.Count * 25, 100)
            };
            layout.Add(errorList, null, false);

            if (errors.Count > 5)
            {
                layout.Add(new Label { Text = $"... and {errors.Count - 5} more" }, null, false);
            }

            layout.EndVertical();
            _errorSummaryPanel.Content = layout;
        }

        /// <summary>
        /// Enable/disable Apply Changes button based on validation status (async)
        /// </summary>
        private async void UpdateSaveButtonState()
        {
            // Runs full validation off the UI thread and sets the Apply button from the result:
            // any error disables it with the count in its tooltip and shows the summary; no errors
            // enables it and hides the summary. Being async void, callers do not wait, so the
            // button changes when the validation finishes.
            if (_applyButton == null || _errorSummaryPanel == null)
                return;

            // Start async validation
            var errors = await ValidateAllAsync();
            _currentErrors = errors;

            if (errors.Count > 0)
            {
                _applyButton.Enabled = false;
                _applyButton.ToolTip = $"{errors.Count} error(s) found. Please fix errors before applying.";
                ShowErrorSummary(errors);
            }
            else
            {
                _applyButton.Enabled = true;
                _applyButton.ToolTip = "";
                ShowErrorSummary(null);
            }
        }

        /// <summary>
        /// Perform validation of all rows asynchronously
        /// </summary>
        private async Task<List<ValidationError>> ValidateAllAsync()
        {
            // Cancel previous validation
            _validationCts?.Cancel();
            // Cancels the token of any earlier run before starting a new one. The token is passed
            // only to Task.Run, so it can stop a run that has not started yet; ValidateAll does
            // not check it while running. A cancelled run yields an empty list.
            _validationCts = new CancellationTokenSource();

            try
            {
                return await Task.Run(() => ValidateAll(), _validationCts.Token);
            }
            catch (OperationCanceledException)
            {
                return new List<ValidationError>();
            }
        }

        /// <summary>
        /// Check for HTML tags
        /// </summary>
        private bool ContainsHtmlTags(string value)
        {
            // Case-insensitive substring search, so "<SCRIPT" or "JavaScript:" anywhere in the
            // value is caught.
            var dangerousPatterns = new[]
            {
                "<script", "<iframe", "<object", "<embed", "javascript:",
                "onerror=", "onclick="
            };

            return dangerousPatterns.Any(p => value.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Check for dangerous code patterns
        /// </summary>
        private bool ContainsDangerousCode(string value)
        {
            // Case-insensitive substring search; "constructor" also matches inside longer words
            // such as "Constructor_A".
            var dangerousPatterns = new[]
            {
                "eval(", "Function(", "__proto__", "constructor"
            };

            return dangerousPatterns.Any(p => value.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Check if this is a numeric column
        /// </summary>
        private bool IsNumericColumn(string columnName)
        {
            string category = _viewModel?.CurrentCategory;

            var numericColumns = new[]
            {
                "Length", "Width", "Height", "Thickness",
                "Rotation", "Offset_X", "Offset_Y", "Offset_Z",
                "Offset_Base", "Offset_Top",
                "Offset_Start_X", "Offset_Start_Y", "Offset_Start_Z",
                "Offset_End_X", "Offset_End_Y", "Offset_End_Z",
                "Division"
            };

            // Exact, case-sensitive name match against the list; names not listed are treated as
            // text by ValidateCell.
            return numericColumns.Contains(columnName);
        }

        /// <summary>
        /// Check if this is an Offset column (only type where negative values are allowed)
        /// </summary>
        private bool IsOffsetColumn(string columnName)
        {
            // Any name starting with "Offset_" counts, such as Offset_Start_Z.
            return columnName.StartsWith("Offset_");
        }

        /// <summary>
        /// Check if a column requires a positive number (Width/Height/Thickness)
        /// </summary>
        private bool IsPositiveNumericColumn(string columnName)
        {
            // Exact names only; Length has its own rule in ValidateCell.
            var positiveColumns = new[]
            {
                "Width", "Height", "Thickness"
            };

            return positiveColumns.Contains(columnName);
        }

        /// <summary>
        /// Get all column names of the row
        /// </summary>
        private List<string> GetColumnNames(object row)
        {
            if (row == null) return new List<string>();

            // GetProperties() with no flags returns every public property, instance or static, of
            // the row's runtime type.
            var properties = row.GetType().GetProperties();
            return properties.Select(p => p.Name).ToList();
        }

        /// <summary>
        /// Export to CSV file
        /// </summary>
        private void ExportCsvButton_Click(object sender, EventArgs e)
        {
            // Exports the whole data source of the category, not only the rows the search filter
            // shows.
            try
            {
                var data = _viewModel.CurrentDataSource?.Cast<object>().ToList();

                if (data == null || data.Count == 0)
                {
                    MessageBox.Show(this, "No data to export", MessageBoxType.Information);
                    return;
                }

                // Suggests the category name as the file name, such as "Column.csv".
                var saveDialog = new SaveFileDialog
                {
                    Title = "Export to CSV",
                    Filters = { new FileFilter("CSV Files (*.csv)", ".csv"), new FileFilter("All Files (*.*)", ".*") },
                    FileName = $"{_viewModel.CurrentCategory}.csv"
                };

                if (saveDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    var filePath = saveDialog.FileName;
                    // Write failures reach the catch below and are shown in a message box.
                    ExportToCsv(data, filePath);

                    UpdateStatusLabel($"Exported {data.Count} rows to {Path.GetFileName(filePath)}");
                    MessageBox.Show(this, $"Data exported successfully to:\n{filePath}", MessageBoxType.Information);
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Export error: {ex.Message}");
                MessageBox.Show(this, $"Error exporting to CSV: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Import from CSV file
        /// </summary>
        private void ImportCsvButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Replaces the current category's rows with the file's rows after confirmation,
                // then reloads the grid and marks changes pending.
                var openDialog = new OpenFileDialog
                {
                    Title = "Import from CSV",
                    Filters = { new FileFilter("CSV Files (*.csv)", ".csv"), new FileFilter("All Files (*.*)", ".*") }
                };

                if (openDialog.ShowDialog(this) == DialogResult.Ok)
                {
                    var filePath = openDialog.FileName;

                    // Confirmation dialog
                    var result = MessageBox.Show(this,
                        $"This will replace all data in the current category ({_viewModel.CurrentCategory}).\nDo you want to continue?",
                        MessageBoxButtons.YesNo,
                        MessageBoxType.Warning,
                        MessageBoxDefaultButton.Default);

                    if (result == DialogResult.Yes)
                    {
                        // The import clears the current rows and the undo history unless the file
                        // has fewer than two lines; data lines whose cell count differs from the
                        // header are skipped.
                        var importedCount = ImportFromCsv(filePath);
                        LoadData();
                        _hasUnappliedChanges = true;

                        UpdateStatusLabel($"Imported {importedCount} rows from {Path.GetFileName(filePath)}");
                        MessageBox.Show(this, $"Data imported successfully:\n{importedCount} rows imported",
                            MessageBoxType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Import error: {ex.Message}");
                MessageBox.Show(this, $"Error importing from CSV: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Copy (TSV format)
        /// </summary>
        private void CopyButton_Click(object sender, EventArgs e)
        {
            try
            {
                // SelectedRows are grid positions, so they are mapped through the displayed store:
                // with the view showing source rows 5, 8 and 9, grid rows 0 and 2 copy source rows
                // 5 and 9.
                var selectedRows = _gridView.SelectedRows.ToList();
                if (selectedRows.Count == 0)
                {
                    MessageBox.Show(this, "No rows selected", MessageBoxType.Information);
                    return;
                }

                // Get data from DataStore itself (Avoid inconsistency in indexing of SelectedRows)
                List<object> allData;
                if (_filteredDataStore != null)
                {
                    allData = _filteredDataStore.Select(w => w.OriginalData).ToList();
                }
                else
                {
                    allData = _viewModel.CurrentDataSource?.Cast<object>().ToList();
                }

                if (allData == null) return;

                var selectedData = selectedRows.Select(idx => allData[idx]).ToList();
                var tsvText = ConvertToTsv(selectedData, true);

                // The text is tab-separated with a header row of property names, so it can be
                // pasted back into the same category or into a spreadsheet.
                Clipboard.Instance.Text = tsvText;

                UpdateStatusLabel($"Copied {selectedRows.Count} row(s) to clipboard");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Copy error: {ex.Message}");
                MessageBox.Show(this, $"Error copying data: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Paste (TSV format)
        /// </summary>
        private void PasteButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Appends rows parsed from clipboard text that starts with a header line, such as
                // text copied by the Copy button from the same category; the paste is not recorded
                // in history.
                var clipboardText = Clipboard.Instance.Text;
                if (string.IsNullOrEmpty(clipboardText))
                {
                    MessageBox.Show(this, "Clipboard is empty", MessageBoxType.Information);
                    return;
                }

                var parsedData = ParseTsv(clipboardText);
                if (parsedData.Count == 0)
                {
                    MessageBox.Show(this, "No valid data found in clipboard", MessageBoxType.Warning);
                    return;
                }

                // Append to the end
                foreach (var item in parsedData)
                {
                    // Appended at the end of the data source; LoadData below rewraps them and
                    // clears cached validation.
                    _viewModel.CurrentDataSource.Add(item);
                }

                LoadData();
                _hasUnappliedChanges = true;

                UpdateStatusLabel($"Pasted {parsedData.Count} row(s) from clipboard");
                MessageBox.Show(this, $"{parsedData.Count} row(s) pasted successfully", MessageBoxType.Information);
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Paste error: {ex.Message}");
                MessageBox.Show(this, $"Error pasting data: {ex.Message}", MessageBoxType.Error);
            }
        }

        /// <summary>
        /// Writes a header of property names from the first row's type, leaving out properties
        /// marked with System.Text.Json's JsonIgnore or CsvHelper's Ignore attribute, then one line
        /// per row using each value's ToString. Fields are quoted by EscapeCsvField where needed.
        /// </summary>
        private void ExportToCsv(List<object> data, string filePath)
        {
            // Overwrites any existing file; StreamWriter with Encoding.UTF8 writes a byte order
            // mark first.
            using (var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8))
            {
                if (data.Count == 0) return;

                var headers = data[0].GetType().GetProperties()
                    .Where(p =>
                    {
                        // Exclude properties with JSON serialization JsonIgnoreAttribute
                        if (p.GetCustomAttribute(typeof(System.Text.Json.Serialization.JsonIgnoreAttribute)) != null)
                            return false;
                        // Exclude properties with CsvHelper IgnoreAttribute
                        if (p.GetCustomAttribute(typeof(CsvHelper.Configuration.Attributes.IgnoreAttribute)) != null)
                            return false;
                        return true;
                    })
                    .ToArray();
                var headerLine = string.Join(",", headers.Select(h => EscapeCsvField(h.Name)));
                writer.WriteLine(headerLine);

                foreach (var row in data)
                {
                    // Null values become empty fields; numbers use the current culture's format.
                    var values = headers.Select(p => p.GetValue(row)?.ToString() ?? "");
                    var lineValues = string.Join(",", values.Select(v => EscapeCsvField(v)));
                    writer.WriteLine(lineValues);
                }
            }
        }

        /// <summary>
        /// Reads the file as UTF-8, maps header names to properties of the source list's element
        /// type and builds one new object per data line. Unknown header names are ignored, a value
        /// that cannot be set leaves the property at its default, and lines whose cell count
        /// differs from the header's are skipped. Returns the number of rows added.
        /// </summary>
        private int ImportFromCsv(string filePath)
        {
            var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
            // Returns before anything is cleared, so an empty or header-only file leaves the data
            // untouched.
            if (lines.Length < 2)
                return 0;

            var headerCells = ParseCsvLine(lines[0]);
            // Import is not recorded in history. Earlier operations point into the replaced list,
            // so the history is cleared with it below.
            var type = _viewModel.CurrentDataSource.GetType().GetGenericArguments()[0];
            // The element type comes from the data source's first generic argument, so the source
            // must be a generic collection such as List<T>.
            var headerMap = type.GetProperties().ToDictionary(p => p.Name, p => p);
            _viewModel.CurrentDataSource.Clear();
            _historyManager.Clear();
            UpdateUndoRedoButtons();

            int importedCount = 0;
            int errorCount = 0;

            for (int i = 1; i < lines.Length; i++)
            {
                var cells = ParseCsvLine(lines[i]);
                if (cells.Count != headerCells.Count)
                {
                    errorCount++;
                    continue;
                }

                // Each row type needs a public parameterless constructor for
                // Activator.CreateInstance.
                var item = Activator.CreateInstance(type);

                for (int j = 0; j < headerCells.Count; j++)
                {
                    var columnName = headerCells[j];
                    var value = cells[j];

                    if (headerMap.ContainsKey(columnName))
                    {
                        var property = headerMap[columnName];
                        try
                        {
                            // Conversion or assignment errors are swallowed per cell, so a bad
                            // value leaves that property at the value the constructor gave it.
                            var convertedValue = ConvertCsvValue(value, property.PropertyType);
                            property.SetValue(item, convertedValue);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                _viewModel.CurrentDataSource.Add(item);
                importedCount++;
            }

            return importedCount;
        }

        /// <summary>
        /// Convert to TSV format (for Excel compatibility)
        /// </summary>
        private string ConvertToTsv(List<object> data, bool includeHeader)
        {
            // Header and values come from every public property of the first row's type, joined
            // with tabs; each row ends with a line break.
            var sb = new System.Text.StringBuilder();
            if (data.Count == 0) return string.Empty;

            var properties = data[0].GetType().GetProperties();

            if (includeHeader)
            {
                var headerNames = properties.Select(p => p.Name);
                sb.AppendLine(string.Join("\t", headerNames));
            }

            foreach (var row in data)
            {
                // Values are written with ToString, and null as empty text.
                var values = properties.Select(p => p.GetValue(row)?.ToString() ?? "");
                sb.AppendLine(string.Join("\t", values));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parse TSV format text and convert to list of row objects
        /// </summary>
        private List<object> ParseTsv(string tsvText)
        {
            // Parses tab-separated text whose first line names properties of the current element
            // type. Lines are split on both CR and LF with empty entries removed, so Windows line
            // endings and blank lines both drop out. Lines whose cell count differs from the
            // header are skipped, unknown columns are ignored and failed conversions leave
            // defaults.
            var result = new List<object>();
            var lines = tsvText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            if (lines.Length < 2) // At least one header row and one data row
                return result;

            var headers = lines[0].Split('\t');
            var type = _viewModel.CurrentDataSource.GetType().GetGenericArguments()[0];
            var propertyMap = type.GetProperties().ToDictionary(p => p.Name, p => p);

            int successCount = 0;
            int errorCount = 0;
            int columnMatchCount = 0;

            for (int lineIdx = 1; lineIdx < lines.Length; lineIdx++)
            {
                var cells = lines[lineIdx].Split('\t');
                // For example, a header of 5 names and a line with 4 cells: the line is skipped.
                if (cells.Length != headers.Length)
                {
                    errorCount++;
                    continue;
                }

                var item = Activator.CreateInstance(type);
                columnMatchCount = 0;

                for (int i = 0; i < headers.Length; i++)
                {
                    var columnName = headers[i];
                    var value = cells[i];

                    if (!propertyMap.ContainsKey(columnName))
                        continue;

                    try
                    {
                        var property = propertyMap[columnName];
                        var convertedValue = ConvertCsvValue(value, property.PropertyType);
                        property.SetValue(item, convertedValue);
                        columnMatchCount++;
                    }
                    catch (Exception)
                    {
                        // ValidateCell will do validation after pasting
                    }
                }

                result.Add(item);
            }

            return result;
        }

        /// <summary>
        /// Escape CSV field (double quote if it contains comma, newline, or quote)
        /// </summary>
        private string EscapeCsvField(string field)
        {
            // Fields with a comma, quote or line break are quoted and inner quotes doubled: a,"b"
            // becomes "a,""b""".
            if (field.Contains(",") || field.Contains("\"") || field.Contains("\n") || field.Contains("\r"))
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }
            return field;
        }

        /// <summary>
        /// Parse CSV line (handle quoted fields)
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            // Splits one CSV line on commas outside quotes; a doubled quote inside quotes yields
            // one quote character. Tracing 1,"a,b","c""d" gives the fields 1, a,b and c"d. An
            // empty line yields one empty field, and a trailing comma adds a final empty field.
            var fields = new List<string>();
            var currentField = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        currentField.Append('"');
                        i++; // Skip next character
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    fields.Add(currentField.ToString());
                    currentField.Clear();
                }
                else
                {
                    currentField.Append(c);
                }
            }

            // The last field has no comma after it, so it is added after the loop.
            fields.Add(currentField.ToString());
            return fields;
        }

        /// <summary>
        /// Convert CSV value to target type
        /// </summary>
        private object ConvertCsvValue(string value, Type targetType)
        {
            // Empty text becomes the type's default: 0 for int and double, false for bool, null
            // for reference types.
            if (string.IsNullOrEmpty(value))
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;

            // Unparsable numbers and booleans become 0, 0.0 or false instead of failing; "abc" for
            // a double gives 0.0.
            if (targetType == typeof(int))
                return int.TryParse(value, out int intVal) ? intVal : 0;

            if (targetType == typeof(double))
                return double.TryParse(value, out double dblVal) ? dblVal : 0.0;

            if (targetType == typeof(bool))
                return bool.TryParse(value, out bool boolVal) ? boolVal : false;

            // Other target types get the text as it is; SetValue then fails unless the property
            // accepts a string, and the callers skip that cell.
            return value;
        }

        /// <summary>
        /// GridRowWrapper list with row numbers
        /// </summary>
        private List<GridRowWrapper> WrapDataWithRowNumbers(List<object> data)
        {
            // Numbers rows from 1 for display and records each row's 0-based source position; the
            // third row gets RowNumber 3 and OriginalIndex 2.
            var result = new List<GridRowWrapper>();
            for (int i = 0; i < data.Count; i++)
            {
                result.Add(new GridRowWrapper
                {
                    RowNumber = i + 1,
                    OriginalIndex = i,
                    OriginalData = data[i]
                });
            }
            return result;
        }

        /// <summary>
        /// Create a new column with DataCell bound to GridRowWrapper
        /// </summary>
        private GridColumn WrapColumnBinding(GridColumn originalColumn)
        {
            // Copies header, editability and width into a new column bound to GridRowWrapper. Text
            // cells read and write the property named by the header through GetProperty and
            // SetProperty; check box cells show a non-bool value as null and store false when set
            // to null. Other cell types keep the original cell and its original binding.
            var headerText = originalColumn.HeaderText;
            var editable = originalColumn.Editable;
            var width = originalColumn.Width;

            var wrappedColumn = new GridColumn
            {
                HeaderText = headerText,
                Editable = editable,
                Width = width
            };

            // Create DataCell corresponding to column type
            if (originalColumn.DataCell is TextBoxCell)
            {
                var propertyName = headerText;

                // The header text doubles as the property name, so columns must be titled exactly
                // like the row type's properties.
                wrappedColumn.DataCell = new TextBoxCell
                {
                    Binding = Binding.Delegate<GridRowWrapper, string>(
                        wrapper => wrapper.GetProperty(propertyName)?.ToString() ?? "",
                        (wrapper, value) => wrapper.SetProperty(propertyName, value)
                    )
                };
            }
            else if (originalColumn.DataCell is CheckBoxCell)
            {
                var propertyName = headerText;
                wrappedColumn.DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<GridRowWrapper, bool?>(
                        wrapper => wrapper.GetProperty(propertyName) as bool?,
                        (wrapper, value) => wrapper.SetProperty(propertyName, value ?? false)
                    )
                };
            }
            else
            {
                // For other types, reuse original DataCell (fallback)
                wrappedColumn.DataCell = originalColumn.DataCell;
            }

            return wrappedColumn;
        }

        private void GridView_ColumnHeaderClick(object sender, GridColumnEventArgs e)
        {
            try
            {
                // Clicking the same header again flips the direction, and a new header starts
                // ascending; the "#" column is not sortable.
                var headerText = e.Column.HeaderText;

                // Do not sort row numbers
                if (headerText == "#") return;

                // Is this the same column?
                if (_currentSortColumn == headerText)
                {
                    // Toggle sort direction
                    _sortAscending = !_sortAscending;
                }
                else
                {
                    // New column
                    _currentSortColumn = headerText;
                    _sortAscending = true;
                }

                // Perform sorting
                SortData(headerText, _sortAscending);

                UpdateStatusLabel($"Sorted by {headerText} ({(_sortAscending ? "Ascending" : "Descending")})");
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Sort error: {ex.Message}");
            }
        }

        private void SortData(string columnName, bool ascending)
        {
            // Sorts only the displayed wrappers; the data source and the source positions are
            // unchanged, so history and the validation cache keep pointing at the same rows. The
            // next filter pass restores source order.
            if (_filteredDataStore == null || _filteredDataStore.Count == 0)
                return;

            // Perform sorting
            // Numbers and texts are not comparable with each other, so in a mixed column the
            // numbers come first.
            var sortedData = _filteredDataStore.OrderBy(wrapper =>
            {
                // Values that parse as numbers are compared as doubles, all others as text; "10",
                // "9", "B2" and "A1" sort ascending to 9, 10, A1, B2.
                var value = wrapper.GetProperty(columnName);
                // Sort as number if it is a numeric value
                if (value != null && double.TryParse(value.ToString(), out double numValue))
                    return numValue as object;
                // Sort as string if not numeric
                return value?.ToString() ?? "" as object;
            }, Comparer<object>.Create((a, b) => a.GetType() == b.GetType() ? Comparer<object>.Default.Compare(a, b) : a is double ? -1 : 1)).ToList();

            // Reversing the whole list puts text before numbers when descending.
            if (!ascending)
            {
                sortedData.Reverse();
            }

            // Update row numbers
            for (int i = 0; i < sortedData.Count; i++)
            {
                // Row numbers follow the new display order.
                sortedData[i].RowNumber = i + 1;
            }

            _filteredDataStore = sortedData;
            _gridView.DataStore = _filteredDataStore;
        }

        private void BulkEditButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Sets one field on all selected rows to a value chosen in BulkEditDialog. Grid
                // positions go through the displayed wrappers, old values are read before each
                // write, and a single BulkEditOperation keeps source positions and old values so
                // the whole edit undoes and redoes at once.
                var selectedRows = _gridView.SelectedRows.ToList();
                if (selectedRows.Count == 0)
                {
                    MessageBox.Show(this, "No rows selected. Please select one or more rows to edit.", MessageBoxType.Information);
                    return;
                }

                var bulkEditForm = new BulkEditDialog(_viewModel.CurrentCategory);
                if (bulkEditForm.ShowModal(this) == DialogResult.Ok)
                {
                    // A dialog closed without a field or value changes nothing.
                    if (bulkEditForm.SelectedField == null || bulkEditForm.NewValue == null)
                        return;

                    var indices = new List<int>();
                    var oldValues = new List<object>();
                    int updatedCount = 0;

                    foreach (var filteredIndex in selectedRows)
                    {
                        // Positions past the displayed store are skipped and not recorded.
                        if (_filteredDataStore != null && filteredIndex < _filteredDataStore.Count)
                        {
                            var wrapper = _filteredDataStore[filteredIndex];
                            var oldValue = wrapper.GetProperty(bulkEditForm.SelectedField);

                            indices.Add(wrapper.OriginalIndex);
                            oldValues.Add(oldValue);

                            wrapper.SetProperty(bulkEditForm.SelectedField, bulkEditForm.NewValue);
                            updatedCount++;
                        }
                    }

                    // Record as bulk edit operation
                    if (indices.Count > 0)
                    {
                        // The callback writes through SetCellValue, which refreshes the view after
                        // each row it changes.
                        var operation = new BulkEditOperation(
                            _viewModel.CurrentCategory,
                            indices.ToArray(),
                            bulkEditForm.SelectedField,
                            oldValues.ToArray(),
                            bulkEditForm.NewValue,
                            (row, col, value) => SetCellValue(row, col, value)
                        );
                        _historyManager.RecordOperation(operation);
                        UpdateUndoRedoButtons();
                    }

                    // Refiltering rebuilds the indexes, so the new value is searchable at once.
                    ApplySearchFilters();
                    _hasUnappliedChanges = true;
                    UpdateSaveButtonState();
                    UpdateStatusLabel($"Bulk edit: {updatedCount} row(s) updated (Field: {bulkEditForm.SelectedField}, Value: {bulkEditForm.NewValue})");

                    MessageBox.Show(this, $"{updatedCount} row(s) updated successfully.\n\nField: {bulkEditForm.SelectedField}\nNew Value: {bulkEditForm.NewValue}", MessageBoxType.Information);
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Bulk edit error: {ex.Message}");
                MessageBox.Show(this, $"Error during bulk edit: {ex.Message}", MessageBoxType.Error);
            }
        }

        private void TypeIdRefButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Picks a Type_ID from the category's catalog for the selected row and records it
                // as an undoable cell edit.
                var category = _viewModel.CurrentCategory;
                var layoutCategories = new[] { "Column", "MainBeam", "SecondaryBeam", "Wall", "Slab", "CantileverBeam", "CantileverSlab", "Brace", "Post" };
                if (!layoutCategories.Contains(category))
                {
                    MessageBox.Show(this, "Type_ID reference is only available in Layout categories.", MessageBoxType.Information);
                    return;
                }

                // Only the row in SelectedRow is changed, even with several rows selected.
                if (_gridView.SelectedRow < 0)
                {
                    MessageBox.Show(this, "Please select a row to set the Type_ID.", MessageBoxType.Information);
                    return;
                }

                // CantileverBeam gets the MainBeam and SecondaryBeam catalogs combined; see
                // GetCatalogDataForCategory.
                var catalogData = GetCatalogDataForCategory(category);
                if (catalogData == null || !catalogData.Any())
                {
                    MessageBox.Show(this, $"No catalog data found for '{category}'.", MessageBoxType.Warning);
                    return;
                }

                var dialog = new TypeIdSelectorDialog(category, catalogData);
                // A null or empty result means nothing was chosen, and the row stays as it is.
                var selectedTypeId = dialog.ShowModal(this);

                if (!string.IsNullOrEmpty(selectedTypeId))
                {
                    // The selection is read again after the modal dialog closes.
                    var filteredIndex = _gridView.SelectedRow;
                    if (_filteredDataStore != null && filteredIndex < _filteredDataStore.Count)
                    {
                        var wrapper = _filteredDataStore[filteredIndex];

                        // Get current value and record history
                        var typeIdProp = wrapper.OriginalData.GetType().GetProperty("Type_ID");
                        if (typeIdProp != null)
                        {
                            // The old value is read by reflection before the write so the history
                            // entry can restore it.
                            var oldValue = typeIdProp.GetValue(wrapper.OriginalData);
                            wrapper.SetProperty("Type_ID", selectedTypeId);

                            // Recorded under the source position, so undo finds the row after
                            // sorting or filtering.
                            var operation = new CellEditOperation(
                                category,
                                wrapper.OriginalIndex,
                                "Type_ID",
                                oldValue,
                                selectedTypeId,
                                (r, c, v) => SetCellValue(r, c, v)
                            );
                            _historyManager.RecordOperation(operation);
                            UpdateUndoRedoButtons();

                            // Only the edited grid row is redrawn; the displayed store and its
                            // order stay as they are.
                            _gridView.ReloadData(filteredIndex);
                            _hasUnappliedChanges = true;
                            UpdateSaveButtonState();
                            UpdateStatusLabel($"Type_ID '{selectedTypeId}' set.");
                        }
                        else
                        {
                            MessageBox.Show(this, "Type_ID property not found.", MessageBoxType.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel($"Type_ID reference error: {ex.Message}");
                MessageBox.Show(this, $"Error: {ex.Message}", MessageBoxType.Error);
            }
        }

        private IEnumerable<object> GetCatalogDataForCategory(string category)
        {
            // Returns the catalog entries a layout category may pick from; a null list gives null,
            // except for CantileverBeam, where a null list counts as empty in the concatenation.
            // Unknown categories give null.
            switch (category)
            {
                case "Column": return _buildingData.Catalog_Column?.Cast<object>();
                case "MainBeam": return _buildingData.Catalog_MainBeam?.Cast<object>();
                case "SecondaryBeam": return _buildingData.Catalog_SecondaryBeam?.Cast<object>();
                case "Wall": return _buildingData.Catalog_Wall?.Cast<object>();
                case "Slab": return _buildingData.Catalog_Slab?.Cast<object>();
                case "CantileverBeam":
                    return (_buildingData.Catalog_MainBeam?.Cast<object>() ?? Enumerable.Empty<object>())
                           .Concat(_buildingData.Catalog_SecondaryBeam?.Cast<object>() ?? Enumerable.Empty<object>());
                case "CantileverSlab": return _buildingData.Catalog_Slab?.Cast<object>();
                case "Brace": return _buildingData.Catalog_Brace?.Cast<object>();
                case "Post": return _buildingData.Catalog_Post?.Cast<object>();
                default: return null;
            }
        }

        /// <summary>
        /// Prompt for apply confirmation on window close
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // base.OnClosing runs first, then the pending-changes prompt may cancel the close. Yes
            // pushes the model; No closes without reverting edits already written into the row
            // objects; Cancel keeps the form open.
            base.OnClosing(e);

            if (_hasUnappliedChanges)
            {
                var result = MessageBox.Show(this,
                    "You have unapplied changes. Do you want to apply them before closing?",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxType.Question,
                    MessageBoxDefaultButton.Default);

                if (result == DialogResult.Yes)
                {
                    // Apply changes and close
                    TriggerModelUpdate();
                }
                else if (result == DialogResult.Cancel)
                {
                    // Cancel closing
                    e.Cancel = true;
                    return;
                }
            }

            // Trigger GH update at final closure (only if there are changes)
            if (_hasUnappliedChanges)
            {
                // The prompt does not clear the flag, so this also runs after Yes and No: Yes
                // triggers the update twice, No once.
                TriggerModelUpdate();
            }

            // Cancels pending validation and disposes the search timer before the form goes away.
            CleanupResources();
        }

        /// <summary>
        /// Resource cleanup
        /// </summary>
        private void CleanupResources()
        {
            // Cancel comes before Dispose so a run that has not started yet sees the cancellation;
            // the fields are nulled so a second call does nothing.
            try
            {
                _validationCts?.Cancel();
                _validationCts?.Dispose();
                _validationCts = null;

                _searchDebounceTimer?.Dispose();
                _searchDebounceTimer = null;
            }
            catch (Exception)
            {
            }
        }
    }
}
