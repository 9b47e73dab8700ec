/*
 * A small always-on-top window whose two dropdowns choose a Type ID and a Floor filter. SetLists
 * fills each dropdown with an "(All)" sentinel entry followed by the given values, and restores
 * the current selection without raising events. Afterwards, a user's pick in either dropdown
 * raises FilterChanged with both current keys, and the sentinel is reported as null. The Clear
 * button only raises ClearRequested, and Escape closes the window.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Tiny non-modal Eto form with two DropDowns — Type ID and Floor — that filter
    /// which spaces are visible in the Layout Editor. Opens once, stays open while
    /// the user picks a value, fires FilterChanged each time. The form disappears
    /// when it is closed (X or Esc).
    /// </summary>
    public class LayoutFilterForm : Form
    {
        /// <summary>
        /// Sentinel key of the "(All)" entry in both dropdowns; RaiseChanged turns it into null so
        /// listeners see null as "no filter on this field".
        /// </summary>
        private const string AllKey = "__ALL__";

        private readonly DropDown _ddTypeId = new DropDown();
        private readonly DropDown _ddFloor  = new DropDown();
        /// <summary>
        /// True only while SetLists rebuilds the items, so clearing and reselecting do not fire
        /// FilterChanged mid-rebuild.
        /// </summary>
        private bool _suppress;

        public event Action<string, string> FilterChanged;
        public event EventHandler ClearRequested;

        public LayoutFilterForm()
        {
            Title = "Filter — Layout Editor";
            ClientSize = new Size(280, 170);
            Resizable = false;
            Topmost = true;

            var clearBtn = new Button { Text = "Clear" };
            // The dropdowns are left untouched here; resetting them is up to whoever handles
            // ClearRequested.
            clearBtn.Click += (s, e) => ClearRequested?.Invoke(this, EventArgs.Empty);

            var layout = new DynamicLayout { Padding = new Padding(10), Spacing = new Size(4, 6) };
            layout.BeginVertical();
            layout.Add(new Label { Text = "Type ID", Font = new Font(SystemFont.Bold, 9) });
            layout.Add(_ddTypeId);
            layout.Add(new Label { Text = "Floor",   Font = new Font(SystemFont.Bold, 9) });
            layout.Add(_ddFloor);
            layout.AddSpace();
            layout.Add(clearBtn);
            layout.EndVertical();
            Content = layout;

            // A change in either dropdown reports both keys, e.g. Type "(All)" with Floor "L2"
            // gives (null, "L2").
            _ddTypeId.SelectedIndexChanged += (s, e) => RaiseChanged();
            _ddFloor.SelectedIndexChanged  += (s, e) => RaiseChanged();

            KeyDown += (s, e) =>
            {
                if (e.Key == Keys.Escape) { e.Handled = true; Close(); }
            };
        }

        private void RaiseChanged()
        {
            if (_suppress) return;
            var typeKey  = _ddTypeId.SelectedKey;
            var floorKey = _ddFloor .SelectedKey;
            FilterChanged?.Invoke(
                typeKey  == AllKey ? null : typeKey,
                floorKey == AllKey ? null : floorKey);
        }

        public void SetLists(IEnumerable<string> typeIds, IEnumerable<string> floors,
                              string currentTypeId, string currentFloor)
        {
            _suppress = true;
            _ddTypeId.Items.Clear();
            _ddTypeId.Items.Add(new ListItem { Text = "(All)", Key = AllKey });
            // Each key equals its display text, so the string sent through FilterChanged is the
            // listed value itself.
            if (typeIds != null) foreach (var t in typeIds) _ddTypeId.Items.Add(new ListItem { Text = t, Key = t });
            // Null or empty selects "(All)"; a value not in the list leaves SelectedIndex at -1,
            // and the next line falls back to index 0, "(All)".
            _ddTypeId.SelectedKey = string.IsNullOrEmpty(currentTypeId) ? AllKey : currentTypeId;
            if (_ddTypeId.SelectedIndex < 0) _ddTypeId.SelectedIndex = 0;

            _ddFloor.Items.Clear();
            _ddFloor.Items.Add(new ListItem { Text = "(All)", Key = AllKey });
            if (floors != null) foreach (var f in floors) _ddFloor.Items.Add(new ListItem { Text = f, Key = f });
            _ddFloor.SelectedKey = string.IsNullOrEmpty(currentFloor) ? AllKey : currentFloor;
            if (_ddFloor.SelectedIndex < 0) _ddFloor.SelectedIndex = 0;
            // Re-enabled only after both lists are settled, so SetLists itself never raises
            // FilterChanged.
            _suppress = false;
        }
    }
}
