/*
 * Builds an Eto form that edits a building's metadata, level list and grid lines, writes the
 * result back into the shared BuildingData and re-solves the owning Grasshopper component. Level
 * and grid edits are held in row copies (LevelRowItem, GridRowItem), each with its own clone-based
 * undo/redo stacks. They replace _data.Levels or _data.Grids only when that tab's Apply passes
 * validation. Metadata inputs are generated by reflection from BuildingMetadata's public
 * read/write properties, written straight into _data.Metadata on Apply, and undone through JSON
 * snapshots taken at each Apply. Renaming or deleting a level or grid can, after a confirmation
 * dialog, call LayoutReferenceScanner or remove layout items on _data at once, ahead of Apply. The
 * constructor and UpdateData rebuild every tab from the data, and UpdateData keeps the histories
 * only when the same data object comes back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Data;
using Newtonsoft.Json;

namespace DalviZo.UI
{
    /// <summary>
    /// GUI editor for Building_Metadata, the grid system and the level system
    /// of a building, opened from its owning Grasshopper component.
    /// </summary>
    public class BuildingFrameEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Shared data edited in place. It is swapped by UpdateData, and its Metadata object is
        /// replaced by metadata undo/redo. The constructor and UpdateData keep Metadata non-null.
        /// </summary>
        private DalviZo.Data.BuildingData _data;
        /// <summary>
        /// ExpireSolution(true) is called on it after every Apply and every metadata undo/redo. It
        /// is not null-checked here, so a null owner only fails when one of those runs.
        /// </summary>
        private readonly GH_Component _ownerComponent;

        // --- Layout widgets ---
        private TabControl _tabControl;
        private GridView _levelsGrid;
        private GridView _gridsGrid;
        private Button _undoButton;
        private Button _redoButton;
        private Label _statusLabel;
        private Button _applyButton;

        // --- Per-tab edit state ---

        // Building_Metadata: one control per property
        private readonly Dictionary<string, Control> _metaFields = new Dictionary<string, Control>();

        // Levels tab
        private List<LevelRowItem> _levelRows = new List<LevelRowItem>();
        /// <summary>
        /// Each entry is a whole list of cloned rows. Later edits to the live rows therefore cannot
        /// change a stored snapshot, and undo can install the popped list directly as _levelRows.
        /// </summary>
        private readonly Stack<List<LevelRowItem>> _levelUndo = new Stack<List<LevelRowItem>>();
        private readonly Stack<List<LevelRowItem>> _levelRedo = new Stack<List<LevelRowItem>>();
        /// <summary>
        /// Name of the row whose Name cell (column 0) is being edited, captured in CellEditing. It
        /// is null for every other column and is reset after CellEdited.
        /// </summary>
        private string _levelNameBeforeEdit;
        /// <summary>
        /// Set by any buffered level change and cleared by a successful ApplyLevels or a reload
        /// from data. It feeds HasUnsavedChanges.
        /// </summary>
        private bool _levelsDirty;

        // Grids tab
        private List<GridRowItem> _gridRows = new List<GridRowItem>();
        /// <summary>
        /// Same clone-list scheme as the level history, applied to grid rows.
        /// </summary>
        private readonly Stack<List<GridRowItem>> _gridUndo = new Stack<List<GridRowItem>>();
        private readonly Stack<List<GridRowItem>> _gridRedo = new Stack<List<GridRowItem>>();
        /// <summary>
        /// Label of the grid row whose Label cell (column 1) is being edited. It is null otherwise.
        /// </summary>
        private string _gridLabelBeforeEdit;
        /// <summary>
        /// Grid counterpart of _levelsDirty, cleared by ApplyGrids or LoadGridsFromData.
        /// </summary>
        private bool _gridsDirty;

        // Building Info tab undo/redo uses JSON snapshots of the metadata
        private readonly Stack<string> _metaUndo = new Stack<string>();
        /// <summary>
        /// Filled only by metadata undo and emptied by each new Building Info Apply, so a redo
        /// cannot cross a newer Apply.
        /// </summary>
        private readonly Stack<string> _metaRedo = new Stack<string>();

        /// <summary>
        /// The owner component is stored without a null check, but data must be non-null.
        /// </summary>
        public BuildingFrameEditorForm(DalviZo.Data.BuildingData data, GH_Component ownerComponent)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            // A fresh metadata object is created when there is none, because BuildBuildingInfoTab
            // reads property values from it while building the inputs.
            if (_data.Metadata == null)
            {
                _data.Metadata = new DalviZo.Data.BuildingMetadata();
            }
            _ownerComponent = ownerComponent;

            // The UI is built first because the Load methods fill _metaFields and the grids that
            // InitializeUI creates.
            InitializeUI();
            LoadMetadataFields();
            LoadLevelsFromData();
            LoadGridsFromData();
        }

        /// <summary>Update a reused editor instance for the latest component solution data.</summary>
        public void UpdateData(DalviZo.Data.BuildingData data)
        {
            // Replacement is decided by reference identity, not by content. An equal but distinct
            // object still clears every history.
            bool replaced = !ReferenceEquals(data, _data);
            _data = data;
            if (_data.Metadata == null)
            {
                _data.Metadata = new DalviZo.Data.BuildingMetadata();
            }

            // Reloading discards any unapplied row edits in the Levels and Grids tabs and resets
            // both dirty flags.
            LoadMetadataFields();
            LoadLevelsFromData();
            LoadGridsFromData();

            // Histories are cleared when the data object is replaced, because their snapshots describe
            // the previous one and must not be restored onto the new one. The same object handed
            // back by the editor's own Apply re-solve keeps them.
            if (replaced)
            {
                _levelUndo.Clear();
                _levelRedo.Clear();
                _gridUndo.Clear();
                _gridRedo.Clear();
                _metaUndo.Clear();
                _metaRedo.Clear();
            }
            // Called after the clears so the buttons reflect the emptied stacks for the tab that
            // is currently shown.
            UpdateUndoRedoButtons();
            RefreshDirtyTitle();
        }

        // ====================================================================
        // UI construction (TabControl + Apply row)
        // ====================================================================
        private void InitializeUI()
        {
            SetBaseTitle("Building Frame Editor (v5.0.1)");
            ClientSize = new Size(900, 600);
            MinimumSize = new Size(720, 480);
            Resizable = true;

            // Page order fixes the indices 0, 1 and 2 that OnApplyClick, OnUndoClick, OnRedoClick
            // and UpdateUndoRedoButtons switch on. Reordering pages requires changing those
            // switches as well.
            _tabControl = new TabControl();
            _tabControl.Pages.Add(new TabPage { Text = "Building Info", Content = BuildBuildingInfoTab() });
            _tabControl.Pages.Add(new TabPage { Text = "Levels", Content = BuildLevelsTab() });
            _tabControl.Pages.Add(new TabPage { Text = "Grids", Content = BuildGridsTab() });
            // Each tab has its own stacks, so the button states are recomputed whenever the
            // visible tab changes.
            _tabControl.SelectedIndexChanged += (s, e) => UpdateUndoRedoButtons();

            _statusLabel = new Label { Text = "Ready", VerticalAlignment = VerticalAlignment.Center };
            _undoButton = new Button { Text = "↩ Undo", Width = 80, Enabled = false };
            _undoButton.Click += (s, e) => OnUndoClick();
            _redoButton = new Button { Text = "↪ Redo", Width = 80, Enabled = false };
            _redoButton.Click += (s, e) => OnRedoClick();
            _applyButton = new Button { Text = "Apply Active Tab", Width = 160 };
            _applyButton.Click += (s, e) => OnApplyClick();

            var buttonRow = new TableLayout
            {
                Padding = new Padding(6, 4),
                Spacing = new Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_statusLabel, true),
                        _undoButton,
                        _redoButton,
                        _applyButton
                    )
                }
            };

            var root = new DynamicLayout();
            root.Add(_tabControl, true, true);
            root.Add(buttonRow, false, false);
            Content = root;

            KeyDown += (s, e) =>
            {
                // Only Ctrl combinations are handled. Ctrl+Z, Ctrl+Y and Ctrl+S act on the
                // selected tab exactly like the Undo, Redo and Apply buttons; other keys pass
                // through unhandled.
                if (!e.Modifiers.HasFlag(Keys.Control)) return;
                if (e.Key == Keys.Z) { OnUndoClick(); e.Handled = true; }
                else if (e.Key == Keys.Y) { OnRedoClick(); e.Handled = true; }
                else if (e.Key == Keys.S) { OnApplyClick(); e.Handled = true; }
            };
        }

        // ====================================================================
        // Tab: Building Info (Building_Metadata sheet)
        // ====================================================================
        private Control BuildBuildingInfoTab()
        {
            var layout = new DynamicLayout
            {
                Spacing = new Size(2, 4),
                Padding = new Padding(8)
            };
            layout.BeginVertical();

            var header = new Label
            {
                Text = "Project metadata (Building_Metadata sheet, 20 fields incl. v5.5.0 Design_Phase)",
                Font = new Font(SystemFont.Bold, 10),
                TextColor = Colors.DarkBlue
            };
            layout.Add(header);
            layout.AddSpace();

            // The input list comes from reflection, so adding a public read/write property to
            // BuildingMetadata adds a row here without further code, provided its type is handled
            // by BuildInput.
            var props = typeof(DalviZo.Data.BuildingMetadata).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .ToList();

            foreach (var p in props)
            {
                var control = BuildInput(p, _data.Metadata);
                // Properties of unsupported types get no control. They are never put in
                // _metaFields and are therefore never reloaded or written back.
                if (control == null) continue;
                _metaFields[p.Name] = control;

                layout.AddSeparateRow(
                    new Label { Text = p.Name + ":", Width = 180, VerticalAlignment = VerticalAlignment.Center },
                    control
                );
            }

            layout.EndVertical();
            return new Scrollable { Content = layout, ExpandContentWidth = true };
        }

        /// <summary>Populate Eto controls in _metaFields from the current _data.Metadata.</summary>
        private void LoadMetadataFields()
        {
            // Works only over the controls recorded in _metaFields, which is filled once in
            // BuildBuildingInfoTab. It fills them from whatever object _data.Metadata currently
            // is, including one restored by undo.
            var meta = _data.Metadata;
            foreach (var kv in _metaFields)
            {
                var p = typeof(DalviZo.Data.BuildingMetadata).GetProperty(kv.Key);
                if (p == null) continue;
                var value = p.GetValue(meta);

                switch (kv.Value)
                {
                    case TextBox tb:
                        if (p.PropertyType == typeof(double))
                        {
                            // The invariant "0.###" format keeps at most three decimals and drops
                            // trailing zeros. For example, 3.14159 shows as "3.142" and 2.0 as
                            // "2".
                            tb.Text = ((double)(value ?? 0.0)).ToString("0.###", CultureInfo.InvariantCulture);
                        }
                        else if (p.PropertyType == typeof(int))
                        {
                            tb.Text = (value ?? 0).ToString();
                        }
                        else
                        {
                            tb.Text = (string)value ?? "";
                        }
                        break;
                    case DropDown dd:
                        string strVal = (string)value ?? "";
                        bool found = dd.Items.Cast<ListItem>().Any(it => it.Key == strVal);
                        // A stored value that is not among the items falls back to the first item.
                        // The control then shows a value that differs from the data until the next
                        // Apply writes it.
                        dd.SelectedKey = found ? strVal : (dd.Items.Count > 0 ? dd.Items[0].Key : "");
                        break;
                    case CheckBox cb:
                        // A null boxed value casts to a null bool? and shows as unchecked.
                        cb.Checked = (bool?)value ?? false;
                        break;
                }
            }
        }

        // ====================================================================
        // Tab: Levels (GridView with embedded Height editing + ↑↓ Add/Delete)
        // ====================================================================
        private Control BuildLevelsTab()
        {
            _levelsGrid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Both
            };

            // Name must stay column 0, because CellEditing and CellEdited identify a rename by
            // e.Column == 0.
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Name",
                Width = 70,
                Editable = true,
                DataCell = new TextBoxCell("Name")
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Label",
                Width = 80,
                Editable = true,
                DataCell = new TextBoxCell("Label")
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Height (mm)",
                Width = 120,
                Editable = true,
                DataCell = new TextBoxCell("Height")
                {
                    // Bind the value through a string<->double converter.
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Height)
                            .Convert<string>(v => v.ToString("F0"), s =>
                            {
                                // This parse uses the current culture. Text that does not parse
                                // leaves v at 0, so a bad entry becomes a Height of 0 rather than
                                // an error.
                                double.TryParse(s, out var v);
                                return v;
                            })
                }
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "EL (mm) ※Auto",
                Width = 130,
                Editable = false,
                DataCell = new TextBoxCell("Elevation")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Elevation)
                            .Convert<string>(v => v.ToString("F0"), _ => 0.0)
                }
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Top_of_Beam_Offset",
                Width = 160,
                Editable = true,
                DataCell = new TextBoxCell("Top_of_Beam_Offset")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.Top_of_Beam_Offset)
                            .Convert<string>(v => v.ToString("F0"), s =>
                            {
                                // Same current-culture parse as Height: unparseable text becomes
                                // 0.
                                double.TryParse(s, out var v);
                                return v;
                            })
                }
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "SL_Offset (mm)",
                Width = 120,
                Editable = true,
                DataCell = new TextBoxCell("SL_Offset")
                {
                    Binding = Binding.Property<LevelRowItem, double>(r => r.SL_Offset)
                            .Convert<string>(v => v.ToString("F0"), s =>
                            {
                                // Unparseable SL_Offset text likewise becomes 0.
                                double.TryParse(s, out var v);
                                return v;
                            })
                }
            });
            _levelsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Slab_On_Beam (S造)",
                Width = 130,
                Editable = true,
                DataCell = new CheckBoxCell
                {
                    Binding = Binding.Delegate<object, bool?>(
                        r => ((LevelRowItem)r).Slab_On_Beam,
                        (r, v) => ((LevelRowItem)r).Slab_On_Beam = v ?? false)
                }
            });

            _levelsGrid.CellEditing += (s, e) =>
            {
                // The snapshot is taken for every column at the start of an edit, and it also
                // clears the redo stack.
                PushLevelUndo(); // before the binding writes the new value
                if (e.Column == 0 && e.Row >= 0 && e.Row < _levelRows.Count)
                    _levelNameBeforeEdit = _levelRows[e.Row].Name;
                else
                    _levelNameBeforeEdit = null;
            };
            _levelsGrid.CellEdited += (s, e) =>
            {
                var oldName = _levelNameBeforeEdit;
                // The row is read after the binding has written, so newName is the committed
                // value. An out-of-range row gives null, which suppresses the cascade.
                var newName = e.Row >= 0 && e.Row < _levelRows.Count ? _levelRows[e.Row].Name : null;
                // A rename counts only in the Name column and only when both names are non-empty
                // and differ. Clearing a name never triggers the cascade.
                bool nameChanged = e.Column == 0
                                && !string.IsNullOrEmpty(oldName)
                                && !string.IsNullOrEmpty(newName)
                                && oldName != newName;

                // Every committed cell edit, whatever the column, has pushed an undo snapshot when it
                // started, recomputes elevations and marks the tab dirty. The data itself is not
                // touched until Apply.
                RecalcElevations();
                RefreshLevelsGrid();
                MarkLevelsDirty();
                _levelNameBeforeEdit = null;

                if (nameChanged)
                {
                    // References are looked up by the old name in _data, not in the buffered rows.
                    // Until Apply, _data still carries the applied levels.
                    var refs = LayoutReferenceScanner.FindLevelUsages(_data, oldName);
                    if (refs.Count > 0)
                    {
                        // Topmost is dropped while the modal dialog is open so it can show above
                        // the editor, then restored once the dialog closes.
                        Topmost = false;
                        var dlg = new LabelCascadeDialog("Floor name", oldName, newName, refs);
                        var choice = dlg.ShowModal(this);
                        Topmost = true;

                        if (choice == DialogResult.Yes)
                        {
                            // The layout references in _data are rewritten immediately, while the
                            // level row's own rename waits for Apply. Level undo restores only the
                            // rows, not these references.
                            LayoutReferenceScanner.ReplaceLevelName(_data, oldName, newName);
                            _statusLabel.Text = $"Updated {refs.Count} layout reference(s): \"{oldName}\" → \"{newName}\"";
                        }
                    }
                }
            };

            var addButton = new Button { Text = "+ Add Floor", Width = 100 };
            var deleteButton = new Button { Text = "Delete", Width = 70 };
            var upButton = new Button { Text = "↑", Width = 40 };
            var downButton = new Button { Text = "↓", Width = 40 };

            addButton.Click += (s, e) => OnLevelAdd();
            deleteButton.Click += (s, e) => OnLevelDelete();
            upButton.Click += (s, e) => OnLevelMoveUp();
            downButton.Click += (s, e) => OnLevelMoveDown();

            var buttonRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(4),
                Items = {
                    addButton,
                    new StackLayoutItem(null, expand: true),
                    upButton, downButton, deleteButton
                }
            };

            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(0, 4) };
            layout.Rows.Add(buttonRow);
            layout.Rows.Add(new DynamicRow(new DynamicControl { Control = _levelsGrid, YScale = true }));
            return layout;
        }

        private void LoadLevelsFromData()
        {
            // Levels are shown sorted by their stored Distance. A null list shows as an empty
            // grid.
            _levelRows = (_data.Levels ?? new List<DalviZo.Data.Level>())
                .OrderBy(l => l.Distance)
                .Select(l => new LevelRowItem(l))
                .ToList();
            // A reload matches the data, so it is not dirty. The elevations shown come from the
            // stored Distance and are not recomputed here.
            _levelsDirty = false;
            RefreshLevelsGrid();
        }

        private void RefreshLevelsGrid()
        {
            // The selection index is captured before DataStore is replaced and reapplied only if
            // it is still in range, for example after a delete of the last row.
            int selected = _levelsGrid?.SelectedRow ?? -1;
            if (_levelsGrid != null)
            {
                // A new list is assigned on every refresh so the grid rebinds to the current rows,
                // including after undo has replaced _levelRows.
                _levelsGrid.DataStore = _levelRows.Cast<object>().ToList();
                if (selected >= 0 && selected < _levelRows.Count) _levelsGrid.SelectRow(selected);
            }
        }

        /// <summary>
        /// Elevation is the running sum of Height in row order. With heights 0, 4000 and 3500, the
        /// elevations are 0, 4000 and 7500, so the first row's Height acts as the base offset.
        /// </summary>
        private void RecalcElevations()
        {
            double cumulative = 0.0;
            foreach (var r in _levelRows)
            {
                cumulative += r.Height;
                r.Elevation = cumulative;
            }
        }

        // ====================================================================
        // Tab: Grids
        // ====================================================================
        private Control BuildGridsTab()
        {
            _gridsGrid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Both
            };

            // Axis is column 0 and Label is column 1. The rename detection in CellEditing and
            // CellEdited depends on Label staying at index 1.
            _gridsGrid.Columns.Add(new GridColumn { HeaderText = "Axis", Width = 60, Editable = true, DataCell = new TextBoxCell("Axis") });
            _gridsGrid.Columns.Add(new GridColumn { HeaderText = "Label", Width = 80, Editable = true, DataCell = new TextBoxCell("Label") });
            _gridsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Span (mm)",
                Width = 110,
                Editable = true,
                DataCell = new TextBoxCell("Span")
                {
                    Binding = Binding.Property<GridRowItem, double>(r => r.Span)
                            .Convert<string>(v => v.ToString("F0"), s =>
                            {
                                // Current-culture parse: unparseable Span text becomes 0.
                                double.TryParse(s, out var v);
                                return v;
                            })
                }
            });
            _gridsGrid.Columns.Add(new GridColumn
            {
                HeaderText = "Distance (mm) ※Auto",
                Width = 160,
                Editable = false,
                DataCell = new TextBoxCell("Distance")
                {
                    Binding = Binding.Property<GridRowItem, double>(r => r.Distance)
                            .Convert<string>(v => v.ToString("F0"), _ => 0.0)
                }
            });

            _gridsGrid.CellEditing += (s, e) =>
            {
                // As on the Levels tab, every edit start clones the rows and clears the grid redo
                // stack.
                PushGridUndo(); // before the binding writes the new value
                if (e.Column == 1 && e.Row >= 0 && e.Row < _gridRows.Count)
                    _gridLabelBeforeEdit = _gridRows[e.Row].Label;
                else
                    _gridLabelBeforeEdit = null;
            };
            _gridsGrid.CellEdited += (s, e) =>
            {
                var oldLabel = _gridLabelBeforeEdit;
                var newLabel = e.Row >= 0 && e.Row < _gridRows.Count ? _gridRows[e.Row].Label : null;
                // Only a change in the Label column, with both labels non-empty, is treated as a
                // rename.
                bool labelChanged = e.Column == 1
                                 && !string.IsNullOrEmpty(oldLabel)
                                 && !string.IsNullOrEmpty(newLabel)
                                 && oldLabel != newLabel;

                RecalcDistances();
                RefreshGridsGrid();
                MarkGridsDirty();
                _gridLabelBeforeEdit = null;

                if (labelChanged)
                {
                    // Usages are searched in _data by the old label. A Yes answer rewrites them at
                    // once, ahead of the grid Apply.
                    var refs = LayoutReferenceScanner.FindGridUsages(_data, oldLabel);
                    if (refs.Count > 0)
                    {
                        Topmost = false;
                        var dlg = new LabelCascadeDialog("Grid label", oldLabel, newLabel, refs);
                        var choice = dlg.ShowModal(this);
                        Topmost = true;

                        if (choice == DialogResult.Yes)
                        {
                            // This change to _data is outside the grid undo history, which covers
                            // rows only.
                            LayoutReferenceScanner.ReplaceGridLabel(_data, oldLabel, newLabel);
                            _statusLabel.Text = $"Updated {refs.Count} layout reference(s): \"{oldLabel}\" → \"{newLabel}\"";
                        }
                    }
                }
            };

            var addXButton = new Button { Text = "+ X Grid", Width = 100 };
            var addYButton = new Button { Text = "+ Y Grid", Width = 100 };
            var deleteButton = new Button { Text = "Delete", Width = 70 };
            var upButton = new Button { Text = "↑", Width = 40 };
            var downButton = new Button { Text = "↓", Width = 40 };

            // Both buttons share OnGridAdd, which places the new row after the last row of that
            // axis.
            addXButton.Click += (s, e) => OnGridAdd("X");
            addYButton.Click += (s, e) => OnGridAdd("Y");
            deleteButton.Click += (s, e) => OnGridDelete();
            upButton.Click += (s, e) => OnGridMoveUp();
            downButton.Click += (s, e) => OnGridMoveDown();

            var buttonRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(4),
                Items = {
                    addXButton, addYButton,
                    new StackLayoutItem(null, expand: true),
                    upButton, downButton, deleteButton
                }
            };

            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(0, 4) };
            layout.Rows.Add(buttonRow);
            layout.Rows.Add(new DynamicRow(new DynamicControl { Control = _gridsGrid, YScale = true }));
            return layout;
        }

        private void LoadGridsFromData()
        {
            // Grids keep their stored order without sorting, and a null list gives no rows.
            _gridRows = (_data.Grids ?? new List<DalviZo.Data.GridLine>())
                .Select(g => new GridRowItem(g))
                .ToList();
            // Distances are recomputed from the spans on load instead of trusting the stored
            // Distance values.
            RecalcDistances();
            _gridsDirty = false;
            RefreshGridsGrid();
        }

        private void RefreshGridsGrid()
        {
            int selected = _gridsGrid?.SelectedRow ?? -1;
            if (_gridsGrid != null)
            {
                _gridsGrid.DataStore = _gridRows.Cast<object>().ToList();
                if (selected >= 0 && selected < _gridRows.Count) _gridsGrid.SelectRow(selected);
            }
        }

        /// <summary>
        /// Distance is a running sum of Span within each axis, in list order, so X and Y rows may
        /// be interleaved. With rows X1(0), X2(6000), Y1(0), X3(6000), the result is X1=0, X2=6000,
        /// X3=12000 and Y1=0.
        /// </summary>
        private void RecalcDistances()
        {
            foreach (var axis in new[] { "X", "Y" })
            {
                double cum = 0.0;
                // Rows whose Axis is neither X nor Y, case-insensitively, get no new Distance.
                // ApplyGrids reports them as errors.
                foreach (var r in _gridRows.Where(r => r.Axis.Equals(axis, StringComparison.OrdinalIgnoreCase)))
                {
                    cum += r.Span;
                    r.Distance = cum;
                }
            }
        }

        // ====================================================================
        // Apply handlers (per tab)
        // ====================================================================
        private void OnApplyClick()
        {
            var idx = _tabControl.SelectedIndex;
            switch (idx)
            {
                // Each case applies only the visible tab. Unapplied edits on the other tabs stay
                // buffered.
                case 0: ApplyBuildingInfo(); break;
                case 1: ApplyLevels(); break;
                case 2: ApplyGrids(); break;
            }
            RefreshDirtyTitle();
        }

        private void ApplyBuildingInfo()
        {
            // The snapshot is taken before any field is written, so undo reverts the whole Apply
            // at once rather than field by field.
            _metaUndo.Push(JsonConvert.SerializeObject(_data.Metadata));
            _metaRedo.Clear();

            var meta = _data.Metadata;
            // Every recorded control is written back, whether or not the user changed it. A
            // DropDown that showed its fallback item therefore stores that item.
            foreach (var kv in _metaFields)
            {
                var p = typeof(DalviZo.Data.BuildingMetadata).GetProperty(kv.Key);
                if (p == null || !p.CanWrite) continue;

                switch (kv.Value)
                {
                    // The cases are matched in order, and each when-guard pairs a control kind
                    // with the property type it was built for in BuildInput.
                    case TextBox tb when p.PropertyType == typeof(string):
                        p.SetValue(meta, tb.Text?.Trim() ?? "");
                        break;

                    case DropDown dd when p.PropertyType == typeof(string):
                        p.SetValue(meta, dd.SelectedKey ?? "");
                        break;

                    case TextBox tb when p.PropertyType == typeof(double):
                        // Text that cannot be parsed keeps the property's current value instead of
                        // writing 0. For example, "abc" over a stored 2.5 leaves 2.5.
                        p.SetValue(meta, ParseDouble(tb.Text, (double?)p.GetValue(meta) ?? 0.0));
                        break;

                    case TextBox tb when p.PropertyType == typeof(int):
                        // int.TryParse here uses the current culture. Failure keeps the current
                        // value.
                        p.SetValue(meta, int.TryParse(tb.Text?.Trim(), out var iv) ? iv : (int)(p.GetValue(meta) ?? 0));
                        break;

                    case CheckBox cb when p.PropertyType == typeof(bool):
                        p.SetValue(meta, cb.Checked ?? false);
                        break;
                }
            }

            // Metadata has no buffered dirty state. Its changes are already in _data when the
            // component re-solves.
            _ownerComponent.ExpireSolution(true);
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Building Info applied  ({DateTime.Now:HH:mm:ss})";
        }

        /// <summary>
        /// Fixed set of Design_Phase choices used as both key and text of the dropdown. BuildInput
        /// falls back to the first one for an unknown stored value.
        /// </summary>
        private static readonly string[] _designPhaseOptions = new[]
        {
            "SchematicDesign",
            "AnalysisIteration",
            "Converged",
            "PhysicalDetailing"
        };

        private void ApplyLevels()
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            // Row numbers in the messages are 1-based to match the rows on screen.
            for (int i = 0; i < _levelRows.Count; i++)
            {
                var r = _levelRows[i];
                if (string.IsNullOrWhiteSpace(r.Name)) errors.Add($"Row {i + 1}: Name is empty.");
                if (string.IsNullOrWhiteSpace(r.Label)) errors.Add($"Row {i + 1}: Label is empty.");
                if (r.Height < 0) errors.Add($"Row {i + 1}: Height must be 0 or greater.");
            }

            // Duplicate names are found after trimming and are case-sensitive. For example, "2"
            // and " 2" clash, while "RF" and "rf" do not.
            foreach (var dupName in _levelRows.GroupBy(r => r.Name.Trim()).Where(g => g.Count() > 1).Select(g => g.Key))
                errors.Add($"Name '{dupName}' is duplicated.");
            foreach (var dupLabel in _levelRows.GroupBy(r => r.Label.Trim()).Where(g => g.Count() > 1).Select(g => g.Key))
                errors.Add($"Label '{dupLabel}' is duplicated.");

            // The first row must have Height 0, which matches RecalcElevations giving that row an
            // elevation equal to its own Height.
            if (_levelRows.Count > 0 && _levelRows[0].Height != 0.0)
                errors.Add($"First floor ({_levelRows[0].Name}) Height must be 0.");

            // A warning does not block Apply. The user can confirm and apply a single floor or an
            // empty list.
            if (_levelRows.Count < 2)
                warnings.Add("Fewer than 2 floors. At least 2 are required for analysis.");

            // Any error aborts before _data is touched, and all errors are listed together in one
            // box.
            if (errors.Count > 0)
            {
                Topmost = false;
                MessageBox.Show(this, "[Error]\n" + string.Join("\n", errors), "Input Error", MessageBoxType.Error);
                Topmost = true;
                return;
            }
            if (warnings.Count > 0)
            {
                Topmost = false;
                var answer = MessageBox.Show(this, "[Warning]\n" + string.Join("\n", warnings) + "\n\nApply anyway?", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxType.Warning);
                Topmost = true;
                // Any answer other than Yes leaves the rows buffered and the tab still dirty.
                if (answer != DialogResult.Yes) return;
            }

            // ToLevel does not copy Elevation. The new list is passed to
            // MB_ExcelReader.AccumulateLevelDistances before it replaces _data.Levels.
            var newLevels = _levelRows.Select(r => r.ToLevel()).ToList();
            DalviZo.Core.MB_ExcelReader.AccumulateLevelDistances(newLevels);

            _data.Levels = newLevels;
            _ownerComponent.ExpireSolution(true);
            // Only a committed Apply clears the flag. The undo history is kept, so earlier row
            // states can still be restored and applied again.
            _levelsDirty = false;
            _statusLabel.Text = $"Levels applied ({_levelRows.Count} floors)";
        }

        private void ApplyGrids()
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            // xs and ys keep list order, so xs[0] and ys[0] are the first grid of each axis as
            // laid out in the grid.
            var xs = _gridRows.Where(r => r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)).ToList();
            var ys = _gridRows.Where(r => r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)).ToList();

            for (int i = 0; i < _gridRows.Count; i++)
            {
                var r = _gridRows[i];
                // Axis is compared case-insensitively, so "x" is accepted as X.
                if (string.IsNullOrWhiteSpace(r.Axis) ||
                    (!r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase) &&
                     !r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)))
                    errors.Add($"Row {i + 1}: Axis must be 'X' or 'Y'.");
                if (string.IsNullOrWhiteSpace(r.Label)) errors.Add($"Row {i + 1}: Label is empty.");
                if (r.Span < 0) errors.Add($"Row {i + 1}: Span must be 0 or greater.");
            }

            // Duplicates are checked per upper-cased axis, so X and Y may share a label but two X
            // rows may not. Labels are trimmed and compared case-sensitively.
            foreach (var grp in _gridRows.GroupBy(r => r.Axis.ToUpperInvariant()))
            {
                foreach (var dup in grp.GroupBy(r => r.Label.Trim()).Where(g => g.Count() > 1).Select(g => g.Key))
                    errors.Add($"Axis={grp.Key}: Label '{dup}' is duplicated.");
            }

            // The first grid of each axis must have Span 0, because RecalcDistances makes its
            // Distance equal to its own Span.
            if (xs.Count > 0 && xs[0].Span != 0.0) errors.Add($"X-axis: first grid ({xs[0].Label}) Span must be 0.");
            if (ys.Count > 0 && ys[0].Span != 0.0) errors.Add($"Y-axis: first grid ({ys[0].Label}) Span must be 0.");
            if (xs.Count == 0) warnings.Add("No X-axis grids defined.");
            if (ys.Count == 0) warnings.Add("No Y-axis grids defined.");

            if (errors.Count > 0)
            {
                Topmost = false;
                MessageBox.Show(this, "[Error]\n" + string.Join("\n", errors), "Input Error", MessageBoxType.Error);
                Topmost = true;
                return;
            }
            if (warnings.Count > 0)
            {
                Topmost = false;
                var answer = MessageBox.Show(this, "[Warning]\n" + string.Join("\n", warnings) + "\n\nApply anyway?", "Confirm",
                    MessageBoxButtons.YesNo, MessageBoxType.Warning);
                Topmost = true;
                if (answer != DialogResult.Yes) return;
            }

            // The grid lines are stored in row order. ToGridLine omits Distance, and the list is
            // then passed to MB_GridSystem.AccumulateGridDistances.
            _data.Grids = _gridRows.Select(r => r.ToGridLine()).ToList();
            DalviZo.Core.MB_GridSystem.AccumulateGridDistances(_data.Grids);
            _ownerComponent.ExpireSolution(true);
            _gridsDirty = false;
            _statusLabel.Text = $"Grids applied ({_gridRows.Count} grids)";
        }

        // ====================================================================
        // Undo / Redo
        // ====================================================================
        private void OnUndoClick()
        {
            switch (_tabControl.SelectedIndex)
            {
                case 0:
                    // Metadata undo exists only after at least one Building Info Apply, because
                    // field edits alone push nothing.
                    if (_metaUndo.Count == 0) return;
                    _metaRedo.Push(JsonConvert.SerializeObject(_data.Metadata));
                    // The current metadata is serialized onto the redo stack, then replaced by a
                    // new object deserialized from the snapshot. A null result becomes default
                    // metadata.
                    _data.Metadata = JsonConvert.DeserializeObject<DalviZo.Data.BuildingMetadata>(_metaUndo.Pop()) ?? new DalviZo.Data.BuildingMetadata();
                    LoadMetadataFields();
                    // The snapshot undoes an Apply, so the restored metadata is recomputed downstream
                    // as the Apply was.
                    _ownerComponent.ExpireSolution(true);
                    break;
                case 1:
                    if (_levelUndo.Count == 0) return;
                    // The current rows are cloned before being pushed, so redo can later reinstate
                    // them unchanged by further edits.
                    _levelRedo.Push(_levelRows.Select(r => r.Clone()).ToList());
                    // The popped snapshot already consists of clones, so it becomes the live list
                    // without another copy.
                    _levelRows = _levelUndo.Pop();
                    RecalcElevations();
                    RefreshLevelsGrid();
                    // Undo always marks the tab dirty, even when it returns to the applied state,
                    // because the rows are not compared with _data.
                    MarkLevelsDirty();
                    break;
                case 2:
                    if (_gridUndo.Count == 0) return;
                    _gridRedo.Push(_gridRows.Select(r => r.Clone()).ToList());
                    _gridRows = _gridUndo.Pop();
                    RecalcDistances();
                    RefreshGridsGrid();
                    MarkGridsDirty();
                    break;
            }
            UpdateUndoRedoButtons();
        }

        private void OnRedoClick()
        {
            switch (_tabControl.SelectedIndex)
            {
                case 0:
                    if (_metaRedo.Count == 0) return;
                    // Mirror of metadata undo: the current state goes to the undo stack and the
                    // component re-solves with the restored metadata.
                    _metaUndo.Push(JsonConvert.SerializeObject(_data.Metadata));
                    _data.Metadata = JsonConvert.DeserializeObject<DalviZo.Data.BuildingMetadata>(_metaRedo.Pop()) ?? new DalviZo.Data.BuildingMetadata();
                    LoadMetadataFields();
                    _ownerComponent.ExpireSolution(true);
                    break;
                case 1:
                    if (_levelRedo.Count == 0) return;
                    // Mirror of level undo, moving the live rows onto the undo stack.
                    _levelUndo.Push(_levelRows.Select(r => r.Clone()).ToList());
                    _levelRows = _levelRedo.Pop();
                    RecalcElevations();
                    RefreshLevelsGrid();
                    MarkLevelsDirty();
                    break;
                case 2:
                    if (_gridRedo.Count == 0) return;
                    // Mirror of grid undo, moving the live rows onto the undo stack.
                    _gridUndo.Push(_gridRows.Select(r => r.Clone()).ToList());
                    _gridRows = _gridRedo.Pop();
                    RecalcDistances();
                    RefreshGridsGrid();
                    MarkGridsDirty();
                    break;
            }
            UpdateUndoRedoButtons();
        }

        private void UpdateUndoRedoButtons()
        {
            // Defaults to the Building Info stacks if the tab control does not exist yet. The
            // fields are already initialised at that point, so the button references are set.
            var idx = _tabControl?.SelectedIndex ?? 0;
            switch (idx)
            {
                case 0:
                    _undoButton.Enabled = _metaUndo.Count > 0;
                    _redoButton.Enabled = _metaRedo.Count > 0;
                    break;
                case 1:
                    _undoButton.Enabled = _levelUndo.Count > 0;
                    _redoButton.Enabled = _levelRedo.Count > 0;
                    break;
                case 2:
                    _undoButton.Enabled = _gridUndo.Count > 0;
                    _redoButton.Enabled = _gridRedo.Count > 0;
                    break;
            }
        }

        /// <summary>
        /// Removes the selected floor after a cascade dialog that lists the layout items referring
        /// to it.
        /// </summary>
        private void OnLevelDelete()
        {
            int idx = _levelsGrid.SelectedRow;
            if (idx < 0 || idx >= _levelRows.Count) return;

            var target = _levelRows[idx];
            // References are looked up by name in _data, even though the floor itself is only
            // removed from the buffered rows.
            var refs = LayoutReferenceScanner.FindLevelUsages(_data, target.Name);

            Topmost = false;
            var cascade = new DeleteCascadeDialog("Floor", target.Name, refs);
            var choice = cascade.ShowModal(this);
            Topmost = true;

            // Cancel leaves everything untouched, including the undo history.
            if (choice == DialogResult.Cancel) return;

            // The snapshot is pushed only after the dialog is confirmed, so a cancelled delete
            // adds no undo step.
            PushLevelUndo();
            _levelRows.RemoveAt(idx);
            RecalcElevations();
            RefreshLevelsGrid();
            MarkLevelsDirty();

            // Yes with references also removes those layout items from _data. Any other non-cancel
            // answer removes only the row.
            if (choice == DialogResult.Yes && refs.Count > 0)
            {
                // This removal acts on _data at once. Level undo brings back the row but not the
                // removed layout items.
                RemoveLevelRefsFromData(refs);
                _statusLabel.Text = $"Deleted floor \"{target.Name}\" and {refs.Count} related layout item(s).";
            }
            else
            {
                _statusLabel.Text = $"Deleted floor \"{target.Name}\".";
            }
        }

        /// <summary>
        /// Grid counterpart of OnLevelDelete, looking up references by the grid's Label instead of
        /// a name.
        /// </summary>
        private void OnGridDelete()
        {
            int idx = _gridsGrid.SelectedRow;
            if (idx < 0 || idx >= _gridRows.Count) return;

            var target = _gridRows[idx];
            var refs = LayoutReferenceScanner.FindGridUsages(_data, target.Label);

            Topmost = false;
            var cascade = new DeleteCascadeDialog("Grid", target.Label, refs);
            var choice = cascade.ShowModal(this);
            Topmost = true;

            if (choice == DialogResult.Cancel) return;

            PushGridUndo();
            _gridRows.RemoveAt(idx);
            RecalcDistances();
            RefreshGridsGrid();
            MarkGridsDirty();

            if (choice == DialogResult.Yes && refs.Count > 0)
            {
                // The layout items are removed from _data immediately, while the grid row removal
                // waits for Apply.
                RemoveGridRefsFromData(refs);
                _statusLabel.Text = $"Deleted grid \"{target.Label}\" and {refs.Count} related layout item(s).";
            }
            else
            {
                _statusLabel.Text = $"Deleted grid \"{target.Label}\".";
            }
        }

        // 削除（物理的な削除）

        /// <summary>
        /// Remove layout rows that reference the given floor name from the owning
        /// data lists.
        /// </summary>
        private void RemoveLevelRefsFromData(List<LayoutReferenceScanner.LayoutRef> refs)
        {
            // Each reference is dispatched by its Category string to the matching layout list. A
            // null list is skipped by ?., and an unknown category falls through without change.
            if (_data == null) return;
            foreach (var r in refs)
            {
                switch (r.Category)
                {
                    case "Column":
                        // An Item of another type becomes null under as, so it removes nothing
                        // from a list that holds no null entries.
                        _data.Layout_Column?.Remove(r.Item as DalviZo.Data.LayoutColumn);
                        break;
                    case "Post":
                        _data.Layout_Post?.Remove(r.Item as DalviZo.Data.LayoutPost);
                        break;
                    case "MainBeam":
                        _data.Layout_MainBeam?.Remove(r.Item as DalviZo.Data.LayoutMainBeam);
                        break;
                    case "SecondaryBeam":
                        _data.Layout_SecondaryBeam?.Remove(r.Item as DalviZo.Data.LayoutSecondaryBeam);
                        break;
                    case "TertiaryBeam":
                        _data.Layout_TertiaryBeam?.Remove(r.Item as DalviZo.Data.LayoutTertiaryBeam);
                        break;
                    case "Slab":
                        _data.Layout_Slab?.Remove(r.Item as DalviZo.Data.LayoutSlab);
                        break;
                    case "CantileverSlab":
                        _data.Layout_CantileverSlab?.Remove(r.Item as DalviZo.Data.LayoutCantileverSlab);
                        break;
                    case "Wall":
                        _data.Layout_Wall?.Remove(r.Item as DalviZo.Data.LayoutWall);
                        break;
                    case "Brace":
                        _data.Layout_Brace?.Remove(r.Item as DalviZo.Data.LayoutBrace);
                        break;
                    case "CantileverBeam":
                        _data.Layout_CantileverBeam?.Remove(r.Item as DalviZo.Data.LayoutCantileverBeam);
                        break;
                    case "GridNode":
                        _data.Grid_Nodes?.Remove(r.Item as DalviZo.Data.GridNode);
                        break;
                }
            }
        }

        /// <summary>Grid-axis symmetric of RemoveLevelRefsFromData.</summary>
        private void RemoveGridRefsFromData(List<LayoutReferenceScanner.LayoutRef> refs)
        {
            // Only the categories listed in this switch are removed. A reference with any other
            // category stays in the data.
            if (_data == null) return;
            foreach (var r in refs)
            {
                switch (r.Category)
                {
                    case "Column":
                        _data.Layout_Column?.Remove(r.Item as DalviZo.Data.LayoutColumn);
                        break;
                    case "Post":
                        _data.Layout_Post?.Remove(r.Item as DalviZo.Data.LayoutPost);
                        break;
                    case "MainBeam":
                        _data.Layout_MainBeam?.Remove(r.Item as DalviZo.Data.LayoutMainBeam);
                        break;
                    case "SecondaryBeam":
                        _data.Layout_SecondaryBeam?.Remove(r.Item as DalviZo.Data.LayoutSecondaryBeam);
                        break;
                    case "Slab":
                        _data.Layout_Slab?.Remove(r.Item as DalviZo.Data.LayoutSlab);
                        break;
                    case "CantileverSlab":
                        _data.Layout_CantileverSlab?.Remove(r.Item as DalviZo.Data.LayoutCantileverSlab);
                        break;
                    case "Wall":
                        _data.Layout_Wall?.Remove(r.Item as DalviZo.Data.LayoutWall);
                        break;
                    case "Brace":
                        _data.Layout_Brace?.Remove(r.Item as DalviZo.Data.LayoutBrace);
                        break;
                    case "CantileverBeam":
                        _data.Layout_CantileverBeam?.Remove(r.Item as DalviZo.Data.LayoutCantileverBeam);
                        break;
                    case "GridNode":
                        _data.Grid_Nodes?.Remove(r.Item as DalviZo.Data.GridNode);
                        break;
                }
            }
        }

        /// <summary>
        /// Every new edit path calls this before changing rows. Clearing redo here is what makes a
        /// fresh edit discard the redo branch.
        /// </summary>
        private void PushLevelUndo()
        {
            _levelUndo.Push(_levelRows.Select(r => r.Clone()).ToList());
            _levelRedo.Clear();
            UpdateUndoRedoButtons();
        }

        private void MarkLevelsDirty()
        {
            _levelsDirty = true;
            // The status text is overwritten by later messages, such as a cascade result, within
            // the same handler.
            _statusLabel.Text = "Levels editing — press Apply to commit";
            RefreshDirtyTitle();
        }

        /// <summary>
        /// Appends a new floor at the end of the list.
        /// </summary>
        private void OnLevelAdd()
        {
            PushLevelUndo();
            // n is the new row's 1-based position. With three floors present, the new row is Name
            // "4", Label "4FL", Height 4000; an empty list gets Name "1", Label "1FL", Height 0.
            int n = _levelRows.Count + 1;
            _levelRows.Add(new LevelRowItem
            {
                Name = $"{n}",
                Label = n == 1 ? "1FL" : $"{n}FL",
                Height = n == 1 ? 0.0 : 4000.0
            });
            RecalcElevations();
            RefreshLevelsGrid();
            // The new last row is selected explicitly, because RefreshLevelsGrid only restores the
            // previous selection.
            _levelsGrid.SelectRow(_levelRows.Count - 1);
            MarkLevelsDirty();
        }

        private void OnLevelMoveUp()
        {
            int idx = _levelsGrid.SelectedRow;
            // Row 0 cannot move up, and no selection (-1) is ignored.
            if (idx <= 0 || idx >= _levelRows.Count) return;
            PushLevelUndo();
            var item = _levelRows[idx];
            _levelRows[idx] = _levelRows[idx - 1];
            _levelRows[idx - 1] = item;
            RecalcElevations();
            RefreshLevelsGrid();
            // The selection follows the moved row to its new index.
            _levelsGrid.SelectRow(idx - 1);
            MarkLevelsDirty();
        }

        private void OnLevelMoveDown()
        {
            int idx = _levelsGrid.SelectedRow;
            // The last row cannot move down, so the check stops at Count - 1.
            if (idx < 0 || idx >= _levelRows.Count - 1) return;
            PushLevelUndo();
            var item = _levelRows[idx];
            _levelRows[idx] = _levelRows[idx + 1];
            _levelRows[idx + 1] = item;
            RecalcElevations();
            RefreshLevelsGrid();
            _levelsGrid.SelectRow(idx + 1);
            MarkLevelsDirty();
        }

        /// <summary>
        /// Grid counterpart of PushLevelUndo: clone snapshot plus redo clear.
        /// </summary>
        private void PushGridUndo()
        {
            _gridUndo.Push(_gridRows.Select(r => r.Clone()).ToList());
            _gridRedo.Clear();
            UpdateUndoRedoButtons();
        }

        private void MarkGridsDirty()
        {
            _gridsDirty = true;
            _statusLabel.Text = "Grids editing — press Apply to commit";
            RefreshDirtyTitle();
        }

        /// <summary>
        /// Adds a grid line to the given axis, keeping it after that axis's existing rows.
        /// </summary>
        private void OnGridAdd(string axis)
        {
            PushGridUndo();
            var lastSame = _gridRows.LastOrDefault(r => r.Axis.Equals(axis, StringComparison.OrdinalIgnoreCase));
            // The new row goes right after the last row of the same axis, or at the end if that
            // axis has none. With X1, X2, Y1, adding X inserts at index 2.
            int insertAt = lastSame != null ? _gridRows.IndexOf(lastSame) + 1 : _gridRows.Count;
            // The label number counts the axis rows plus one. Labels therefore depend on the
            // count, not on existing names, and can repeat a label left behind by a delete.
            int n = _gridRows.Count(r => r.Axis.Equals(axis, StringComparison.OrdinalIgnoreCase)) + 1;
            _gridRows.Insert(insertAt, new GridRowItem
            {
                Axis = axis,
                Label = $"{axis}{n}",
                Span = n == 1 ? 0.0 : 6000.0
            });
            RecalcDistances();
            RefreshGridsGrid();
            // The inserted row is selected by index, since it may sit in the middle of the list.
            _gridsGrid.SelectRow(insertAt);
            MarkGridsDirty();
        }

        private void OnGridMoveUp()
        {
            int idx = _gridsGrid.SelectedRow;
            // Swaps with the row above regardless of axis. Swapping an X row with an adjacent Y
            // row changes neither axis's order, so the distances stay the same.
            if (idx <= 0 || idx >= _gridRows.Count) return;
            PushGridUndo();
            var item = _gridRows[idx];
            _gridRows[idx] = _gridRows[idx - 1];
            _gridRows[idx - 1] = item;
            RecalcDistances();
            RefreshGridsGrid();
            _gridsGrid.SelectRow(idx - 1);
            MarkGridsDirty();
        }

        private void OnGridMoveDown()
        {
            int idx = _gridsGrid.SelectedRow;
            // Like move up, this swaps across axes freely. Only swaps within one axis change the
            // distances.
            if (idx < 0 || idx >= _gridRows.Count - 1) return;
            PushGridUndo();
            var item = _gridRows[idx];
            _gridRows[idx] = _gridRows[idx + 1];
            _gridRows[idx + 1] = item;
            RecalcDistances();
            RefreshGridsGrid();
            _gridsGrid.SelectRow(idx + 1);
            MarkGridsDirty();
        }


        // ====================================================================
        // Dirty state (title-bar indicator)
        // ====================================================================
        protected override bool HasUnsavedChanges()
        {
            // Dirty detection only tracks the buffered Levels/Grids tabs.
            return _levelsDirty || _gridsDirty;
        }

        // ====================================================================
        // Helpers
        // ====================================================================
        private static Control BuildInput(PropertyInfo p, DalviZo.Data.BuildingMetadata meta)
        {
            // The initial value is read once to seed the control. Later refreshes go through
            // LoadMetadataFields.
            object value = p.GetValue(meta);

            // Design_Phase is a string property with a fixed 4-value set,
            // so a DropDown is used instead of a free-form TextBox.
            if (p.Name == "Design_Phase" && p.PropertyType == typeof(string))
            {
                var dd = new DropDown { Width = 220 };
                foreach (var opt in _designPhaseOptions)
                    dd.Items.Add(new ListItem { Key = opt, Text = opt });
                var current = (string)value;
                // A stored Design_Phase outside the fixed set is shown as "SchematicDesign" and is
                // saved as that value on the next Apply.
                dd.SelectedKey = _designPhaseOptions.Contains(current) ? current : "SchematicDesign";
                return dd;
            }

            if (p.PropertyType == typeof(string))
            {
                return new TextBox { Text = (string)value ?? "", Width = 320 };
            }
            if (p.PropertyType == typeof(double))
            {
                return new TextBox { Text = ((double)(value ?? 0.0)).ToString("0.###", CultureInfo.InvariantCulture), Width = 160 };
            }
            if (p.PropertyType == typeof(int))
            {
                return new TextBox { Text = (value ?? 0).ToString(), Width = 100 };
            }
            if (p.PropertyType == typeof(bool))
            {
                return new CheckBox { Checked = (bool?)value ?? false };
            }
            // Null means this property type has no editor, and BuildBuildingInfoTab skips it.
            return null;
        }

        private static double ParseDouble(string text, double fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Parses in the invariant culture with NumberStyles.Float, which allows a sign, a
            // decimal point and an exponent but no thousands separator. "1e3" gives 1000, while
            // "1,000" returns the fallback.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
        }

        // ====================================================================
        // Row data classes
        // ====================================================================
        private class LevelRowItem
        {
            public string Name { get; set; } = "";
            public string Label { get; set; } = "";
            public double Height { get; set; }
            /// <summary>
            /// Elevation is derived from Height by RecalcElevations and is shown only; ToLevel does
            /// not carry it.
            /// </summary>
            public double Elevation { get; set; }
            public double Top_of_Beam_Offset { get; set; }
            public double SL_Offset { get; set; }
            public bool Slab_On_Beam { get; set; }

            public LevelRowItem() { }

            /// <summary>
            /// Copies a Level into an editable row, with null strings turned into "" so that Trim
            /// and GroupBy in ApplyLevels have a value.
            /// </summary>
            public LevelRowItem(DalviZo.Data.Level l)
            {
                Name = l.Name ?? "";
                Label = l.Label ?? "";
                Height = l.Height;
                // The stored Distance seeds Elevation until the first recalculation.
                Elevation = l.Distance;
                Top_of_Beam_Offset = l.Top_of_Beam_Offset;
                SL_Offset = l.SL_Offset;
                Slab_On_Beam = l.Slab_On_Beam;
            }

            /// <summary>
            /// Memberwise copy of all seven properties, used for undo and redo snapshots.
            /// </summary>
            public LevelRowItem Clone() => new LevelRowItem
            {
                Name = this.Name,
                Label = this.Label,
                Height = this.Height,
                Elevation = this.Elevation,
                Top_of_Beam_Offset = this.Top_of_Beam_Offset,
                SL_Offset = this.SL_Offset,
                Slab_On_Beam = this.Slab_On_Beam
            };

            /// <summary>
            /// Builds a Level from the row but leaves its Distance unset.
            /// </summary>
            public DalviZo.Data.Level ToLevel() => new DalviZo.Data.Level
            {
                Name = this.Name,
                Label = this.Label,
                Height = this.Height,
                Top_of_Beam_Offset = this.Top_of_Beam_Offset,
                SL_Offset = this.SL_Offset,
                Slab_On_Beam = this.Slab_On_Beam
            };
        }

        private class GridRowItem
        {
            /// <summary>
            /// The default axis X matches the fallback used when a GridLine's Axis is null.
            /// </summary>
            public string Axis { get; set; } = "X";
            public string Label { get; set; } = "";
            public double Span { get; set; }
            public double Distance { get; set; }

            public GridRowItem() { }

            /// <summary>
            /// Null strings in the source become "X" and "", so the axis comparisons and label
            /// grouping have values.
            /// </summary>
            public GridRowItem(DalviZo.Data.GridLine g)
            {
                Axis = g.Axis ?? "X";
                Label = g.Label ?? "";
                Span = g.Span;
                Distance = g.Distance;
            }

            /// <summary>
            /// Full copy of the row, including its computed Distance, for undo and redo snapshots.
            /// </summary>
            public GridRowItem Clone() => new GridRowItem
            {
                Axis = this.Axis,
                Label = this.Label,
                Span = this.Span,
                Distance = this.Distance
            };

            /// <summary>
            /// Distance is not copied. ApplyGrids passes the new list to
            /// MB_GridSystem.AccumulateGridDistances instead.
            /// </summary>
            public DalviZo.Data.GridLine ToGridLine() => new DalviZo.Data.GridLine
            {
                Axis = this.Axis,
                Label = this.Label,
                Span = this.Span
            };
        }
    }
}
