/*
 * Copies values from the editor's input controls onto the selected layout member, deletes members
 * from the building data after the user confirms, and rebuilds the editor's selectors when the
 * data is replaced or refreshed. UpdateMember and RemoveMember both branch on the member's runtime
 * type, so each member kind maps to its own parameter keys and its own list in _data. UpdateData
 * and RefreshAll share a refresh chain that starts with _canvas.SetData, because the floor and
 * grid labels, type lists and filter lists are read back from the canvas and from the current
 * category. UpdateData also clears the undo and redo history and records a new baseline, while
 * RefreshAll leaves the history intact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Eto.Forms;
using DalviZo.Data;
using DalviZo.Core;

namespace DalviZo.UI
{
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        // -----------------------------------------------
        // 部材プロパティ更新
        // -----------------------------------------------
        private void UpdateMember(object item)
        {
            // No case matches a null item or a type that is not listed, so such an item is left
            // unchanged. Each case writes every editable field of its member kind from the current
            // control values, not only the fields the user changed.
            switch (item)
            {
                case LayoutColumn col:
                    // The null-conditional means a null combo text stores a null Type_ID rather
                    // than an empty string.
                    col.Type_ID      = _cbTypeId.Text?.Trim();
                    col.Rotation     = GetParamDouble("Rotation",    0);
                    col.Offset_X     = GetParamDouble("Offset_X",    0);
                    col.Offset_Y     = GetParamDouble("Offset_Y",    0);
                    col.Offset_Base  = GetParamDouble("Offset_Base", 0);
                    col.Offset_Top   = GetParamDouble("Offset_Top",  0);
                    col.Is_Void      = GetParamBool("Is_Void");
                    break;

                case LayoutMainBeam girder:
                    girder.Type_ID        = _cbTypeId.Text?.Trim();
                    girder.Offset_Start_X = GetParamDouble("Offset_Start_X", 0);
                    girder.Offset_Start_Y = GetParamDouble("Offset_Start_Y", 0);
                    girder.Offset_Start_Z = GetParamDouble("Offset_Start_Z", 0);
                    girder.Offset_End_X   = GetParamDouble("Offset_End_X",   0);
                    girder.Offset_End_Y   = GetParamDouble("Offset_End_Y",   0);
                    girder.Offset_End_Z   = GetParamDouble("Offset_End_Z",   0);
                    girder.Rotation       = GetParamDouble("Rotation",       0);
                    girder.Justification  = GetParam("Justification", "Top");
                    girder.Is_Void        = GetParamBool("Is_Void");
                    break;

                case LayoutSecondaryBeam sb:
                    // SelectedKey is null when the dropdown does not exist or has no selection,
                    // and in that case the member keeps its current direction. The direction is
                    // written before EnsureSbModel and ApplyTo, and EnsureSbModel must run first
                    // so that _sbModel exists when ApplyTo is called.
                    sb.Direction          = _sbDirectionDrop?.SelectedKey ?? sb.Direction;
                    EnsureSbModel();
                    _sbModel.ApplyTo(sb);
                    sb.Is_Void            = GetParamBool("Is_Void");
                    break;

                case LayoutTertiaryBeam tb:
                    // Follows the same order as the secondary-beam case, using the tertiary
                    // dropdown and model.
                    tb.Direction          = _tbDirectionDrop?.SelectedKey ?? tb.Direction;
                    EnsureTbModel();
                    _tbModel.ApplyTo(tb);
                    tb.Is_Void            = GetParamBool("Is_Void");
                    break;

                case LayoutWall wall:
                    wall.Type_ID           = _cbTypeId.Text?.Trim();
                    wall.Offset_Start_X    = GetParamDouble("Offset_Start_X", 0);
                    wall.Offset_Start_Y    = GetParamDouble("Offset_Start_Y", 0);
                    wall.Offset_End_X      = GetParamDouble("Offset_End_X",   0);
                    wall.Offset_End_Y      = GetParamDouble("Offset_End_Y",   0);
                    wall.Is_Void           = GetParamBool("Is_Void");
                    break;

                case LayoutSlab slab:
                    slab.Type_ID  = _cbTypeId.Text?.Trim();
                    slab.Offset_Z = GetParamDouble("Offset_Z", 0);
                    slab.Is_Void  = GetParamBool("Is_Void");
                    break;

                case LayoutBrace brace:
                    brace.Type_ID         = _cbTypeId.Text?.Trim();
                    brace.Type            = GetParam("Brace_Type", "Single");
                    brace.Offset_Start_X  = GetParamDouble("Offset_Start_X", 0);
                    brace.Offset_Start_Y  = GetParamDouble("Offset_Start_Y", 0);
                    brace.Offset_Start_Z  = GetParamDouble("Offset_Start_Z", 0);
                    brace.Offset_End_X    = GetParamDouble("Offset_End_X",   0);
                    brace.Offset_End_Y    = GetParamDouble("Offset_End_Y",   0);
                    brace.Offset_End_Z    = GetParamDouble("Offset_End_Z",   0);
                    brace.Rotation        = GetParamDouble("Rotation",       0);
                    brace.Justification   = GetParam("Justification", "Center");
                    brace.Is_Void         = GetParamBool("Is_Void");
                    break;

                case LayoutPost post:
                    post.Type_ID      = _cbTypeId.Text?.Trim();
                    post.Position_X   = GetParamDouble("Position_X", 0);
                    post.Position_Y   = GetParamDouble("Position_Y", 0);
                    post.Rotation     = GetParamDouble("Rotation",   0);
                    post.Offset_Base  = GetParamDouble("Offset_Base", 0);
                    post.Offset_Top   = GetParamDouble("Offset_Top",  0);
                    post.Is_Void      = GetParamBool("Is_Void");
                    break;

                case LayoutCantileverBeam cb:
                    cb.Type_ID        = _cbTypeId.Text?.Trim();
                    cb.Type           = GetParam("CB_Type", "Beam");
                    cb.Direction      = GetParam("CB_Direction", "X+");
                    cb.Length         = GetParamDouble("CB_Length", 1000);
                    cb.Offset_Start_X = GetParamDouble("Offset_Start_X", 0);
                    cb.Offset_Start_Y = GetParamDouble("Offset_Start_Y", 0);
                    cb.Offset_Start_Z = GetParamDouble("Offset_Start_Z", 0);
                    cb.Offset_End_X   = GetParamDouble("Offset_End_X",   0);
                    cb.Offset_End_Y   = GetParamDouble("Offset_End_Y",   0);
                    cb.Offset_End_Z   = GetParamDouble("Offset_End_Z",   0);
                    cb.Rotation       = GetParamDouble("Rotation",       0);
                    cb.Justification  = GetParam("Justification", "Top");
                    cb.Is_Void        = GetParamBool("Is_Void");
                    break;

                case LayoutCantileverSlab cs:
                    cs.Type_ID    = _cbTypeId.Text?.Trim();
                    cs.Direction  = GetParam("CS_Direction", "X+");
                    cs.Length     = GetParamDouble("CS_Length", 800);
                    cs.Offset_Z   = GetParamDouble("Offset_Z", 0);
                    cs.Is_Void    = GetParamBool("Is_Void");
                    break;

                // Wall openings carry no Type_ID, so the type combo is not read here.
                case LayoutWallOpening wo:
                    wo.Offset_From_Start  = GetParamDouble("WO_Offset_From_Start", 0);
                    wo.Width              = GetParamDouble("WO_Width",  1200);
                    wo.Height             = GetParamDouble("WO_Height", 2100);
                    wo.Sill_Height_From_FL = GetParamDouble("WO_Sill_Height_From_FL", 0);
                    wo.Opening_Type       = GetParam("WO_Opening_Type", "Void");
                    wo.Is_Void            = GetParamBool("Is_Void");
                    break;

                case LayoutIsolatedFoundation iso:
                    iso.Type_ID   = _cbTypeId.Text?.Trim();
                    iso.Offset_X  = GetParamDouble("Offset_X", 0);
                    iso.Offset_Y  = GetParamDouble("Offset_Y", 0);
                    iso.Offset_Top = GetParamDouble("Offset_Top", 0);
                    iso.Is_Void   = GetParamBool("Is_Void");
                    break;

                case LayoutPile pile:
                    pile.Type_ID         = _cbTypeId.Text?.Trim();
                    pile.Arrangement     = GetParam("Pile_Arrangement", "1P");
                    pile.Pile_Cap_Width_X = GetParamDouble("Pile_Cap_Width_X", 0);
                    pile.Pile_Cap_Width_Y = GetParamDouble("Pile_Cap_Width_Y", 0);
                    pile.Pile_Cap_Depth   = GetParamDouble("Pile_Cap_Depth",   0);
                    pile.Offset_Top       = GetParamDouble("Offset_Top",       0);
                    pile.Is_Void          = GetParamBool("Is_Void");
                    break;

                case LayoutMatFoundation mat:
                    mat.Type_ID   = _cbTypeId.Text?.Trim();
                    mat.Offset_Z  = GetParamDouble("Offset_Z", 0);
                    mat.Is_Void   = GetParamBool("Is_Void");
                    break;

                case LayoutStripFoundation sf:
                    sf.Type_ID      = _cbTypeId.Text?.Trim();
                    sf.Offset_Start = GetParamDouble("Offset_Start", 0);
                    sf.Offset_End   = GetParamDouble("Offset_End",   0);
                    sf.Offset_Top   = GetParamDouble("Offset_Top",   0);
                    sf.Is_Void      = GetParamBool("Is_Void");
                    break;

                // Load members are not given Type_ID or Is_Void; only the load reference and its
                // position on the beam are updated.
                case LayoutBeamPointLoad bpl:
                    bpl.Load_ID  = _loadLoadIdDrop?.SelectedKey ?? bpl.Load_ID;
                    bpl.Position = GetParamDouble("BPL_Position", 0);
                    break;

                case LayoutBeamLineLoad bll:
                    bll.Load_ID      = _loadLoadIdDrop?.SelectedKey ?? bll.Load_ID;
                    bll.Range_Start  = GetParamDouble("BLL_Range_Start", 0);
                    bll.Range_End    = GetParamDouble("BLL_Range_End",   0);
                    break;
            }
        }

        private void OnDeleteClicked()
        {
            // With nothing selected there is nothing to confirm or delete, so the method returns
            // before showing the dialog.
            if (_selectedLayoutItem == null) return;

            // Topmost is cleared while the modal confirmation is open and restored right after it,
            // whatever the user answers.
            Topmost = false;
            var res = MessageBox.Show(this, "Delete the selected member?", "Confirm Delete",
                MessageBoxButtons.YesNo, MessageBoxType.Question);
            Topmost = true;
            if (res != DialogResult.Yes) return;
            try
            {
                // The undo state is saved before the removal so that undo can bring the deleted
                // member back. Any exception from these steps is shown in the status text instead
                // of being raised.
                SaveUndoState();
                RemoveMember(_selectedLayoutItem);
                // The selection is cleared on both the form and the canvas so that neither one
                // keeps a reference to the removed member.
                _selectedLayoutItem = null;
                _canvas.ClearSelection();
                UpdateButtonStates();
                _lblPosition.Text = "—";
                SetStatus("Deleted.");
                _canvas.Invalidate();
            }
            catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
        }

        private void RemoveMember(object item)
        {
            // Each case removes the member from the list that matches its type. If that list in
            // _data is null, nothing happens and no error is raised.
            switch (item)
            {
                case LayoutColumn col:           _data.Layout_Column?.Remove(col);             break;
                case LayoutMainBeam beam:        _data.Layout_MainBeam?.Remove(beam);           break;
                case LayoutSecondaryBeam sb:     _data.Layout_SecondaryBeam?.Remove(sb);       break;
                case LayoutTertiaryBeam tb:      _data.Layout_TertiaryBeam?.Remove(tb);         break;
                case LayoutWall wall:            _data.Layout_Wall?.Remove(wall);               break;
                case LayoutSlab slab:            _data.Layout_Slab?.Remove(slab);               break;
                case LayoutBrace brace:          _data.Layout_Brace?.Remove(brace);             break;
                case LayoutPost post:            _data.Layout_Post?.Remove(post);               break;
                case LayoutCantileverBeam cb:    _data.Layout_CantileverBeam?.Remove(cb);      break;
                case LayoutCantileverSlab cs:    _data.Layout_CantileverSlab?.Remove(cs);      break;
                case LayoutIsolatedFoundation i: _data.Layout_IsolatedFoundation?.Remove(i);   break;
                case LayoutPile p:               _data.Layout_Pile?.Remove(p);                  break;
                case LayoutWallOpening wo:       _data.Layout_WallOpening?.Remove(wo);         break;
                case LayoutMatFoundation mat:    _data.Layout_MatFoundation?.Remove(mat);       break;
                case LayoutStripFoundation sf:   _data.Layout_StripFoundation?.Remove(sf);     break;
                case LayoutBeamPointLoad bpl:    _data.Layout_BeamPointLoad?.Remove(bpl);      break;
                case LayoutBeamLineLoad bll:     _data.Layout_BeamLineLoad?.Remove(bll);       break;
            }
        }

        private void OnRefreshCatalogClicked()
        {
            // ExpireSolution(true) asks Grasshopper to recompute the owning component's solution.
            // The status text is set as soon as that request is made.
            _ownerComponent.ExpireSolution(true);
            SetStatus("Catalog refreshed.");
        }

        public void UpdateData(BuildingData data)
        {
            // SetData has to run before the selector refreshes below, because they read the floor
            // and grid labels from the canvas.
            _data = data;
            _canvas.SetData(data);
            RefreshTypeIdList();
            RefreshFloorGridSelectors();
            _canvas.Invalidate();
            ApplyAutoTolerance();

            // The history is cleared because the snapshots on both stacks belong to the data that
            // was just replaced. The baseline is then taken from the newly loaded layouts.
            _undoStack.Clear();
            _redoStack.Clear();
            _baselineSnapshot = SerializeLayouts();
            UpdateUndoRedoButtons();
        }

        private void RefreshAll()
        {
            // Runs the same refresh steps as UpdateData but keeps the undo and redo stacks. It
            // also reapplies the category-dependent UI through OnCategoryChanged.
            _canvas.SetData(_data);
            RefreshFloorGridSelectors();
            RefreshTypeIdList();
            UpdateButtonStates();
            OnCategoryChanged();
            ApplyAutoTolerance();
        }

        private void ApplyAutoTolerance()
        {
            // The tolerance is the larger of 1 and 5% of the smallest positive X or Y grid span.
            // For spans 6000 and 3000 it is 150, and for a smallest span of 10 it is 1. Grids on
            // other axes, and spans of zero or less, are ignored.
            if (_data?.Grids == null) return;

            var xSpans = _data.Grids.Where(g => g.Axis == "X" && g.Span > 0).Select(g => g.Span);
            var ySpans = _data.Grids.Where(g => g.Axis == "Y" && g.Span > 0).Select(g => g.Span);
            var allSpans = xSpans.Concat(ySpans).ToList();

            // With no usable spans, the existing tolerance text and canvas value stay as they are.
            if (allSpans.Count == 0) return;

            double tol = Math.Max(1.0, allSpans.Min() * 0.05);

            // The text box shows a rounded integer, while the canvas receives the unrounded value.
            // For a smallest span of 4550, tol is 227.5, the box shows "228" and the canvas uses
            // 227.5.
            _tbTolerance.Text = ((int)Math.Round(tol)).ToString();
            _canvas.ElevationTolerance = tol;
        }

        private void RefreshFloorGridSelectors()
        {
            // The previous keys are read before the item lists are cleared so the user's floor and
            // grid choices can be restored.
            string prevFloor = _ddFloor.SelectedKey;
            string prevGrid  = _ddGrid.SelectedKey;

            var floorLabels = _canvas.GetFloorLabels();
            var xLabels     = _canvas.GetXGridLabels();
            var yLabels     = _canvas.GetYGridLabels();

            _ddFloor.Items.Clear();
            foreach (var fl in floorLabels) _ddFloor.Items.Add(new ListItem { Text = fl, Key = fl });
            if (!string.IsNullOrEmpty(prevFloor))
            {
                _ddFloor.SelectedKey = prevFloor;
                // If the previous floor no longer exists, SelectedIndex stays below zero and the
                // first floor is chosen instead. An empty list is left with no selection.
                if (_ddFloor.SelectedIndex < 0 && _ddFloor.Items.Count > 0) _ddFloor.SelectedIndex = 0;
            }
            else if (_ddFloor.Items.Count > 0) _ddFloor.SelectedIndex = 0;

            _ddGrid.Items.Clear();
            // The grid dropdown holds the X-axis labels first and then the Y-axis labels, in one
            // list.
            foreach (var gl in xLabels) _ddGrid.Items.Add(new ListItem { Text = gl, Key = gl });
            foreach (var gl in yLabels) _ddGrid.Items.Add(new ListItem { Text = gl, Key = gl });
            if (!string.IsNullOrEmpty(prevGrid))
            {
                _ddGrid.SelectedKey = prevGrid;
                if (_ddGrid.SelectedIndex < 0 && _ddGrid.Items.Count > 0) _ddGrid.SelectedIndex = 0;
            }
            else if (_ddGrid.Items.Count > 0) _ddGrid.SelectedIndex = 0;

            // Only one selector is visible at a time: the floor selector in plan view, and the
            // grid selector in other views.
            _ddFloor.Visible = IsPlanView;
            _ddGrid.Visible  = !IsPlanView;
            // OnFloorGridChanged is called even when the restored selection is unchanged, so the
            // view is always updated to match the rebuilt lists.
            OnFloorGridChanged();
            RefreshFilterDropDowns();
        }

        private void RefreshTypeIdList()
        {
            string category = GetSelectedCategory();
            var typeIds = GetTypeIdsForCategory(category);
            // The current text is captured before the DataStore is replaced so the user's choice
            // can be restored if it is still valid.
            string currentSelection = _cbTypeId.Text;

            _cbTypeId.DataStore = typeIds;

            // When the category has no type IDs, the combo is blanked and a warning is shown. When
            // the previous choice is still in the list it is kept. Otherwise the first ID is
            // selected. For example, a previous "C1" that is absent from ["C2","C3"] becomes "C2".
            if (typeIds.Count == 0)
            {
                _cbTypeId.Text = "";
                SetStatus("Warning: No sections available for this category");
            }
            else if (!string.IsNullOrEmpty(currentSelection) && typeIds.Contains(currentSelection))
            {
                _cbTypeId.Text = currentSelection;
            }
            else
            {
                _cbTypeId.Text = typeIds[0];
            }
            RefreshFilterDropDowns();
        }

        private void RefreshFilterDropDowns()
        {
            // When _filterForm is null, the list update is skipped, but the filter chip below is
            // still refreshed. The form receives the current type IDs and floor labels together
            // with the canvas's active filter values.
            _filterForm?.SetLists(
                GetTypeIdsForCategory(GetSelectedCategory()),
                _canvas.GetFloorLabels(),
                _canvas.FilterTypeId,
                _canvas.FilterFloor);
            UpdateFilterChip();
        }
    }
}
