/*
 * Edits a building's floor levels in a grid, working on a private list of rows and writing back to
 * the shared BuildingData only on Apply. Rows load sorted by Distance. After every edit or button
 * action the rows are stacked bottom to top and each Elevation is recomputed as a running sum of
 * Heights, then the grid is rebound. Every change first pushes a deep copy of all rows onto the
 * undo stack, and undo/redo swap whole snapshots. Renaming or deleting a level looks up layout
 * items that use its name and, after a dialog, changes those items in the data at once. Apply
 * validates the rows, converts them to Level objects, stores them and asks the owner component to
 * recompute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Eto.Drawing;
using Grasshopper.Kernel;
using DalviZo.Data;
using DalviZo.Components;

namespace DalviZo.UI
{
    /// <summary>
    /// Editor window for BuildingData.Levels; it reports unsaved changes to its base class through
    /// _isDirty and clears the viewport highlight when it closes.
    /// </summary>
    public class LevelsEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Swapped by UpdateData. Levels is written only in OnApply, but rename and delete cascades
        /// change its layout lists right away.
        /// </summary>
        private DalviZo.Data.BuildingData _data;
        /// <summary>
        /// Used for viewport highlighting, which only works when it is a Comp_D07_LevelsEditor, and
        /// for ExpireSolution after Apply.
        /// </summary>
        private readonly GH_Component _ownerComponent;
        private bool _isDirty;
        /// <summary>
        /// Holds the Name from before the edit, captured in CellEditing and only for column 0. It
        /// is cleared after each CellEdited so a stale name can't trigger a rename cascade.
        /// </summary>
        private string _nameBeforeEdit;
        private GridView _grid;
        private Button _btnAdd, _btnDelete, _btnMoveUp, _btnMoveDown;
        private Button _btnUndo, _btnRedo;
        private Button _btnApply;
        private Label _lblStatus;

        /// <summary>
        /// Working copy shown in the grid. List order is the stacking order that Elevation depends
        /// on. Undo and redo replace the list object, so don't keep references to it or its items
        /// across those calls.
        /// </summary>
        private List<LevelRowItem> _rows = new List<LevelRowItem>();
        /// <summary>
        /// Snapshots are full deep copies of every row. PushUndo clears the redo stack, so a new
        /// edit drops any redo history.
        /// </summary>
        private readonly Stack<List<LevelRowItem>> _undoStack = new Stack<List<LevelRowItem>>();
        private readonly Stack<List<LevelRowItem>> _redoStack = new Stack<List<LevelRowItem>>();

        /// <summary>
        /// LoadFromData must run before BuildUI because BuildUI's RefreshGridView binds _rows.
        /// MarkDirty needs _lblStatus, so nothing may mark the form dirty until BuildUI has run.
        /// </summary>
        public LevelsEditorForm(BuildingData data, GH_Component owner)
        {
            _data = data;
            _ownerComponent = owner;
            SetBaseTitle("Levels Editor — DalviZo");

            MinimumSize = new Size(760, 480);
            Size = new Size(950, 560);
            Resizable = true;

            LoadFromData();
            BuildUI();
        }

        // ---- Data ----

        private void LoadFromData()
        {
            // A null Levels list gives an empty grid. Elevation starts as the stored Distance and
            // is only recomputed from Heights after the first edit.
            _rows = (_data.Levels ?? new List<Level>())
                .OrderBy(l => l.Distance)
                .Select(l => new LevelRowItem(l))
                .ToList();
            _isDirty = false;
            RefreshDirtyTitle();
        }

        /// <summary>
        /// Each row's Elevation is the sum of its own Height and every Height below it. For Heights
        /// 0, 4000 and 3500 it gives 0, 4000 and 7500. Because of this, the first row's Height must
        /// be 0 for the ground level to sit at EL 0.
        /// </summary>
        private void RecalcElevations()
        {
            double cumulative = 0;
            foreach (var row in _rows)
            {
                cumulative += row.Height;
                row.Elevation = cumulative;
            }
        }

        // ---- Undo/Redo ----

        private void PushUndo()
        {
            // Cloning each row keeps the snapshot independent of later in-place edits that the
            // grid bindings make to the live rows.
            _undoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _redoStack.Clear();
            UpdateUndoRedoButtons();
        }

        /// <summary>
        /// The current rows are saved to redo before the undo snapshot is restored, so redo can
        /// return to them. The form is marked dirty even when the result matches the applied data.
        /// </summary>
        private void OnUndo(object sender, EventArgs e)
        {
            if (_undoStack.Count == 0) return;
            // Snapshots never hold reliable Elevations for later use, so they are recomputed after
            // the swap.
            _redoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _rows = _undoStack.Pop();
            RecalcElevations();
            RefreshGridView();
            UpdateUndoRedoButtons();
            MarkDirty();
        }

        private void OnRedo(object sender, EventArgs e)
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _rows = _redoStack.Pop();
            RecalcElevations();
            RefreshGridView();
            UpdateUndoRedoButtons();
            MarkDirty();
        }

        /// <summary>
        /// The null checks let this run before BuildUI has created the buttons.
        /// </summary>
        private void UpdateUndoRedoButtons()
        {
            if (_btnUndo != null) _btnUndo.Enabled = _undoStack.Count > 0;
            if (_btnRedo != null) _btnRedo.Enabled = _redoStack.Count > 0;
        }

        /// <summary>
        /// Depends on _lblStatus, which exists only after BuildUI.
        /// </summary>
        private void MarkDirty()
        {
            _isDirty = true;
            _lblStatus.Text = "Editing — press Apply to commit";
            RefreshDirtyTitle();
        }

        // MbpEditorFormBase gate
        protected override bool HasUnsavedChanges() => _isDirty;

        // Viewport highlight notification
        private void NotifyHighlight(int rowIndex)
        {
            // rowIndex is -1 when nothing is selected. Any other owner type ignores the call.
            if (_ownerComponent is Comp_D07_LevelsEditor comp)
                comp.SetHighlightedIndex(rowIndex);
        }

        // ---- UI ----

        private void BuildUI()
        {
            // Single selection matters because every row operation acts on SelectedRow alone.
            _grid = new GridView { ShowHeader = true, AllowMultipleSelection = false, GridLines = GridLines.Both };

            // Rename detection in CellEditing/CellEdited checks column index 0. Name must stay the
            // first column, or renames will no longer cascade to layout references.
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Name", Width = 70, Editable = true,
                DataCell = new TextBoxCell("Name")
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Label", Width = 80, Editable = true,
                DataCell = new TextBoxCell("Label")
            });

            // Height
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Height (mm)  ※Floor height", Width = 140, Editable = true,
                DataCell = new TextBoxCell("Height")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Height).Convert(
                        v => v.ToString("F0"),
                        s => { double.TryParse(s, out double v); return v; })
                }
            });

            // Elevation (auto)
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "EL (mm)  ※Auto", Width = 150, Editable = false,
                DataCell = new TextBoxCell("Elevation")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Elevation).Convert(
                        v => v.ToString("F0"),
                        _ => 0.0)
                }
            });

            // Top_of_Beam_Offset
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Top_of_Beam_Offset (mm)", Width = 170, Editable = true,
                DataCell = new TextBoxCell("Top_of_Beam_Offset")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Top_of_Beam_Offset).Convert(
                        v => v.ToString("F0"),
                        s => { double.TryParse(s, out double v); return v; })
                }
            });

            // SL_Offset
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "SL_Offset (mm)", Width = 120, Editable = true,
                DataCell = new TextBoxCell("SL_Offset")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.SL_Offset).Convert(
                        v => v.ToString("F0"),
                        s => { double.TryParse(s, out double v); return v; })
                }
            });

            // Slab_On_Beam
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Slab_On_Beam (S造)", Width = 130, Editable = true,
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<object, bool?>(
                        r => ((LevelRowItem)r).Slab_On_Beam,
                        (r, v) => ((LevelRowItem)r).Slab_On_Beam = v ?? false)
                }
            });

            // Fills the grid for the first time now that the columns exist.
            RefreshGridView();

            // Capture old name when editing starts
            _grid.CellEditing += (s2, e2) =>
            {
                // The snapshot is taken as the edit starts, so undo restores the value that was
                // there before the cell changed. Text that can't be parsed in a numeric cell is
                // stored as 0, because TryParse leaves its output at 0 on failure.
                PushUndo(); // before the binding writes the new value
                // The bounds check keeps a header or out-of-range row from being read.
                if (e2.Column == 0 && e2.Row >= 0 && e2.Row < _rows.Count)
                    _nameBeforeEdit = _rows[e2.Row].Name;
                else
                    _nameBeforeEdit = null;
            };

            // A rename counts only when the Name column changed from one non-empty value to
            // another. Clearing a name, or typing the same name again, never triggers a cascade.
            _grid.CellEdited += (s, e) =>
            {
                string oldName = _nameBeforeEdit;
                string newName = e.Row >= 0 && e.Row < _rows.Count ? _rows[e.Row].Name : null;
                bool nameChanged = e.Column == 0 &&
                                   !string.IsNullOrEmpty(oldName) &&
                                   !string.IsNullOrEmpty(newName) &&
                                   oldName != newName;
                // A Height change shifts the Elevation of every row above it, so all rows are
                // recomputed, not just the one edited.
                RecalcElevations();
                RefreshGridView();
                MarkDirty();
                // Sends the current selection to the viewport again after the values change.
                NotifyHighlight(_grid.SelectedRow);
                _nameBeforeEdit = null;

                if (nameChanged)
                {
                    // Looks up layout items in _data that still refer to the old level name.
                    var refs = LayoutReferenceScanner.FindLevelUsages(_data, oldName);
                    if (refs.Count > 0)
                    {
                        // Topmost is cleared while the modal dialog is up so the dialog can come
                        // in front of this form, and restored afterward.
                        Topmost = false;
                        var dlg = new LabelCascadeDialog("Floor name", oldName, newName, refs);
                        var r = dlg.ShowModal(this);
                        Topmost = true;
                        if (r == DialogResult.Yes)
                        {
                            // This rewrites layout references in _data at once and is not part of
                            // the undo stack. Undoing the rename in the grid leaves the layout
                            // items on the new name.
                            LayoutReferenceScanner.ReplaceLevelName(_data, oldName, newName);
                            _lblStatus.Text = $"Updated {refs.Count} layout reference(s): \"{oldName}\" → \"{newName}\"";
                        }
                    }
                }
            };

            // Row selection → highlight in Rhino viewport
            _grid.SelectionChanged += (s, e) =>
            {
                // SelectedRow is -1 with no selection, which passes on as a cleared highlight.
                int row = _grid.SelectedRow;
                NotifyHighlight(row);
            };

            // --- Edit buttons ---
            _btnAdd = new Button { Text = "+ Add Floor", Width = 100 };
            _btnDelete = new Button { Text = "Delete", Width = 70 };
            _btnMoveUp = new Button { Text = "↑", Width = 40 };
            _btnMoveDown = new Button { Text = "↓", Width = 40 };
            // Undo and Redo start disabled because both stacks are empty. UpdateUndoRedoButtons
            // enables them later.
            _btnUndo = new Button { Text = "Undo", Width = 60, Enabled = false };
            _btnRedo = new Button { Text = "Redo", Width = 60, Enabled = false };
            _btnApply = new Button { Text = "Apply", Width = 80 };
            _btnAdd.Click += OnAdd;
            _btnDelete.Click += OnDelete;
            _btnMoveUp.Click += OnMoveUp;
            _btnMoveDown.Click += OnMoveDown;
            _btnUndo.Click += OnUndo;
            _btnRedo.Click += OnRedo;
            _btnApply.Click += OnApply;
            _lblStatus = new Label { Text = "Data loaded", TextColor = Colors.DimGray };

            // The stretching spacer pushes the move and delete buttons to the right edge.
            var topBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(4),
                Items =
                {
                    _btnAdd,
                    new StackLayoutItem(null, true), // spacer
                    _btnMoveUp, _btnMoveDown, _btnDelete
                }
            };

            var bottomBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(4),
                Items =
                {
                    _btnUndo, _btnRedo,
                    new StackLayoutItem(_lblStatus, true), // stretch
                    _btnApply
                }
            };

            var dynLayout = new DynamicLayout
            {
                Padding = new Padding(6),
                Spacing = new Size(0, 4)
            };
            dynLayout.Rows.Add(topBar);
            // YScale gives the grid all the spare vertical space when the window is resized.
            dynLayout.Rows.Add(new DynamicRow(new DynamicControl { Control = _grid, YScale = true }));
            dynLayout.Rows.Add(bottomBar);
            Content = dynLayout;
        }

        /// <summary>
        /// Replacing DataStore with a new list drops the selection, so it is saved and restored.
        /// After the last row is deleted, the old index is out of range and nothing stays selected.
        /// </summary>
        private void RefreshGridView()
        {
            int sel = _grid.SelectedRow;
            _grid.DataStore = _rows.Cast<object>().ToList();
            if (sel >= 0 && sel < _rows.Count)
                _grid.SelectRow(sel);
        }

        // ---- Row operations (push undo before mutate) ----

        private void OnAdd(object sender, EventArgs e)
        {
            // The default Name is the row count plus one. With rows "1", "2", "3", deleting "2"
            // and adding gives another "3", which Apply rejects until it is renamed. The first row
            // gets Height 0 so it passes Apply's reference-level rule, and later rows get 4000.
            PushUndo();
            int n = _rows.Count + 1;
            // Default Height: 0 for first, 4000 for rest
            double defaultH = n == 1 ? 0 : 4000;
            _rows.Add(new LevelRowItem
            {
                Name = $"{n}",
                Label = n == 1 ? "1FL" : $"{n}FL",
                Height = defaultH
            });
            RecalcElevations();
            RefreshGridView();
            // Selects the new row, which is always last.
            _grid.SelectRow(_rows.Count - 1);
            MarkDirty();
        }

        private void OnDelete(object sender, EventArgs e)
        {
            // Returns without doing anything when no row is selected.
            int idx = _grid.SelectedRow;
            if (idx < 0 || idx >= _rows.Count) return;
            var level = _rows[idx];

            // Without data there is nothing to scan, so the dialog gets an empty reference list.
            var refs = _data != null
                ? LayoutReferenceScanner.FindLevelUsages(_data, level.Name)
                : new List<LayoutReferenceScanner.LayoutRef>();

            Topmost = false;
            var dlg = new DeleteCascadeDialog("Floor", level.Name, refs);
            var result = dlg.ShowModal(this);
            Topmost = true;

            // The dialog comes before PushUndo, so cancelling leaves no undo step behind.
            if (result == DialogResult.Cancel) return;

            PushUndo();
            _rows.RemoveAt(idx);
            RecalcElevations();
            RefreshGridView();
            MarkDirty();

            // If Yes, remove dependents from _data directly (not just _rows)
            if (result == DialogResult.Yes && refs.Count > 0)
            {
                // Only a Yes with references removes layout items. Any other non-Cancel result
                // deletes just the row. These removals hit _data directly and undo does not
                // restore them.
                RemoveLevelRefsFromData(refs);
                _lblStatus.Text = $"Deleted floor \"{level.Name}\" and {refs.Count} related layout item(s).";
            }
            else
            {
                _lblStatus.Text = $"Deleted floor \"{level.Name}\".";
            }
        }

        /// <summary>
        /// Each reference's Category picks the layout list it is removed from. An unknown category,
        /// a missing list, or an Item of the wrong type (the as cast gives null) removes nothing.
        /// </summary>
        private void RemoveLevelRefsFromData(List<LayoutReferenceScanner.LayoutRef> refs)
        {
            if (_data == null) return;
            foreach (var r in refs)
            {
                switch (r.Category)
                {
                    case "Column":     _data.Layout_Column?.Remove(r.Item as DalviZo.Data.LayoutColumn); break;
                    case "Post":       _data.Layout_Post?.Remove(r.Item as DalviZo.Data.LayoutPost); break;
                    case "MainBeam":   _data.Layout_MainBeam?.Remove(r.Item as DalviZo.Data.LayoutMainBeam); break;
                    case "SecondaryBeam": _data.Layout_SecondaryBeam?.Remove(r.Item as DalviZo.Data.LayoutSecondaryBeam); break;
                    case "TertiaryBeam": _data.Layout_TertiaryBeam?.Remove(r.Item as DalviZo.Data.LayoutTertiaryBeam); break;
                    case "Slab":       _data.Layout_Slab?.Remove(r.Item as DalviZo.Data.LayoutSlab); break;
                    case "CantileverSlab": _data.Layout_CantileverSlab?.Remove(r.Item as DalviZo.Data.LayoutCantileverSlab); break;
                    case "Wall":       _data.Layout_Wall?.Remove(r.Item as DalviZo.Data.LayoutWall); break;
                    case "Brace":      _data.Layout_Brace?.Remove(r.Item as DalviZo.Data.LayoutBrace); break;
                    case "CantileverBeam": _data.Layout_CantileverBeam?.Remove(r.Item as DalviZo.Data.LayoutCantileverBeam); break;
                }
            }
        }

        /// <summary>
        /// The first row can't move up. Swapping rows changes Elevations, because they are running
        /// sums. Moving the row at index 1 up puts its Height at the bottom, and Apply then refuses
        /// it unless that Height is 0.
        /// </summary>
        private void OnMoveUp(object sender, EventArgs e)
        {
            int idx = _grid.SelectedRow;
            if (idx <= 0 || idx >= _rows.Count) return;
            PushUndo();
            var item = _rows[idx];
            _rows[idx] = _rows[idx - 1];
            _rows[idx - 1] = item;
            RecalcElevations();
            RefreshGridView();
            _grid.SelectRow(idx - 1);
            MarkDirty();
        }

        /// <summary>
        /// The last row can't move down.
        /// </summary>
        private void OnMoveDown(object sender, EventArgs e)
        {
            int idx = _grid.SelectedRow;
            if (idx < 0 || idx >= _rows.Count - 1) return;
            PushUndo();
            var item = _rows[idx];
            _rows[idx] = _rows[idx + 1];
            _rows[idx + 1] = item;
            RecalcElevations();
            RefreshGridView();
            _grid.SelectRow(idx + 1);
            MarkDirty();
        }

        // ---- Apply ----

        private void OnApply(object sender, EventArgs e)
        {
            // Errors block Apply outright. Warnings only ask for confirmation.
            var errors = new List<string>();
            var warnings = new List<string>();

            // Per-row validation
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (string.IsNullOrWhiteSpace(row.Name))
                    errors.Add($"Row {i + 1}: Name is empty.");
                if (string.IsNullOrWhiteSpace(row.Label))
                    errors.Add($"Row {i + 1}: Label is empty.");
                // A Height of 0 is allowed on any row, and it places that level at the same
                // Elevation as the one below.
                if (row.Height < 0)
                    errors.Add($"Row {i + 1}: Height must be 0 or greater.");
            }

            // Duplicate key check
            var dupNames = _rows.GroupBy(r => r.Name.Trim()).Where(g => g.Count() > 1).Select(g => g.Key);
            // Names are compared after Trim, so "2F" and "2F " count as duplicates. Labels are
            // checked the same way below.
            foreach (var d in dupNames) errors.Add($"Name '{d}' is duplicated.");
            var dupLabels = _rows.GroupBy(r => r.Label.Trim()).Where(g => g.Count() > 1).Select(g => g.Key);
            foreach (var d in dupLabels) errors.Add($"Label '{d}' is duplicated.");

            // Reference-frame check: first row must have Height = 0
            if (_rows.Count > 0 && _rows[0].Height != 0)
                errors.Add($"First floor ({_rows[0].Name}) Height must be 0 (EL=0 is the reference point).");

            // Minimum count warning
            if (_rows.Count < 2)
                warnings.Add("Fewer than 2 floors defined. At least 2 floors are required for structural analysis.");

            // Height checks (non-first rows)
            foreach (var row in _rows.Skip(1).Where(r => r.Height > 0 && r.Height < 1000))
                warnings.Add($"'{row.Name}' Height={row.Height:F0}mm is very small. Please check the unit.");
            // The small-Height warning covers only values strictly between 0 and 1000, so a 0
            // Height above the first floor passes without comment.
            foreach (var row in _rows.Skip(1).Where(r => r.Height > 20000))
                warnings.Add($"'{row.Name}' Height={row.Height:F0}mm exceeds 20,000mm. Please verify the value.");

            // Offset advisories (not blocking)
            foreach (var row in _rows)
            {
                // Offsets are expected to be zero or negative relative to FL. A positive value
                // only warns. The absolute-size checks below are separate, so one row can trigger
                // both.
                if (row.Top_of_Beam_Offset > 0)
                    warnings.Add($"'{row.Name}' Top_of_Beam_Offset={row.Top_of_Beam_Offset:F0}mm is positive. Beam top is normally at or below FL (≤0).");
                if (row.SL_Offset > 0)
                    warnings.Add($"'{row.Name}' SL_Offset={row.SL_Offset:F0}mm is positive. SL is normally at or below FL (≤0).");
                if (Math.Abs(row.Top_of_Beam_Offset) > 2000)
                    warnings.Add($"'{row.Name}' Top_of_Beam_Offset absolute value exceeds 2,000mm. Please check the unit.");
                if (Math.Abs(row.SL_Offset) > 500)
                    warnings.Add($"'{row.Name}' SL_Offset absolute value exceeds 500mm. Please check the unit.");
            }

            // Report errors first
            if (errors.Count > 0)
            {
                // Errors are reported and Apply stops before the warnings are shown.
                Topmost = false;
                MessageBox.Show(this,
                    "[Error]\n" + string.Join("\n", errors),
                    "Input Error", MessageBoxType.Error);
                Topmost = true;
                return;
            }

            // Confirm warnings
            if (warnings.Count > 0)
            {
                Topmost = false;
                // Any answer other than Yes, including closing the box, cancels the Apply.
                var result = MessageBox.Show(this,
                    "[Warning]\n" + string.Join("\n", warnings) + "\n\nApply anyway?",
                    "Confirm", MessageBoxButtons.YesNo, MessageBoxType.Warning,
                    MessageBoxDefaultButton.Default);
                Topmost = true;
                if (result != DialogResult.Yes) return;
            }

            // ToLevel does not copy Elevation. The levels are passed in row order to
            // MB_ExcelReader.AccumulateLevelDistances before they are stored.
            var levels = _rows.Select(r => r.ToLevel()).ToList();
            DalviZo.Core.MB_ExcelReader.AccumulateLevelDistances(levels);
            // Replaces the whole Levels list. The undo history stays, and the form is no longer
            // dirty.
            _data.Levels = levels;
            // Makes Grasshopper recompute the owner component so the new levels reach its outputs.
            _ownerComponent.ExpireSolution(true);
            _isDirty = false;
            _lblStatus.Text = $"Applied ({_rows.Count} floors)";
            RefreshDirtyTitle();
        }

        // MbpEditorFormBase: clear highlight on close
        protected override void OnEditorClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Passes -1, the same index used for an empty selection.
            NotifyHighlight(-1);
        }

        /// <summary>
        /// Reloads from new data and drops any unapplied edits without asking. Undo history is
        /// cleared because its snapshots belong to the old data.
        /// </summary>
        public void UpdateData(BuildingData data)
        {
            _data = data;
            LoadFromData();
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoButtons();
            // LoadFromData does not rebind the grid, so this call is what shows the reloaded rows.
            RefreshGridView();
            _lblStatus.Text = "Data updated";
        }

        // ---- Row item for grid binding ----

        private class LevelRowItem
        {
            /// <summary>
            /// Name and Label default to "" so the Trim calls in Apply's duplicate check have a
            /// string to work on.
            /// </summary>
            public string Name { get; set; } = "";
            public string Label { get; set; } = "";
            public double Height { get; set; }
            /// <summary>
            /// Display only: the grid column is read-only and ToLevel leaves it out.
            /// </summary>
            public double Elevation { get; set; }
            public double Top_of_Beam_Offset { get; set; }
            public double SL_Offset { get; set; }
            public bool Slab_On_Beam { get; set; }

            public LevelRowItem() { }

            /// <summary>
            /// Null names and labels from the data become "".
            /// </summary>
            public LevelRowItem(Level l)
            {
                Name = l.Name ?? "";
                Label = l.Label ?? "";
                Height = l.Height;
                Elevation = l.Distance;
                Top_of_Beam_Offset = l.Top_of_Beam_Offset;
                SL_Offset = l.SL_Offset;
                Slab_On_Beam = l.Slab_On_Beam;
            }

            /// <summary>
            /// Every property is a value type or a string, so a field-by-field copy is fully
            /// independent of the original.
            /// </summary>
            public LevelRowItem Clone() => new LevelRowItem
            {
                Name = Name, Label = Label, Height = Height, Elevation = Elevation,
                Top_of_Beam_Offset = Top_of_Beam_Offset, SL_Offset = SL_Offset,
                Slab_On_Beam = Slab_On_Beam
            };

            public Level ToLevel() => new Level
            {
                Name = Name, Label = Label, Height = Height,
                Top_of_Beam_Offset = Top_of_Beam_Offset, SL_Offset = SL_Offset,
                Slab_On_Beam = Slab_On_Beam
            };
        }
    }
}
