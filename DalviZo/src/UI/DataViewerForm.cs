/*
 * Shows a building data model in a window with two tabs. One tab has a floor and category tree of
 * members next to a property grid built by reflection; the other has quantity tables with CSV
 * export. RefreshAll is the one rebuild path, run by the constructor and by UpdateData. It
 * validates first because the tree markers, the severity filter, the toolbar label, the issue
 * window and the property grid all read the shared _validationIssues list. It then rebuilds the
 * drop-downs before the tree so the filter keys match the current floors. Issues are tied to
 * members only through the string keys built by GetMemberKey, compared ignoring case, and the
 * Refresh button only asks the owning Grasshopper component to recompute.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.Core.Validation;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DalviZo.UI
{
    /// <summary>
    /// Data viewer form with tree-based member navigation, property viewer,
    /// filtering, validation issue list and quantity dashboard.
    /// </summary>
    public class DataViewerForm : MbpEditorFormBase
    {
        /// <summary>
        /// The model every view reads; it is replaced only through UpdateData and may be null. The
        /// refresh steps check for null and fall back to empty lists, an empty tree or cleared
        /// quantity grids.
        /// </summary>
        private BuildingData _data;
        /// <summary>
        /// Component whose ExpireSolution is called by the Refresh button; no other code in this
        /// form reads it.
        /// </summary>
        private readonly GH_Component _ownerComponent;

        /// <summary>
        /// Left pane of the Members tab. Each leaf TreeGridItem carries its member object in Tag,
        /// which is how a selection finds what to show in _gridView. Project, floor, category and
        /// "(No Floor)" nodes have no Tag.
        /// </summary>
        private TreeGridView _treeGridView;
        private GridView _gridView;
        private Label _lblStatus;
        private Label _lblValidation;
        private Button _btnRefresh;
        private Button _btnShowIssues;

        // Filter controls
        private DropDown _ddFilterFloor;
        private DropDown _ddFilterCategory;
        private DropDown _ddFilterSeverity;
        /// <summary>
        /// Set while RebuildFilterDropDowns repopulates the three drop-downs, so the
        /// SelectedIndexChanged handlers skip BuildTree for each Clear, Add and SelectedKey
        /// assignment. RefreshAll builds the tree once afterwards instead of once per change.
        /// </summary>
        private bool _suppressFilterEvents;

        // Issue list form (non-owning — closed manually)
        private Form _issueListForm;
        /// <summary>
        /// Non-null only while the issue window is open. RefreshIssueListForm uses it as the sign
        /// that the window exists, and the window's Closed handler sets it back to null together
        /// with _issueListForm.
        /// </summary>
        private GridView _issueListGridView;

        /// <summary>
        /// The combined result of LayoutValidationEngine and the schema validator, rebuilt by
        /// RunValidation on every refresh. The tree prefixes, the severity filter, the toolbar
        /// label, the issue window and the per-member section of the property grid all read it.
        /// </summary>
        private List<LayoutValidationEngine.ValidationIssue> _validationIssues
            = new List<LayoutValidationEngine.ValidationIssue>();

        /// <summary>
        /// Pairs of (category key, display text). The key is what the category drop-down stores,
        /// what GetMembersForFloorCategory switches on and what GetCategoryKey returns, so all
        /// three must use the same strings. The array order is the order of category nodes under
        /// each floor and of entries in the drop-down.
        /// </summary>
        private static readonly (string, string)[] Categories =
        {
            ("Column", "Column"),
            ("MainBeam", "Main Beam"),
            ("SecondaryBeam", "Secondary Beam"),
            ("TertiaryBeam", "Tertiary Beam"),
            ("Wall", "Wall"),
            ("WallOpening", "Wall Opening"),
            ("Slab", "Slab"),
            ("SlabOpening", "Slab Opening"),
            ("Brace", "Brace"),
            ("Post", "Post"),
            ("CantileverBeam", "Cantilever Beam"),
            ("CantileverSlab", "Cantilever Slab"),
            ("IsolatedFoundation", "Isolated Foundation"),
            ("StripFoundation", "Strip Foundation"),
            ("MatFoundation", "Mat Foundation"),
            ("Pile", "Pile"),
            ("BeamPointLoad", "Beam Point Load"),
            ("BeamLineLoad", "Beam Line Load"),
            ("GridNode", "Grid Node (交点移動)"),
        };

        // ─── Constructor ──────────────────────────────────────────────────────
        public DataViewerForm(BuildingData data, GH_Component ownerComponent)
        {
            _data           = data;
            _ownerComponent = ownerComponent;
            SetBaseTitle("Data Viewer — DalviZo");
            ClientSize      = new Size(960, 640);
            Resizable       = true;
            // BuildUI must run before WireEvents because the handlers attach to controls it
            // creates, and both must run before RefreshAll, which fills those controls and reads
            // the filter drop-downs.
            BuildUI();
            WireEvents();
            RefreshAll();
        }

        // ─── Unsaved-changes guard ────────────────────────────────────────────
        protected override bool HasUnsavedChanges() => false;

        // ─── UI build ─────────────────────────────────────────────────────────
        private void BuildUI()
        {
            // Toolbar
            _btnRefresh = new Button { Text = "Refresh" };
            // Starts disabled; UpdateValidationLabel enables it only when there is at least one
            // error or warning.
            _btnShowIssues = new Button { Text = "Issues...", Enabled = false };
            _lblValidation = new Label
            {
                Text            = "",
                TextColor       = Colors.DimGray,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var toolbar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing     = 8,
                Padding     = new Padding(6, 4),
                Items =
                {
                    _btnRefresh,
                    _btnShowIssues,
                    new StackLayoutItem(_lblValidation, expand: true),
                }
            };

            // Tree tab
            var treeTab = BuildMemberListTab();

            // Quantities tab
            var dashboardTab = BuildDashboardTab();

            // Tab control
            var tabs = new TabControl();
            tabs.Pages.Add(new TabPage { Text = "Members", Content = treeTab });
            tabs.Pages.Add(new TabPage { Text = "Quantities", Content = dashboardTab });

            // Zero padding and spacing let the 1-pixel silver panel below act as a plain divider
            // line between the toolbar and the tabs.
            var layout = new DynamicLayout { Padding = Padding.Empty, Spacing = Size.Empty };
            layout.BeginVertical();
            layout.Add(toolbar, xscale: true, yscale: false);
            layout.Add(new Panel { Height = 1, BackgroundColor = Colors.Silver }, xscale: true, yscale: false);
            layout.Add(tabs, xscale: true, yscale: true);
            layout.EndVertical();

            Content = layout;
        }

        /// <summary>
        /// Builds the Members tab, with the filter bar and tree on the left, the property grid on
        /// the right and the member count label underneath. It creates the drop-downs and grids
        /// that WireEvents and BuildTree later rely on, so it must run before either.
        /// </summary>
        private Control BuildMemberListTab()
        {
            // Filter dropdowns
            _ddFilterFloor = new DropDown { Width = 90 };
            _ddFilterCategory = new DropDown { Width = 160 };
            _ddFilterSeverity = new DropDown { Width = 120 };

            var filterBar = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Padding = new Padding(4, 3),
                Items =
                {
                    new Label { Text = "Floor:", VerticalAlignment = VerticalAlignment.Center },
                    new StackLayoutItem(_ddFilterFloor, expand: false),
                    new Label { Text = "  Category:", VerticalAlignment = VerticalAlignment.Center },
                    new StackLayoutItem(_ddFilterCategory, expand: false),
                    new Label { Text = "  Show:", VerticalAlignment = VerticalAlignment.Center },
                    new StackLayoutItem(_ddFilterSeverity, expand: false),
                }
            };

            // The single text column binds to index 0 of each item's values array, which is why
            // every TreeGridItem in BuildTree and MakeLeaf is built from a one-element object
            // array.
            _treeGridView = new TreeGridView { ShowHeader = false };
            _treeGridView.Columns.Add(new GridColumn
            {
                HeaderText = "Member",
                DataCell   = new TextBoxCell(0),
                AutoSize   = true,
            });

            // Tree side (filter bar + tree)
            var treeSide = new DynamicLayout { Padding = Padding.Empty, Spacing = Size.Empty };
            treeSide.BeginVertical();
            treeSide.Add(filterBar, xscale: true, yscale: false);
            treeSide.Add(new Panel { Height = 1, BackgroundColor = Colors.Silver }, xscale: true, yscale: false);
            // ExpandContentHeight lets the tree fill the pane's height below the filter bar
            // instead of sizing to its rows.
            treeSide.Add(new Scrollable { Content = _treeGridView, ExpandContentHeight = true }, xscale: true, yscale: true);
            treeSide.EndVertical();

            // Property grid (details side)
            _gridView = new GridView { ShowHeader = true };
            // Both columns bind to positions in the string[] rows made by PopulateGrid: index 0 is
            // the property name or severity tag, and index 1 is the value or issue message.
            _gridView.Columns.Add(new GridColumn
            {
                HeaderText = "Property",
                DataCell   = new TextBoxCell(0),
                Width      = 200,
            });
            _gridView.Columns.Add(new GridColumn
            {
                HeaderText = "Value",
                DataCell   = new TextBoxCell(1),
                Width      = 300,
            });

            // FixedPanel = Panel1 keeps the tree side at its 330-pixel starting width when the
            // window is resized, so extra width goes to the property grid.
            var splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Position    = 330,
                FixedPanel  = SplitterFixedPanel.Panel1,
                Panel1      = treeSide,
                Panel2      = new Scrollable { Content = _gridView, ExpandContentWidth = true, ExpandContentHeight = true },
            };

            // Shows the total from CountAllMembers, which ignores the filters, so the number does
            // not change when the tree is filtered.
            _lblStatus = new Label { Text = "", TextColor = Colors.DimGray };

            var layout = new DynamicLayout { Padding = Padding.Empty, Spacing = Size.Empty };
            layout.BeginVertical();
            layout.Add(splitter, xscale: true, yscale: true);
            layout.Add(new Panel { Height = 1, BackgroundColor = Colors.Silver }, xscale: true, yscale: false);
            layout.Add(_lblStatus, xscale: true, yscale: false);
            layout.EndVertical();
            return layout;
        }

        /// <summary>
        /// Builds the Quantities tab: three read-only grids over the same cached quantity rows (per
        /// row, per floor and material, per material) plus the export button. Column indices here
        /// must match the positions in the string arrays built by RefreshDashboard.
        /// </summary>
        private Control BuildDashboardTab()
        {
            // Details grid
            _quantityDetailGrid = new GridView { ShowHeader = true };
            // Indices 0 to 8 line up with the nine-element arrays built in RefreshDashboard; the
            // "Section" column is filled from each row's TypeID.
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Floor", DataCell = new TextBoxCell(0), Width = 55 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Category", DataCell = new TextBoxCell(1), Width = 110 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Material", DataCell = new TextBoxCell(2), Width = 75 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Section", DataCell = new TextBoxCell(3), Width = 75 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Count", DataCell = new TextBoxCell(4), Width = 72 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Length [m]", DataCell = new TextBoxCell(5), Width = 72 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Area [m²]", DataCell = new TextBoxCell(6), Width = 72 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Volume [m³]", DataCell = new TextBoxCell(7), Width = 72 });
            _quantityDetailGrid.Columns.Add(new GridColumn { HeaderText = "Weight [t]", DataCell = new TextBoxCell(8), Width = 72 });

            // Material summary grid
            _quantityMaterialGrid = new GridView { ShowHeader = true };
            _quantityMaterialGrid.Columns.Add(new GridColumn { HeaderText = "Floor", DataCell = new TextBoxCell(0), Width = 60 });
            _quantityMaterialGrid.Columns.Add(new GridColumn { HeaderText = "Material", DataCell = new TextBoxCell(1), Width = 90 });
            _quantityMaterialGrid.Columns.Add(new GridColumn { HeaderText = "Total Volume [m³]", DataCell = new TextBoxCell(2), Width = 110 });
            _quantityMaterialGrid.Columns.Add(new GridColumn { HeaderText = "Total Weight [t]", DataCell = new TextBoxCell(3), Width = 110 });

            // Summary grid
            _quantitySummaryGrid = new GridView { ShowHeader = true };
            _quantitySummaryGrid.Columns.Add(new GridColumn { HeaderText = "Material", DataCell = new TextBoxCell(0), Width = 90 });
            _quantitySummaryGrid.Columns.Add(new GridColumn { HeaderText = "Total Volume [m³]", DataCell = new TextBoxCell(1), Width = 110 });
            _quantitySummaryGrid.Columns.Add(new GridColumn { HeaderText = "Total Weight [t]", DataCell = new TextBoxCell(2), Width = 110 });

            // Internal sub-tab control
            var qTabs = new TabControl();
            qTabs.Pages.Add(new TabPage { Text = "Details (by Member)", Content = new Scrollable { Content = _quantityDetailGrid, ExpandContentWidth = true, ExpandContentHeight = true } });
            qTabs.Pages.Add(new TabPage { Text = "By Material", Content = new Scrollable { Content = _quantityMaterialGrid, ExpandContentWidth = true, ExpandContentHeight = true } });
            qTabs.Pages.Add(new TabPage { Text = "Summary", Content = new Scrollable { Content = _quantitySummaryGrid, ExpandContentWidth = true, ExpandContentHeight = true } });

            // Export button
            _btnExportCsv = new Button { Text = "Export CSV..." };
            // Export reads the cached _quantityRows instead of recalculating, so it writes the
            // rows from the most recent CalculateQuantityTable call that returned.
            _btnExportCsv.Click += (s, e) => ExportDashboardCsv();

            var layout = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(0, 4) };
            layout.BeginVertical();
            layout.Add(qTabs, xscale: true, yscale: true);
            layout.Add(new Panel { Height = 1, BackgroundColor = Colors.Silver }, xscale: true, yscale: false);
            layout.Add(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Padding = new Padding(0, 4),
                Items = { _btnExportCsv },
            }, xscale: true, yscale: false);
            layout.EndVertical();
            return layout;
        }

        private void WireEvents()
        {
            _btnRefresh.Click     += (s, e) => OnRefreshClicked();
            _btnShowIssues.Click  += (s, e) => ShowIssuesList();
            _treeGridView.SelectionChanged += (s, e) => OnTreeSelectionChanged();

            // Each filter rebuilds the tree using whatever the other two drop-downs currently
            // hold. The suppress flag stops these rebuilds while the lists are being refilled by
            // code.
            _ddFilterFloor.SelectedIndexChanged += (s, e) => { if (!_suppressFilterEvents) BuildTree(); };
            _ddFilterCategory.SelectedIndexChanged += (s, e) => { if (!_suppressFilterEvents) BuildTree(); };
            _ddFilterSeverity.SelectedIndexChanged += (s, e) => { if (!_suppressFilterEvents) BuildTree(); };

            // The issue window is a separate Form with no owner, so the viewer closes it here; the
            // window's own Closed handler then clears both references.
            Closed += (s, e) => _issueListForm?.Close();
        }

        // ─── User actions ─────────────────────────────────────────────────────
        private void OnRefreshClicked()
        {
            // Marks the owner component expired with recompute requested, so Grasshopper runs a
            // new solution. Nothing on the form is rebuilt here; the views change only when new
            // data arrives through UpdateData.
            _ownerComponent.ExpireSolution(recompute: true);
        }

        /// <summary>
        /// Fills the property grid from the selected node's Tag. Selecting a node without a Tag
        /// (project, floor, category, "(No Floor)") or clearing the selection empties the grid.
        /// </summary>
        private void OnTreeSelectionChanged()
        {
            // The as-cast gives null when nothing is selected, and the ?. in the next check covers
            // both that case and a node without a Tag.
            var item = _treeGridView.SelectedItem as TreeGridItem;
            if (item?.Tag == null)
            {
                _gridView.DataStore = null;
                return;
            }
            PopulateGrid(item.Tag);
        }

        // ─── Public update entry ──────────────────────────────────────────────
        public void UpdateData(BuildingData data)
        {
            // Public entry point for new data. The filter selections are kept where their keys
            // still exist (see RebuildFilterDropDowns), then every view is rebuilt.
            _data = data;
            RefreshAll();
        }

        private void RefreshAll()
        {
            // Must come first: BuildTree, UpdateValidationLabel, RefreshIssueListForm and later
            // PopulateGrid calls all read _validationIssues, and running them earlier would show
            // markers and counts from the previous data.
            RunValidation();
            // Also has to run before BuildTree so a saved floor filter is checked against the new
            // floor list; a floor that no longer exists falls back to "All Floors" before the tree
            // reads it.
            RebuildFilterDropDowns();   // floors may have changed
            BuildTree();
            UpdateValidationLabel();
            int total = CountAllMembers();
            _lblStatus.Text = $"Total {total} members";
            // Does nothing unless the issue window is open; when it is open, its rows are replaced
            // with the new issue list.
            RefreshIssueListForm();
            RefreshDashboard();
        }

        /// <summary>
        /// Replaces _validationIssues with the engine's list, then appends each schema error and
        /// warning with the category "v5 Schema" and the error's Location as its member key. Such
        /// an issue marks a tree member only when its Location equals that member's GetMemberKey
        /// string, ignoring case; otherwise it shows only in the counts and in the issue window.
        /// </summary>
        private void RunValidation()
        {
            // With no data, the list is emptied in place, so the label reads "No issues" and every
            // severity filter except "All" matches nothing.
            if (_data == null) { _validationIssues.Clear(); return; }
            var engine = new LayoutValidationEngine(_data);
            // The list returned by the engine becomes the shared list object, and the schema
            // issues below are appended to that same list.
            _validationIssues = engine.Validate();

            // v5.0 validation (DataValidator)
            var schemaResult = MB_DataValidator.Validate(_data);
            // A null Location or Message becomes "", so the Equals calls on MemberKey and the
            // grid's text cells get an empty string, not null, from these entries.
            foreach (var err in schemaResult.Errors)
                _validationIssues.Add(new LayoutValidationEngine.ValidationIssue(
                    LayoutValidationEngine.Severity.Error, "v5 Schema",
                    err.Location ?? "", err.Message ?? ""));
            foreach (var warn in schemaResult.Warnings)
                _validationIssues.Add(new LayoutValidationEngine.ValidationIssue(
                    LayoutValidationEngine.Severity.Warning, "v5 Schema",
                    warn.Location ?? "", warn.Message ?? ""));
        }

        /// <summary>
        /// Adds up the Count of every non-null Layout_ list, and a null list counts as zero.
        /// Example: 4 columns, 6 main beams and a null Layout_Wall add 10 to the total.
        /// </summary>
        private int CountAllMembers()
        {
            if (_data == null) return 0;
            int c = 0;
            if (_data.Layout_Column != null) c += _data.Layout_Column.Count;
            if (_data.Layout_MainBeam != null) c += _data.Layout_MainBeam.Count;
            if (_data.Layout_SecondaryBeam != null) c += _data.Layout_SecondaryBeam.Count;
            if (_data.Layout_TertiaryBeam != null) c += _data.Layout_TertiaryBeam.Count;
            if (_data.Layout_Wall        != null) c += _data.Layout_Wall.Count;
            if (_data.Layout_WallOpening != null) c += _data.Layout_WallOpening.Count;
            if (_data.Layout_Slab        != null) c += _data.Layout_Slab.Count;
            if (_data.Layout_SlabOpening != null) c += _data.Layout_SlabOpening.Count;
            if (_data.Layout_Brace       != null) c += _data.Layout_Brace.Count;
            if (_data.Layout_Post        != null) c += _data.Layout_Post.Count;
            if (_data.Layout_CantileverBeam != null) c += _data.Layout_CantileverBeam.Count;
            if (_data.Layout_CantileverSlab != null) c += _data.Layout_CantileverSlab.Count;
            if (_data.Layout_IsolatedFoundation != null) c += _data.Layout_IsolatedFoundation.Count;
            if (_data.Layout_StripFoundation    != null) c += _data.Layout_StripFoundation.Count;
            if (_data.Layout_MatFoundation      != null) c += _data.Layout_MatFoundation.Count;
            if (_data.Layout_Pile              != null) c += _data.Layout_Pile.Count;
            if (_data.Layout_BeamPointLoad    != null) c += _data.Layout_BeamPointLoad.Count;
            if (_data.Layout_BeamLineLoad     != null) c += _data.Layout_BeamLineLoad.Count;
            return c;
        }

        /// <summary>
        /// Errors take precedence. 2 errors and 5 warnings show "Errors: 2  Warnings: 5" in red, 0
        /// errors and 3 warnings show "Warnings: 3" in an amber colour, and no errors or warnings
        /// show "No issues" in dark green.
        /// </summary>
        private void UpdateValidationLabel()
        {
            int errors   = _validationIssues.Count(i => i.Severity == LayoutValidationEngine.Severity.Error);
            int warnings = _validationIssues.Count(i => i.Severity == LayoutValidationEngine.Severity.Warning);
            _btnShowIssues.Enabled = (errors + warnings > 0);
            if (errors > 0)
            {
                _lblValidation.Text      = $"Errors: {errors}  Warnings: {warnings}";
                _lblValidation.TextColor = Colors.Red;
            }
            else if (warnings > 0)
            {
                _lblValidation.Text      = $"Warnings: {warnings}";
                _lblValidation.TextColor = new Color(0.7f, 0.5f, 0f, 1f);
            }
            else
            {
                _lblValidation.Text      = "No issues";
                _lblValidation.TextColor = Colors.DarkGreen;
            }
        }

        // ─── Filter drop-downs ────────────────────────────────────────────────
        private void RebuildFilterDropDowns()
        {
            // Stays raised for the whole rebuild and is lowered at the end, so no intermediate
            // change triggers BuildTree.
            _suppressFilterEvents = true;

            // Save current selections before clearing
            string savedFloor = _ddFilterFloor.SelectedKey;
            // The keys are saved before the items are cleared so each selection can be restored
            // against the new item lists.
            string savedCategory = _ddFilterCategory.SelectedKey;
            string savedSeverity = _ddFilterSeverity.SelectedKey;

            // Floor filter
            _ddFilterFloor.Items.Clear();
            // An empty key stands for "no filter". The FilterFloor, FilterCategory and
            // FilterSeverity properties turn "" into null, which BuildTree reads as "show
            // everything".
            _ddFilterFloor.Items.Add(new ListItem { Key = "", Text = "All Floors" });
            var floorList = GetAllFloors();
            foreach (string f in floorList)
                _ddFilterFloor.Items.Add(new ListItem { Key = f, Text = f });
            // A saved floor is restored only if it is still one of the new floors; otherwise the
            // selection becomes "All Floors". Example: with "3F" selected and new data that has no
            // 3F members, the key becomes "".
            _ddFilterFloor.SelectedKey = _ddFilterFloor.Items.OfType<ListItem>().Any(i => i.Key == savedFloor) ? savedFloor : "";

            // Category filter
            _ddFilterCategory.Items.Clear();
            _ddFilterCategory.Items.Add(new ListItem { Key = "", Text = "All Categories" });
            foreach (var (key, label) in Categories)
                _ddFilterCategory.Items.Add(new ListItem { Key = key, Text = label });
            // The category list comes from the fixed Categories array, so a saved category is
            // normally still present; the check mirrors the floor case and also covers the very
            // first build, when the saved key is null.
            _ddFilterCategory.SelectedKey = _ddFilterCategory.Items.OfType<ListItem>().Any(i => i.Key == savedCategory) ? savedCategory : "";

            // Severity filter
            _ddFilterSeverity.Items.Clear();
            _ddFilterSeverity.Items.Add(new ListItem { Key = "", Text = "All" });
            _ddFilterSeverity.Items.Add(new ListItem { Key = "AnyIssue", Text = "Issues Only" });
            _ddFilterSeverity.Items.Add(new ListItem { Key = "Error", Text = "Errors Only" });
            _ddFilterSeverity.Items.Add(new ListItem { Key = "Warning", Text = "Warnings Only" });
            // The severity items are fixed, so the saved key is put back without an existence
            // check; on the first build it is null and becomes "" (All).
            _ddFilterSeverity.SelectedKey = savedSeverity ?? "";

            _suppressFilterEvents = false;
        }

        /// <summary>
        /// These turn the "All" entry's empty key, or no selection at all, into null, so BuildTree
        /// and FilterMembersBySeverity can test "filter off" with a single null check.
        /// </summary>
        private string FilterFloor   => string.IsNullOrEmpty(_ddFilterFloor.SelectedKey)   ? (string)null : _ddFilterFloor.SelectedKey;
        private string FilterCategory => string.IsNullOrEmpty(_ddFilterCategory.SelectedKey) ? (string)null : _ddFilterCategory.SelectedKey;
        private string FilterSeverity => string.IsNullOrEmpty(_ddFilterSeverity.SelectedKey) ? (string)null : _ddFilterSeverity.SelectedKey;

        // ─── Tree build ───────────────────────────────────────────────────────
        private void BuildTree()
        {
            // A fresh collection is built on every call and assigned at the end, replacing the
            // previous tree, so category nodes start collapsed again after each rebuild.
            var treeRoot = new TreeGridItemCollection();

            if (_data == null) { _treeGridView.DataStore = treeRoot; return; }

            // Apply filters
            string floor   = FilterFloor;
            string catFilter = FilterCategory;
            string sevFilter = FilterSeverity;

            // Project node
            var projectNode = new TreeGridItem(new object[] { "Project" }) { Expanded = true };
            treeRoot.Add(projectNode);

            // Floor nodes
            foreach (var f in GetAllFloors())
            {
                // With a floor selected, only that floor's node is built; the comparison is an
                // exact ordinal string match against the names from GetAllFloors.
                if (floor != null && f != floor) continue;
                var floorNode = new TreeGridItem(new object[] { f }) { Expanded = true };
                bool hasCategory = false;

                foreach (var (key, label) in Categories)
                {
                    if (catFilter != null && key != catFilter) continue;
                    // "GridNode" has no case in GetMembersForFloorCategory and returns an empty
                    // list, so grid nodes never appear under a floor; they are listed only under
                    // "(No Floor)".
                    var members = GetMembersForFloorCategory(f, key);
                    var filtered = FilterMembersBySeverity(members, sevFilter);
                    // A category node is added only if at least one member survives the severity
                    // filter, and its label shows the filtered count. Example: 3 of 8 main beams
                    // have issues under "Issues Only", giving "Main Beam (3)".
                    if (filtered.Count == 0) continue;

                    var catNode = new TreeGridItem(new object[] { $"{label} ({filtered.Count})" }) { Expanded = false };
                    foreach (var (display, member) in filtered)
                    {
                        // Match issues to the member via its member key
                        string memberKey = GetMemberKey(member);
                        // Every leaf is checked against the whole issue list, so the cost grows
                        // with members times issues. Errors win: a member with both an error and a
                        // warning gets only the "[ERR] " prefix, because the warning check is
                        // skipped when hasError is true.
                        bool hasError = _validationIssues.Any(i =>
                            i.Severity == LayoutValidationEngine.Severity.Error &&
                            i.MemberKey.Equals(memberKey, StringComparison.OrdinalIgnoreCase));
                        bool hasWarning = !hasError && _validationIssues.Any(i =>
                            i.Severity == LayoutValidationEngine.Severity.Warning &&
                            i.MemberKey.Equals(memberKey, StringComparison.OrdinalIgnoreCase));
                        string prefix = hasError ? "[ERR] " : hasWarning ? "[WARN] " : "";
                        catNode.Children.Add(MakeLeaf(prefix + display, member));
                    }
                    floorNode.Children.Add(catNode);
                    hasCategory = true;
                }

                // Under "All Floors", a floor whose categories were all filtered out is dropped.
                // With one floor selected, its node is kept even when empty, so the selected floor
                // still appears when nothing on it matched.
                if (hasCategory || floor != null)
                    projectNode.Children.Add(floorNode);
            }

            // (No Floor) catch-all — only shown when no specific floor filter applied
            if (floor == null)
            {
                // Members with a null or empty Floor, plus every grid node, are gathered only when
                // no floor filter is set, because they belong to no floor.
                var noFloor = GetMembersWithoutFloor();
                var filteredNoFloor = FilterMembersBySeverity(noFloor, sevFilter);
                // Category filter matches the member type
                if (catFilter != null)
                    filteredNoFloor = filteredNoFloor.Where(m => GetCategoryKey(m.Item2) == catFilter).ToList();

                // Unlike floor members, these leaves get no [ERR] or [WARN] prefix, although the
                // severity and category filters still apply to them.
                if (filteredNoFloor.Any())
                {
                    var noFloorNode = new TreeGridItem(new object[] { $"(No Floor) ({filteredNoFloor.Count})" }) { Expanded = false };
                    foreach (var (display, item) in filteredNoFloor)
                        noFloorNode.Children.Add(MakeLeaf(display, item));
                    projectNode.Children.Add(noFloorNode);
                }
            }

            // Assigned last so the view gets the finished tree in one step; with null data, the
            // empty collection was assigned earlier instead.
            _treeGridView.DataStore = treeRoot;
        }

        /// <summary>セベリティフィルタに基づいてメンバーリストをフィルタリングする。フィルタ未設定時は全件返却。</summary>
        private List<(string, object)> FilterMembersBySeverity(List<(string, object)> members, string sevFilter)
        {
            // With no filter, the same list instance is returned unchanged rather than a copy.
            if (sevFilter == null) return members;
            // Unlike the tree prefixes, a member with both an error and a warning passes both
            // "Error" and "Warning". An unknown filter key falls through to true and keeps every
            // member.
            return members.Where(m =>
            {
                string key = GetMemberKey(m.Item2);
                bool hasErr  = _validationIssues.Any(i => i.Severity == LayoutValidationEngine.Severity.Error   && i.MemberKey.Equals(key, StringComparison.OrdinalIgnoreCase));
                bool hasWarn = _validationIssues.Any(i => i.Severity == LayoutValidationEngine.Severity.Warning && i.MemberKey.Equals(key, StringComparison.OrdinalIgnoreCase));
                return sevFilter switch
                {
                    "AnyIssue" => hasErr || hasWarn,
                    "Error"    => hasErr,
                    "Warning"  => hasWarn,
                    _          => true,
                };
            }).ToList();
        }

        /// <summary>指定フロア × カテゴリのメンバーを (表示名, 実体オブジェクト) で返す</summary>
        private List<(string, object)> GetMembersForFloorCategory(string floor, string category)
        {
            // Dispatches on the keys from Categories. A key with no case here, "GridNode"
            // included, yields a new empty list, so callers never receive null.
            return category switch
            {
                "Column"      => GetColumnsForFloor(floor),
                "MainBeam"    => GetMainBeamsForFloor(floor),
                "SecondaryBeam" => GetSecondaryBeamsForFloor(floor),
                "TertiaryBeam" => GetTertiaryBeamsForFloor(floor),
                "Wall"        => GetWallsForFloor(floor),
                "WallOpening" => GetWallOpeningsForFloor(floor),
                "Slab"        => GetSlabsForFloor(floor),
                "SlabOpening" => GetSlabOpeningsForFloor(floor),
                "Brace"       => GetBracesForFloor(floor),
                "Post"        => GetPostsForFloor(floor),
                "CantileverBeam" => GetCantileverBeamsForFloor(floor),
                "CantileverSlab" => GetCantileverSlabsForFloor(floor),
                "IsolatedFoundation" => GetIsolatedFoundationsForFloor(floor),
                "StripFoundation"    => GetStripFoundationsForFloor(floor),
                "MatFoundation"      => GetMatFoundationsForFloor(floor),
                "Pile"              => GetPilesForFloor(floor),
                "BeamPointLoad"     => GetBeamPointLoadsForFloor(floor),
                "BeamLineLoad"      => GetBeamLineLoadsForFloor(floor),
                _ => new List<(string, object)>(),
            };
        }

        /// <summary>メンバーオブジェクトからカテゴリキーを返す。</summary>
        private string GetCategoryKey(object item)
        {
            // The reverse of the dispatch above, used to apply the category filter to "(No Floor)"
            // members. An unrecognised object gives "", which never equals a non-null filter key,
            // so such objects are hidden whenever a category is chosen.
            return item switch
            {
                LayoutColumn _             => "Column",
                LayoutMainBeam _           => "MainBeam",
                LayoutSecondaryBeam _      => "SecondaryBeam",
                LayoutTertiaryBeam _       => "TertiaryBeam",
                LayoutWall _               => "Wall",
                LayoutWallOpening _        => "WallOpening",
                LayoutSlab _               => "Slab",
                LayoutSlabOpening _        => "SlabOpening",
                LayoutBrace _              => "Brace",
                LayoutPost _               => "Post",
                LayoutCantileverBeam _     => "CantileverBeam",
                LayoutCantileverSlab _     => "CantileverSlab",
                LayoutIsolatedFoundation _ => "IsolatedFoundation",
                LayoutStripFoundation _    => "StripFoundation",
                LayoutMatFoundation _      => "MatFoundation",
                LayoutPile _               => "Pile",
                LayoutBeamPointLoad _      => "BeamPointLoad",
                LayoutBeamLineLoad _       => "BeamLineLoad",
                GridNode _                 => "GridNode",
                _ => "",
            };
        }

        /// <summary>
        /// Tag holds the member object itself, which OnTreeSelectionChanged later passes to
        /// PopulateGrid for the property and issue lookup.
        /// </summary>
        private TreeGridItem MakeLeaf(string label, object item)
        {
            return new TreeGridItem(new object[] { label }) { Tag = item };
        }

        /// <summary>Extracts the MemberKey used by LayoutValidationEngine from an object instance.</summary>
        private string GetMemberKey(object item)
        {
            // Each key is the member's Floor, a slash, then a per-type locator, some with a short
            // type prefix. Example: a main beam on "2F" from "X1" to "X2" gives "2F/X1→X2", and a
            // pile on "B1" at "A1" gives "B1/PL:A1". Any other type, including GridNode, returns
            // "".
            if (item is LayoutColumn c)        return c.Floor + "/" + c.Grid_Intersection;
            if (item is LayoutMainBeam b)       return $"{b.Floor}/{b.Start_Grid}→{b.End_Grid}";
            if (item is LayoutSecondaryBeam sb)  return sb.Floor + "/" + sb.Area_Code;
            if (item is LayoutWall w)           return $"{w.Floor}/{w.Start_Grid}→{w.End_Grid}";
            if (item is LayoutSlab sl)          return sl.Floor + "/" + sl.Area_Code;
            if (item is LayoutBrace br)         return $"{br.Floor}/{br.Start_Grid}↗{br.End_Grid}";
            if (item is LayoutPost p)           return p.Floor + "/" + p.Grid_Intersection;
            if (item is LayoutCantileverBeam cb) return $"{cb.Floor}/{cb.Base_Grid}({cb.Type},{cb.Direction})";
            if (item is LayoutCantileverSlab cs) return $"{cs.Floor}/{cs.Base_Grid}({cs.Direction})";
            if (item is LayoutTertiaryBeam tb)    return tb.Floor + "/TB:" + tb.Instance_ID;
            if (item is LayoutWallOpening wo)     return wo.Floor + "/WO:" + wo.Instance_ID;
            if (item is LayoutSlabOpening so)     return so.Floor + "/SO:" + so.Instance_ID;
            if (item is LayoutIsolatedFoundation f1) return f1.Floor + "/IF:" + f1.Grid_Intersection;
            if (item is LayoutStripFoundation f2)    return $"{f2.Floor}/SF:{f2.Start_Grid}→{f2.End_Grid}";
            if (item is LayoutMatFoundation f3)      return f3.Floor + "/MF:" + f3.Area_Code;
            if (item is LayoutPile pl)               return pl.Floor + "/PL:" + pl.Grid_Intersection;
            if (item is LayoutBeamPointLoad bpl)     return bpl.Floor + "/BPL:" + bpl.Instance_ID;
            if (item is LayoutBeamLineLoad bll)      return bll.Floor + "/BLL:" + bll.Instance_ID;
            return "";
        }

        // ─── Issue list form ──────────────────────────────────────────────────
        private void ShowIssuesList()
        {
            // If the window is still open it is refreshed and brought forward, so at most one
            // issue window exists at a time.
            if (_issueListForm != null && !_issueListForm.IsDisposed)
            {
                RefreshIssueListForm();
                _issueListForm.BringToFront();
                return;
            }

            // A new grid is created for each new window; its four columns match the four-element
            // string arrays built in RefreshIssueListForm.
            _issueListGridView = new GridView { ShowHeader = true };
            _issueListGridView.Columns.Add(new GridColumn { HeaderText = "Severity", DataCell = new TextBoxCell(0), Width = 75 });
            _issueListGridView.Columns.Add(new GridColumn { HeaderText = "Category", DataCell = new TextBoxCell(1), Width = 130 });
            _issueListGridView.Columns.Add(new GridColumn { HeaderText = "Member", DataCell = new TextBoxCell(2), Width = 240 });
            _issueListGridView.Columns.Add(new GridColumn { HeaderText = "Message", DataCell = new TextBoxCell(3), Width = 370 });

            // Topmost keeps the window above the viewer. It has no owner, which is why the
            // viewer's Closed handler closes it explicitly.
            _issueListForm = new Form
            {
                Title     = "Validation Issues — Data Viewer",
                ClientSize = new Size(860, 440),
                Topmost   = true,
                Resizable = true,
                Content   = _issueListGridView,
            };
            // Use Closed event only — no explicit Dispose.
            _issueListForm.Closed += (s, e) => { _issueListForm = null; _issueListGridView = null; };
            // Show is non-modal and returns at once. The grid is filled afterwards; this works
            // because _issueListGridView is already set, and RefreshIssueListForm returns early
            // while it is null.
            _issueListForm.Show();
            RefreshIssueListForm();
        }

        private void RefreshIssueListForm()
        {
            // Issue list not open
            if (_issueListGridView == null) return;
            // Sorted by the Severity enum value, then category, then member key, so issues of the
            // same severity sit together. Any severity other than Error is labelled "Warning" in
            // the first column.
            var issues = _validationIssues
                .OrderBy(i => i.Severity)
                .ThenBy(i => i.Category)
                .ThenBy(i => i.MemberKey)
                .Select(i => new[]
                {
                    i.Severity == LayoutValidationEngine.Severity.Error ? "Error" : "Warning",
                    i.Category,
                    i.MemberKey,
                    i.Message,
                })
                .ToList();
            // A new list is assigned on each refresh, so the grid always shows the full current
            // issue set rather than changes since the last refresh.
            _issueListGridView.DataStore = issues;
        }

        // ─── Floor / member gathering helpers ────────────────────────────────
        private List<string> GetAllFloors()
        {
            // Returns distinct floor names from every member list, compared ignoring case, so "2F"
            // and "2f" give one entry, namely whichever spelling was added first.
            if (_data == null) return new List<string>();

            // Case-insensitive set of floor names
            var floors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every member list with a floor contributes floor names, so each member with a floor
            // appears under a floor node.
            Collect(_data.Layout_Column,         c => c.Floor, floors);
            Collect(_data.Layout_MainBeam,       b => b.Floor, floors);
            Collect(_data.Layout_SecondaryBeam,  sb => sb.Floor, floors);
            Collect(_data.Layout_Wall,           w => w.Floor, floors);
            Collect(_data.Layout_Slab,           sl => sl.Floor, floors);
            Collect(_data.Layout_Brace,          br => br.Floor, floors);
            Collect(_data.Layout_Post,           p => p.Floor, floors);
            Collect(_data.Layout_CantileverBeam, cb => cb.Floor, floors);
            Collect(_data.Layout_CantileverSlab, cs => cs.Floor, floors);
            Collect(_data.Layout_TertiaryBeam,   tb => tb.Floor, floors);
            Collect(_data.Layout_WallOpening,    wo => wo.Floor, floors);
            Collect(_data.Layout_SlabOpening,    so => so.Floor, floors);
            Collect(_data.Layout_IsolatedFoundation, f => f.Floor, floors);
            Collect(_data.Layout_StripFoundation,    f => f.Floor, floors);
            Collect(_data.Layout_MatFoundation,      f => f.Floor, floors);
            Collect(_data.Layout_Pile,           pl => pl.Floor, floors);
            Collect(_data.Layout_BeamPointLoad,  l => l.Floor, floors);
            Collect(_data.Layout_BeamLineLoad,   l => l.Floor, floors);
            floors.Remove("");
            floors.Remove(null);

            // Sort by level order, fallback to alphabetical
            var levelOrder = _data.Levels?.OrderBy(l => l.Distance).Select(l => l.Name ?? l.Label).ToList()
                             ?? new List<string>();

            // Floors named in Levels come first, in ascending Distance; the rest get int.MaxValue
            // and follow in alphabetical order. Example: levels 1F (0) and 2F (3500) with floors
            // {PH, 2F, 1F} give 1F, 2F, PH. IndexOf is case-sensitive, and a level's Label is used
            // when its Name is null.
            return floors.OrderBy(f =>
            {
                int idx = levelOrder.IndexOf(f);
                return idx >= 0 ? idx : int.MaxValue;
            }).ThenBy(f => f).ToList();
        }

        /// <summary>
        /// Adds the selector result for each item unless it is null or empty; a null list adds
        /// nothing.
        /// </summary>
        private void Collect<T>(List<T> list, Func<T, string> selector, HashSet<string> set)
        {
            if (list == null) return;
            foreach (var item in list)
            {
                var f = selector(item);
                if (!string.IsNullOrEmpty(f)) set.Add(f);
            }
        }

        /// <summary>
        /// Every Get*ForFloor helper has this shape: an exact, case-sensitive Floor match, a
        /// display text starting with the floor, and a new empty list when the source list is null.
        /// Example: a column at "A1" on "2F" shows "2F / A1".
        /// </summary>
        private List<(string, object)> GetColumnsForFloor(string floor)
        {
            return _data.Layout_Column?
                .Where(c => c.Floor == floor)
                .Select(c => ($"{floor} / {c.Grid_Intersection}", (object)c))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetMainBeamsForFloor(string floor)
        {
            return _data.Layout_MainBeam?
                .Where(b => b.Floor == floor)
                .Select(b => ($"{floor} / {b.Start_Grid}→{b.End_Grid}", (object)b))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetSecondaryBeamsForFloor(string floor)
        {
            return _data.Layout_SecondaryBeam?
                .Where(sb => sb.Floor == floor)
                .Select(sb => ($"{floor} / {sb.Area_Code} (Dir:{sb.Direction}, Div:{sb.Division})", (object)sb))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetWallsForFloor(string floor)
        {
            return _data.Layout_Wall?
                .Where(w => w.Floor == floor)
                .Select(w => ($"{floor} / {w.Start_Grid}→{w.End_Grid}", (object)w))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetSlabsForFloor(string floor)
        {
            return _data.Layout_Slab?
                .Where(sl => sl.Floor == floor)
                .Select(sl => ($"{floor} / {sl.Area_Code}", (object)sl))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetBracesForFloor(string floor)
        {
            return _data.Layout_Brace?
                .Where(br => br.Floor == floor)
                .Select(br => ($"{floor} / {br.Start_Grid}↗{br.End_Grid} ({br.Type})", (object)br))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetPostsForFloor(string floor)
        {
            return _data.Layout_Post?
                .Where(p => p.Floor == floor)
                .Select(p => ($"{floor} / {p.Grid_Intersection}", (object)p))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetCantileverBeamsForFloor(string floor)
        {
            // Length is printed as stored with an "mm" suffix, and Type and Direction come
            // straight from the member's properties.
            return _data.Layout_CantileverBeam?
                .Where(cb => cb.Floor == floor)
                .Select(cb => ($"{floor} / {cb.Base_Grid} → {cb.Direction} {cb.Length}mm ({cb.Type})", (object)cb))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetCantileverSlabsForFloor(string floor)
        {
            return _data.Layout_CantileverSlab?
                .Where(cs => cs.Floor == floor)
                .Select(cs => ($"{floor} / {cs.Base_Grid} → {cs.Direction} {cs.Length}mm", (object)cs))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetTertiaryBeamsForFloor(string floor)
        {
            return _data.Layout_TertiaryBeam?
                .Where(tb => tb.Floor == floor)
                .Select(tb => ($"{floor} / {tb.Parent_Area_Code} span{tb.Parent_Span_Index} (Dir:{tb.Direction}, Div:{tb.Division})", (object)tb))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetWallOpeningsForFloor(string floor)
        {
            // The ":0.###" format prints up to three decimals and drops trailing zeros: an offset
            // of 1.5 shows "1.5", and 2.12345 shows "2.123".
            return _data.Layout_WallOpening?
                .Where(wo => wo.Floor == floor)
                .Select(wo => ($"{floor} / {wo.Start_Grid}→{wo.End_Grid} @{wo.Offset_From_Start:0.###} ({wo.Opening_Type})", (object)wo))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetSlabOpeningsForFloor(string floor)
        {
            return _data.Layout_SlabOpening?
                .Where(so => so.Floor == floor)
                .Select(so => ($"{floor} / {so.Area_Code} @({so.Center_X:0.###}, {so.Center_Y:0.###}) {so.Shape}", (object)so))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetIsolatedFoundationsForFloor(string floor)
        {
            return _data.Layout_IsolatedFoundation?
                .Where(f => f.Floor == floor)
                .Select(f => ($"{floor} / {f.Grid_Intersection} ({f.Type_ID})", (object)f))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetStripFoundationsForFloor(string floor)
        {
            return _data.Layout_StripFoundation?
                .Where(f => f.Floor == floor)
                .Select(f => ($"{floor} / {f.Start_Grid}→{f.End_Grid} ({f.Type_ID})", (object)f))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetMatFoundationsForFloor(string floor)
        {
            return _data.Layout_MatFoundation?
                .Where(f => f.Floor == floor)
                .Select(f => ($"{floor} / {f.Area_Code} ({f.Type_ID})", (object)f))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetPilesForFloor(string floor)
        {
            return _data.Layout_Pile?
                .Where(p => p.Floor == floor)
                .Select(p => ($"{floor} / {p.Grid_Intersection} ({p.Type_ID}, {p.Arrangement})", (object)p))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetBeamPointLoadsForFloor(string floor)
        {
            return _data.Layout_BeamPointLoad?
                .Where(l => l.Floor == floor)
                .Select(l => ($"{floor} / {l.Start_Grid}→{l.End_Grid} @{l.Position:0.###} ({l.Load_ID})", (object)l))
                .ToList() ?? new List<(string, object)>();
        }

        private List<(string, object)> GetBeamLineLoadsForFloor(string floor)
        {
            return _data.Layout_BeamLineLoad?
                .Where(l => l.Floor == floor)
                .Select(l => ($"{floor} / {l.Start_Grid}→{l.End_Grid} [{l.Range_Start:0.###}–{l.Range_End:0.###}] ({l.Load_ID})", (object)l))
                .ToList() ?? new List<(string, object)>();
        }

        /// <summary>
        /// Gathers members whose Floor is null or empty, labelled with a type prefix instead of a
        /// floor, followed by each non-null grid node. The local functions differ only in element
        /// type; each skips a null list and keeps the source list's order.
        /// </summary>
        private List<(string, object)> GetMembersWithoutFloor()
        {
            var result = new List<(string, object)>();
            void Add(List<LayoutColumn> list,           Func<LayoutColumn, string> floor,      Func<LayoutColumn, string> label)           { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddMB(List<LayoutMainBeam> list,       Func<LayoutMainBeam, string> floor,    Func<LayoutMainBeam, string> label)         { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddSB(List<LayoutSecondaryBeam> list,  Func<LayoutSecondaryBeam, string> floor, Func<LayoutSecondaryBeam, string> label)      { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddTB(List<LayoutTertiaryBeam> list,   Func<LayoutTertiaryBeam, string> floor, Func<LayoutTertiaryBeam, string> label)     { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddW(List<LayoutWall> list,            Func<LayoutWall, string> floor,        Func<LayoutWall, string> label)             { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddWO(List<LayoutWallOpening> list,    Func<LayoutWallOpening, string> floor, Func<LayoutWallOpening, string> label)     { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddS(List<LayoutSlab> list,            Func<LayoutSlab, string> floor,        Func<LayoutSlab, string> label)             { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddSO(List<LayoutSlabOpening> list,    Func<LayoutSlabOpening, string> floor, Func<LayoutSlabOpening, string> label)     { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddBr(List<LayoutBrace> list,          Func<LayoutBrace, string> floor,       Func<LayoutBrace, string> label)           { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddP(List<LayoutPost> list,            Func<LayoutPost, string> floor,        Func<LayoutPost, string> label)             { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddCB(List<LayoutCantileverBeam> list, Func<LayoutCantileverBeam, string> floor, Func<LayoutCantileverBeam, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddCS(List<LayoutCantileverSlab> list, Func<LayoutCantileverSlab, string> floor, Func<LayoutCantileverSlab, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddF1(List<LayoutIsolatedFoundation> list, Func<LayoutIsolatedFoundation, string> floor, Func<LayoutIsolatedFoundation, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddF2(List<LayoutStripFoundation> list, Func<LayoutStripFoundation, string> floor, Func<LayoutStripFoundation, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddF3(List<LayoutMatFoundation> list, Func<LayoutMatFoundation, string> floor, Func<LayoutMatFoundation, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddPile(List<LayoutPile> list, Func<LayoutPile, string> floor, Func<LayoutPile, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddBPL(List<LayoutBeamPointLoad> list, Func<LayoutBeamPointLoad, string> floor, Func<LayoutBeamPointLoad, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }
            void AddBLL(List<LayoutBeamLineLoad> list, Func<LayoutBeamLineLoad, string> floor, Func<LayoutBeamLineLoad, string> label) { if (list == null) return; foreach (var item in list) if (string.IsNullOrEmpty(floor(item))) result.Add((label(item), item)); }

            Add(_data.Layout_Column,          c  => c.Floor,          c  => "Column / " + c.Grid_Intersection);
            AddMB(_data.Layout_MainBeam,      b  => b.Floor,          b  => "MainBeam / " + b.Start_Grid + "→" + b.End_Grid);
            AddSB(_data.Layout_SecondaryBeam, sb => sb.Floor,         sb => "SecondaryBeam / " + sb.Area_Code);
            AddTB(_data.Layout_TertiaryBeam,  tb => tb.Floor,         tb => $"TertiaryBeam / {tb.Parent_Area_Code} span{tb.Parent_Span_Index}");
            AddW(_data.Layout_Wall,           w  => w.Floor,          w  => "Wall / " + w.Start_Grid + "→" + w.End_Grid);
            AddWO(_data.Layout_WallOpening,    wo => wo.Floor,          wo => "WallOpening / " + wo.Start_Grid + "→" + wo.End_Grid);
            AddS(_data.Layout_Slab,           sl => sl.Floor,         sl => "Slab / " + sl.Area_Code);
            AddSO(_data.Layout_SlabOpening,    so => so.Floor,          so => "SlabOpening / " + so.Area_Code);
            AddBr(_data.Layout_Brace,         br => br.Floor,         br => "Brace / " + br.Start_Grid + "↗" + br.End_Grid);
            AddP(_data.Layout_Post,           p  => p.Floor,          p  => "Post / " + p.Grid_Intersection);
            AddCB(_data.Layout_CantileverBeam, cb => cb.Floor,        cb => $"CantileverBeam / {cb.Base_Grid}({cb.Type})");
            AddCS(_data.Layout_CantileverSlab, cs => cs.Floor,        cs => $"CantileverSlab / {cs.Base_Grid}({cs.Direction})");
            AddF1(_data.Layout_IsolatedFoundation, f => f.Floor, f => "IsolatedFoundation / " + f.Grid_Intersection);
            AddF2(_data.Layout_StripFoundation,    f => f.Floor, f => "StripFoundation / " + f.Start_Grid + "→" + f.End_Grid);
            AddF3(_data.Layout_MatFoundation,      f => f.Floor, f => "MatFoundation / " + f.Area_Code);
            AddPile(_data.Layout_Pile, p => p.Floor, p => "Pile / " + p.Grid_Intersection);
            AddBPL(_data.Layout_BeamPointLoad, l => l.Floor, l => $"BeamPointLoad / {l.Start_Grid}→{l.End_Grid} ({l.Load_ID})");
            AddBLL(_data.Layout_BeamLineLoad, l => l.Floor, l => $"BeamLineLoad / {l.Start_Grid}→{l.End_Grid} ({l.Load_ID})");

            // GridNodes — offset-managed node points
            foreach (var pt in _data.Grid_Nodes ?? new List<GridNode>())
            {
                // Null entries in Grid_Nodes are skipped; every other grid node is listed here,
                // with or without offsets.
                if (pt == null) continue;
                // Positive offsets get an explicit "+" while zero and negative values print as
                // they are: 0.25 gives "+0.25", -1 gives "-1", and 0 gives "0".
                string oxStr = pt.Offset_X > 0 ? $"+{pt.Offset_X:0.###}" : $"{pt.Offset_X:0.###}";
                string oyStr = pt.Offset_Y > 0 ? $"+{pt.Offset_Y:0.###}" : $"{pt.Offset_Y:0.###}";
                result.Add(($"GridNode / {pt.X_Label}-{pt.Y_Label} ({oxStr}, {oyStr})", pt));
            }

            return result;
        }

        // ─── Detail grid population ───────────────────────────────────────────
        private void PopulateGrid(object item)
        {
            // Each row is a [name, value] string pair matching the two columns of _gridView.
            var rows = new List<string[]>();

            // Properties
            foreach (var p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Write-only and indexed properties are skipped, since GetValue with no index
                // arguments cannot read an indexer.
                if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
                // A null value shows as "(null)". A getter that throws is skipped silently, so one
                // failing property does not stop the rest of the grid from filling.
                try { rows.Add(new[] { p.Name, p.GetValue(item)?.ToString() ?? "(null)" }); }
                catch { }
            }

            // Validation issues for this member
            string memberKey = GetMemberKey(item);
            // Uses the same key and case-insensitive comparison as the tree, so the issues shown
            // here are the ones behind that member's [ERR] or [WARN] prefix.
            var memberIssues = _validationIssues
                .Where(i => i.MemberKey.Equals(memberKey, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (memberIssues.Count > 0)
            {
                // A separator row is added, then one row per issue with the severity tag in the
                // Property column and the message in the Value column.
                rows.Add(new[] { "--- Validation ---", "" });
                foreach (var iss in memberIssues)
                {
                    string severityTag = iss.Severity == LayoutValidationEngine.Severity.Error ? "[ERR]" : "[WARN]";
                    rows.Add(new[] { severityTag, iss.Message });
                }
            }

            _gridView.DataStore = rows;
        }

        /// <summary>
        /// Recalculates all three quantity tables from the current data. Any exception clears the
        /// three grids instead of passing up into RefreshAll, which would otherwise stop the
        /// remaining refresh steps.
        /// </summary>
        private void RefreshDashboard()
        {
            if (_data == null)
            {
                _quantityDetailGrid.DataStore = null;
                _quantityMaterialGrid.DataStore = null;
                _quantitySummaryGrid.DataStore = null;
                return;
            }

            try
            {
                var calculator = new DashboardCalculator(_data);
                // Kept in a field so ExportDashboardCsv can write the same rows without
                // recalculating.
                _quantityRows = calculator.CalculateQuantityTable();

                // Details: floor and category shown only where they change
                string prevFloor = null, prevCategory = null;
                // Repeated floor and category values are blanked, which relies on the calculator
                // returning rows with equal floors and categories next to each other. Example:
                // (1F, Column), (1F, Column), (1F, Beam) display as "1F Column", then "", "", then
                // "", "Beam". The captured prev variables change as ToList enumerates, so the
                // projection must run once, in order.
                _quantityDetailGrid.DataStore = _quantityRows
                    .Select(r =>
                    {
                        string fl = r.Floor == prevFloor ? "" : r.Floor;
                        string cat = r.Category == prevCategory ? "" : r.Category;
                        prevFloor = r.Floor; prevCategory = r.Category;
                        return (object)new[]
                        {
                            fl, cat, r.Material, r.TypeID, r.Count.ToString(),
                            r.Length_m?.ToString("F2") ?? "-",
                            r.Area_m2?.ToString("F2") ?? "-",
                            r.Volume_m3.ToString("F3"),
                            r.Weight_t.ToString("F3"),
                        };
                    })
                    .ToList();

                // Floor × Material totals
                string prevMaterialFloor = null;
                // Groups by (Floor, Material) and sorts by floor name as a plain string, then by
                // material, so floors here follow string order rather than the level order used in
                // the tree. The repeated floor is blanked as in the detail grid.
                _quantityMaterialGrid.DataStore = _quantityRows
                    .GroupBy(r => (r.Floor, r.Material))
                    .OrderBy(g => g.Key.Floor)
                    .ThenBy(g => g.Key.Material)
                    .Select(g =>
                    {
                        string fl = g.Key.Floor == prevMaterialFloor ? "" : g.Key.Floor;
                        prevMaterialFloor = g.Key.Floor;
                        return (object)new[]
                        {
                            fl, g.Key.Material,
                            g.Sum(r => r.Volume_m3).ToString("F3"),
                            g.Sum(r => r.Weight_t).ToString("F3"),
                        };
                    })
                    .ToList();

                // Material totals
                _quantitySummaryGrid.DataStore = _quantityRows
                    .GroupBy(r => r.Material)
                    .OrderBy(g => g.Key)
                    .Select(g => (object)new[]
                    {
                        g.Key,
                        g.Sum(r => r.Volume_m3).ToString("F3"),
                        g.Sum(r => r.Weight_t).ToString("F3"),
                    })
                    .ToList();
            }
            catch (Exception)
            {
                // All three grids are cleared together, so they never show a mix of old and new
                // results.
                _quantityDetailGrid.DataStore = null;
                _quantityMaterialGrid.DataStore = null;
                _quantitySummaryGrid.DataStore = null;
            }
        }

        /// <summary>
        /// Writes the cached rows as three sections (details, floor by material, material totals)
        /// separated by blank lines, mirroring the three grids.
        /// </summary>
        private void ExportDashboardCsv()
        {
            // Nothing is cached until a calculation has succeeded, so the user is warned instead
            // of being given an empty file.
            if (_quantityRows == null || _quantityRows.Count == 0)
            {
                MessageBox.Show(this, "No quantity data available. Please refresh first.", "Export", MessageBoxType.Warning);
                return;
            }

            using (var sfd = new SaveFileDialog())
            {
                // A single .csv filter with "quantities.csv" as the suggested name; cancelling the
                // dialog returns without writing.
                sfd.Filters.Add(new FileFilter("CSV File", ".csv"));
                sfd.CurrentFilterIndex = 0;
                sfd.FileName = "quantities.csv";
                if (sfd.ShowDialog(this) != DialogResult.Ok)
                    return;

                try
                {
                    var lines = new StringBuilder();

                    // Detail section
                    lines.AppendLine("=== Details (by Member) ===");
                    lines.AppendLine("Floor,Category,Material,Section,Count,Total Length [m],Total Area [m²],Total Volume [m³],Total Weight [t]");
                    string prevFloor = null, prevCat = null;
                    foreach (var r in _quantityRows)
                    {
                        // Repeats the blanking of the detail grid using its own prev variables, so
                        // floor and category appear only on the first row of each run.
                        string fl = r.Floor == prevFloor ? "" : r.Floor;
                        string cat = r.Category == prevCat ? "" : r.Category;
                        prevFloor = r.Floor; prevCat = r.Category;
                        string lenStr = r.Length_m?.ToString("F2") ?? "-";
                        string areaStr = r.Area_m2?.ToString("F2") ?? "-";
                        // Fields are joined with commas in the same order and formats as the grid
                        // columns, with "-" for a missing length or area.
                        lines.AppendLine($"{fl},{cat},{r.Material},{r.TypeID},{r.Count},{lenStr},{areaStr},{r.Volume_m3:F3},{r.Weight_t:F3}");
                    }

                    // Material summary section
                    lines.AppendLine();
                    lines.AppendLine("=== By Material (Floor × Material) ===");
                    lines.AppendLine("Floor,Material,Total Volume [m³],Total Weight [t]");
                    string prevFlMaterialF = null;
                    foreach (var group in _quantityRows
                        .GroupBy(r => (r.Floor, r.Material))
                        .OrderBy(g => g.Key.Floor)
                        .ThenBy(g => g.Key.Material))
                    {
                        // Same (Floor, Material) grouping, order and floor blanking as the By
                        // Material grid, so the file matches what the grid shows.
                        string fl = group.Key.Floor == prevFlMaterialF ? "" : group.Key.Floor;
                        prevFlMaterialF = group.Key.Floor;
                        lines.AppendLine($"{fl},{group.Key.Material},{group.Sum(r => r.Volume_m3):F3},{group.Sum(r => r.Weight_t):F3}");
                    }

                    // Summary section
                    lines.AppendLine();
                    lines.AppendLine("=== Summary (by Material) ===");
                    lines.AppendLine("Material,Total Volume [m³],Total Weight [t]");
                    foreach (var group in _quantityRows
                        .GroupBy(r => r.Material)
                        .OrderBy(g => g.Key))
                    {
                        lines.AppendLine($"{group.Key},{group.Sum(r => r.Volume_m3):F3},{group.Sum(r => r.Weight_t):F3}");
                    }

                    // Encoding.UTF8 makes File.WriteAllText write a byte order mark before the
                    // text, and an existing file at the chosen path is overwritten.
                    File.WriteAllText(sfd.FileName, lines.ToString(), Encoding.UTF8);
                    MessageBox.Show(this, $"Export complete:\n{sfd.FileName}", "Export", MessageBoxType.Information);
                }
                catch (Exception ex)
                {
                    // Any failure while building or writing the file is reported in a message box
                    // and not rethrown, so the form stays open.
                    MessageBox.Show(this, $"Export error:\n{ex.Message}", "Export", MessageBoxType.Error);
                }
            }
        }
        // ─── Quantities Dashboard ─────────────────────────────────────────────
        private GridView _quantityDetailGrid;
        /// <summary>
        /// These fields are declared after the methods but assigned in BuildDashboardTab during
        /// construction, before RefreshDashboard first uses them.
        /// </summary>
        private GridView _quantityMaterialGrid;
        private GridView _quantitySummaryGrid;
        private Button _btnExportCsv;
        /// <summary>
        /// The result of the last CalculateQuantityTable call that returned; it stays null until
        /// then and is read by ExportDashboardCsv.
        /// </summary>
        private List<DashboardCalculator.QuantityRow> _quantityRows;

    }
}
