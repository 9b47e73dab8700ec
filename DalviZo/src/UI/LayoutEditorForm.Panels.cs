/*
 * Builds the left parameter column and the canvas with its mode hint strip, and provides helpers
 * that register parameter controls in the shared _params dictionary under string keys. Values are
 * read and written as strings through GetParam and SetParam, with GetParamDouble and GetParamBool
 * parsing on top. Detail parameters also record a default in _detailParamDefaults, and
 * AutoExpandDetailsIfNonDefault compares current values against those defaults to open the
 * expander made by BuildDetailsExpander. Auto-expansion does nothing until BuildDetailsExpander
 * has set _detailsExpander.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace DalviZo.UI
{
    /// <summary>
    /// 평면 레이아웃 편집기 — MbpEditorFormBase 상속.
    /// </summary>
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        // =================================================================
        // 좌측 파라미터 패널
        // =================================================================
        private Control BuildLeftPanel()
        {
            // Mode toggle: Create ↔ Edit
            _segMode = new SegmentedButton
            {
                SelectionMode = SegmentedSelectionMode.Single,
                Height = 32
            };
            _segMode.Items.Add(new ButtonSegmentedItem { Text = "✚ Create" });
            _segMode.Items.Add(new ButtonSegmentedItem { Text = "✎ Edit" });
            // The flag is raised only around this initial selection of Create, so code that checks
            // _suppressModeEvent can ignore it; it is cleared straight after so later user clicks
            // are handled.
            _suppressModeEvent = true;
            _segMode.SelectedIndex = 0;
            _suppressModeEvent = false;
            // Thin bar under the toggle starts in the Create colour, matching the initially
            // selected index 0.
            _modeColorBar = new Panel { Height = 3, BackgroundColor = ModeCreateColor };

            // View 모드 (Plan / Elevation)
            _segView = new SegmentedButton { SelectionMode = SegmentedSelectionMode.Single };
            _segView.Items.Add(new ButtonSegmentedItem { Text = "Plan" });
            _segView.Items.Add(new ButtonSegmentedItem { Text = "Elevation" });
            // Same suppression pattern as the mode toggle, selecting Plan as index 0 without it
            // counting as a user change.
            _suppressViewEvent = true;
            _segView.SelectedIndex = 0;
            _suppressViewEvent = false;

            // Category
            _ddCategory = new DropDown();
            PopulateCategoryDropDown(false, null);

            // Floor / Grid
            _lblFloorGrid = new Label { Text = "Floor", Font = new Font(SystemFont.Bold, 9) };
            // Floor and grid lists share the single _lblFloorGrid label; the grid list starts
            // hidden, so only the floor list shows at first.
            _ddFloor = new DropDown();
            _ddGrid = new DropDown { Visible = false };

            // Tolerance — elevation range in mm
            _lblTolerance = new Label { Text = "Elevation Range (mm)", Font = new Font(SystemFont.Bold, 9), Visible = false };
            // The range label and box start hidden, with "1" as the initial range.
            _tbTolerance = new TextBox { Text = "1", Visible = false };

            // Position readout
            _lblPosition = new Label { Text = "—", TextColor = Colors.DimGray, Wrap = WrapMode.Word };

            // Type ID
            _lblTypeId = new Label { Text = "Type ID", Font = new Font(SystemFont.Bold, 9) };
            _cbTypeId = new ComboBox();

            // Added empty here; its slot in the column sits between Type ID and the action
            // buttons.
            _paramPanel = new Panel();

            // All three actions start disabled, and Update and Delete also start hidden, so the
            // column opens in its Create shape with only Place visible.
            _btnPlace   = new Button { Text = "Place", Enabled = false };
            _btnUpdate  = new Button { Text = "Update", Enabled = false, Visible = false };
            _btnDelete  = new Button { Text = "Delete", Enabled = false, Visible = false };

            // Controls stack vertically in the order added; each AddSpace inserts a gap between
            // groups.
            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(4, 5) };
            layout.BeginVertical();
            layout.Add(_segMode);
            layout.Add(_modeColorBar);
            layout.AddSpace();
            layout.Add(new Label { Text = "View", Font = new Font(SystemFont.Bold, 9) });
            layout.Add(_segView);
            layout.AddSpace();
            layout.Add(new Label { Text = "Category", Font = new Font(SystemFont.Bold, 9) });
            layout.Add(_ddCategory);
            layout.AddSpace();

            layout.Add(_lblFloorGrid);
            layout.Add(_ddFloor);
            layout.Add(_ddGrid);
            layout.Add(_lblTolerance);
            layout.Add(_tbTolerance);
            layout.AddSpace();

            layout.Add(new Label { Text = "Selected Position", Font = new Font(SystemFont.Bold, 9) });
            layout.Add(_lblPosition);
            layout.AddSpace();

            layout.Add(_lblTypeId);
            layout.Add(_cbTypeId);
            layout.AddSpace();

            layout.Add(_paramPanel);
            layout.AddSpace();

            // Create-mode actions
            layout.Add(_btnPlace);

            // Edit-mode actions
            var editRow = new TableLayout { Spacing = new Size(4, 0) };
            // Passing true to each TableCell lets both cells scale, so Update and Delete split the
            // row width evenly.
            editRow.Rows.Add(new TableRow(
                new TableCell(_btnUpdate, true),
                new TableCell(_btnDelete, true)
            ));
            layout.Add(editRow);

            layout.EndVertical();
            // Scrollable for long category / floor / type lists — no horizontal scroll.
            return new Scrollable { Content = layout, ExpandContentWidth = true };
        }

        // =================================================================
        // 캔버스 패널
        // =================================================================
        private Control BuildCanvasPanel()
        {
            // CanFocus lets the canvas take keyboard focus; the crosshair cursor suits picking
            // grid points.
            _canvas = new LayoutCanvas { CanFocus = true, Cursor = Cursors.Crosshair };

            // A 6-pixel colour bar at the strip's left edge, starting in the Create colour like
            // the mode bar.
            _hintStripBar = new Panel { Width = 6, BackgroundColor = ModeCreateColor };
            // WrapMode.None keeps the hint on one line inside the fixed-height strip.
            _lblModeHint = new Label
            {
                Text = "✚ CREATE — click a grid point",
                Font = new Font(SystemFont.Bold, 9),
                TextColor = ModeCreateColor,
                VerticalAlignment = VerticalAlignment.Top,
                Wrap = WrapMode.None,
            };
            _lnkEditThisMember = new LinkButton
            {
                Text = "Edit this member",
                Visible = false,
            };
            _lnkUpdateMultiple = new LinkButton
            {
                Text = "Update Multiple…",
                Visible = false,
            };

            var stripRow = new TableLayout { Spacing = new Size(8, 0) };
            // The trailing empty panel is the only scaling cell, so it absorbs spare width and
            // keeps the bar, hint and links packed to the left.
            stripRow.Rows.Add(new TableRow(
                _hintStripBar,
                new TableCell(_lblModeHint, false),
                new TableCell(_lnkEditThisMember, false),
                new TableCell(_lnkUpdateMultiple, false),
                new TableCell(new Panel(), true)
            ));
            _hintStrip = new Panel
            {
                Height = 28,
                BackgroundColor = ModeCreateTint,
                Content = stripRow,
            };

            var panel = new TableLayout();
            panel.Rows.Add(_hintStrip);
            // ScaleHeight gives the canvas all remaining height while the hint strip keeps its
            // fixed 28 pixels.
            panel.Rows.Add(new TableRow(_canvas) { ScaleHeight = true });
            return panel;
        }

        // =================================================================
        // Param row helpers
        // =================================================================
        private TextBox AddTextParam(DynamicLayout dl, string key, string label, string def = "0")
        {
            // The label goes above the box; registering under key means a repeated key replaces
            // the earlier control in _params, though both stay in the layout.
            var tb = new TextBox { Text = def };
            dl.Add(new Label { Text = label });
            dl.Add(tb);
            _params[key] = tb;
            return tb;
        }

        private DropDown AddDropParam(DynamicLayout dl, string key, string label, string[] options)
        {
            var dd = new DropDown();
            foreach (string opt in options)
                dd.Items.Add(new ListItem { Text = opt, Key = opt });
            // Selecting the first option means GetParam returns a real key instead of its default;
            // with no options nothing is selected and GetParam falls back to the default.
            if (dd.Items.Count > 0) dd.SelectedIndex = 0;
            dl.Add(new Label { Text = label });
            dl.Add(dd);
            _params[key] = dd;
            return dd;
        }

        private CheckBox AddCheckParam(DynamicLayout dl, string key, string label)
        {
            // The check box carries its own text, so no separate label row is added.
            var cb = new CheckBox { Text = label };
            dl.Add(cb);
            _params[key] = cb;
            return cb;
        }

        /// <summary>
        /// Adds a text parameter row and records its default value so the details
        /// expander can be opened automatically when the value differs from it.
        /// </summary>
        private TextBox AddDetailTextParam(DynamicLayout dl, string key, string label, string def = "0")
        {
            var tb = AddTextParam(dl, key, label, def);
            _detailParamDefaults[key] = def;   // remember default for auto-expand detection
            return tb;
        }

        private DropDown AddDetailDropParam(DynamicLayout dl, string key, string label, string[] options, string def)
        {
            var dd = AddDropParam(dl, key, label, options);
            // def is recorded separately from options, while AddDropParam always selects
            // options[0]; for example, options {"Vertical","Horizontal"} with def "Horizontal"
            // counts as non-default straight away and opens the expander.
            _detailParamDefaults[key] = def;
            return dd;
        }

        /// <summary>
        /// Builds an <see cref="Expander"/> hosting a nested DynamicLayout constructed by
        /// <paramref name="build"/>. Callers add the returned expander wherever they want
        /// the Details row to appear.
        /// </summary>
        private Expander BuildDetailsExpander(Action<DynamicLayout> build)
        {
            var inner = new DynamicLayout { Spacing = new Size(2, 3) };
            inner.BeginVertical();
            build(inner);
            inner.EndVertical();
            // Each call replaces _detailsExpander, so auto-expansion acts only on the most
            // recently built expander.
            _detailsExpander = new Expander
            {
                Header = new Label { Text = "Adjustments…", Font = new Font(SystemFont.Bold, 9) },
                Expanded = false,
                Content = inner
            };
            return _detailsExpander;
        }

        /// <summary>
        /// Switches the details expander to expanded when any detail param deviates from
        /// its construction-time default — otherwise users opening an existing element
        /// per <see cref="PopulateFromCad"/> wouldn't realise a non-default value exists.
        /// </summary>
        private void AutoExpandDetailsIfNonDefault()
        {
            // With no expander or no recorded defaults there is nothing to compare.
            if (_detailsExpander == null || _detailParamDefaults.Count == 0) return;
            foreach (var kv in _detailParamDefaults)
            {
                // Numeric defaults are compared as doubles with a small epsilon so
                // "1" == "1.0" doesn't trigger a spurious expand.
                if (double.TryParse(kv.Value, out var def))
                {
                    // Example: default "0" and a box holding "0.5" gives a difference of 0.5,
                    // above 1e-9, so the expander opens; unparsable text makes GetParamDouble
                    // return def, which never triggers expansion.
                    double cur = GetParamDouble(kv.Key, def);
                    if (Math.Abs(cur - def) > 1e-9)
                    {
                        // One deviation is enough, so the loop stops; this method only ever
                        // expands and never collapses the expander.
                        _detailsExpander.Expanded = true;
                        return;
                    }
                }
                else
                {
                    // Drop-downs have string defaults (e.g. "Horizontal"); treat as
                    // non-default when the stored value differs.
                    var cur = GetParam(kv.Key, kv.Value);
                    // The comparison ignores case, so a stored "horizontal" against the default
                    // "Horizontal" counts as unchanged.
                    if (!string.Equals(cur, kv.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        _detailsExpander.Expanded = true;
                        return;
                    }
                }
            }
        }

        // =================================================================
        // Param get / set
        // =================================================================
        private string GetParam(string key, string def = "0")
        {
            if (!_params.TryGetValue(key, out var ctrl)) return def;
            // Text is trimmed before use, so " 5 " reads as "5"; null text yields the default.
            if (ctrl is TextBox tb) return tb.Text?.Trim() ?? def;
            if (ctrl is DropDown dd) return dd.SelectedKey ?? def;
            // Check boxes always map to "True" or "False"; an indeterminate (null) state reads as
            // "False".
            if (ctrl is CheckBox cb) return cb.Checked == true ? "True" : "False";
            return def;
        }

        private double GetParamDouble(string key, double def = 0)
        {
            // The default is formatted to a string and parsed back with the current culture, so a
            // missing key returns def; text that does not parse, such as "abc", also returns def.
            return double.TryParse(GetParam(key, def.ToString()), out double v) ? v : def;
        }

        private bool GetParamBool(string key)
        {
            // A missing key reads as "False"; any control whose string is "true" in any letter
            // case counts as set.
            return GetParam(key, "False").Equals("True", StringComparison.OrdinalIgnoreCase);
        }

        private void SetParam(string key, string value)
        {
            // Unknown keys are ignored, so setting a parameter that the current panel never
            // registered has no effect.
            if (!_params.TryGetValue(key, out var ctrl)) return;
            // Mirrors GetParam: a drop-down takes the value as its selected key, and a check box
            // is checked only when the value is "True" in any letter case.
            if (ctrl is TextBox tb) tb.Text = value;
            else if (ctrl is DropDown dd) dd.SelectedKey = value;
            else if (ctrl is CheckBox cb) cb.Checked = value.Equals("True", StringComparison.OrdinalIgnoreCase);
        }
    }
}
