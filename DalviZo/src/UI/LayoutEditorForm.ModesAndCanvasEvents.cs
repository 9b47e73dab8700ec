/*
 * Drives the layout editor's switching between plan and elevation views, its create and edit
 * modes, the category dropdown, and clicks and hovers on the canvas. View changes funnel into
 * OnViewModeChanged and mode changes into OnEditorModeChanged, whether they come from the
 * segmented controls or from the menu through SetViewMode and SetEditorModeFromMenu. Canvas clicks
 * are routed by the selected category. A hit on an existing member selects it and copies its
 * values into the editor fields through PopulateFieldsFromItem. A click on empty space snaps to a
 * grid intersection or area code and becomes a pending address, or, for two-click categories, a
 * start and then an end. The pending address, the clicked floor and the four per-category start
 * addresses are shared state, and ClearClickState resets all of them together.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using System;

namespace DalviZo.UI
{
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Applies the current IsPlanView value to the canvas and toolbar. The floor picker is
        /// shown only in plan view, while the grid picker and tolerance box are shown only in
        /// elevation. The category list is rebuilt from the other view's groups, and any
        /// half-finished click from the previous view is discarded.
        /// </summary>
        private void OnViewModeChanged()
        {
            bool isPlan = IsPlanView;

            // In elevation, the grid dropdown's key is handed to the canvas before the view mode
            // is set; a missing selection becomes an empty string rather than null.
            if (!isPlan) { _canvas.SelectedGrid = _ddGrid.SelectedKey ?? ""; }

            _canvas.CurrentViewMode = isPlan
                ? LayoutCanvas.ViewMode.Plan
                : LayoutCanvas.ViewMode.Elevation;

            _ddFloor.Visible = isPlan;
            _ddGrid.Visible = !isPlan;
            _lblFloorGrid.Text = isPlan ? "Floor" : "Grid";

            _lblTolerance.Visible = !isPlan;
            _tbTolerance.Visible = !isPlan;

            // Keeps the current category if the new view's groups contain it; otherwise the first
            // listed category is chosen.
            RebuildCategoryDropDown(isElevation: !isPlan);

            ClearClickState();
            UpdateButtonStates();
            _lblPosition.Text = "—";
        }

        /// <summary>
        /// Entering Create drops the current selection, including any multi-selection. Any other
        /// mode discards pending clicks instead. For tertiary beams, it also reloads the existing
        /// beam picked in the dropdown so its values appear for editing.
        /// </summary>
        private void OnEditorModeChanged(EditorMode mode)
        {
            _editorMode = mode;
            SyncModeControls();

            if (mode == EditorMode.Create)
            {
                _selectedLayoutItem = null;
                _canvas.ClearMultiSelection();
            }
            else
            {
                ClearClickState();
                // Reloads only when a real existing beam is chosen: not an empty key and not the
                // "__NEW__" entry.
                if (GetSelectedCategory() == "TertiaryBeam" &&
                    _tbExistingDrop != null &&
                    !string.IsNullOrEmpty(_tbExistingDrop.SelectedKey) &&
                    _tbExistingDrop.SelectedKey != "__NEW__")
                {
                    OnTbExistingChanged();
                }
            }

            UpdateButtonStates();
            // With a member still selected, the label keeps that member's position text.
            if (_selectedLayoutItem == null)
                _lblPosition.Text = "—";
        }

        /// <summary>
        /// Mirrors _editorMode onto the segmented control (index 1 for Edit, 0 otherwise) and the
        /// menu check marks. _suppressModeEvent is raised only for the duration of the index
        /// assignment.
        /// </summary>
        private void SyncModeControls()
        {
            _suppressModeEvent = true;
            _segMode.SelectedIndex = (_editorMode == EditorMode.Edit) ? 1 : 0;
            _suppressModeEvent = false;

            // Only _miModeCreate is null-checked; _miModeEdit is set under the same check.
            if (_miModeCreate != null)
            {
                _miModeCreate.Checked = _editorMode == EditorMode.Create;
                _miModeEdit.Checked = _editorMode == EditorMode.Edit;
            }
        }

        /// <summary>
        /// Menu items may not exist yet, in which case there is nothing to tick.
        /// </summary>
        private void SyncViewControls()
        {
            if (_miViewPlan == null)
                return;

            _miViewPlan.Checked = IsPlanView;
            _miViewElevation.Checked = !IsPlanView;
        }

        /// <summary>
        /// Switching to the view already shown only refreshes the menu ticks. Otherwise it moves
        /// the segmented control (0 for plan, 1 for elevation) with _suppressViewEvent raised, then
        /// applies the change by calling OnViewModeChanged directly.
        /// </summary>
        private void SetViewMode(bool plan)
        {
            if (IsPlanView == plan)
            {
                SyncViewControls();
                return;
            }

            _suppressViewEvent = true;
            _segView.SelectedIndex = plan ? 0 : 1;
            _suppressViewEvent = false;

            OnViewModeChanged();
            SyncViewControls();
        }

        /// <summary>
        /// Choosing a different mode goes through the full OnEditorModeChanged path, which syncs
        /// the controls itself. Choosing the active mode again only resyncs, so the menu ticks stay
        /// consistent.
        /// </summary>
        private void SetEditorModeFromMenu(EditorMode mode)
        {
            if (_editorMode != mode)
            {
                OnEditorModeChanged(mode);
                return;
            }

            SyncModeControls();
        }
        /// <summary>
        /// OnCategoryChanged runs even when the same key survives the rebuild, so the parameter
        /// panel, type list and filters are always rebuilt for the new view.
        /// </summary>
        private void RebuildCategoryDropDown(bool isElevation)
        {
            string keepKey = GetSelectedCategory();
            PopulateCategoryDropDown(isElevation, keepKey);
            OnCategoryChanged();
        }

        /// <summary>
        /// Fills the category dropdown with a non-selectable header row per group followed by that
        /// group's category keys. The category to select is chosen in the same pass. For example,
        /// with groups ("A", [x, y]) and ("B", [z]), the items are __GROUP_0, x, y, __GROUP_1, z;
        /// keepKey z selects z, while an unknown keepKey selects x. If no group has members, the
        /// target key is null.
        /// </summary>
        private void PopulateCategoryDropDown(bool isElevation, string keepKey)
        {
            // Clearing and refilling the list changes the selection; this flag makes
            // OnCategoryDropDownChanged ignore those changes.
            _suppressCategoryEvent = true;
            _ddCategory.Items.Clear();

            var groups = isElevation ? ElevationCategoryGroups : PlanCategoryGroups;
            int groupIdx = 0;
            string firstKey = null;
            bool foundKeep = false;

            foreach (var (groupLabel, members) in groups)
            {
                // Post-increment gives the first header the key "__GROUP_0", the second
                // "__GROUP_1", and so on. Header keys never count as firstKey or as a match for
                // keepKey.
                _ddCategory.Items.Add(new ListItem { Text = groupLabel, Key = "__GROUP_" + groupIdx++ });
                foreach (var key in members)
                {
                    _ddCategory.Items.Add(new ListItem
                    {
                        Text = GetCategoryListDisplayName(key),
                        Key = key
                    });
                    if (firstKey == null)
                        firstKey = key;
                    if (key == keepKey)
                        foundKeep = true;
                }
            }

            string targetKey = foundKeep ? keepKey : firstKey;
            _ddCategory.SelectedKey = targetKey;
            // Recorded so that a later click on a header row can be reverted to this key.
            _lastValidCategoryKey = targetKey;
            _suppressCategoryEvent = false;
        }
        /// <summary>
        /// Header rows cannot stay selected. Picking one restores the last real category under the
        /// suppress flag, so OnCategoryChanged does not run for it. A null key is not treated as a
        /// header; it is recorded and processed like any category.
        /// </summary>
        private void OnCategoryDropDownChanged()
        {
            if (_suppressCategoryEvent)
                return;

            string key = _ddCategory.SelectedKey;

            // Ordinal comparison matches the exact "__GROUP_" prefix written by
            // PopulateCategoryDropDown.
            if (key != null && key.StartsWith("__GROUP_", StringComparison.Ordinal))
            {
                _suppressCategoryEvent = true;
                _ddCategory.SelectedKey = _lastValidCategoryKey;
                _suppressCategoryEvent = false;
                return;
            }

            _lastValidCategoryKey = key;
            OnCategoryChanged();
        }

        /// <summary>
        /// Resets everything tied to the previous category: the selected member, pending clicks,
        /// canvas selection, the tertiary target strip, the parameter panel and the type ID list.
        /// Both canvas filters are cleared before the filter dropdowns are refreshed.
        /// </summary>
        private void OnCategoryChanged()
        {
            string cat = GetSelectedCategory();

            _canvas.SelectedCategory = cat;
            _selectedLayoutItem = null;
            ClearClickState();
            _canvas.ClearSelection();
            _canvas.ClearTertiaryTargetStrip();

            RebuildParamPanel(cat);
            RefreshTypeIdList();
            _canvas.FilterTypeId = null;
            _canvas.FilterFloor = null;
            RefreshFilterDropDowns();

            UpdateButtonStates();
            _lblPosition.Text = "—";
            SetStatus(string.Empty);
        }
        /// <summary>
        /// In plan view only the canvas floor changes. In elevation the new grid is set, the view
        /// is refitted to its content and redrawn. Either way, pending clicks and the selection are
        /// dropped, and the parent-member dropdown is rebuilt for loads, wall openings and tertiary
        /// beams.
        /// </summary>
        private void OnFloorGridChanged()
        {
            bool isPlan = IsPlanView;
            if (isPlan)
                _canvas.SelectedFloor = _ddFloor.SelectedKey;
            else
            {
                _canvas.SelectedGrid = _ddGrid.SelectedKey;
                _canvas.FitToContent();
                _canvas.Invalidate();
            }

            ClearClickState();
            _canvas.ClearSelection();
            string cat = GetSelectedCategory();
            if (cat == "BeamPointLoad" || cat == "BeamLineLoad")
                RebuildLoadParentBeamDropDown();
            else if (cat == "WallOpening")
                RebuildWoParentWallDropDown();
            else if (cat == "TertiaryBeam")
                RebuildTbParentSbDropDown();
            UpdateButtonStates();
            _lblPosition.Text = "—";
        }

        /// <summary>
        /// Resets the single-click address, the clicked floor, all four two-click start addresses
        /// and the canvas marker for the first click. A new two-click category needs its start
        /// field cleared here as well.
        /// </summary>
        private void ClearClickState()
        {
            _pendingGridAddress = null;
            _clickedFloor = null;
            _mainBeamStart = null;
            _wallStart = null;
            _braceStart = null;
            _stripFoundationStart = null;
            _canvas.ClearFirstClickAddress();
        }

        /// <summary>
        /// Routes a canvas click in a fixed order. Tertiary beams are handled first and never reach
        /// generic selection. Next, any hit member is selected. Then load categories try to pick a
        /// parent beam. Only after that does the click snap to an address. Empty-space clicks
        /// always clear the current selection first.
        /// </summary>
        private void OnCanvasItemClicked(object sender, LayoutHitEventArgs e)
        {
            string cat = GetSelectedCategory();

            if (cat == "TertiaryBeam")
            {
                // A hit on an existing tertiary beam selects it in the panel; a hit on a span
                // strip of a secondary beam picks the placement target instead.
                if (e.HitItem is LayoutTertiaryBeam tb)
                {
                    SelectTbInPanel(tb);
                    return;
                }
                if (e.HitItem is TertiaryPlacementHit ph)
                {
                    SelectTbPlacement(ph.Parent, ph.SpanIndex);
                    return;
                }
                SetStatus("Click a secondary-beam span strip to choose placement.");
                return;
            }

            // Selecting a member also discards any half-made click, so a later empty click starts
            // fresh.
            if (e.HitItem != null)
            {
                _selectedLayoutItem = e.HitItem;
                PopulateFieldsFromItem(e.HitItem);
                ClearClickState();
                UpdateButtonStates();
                SetStatus("Member selected.");
                return;
            }

            if (cat == "BeamPointLoad" || cat == "BeamLineLoad")
            {
                // Loads are placed on a parent beam rather than an address, so a missed beam only
                // clears the selection and prompts.
                if (!TrySelectLoadParentBeamAt(e.ScreenPoint))
                {
                    _selectedLayoutItem = null;
                    SetStatus("Click a main beam to set Parent Beam, then press Place.");
                }
                return;
            }

            _selectedLayoutItem = null;

            // A null address means the category does not snap here. This covers area categories in
            // elevation and categories with no snap rule, such as WallOpening.
            string addr = GetSnapAddressAndFloor(e.ScreenPoint, cat, out string clickedFloor);
            if (addr == null)
            {
                SetStatus("Invalid grid position.");
                return;
            }
            // The floor is captured only on the first click of a pair. An end click that reports
            // another floor leaves the start's floor in place.
            if (IsTwoClickCategory(cat))
            {
                if (GetStartAddr(cat) == null)
                    _clickedFloor = clickedFloor ?? _ddFloor.SelectedKey;
                HandleTwoClickAddress(cat, addr);
                return;
            }

            // Each single click replaces the previous pending address. A null floor falls back to
            // the floor dropdown.
            _clickedFloor = clickedFloor ?? _ddFloor.SelectedKey;
            _pendingGridAddress = addr;
            string floorDisp = _clickedFloor ?? "";
            _lblPosition.Text = string.IsNullOrEmpty(floorDisp)
                ? addr
                : floorDisp + " / " + addr;

            UpdateButtonStates();
            // Unlike the label, the status text keeps the " / " separator even when the floor is
            // empty.
            SetStatus("Clicked: " + floorDisp + " / " + addr);
        }

        /// <summary>
        /// These four categories each own a start field in GetStartAddr and SetStartAddr.
        /// </summary>
        private bool IsTwoClickCategory(string cat) =>
            cat == "MainBeam"
            || cat == "Wall"
            || cat == "Brace"
            || cat == "StripFoundation";

        /// <summary>
        /// The first click stores the start and marks it on the canvas. A later click that differs
        /// from it becomes the pending end. For example, with floor "2F", MainBeam clicks on A1
        /// then B1 show "2F / A1 →" and then "2F / A1 → B1". The start is not cleared after the end
        /// is set, so a third click on C1 replaces the end, giving "2F / A1 → C1".
        /// </summary>
        private void HandleTwoClickAddress(string cat, string addr)
        {
            string start = GetStartAddr(cat);
            string floor = _clickedFloor ?? _ddFloor.SelectedKey ?? "";
            string floorPfx = string.IsNullOrEmpty(floor) ? "" : floor + " / ";

            if (start == null)
            {
                SetStartAddr(cat, addr);
                _canvas.SetFirstClickAddress(addr);
                string startLabel = (cat == "Brace") ? "Low-Z side (start)" : "Start";
                SetStatus($"{startLabel}: {floorPfx}{addr}  — click end point");
                _lblPosition.Text = floorPfx + addr + " →";
                UpdateButtonStates();
                return;
            }
            // A repeated click on the start point keeps the start and sets no end.
            if (start == addr)
            {
                SetStatus("Start and end points are the same.");
                return;
            }

            _pendingGridAddress = addr;
            _lblPosition.Text = floorPfx + start + " → " + addr;
            UpdateButtonStates();
            SetStatus($"Ready to place: {floorPfx}{start} → {addr}");
        }

        /// <summary>
        /// Any category not listed falls through to the main beam field, so this must only be
        /// called for two-click categories.
        /// </summary>
        private string GetStartAddr(string cat)
        {
            if (cat == "Wall") return _wallStart;
            if (cat == "Brace") return _braceStart;
            if (cat == "StripFoundation") return _stripFoundationStart;
            return _mainBeamStart;
        }
        /// <summary>
        /// Same fall-through as GetStartAddr: unlisted categories write to _mainBeamStart.
        /// </summary>
        private void SetStartAddr(string cat, string addr)
        {
            if (cat == "Wall") _wallStart = addr;
            else if (cat == "Brace") _braceStart = addr;
            else if (cat == "StripFoundation") _stripFoundationStart = addr;
            else _mainBeamStart = addr;
        }

        /// <summary>
        /// Previews the snapped position under the cursor, but only when nothing is selected and no
        /// click is pending. This keeps the preview from overwriting a selected member's position
        /// or a half-made two-click address.
        /// </summary>
        private void OnCanvasHovered(object sender, PointF screenPt)
        {
            if (_selectedLayoutItem != null) return;

            string addr = GetSnapAddressAndFloor(screenPt, GetSelectedCategory(), out string floor);
            if (!string.IsNullOrEmpty(addr)
                && _pendingGridAddress == null
                && _mainBeamStart == null && _wallStart == null
                && _braceStart == null && _stripFoundationStart == null)
            {
                string floorDisp = floor ?? _ddFloor.SelectedKey ?? "";
                _lblPosition.Text = string.IsNullOrEmpty(floorDisp)
                    ? addr
                    : floorDisp + " / " + addr;
            }
        }

        /// <summary>
        /// Point-like categories snap to the nearest grid intersection, and the canvas reports the
        /// floor through the out parameter. Area categories snap to an area code in plan view only
        /// and report no floor. Every other category yields null.
        /// </summary>
        private string GetSnapAddressAndFloor(PointF screenPt, string category, out string clickedFloor)
        {
            clickedFloor = null;
            switch (category)
            {
                case "Column":
                case "Post":
                case "Wall":
                case "Pile":
                case "MainBeam":
                case "Brace":
                case "CantileverBeam":
                case "IsolatedFoundation":
                case "StripFoundation":
                    return _canvas.GetNearestGridIntersection(screenPt, out _, out clickedFloor);
                case "Slab":
                case "CantileverSlab":
                case "SecondaryBeam":
                case "MatFoundation":
                    if (!IsPlanView)
                        return null;
                    return _canvas.GetNearestAreaCode(screenPt);
                default:
                    return null;
            }
        }

        /// <summary>
        /// For example, "2F" gives "2F / ", and null or an empty string gives "".
        /// </summary>
        private static string FloorPrefix(string floor)
            => string.IsNullOrEmpty(floor) ? "" : floor + " / ";

        /// <summary>
        /// Copies a selected member's values into the type ID box, the position label and the named
        /// parameter fields. Blank text properties fall back to fixed defaults, such as "Top"
        /// justification for main and cantilever beams but "Center" for braces. Numbers are written
        /// with ToString(), so they follow the current culture's format. A type not listed here
        /// sets no fields, but the details expansion still runs.
        /// </summary>
        private void PopulateFieldsFromItem(object item)
        {
            switch (item)
            {
                // A missing grid intersection is shown as "—" after the floor prefix.
                case LayoutColumn col:
                    _cbTypeId.Text = col.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(col.Floor) + (col.Grid_Intersection ?? "—");
                    SetParam("Rotation", col.Rotation.ToString());
                    SetParam("Offset_X", col.Offset_X.ToString());
                    SetParam("Offset_Y", col.Offset_Y.ToString());
                    SetParam("Offset_Base", col.Offset_Base.ToString());
                    SetParam("Offset_Top", col.Offset_Top.ToString());
                    SetParam("Is_Void", col.Is_Void ? "True" : "False");
                    break;

                case LayoutMainBeam mb:
                    _cbTypeId.Text = mb.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(mb.Floor) + mb.Start_Grid + " → " + mb.End_Grid;
                    SetParam("Offset_Start_X", mb.Offset_Start_X.ToString());
                    SetParam("Offset_Start_Y", mb.Offset_Start_Y.ToString());
                    SetParam("Offset_Start_Z", mb.Offset_Start_Z.ToString());
                    SetParam("Offset_End_X", mb.Offset_End_X.ToString());
                    SetParam("Offset_End_Y", mb.Offset_End_Y.ToString());
                    SetParam("Offset_End_Z", mb.Offset_End_Z.ToString());
                    SetParam("Rotation", mb.Rotation.ToString());
                    // Whitespace-only justification is treated as missing and shown as "Top".
                    SetParam("Justification", string.IsNullOrWhiteSpace(mb.Justification) ? "Top" : mb.Justification);
                    SetParam("Is_Void", mb.Is_Void ? "True" : "False");
                    break;

                // Secondary beams carry no type ID. Their per-span values are loaded into
                // _sbModel, and the grid and common dropdowns are then redrawn from it.
                case LayoutSecondaryBeam sb:
                    _lblPosition.Text = FloorPrefix(sb.Floor) + (sb.Area_Code ?? "—");
                    if (_sbDirectionDrop != null) _sbDirectionDrop.SelectedKey = sb.Direction ?? "X";
                    _sbModel = SecondaryBeamSpanModel.FromLayout(sb);
                    if (_sbDivisionStepper != null)
                    {
                        // The previous suppress value is restored rather than reset to false, so a
                        // caller that had already raised it keeps it raised.
                        bool save = _suppressSbEvents;
                        _suppressSbEvents = true;
                        _sbDivisionStepper.Value = _sbModel.Division;
                        _suppressSbEvents = save;
                    }
                    RefreshSbGrid();
                    RefreshSbCommonDropDowns();
                    SetParam("Is_Void", sb.Is_Void ? "True" : "False");
                    break;

                case LayoutTertiaryBeam tb:
                    // For example, floor "3F", an empty parent area code and span index 2 give "3F
                    // / — [span 2]".
                    _lblPosition.Text =
                        FloorPrefix(tb.Floor) +
                        (string.IsNullOrEmpty(tb.Parent_Area_Code) ? "—" : tb.Parent_Area_Code) +
                        $" [span {tb.Parent_Span_Index}]";
                    // The tertiary direction defaults to "Y", while the secondary beam direction
                    // defaults to "X".
                    if (_tbDirectionDrop != null) _tbDirectionDrop.SelectedKey = tb.Direction ?? "Y";
                    _tbModel = TertiaryBeamSpanModel.FromLayout(tb);
                    if (_tbDivisionStepper != null)
                    {
                        // Same save-and-restore of the suppress flag as for secondary beams, here
                        // around the tertiary division stepper.
                        bool save = _suppressTbEvents;
                        _suppressTbEvents = true;
                        _tbDivisionStepper.Value = _tbModel.Division;
                        _suppressTbEvents = save;
                    }
                    RefreshTbGrid();
                    RefreshTbCommonDropDowns();
                    SetParam("Is_Void", tb.Is_Void ? "True" : "False");
                    break;

                case LayoutWall wall:
                    _cbTypeId.Text = wall.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(wall.Floor) + wall.Start_Grid + " → " + wall.End_Grid;
                    SetParam("Offset_Start_X", wall.Offset_Start_X.ToString());
                    SetParam("Offset_Start_Y", wall.Offset_Start_Y.ToString());
                    SetParam("Offset_End_X", wall.Offset_End_X.ToString());
                    SetParam("Offset_End_Y", wall.Offset_End_Y.ToString());
                    SetParam("Is_Void", wall.Is_Void ? "True" : "False");
                    break;

                case LayoutSlab slab:
                    _cbTypeId.Text = slab.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(slab.Floor) + (slab.Area_Code ?? "—");
                    SetParam("Offset_Z", slab.Offset_Z.ToString());
                    SetParam("Is_Void", slab.Is_Void ? "True" : "False");
                    break;

                case LayoutBrace brace:
                    _cbTypeId.Text = brace.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(brace.Floor) + brace.Start_Grid + " → " + brace.End_Grid;
                    // The brace's Type property fills the Brace_Type field, defaulting to
                    // "Single".
                    SetParam("Brace_Type", brace.Type ?? "Single");
                    SetParam("Offset_Start_X", brace.Offset_Start_X.ToString());
                    SetParam("Offset_Start_Y", brace.Offset_Start_Y.ToString());
                    SetParam("Offset_Start_Z", brace.Offset_Start_Z.ToString());
                    SetParam("Offset_End_X", brace.Offset_End_X.ToString());
                    SetParam("Offset_End_Y", brace.Offset_End_Y.ToString());
                    SetParam("Offset_End_Z", brace.Offset_End_Z.ToString());
                    SetParam("Rotation", brace.Rotation.ToString());
                    SetParam("Justification", string.IsNullOrWhiteSpace(brace.Justification) ? "Center" : brace.Justification);
                    SetParam("Is_Void", brace.Is_Void ? "True" : "False");
                    break;

                case LayoutPost post:
                    _cbTypeId.Text = post.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(post.Floor) + (post.Grid_Intersection ?? "—");
                    SetParam("Position_X", post.Position_X.ToString());
                    SetParam("Position_Y", post.Position_Y.ToString());
                    SetParam("Rotation", post.Rotation.ToString());
                    SetParam("Offset_Base", post.Offset_Base.ToString());
                    SetParam("Offset_Top", post.Offset_Top.ToString());
                    SetParam("Is_Void", post.Is_Void ? "True" : "False");
                    break;

                case LayoutCantileverBeam cb:
                    _cbTypeId.Text = cb.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(cb.Floor) + (cb.Base_Grid ?? "—");
                    // Cantilever beams default to type "Beam" and direction "X+".
                    SetParam("CB_Type", cb.Type ?? "Beam");
                    SetParam("CB_Direction", cb.Direction ?? "X+");
                    SetParam("CB_Length", cb.Length.ToString());
                    SetParam("Offset_Start_X", cb.Offset_Start_X.ToString());
                    SetParam("Offset_Start_Y", cb.Offset_Start_Y.ToString());
                    SetParam("Offset_Start_Z", cb.Offset_Start_Z.ToString());
                    SetParam("Offset_End_X", cb.Offset_End_X.ToString());
                    SetParam("Offset_End_Y", cb.Offset_End_Y.ToString());
                    SetParam("Offset_End_Z", cb.Offset_End_Z.ToString());
                    SetParam("Rotation", cb.Rotation.ToString());
                    SetParam("Justification", string.IsNullOrWhiteSpace(cb.Justification) ? "Top" : cb.Justification);
                    SetParam("Is_Void", cb.Is_Void ? "True" : "False");
                    break;

                case LayoutCantileverSlab cs:
                    _cbTypeId.Text = cs.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(cs.Floor) + (cs.Base_Grid ?? "—");
                    // Cantilever slabs also default to direction "X+".
                    SetParam("CS_Direction", cs.Direction ?? "X+");
                    SetParam("CS_Length", cs.Length.ToString());
                    SetParam("Offset_Z", cs.Offset_Z.ToString());
                    SetParam("Is_Void", cs.Is_Void ? "True" : "False");
                    break;

                case LayoutWallOpening wo:
                    // For example, floor "1F", grids A1 to A2 and offset 500 give "1F / A1 → A2
                    // (offset 500mm)". Wall openings set no type ID.
                    _lblPosition.Text = $"{FloorPrefix(wo.Floor)}{wo.Start_Grid} → {wo.End_Grid} (offset {wo.Offset_From_Start}mm)";
                    SetParam("WO_Offset_From_Start", wo.Offset_From_Start.ToString());
                    SetParam("WO_Width", wo.Width.ToString());
                    SetParam("WO_Height", wo.Height.ToString());
                    SetParam("WO_Sill_Height_From_FL", wo.Sill_Height_From_FL.ToString());
                    // A blank opening type is shown as "Void".
                    SetParam("WO_Opening_Type", string.IsNullOrWhiteSpace(wo.Opening_Type) ? "Void" : wo.Opening_Type);
                    SetParam("Is_Void", wo.Is_Void ? "True" : "False");
                    break;

                case LayoutIsolatedFoundation iso:
                    _cbTypeId.Text = iso.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(iso.Floor) + (iso.Grid_Intersection ?? "—");
                    SetParam("Offset_X", iso.Offset_X.ToString());
                    SetParam("Offset_Y", iso.Offset_Y.ToString());
                    SetParam("Offset_Top", iso.Offset_Top.ToString());
                    SetParam("Is_Void", iso.Is_Void ? "True" : "False");
                    break;

                case LayoutPile pile:
                    _cbTypeId.Text = pile.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(pile.Floor) + (pile.Grid_Intersection ?? "—");
                    // A blank pile arrangement is shown as "1P".
                    SetParam("Pile_Arrangement", string.IsNullOrWhiteSpace(pile.Arrangement) ? "1P" : pile.Arrangement);
                    SetParam("Pile_Cap_Width_X", pile.Pile_Cap_Width_X.ToString());
                    SetParam("Pile_Cap_Width_Y", pile.Pile_Cap_Width_Y.ToString());
                    SetParam("Pile_Cap_Depth", pile.Pile_Cap_Depth.ToString());
                    SetParam("Offset_Top", pile.Offset_Top.ToString());
                    SetParam("Is_Void", pile.Is_Void ? "True" : "False");
                    break;

                case LayoutMatFoundation mat:
                    _cbTypeId.Text = mat.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(mat.Floor) + (mat.Area_Code ?? "—");
                    SetParam("Offset_Z", mat.Offset_Z.ToString());
                    SetParam("Is_Void", mat.Is_Void ? "True" : "False");
                    break;

                case LayoutStripFoundation sf:
                    _cbTypeId.Text = sf.Type_ID ?? "";
                    _lblPosition.Text = FloorPrefix(sf.Floor) + sf.Start_Grid + " → " + sf.End_Grid;
                    SetParam("Offset_Start", sf.Offset_Start.ToString());
                    SetParam("Offset_End", sf.Offset_End.ToString());
                    SetParam("Offset_Top", sf.Offset_Top.ToString());
                    SetParam("Is_Void", sf.Is_Void ? "True" : "False");
                    break;

                // Point loads set no type ID. The load ID dropdown is set only if it exists, and a
                // null Load_ID selects the empty key.
                case LayoutBeamPointLoad bpl:
                    _lblPosition.Text = $"{FloorPrefix(bpl.Floor)}{bpl.Start_Grid} → {bpl.End_Grid} (pos {bpl.Position}mm)";
                    if (_loadLoadIdDrop != null) _loadLoadIdDrop.SelectedKey = bpl.Load_ID ?? "";
                    SetParam("BPL_Position", bpl.Position.ToString());
                    break;

                case LayoutBeamLineLoad bll:
                    // For example, floor "2F", grids B1 to B3 and range 0 to 3000 give "2F / B1 →
                    // B3 [0–3000]".
                    _lblPosition.Text = $"{FloorPrefix(bll.Floor)}{bll.Start_Grid} → {bll.End_Grid} [{bll.Range_Start}–{bll.Range_End}]";
                    if (_loadLoadIdDrop != null) _loadLoadIdDrop.SelectedKey = bll.Load_ID ?? "";
                    SetParam("BLL_Range_Start", bll.Range_Start.ToString());
                    SetParam("BLL_Range_End", bll.Range_End.ToString());
                    break;
            }

            // Runs after every item, including types that matched no case above.
            AutoExpandDetailsIfNonDefault();
        }
    }
}
