/*
 * Rebuilds the element parameter panel of the layout editor each time the selected category
 * changes. RebuildParamPanel first empties the parameter registry and detail defaults, puts the
 * DOCK splitter back if a secondary- or tertiary-beam span grid was open, and nulls the fields
 * that held the previous secondary- and tertiary-beam controls. It then builds a new DynamicLayout
 * for the category from the AddCheckParam, AddTextParam, AddDropParam and BuildDetailsExpander
 * helpers. For the secondary-beam, tertiary-beam, beam-load and wall-opening categories, it also
 * keeps the new controls in fields, wires their events and fills them. Last, it decides whether
 * the Type ID row is shown and swaps the new layout into _paramPanel.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Category names are matched exactly and are case-sensitive. A name that matches no case
        /// leaves panel null and showTypeView true, so the content area is emptied, and the Type ID
        /// row shows unless CanvasPlacementPendingCategories contains that name. Each call builds a
        /// fresh set of controls and does not reuse the earlier ones.
        /// </summary>
        private void RebuildParamPanel(string category)
        {
            // Emptied first so that nothing from the previous category's panel is left in it when
            // the new rows are added.
            _params.Clear();
            // カテゴリ切替前に SB/TB スパン詳細が開いていた場合は DOCK splitter の位置を復元する。
            if ((_sbSpanExpander != null && _sbSpanExpander.Expanded)
                || (_tbSpanExpander != null && _tbSpanExpander.Expanded))
            {
                // This check must run before the expander fields are set to null below; after that
                // it would always see null, and the splitter would keep the position it had while
                // the span grid was open. A position the user chose by dragging
                // (_splitterUserMoved) is kept, and nothing happens if there is no _splitter.
                if (!_splitterUserMoved && _splitter != null)
                {
                    SetSplitterPosition(_splitterRestorePos);
                }
            }
            // The previous panel's secondary- and tertiary-beam controls are dropped, so code that
            // tests these fields for null sees them as gone until the SecondaryBeam or
            // TertiaryBeam case below creates new ones. The beam-load and wall-opening dropdown
            // fields are not reset here; they are only replaced when their own category is built.
            _sbModel = null;
            _sbDirectionDrop = null;
            _sbDivisionStepper = null;
            _sbCommonTypeDrop = null;
            _sbCommonSlabDrop = null;
            _sbSpanExpander = null;
            _sbSpanGrid = null;
            _tbModel = null;
            _tbParentSbDrop = null;
            _tbParentSpanDrop = null;
            _tbExistingDrop = null;
            _tbDirectionDrop = null;
            _tbDivisionStepper = null;
            _tbCommonTypeDrop = null;
            _tbCommonSlabDrop = null;
            _tbSpanExpander = null;
            _tbSpanGrid = null;
            _detailsExpander = null;
            // Cleared together with _params, so default values recorded by the previous category's
            // detail rows do not carry over.
            _detailParamDefaults.Clear();
            // Five categories set this to false because they have their own selectors:
            // SecondaryBeam, BeamPointLoad, BeamLineLoad, WallOpening and TertiaryBeam. Every
            // other case keeps the Type ID row, subject to the pending-placement check at the end.
            bool showTypeView = true;
            // Stays null only when no case matches. Every listed case assigns a layout.
            DynamicLayout panel = null;
            switch (category)
            {
                // Most structural categories follow this pattern: an Is_Void checkbox, then a
                // collapsible details section whose numeric text rows all start at "0".
                case "Column":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Rotation", "Rotation (°)", "0");
                        AddDetailTextParam(det, "Offset_X", "Offset_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Y", "Offset_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_Base", "Offset_Base (mm)", "0");
                        AddDetailTextParam(det, "Offset_Top", "Offset_Top (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "MainBeam":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_Start_X", "Offset_Start_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Y", "Offset_Start_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Z", "Offset_Start_Z (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_X", "Offset_End_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Y", "Offset_End_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Z", "Offset_End_Z (mm)", "0");
                        AddDetailTextParam(det, "Rotation", "Rotation (°)", "0");
                        // MainBeam and CantileverBeam start Justification at "Top"; Brace starts
                        // it at "Center".
                        AddDetailDropParam(det, "Justification", "Justification (Z)", new[] { "Top", "Center", "Bottom" }, "Top");
                    }));
                    panel.EndVertical();
                    break;
                case "SecondaryBeam":
                    // Secondary beams are laid out with direction, division count and shared type
                    // dropdowns instead of the usual Type ID row. Each control is kept in an _sb
                    // field so the event handlers can reach it.
                    showTypeView = false;
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    _sbDirectionDrop = new DropDown { Width = SbPanelControlWidth };
                    _sbDirectionDrop.Items.Add(new ListItem { Text = "X", Key = "X" });
                    _sbDirectionDrop.Items.Add(new ListItem { Text = "Y", Key = "Y" });
                    // Direction starts at "X" (index 0). No change handler is attached to this
                    // dropdown in this method.
                    _sbDirectionDrop.SelectedIndex = 0;
                    panel.Add(new Label { Text = "Direction" });
                    panel.Add(_sbDirectionDrop, false, false);
                    // Division accepts whole numbers from 1 to 50 and starts at 1.
                    _sbDivisionStepper = new NumericStepper { MinValue = 1, MaxValue = 50, DecimalPlaces = 0, Value = 1, Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Division" });
                    panel.Add(_sbDivisionStepper, false, false);
                    // CommonTypeDrop / CommonSlabDrop / SpanGrid / SpanExpander は ResetSbModelToDefaults() より前に
                    // 初期化しておく。
                    _sbCommonTypeDrop = new DropDown { Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Type ID (all spans)" });
                    panel.Add(_sbCommonTypeDrop, false, false);
                    _sbCommonSlabDrop = new DropDown { Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Slab Type ID (all)" });
                    panel.Add(_sbCommonSlabDrop, false, false);
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    // The per-span grid is placed inside an expander that starts collapsed, so it
                    // only takes up space once the user opens "Span Details…".
                    _sbSpanGrid = BuildSbSpanGrid();
                    _sbSpanExpander = new Expander
                    {
                        Header = new Label { Text = "Span Details…", Font = new Font(SystemFont.Bold, 9f) },
                        Expanded = false,
                        Content = _sbSpanGrid
                    };
                    panel.Add(_sbSpanExpander);
                    panel.EndVertical();
                    // Handlers are attached only after every SB control has been created. If
                    // ResetSbModelToDefaults raises any of these events, the handler finds none of
                    // the _sb fields null.
                    _sbDivisionStepper.ValueChanged += (s, e) => OnSbDivisionChanged();
                    _sbCommonTypeDrop.SelectedIndexChanged += (s, e) => OnSbCommonTypeChanged();
                    _sbCommonSlabDrop.SelectedIndexChanged += (s, e) => OnSbCommonSlabChanged();
                    _sbSpanExpander.ExpandedChanged += (s, e) => OnSbSpanExpanderChanged();
                    // Runs last in this case, after the controls and handlers exist.
                    ResetSbModelToDefaults();
                    break;
                case "Wall":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_Start_X", "Offset_Start_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Y", "Offset_Start_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_X", "Offset_End_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Y", "Offset_End_Y (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "Slab":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // Slab has no details expander; its only offset is a plain text row.
                    AddTextParam(panel, "Offset_Z", "Offset_Z (mm)", "0");
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.EndVertical();
                    break;
                case "Brace":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // No default argument is passed here, unlike the detail dropdowns, which name
                    // their starting item.
                    AddDropParam(panel, "Brace_Type", "Type", new[] { "Single", "Double" });
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_Start_X", "Offset_Start_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Y", "Offset_Start_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Z", "Offset_Start_Z (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_X", "Offset_End_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Y", "Offset_End_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Z", "Offset_End_Z (mm)", "0");
                        AddDetailTextParam(det, "Rotation", "Rotation (°)", "0");
                        AddDetailDropParam(det, "Justification", "Justification (Z)", new[] { "Top", "Center", "Bottom" }, "Center");
                    }));
                    panel.EndVertical();
                    break;
                case "Post":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Position_X", "Position_X (mm)", "0");
                        AddDetailTextParam(det, "Position_Y", "Position_Y (mm)", "0");
                        AddDetailTextParam(det, "Rotation", "Rotation (°)", "0");
                        AddDetailTextParam(det, "Offset_Base", "Offset_Base (mm)", "0");
                        AddDetailTextParam(det, "Offset_Top", "Offset_Top (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "CantileverBeam":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // "BeamNose" is offered only when IsPlanView is true; in other views the Type
                    // dropdown holds just "Beam".
                    var cbTypeItems = IsPlanView
                        ? new[] { "Beam", "BeamNose" }
                        : new[] { "Beam" };
                    AddDropParam(panel, "CB_Type", "Type", cbTypeItems);
                    AddDropParam(panel, "CB_Direction", "Direction", new[] { "X+", "X-", "Y+", "Y-" });
                    // Cantilever beams start with a length of 1000 mm, and cantilever slabs
                    // (below) with 800 mm.
                    AddTextParam(panel, "CB_Length", "Length (mm)", "1000");
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_Start_X", "Offset_Start_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Y", "Offset_Start_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_Start_Z", "Offset_Start_Z (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_X", "Offset_End_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Y", "Offset_End_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_End_Z", "Offset_End_Z (mm)", "0");
                        AddDetailTextParam(det, "Rotation", "Rotation (°)", "0");
                        AddDetailDropParam(det, "Justification", "Justification (Z)", new[] { "Top", "Center", "Bottom" }, "Top");
                    }));
                    panel.EndVertical();
                    break;
                case "CantileverSlab":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // Same four direction choices as CB_Direction, in the same order.
                    AddDropParam(panel, "CS_Direction", "Direction", new[] { "X+", "X-", "Y+", "Y-" });
                    AddTextParam(panel, "CS_Length", "Length (mm)", "800");
                    AddTextParam(panel, "Offset_Z", "Offset_Z (mm)", "0");
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.EndVertical();
                    break;
                case "IsolatedFoundation":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_X", "Offset_X (mm)", "0");
                        AddDetailTextParam(det, "Offset_Y", "Offset_Y (mm)", "0");
                        AddDetailTextParam(det, "Offset_Top", "Offset_Top (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "Pile":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // Nine arrangement choices, "1P" through "9P".
                    AddDropParam(panel, "Pile_Arrangement", "Arrangement",
                        new[] { "1P", "2P", "3P", "4P", "5P", "6P", "7P", "8P", "9P" });
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Pile_Cap_Width_X", "Pile_Cap_Width_X (mm)", "0");
                        AddDetailTextParam(det, "Pile_Cap_Width_Y", "Pile_Cap_Width_Y (mm)", "0");
                        AddDetailTextParam(det, "Pile_Cap_Depth", "Pile_Cap_Depth (mm)", "0");
                        AddDetailTextParam(det, "Offset_Top", "Offset_Top (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "MatFoundation":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddTextParam(panel, "Offset_Z", "Offset_Z (mm)", "0");
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.EndVertical();
                    break;
                case "StripFoundation":
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.Add(BuildDetailsExpander(det =>
                    {
                        AddDetailTextParam(det, "Offset_Start", "Offset_Start (mm)", "0");
                        AddDetailTextParam(det, "Offset_End", "Offset_End (mm)", "0");
                        AddDetailTextParam(det, "Offset_Top", "Offset_Top (mm)", "0");
                    }));
                    panel.EndVertical();
                    break;
                case "BeamPointLoad":
                    showTypeView = false;
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // The point-load panel is made of three dropdowns, parent beam, catalog
                    // Load_ID and existing load, plus a position row. They are stored in _load
                    // fields that the BeamLineLoad case also uses.
                    _loadParentBeamDrop = new DropDown();
                    panel.Add(new Label { Text = "Parent Beam" });
                    panel.Add(_loadParentBeamDrop);
                    _loadLoadIdDrop = new DropDown();
                    panel.Add(new Label { Text = "Load_ID (Catalog)" });
                    panel.Add(_loadLoadIdDrop);
                    _loadExistingDrop = new DropDown();
                    panel.Add(new Label { Text = "Existing Load (edit)" });
                    panel.Add(_loadExistingDrop);
                    // Position is entered in mm from the start of the parent beam, according to
                    // its label, and starts at 0.
                    AddTextParam(panel, "BPL_Position", "Position from start (mm)", "0");
                    panel.EndVertical();
                    // Only the parent-beam and existing-load dropdowns get handlers. The Load_ID
                    // dropdown is filled below but has no change handler here.
                    _loadParentBeamDrop.SelectedIndexChanged += (s, e) => OnLoadParentBeamChanged();
                    _loadExistingDrop.SelectedIndexChanged += (s, e) => OnLoadExistingChanged();
                    // The lists are filled after the handlers are attached, so if filling the
                    // parent-beam list changes its selection, OnLoadParentBeamChanged runs for it.
                    // The category name passed to RebuildLoadIdDropDown picks the catalog entries
                    // for point loads.
                    RebuildLoadParentBeamDropDown();
                    RebuildLoadIdDropDown("BeamPointLoad");
                    break;
                // Same structure and event wiring as BeamPointLoad. Only the range rows and the
                // category name passed to RebuildLoadIdDropDown differ.
                case "BeamLineLoad":
                    showTypeView = false;
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    _loadParentBeamDrop = new DropDown();
                    panel.Add(new Label { Text = "Parent Beam" });
                    panel.Add(_loadParentBeamDrop);
                    _loadLoadIdDrop = new DropDown();
                    panel.Add(new Label { Text = "Load_ID (Catalog)" });
                    panel.Add(_loadLoadIdDrop);
                    _loadExistingDrop = new DropDown();
                    panel.Add(new Label { Text = "Existing Load (edit)" });
                    panel.Add(_loadExistingDrop);
                    // Range start and end both start at 0 mm.
                    AddTextParam(panel, "BLL_Range_Start", "Range_Start (mm)", "0");
                    AddTextParam(panel, "BLL_Range_End", "Range_End (mm)", "0");
                    panel.EndVertical();
                    _loadParentBeamDrop.SelectedIndexChanged += (s, e) => OnLoadParentBeamChanged();
                    _loadExistingDrop.SelectedIndexChanged += (s, e) => OnLoadExistingChanged();
                    RebuildLoadParentBeamDropDown();
                    RebuildLoadIdDropDown("BeamLineLoad");
                    break;
                case "WallOpening":
                    showTypeView = false;
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // Wall openings pick a parent wall and, optionally, an existing opening to
                    // edit, followed by size and position rows.
                    _woParentWallDrop = new DropDown();
                    panel.Add(new Label { Text = "Parent Wall" });
                    panel.Add(_woParentWallDrop);
                    _woExistingDrop = new DropDown();
                    panel.Add(new Label { Text = "Existing Opening (edit)" });
                    panel.Add(_woExistingDrop);
                    AddTextParam(panel, "WO_Offset_From_Start", "Offset_From_Start (mm)", "0");
                    // The starting opening is 1200 mm wide and 2100 mm high, with its sill at 0 mm
                    // above FL.
                    AddTextParam(panel, "WO_Width", "Width (mm)", "1200");
                    AddTextParam(panel, "WO_Height", "Height (mm)", "2100");
                    AddTextParam(panel, "WO_Sill_Height_From_FL", "Sill_Height_From_FL (mm)", "0");
                    AddDropParam(panel, "WO_Opening_Type", "Opening_Type", new[] { "Door", "Window", "Void" });
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    panel.EndVertical();
                    _woParentWallDrop.SelectedIndexChanged += (s, e) => OnWoParentWallChanged();
                    _woExistingDrop.SelectedIndexChanged += (s, e) => OnWoExistingChanged();
                    // Only the parent-wall list is filled here. The existing-opening dropdown is
                    // left empty by this method.
                    RebuildWoParentWallDropDown();
                    break;
                case "TertiaryBeam":
                    showTypeView = false;
                    panel = new DynamicLayout { Spacing = new Size(2, 3) };
                    panel.BeginVertical();
                    // The parent secondary beam and existing-tertiary dropdowns use the wider
                    // control width; the other TB controls use the standard SB width.
                    _tbParentSbDrop = new DropDown { Width = SbPanelWideControlWidth };
                    panel.Add(new Label { Text = "Parent Secondary Beam" });
                    panel.Add(_tbParentSbDrop, false, false);
                    _tbParentSpanDrop = new DropDown { Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Parent Span" });
                    panel.Add(_tbParentSpanDrop, false, false);
                    _tbExistingDrop = new DropDown { Width = SbPanelWideControlWidth };
                    panel.Add(new Label { Text = "Existing Tertiary (edit)" });
                    panel.Add(_tbExistingDrop, false, false);
                    _tbDirectionDrop = new DropDown { Width = SbPanelControlWidth };
                    _tbDirectionDrop.Items.Add(new ListItem { Text = "X", Key = "X" });
                    _tbDirectionDrop.Items.Add(new ListItem { Text = "Y", Key = "Y" });
                    _tbDirectionDrop.SelectedIndex = 1; // Parent SB が X-dir ⇒ TB は Y-dir（デフォルト）
                    panel.Add(new Label { Text = "Direction" });
                    panel.Add(_tbDirectionDrop, false, false);
                    // Same 1 to 50 whole-number range and starting value as the SB division
                    // stepper.
                    _tbDivisionStepper = new NumericStepper { MinValue = 1, MaxValue = 50, DecimalPlaces = 0, Value = 1, Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Division" });
                    panel.Add(_tbDivisionStepper, false, false);
                    // CommonTypeDrop / CommonSlabDrop / SpanGrid / SpanExpander は ResetTbModelToDefaults() より前に
                    // 初期化しておく（SB パネルと同じ順序）。
                    _tbCommonTypeDrop = new DropDown { Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Type ID (all spans)" });
                    panel.Add(_tbCommonTypeDrop, false, false);
                    _tbCommonSlabDrop = new DropDown { Width = SbPanelControlWidth };
                    panel.Add(new Label { Text = "Slab Type ID (all)" });
                    panel.Add(_tbCommonSlabDrop, false, false);
                    AddCheckParam(panel, "Is_Void", "Is_Void");
                    // Collapsed at first, like the SB span grid. Its expanded state is one of the
                    // two the splitter check at the top of this method looks at.
                    _tbSpanGrid = BuildTbSpanGrid();
                    _tbSpanExpander = new Expander
                    {
                        Header = new Label { Text = "Span Details…", Font = new Font(SystemFont.Bold, 9f) },
                        Expanded = false,
                        Content = _tbSpanGrid
                    };
                    panel.Add(_tbSpanExpander);
                    panel.EndVertical();
                    // Seven handlers are attached before the model is reset and the parent list is
                    // filled. The direction dropdown is the one TB control given no handler here.
                    _tbParentSbDrop.SelectedIndexChanged += (s, e) => OnTbParentSbChanged();
                    _tbParentSpanDrop.SelectedIndexChanged += (s, e) => OnTbParentSpanChanged();
                    _tbExistingDrop.SelectedIndexChanged += (s, e) => OnTbExistingChanged();
                    _tbDivisionStepper.ValueChanged += (s, e) => OnTbDivisionChanged();
                    _tbCommonTypeDrop.SelectedIndexChanged += (s, e) => OnTbCommonTypeChanged();
                    _tbCommonSlabDrop.SelectedIndexChanged += (s, e) => OnTbCommonSlabChanged();
                    _tbSpanExpander.ExpandedChanged += (s, e) => OnTbSpanExpanderChanged();
                    // The model is reset before RebuildTbParentSbDropDown, so if filling the
                    // parent list raises OnTbParentSbChanged, that handler works on a model that
                    // has already been reset to defaults.
                    ResetTbModelToDefaults();
                    RebuildTbParentSbDropDown();
                    break;
                case "SlabOpening":
                    // SlabOpening gets a placeholder panel. The Type ID row is also hidden below
                    // for any category in CanvasPlacementPendingCategories.
                    panel = BuildViewOnlyPanel(category);
                    break;
            }
            // Both the label and the combo need both conditions. For example, with SecondaryBeam
            // showTypeView is false, so both are hidden whatever the set holds. With Slab,
            // showTypeView is true, so the row shows only if the set does not contain "Slab".
            _lblTypeId.Visible = showTypeView && !CanvasPlacementPendingCategories.Contains(category);
            _cbTypeId.Visible = showTypeView && !CanvasPlacementPendingCategories.Contains(category);
            // Assigned last so the whole layout, with its events wired and lists filled, replaces
            // the old panel in one step. For an unmatched category this sets null and leaves the
            // area empty.
            _paramPanel.Content = panel;
        }
    }
}
