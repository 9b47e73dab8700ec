/*
 * Builds the read-only summary panel for layout categories that are edited outside the Layout
 * Editor. It also drives the cascading dropdowns used to place wall openings and beam loads. For
 * each, a parent list (walls filtered by floor, beams by floor or grid axis) refills an
 * existing-items list, and picking an item loads it into the fields in Edit mode. A beam-load
 * parent can also be picked by clicking the canvas. Parents are keyed by Instance_ID, or by
 * "Floor|Start_Grid|End_Grid" when that ID is empty. The rest validates load inputs and lazily
 * builds the secondary-beam span model from stepper and catalog defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        private DynamicLayout BuildViewOnlyPanel(string category)
        {
            // The count comes from the live data lists and falls back to 0 when the data, the list
            // or the category is missing.
            int count = GetCategoryLayoutCount(category);
            var layout = new DynamicLayout { Spacing = new Size(2, 6), Padding = new Padding(4) };
            layout.BeginVertical();
            layout.Add(new Label
            {
                Text = GetCategoryDisplayName(category) + " — View Only",
                Font = new Font(SystemFont.Bold, 9f),
                TextColor = Colors.DarkBlue
            });
            layout.Add(new Label
            {
                Text = $"{count} item(s) loaded",
                TextColor = Colors.DimGray
            });
            layout.Add(new Label
            {
                Text = "View only in Layout Editor. Edit via Data Editor (D01), Excel, or JSON.",
                Wrap = WrapMode.Word
            });
            // The fields line is optional, so categories without a field description still get a
            // panel with the header, count and note.
            string fields = GetViewOnlyFieldsInfo(category);
            if (!string.IsNullOrEmpty(fields))
            {
                layout.Add(new Label
                {
                    Text = "Fields: " + fields,
                    Wrap = WrapMode.Word,
                    Font = new Font(SystemFont.Default, 8f),
                    TextColor = Colors.DarkSlateGray
                });
            }
            layout.EndVertical();
            return layout;
        }

        private static string GetViewOnlyFieldsInfo(string category)
        {
            switch (category)
            {
                case "WallOpening":
                    return "Floor, Parent_Instance_ID, Start_Grid, End_Grid, Offset_From_Start, Width, Height, Sill_Height_From_FL, Opening_Type (Door/Window/Void)";
                case "SlabOpening":
                    return "Floor, Area_Code, Center_X, Center_Y, Width, Depth, Shape (Rect/Circle)";
                case "IsolatedFoundation":
                    return "Floor, Grid_Intersection, Type_ID, Offset_X, Offset_Y, Offset_Top";
                case "StripFoundation":
                    return "Floor, Start_Grid, End_Grid, Type_ID, Offset_Start, Offset_End, Offset_Top";
                case "MatFoundation":
                    return "Floor, Area_Code, Type_ID, Offset_Z";
                case "Pile":
                    return "Floor, Grid_Intersection, Type_ID, Arrangement (1P-9P), Pile_Cap_Width_X/Y, Pile_Cap_Depth, Offset_Top";
                case "BeamPointLoad":
                    return "Floor, Parent_Member_Type, Parent_Span_Index, Start_Grid, End_Grid, Load_ID, Position";
                case "BeamLineLoad":
                    return "Floor, Parent_Member_Type, Parent_Span_Index, Start_Grid, End_Grid, Load_ID, Range_Start, Range_End";
                default:
                    // "" signals an unknown category, and BuildViewOnlyPanel then omits the
                    // fields line.
                    return "";
            }
        }

        /// <summary>
        /// Recognises the same eight category strings as GetViewOnlyFieldsInfo; anything else, or a
        /// null list, counts as 0.
        /// </summary>
        private int GetCategoryLayoutCount(string category)
        {
            if (_data == null) return 0;
            switch (category)
            {
                case "WallOpening": return _data.Layout_WallOpening?.Count ?? 0;
                case "SlabOpening": return _data.Layout_SlabOpening?.Count ?? 0;
                case "IsolatedFoundation": return _data.Layout_IsolatedFoundation?.Count ?? 0;
                case "StripFoundation": return _data.Layout_StripFoundation?.Count ?? 0;
                case "MatFoundation": return _data.Layout_MatFoundation?.Count ?? 0;
                case "Pile": return _data.Layout_Pile?.Count ?? 0;
                case "BeamPointLoad": return _data.Layout_BeamPointLoad?.Count ?? 0;
                case "BeamLineLoad": return _data.Layout_BeamLineLoad?.Count ?? 0;
                default: return 0;
            }
        }

        private void RebuildWoParentWallDropDown()
        {
            if (_woParentWallDrop == null) return;
            _woParentWallDrop.Items.Clear();
            // The old items are cleared before this return, so no stale walls remain, but the
            // existing-openings list is not refreshed on this path.
            if (_data?.Layout_Wall == null) return;

            // An empty floor key disables the floor filter, so every non-void wall is listed.
            string floor = _ddFloor.SelectedKey ?? "";
            foreach (var wall in _data.Layout_Wall)
            {
                if (wall == null || wall.Is_Void) continue;
                if (!string.IsNullOrEmpty(floor) && !string.Equals(wall.Floor, floor, StringComparison.OrdinalIgnoreCase)) continue;

                string text = $"{wall.Floor}: {wall.Start_Grid} → {wall.End_Grid} [{wall.Type_ID}]";
                // The fallback key uses the same "Floor|Start|End" format that
                // OnWoParentWallChanged rebuilds from opening fields, so openings on walls without
                // an ID can still be matched.
                string key = string.IsNullOrEmpty(wall.Instance_ID) ? $"{wall.Floor}|{wall.Start_Grid}|{wall.End_Grid}" : wall.Instance_ID;
                _woParentWallDrop.Items.Add(new ListItem { Text = text, Key = key });
            }
            if (_woParentWallDrop.Items.Count > 0)
                _woParentWallDrop.SelectedIndex = 0;
            // Called directly so the existing-openings list always follows the rebuilt parent
            // list, including when no wall was added.
            OnWoParentWallChanged();
        }

        private void OnWoParentWallChanged()
        {
            if (_woExistingDrop == null) return;
            _woExistingDrop.Items.Clear();
            // The "(New)" entry is always at index 0, which keeps every later SelectedIndex = 0
            // valid.
            _woExistingDrop.Items.Add(new ListItem { Text = "(New)", Key = "__NEW__" });

            string parentKey = _woParentWallDrop?.SelectedKey;
            if (string.IsNullOrEmpty(parentKey) || _data?.Layout_WallOpening == null)
            {
                _woExistingDrop.SelectedIndex = 0;
                return;
            }

            foreach (var opening in _data.Layout_WallOpening)
            {
                if (opening == null || opening.Is_Void) continue;
                // An opening that has a Parent_Instance_ID matches only by that ID; one without it
                // matches by composite key, e.g. floor "2F" from "X1-Y1" to "X2-Y1" matches key
                // "2F|X1-Y1|X2-Y1".
                bool matches = !string.IsNullOrEmpty(opening.Parent_Instance_ID)
                    ? string.Equals(opening.Parent_Instance_ID, parentKey, StringComparison.OrdinalIgnoreCase)
                    : string.Equals($"{opening.Floor}|{opening.Start_Grid}|{opening.End_Grid}", parentKey, StringComparison.OrdinalIgnoreCase);
                if (!matches) continue;

                string text = $"{opening.Opening_Type} W={opening.Width} H={opening.Height} @{opening.Offset_From_Start}";
                _woExistingDrop.Items.Add(new ListItem { Text = text, Key = opening.Instance_ID });
            }
            _woExistingDrop.SelectedIndex = 0;
            UpdateButtonStates();
        }

        private void OnWoExistingChanged()
        {
            if (_woExistingDrop == null) return;
            string key = _woExistingDrop.SelectedKey;
            // Choosing "(New)" or nothing drops the current selection only in Edit mode; in other
            // modes _selectedLayoutItem is left as it was.
            if (key == "__NEW__" || string.IsNullOrEmpty(key))
            {
                if (_editorMode == EditorMode.Edit)
                    _selectedLayoutItem = null;
                UpdateButtonStates();
                return;
            }

            var item = _data?.Layout_WallOpening?.FirstOrDefault(o => o.Instance_ID == key);
            // A key with no matching opening leaves the selection and fields unchanged.
            if (item == null)
            {
                UpdateButtonStates();
                return;
            }

            if (_editorMode == EditorMode.Edit)
            {
                _selectedLayoutItem = item;
                PopulateFieldsFromItem(item);
            }
            UpdateButtonStates();
        }

        private void RebuildLoadParentBeamDropDown()
        {
            if (_loadParentBeamDrop == null) return;
            _loadParentBeamDrop.Items.Clear();
            if (_data?.Layout_MainBeam == null) return;

            string floor = _ddFloor.SelectedKey ?? "";
            // In plan view the axis is null, so the floor filter applies; in other views a
            // selected grid axis replaces the floor filter entirely.
            string gridAxis = IsPlanView ? null : _ddGrid.SelectedKey;
            foreach (var beam in _data.Layout_MainBeam)
            {
                if (beam == null || beam.Is_Void) continue;
                if (!string.IsNullOrEmpty(gridAxis))
                {
                    // Both ends of the beam must lie on the selected axis, so a beam that only
                    // crosses the axis is skipped.
                    if (!IntersectionOnAxis(beam.Start_Grid, gridAxis) || !IntersectionOnAxis(beam.End_Grid, gridAxis)) continue;
                }
                else if (!string.IsNullOrEmpty(floor) && !string.Equals(beam.Floor, floor, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string text = $"{beam.Floor}: {beam.Start_Grid} → {beam.End_Grid} [{beam.Type_ID}]";
                string key = string.IsNullOrEmpty(beam.Instance_ID) ? $"{beam.Floor}|{beam.Start_Grid}|{beam.End_Grid}" : beam.Instance_ID;
                _loadParentBeamDrop.Items.Add(new ListItem { Text = text, Key = key });
            }
            if (_loadParentBeamDrop.Items.Count > 0)
                _loadParentBeamDrop.SelectedIndex = 0;
            OnLoadParentBeamChanged();
        }

        /// <summary>
        /// Expects intersections of the form "A-B". An axis starting with X is compared with the
        /// first part, any other with the second. For "X2-Y3", axis "Y3" checks "Y3" and matches,
        /// while axis "X1" checks "X2" and fails. "X1-Y1-2" splits into three parts and returns
        /// false.
        /// </summary>
        private static bool IntersectionOnAxis(string intersection, string axis)
        {
            if (string.IsNullOrEmpty(intersection) || string.IsNullOrEmpty(axis)) return false;
            string[] parts = intersection.Split('-');
            if (parts.Length != 2) return false;
            string part = axis.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? parts[0] : parts[1];
            return string.Equals(part, axis, StringComparison.OrdinalIgnoreCase);
        }

        private void RebuildLoadIdDropDown(string category)
        {
            // When data is missing, this returns before clearing, so the previous Load_IDs stay in
            // the list.
            if (_loadLoadIdDrop == null || _data == null) return;
            _loadLoadIdDrop.Items.Clear();
            // Text and key are both the catalog Load_ID. Categories other than the two beam loads
            // leave the list empty.
            if (category == "BeamPointLoad" && _data.Catalog_PointLoad != null)
            {
                foreach (var load in _data.Catalog_PointLoad)
                    _loadLoadIdDrop.Items.Add(new ListItem { Text = load.Load_ID, Key = load.Load_ID });
            }
            else if (category == "BeamLineLoad" && _data.Catalog_LineLoad != null)
            {
                foreach (var load in _data.Catalog_LineLoad)
                    _loadLoadIdDrop.Items.Add(new ListItem { Text = load.Load_ID, Key = load.Load_ID });
            }
            if (_loadLoadIdDrop.Items.Count > 0)
                _loadLoadIdDrop.SelectedIndex = 0;
        }

        private void OnLoadParentBeamChanged()
        {
            if (_loadExistingDrop == null) return;
            _loadExistingDrop.Items.Clear();
            _loadExistingDrop.Items.Add(new ListItem { Text = "(New)", Key = "__NEW__" });

            string parentKey = _loadParentBeamDrop?.SelectedKey;
            string category = GetSelectedCategory();
            bool isBeamLoad = category == "BeamPointLoad" || category == "BeamLineLoad";
            // The canvas selection is cleared only while a beam-load category is active, so other
            // categories keep their highlight.
            if (string.IsNullOrEmpty(parentKey) || _data == null)
            {
                if (isBeamLoad)
                    _canvas?.SelectItem(null);
                _loadExistingDrop.SelectedIndex = 0;
                UpdateButtonStates();
                return;
            }

            // Accepts either key form, mirroring how RebuildLoadParentBeamDropDown built the key.
            var parent = _data.Layout_MainBeam?.FirstOrDefault(b => b != null &&
                (string.Equals(b.Instance_ID, parentKey, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals($"{b.Floor}|{b.Start_Grid}|{b.End_Grid}", parentKey, StringComparison.OrdinalIgnoreCase)));

            // If no beam matches, parent is null and the canvas highlight is cleared.
            if (isBeamLoad)
                _canvas?.SelectItem(parent);

            // Loads are tied to their beam by Floor, Start_Grid and End_Grid (case-insensitive),
            // not by an ID, so any load whose three values match this beam is listed.
            if (category == "BeamPointLoad" && _data.Layout_BeamPointLoad != null && parent != null)
            {
                foreach (var load in _data.Layout_BeamPointLoad)
                {
                    if (load == null) continue;
                    if (!string.Equals(load.Floor, parent.Floor, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(load.Start_Grid, parent.Start_Grid, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(load.End_Grid, parent.End_Grid, StringComparison.OrdinalIgnoreCase)) continue;

                    // Marks a negative position, the case ValidateBeamLoadInputs rejects for new
                    // point loads.
                    string warn = load.Position < 0d ? "⚠ " : "";
                    _loadExistingDrop.Items.Add(new ListItem { Text = $"{warn}{load.Load_ID} @{load.Position}", Key = load.Instance_ID });
                }
            }
            else if (category == "BeamLineLoad" && _data.Layout_BeamLineLoad != null && parent != null)
            {
                foreach (var load in _data.Layout_BeamLineLoad)
                {
                    if (load == null) continue;
                    if (!string.Equals(load.Floor, parent.Floor, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(load.Start_Grid, parent.Start_Grid, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(load.End_Grid, parent.End_Grid, StringComparison.OrdinalIgnoreCase)) continue;

                    // Marks an empty or reversed range; e.g. 2000 to 2000 gets the warning, as
                    // does 2000 to 1500.
                    string warn = load.Range_End <= load.Range_Start ? "⚠ " : "";
                    _loadExistingDrop.Items.Add(new ListItem { Text = $"{warn}{load.Load_ID} [{load.Range_Start}–{load.Range_End}]", Key = load.Instance_ID });
                }
            }
            _loadExistingDrop.SelectedIndex = 0;
            UpdateButtonStates();
        }

        private void OnLoadExistingChanged()
        {
            if (_loadExistingDrop == null) return;
            string key = _loadExistingDrop.SelectedKey;
            if (key == "__NEW__" || string.IsNullOrEmpty(key))
            {
                if (_editorMode == EditorMode.Edit)
                    _selectedLayoutItem = null;
                UpdateButtonStates();
                return;
            }

            // The active category decides which list is searched; for any other category item
            // stays null and only the button states update.
            string category = GetSelectedCategory();
            object item = null;
            if (category == "BeamPointLoad")
                item = _data?.Layout_BeamPointLoad?.FirstOrDefault(p => p.Instance_ID == key);
            else if (category == "BeamLineLoad")
                item = _data?.Layout_BeamLineLoad?.FirstOrDefault(l => l.Instance_ID == key);

            if (item == null)
            {
                UpdateButtonStates();
                return;
            }

            if (_editorMode == EditorMode.Edit)
            {
                _selectedLayoutItem = item;
                PopulateFieldsFromItem(item);
            }
            UpdateButtonStates();
        }

        private bool TrySelectLoadParentBeamAt(PointF screenPt)
        {
            // The category is switched to "MainBeam" only for the hit test so that beams are hit
            // regardless of what the canvas shows as selected. The finally block restores the
            // previous category even if HitTest throws.
            if (_loadParentBeamDrop == null || _canvas == null) return false;

            string previousCategory = _canvas.SelectedCategory;
            object hit;
            try
            {
                _canvas.SelectedCategory = "MainBeam";
                hit = _canvas.HitTest(screenPt);
            }
            finally
            {
                _canvas.SelectedCategory = previousCategory;
            }

            var beam = hit as LayoutMainBeam;
            if (beam == null) return false;

            string key = string.IsNullOrEmpty(beam.Instance_ID) ? $"{beam.Floor}|{beam.Start_Grid}|{beam.End_Grid}" : beam.Instance_ID;
            // The clicked beam must already be in the filtered dropdown; a beam on another floor
            // or off the current axis returns false and changes nothing.
            if (!_loadParentBeamDrop.Items.OfType<ListItem>().Any(it => string.Equals(it.Key, key, StringComparison.OrdinalIgnoreCase)))
                return false;

            // Selecting by key moves the dropdown to this beam; the canvas highlight and status
            // are then set to match it.
            _loadParentBeamDrop.SelectedKey = key;
            _canvas.SelectItem(beam);
            SetStatus($"Parent beam: {beam.Floor}: {beam.Start_Grid} → {beam.End_Grid}");
            return true;
        }

        /// <summary>
        /// Parameters that are missing default to 0. A blank line-load form therefore fails as 0 to
        /// 0, while a blank point load passes at position 0. Categories other than the two beam
        /// loads always validate.
        /// </summary>
        private bool ValidateBeamLoadInputs(string category, out string error)
        {
            error = null;
            if (category == "BeamLineLoad")
            {
                double rangeStart = GetParamDouble("BLL_Range_Start", 0d);
                double rangeEnd = GetParamDouble("BLL_Range_End", 0d);
                // Start is checked first, so a negative start is reported alone even when the end
                // is also wrong.
                if (rangeStart < 0d)
                {
                    error = $"Range_Start ({rangeStart}) must be 0 or greater (mm from beam start).";
                }
                else if (rangeEnd <= rangeStart)
                {
                    error = $"Range_End ({rangeEnd}) must be greater than Range_Start ({rangeStart}).\n" +
                            "A line load with zero or negative range (e.g. 0 to 0) cannot be created.\n" +
                            "Enter the load range along the beam in mm (e.g. 0 to 2000).";
                }
            }
            else if (category == "BeamPointLoad")
            {
                double position = GetParamDouble("BPL_Position", 0d);
                if (position < 0d)
                    error = $"Position ({position}) must be 0 or greater (mm from beam start).";
            }
            return error == null;
        }

        private void ShowBeamLoadError(string error, string caption)
        {
            // The error goes to the status area as well as the message box.
            SetStatus("[Error]\n" + error);
            // Topmost is lowered so the message box is not covered by this form, then set back to
            // true, not to its earlier value.
            Topmost = false;
            MessageBox.Show(this, error, caption, MessageBoxButtons.OK, MessageBoxType.Error);
            Topmost = true;
        }

        private int GetSbDivision()
        {
            // A missing stepper counts as 1. Math.Round uses banker's rounding, so 2.5 gives 2;
            // 0.4 rounds to 0 and is then raised to the minimum of 1.
            int division = (int)Math.Round(_sbDivisionStepper?.Value ?? 1d);
            return division < 1 ? 1 : division;
        }

        private List<string> GetSbCatalogIds()
        {
            // _data is dereferenced directly, so it must be non-null. A null catalog yields an
            // empty list, and empty Type_IDs are dropped.
            return (_data.Catalog_SecondaryBeam ?? Enumerable.Empty<SecondaryBeamCatalog>())
                .Select(c => c.Type_ID)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }

        private List<string> GetSlabCatalogIds()
        {
            // Same rules as GetSbCatalogIds, applied to the slab catalog.
            return (_data.Catalog_Slab ?? Enumerable.Empty<SlabCatalog>())
                .Select(c => c.Type_ID)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }

        private void ResetSbModelToDefaults()
        {
            // Each default is the first usable catalog ID, or "" when the catalog offers none. The
            // division comes from the current stepper.
            _sbModel = new SecondaryBeamSpanModel(
                GetSbDivision(),
                GetSbCatalogIds().FirstOrDefault() ?? "",
                GetSlabCatalogIds().FirstOrDefault() ?? "");
            // The grid and common dropdowns are refreshed after the model is replaced so they show
            // the new model, not the old one.
            RefreshSbGrid();
            RefreshSbCommonDropDowns();
        }

        private void EnsureSbModel()
        {
            // Creates the model only on first use and keeps an existing one, so user edits survive
            // repeated calls.
            if (_sbModel == null)
                ResetSbModelToDefaults();
        }
    }
}
