/*
 * Handles the layout editor's Place and Update buttons. It checks the inputs the selected category
 * needs, saves an undo snapshot, then either adds a new record to the matching list in _data or
 * updates the selected record. OnPlaceClicked reads the category, floor and Type ID, applies the
 * per-category checks, and hands off to PlaceMember. PlaceMember creates any missing list and
 * refuses duplicates for several single-position categories. Both paths first commit open
 * span-grid edits, so the span models hold the user's latest values. Failures are shown in the
 * status text and are not rethrown.
 */
using DalviZo.Core;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace DalviZo.UI
{
  // Operation handlers partial — Place/Update + helpers.
  public partial class LayoutEditorForm : MbpEditorFormBase
  {
    /// <summary>
    /// Validates in a fixed order: Type ID, then the click or parent inputs for the category, then
    /// places. Each failed check sets a status message and returns before any undo snapshot or data
    /// change.
    /// </summary>
    private void OnPlaceClicked()
    {
      // Commit any in-progress grid cell edit so the user's last entered value
      // is captured even if they typed into a cell and clicked Place directly
      // without pressing Enter / Tab.
      CommitPendingSpanGridEdits();
      var category = GetSelectedCategory();
      // A floor picked by clicking on the canvas wins over the dropdown. If neither is set, the
      // empty string is used.
      var floor = _clickedFloor ?? _ddFloor.SelectedKey ?? "";
      // Secondary and tertiary beams carry no Type ID, because their section data comes from the
      // span models applied in PlaceMember. The Type ID box is ignored for them.
      var typeId = (category == "SecondaryBeam" || category == "TertiaryBeam")
        ? ""
        : (_cbTypeId.Text?.Trim() ?? "");

      // PlaceMember never stores typeId for the categories excluded here, so only the others need
      // a Type ID. For example, a Column with a blank Type ID box stops at this check.
      if (category != "SecondaryBeam" && category != "TertiaryBeam"
          && category != "WallOpening"
          && category != "BeamPointLoad" && category != "BeamLineLoad"
          && string.IsNullOrEmpty(typeId))
      {
        SetStatus("Please enter or select a Type ID.");
        return;
      }

      string startAddr = null;
      // Each two-click category keeps its own start address field. A two-click category outside
      // these four leaves startAddr null, so the check below always asks for a start point.
      if (IsTwoClickCategory(category))
      {
        if (category == "MainBeam") startAddr = _mainBeamStart;
        else if (category == "Wall") startAddr = _wallStart;
        else if (category == "Brace") startAddr = _braceStart;
        else if (category == "StripFoundation") startAddr = _stripFoundationStart;
        // Placing needs both clicks: the stored start and the pending end address. Clicking only
        // the start point keeps _pendingGridAddress empty and the method stops here.
        if (string.IsNullOrEmpty(startAddr) || string.IsNullOrEmpty(_pendingGridAddress))
        { SetStatus("Click start point then end point."); return; }
      }
      else if (category == "WallOpening")
      {
        // Parent wall must be selected before placing.
        if (_woParentWallDrop == null || string.IsNullOrEmpty(_woParentWallDrop.SelectedKey))
        { SetStatus("Select a parent wall first."); return; }
      }
      else if (category == "TertiaryBeam")
      {
        // Parent SecondaryBeam + span must be set before placing.
        if (_tbParentSbDrop == null || string.IsNullOrEmpty(_tbParentSbDrop.SelectedKey))
        { SetStatus("Select a parent secondary beam first."); return; }
        if (_tbParentSpanDrop == null || string.IsNullOrEmpty(_tbParentSpanDrop.SelectedKey))
        { SetStatus("Select a parent span first."); return; }
      }
      else if (category == "BeamPointLoad" || category == "BeamLineLoad")
      {
        // Loads attach to an existing beam and a catalog Load_ID, both chosen from dropdowns
        // rather than from canvas clicks.
        if (_loadParentBeamDrop == null || string.IsNullOrEmpty(_loadParentBeamDrop.SelectedKey))
        { SetStatus("Select a parent beam first."); return; }
        if (_loadLoadIdDrop == null || string.IsNullOrEmpty(_loadLoadIdDrop.SelectedKey))
        { SetStatus("Select a Load_ID (Catalog) first."); return; }

        // Validation runs here so the error appears in a dialog before the undo snapshot is taken.
        // PlaceMember repeats the same check and throws if it fails.
        if (!ValidateBeamLoadInputs(category, out var loadErr))
        {
          ShowBeamLoadError(loadErr, "Cannot Place Load");
          return;
        }
      }
      else if (string.IsNullOrEmpty(_pendingGridAddress))
      { SetStatus("Click the placement position."); return; }

      try
      {
        // The snapshot is taken before PlaceMember changes any list, so undo returns to the state
        // before this placement.
        SaveUndoState();
        PlaceMember(category, floor, typeId, startAddr, _pendingGridAddress);
        // typeId is empty for secondary and tertiary beams, so their message shows only the
        // address.
        SetStatus($"Placed: {typeId} @ {_pendingGridAddress}");
        // Clearing the click state and the pending address means the next placement needs fresh
        // clicks. This keeps the same member from being placed twice by pressing Place again.
        ClearClickState();
        _pendingGridAddress = null;
        UpdateButtonStates();
        _canvas.Invalidate();
      }
      catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
    }

    /// <summary>
    /// Adds one record for category to the matching _data list. Each list is created on first use.
    /// Every value comes from the parameter panel, span models or parent dropdowns. An unknown
    /// category matches no case and changes nothing. Duplicates and missing parents throw
    /// InvalidOperationException, and OnPlaceClicked turns that into a status message.
    /// </summary>
    private void PlaceMember(string category, string floor, string typeId, string startAddr, string address)
    {
      switch (category)
      {
        case "Column":
          _data.Layout_Column ??= new List<LayoutColumn>();
          // A column is unique per floor and grid intersection. A second column at the same floor
          // and address throws before anything is added.
          if (_data.Layout_Column.Any(c => c.Floor == floor && c.Grid_Intersection == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_Column.Add(new LayoutColumn
          {
            Floor = floor, Grid_Intersection = address, Type_ID = typeId,
            Rotation = GetParamDouble("Rotation"), Offset_X = GetParamDouble("Offset_X"),
            Offset_Y = GetParamDouble("Offset_Y"), Offset_Base = GetParamDouble("Offset_Base"),
            Offset_Top = GetParamDouble("Offset_Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Main beams have no duplicate check, so the same start and end pair can be placed more
        // than once. Justification defaults to "Top".
        case "MainBeam":
          _data.Layout_MainBeam ??= new List<LayoutMainBeam>();
          _data.Layout_MainBeam.Add(new LayoutMainBeam
          {
            Floor = floor, Start_Grid = startAddr, End_Grid = address, Type_ID = typeId,
            Offset_Start_X = GetParamDouble("Offset_Start_X"), Offset_Start_Y = GetParamDouble("Offset_Start_Y"), Offset_Start_Z = GetParamDouble("Offset_Start_Z"),
            Offset_End_X = GetParamDouble("Offset_End_X"), Offset_End_Y = GetParamDouble("Offset_End_Y"), Offset_End_Z = GetParamDouble("Offset_End_Z"),
            Rotation = GetParamDouble("Rotation"), Justification = GetParam("Justification", "Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        case "SecondaryBeam":
          _data.Layout_SecondaryBeam ??= new List<LayoutSecondaryBeam>();
          if (_data.Layout_SecondaryBeam.Any(s => s.Floor == floor && s.Area_Code == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          // The span model must exist before ApplyTo copies its span settings onto the new record.
          // The direction falls back to "X" when no dropdown selection exists.
          EnsureSbModel();
          var sbLayout = new LayoutSecondaryBeam
          {
            Floor = floor, Area_Code = address,
            Direction = _sbDirectionDrop?.SelectedKey ?? "X",
            Is_Void = GetParamBool("Is_Void")
          };
          _sbModel.ApplyTo(sbLayout);
          _data.Layout_SecondaryBeam.Add(sbLayout);
          break;

        case "TertiaryBeam":
          _data.Layout_TertiaryBeam ??= new List<LayoutTertiaryBeam>();
          // The tertiary beam takes its floor from the parent secondary beam, not from the floor
          // argument. It also copies the parent's identifying fields, so the link can be resolved
          // later.
          var tbParentKey = _tbParentSbDrop?.SelectedKey;
          if (string.IsNullOrEmpty(tbParentKey))
            throw new InvalidOperationException("Parent secondary beam is not selected.");
          var tbParentSb = ResolveParentSb(tbParentKey);
          if (tbParentSb == null)
            throw new InvalidOperationException("Parent secondary beam not found for key: " + tbParentKey);
          // Span indexes start at 1. A result below 1, such as an empty selection, is treated as
          // no span chosen.
          int tbSpanIdx = ParseSpanKey(_tbParentSpanDrop?.SelectedKey);
          if (tbSpanIdx < 1)
            throw new InvalidOperationException("Parent span is not selected.");

          EnsureTbModel();
          var tb = new LayoutTertiaryBeam
          {
            Floor = tbParentSb.Floor,
            Parent_Instance_ID = tbParentSb.Instance_ID ?? "",
            Parent_Area_Code = tbParentSb.Area_Code ?? "",
            Parent_Direction = tbParentSb.Direction ?? "",
            Parent_Span_Index = tbSpanIdx,
            Direction = _tbDirectionDrop?.SelectedKey ?? "Y",
            Is_Void = GetParamBool("Is_Void")
          };
          // ApplyTo runs after the parent fields are set. The record keeps both its parent link
          // and the span model's data.
          _tbModel.ApplyTo(tb);
          _data.Layout_TertiaryBeam.Add(tb);
          // Resync the span's dropdown so it reflects the just-placed tertiary.
          OnTbParentSpanChanged();
          break;

        case "Wall":
          _data.Layout_Wall ??= new List<LayoutWall>();
          _data.Layout_Wall.Add(new LayoutWall
          {
            Floor = floor, Start_Grid = startAddr, End_Grid = address, Type_ID = typeId,
            Offset_Start_X = GetParamDouble("Offset_Start_X"), Offset_Start_Y = GetParamDouble("Offset_Start_Y"),
            Offset_End_X = GetParamDouble("Offset_End_X"), Offset_End_Y = GetParamDouble("Offset_End_Y"),
            Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Slabs are unique per floor and area code, the same rule used for secondary beams and mat
        // foundations.
        case "Slab":
          _data.Layout_Slab ??= new List<LayoutSlab>();
          if (_data.Layout_Slab.Any(s => s.Floor == floor && s.Area_Code == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_Slab.Add(new LayoutSlab
          {
            Floor = floor, Area_Code = address, Type_ID = typeId,
            Offset_Z = GetParamDouble("Offset_Z"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Braces use the same offset set as main beams, but Justification defaults to "Center" and
        // the brace type to "Single".
        case "Brace":
          _data.Layout_Brace ??= new List<LayoutBrace>();
          _data.Layout_Brace.Add(new LayoutBrace
          {
            Floor = floor, Start_Grid = startAddr, End_Grid = address, Type_ID = typeId,
            Type = GetParam("Brace_Type", "Single"),
            Offset_Start_X = GetParamDouble("Offset_Start_X"), Offset_Start_Y = GetParamDouble("Offset_Start_Y"), Offset_Start_Z = GetParamDouble("Offset_Start_Z"),
            Offset_End_X = GetParamDouble("Offset_End_X"), Offset_End_Y = GetParamDouble("Offset_End_Y"), Offset_End_Z = GetParamDouble("Offset_End_Z"),
            Rotation = GetParamDouble("Rotation"), Justification = GetParam("Justification", "Center"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Posts are unique per floor and grid intersection. They also store a Position_X and
        // Position_Y taken from the panel.
        case "Post":
          _data.Layout_Post ??= new List<LayoutPost>();
          if (_data.Layout_Post.Any(p => p.Floor == floor && p.Grid_Intersection == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_Post.Add(new LayoutPost
          {
            Floor = floor, Grid_Intersection = address, Type_ID = typeId,
            Position_X = GetParamDouble("Position_X"), Position_Y = GetParamDouble("Position_Y"),
            Rotation = GetParamDouble("Rotation"), Offset_Base = GetParamDouble("Offset_Base"),
            Offset_Top = GetParamDouble("Offset_Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Isolated foundations use the same floor-plus-intersection duplicate rule as columns and
        // piles.
        case "IsolatedFoundation":
          _data.Layout_IsolatedFoundation ??= new List<LayoutIsolatedFoundation>();
          if (_data.Layout_IsolatedFoundation.Any(f => f.Floor == floor && f.Grid_Intersection == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_IsolatedFoundation.Add(new LayoutIsolatedFoundation
          {
            Floor = floor, Grid_Intersection = address, Type_ID = typeId,
            Offset_X = GetParamDouble("Offset_X"), Offset_Y = GetParamDouble("Offset_Y"),
            Offset_Top = GetParamDouble("Offset_Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        case "WallOpening":
          _data.Layout_WallOpening ??= new List<LayoutWallOpening>();
          {
            // Parent resolved from the in-form dropdown (Instance_ID or
            // synthesised grid signature). Coords copied from the source.
            var woParentKey = _woParentWallDrop?.SelectedKey;
            if (string.IsNullOrEmpty(woParentKey))
              throw new InvalidOperationException("Parent wall is not selected.");
            // The parent matches either by Instance_ID or by the Floor|Start_Grid|End_Grid
            // signature, ignoring case. For example, a wall on floor "2F" from "A1" to "A3"
            // without an Instance_ID matches the key "2F|A1|A3".
            var woParent = _data.Layout_Wall?.FirstOrDefault(w => w != null
              && (string.Equals(w.Instance_ID, woParentKey, StringComparison.OrdinalIgnoreCase)
                  || string.Equals($"{w.Floor}|{w.Start_Grid}|{w.End_Grid}", woParentKey, StringComparison.OrdinalIgnoreCase)));
            if (woParent == null)
              throw new InvalidOperationException("Parent wall not found for key: " + woParentKey);

            // Floor and grid ends are copied from the parent wall, so the opening sits on that
            // wall whatever floor was selected. Width and Height default to 1200 and 2100 when the
            // panel has no value.
            _data.Layout_WallOpening.Add(new LayoutWallOpening
            {
              Floor = woParent.Floor,
              Parent_Instance_ID = woParent.Instance_ID ?? "",
              Start_Grid = woParent.Start_Grid,
              End_Grid = woParent.End_Grid,
              Offset_From_Start = GetParamDouble("WO_Offset_From_Start"),
              Width = GetParamDouble("WO_Width", 1200),
              Height = GetParamDouble("WO_Height", 2100),
              Sill_Height_From_FL = GetParamDouble("WO_Sill_Height_From_FL"),
              Opening_Type = GetParam("WO_Opening_Type", "Void"),
              Is_Void = GetParamBool("Is_Void")
            });
          }
          // Refreshes the parent-wall-dependent controls so the new opening is reflected right
          // after placing.
          OnWoParentWallChanged();
          break;

        // Piles follow the floor-plus-intersection duplicate rule. The arrangement defaults to
        // "1P".
        case "Pile":
          _data.Layout_Pile ??= new List<LayoutPile>();
          if (_data.Layout_Pile.Any(p => p.Floor == floor && p.Grid_Intersection == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_Pile.Add(new LayoutPile
          {
            Floor = floor, Grid_Intersection = address, Type_ID = typeId,
            Arrangement = GetParam("Pile_Arrangement", "1P"),
            Pile_Cap_Width_X = GetParamDouble("Pile_Cap_Width_X"), Pile_Cap_Width_Y = GetParamDouble("Pile_Cap_Width_Y"),
            Pile_Cap_Depth = GetParamDouble("Pile_Cap_Depth"), Offset_Top = GetParamDouble("Offset_Top"),
            Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Mat foundations are unique per floor and area code, like slabs.
        case "MatFoundation":
          _data.Layout_MatFoundation ??= new List<LayoutMatFoundation>();
          if (_data.Layout_MatFoundation.Any(m => m.Floor == floor && m.Area_Code == address))
            throw new InvalidOperationException($"Already placed: {floor}/{address}");
          _data.Layout_MatFoundation.Add(new LayoutMatFoundation
          {
            Floor = floor, Area_Code = address, Type_ID = typeId,
            Offset_Z = GetParamDouble("Offset_Z"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // Strip foundations are two-click members with no duplicate check. They store start and
        // end offsets along their length.
        case "StripFoundation":
          _data.Layout_StripFoundation ??= new List<LayoutStripFoundation>();
          _data.Layout_StripFoundation.Add(new LayoutStripFoundation
          {
            Floor = floor, Start_Grid = startAddr, End_Grid = address, Type_ID = typeId,
            Offset_Start = GetParamDouble("Offset_Start"), Offset_End = GetParamDouble("Offset_End"),
            Offset_Top = GetParamDouble("Offset_Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // The parent and Load_ID checks are repeated here, so PlaceMember still throws if reached
        // without the checks in OnPlaceClicked. Parents are searched only in Layout_MainBeam, so
        // the parent type is always recorded as "MainBeam".
        case "BeamPointLoad":
        case "BeamLineLoad":
          {
            var loadParentKey = _loadParentBeamDrop?.SelectedKey;
            if (string.IsNullOrEmpty(loadParentKey))
              throw new InvalidOperationException("Parent beam is not selected.");
            // The parent matches the same way as wall openings, by Instance_ID or by the
            // Floor|Start_Grid|End_Grid signature, ignoring case.
            var loadParent = _data.Layout_MainBeam?.FirstOrDefault(b =>
              string.Equals(b.Instance_ID, loadParentKey, StringComparison.OrdinalIgnoreCase)
              || string.Equals($"{b.Floor}|{b.Start_Grid}|{b.End_Grid}", loadParentKey, StringComparison.OrdinalIgnoreCase));
            if (loadParent == null)
              throw new InvalidOperationException("Parent beam not found for key: " + loadParentKey);
            var loadId = _loadLoadIdDrop?.SelectedKey ?? "";
            if (string.IsNullOrEmpty(loadId))
              throw new InvalidOperationException("Load_ID is not selected.");

            if (!ValidateBeamLoadInputs(category, out var loadErr))
              throw new InvalidOperationException(loadErr);

            // A point load stores one position along the beam. A line load stores a start and end
            // range. Each defaults to 0 when the panel has no value.
            if (category == "BeamPointLoad")
            {
              _data.Layout_BeamPointLoad ??= new List<LayoutBeamPointLoad>();
              _data.Layout_BeamPointLoad.Add(new LayoutBeamPointLoad
              {
                Floor = loadParent.Floor, Parent_Member_Type = "MainBeam",
                Start_Grid = loadParent.Start_Grid, End_Grid = loadParent.End_Grid,
                Load_ID = loadId,
                Position = GetParamDouble("BPL_Position", 0)
              });
            }
            else
            {
              _data.Layout_BeamLineLoad ??= new List<LayoutBeamLineLoad>();
              _data.Layout_BeamLineLoad.Add(new LayoutBeamLineLoad
              {
                Floor = loadParent.Floor, Parent_Member_Type = "MainBeam",
                Start_Grid = loadParent.Start_Grid, End_Grid = loadParent.End_Grid,
                Load_ID = loadId,
                Range_Start = GetParamDouble("BLL_Range_Start", 0),
                Range_End   = GetParamDouble("BLL_Range_End",   0)
              });
            }
            // Refreshes the parent-beam-dependent controls so the newly added load appears at
            // once.
            OnLoadParentBeamChanged();
          }
          break;

        // Cantilevers anchor at a single base grid and are not checked for duplicates. A
        // cantilever beam defaults to direction "X+" and length 1000.
        case "CantileverBeam":
          _data.Layout_CantileverBeam ??= new List<LayoutCantileverBeam>();
          _data.Layout_CantileverBeam.Add(new LayoutCantileverBeam
          {
            Floor = floor, Base_Grid = address, Type_ID = typeId,
            Type = GetParam("CB_Type", "Beam"),
            Direction = GetParam("CB_Direction", "X+"),
            Length = GetParamDouble("CB_Length", 1000),
            Offset_Start_X = GetParamDouble("Offset_Start_X"), Offset_Start_Y = GetParamDouble("Offset_Start_Y"), Offset_Start_Z = GetParamDouble("Offset_Start_Z"),
            Offset_End_X = GetParamDouble("Offset_End_X"), Offset_End_Y = GetParamDouble("Offset_End_Y"), Offset_End_Z = GetParamDouble("Offset_End_Z"),
            Rotation = GetParamDouble("Rotation"), Justification = GetParam("Justification", "Top"), Is_Void = GetParamBool("Is_Void")
          });
          break;

        // A cantilever slab defaults to direction "X+" and length 800. It is placed at the clicked
        // base grid with a Z offset.
        case "CantileverSlab":
          _data.Layout_CantileverSlab ??= new List<LayoutCantileverSlab>();
          _data.Layout_CantileverSlab.Add(new LayoutCantileverSlab
          {
            Floor = floor, Base_Grid = address, Type_ID = typeId,
            Direction = GetParam("CS_Direction", "X+"),
            Length = GetParamDouble("CS_Length", 800),
            Offset_Z = GetParamDouble("Offset_Z"), Is_Void = GetParamBool("Is_Void")
          });
          break;
      }
    }

    /// <summary>
    /// Applies the panel values to the item selected on the canvas. It does nothing when no item is
    /// selected.
    /// </summary>
    private void OnUpdateClicked()
    {
      if (_selectedLayoutItem == null) return;
      // Force any pending span grid cell edit to commit before the member
      // is updated from the span models.
      CommitPendingSpanGridEdits();
      // The load kind comes from the selected item's runtime type. Members that are not loads skip
      // load validation entirely.
      var loadKind = _selectedLayoutItem is LayoutBeamLineLoad ? "BeamLineLoad"
                   : _selectedLayoutItem is LayoutBeamPointLoad ? "BeamPointLoad"
                   : null;
      // As in Place, an invalid load is reported in a dialog before any undo snapshot is taken.
      if (loadKind != null && !ValidateBeamLoadInputs(loadKind, out var loadErr))
      {
        ShowBeamLoadError(loadErr, "Cannot Update Load");
        return;
      }
      try
      {
        // The snapshot precedes UpdateMember, so undo restores the item's values as they were
        // before this update.
        SaveUndoState();
        UpdateMember(_selectedLayoutItem);
        // Rebuild the existing-tertiary dropdown and re-select the updated
        // item so the next action targets the fresh row.
        if (_selectedLayoutItem is LayoutTertiaryBeam tbNow)
          RefreshTbExistingDropAfterUpdate(tbNow);
        SetStatus("Updated.");
        _canvas.Invalidate();
      }
      catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
    }

    // Flush any pending Eto Grid cell editor so the value the user just typed
    // is committed into the model now.
    private void CommitPendingSpanGridEdits()
    {
      try
      {
        // The null-conditional skips grids that do not exist. The "== true" comparison is needed
        // because IsEditing is a nullable bool there.
        if (_sbSpanGrid?.IsEditing == true) _sbSpanGrid.CommitEdit();
        if (_tbSpanGrid?.IsEditing == true) _tbSpanGrid.CommitEdit();
      }
      catch
      {
        // Best-effort flush.
      }
    }

    // After an Update, rebuild the Existing-Sub-Beams dropdown for the parent
    // span and keep focus on the just-updated item (by Instance_ID).
    private void RefreshTbExistingDropAfterUpdate(LayoutTertiaryBeam keep)
    {
      // Without an Instance_ID the updated row cannot be found again in the rebuilt dropdown, so
      // nothing is refreshed.
      if (_tbExistingDrop == null || keep == null || string.IsNullOrEmpty(keep.Instance_ID)) return;
      OnTbParentSpanChanged();                       // rebuild dropdown items
      _tbExistingDrop.SelectedKey = keep.Instance_ID; // focus the updated row
    }

  }
}
