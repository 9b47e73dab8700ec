/*
 * Keeps the layout editor's buttons, hint strip, menus, cursor and filter chip in step with the
 * selected category, the editor mode and the canvas selection, and holds snapshot-based undo/redo
 * for the layout records. Edits such as bulk property updates and bay void toggling push a
 * serialized snapshot through SaveUndoState before changing records, then invalidate the canvas
 * and call UpdateButtonStates. UpdateButtonStates is the central refresh and ends by calling
 * UpdateModeVisuals and UpdateMenuEnabledStates. Apply clears both stacks and takes the current
 * serialization as the new baseline. Closing with undo entries still pending restores that
 * baseline, so edits that were never applied are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// Layout editor tool window (builds up _data.Layout_* graph).
    /// </summary>
    public partial class LayoutEditorForm : MbpEditorFormBase
	{
		/// <summary>
		/// Returns a new list of IDs from the catalog that matches the category, or an empty list
		/// when _data or that catalog is null. SecondaryBeam, CantileverBeam and TertiaryBeam all
		/// read the secondary beam catalog, and Slab and CantileverSlab share the slab catalog.
		/// Load categories yield Load_ID rather than Type_ID. Openings and unknown keys give an
		/// empty list.
		/// </summary>
		private List<string> GetTypeIdsForCategory(string category)
		{
			if (_data == null) return new List<string>();
			return category switch {
				"Column" => _data.Catalog_Column?.Select(c => c.Type_ID).ToList() ?? new(),
				"MainBeam" => _data.Catalog_MainBeam?.Select(c => c.Type_ID).ToList() ?? new(),
				"SecondaryBeam" or "CantileverBeam" => _data.Catalog_SecondaryBeam?.Select(c => c.Type_ID).ToList() ?? new(),
				"Wall" => _data.Catalog_Wall?.Select(c => c.Type_ID).ToList() ?? new(),
				"CantileverSlab" or "Slab" => _data.Catalog_Slab?.Select(c => c.Type_ID).ToList() ?? new(),
				"Brace" => _data.Catalog_Brace?.Select(c => c.Type_ID).ToList() ?? new(),
				"Post" => _data.Catalog_Post?.Select(c => c.Type_ID).ToList() ?? new(),
				"TertiaryBeam" => _data.Catalog_SecondaryBeam?.Select(c => c.Type_ID).ToList() ?? new(),
				"WallOpening" => new List<string>(),
				"SlabOpening" => new List<string>(),
				"IsolatedFoundation" => _data.Catalog_IsolatedFoundation?.Select(c => c.Type_ID).ToList() ?? new(),
				"StripFoundation" => _data.Catalog_StripFoundation?.Select(c => c.Type_ID).ToList() ?? new(),
				"MatFoundation" => _data.Catalog_MatFoundation?.Select(c => c.Type_ID).ToList() ?? new(),
				"Pile" => _data.Catalog_Pile?.Select(c => c.Type_ID).ToList() ?? new(),
				"BeamPointLoad" => _data.Catalog_PointLoad?.Select(c => c.Load_ID).ToList() ?? new(),
				"BeamLineLoad" => _data.Catalog_LineLoad?.Select(c => c.Load_ID).ToList() ?? new(),
				_ => new()
			};
		}

		/// <summary>
		/// Only slab and secondary beam records carry a void flag here; every other record type
		/// reports false.
		/// </summary>
		private static bool GetIsVoidFlag(object r)
		{
	    return r switch {
				LayoutSlab      s  => s.Is_Void,
				LayoutSecondaryBeam b => b.Is_Void,
				_                    => false
			};
		}

		/// <summary>
		/// A non-empty Parent_Instance_ID decides the match alone, compared case-insensitively with
		/// the secondary beam's Instance_ID. Without it, floor, parent area code and parent
		/// direction must all match, for example floor "2F", area "A1" and direction "X" against
		/// the same values on the beam.
		/// </summary>
		private static bool IsTertiaryChildOf(LayoutTertiaryBeam tb, LayoutSecondaryBeam sb)
		{
			if (tb is null || sb is null) return false;
			if (!string.IsNullOrEmpty(tb.Parent_Instance_ID))
				return string.Equals(tb.Parent_Instance_ID, sb.Instance_ID, StringComparison.OrdinalIgnoreCase);
			return string.Equals(tb.Floor, sb.Floor, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(tb.Parent_Area_Code, sb.Area_Code, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(tb.Parent_Direction, sb.Direction, StringComparison.OrdinalIgnoreCase);
		}

        private void UpdateButtonStates()
        {
            var cat      = GetSelectedCategory();
            bool hasGrid = !string.IsNullOrEmpty(_pendingGridAddress);
            bool hasItem = _selectedLayoutItem != null;

            int  selCount    = _canvas.SelectedItems.Count;
            bool multiSelect = selCount > 1;

            bool isTwoClick = IsTwoClickCategory(cat);
            bool hasStart   = GetStartAddr(cat) != null;

            // Two-click categories need both a stored start point and a current grid address, and
            // single-click categories need only the grid address.
            bool readyToPlace = isTwoClick ? (hasStart && hasGrid) : hasGrid;

            // For categories placed relative to a parent, readiness comes from the sidebar
            // dropdowns instead, and the grid state is ignored.
            if (cat == "WallOpening")
            {
                readyToPlace = _woParentWallDrop != null && !string.IsNullOrEmpty(_woParentWallDrop.SelectedKey);
            }
            else if (cat == "TertiaryBeam")
            {
                readyToPlace = _tbParentSbDrop != null && !string.IsNullOrEmpty(_tbParentSbDrop.SelectedKey)
                            && _tbParentSpanDrop != null && !string.IsNullOrEmpty(_tbParentSpanDrop.SelectedKey);
            }
            else if (cat == "BeamPointLoad" || cat == "BeamLineLoad")
            {
                readyToPlace = _loadParentBeamDrop != null && !string.IsNullOrEmpty(_loadParentBeamDrop.SelectedKey)
                            && _loadLoadIdDrop != null && !string.IsNullOrEmpty(_loadLoadIdDrop.SelectedKey);
            }

            // Categories in CanvasPlacementPendingCategories are view only: all three buttons are
            // hidden and disabled, whatever the mode.
            bool viewOnly = CanvasPlacementPendingCategories.Contains(cat);
            bool create   = _editorMode == EditorMode.Create;

            // Place is shown only in Create mode, and Update and Delete only in Edit mode.
            _btnPlace.Visible = !viewOnly && create;
            _btnUpdate.Visible = !viewOnly && !create;
            _btnDelete.Visible = !viewOnly && !create;

            if (viewOnly)
            {
                _btnPlace.Enabled = false;
                _btnUpdate.Enabled = false;
                _btnDelete.Enabled = false;
                SetHint(HintTone.Info, "ⓘ View only — " + GetCategoryDisplayName(cat) + " cannot be edited here");
            }
            else if (create)
            {
                _btnPlace.Enabled = readyToPlace;
                _btnUpdate.Enabled = false;
                _btnDelete.Enabled = false;
                // The checks run in order, so a selected member's hint wins over the
                // category-specific hints, and these win over the generic grid-click hints.
                if (hasItem)                                    SetHint(HintTone.Create, "Member selected — switch to Edit to modify", showEditLink: true);
                else if (cat == "BeamPointLoad" || cat == "BeamLineLoad")
                                                                SetHint(HintTone.Create, readyToPlace ? "✚ CREATE — click a beam to pick Parent Beam, then Place" : "✚ CREATE — pick Parent Beam & Load ID in the sidebar, then Place");
                else if (cat == "WallOpening")                  SetHint(HintTone.Create, readyToPlace ? "✚ CREATE — Place adds an opening to the selected Parent Wall" : "✚ CREATE — pick Parent Wall in the sidebar, then Place");
                else if (cat == "TertiaryBeam")                 SetHint(HintTone.Create, readyToPlace ? "✚ CREATE — Place adds a tertiary beam under the selected Parent Span" : "✚ CREATE — click a span strip in the preview (or pick Parent Beam & Span), then Place");
                else if (readyToPlace)                           SetHint(HintTone.Create, "✚ CREATE — ready to place");
                else if (isTwoClick && hasStart)                SetHint(HintTone.Create, "✚ CREATE — click end point");
                else                                            SetHint(HintTone.Create, "✚ CREATE — click a grid point");
            }
            else
            {
                _btnPlace.Enabled = false;
                _btnUpdate.Enabled = hasItem;
                _btnDelete.Enabled = hasItem;
                // A multi-selection hint takes precedence over the single-member hint and offers
                // the Update Multiple link.
                if (multiSelect)         SetHint(HintTone.Edit, $"✎ EDIT — {selCount} items selected —", showUpdateMultipleLink: true);
                else if (hasItem)        SetHint(HintTone.Edit, "✎ EDIT — member selected");
                else if (hasGrid)       SetHint(HintTone.Edit, "✎ EDIT — click a member (press Ctrl+1 to place)");
                else                    SetHint(HintTone.Edit, "✎ EDIT — click a member");
            }

            // These run last so the colour bar, cursor and menus reflect the same state just
            // computed.
            UpdateModeVisuals();
            UpdateMenuEnabledStates();
        }

        /// <summary>
        /// Both links are set on every call, so any link not asked for is hidden again.
        /// </summary>
        private void SetHint(HintTone tone, string text, bool showEditLink = false, bool showUpdateMultipleLink = false)
        {
            Color bar, tint, fg;
            switch (tone)
            {
                case HintTone.Create: bar = ModeCreateColor; tint = ModeCreateTint; fg = ModeCreateColor; break;
                case HintTone.Edit: bar = ModeEditColor;  tint = ModeEditTint;  fg = ModeEditColor;  break;
                // HintTone.Info and any other tone use the view-only colours with dim grey text.
                default: bar = ViewOnlyBarColor; tint = ViewOnlyTint; fg = Colors.DimGray; break;
            }
            _hintStripBar.BackgroundColor = bar;
            _hintStrip.BackgroundColor    = tint;
            _lblModeHint.Text             = text;
            _lblModeHint.TextColor        = fg;
            _lnkEditThisMember.Visible    = showEditLink;
            _lnkUpdateMultiple.Visible    = showUpdateMultipleLink;
        }

        private void UpdateModeVisuals()
        {
            bool create   = _editorMode == EditorMode.Create;
            bool viewOnly = CanvasPlacementPendingCategories.Contains(GetSelectedCategory());
            _modeColorBar.BackgroundColor = create ? ModeCreateColor : ModeEditColor;
            // The crosshair cursor appears only in Create mode for a category that can be edited.
            _canvas.Cursor = viewOnly ? Cursors.Default : create ? Cursors.Crosshair : Cursors.Default;
        }

        private void UpdateMenuEnabledStates()
        {
            // When _miUndo is null, no menu item is touched. The other menu items are then used
            // without their own null checks.
            if (_miUndo == null) return;

            _miUndo.Enabled = _undoStack.Count > 0;
            _miRedo.Enabled = _redoStack.Count > 0;

            bool edit = _editorMode == EditorMode.Edit;
            // Update Multiple needs Edit mode and at least two selected items.
            _miUpdateMultiple.Enabled = edit && _canvas.SelectedItems.Count >= 2;
            _miDeleteSelected.Enabled = edit && _selectedLayoutItem != null;

            // A pending start point from a two-click placement also counts as something to clear.
            bool partialLine = _mainBeamStart != null || _wallStart != null || _braceStart != null || _stripFoundationStart != null;
            _miClearSelection.Enabled = (_selectedLayoutItem != null || _canvas.SelectedItems.Count > 0 || !string.IsNullOrEmpty(_pendingGridAddress)) || partialLine;

            bool hasFilter = !string.IsNullOrEmpty(_canvas.FilterTypeId) || !string.IsNullOrEmpty(_canvas.FilterFloor);
            _miClearFilter.Enabled = hasFilter;
        }

        /// <summary>
        /// Clears click state first, then the single and multi selection, and finally refreshes
        /// buttons and hints from the emptied state.
        /// </summary>
        private void ClearAllSelection()
        {
            ClearClickState();
            _selectedLayoutItem = null;
            _canvas.ClearSelection();
            _canvas.ClearMultiSelection();
            _lblPosition.Text = "—";
            UpdateButtonStates();
        }

        private void OpenShortcutList()
        {
            // Keeps a single shortcut window. The Closed handler resets the field, so the next
            // call creates a fresh one.
            if (_shortcutForm == null)
            {
                _shortcutForm = new ShortcutListForm();
                _shortcutForm.Closed += (s, e) => _shortcutForm = null;
                _shortcutForm.Show();
            }
            _shortcutForm.BringToFront();
        }

        /// <summary>
        /// Reuses an open filter window. The drop-downs are refreshed on every call, including when
        /// the window already exists.
        /// </summary>
        private void OpenFilterWindow()
        {
            if (_filterForm == null)
            {
                _filterForm = new LayoutFilterForm();
                _filterForm.FilterChanged += (typeId, floor) =>
                {
                    // The filter window writes both canvas filters directly, then the chip and the
                    // Clear Filter menu item are updated.
                    _canvas.FilterTypeId = typeId;
                    _canvas.FilterFloor  = floor;
                    UpdateFilterChip();
                };
                _filterForm.ClearRequested += (s, e) => ClearFilter();
                _filterForm.Closed += (s, e) => _filterForm = null;
                _filterForm.Show();
            }
            RefreshFilterDropDowns();
            _filterForm.BringToFront();
        }

        private void ClearFilter()
        {
            // Setting both filters to null removes all filtering, and the drop-downs are then
            // refreshed to match.
            _canvas.FilterTypeId = null;
            _canvas.FilterFloor  = null;
            RefreshFilterDropDowns();
        }

        private void UpdateFilterChip()
        {
            string typeId = _canvas.FilterTypeId;
            string floor  = _canvas.FilterFloor;
            bool anyFilter = !string.IsNullOrEmpty(typeId) || !string.IsNullOrEmpty(floor);

            _btnFilterChip.Visible = anyFilter;
            if (anyFilter)
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(typeId)) parts.Add(typeId);
                if (!string.IsNullOrEmpty(floor))  parts.Add(floor);
                // With type "C1" and floor "2F" the chip reads "Filter: C1 · 2F  ✕". With only a
                // floor set, it shows just that floor.
                _btnFilterChip.Text = "Filter: " + string.Join(" · ", parts) + "  ✕";
            }
            UpdateMenuEnabledStates();
        }

        private void OnBulkUpdateClicked()
        {
            var selected = _canvas.SelectedItems.ToList();
            // Bulk update works only on a multi-selection of two or more items.
            if (selected.Count < 2) return;

            var dlg = new BulkEditDialog(GetSelectedCategory());
            if (dlg.ShowModal(this) != DialogResult.Ok) return;

            // The snapshot is taken only after the dialog returns OK, so a cancel leaves the undo
            // stack alone. One snapshot covers the whole batch, so a single Undo reverts every
            // item.
            SaveUndoState();
            int count = 0;
            foreach (var item in selected)
            {
                try
                {
                    // The field name from the dialog is resolved by reflection on each item's own
                    // type. Items that lack the property, or where it is read-only, are skipped
                    // and not counted.
                    var prop = item.GetType().GetProperty(dlg.SelectedField);
                    if (prop == null || !prop.CanWrite) continue;
                    object value;
                    // Values that fail to parse become 0 or 0.0, so "abc" written to a double
                    // property stores 0.0. A bool is true only for "true" in any case, and any
                    // other property type receives the raw string.
                    if (prop.PropertyType == typeof(double))
                        value = double.TryParse(dlg.NewValue, out double d) ? d : 0.0;
                    else if (prop.PropertyType == typeof(int))
                        value = int.TryParse(dlg.NewValue, out int i) ? i : 0;
                    else if (prop.PropertyType == typeof(bool))
                        value = dlg.NewValue.Equals("true", StringComparison.OrdinalIgnoreCase);
                    else
                        value = dlg.NewValue;
                    prop.SetValue(item, value);
                    count++;
                }
                catch { }
            }

            // The multi-selection is cleared after the update, so Update Multiple is disabled
            // until a new selection is made.
            _canvas.ClearMultiSelection();
            _canvas.Invalidate();
            UpdateButtonStates();
            SetStatus($"Updated {count} member(s): {dlg.SelectedField} = {dlg.NewValue}");
        }

        private void ToggleBayVoid(string cellCode)
        {
			try
			{
				// An empty bay returns before any snapshot, so no undo entry is pushed.
				var members = _canvas.GetBayAreaRecords(cellCode);
				if (members.Count == 0) return;

				// If every record is already void, the bay is restored; otherwise every record is
				// voided. For example, three records with one void gives toggleTo = true.
				bool toggleTo = !members.All(GetIsVoidFlag);

				SaveUndoState();
				int changed = 0;
				var voidedSbForTb = new List<LayoutSecondaryBeam>();
				foreach (var r in members)
				{
					switch (r)
					{
						case LayoutSlab s:
							if (s.Is_Void != toggleTo) { s.Is_Void = toggleTo; changed++; }
							break;
						case LayoutSecondaryBeam sb:
							if (sb.Is_Void != toggleTo) { sb.Is_Void = toggleTo; changed++; }
							// Every secondary beam in the bay is collected, even one whose flag
							// did not change, so its tertiary children are still brought to the
							// target state.
							voidedSbForTb.Add(sb);
							break;
					}
				}
				// Tertiary beams are found through IsTertiaryChildOf against the collected beams,
				// and only those whose flag actually flips are counted.
				foreach (var tb in _data.Layout_TertiaryBeam ?? Enumerable.Empty<LayoutTertiaryBeam>())
				{
					if (tb.Is_Void == toggleTo) continue;
					if (voidedSbForTb.Any(sb => IsTertiaryChildOf(tb, sb)))
					{
						tb.Is_Void = toggleTo;
						changed++;
					}
				}

				_canvas.Invalidate();
				UpdateButtonStates();
				SetStatus(toggleTo
					? $"Voided bay {cellCode} ({changed} record(s))."
					: $"Restored bay {cellCode} ({changed} record(s)).");
			}
			catch (Exception ex)
			{
				// The error goes to the status line. An undo snapshot may already have been pushed
				// before the failure.
				SetStatus("[Error]\n" + ex.Message);
			}
		}
		private string GetSelectedCategory()
		{
			var key = _ddCategory.SelectedKey;
			// Keys starting with "__GROUP_" are group headers in the category drop-down, not
			// categories. These fall back to the last valid category, or to the first entry of
			// Categories.
			if (string.IsNullOrEmpty(key) || key.StartsWith("__GROUP_", StringComparison.Ordinal))
				return _lastValidCategoryKey ?? Categories[0];
			return key;
		}

		private void SetStatus(string msg)
        {
            // The label shows the message on one line, with each newline replaced by two spaces,
            // while the tooltip keeps the original text.
            _lblStatus.Text    = (msg ?? "").Replace("\n", "  ");
            _lblStatus.ToolTip = msg;
        }

        private void OnApplyClicked()
        {
            // Commit current state to GH; reset undo baseline
            _undoStack.Clear();
            _redoStack.Clear();
            // The current layouts become the baseline that closing the editor would restore.
            _baselineSnapshot = SerializeLayouts();
            UpdateUndoRedoButtons();
            // ExpireSolution(true) has Grasshopper recompute the owning component with the
            // committed data.
            _ownerComponent.ExpireSolution(true);
            SetStatus("Changes applied.");
        }

        /// <summary>
        /// Unsaved means any undo entry exists. After undoing back to an empty stack the editor
        /// counts as clean, even if redo entries remain.
        /// </summary>
        protected override bool HasUnsavedChanges() => _undoStack.Count > 0;

        protected override void OnEditorClosing(System.ComponentModel.CancelEventArgs e)
        {
            _filterForm?.Close();
            _shortcutForm?.Close();
            // The layouts are rolled back to the last applied baseline only when there are edits
            // and a baseline was recorded.
            if (_undoStack.Count > 0 && _baselineSnapshot != null)
            {
                RestoreLayouts(_baselineSnapshot);
                _undoStack.Clear();
                _redoStack.Clear();
            }
        }

        // ---- Undo / Redo ----

        private void SaveUndoState()
        {
            // Nothing is recorded while there is no data.
            if (_data == null) return;
            _undoStack.Push(SerializeLayouts());
            // A new edit starts a new branch, so the redo history is discarded.
            _redoStack.Clear();
            UpdateUndoRedoButtons();
        }

        private void Undo()
        {
            if (_undoStack.Count == 0) return;
            // The current state goes onto the redo stack before restoring, so Redo can return to
            // it. Redo mirrors this with the undo stack.
            _redoStack.Push(SerializeLayouts());
            RestoreLayouts(_undoStack.Pop());
            UpdateUndoRedoButtons();
            SetStatus($"Undo ({_undoStack.Count} steps remaining)");
        }

        private void Redo()
        {
            if (_redoStack.Count == 0) return;
            _undoStack.Push(SerializeLayouts());
            RestoreLayouts(_redoStack.Pop());
            UpdateUndoRedoButtons();
            SetStatus($"Redo ({_redoStack.Count} steps remaining)");
        }

        private void UpdateUndoRedoButtons()
        {
            _btnUndo.Enabled = _undoStack.Count > 0;
            _btnRedo.Enabled = _redoStack.Count > 0;
            // The unapplied-changes label stays visible while any undo entry exists.
            if (_lblUnapplied != null) _lblUnapplied.Visible = _undoStack.Count > 0;
            UpdateMenuEnabledStates();
            // The window title's dirty marker is refreshed together with the buttons.
            RefreshDirtyTitle();
        }
    }
}
