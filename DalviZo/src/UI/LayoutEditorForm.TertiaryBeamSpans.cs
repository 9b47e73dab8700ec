/*
 * Handles tertiary beams in the layout editor and wires the form's controls. A tertiary beam is
 * matched to its host secondary beam, and that host and span are selected in the panel dropdowns.
 * A span grid of TbSpanRowItem rows is built over _tbModel. The common Type and Slab dropdowns are
 * kept in step with that model in both directions. A grid edit refreshes the dropdowns and reloads
 * the row asynchronously, while a dropdown change writes to the model and then rebuilds both.
 * _suppressTbEvents silences the dropdown handlers while the dropdowns are being refilled.
 */
using Eto.Drawing;
using Eto.Forms;
using GH_IO.Serialization;
using DalviZo.Core;
using DalviZo.Data;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DalviZo.UI
{
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        /// <summary>Finds the secondary beam that hosts a tertiary beam, by instance ID or by floor, area and direction.</summary>
        private LayoutSecondaryBeam ResolveTbParentOf(LayoutTertiaryBeam tb)
        {
            // Returns null when there is no beam or no secondary-beam list, so callers only need
            // one null check.
            if (tb == null || _data?.Layout_SecondaryBeam == null) return null;
            // Lookup by instance ID comes first and is case-insensitive. If the ID is set but
            // matches nothing, the code still falls through to the field match below.
            if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID))
            {
                var byId = _data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                    sb != null && string.Equals(
                        sb.Instance_ID, tb.Parent_Instance_ID, StringComparison.OrdinalIgnoreCase));
                if (byId != null) return byId;
            }
            // Fallback match on floor, area code and direction, all case-insensitive. If several
            // secondary beams share these three values, the first one in the list is returned.
            return _data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                sb != null
                && string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase)
                && string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase)
                && string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
        }

        private void SelectTbPlacement(LayoutSecondaryBeam parent, int spanIndex)
        {
            // spanIndex is 1-based, so zero or negative values are ignored, as is a missing parent
            // or parent dropdown.
            if (_tbParentSbDrop == null || parent == null || spanIndex < 1) return;
            // The key must match how the parent dropdown's items are keyed: the instance ID when
            // there is one, otherwise a composite. For example, floor 3F, area A2 and direction X
            // give "3F|A2|X".
            string key = string.IsNullOrEmpty(parent.Instance_ID)
                ? $"{parent.Floor}|{parent.Area_Code}|{parent.Direction}"
                : parent.Instance_ID;
            _tbParentSbDrop.SelectedKey = key;
            // The span dropdown is keyed by the span number as a string, e.g. span 2 → "2".
            if (_tbParentSpanDrop != null) _tbParentSpanDrop.SelectedKey = spanIndex.ToString();
            _lblPosition.Text = $"{FloorPrefix(parent.Floor)}{parent.Area_Code} [span {spanIndex}]";
            UpdateButtonStates();
            // The "press Place" prompt is added only in Create mode, where a selected span is the
            // next placement target.
            SetStatus(
                $"Parent span selected: {parent.Area_Code} span {spanIndex}" +
                (_editorMode == EditorMode.Create ? " — press Place." : "."));
        }

        private void SelectTbInPanel(LayoutTertiaryBeam tb)
        {
            var parent = ResolveTbParentOf(tb);
            // An unresolved parent still refreshes the button states, so buttons tied to an
            // earlier selection are re-evaluated.
            if (parent == null || _tbExistingDrop == null)
            {
                UpdateButtonStates();
                return;
            }

            // A Parent_Span_Index of 0 or less is clamped to 1; otherwise SelectTbPlacement would
            // reject it and select nothing.
            SelectTbPlacement(parent, Math.Max(1, tb.Parent_Span_Index));
            // The existing-beam dropdown is only set when the beam has an instance ID, because
            // that ID is its key.
            if (!string.IsNullOrEmpty(tb.Instance_ID))
                _tbExistingDrop.SelectedKey = tb.Instance_ID;

            SetStatus(_editorMode == EditorMode.Edit
                ? "Tertiary beam selected."
                : "Tertiary beam selected — switch to Edit to modify.");
            // In Create mode a hint is also shown, because editing the selected beam needs Edit
            // mode.
            if (_editorMode == EditorMode.Create)
                SetHint(HintTone.Create, "Tertiary beam selected — switch to Edit to modify", true, false);
        }

        private GridView BuildTbSpanGrid()
        {
            var grid = new GridView { ShowHeader = true, AllowMultipleSelection = false, GridLines = GridLines.Both, Height = 170 };
            // The beam and slab type cells are kept in fields so RefreshTbGrid can replace their
            // item lists later; they start empty. Each binding converts a null selection back to
            // an empty string.
            _tbBeamTypeCell = new ComboBoxCell
            {
                Binding = Binding.Property((TbSpanRowItem r) => r.BeamType).Convert(
                    v => (object)v, o => o as string ?? ""),
                DataStore = new List<ListItem>(),
            };
            _tbSlabTypeCell = new ComboBoxCell
            {
                Binding = Binding.Property((TbSpanRowItem r) => r.SlabType).Convert(
                    v => (object)v, o => o as string ?? ""),
                DataStore = new List<ListItem>(),
            };
            // Justification uses a fixed list. The empty key, shown as a dash, stands for no
            // justification set.
            var tbJustifCell = new ComboBoxCell
            {
                Binding = Binding.Property((TbSpanRowItem r) => r.Justification).Convert(
                    v => (object)v, o => o as string ?? ""),
                DataStore = new List<ListItem>
                {
                    new ListItem { Key = "", Text = "—" },
                    new ListItem { Key = "Top", Text = "Top" },
                    new ListItem { Key = "Center", Text = "Center" },
                    new ListItem { Key = "Bottom", Text = "Bottom" },
                },
            };

            // The label column is read-only; the other columns write through their bindings into
            // TbSpanRowItem.
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "#",
                Editable = false,
                Width = 84,
                DataCell = new TextBoxCell { Binding = Binding.Property((TbSpanRowItem r) => r.Label) },
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Beam Type",
                Editable = true,
                Width = 76,
                DataCell = _tbBeamTypeCell,
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "ΔZ Start (mm)",
                Editable = true,
                Width = 80,
                DataCell = new TextBoxCell { Binding = Binding.Property((TbSpanRowItem r) => r.OffsetStartZText) },
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "ΔZ End (mm)",
                Editable = true,
                Width = 76,
                DataCell = new TextBoxCell { Binding = Binding.Property((TbSpanRowItem r) => r.OffsetEndZText) },
            });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Rot (°)",
                Editable = true,
                Width = 52,
                DataCell = new TextBoxCell { Binding = Binding.Property((TbSpanRowItem r) => r.RotationText) },
            });
            grid.Columns.Add(new GridColumn { HeaderText = "Justif.", Editable = true, Width = 66, DataCell = tbJustifCell });
            grid.Columns.Add(new GridColumn { HeaderText = "Slab Type", Editable = true, Width = 76, DataCell = _tbSlabTypeCell });
            grid.Columns.Add(new GridColumn
            {
                HeaderText = "Slab ΔZ (mm)",
                Editable = true,
                Width = 78,
                DataCell = new TextBoxCell { Binding = Binding.Property((TbSpanRowItem r) => r.SlabOffsetZText) },
            });

            // The trailing row is painted gray and span rows alternate between two colors by row
            // index. Any exception is swallowed, so formatting never throws out of the event.
            grid.RowFormatting += (s, e) =>
            {
                try
                {
                    if (!(e.Item is TbSpanRowItem item)) return;
                    e.BackgroundColor = item.IsTrailing
                        ? SbTrailingGray
                        : e.Row % 2 == 0 ? SbBeamEven : SbBeamOdd;
                }
                catch
                {
                }
            };
            grid.CellEditing += (s, e) =>
            {
                // Records whether the cell now being edited is a combo box; the MouseUp handler
                // acts only in that case.
                _tbComboCellEditing = e.GridColumn?.DataCell is ComboBoxCell;
            };

            grid.MouseUp += (s, e) =>
            {
                try
                {
                    if (e.Buttons != MouseButtons.Primary) return;
                    // Only a primary-button release during an open combo-box edit is considered.
                    if (!_tbComboCellEditing || !grid.IsEditing) return;
                    var hovered = grid.GetCellAt(e.Location);
                    // When the release lands on no data cell (header or empty area), the grid
                    // property stored under the key from GetEtoOutsideMouseDownKey is removed. A
                    // null key leaves the properties untouched.
                    if (hovered == null || hovered.Type != GridCellType.Data)
                    {
                        var key = GetEtoOutsideMouseDownKey(grid);
                        if (key != null) grid.Properties.Remove(key);
                    }
                }
                catch { }
            };

            grid.CellEdited += (s, e) =>
            {
                try
                {
                    // The combo flag is cleared as soon as any edit ends, so a later MouseUp
                    // during a text edit is ignored.
                    _tbComboCellEditing = false;
                    // The row index is captured before the deferred call, which runs after this
                    // handler has returned.
                    var rowIndex = e.Row;
                    // The refresh is deferred to the UI loop, so it runs after the edited value
                    // has been committed to the row.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            // If the span grid has been rebuilt in the meantime, this grid is
                            // stale and the callback does nothing.
                            if (_tbSpanGrid != grid) return;
                            RefreshTbCommonDropDowns();
                            // The row is only reloaded when its index is valid and no new edit has
                            // started, so an edit in progress is not interrupted.
                            if (rowIndex >= 0 && !grid.IsEditing)
                                grid.ReloadData(rowIndex);
                        }
                        catch (InvalidOperationException) { }
                        catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
                    });
                }
                catch (Exception ex)
                {
                    SetStatus("[Error]\n" + ex.Message);
                }
            };

            return grid;
        }

        private void RefreshTbGrid()
        {
            if (_tbModel == null || _tbSpanGrid == null) return;
            // Each combo's items are rebuilt from the catalog IDs together with the IDs the rows
            // currently use. For slabs, the trailing slab ID is also included.
            _tbBeamTypeCell.DataStore = BuildIdCellStore(
                GetSbCatalogIds(),
                _tbModel.Rows.Select(r => r.TypeId));
            _tbSlabTypeCell.DataStore = BuildIdCellStore(
                GetSlabCatalogIds(),
                _tbModel.Rows.Select(r => r.SlabTypeId)
                    .Concat(new[] { _tbModel.TrailingSlabTypeId }));

            // One row per span, indexes 0 to Division−1, plus an extra row built with index −1.
            // For example, Division 3 gives four rows.
            var rows = new List<TbSpanRowItem>();
            for (int i = 0; i < _tbModel.Division; i++)
                rows.Add(new TbSpanRowItem(_tbModel, i, SetStatus));
            rows.Add(new TbSpanRowItem(_tbModel, -1, SetStatus));
            _tbSpanGrid.DataStore = rows;
        }

        private void RefreshTbCommonDropDowns()
        {
            if (_tbModel == null || _tbCommonTypeDrop == null || _tbCommonSlabDrop == null) return;
            // The earlier flag value is saved and restored in finally, so a nested call keeps an
            // outer suppression. While it is set, changes FillCommonDrop makes to the dropdowns
            // are ignored by the handlers.
            bool prev = _suppressTbEvents;
            _suppressTbEvents = true;
            try
            {
                FillCommonDrop(_tbCommonTypeDrop,
                    GetSbCatalogIds(),
                    _tbModel.GetCommonTypeId());
                FillCommonDrop(_tbCommonSlabDrop,
                    GetSlabCatalogIds(),
                    _tbModel.GetCommonSlabTypeId());
            }
            finally { _suppressTbEvents = prev; }
        }

        private void OnTbDivisionChanged()
        {
            if (_suppressTbEvents || _tbModel == null) return;
            // The model is resized first; the grid and the common dropdowns are then rebuilt from
            // the resized model.
            _tbModel.Resize(GetTbDivision());
            RefreshTbGrid();
            RefreshTbCommonDropDowns();
        }

        private void OnTbCommonTypeChanged()
        {
            if (_suppressTbEvents || _tbModel == null || _tbCommonTypeDrop == null) return;
            string newId = _tbCommonTypeDrop.SelectedKey;
            // A null selection, or the mixed-values placeholder being chosen, does not count as a
            // new ID.
            if (newId == null || newId == MixedKey) return;

            var common = _tbModel.GetCommonTypeId();
            // If all spans already share this ID (null counted as empty), nothing is applied,
            // which also stops loops from refreshes.
            if (!common.mixed && (common.value ?? "") == newId) return;

            if (common.mixed)
            {
                string values = _tbModel.DescribeTypeIds();
                // Topmost is turned off while the confirmation box is open and turned back on
                // afterwards.
                Topmost = false;
                var r = MessageBox.Show(this,
                    $"Type ID differs between spans ({values}).\n" +
                    $"Overwrite all {_tbModel.Division} spans with '{DisplayIdText(newId)}'?",
                    "Overwrite All Spans",
                    MessageBoxButtons.OKCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                Topmost = true;
                if (r != DialogResult.Ok)
                {
                    // On cancel the dropdowns are refilled from the model, so the selection
                    // returns to its mixed state.
                    RefreshTbCommonDropDowns();
                    return;
                }
            }

            // The ID is written to every span, then the dropdowns and grid are rebuilt so both
            // show the new value.
            _tbModel.ApplyCommonTypeId(newId);
            RefreshTbCommonDropDowns();
            RefreshTbGrid();
            SetStatus($"Type ID applied to {_tbModel.Division} span(s).");
        }

        private void OnTbCommonSlabChanged()
        {
            if (_suppressTbEvents || _tbModel == null || _tbCommonSlabDrop == null) return;
            string newId = _tbCommonSlabDrop.SelectedKey;
            if (newId == null || newId == MixedKey) return;

            var common = _tbModel.GetCommonSlabTypeId();
            if (!common.mixed && (common.value ?? "") == newId) return;

            // One slab per span plus the trailing slab, e.g. Division 4 → 5 slabs. This matches
            // the trailing slab ID that RefreshTbGrid includes.
            int slabCount = _tbModel.Division + 1;
            if (common.mixed)
            {
                string values = _tbModel.DescribeSlabTypeIds();
                Topmost = false;
                var r = MessageBox.Show(this,
                    $"Slab Type ID differs between slabs ({values}).\n" +
                    $"Overwrite all {slabCount} slabs with '{DisplayIdText(newId)}'?",
                    "Overwrite All Slabs",
                    MessageBoxButtons.OKCancel, MessageBoxType.Question, MessageBoxDefaultButton.Default);
                Topmost = true;
                if (r != DialogResult.Ok)
                {
                    RefreshTbCommonDropDowns();
                    return;
                }
            }

            _tbModel.ApplyCommonSlabTypeId(newId);
            RefreshTbCommonDropDowns();
            RefreshTbGrid();
            SetStatus($"Slab Type ID applied to {slabCount} slab(s).");
        }

        /// <summary>
        /// Widens the sidebar while the tertiary beam span table is expanded and
        /// restores the previous width when it is collapsed.
        /// </summary>
        private void OnTbSpanExpanderChanged()
        {
            // On expanding, the current splitter position is saved and the user-moved flag is
            // reset. The sidebar is only widened when it is narrower than SbExpandedSidebarWidth.
            // On collapsing, the saved width is restored only if the flag is still false.
            if (_splitter == null || _tbSpanExpander == null) return;
            if (_tbSpanExpander.Expanded)
            {
                _splitterRestorePos = _splitter.Position;
                _splitterUserMoved = false;
                if (_splitter.Position < SbExpandedSidebarWidth)
                    SetSplitterPosition(SbExpandedSidebarWidth);
            }
            else if (!_splitterUserMoved)
                SetSplitterPosition(_splitterRestorePos);
        }

        // ─── Event wiring ──

        private void WireEvents()
        {
            _segMode.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressModeEvent) return;
                // A cleared segment (index −1) is put back to the current mode. The flag stops
                // that reassignment from re-entering this handler.
                if (_segMode.SelectedIndex < 0)
                {
                    _suppressModeEvent = true;
                    _segMode.SelectedIndex = _editorMode == EditorMode.Create ? 0 : 1;
                    _suppressModeEvent = false;
                    return;
                }

                // Segment 0 means Create and any other index means Edit; the mode handler runs
                // only on a real change.
                var mode = _segMode.SelectedIndex == 0 ? EditorMode.Create : EditorMode.Edit;
                if (mode != _editorMode) OnEditorModeChanged(mode);
            };

            _segView.SelectedIndexChanged += (s, e) =>
            {
                if (_suppressViewEvent) return;
                if (_segView.SelectedIndex < 0)
                {
                    _suppressViewEvent = true;
                    // The view segment is restored the same way: 0 for Plan, 1 otherwise.
                    _segView.SelectedIndex = _canvas.CurrentViewMode == LayoutCanvas.ViewMode.Plan ? 0 : 1;
                    _suppressViewEvent = false;
                    return;
                }
                OnViewModeChanged();
                SyncViewControls();
            };

            _ddCategory.SelectedIndexChanged += (s, e) => OnCategoryDropDownChanged();
            _ddFloor.SelectedIndexChanged += (s, e) => OnFloorGridChanged();
            _ddGrid.SelectedIndexChanged += (s, e) => OnFloorGridChanged();

            _tbTolerance.TextChanged += (s, e) =>
            {
                // Text that does not parse leaves the previous tolerance in place, so partial
                // typing does not reset it.
                if (double.TryParse(_tbTolerance.Text, out double tol))
                    _canvas.ElevationTolerance = tol;
            };

            _btnPlace.Click += (s, e) => OnPlaceClicked();
            _btnUpdate.Click += (s, e) => OnUpdateClicked();
            _btnDelete.Click += (s, e) => OnDeleteClicked();
            _btnApply.Click += (s, e) => OnApplyClicked();
            _btnUndo.Click += (s, e) => Undo();
            _btnRedo.Click += (s, e) => Redo();

            _canvas.ItemClicked += OnCanvasItemClicked;
            _canvas.CanvasHovered += OnCanvasHovered;

            _lnkEditThisMember.Click += (s, e) =>
            {
                if (_editorMode == EditorMode.Edit) return;
                // The selected item is captured before the mode switch and put back afterwards,
                // with its fields repopulated.
                var preservedItem = _selectedLayoutItem;
                OnEditorModeChanged(EditorMode.Edit);
                if (preservedItem != null)
                {
                    _selectedLayoutItem = preservedItem;
                    PopulateFieldsFromItem(preservedItem);
                    UpdateButtonStates();
                }
            };
            _lnkUpdateMultiple.Click += (s, e) => OnBulkUpdateClicked();
            _btnFilterChip.Click += (s, e) => ClearFilter();

            // Keyboard shortcuts (canvas focus required).
            _canvas.KeyDown += (s, e) =>
            {
                // Only unmodified keys are handled; chords with Ctrl, Shift or Alt pass through.
                if (e.Modifiers != Keys.None) return;
                switch (e.Key)
                {
                    case Keys.Escape:
                        ClearAllSelection();
                        e.Handled = true;
                        break;
                    case Keys.Delete:
                        // Delete is handled only in Edit mode with a selected item. Otherwise the
                        // key is left unhandled.
                        if (_editorMode == EditorMode.Edit && _selectedLayoutItem != null)
                        {
                            OnDeleteClicked();
                            e.Handled = true;
                        }
                        break;
                    case Keys.F:
                        _canvas.FitToContent();
                        _canvas.Invalidate();
                        e.Handled = true;
                        break;
                    // The digit keys 1 and 2 switch to Create and Edit, matching the order of the
                    // mode segments.
                    case Keys.D2:
                        SetEditorModeFromMenu(EditorMode.Edit);
                        e.Handled = true;
                        break;
                    case Keys.D1:
                        SetEditorModeFromMenu(EditorMode.Create);
                        e.Handled = true;
                        break;
                }
            };

            _canvas.MultiSelectionChanged += (s, e) => UpdateButtonStates();

            _canvas.RightClicked += (s, e) =>
            {
                // A new menu is built on every right-click, so its items reflect the current mode
                // and hit.
                var menu = new ContextMenu();

                // Snapped grid address at the clicked screen point (used by Place Here)
                string addr = e.SnapAddress;
                // A snap address is computed only when the canvas supplied none, nothing was hit,
                // and the mode is Create.
                if (string.IsNullOrEmpty(addr) && e.HitItem == null && _editorMode == EditorMode.Create)
                    addr = GetSnapAddressAndFloor(e.ScreenPoint, GetSelectedCategory(), out _);

                // Both actions first make the hit item the selection, so they act on the clicked
                // item rather than the previous selection.
                if (e.HitItem != null && _editorMode == EditorMode.Edit)
                {
                    var itemUpdate = new ButtonMenuItem { Text = "Update" };
                    itemUpdate.Click += (s2, e2) =>
                    {
                        _selectedLayoutItem = e.HitItem;
                        PopulateFieldsFromItem(e.HitItem);
                        OnUpdateClicked();
                    };
                    menu.Items.Add(itemUpdate);

                    var itemDelete = new ButtonMenuItem { Text = "Delete" };
                    itemDelete.Click += (s2, e2) =>
                    {
                        _selectedLayoutItem = e.HitItem;
                        OnDeleteClicked();
                    };
                    menu.Items.Add(itemDelete);
                }
                else if (!string.IsNullOrEmpty(addr) && _editorMode == EditorMode.Create)
                {
                    // Place at the snapped address under the cursor.
                    var capturedAddr = addr;
                    var itemPlace = new ButtonMenuItem { Text = $"Place Here  ({capturedAddr})" };
                    itemPlace.Click += (s2, e2) =>
                    {
                        string cat = GetSelectedCategory();
                        // Two-click categories need a start and an end address. With no start yet,
                        // this address arms the start. With a start already set, it becomes the
                        // end address and placement runs.
                        if (IsTwoClickCategory(cat))
                        {
                            if (GetStartAddr(cat) == null)
                            {
                                // No start picked yet: plain pre-selection arms a new start.
                                HandleTwoClickAddress(cat, capturedAddr);
                            }
                            else
                            {
                                // Start already picked: use this as the end address and place.
                                _pendingGridAddress = capturedAddr;
                                _btnPlace.Enabled = true;
                                OnPlaceClicked();
                            }
                            return;
                        }
                        // Normal single-address category
                        _pendingGridAddress = capturedAddr;
                        // For single-address categories the pending address is set, button states
                        // are refreshed, and then placement runs.
                        UpdateButtonStates();
                        OnPlaceClicked();
                    };
                    menu.Items.Add(itemPlace);
                }

                // ── Bay void / restore (Plan view, any category) ──────────────
                if (IsPlanView)
                {
                    // The nearest area code locates the bay. An empty code adds no void item.
                    string cellCode = _canvas.GetNearestAreaCode(e.ScreenPoint);
                    if (!string.IsNullOrEmpty(cellCode))
                    {
                        var bayItems = _canvas.GetBayAreaRecords(cellCode);
                        // A bay counts as voided only if it has records and every one of them is
                        // void. A bay with no records gets a disabled "Void" item.
                        bool isBayVoided = bayItems.Count > 0 && bayItems.All(GetIsVoidFlag);
                        var voidLabel = isBayVoided ? "Restore This Bay" : "Void This Bay";
                        var itemVoid = new ButtonMenuItem
                        {
                            Text = $"{voidLabel}  ({cellCode})",
                            Enabled = bayItems.Count > 0,
                        };
                        itemVoid.Click += (s2, e2) => ToggleBayVoid(cellCode);
                        // A separator is added only when Update/Delete or Place items come before
                        // it.
                        if (menu.Items.Count > 0) menu.Items.Add(new SeparatorMenuItem());
                        menu.Items.Add(itemVoid);
                    }
                }

                // The menu is shown only if it has at least one item.
                if (menu.Items.Count > 0)
                    menu.Show(_canvas, e.ScreenPoint);
            };

            // The view is fitted to the content once the form is shown.
            Shown += (s, e) =>
            {
                _canvas.FitToContent();
                _canvas.Invalidate();
            };
        }

        /// <summary>True when the current canvas view is the Plan (top-down) view.</summary>
        private bool IsPlanView => _segView == null || _segView.SelectedIndex != 1;
    }
}
