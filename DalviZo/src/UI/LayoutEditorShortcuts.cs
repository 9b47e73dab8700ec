/*
 * Maps each editor command to a key combination and holds the rows of operation, key and
 * description that a shortcut list shows. The Keys properties combine Eto's common modifier with a
 * key each time they are read. Rows holds display text only, so a changed binding has to be edited
 * in both places.
 */
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Single source of truth for main-editor keyboard shortcuts.
    /// Ctrl = Eto Application.CommonModifier (Mac Cmd+S / Cmd+Z).
    /// </summary>
    internal static class LayoutEditorShortcuts
    {
        /// <summary>
        /// Each getter reads Application.Instance, so these values need an Eto Application to exist
        /// before they are read.
        /// </summary>
        internal static Keys Apply => Application.Instance.CommonModifier | Keys.S;
        internal static Keys CloseEditor => Application.Instance.CommonModifier | Keys.W;
        internal static Keys Undo => Application.Instance.CommonModifier | Keys.Z;
        internal static Keys Redo => Application.Instance.CommonModifier | Keys.Y;
        internal static Keys UpdateMultiple => Application.Instance.CommonModifier | Keys.U;
        internal static Keys PlanView => Application.Instance.CommonModifier | Keys.P;
        internal static Keys ElevationView => Application.Instance.CommonModifier | Keys.E;
        /// <summary>
        /// D0 is the digit 0 key of the main keyboard row, matching the "Ctrl+0" text in Rows.
        /// </summary>
        internal static Keys FitToView => Application.Instance.CommonModifier | Keys.D0;
        internal static Keys Filter => Application.Instance.CommonModifier | Keys.F;
        /// <summary>
        /// Adds Shift to the Filter combination, so Filter and Clear Filter differ only by Shift.
        /// </summary>
        internal static Keys ClearFilter => Application.Instance.CommonModifier | Keys.Shift | Keys.F;
        internal static Keys CreateMode => Application.Instance.CommonModifier | Keys.D1;
        internal static Keys EditMode => Application.Instance.CommonModifier | Keys.D2;
        /// <summary>
        /// F5 and F1 take no modifier and work alone.
        /// </summary>
        internal static Keys RefreshCatalog => Keys.F5;
        internal static Keys ShortcutList => Keys.F1;

        /// <summary>
        /// The key column is literal text, not built from the properties above, so "Ctrl" stays as
        /// written even where the modifier is Cmd. Rows keep their order, and one-string rows act
        /// as section headings.
        /// </summary>
        internal static readonly Row[] Rows = new[]
        {
            new Row("— Global —"),
            new Row("Apply Changes", "Ctrl+S", "Apply edits to Grasshopper (recompute)"),
            new Row("Undo", "Ctrl+Z", "Undo last placement / edit / delete"),
            new Row("Redo", "Ctrl+Y", "Redo undone action"),
            new Row("Update Multiple…", "Ctrl+U", "Bulk-edit all selected members"),
            new Row("Create Mode", "Ctrl+1", "Switch to Create mode (place members)"),
            new Row("Edit Mode", "Ctrl+2", "Switch to Edit mode (select / update / delete)"),
            new Row("Plan View", "Ctrl+P", "Show floor plan view"),
            new Row("Elevation View", "Ctrl+E", "Show elevation view"),
            new Row("Fit to View", "Ctrl+0", "Fit drawing to window"),
            new Row("Filter…", "Ctrl+F", "Open filter window (Type ID / Floor)"),
            new Row("Clear Filter", "Ctrl+Shift+F", "Remove all canvas filters"),
            new Row("Refresh Catalog", "F5", "Reload catalogs from Grasshopper"),
            new Row("Shortcut List", "F1", "Show this window"),
            new Row("Close Editor", "Ctrl+W", "Close (confirms unapplied changes)"),
            new Row("— Canvas (keyboard) —"),
            new Row("Delete Selected", "Del", "Delete selected member (with confirm)"),
            new Row("Clear Selection / Cancel", "Esc", "Deselect; cancel first click of 2-click placement"),
            new Row("Create / Edit Mode", "1 / 2", "Same as Ctrl+1 / Ctrl+2"),
            new Row("Fit to View", "F", "Same as Ctrl+0"),
            new Row("— Canvas (mouse) —"),
            new Row("Pan", "Middle-drag / Alt+drag", "Move the view"),
            new Row("Zoom", "Mouse wheel", "Zoom at cursor"),
            new Row("Multi-select", "Ctrl+click / drag box", "Add/remove members to selection"),
            new Row("Context Menu", "Right-click", "Update / Delete / Place Here / Void This Bay"),
        };

        /// <summary>
        /// A row made with the single-string constructor is a section heading; one made with three
        /// strings is a shortcut entry.
        /// </summary>
        internal sealed class Row
        {
            public bool IsSection { get; }
            public string Operation { get; }
            public string Key { get; }
            public string Description { get; }

            public Row(string operation, string key, string description)
            {
                Operation = operation;
                Key = key;
                Description = description;
            }

            /// <summary>
            /// Key and Description are set to empty strings rather than null, so a heading row
            /// still gives string values for every column.
            /// </summary>
            public Row(string section)
            {
                IsSection = true;
                Operation = section;
                Key = "";
                Description = "";
            }
        }
    }
}
