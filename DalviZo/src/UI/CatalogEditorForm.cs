/*
 * Provides a tabbed editor window for the catalog lists held in a BuildingData object. Through it
 * the user can add, delete, copy, paste, clone per floor and edit catalog items, using property
 * forms built by reflection. Each TabConfig row maps a tab to a catalog list: the left ListBox
 * shows primary keys, and selecting one builds the right-hand fields from that item's public
 * properties. Every structural change first pushes a JSON snapshot of all sixteen catalogs onto
 * the undo stack and then changes the shared lists in memory. Apply writes the field values into
 * the selected item, makes the current snapshot the applied baseline and expires the owner
 * component. Closing with a state that differs from that baseline restores it.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Data;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Colors = Eto.Drawing.Colors;
using Panel = Eto.Forms.Panel;

namespace DalviZo.UI
{
    /// <summary>
    /// Eto-based Catalog Editor window with multiple Catalog tabs.
    /// 2-pane layout per tab:
    ///   Left: item list (by Type_ID) + Add/Delete buttons
    ///   Right: property fields for the selected item
    /// </summary>
    public class CatalogEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Source of every catalog list. The handlers and RestoreSnapshot change these lists in
        /// place (Add, Remove, Clear/AddRange) rather than assigning new ones, so the list
        /// instances this object exposes stay the same. UpdateData can swap the whole object.
        /// </summary>
        private BuildingData _buildingData;
        /// <summary>
        /// May be null; every use goes through ?. so the editor also runs without an owner.
        /// ExpireSolution(true) asks Grasshopper to recompute the component's solution.
        /// </summary>
        private readonly GH_Component _ownerComponent;

        /// <summary>
        /// The tab pages, the four dictionaries below and TabConfig all share one index: tab i
        /// shows TabConfig[i]. InitializeUI fills the dictionaries once, and they are never
        /// rebuilt.
        /// </summary>
        private TabControl _tabControl;
        private readonly Dictionary<int, ListBox>            _listBoxes      = new();
        private readonly Dictionary<int, Panel>              _rightPanels    = new();
        private readonly Dictionary<int, Button>             _addButtons     = new();
        private readonly Dictionary<int, Button>             _deleteButtons  = new();
        // Property field controls: key=property name, value=TextBox or DropDown
        private readonly Dictionary<string, Control>         _fieldControls  = new();

        // Track the currently selected item
        private object _currentItem;

        // --- Persistence: edits stay in RAM until Apply ---
        private string _lastAppliedSnapshot;

        // --- Undo/Redo ---
        private readonly Stack<string> _undoStack = new();
        /// <summary>
        /// Holds the states that Undo has stepped back from. PushUndoSnapshot empties it on any new
        /// change, so Redo only replays a single straight line of undone steps. Both stacks hold
        /// whole serialized catalog sets, not differences.
        /// </summary>
        private readonly Stack<string> _redoStack = new();
        /// <summary>
        /// Enabled only while its stack is non-empty; UpdateUndoRedoButtons keeps this in step
        /// after each change.
        /// </summary>
        private Button _undoButton;
        private Button _redoButton;

        // --- Status ---
        private Label _statusLabel;
        /// <summary>
        /// Pressing it runs OnApplyClick, the only point where the applied baseline moves forward
        /// apart from construction.
        /// </summary>
        private Button _applyButton;

        // --- Reference display ---
        private ListBox _referenceListBox;
        /// <summary>
        /// BuildPropertyPanel recreates this label and the list above it each time it runs, so they
        /// belong to the panel built most recently. They are null until the first item is shown,
        /// and RefreshReferencePanel checks for that.
        /// </summary>
        private Label _referenceCountLabel;

        // --- Copy/Paste ---
        private object _catalogClipboard;
        /// <summary>
        /// SharedCatalogKey of the tab where Copy was pressed. OnPasteClick compares it with the
        /// target tab's key to choose between a full JSON clone and a transfer of string
        /// properties.
        /// </summary>
        private string _clipboardCatalogKey;
        /// <summary>
        /// Every tab's Paste button starts disabled. The first Copy enables all of them, because a
        /// copied item may be pasted into any tab.
        /// </summary>
        private readonly Dictionary<int, Button> _pasteButtons = new();

        /// <summary>
        /// Tab definitions: (CatalogKey, DisplayName, SharedCatalogKey, IsSharedTab, PrimaryKeyField)
        /// CatalogKey is used for data access; different wrapper classes can share the same catalog list.
        /// PrimaryKeyField is the ICatalog property name used as the unique key (e.g., "Type_ID" or "Load_ID").
        /// </summary>
        private static readonly (string CatalogKey, string DisplayName, string SharedCatalogKey, bool IsSharedTab, string PrimaryKeyField)[] TabConfig = new[]
        {
            ("Column",          "Column",             "Column",            false, "Type_ID"),
            ("MainBeam",        "Main Beam",          "MainBeam",         false, "Type_ID"),
            ("SecondaryBeam",   "Secondary Beam",     "SecondaryBeam",       false, "Type_ID"),
            ("Wall",            "Wall",               "Wall",            false, "Type_ID"),
            ("Slab",            "Slab",               "Slab",            false, "Type_ID"),
            ("Brace",           "Brace",              "Brace",           false, "Type_ID"),
            ("Post",            "Post",               "Post",            false, "Type_ID"),
            ("CantileverBeam",  "Cantilever Beam",    "SecondaryBeam",       true,  "Type_ID"),
            ("CantileverSlab",  "Cantilever Slab",    "Slab",            true,  "Type_ID"),
            ("Material",        "Material",           "Material",        false, "Material_ID"),
            ("IsolatedFoundation", "Isolated Foundation", "IsolatedFoundation", false, "Type_ID"),
            ("StripFoundation",    "Strip Foundation",    "StripFoundation",    false, "Type_ID"),
            ("MatFoundation",      "Mat Foundation",      "MatFoundation",      false, "Type_ID"),
            ("Pile",               "Pile",                "Pile",               false, "Type_ID"),
            ("Connection",         "Connection",          "Connection",         false, "Type_ID"),
            ("WallLoad",        "Wall Load",          "WallLoad",        false, "Load_ID"),
            ("PointLoad",       "Point Load",         "PointLoad",       false, "Load_ID"),
            ("LineLoad",        "Line Load",          "LineLoad",        false, "Load_ID"),
        };

        /// <summary>
        /// Runtime-only compatibility properties excluded from the editor.
        /// </summary>
        private static readonly HashSet<string> _compatibilityProperties = new HashSet<string>
        {
            "Section_Profile", "ShapeType", "Width", "Depth",
            "Material1", "Material2", "Thickness",
        };

        /// <summary>Tooltip hints for catalog fields.</summary>
        private static readonly Dictionary<string, string> _fieldHints = new()
        {
            ["Type_ID"]              = "e.g. C1, G1, SB1",
            ["Member_Type"]          = "S / RC / SRC / W",
            ["Number_Of_Sections"]   = "1 / 2 / 3",

            ["ShapeType_S"]          = "H / Box / Pipe / C / L",
            ["Section_Profile_S_Start"]  = "e.g. 400x200x8x13",
            ["Section_Profile_S_Middle"] = "e.g. 350x175x7x11",
            ["Section_Profile_S_End"]    = "e.g. 300x150x6x9",
            ["Material_S"]           = "e.g. SS400, SM490, SN400",

            ["ShapeType_RC"]         = "Rect / Round",
            ["Section_Profile_RC_Start"]  = "e.g. 600x600",
            ["Section_Profile_RC_Middle"] = "e.g. 500x500",
            ["Section_Profile_RC_End"]    = "e.g. 500x500",
            ["Material_RC"]          = "e.g. Fc21, Fc24, Fc27, Fc30",
            ["Rebar_Main_X"]         = "e.g. 12-D25",
            ["Rebar_Main_Y"]         = "e.g. 12-D25",
            ["Rebar_Hoop"]           = "e.g. 4-D13@100",
            ["Rebar_Main"]           = "e.g. 8-D19",
            ["Rebar_Tie"]            = "e.g. D10@300",
            ["Rebar_Vertical"]       = "e.g. 2-D10@200",
            ["Rebar_Horizontal"]     = "e.g. 2-D10@200",
            ["Rebar_Top_Short"]      = "e.g. D13@200",
            ["Rebar_Top_Long"]       = "e.g. D13@200",
            ["Rebar_Bottom_Short"]   = "e.g. D13@200",
            ["Rebar_Bottom_Long"]    = "e.g. D13@200",
            ["Rebar_Main_Top_Start"]  = "e.g. 8/6/2-D29",
            ["Rebar_Main_Top_Middle"] = "e.g. 6/4/2-D25",
            ["Rebar_Main_Top_End"]    = "e.g. 8/6/2-D29",
            ["Rebar_Main_Bottom_Start"]  = "e.g. 4/2/0-D22",
            ["Rebar_Main_Bottom_Middle"] = "e.g. 3/2/0-D22",
            ["Rebar_Main_Bottom_End"]    = "e.g. 4/2/0-D22",
            ["Rebar_Stirrup_Start"]  = "e.g. 3-D13@200",
            ["Rebar_Stirrup_Middle"] = "e.g. 2-D13@150",
            ["Rebar_Stirrup_End"]    = "e.g. 3-D13@200",

            ["ShapeType_W"]          = "Rect",
            ["Section_Profile_W_Start"]  = "e.g. 120x120",
            ["Section_Profile_W_Middle"] = "e.g. 105x120",
            ["Section_Profile_W_End"]    = "e.g. 90x120",
            ["Material_W"]           = "e.g. Hinoki, Sugi, LVL",

            ["Taper_Length_Start"]   = "e.g. 500 (mm)",
            ["Taper_Length_End"]     = "e.g. 500 (mm)",

            ["Load_ID"]              = "e.g. L1",

            ["Revit_Family"]         = "Revit family name (e.g. S_Column_Box, RC-Column)",
            ["Revit_Family_Type"]    = "Revit family TYPE name, paired with Revit_Family (e.g. BOX-400x400x16)",

            ["Material_ID"]          = "e.g. SN400, Fc21, Timber_Cedar",
            ["Category"]             = "Steel / Concrete / Wood",
            ["Density"]              = "Density (kg/m³) e.g. 7850",
            ["CO2_Factor"]           = "CO2 factor e.g. 1.54",
            ["Unit"]                 = "kg-CO2e/kg / kg-CO2e/m3",
        };

        /// <summary>Fields that should use a dropdown instead of a textbox.</summary>
        private static readonly Dictionary<string, string[]> _fieldDropdownOptions = new()
        {
            ["Unit"] = new[] { "kg-CO2e/kg", "kg-CO2e/m3" },
        };

        /// <summary>
        /// The order matters. InitializeUI builds the controls and loads every list, and only then
        /// is the first snapshot taken as the applied baseline, so a freshly opened editor compares
        /// as unchanged.
        /// </summary>
        public CatalogEditorForm(BuildingData data, GH_Component ownerComponent)
        {
            _buildingData    = data;
            _ownerComponent  = ownerComponent;
            InitializeUI();
            _lastAppliedSnapshot = TakeSnapshot();
            RefreshDirtyTitle();
        }

        /// <summary>Replace the edited data and refresh the current tab, keeping the selection when possible.</summary>
        public void UpdateData(BuildingData data)
        {
            // Only the data reference is swapped here. The other tabs' lists are not reloaded by
            // this method; only the tab that is currently selected is refreshed.
            _buildingData = data;
            // The primary key of the item on show is read before the reload, because after it that
            // key is the only link between the old object and its counterpart in the new data.
            int tabIndex = _tabControl.SelectedIndex;
            string pkField = TabConfig[tabIndex].PrimaryKeyField;
            // Empty when nothing is selected or when the item has no value for the key property,
            // which sends control straight to the clearing branch.
            string currentId = _currentItem?.GetType().GetProperty(pkField)?.GetValue(_currentItem)?.ToString();
            LoadTypeIdList(tabIndex);
            if (!string.IsNullOrEmpty(currentId))
            {
                // Setting SelectedIndex raises SelectedIndexChanged, which runs
                // OnListSelectionChanged and rebuilds the fields from the new data's item with the
                // same key.
                int idx = _listBoxes[tabIndex].DataStore.Cast<string>().ToList().IndexOf(currentId);
                if (idx >= 0)
                {
                    _listBoxes[tabIndex].SelectedIndex = idx;
                    return;
                }
            }
            // No item with the old key exists in the new data, so the selection and field controls
            // are dropped and nothing keeps pointing at an object from the old data.
            _currentItem = null;
            _fieldControls.Clear();
            ClearRightPanel(tabIndex);
        }

        #region UI Construction

        /// <summary>
        /// Builds one tab per TabConfig entry. Each tab is a splitter with the key list and buttons
        /// on the left and a scrollable property panel on the right. The method then adds the
        /// bottom bar with status, undo, redo and apply, plus the Ctrl+Z and Ctrl+Y shortcuts.
        /// </summary>
        private void InitializeUI()
        {
            SetBaseTitle("Catalog Editor - MakeBuilding Pro");
            ClientSize = new Size(980, 700);
            Resizable = true;

            _tabControl = new TabControl();

            // Build tabs
            for (int i = 0; i < TabConfig.Length; i++)
            {
                // Copies the loop variable into a local. A C# for loop shares one variable across
                // iterations, so without this copy every lambda below would see the final value
                // instead of its own tab's index.
                int tabIndex = i;
                var config = TabConfig[i];

                // Left panel: ListBox + buttons
                var listBox = new ListBox { Width = 200 };
                // Selection drives the right panel: each change looks up the item and rebuilds its
                // fields.
                listBox.SelectedIndexChanged += (s, e) => OnListSelectionChanged(tabIndex);
                _listBoxes[tabIndex] = listBox;

                var addButton = new Button { Text = "+ Add", Width = 90 };
                addButton.Click += (s, e) => OnAddClick(tabIndex);
                _addButtons[tabIndex] = addButton;

                var deleteButton = new Button { Text = "- Delete", Width = 90 };
                deleteButton.Click += (s, e) => OnDeleteClick(tabIndex);
                _deleteButtons[tabIndex] = deleteButton;

                var copyButton = new Button { Text = "Copy", Width = 60 };
                copyButton.Click += (s, e) => OnCopyClick(tabIndex);

                // Stays disabled until OnCopyClick has put something on the clipboard.
                var pasteButton = new Button { Text = "Paste", Width = 60, Enabled = false };
                pasteButton.Click += (s, e) => OnPasteClick(tabIndex);
                _pasteButtons[tabIndex] = pasteButton;

                // Clones the selected item once per chosen building level; see
                // OnFloorVariantClick.
                var floorVariantButton = new Button { Text = "⊕ Floors", Width = 70 };
                floorVariantButton.Click += (s, e) => OnFloorVariantClick(tabIndex);

                var buttonPanel = new TableLayout
                {
                    Spacing = new Size(4, 4),
                    Rows =
                    {
                        new TableRow(new TableCell(addButton), new TableCell(deleteButton)),
                        new TableRow(new TableCell(copyButton), new TableCell(pasteButton)),
                        new TableRow(new TableCell(floorVariantButton) { ScaleWidth = true })
                    }
                };

                // The list box scales vertically to fill the tab, while the button grid keeps its
                // natural size beneath it.
                var leftPanel = new DynamicLayout { Padding = new Padding(4) };
                leftPanel.Add(listBox, false, true);
                leftPanel.Add(buttonPanel, false, false);

                var leftPanelContainer = new Panel
                {
                    Content = leftPanel,
                    Width = 210
                };

                // Right panel
                var rightPanel = new Panel();
                // Registered before ClearRightPanel runs just below, because that method looks the
                // panel up in this dictionary and does nothing when it is missing.
                _rightPanels[tabIndex] = rightPanel;

                // Shared tabs, such as Cantilever Beam over the SecondaryBeam list, start with a
                // note that names the catalog whose data they show.
                if (config.IsSharedTab)
                {
                    rightPanel.Content = new Label
                    {
                        Text = $"This tab references the same data as the '{config.SharedCatalogKey}' catalog.\nSelect an item from the list.",
                        Wrap = WrapMode.Word
                    };
                }
                else
                {
                    // Puts the same placeholder label here that later resets use.
                    ClearRightPanel(tabIndex);
                }

                // Scrollable wrapper for right panel
                var scrollable = new Scrollable
                {
                    Content = rightPanel,
                    ExpandContentWidth = true,
                    ExpandContentHeight = false
                };

                // Splitter between left and right
                var splitter = new Splitter
                {
                    Orientation = Orientation.Horizontal,
                    Position = 215,
                    Panel1 = leftPanelContainer,
                    Panel2 = scrollable
                };

                // TabPage
                var tabPage = new TabPage
                {
                    Text = config.DisplayName,
                    Content = splitter
                };

                // Pages are added in TabConfig order, which keeps page index and config index
                // equal.
                _tabControl.Pages.Add(tabPage);

                // Load initial data
                LoadTypeIdList(tabIndex);
            }

            // Tab change event
            _tabControl.SelectedIndexChanged += (s, e) =>
            {
                // Any previous item belonged to the tab being left, so it and its field controls
                // are forgotten before the new tab is shown.
                _currentItem = null;
                _fieldControls.Clear();
                int idx = _tabControl.SelectedIndex;
                var lb = _listBoxes[idx];
                if (lb.DataStore != null && lb.DataStore.Cast<string>().Any())
                {
                    // If index 0 is already selected, the handler is called directly, because
                    // reassigning the same index is not relied on to raise SelectedIndexChanged.
                    // Otherwise assigning 0 raises the event and the first item's panel is built.
                    if (lb.SelectedIndex == 0) OnListSelectionChanged(idx);
                    else lb.SelectedIndex = 0;
                }
                else
                {
                    // An empty catalog shows only the placeholder.
                    ClearRightPanel(idx);
                }
            };

            // --- Bottom bar: status + undo/redo + apply ---
            _statusLabel = new Label { Text = "Ready — Select a catalog item", VerticalAlignment = VerticalAlignment.Center };

            // The tooltip names the shortcut handled by the KeyDown handler at the end of
            // InitializeUI.
            _undoButton = new Button { Text = "↩ Undo", Width = 80, Enabled = false, ToolTip = "Undo (Ctrl+Z)" };
            _undoButton.Click += (s, e) => OnUndoClick();

            _redoButton = new Button { Text = "↪ Redo", Width = 80, Enabled = false, ToolTip = "Redo (Ctrl+Y)" };
            _redoButton.Click += (s, e) => OnRedoClick();

            // Pressing Apply writes the selected item's fields and commits all in-memory changes
            // as the new baseline.
            _applyButton = new Button { Text = "Apply Changes", Width = 160 };
            _applyButton.Click += (s, e) => OnApplyClick();

            var bottomBar = new TableLayout
            {
                Padding = new Padding(6, 4),
                Spacing = new Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_statusLabel, true),
                        _undoButton, _redoButton,
                        _applyButton
                    )
                }
            };

            // The tab control scales in both directions, while the bottom bar keeps a fixed
            // height.
            var mainLayout = new DynamicLayout();
            mainLayout.Add(_tabControl, true, true);
            mainLayout.Add(bottomBar, false, false);
            Content = mainLayout;

            // Keyboard shortcuts
            KeyDown += (s, e) =>
            {
                // Marking the event as handled stops further processing of the key. Both shortcuts
                // go through the same handlers as the buttons, so they do nothing when their stack
                // is empty.
                if (e.Modifiers.HasFlag(Keys.Control) && e.Key == Keys.Z) { OnUndoClick(); e.Handled = true; return; }
                if (e.Modifiers.HasFlag(Keys.Control) && e.Key == Keys.Y) { OnRedoClick(); e.Handled = true; return; }
            };
        }

        #endregion

        // ============================================================
        // Persistence helpers
        // ============================================================
        /// <summary>Whether the editor has non-applied changes.</summary>
        protected override bool HasUnsavedChanges() => TakeSnapshot() != _lastAppliedSnapshot;

        /// <summary>Reverts non-applied changes when the editor closes.</summary>
        protected override void OnEditorClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Unapplied edits are discarded, not kept. The lists are restored in place to the last
            // applied JSON, and every panel is reset so no control refers to objects that the
            // restore replaced. The close event itself is not cancelled.
            if (TakeSnapshot() != _lastAppliedSnapshot)
            {
                RestoreSnapshot(_lastAppliedSnapshot);
                ReloadAllLists();
                _currentItem = null;
                _fieldControls.Clear();
                for (int i = 0; i < TabConfig.Length; i++) ClearRightPanel(i);
                // The component is expired because the lists it reads changed during editing and
                // have now been put back.
                _ownerComponent?.ExpireSolution(true);
            }
        }

        // ============================================================
        // Right panel
        // ============================================================
        private void ClearRightPanel(int tabIndex)
        {
            // Returns quietly for a tab whose panel does not exist yet.
            if (!_rightPanels.TryGetValue(tabIndex, out var panel)) return;
            var config = TabConfig[tabIndex];
            string msg = config.IsSharedTab
                ? $"This tab references the same data as the '{config.SharedCatalogKey}' catalog.\nSelect an item from the list."
                : "Select an item from the list";
            panel.Content = new Label { Text = msg, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, Wrap = WrapMode.Word };
        }

        // ============================================================
        // List management
        // ============================================================
        private void LoadTypeIdList(int tabIndex)
        {
            // Returns quietly when the tab's list box is missing.
            if (!_listBoxes.TryGetValue(tabIndex, out var listBox)) return;

            var config = TabConfig[tabIndex];
            // Reads the list through SharedCatalogKey, so the Cantilever Slab tab, for example,
            // lists the items of the Slab catalog.
            var catalogList = GetCatalogList(config.SharedCatalogKey);
            string pkField = config.PrimaryKeyField;

            var typeIds = new List<string>();
            if (catalogList != null)
            {
                foreach (var item in catalogList)
                {
                    // The key is read by reflection because the lists have different item types.
                    // Items whose key is null or blank are left out, so they cannot be selected or
                    // edited here.
                    string pk = item?.GetType().GetProperty(pkField)?.GetValue(item)?.ToString();
                    if (!string.IsNullOrWhiteSpace(pk)) typeIds.Add(pk);
                }
            }

            // Replaces the list box contents with a fresh list of keys.
            listBox.DataStore = typeIds;
        }

        // ============================================================
        // Event handlers
        // ============================================================
        private void OnListSelectionChanged(int tabIndex)
        {
            var listBox = _listBoxes[tabIndex];
            // The index is -1 when the selection was cleared, for example after the DataStore was
            // replaced.
            if (listBox.SelectedIndex < 0) return;

            // The DataStore is always the List<string> built by LoadTypeIdList, so the cast and
            // index lookup return the chosen key.
            string selectedKey = ((IEnumerable<string>)listBox.DataStore).ElementAt(listBox.SelectedIndex);
            var config = TabConfig[tabIndex];
            var catalogList = GetCatalogList(config.SharedCatalogKey);
            string pkField = config.PrimaryKeyField;

            // Takes the first item whose key equals the chosen one; if keys are duplicated, only
            // the first of them can be reached from the list.
            _currentItem = catalogList?
                .Cast<object>()
                .FirstOrDefault(x => x?.GetType().GetProperty(pkField)?.GetValue(x)?.ToString() == selectedKey);

            // When no match is found, the panel that was showing stays as it is.
            if (_currentItem == null) return;

            _fieldControls.Clear();

            // Rebuilds the fields for the new item and then fills its layout references.
            BuildPropertyPanel(tabIndex, _currentItem);
            RefreshReferencePanel(_currentItem);
        }

        private void OnAddClick(int tabIndex)
        {
            var config = TabConfig[tabIndex];
            var catalogList = GetCatalogList(config.SharedCatalogKey);
            // Unknown catalog keys give null, and then nothing is added and no undo step is
            // recorded.
            if (catalogList == null) return;

            // Save snapshot for Undo
            PushUndoSnapshot();

            string pkField = config.PrimaryKeyField;

            // Generate a unique new ID
            string prefix = GetDefaultTypeIdPrefix(config.SharedCatalogKey);
            // Starts the counter at the list size plus one and moves up until the ID is unused.
            // Example: a Column list holding C1, C2 and C4 gives counter 4; C4 is taken, so the
            // new ID is C5. A Material list starts from MAT_ followed by its count plus one.
            int counter = catalogList.Count + 1;
            string newId = $"{prefix}{counter}";
            while (catalogList.Cast<object>().Any(x => x?.GetType().GetProperty(pkField)?.GetValue(x)?.ToString() == newId))
            {
                counter++;
                newId = $"{prefix}{counter}";
            }

            // Materials are built directly with default Category and Unit values and added to
            // Catalog_Material, the same list that GetCatalogList returns for Material.
            if (config.PrimaryKeyField == "Material_ID")
            {
                var newMat = new MaterialCatalog { Material_ID = newId, Category = "Steel", Unit = "kg-CO2e/kg" };
                _buildingData.Catalog_Material.Add(newMat);
            }
            else if (config.PrimaryKeyField == "Load_ID")
            {
                // Create the matching load catalog subclass.
                object newLoad = config.CatalogKey switch
                {
                    "WallLoad"  => new WallLoadCatalog  { Load_ID = newId },
                    "PointLoad" => new PointLoadCatalog { Load_ID = newId },
                    "LineLoad"  => new LineLoadCatalog  { Load_ID = newId },
                    _           => null
                };
                // A load key with no matching subclass yields null, and then nothing is added.
                if (newLoad == null) return;
                catalogList.Add(newLoad);
            }
            else
            {
                // Sets only the key and a starting Member_Type; every other property keeps its
                // class default.
                var newItem = CreateNewCatalogItem(config.SharedCatalogKey, newId);
                if (newItem == null) return;
                catalogList.Add(newItem);
            }

            // Reloads the keys and selects the new one, which raises the selection event and
            // builds the new item's panel.
            LoadTypeIdList(tabIndex);
            int idx = _listBoxes[tabIndex].DataStore.Cast<string>().ToList().IndexOf(newId);
            if (idx >= 0) _listBoxes[tabIndex].SelectedIndex = idx;

            UpdateUndoRedoButtons();
            // The item already sits in the live list; only the baseline waits for Apply.
            _statusLabel.Text = $"Added: {newId} (press Apply to commit)";
        }

        private void OnDeleteClick(int tabIndex)
        {
            var listBox = _listBoxes[tabIndex];
            // Warns in the status bar instead of deleting when nothing is selected.
            if (listBox.SelectedIndex < 0) { _statusLabel.Text = "Select an item to delete"; return; }

            string typeId = ((IEnumerable<string>)listBox.DataStore).ElementAt(listBox.SelectedIndex);
            var config = TabConfig[tabIndex];

            var catalogList = GetCatalogList(config.SharedCatalogKey);
            if (catalogList == null) return;

            // Asks through ShowTopMostDialog so the confirmation appears above this window.
            var confirm = ShowTopMostDialog(
                $"Delete '{typeId}'?",
                "Confirm", MessageBoxButtons.YesNo, MessageBoxType.Question);
            // The undo snapshot is only pushed after confirmation, so declining leaves the undo
            // and redo stacks untouched.
            if (confirm != DialogResult.Yes) return;

            // Save snapshot for Undo
            PushUndoSnapshot();

            string pkField = config.PrimaryKeyField;
            // Removes the first item with the selected key, the same one that selection would
            // show.
            var target = catalogList
                .Cast<object>()
                .FirstOrDefault(x => x?.GetType().GetProperty(pkField)?.GetValue(x)?.ToString() == typeId);

            if (target != null)
            {
                catalogList.Remove(target);
                // The removed object may be the one on show, so the selection and fields are
                // dropped before the list reloads.
                _currentItem = null;
                _fieldControls.Clear();
                LoadTypeIdList(tabIndex);
                ClearRightPanel(tabIndex);
            }

            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Deleted: {typeId} (press Apply to commit)";
        }

        private void OnApplyClick()
        {
            // With nothing selected there are no field controls to read, so Apply only makes the
            // present in-memory state (for example after Add or Delete) the new baseline.
            if (_currentItem == null)
            {
                // No item selected — just apply any pending changes (e.g., Add/Delete)
                _lastAppliedSnapshot = TakeSnapshot();
                // The catalog cache is cleared before the component is expired, so the recompute
                // starts from a cleared cache.
                _buildingData.ClearCatalogCache();
                _ownerComponent?.ExpireSolution(true);
                _statusLabel.Text = $"Changes applied  ({DateTime.Now:HH:mm:ss})";
                return;
            }

            var type = _currentItem.GetType();
            int tabIndex = _tabControl.SelectedIndex;
            var config = TabConfig[tabIndex];
            string _pkField = config.PrimaryKeyField;
            // The key is read before any field is written back, so a rename can be detected
            // afterwards by comparing old and new.
            string oldTypeId = _currentItem?.GetType().GetProperty(_pkField)?.GetValue(_currentItem)?.ToString() ?? "";

            // Save current state for Undo
            PushUndoSnapshot();

            // Every field control is written back, not only the changed ones: text boxes give
            // their trimmed text and dropdowns their selected value. Only a conversion or
            // assignment that throws keeps the old value; an unparsable number such as "abc" on a
            // double property becomes 0.0 instead.
            foreach (var kvp in _fieldControls)
            {
                var prop = type.GetProperty(kvp.Key);
                if (prop == null || !prop.CanWrite) continue;

                string strValue = "";
                if (kvp.Value is TextBox tb)
                {
                    strValue = tb.Text?.Trim() ?? "";
                }
                else if (kvp.Value is DropDown dd)
                {
                    strValue = dd.SelectedValue?.ToString() ?? "";
                }

                try
                {
                    object converted = ConvertToPropertyType(strValue, prop.PropertyType);
                    prop.SetValue(_currentItem, converted);
                }
                catch (Exception)
                {
                    // Skip conversion error - keep existing value
                }
            }

            // Detect Type_ID rename and offer to update layout references
            string newTypeId = _currentItem?.GetType().GetProperty(_pkField)?.GetValue(_currentItem)?.ToString() ?? "";
            // Renames are checked only when the old key was non-empty. Example: changing C1 to C1A
            // with layout members still naming C1 opens the rename dialog.
            if (!string.IsNullOrEmpty(oldTypeId) && oldTypeId != newTypeId)
            {
                // Lists the layout places that still use the old key, so the user can update them
                // together with the catalog.
                var layoutRefs = LayoutReferenceScanner.FindUsages(_buildingData, oldTypeId);
                if (layoutRefs.Count > 0)
                {
                    var renameDlg = new TypeIdRenameDialog(oldTypeId, newTypeId, layoutRefs);
                    // The editor stops being topmost so the modal dialog can appear above it; the
                    // finally block restores topmost even if ShowModal throws.
                    Topmost = false; try { if (renameDlg.ShowModal(this) == DialogResult.Yes)
                    {
                        // Runs only when the user answers Yes; otherwise the layout keeps the old
                        // key.
                        LayoutReferenceScanner.ReplaceTypeId(layoutRefs, oldTypeId, newTypeId);
                        _statusLabel.Text += $"  (+{layoutRefs.Count} layout refs updated)";
                    } } finally { Topmost = true; }
                }
            }

            // Refresh the list so the updated Type_ID shows (select same item)
            int tabIdx = _tabControl.SelectedIndex;
            // Reloads the tab so a renamed key appears. Reselecting it raises the selection event,
            // which rebuilds the fields from the values just written.
            var cfg2 = TabConfig[tabIdx];
            string curLoadId = _currentItem?.GetType().GetProperty(cfg2.PrimaryKeyField)?.GetValue(_currentItem)?.ToString() ?? "";
            LoadTypeIdList(tabIdx);
            // Uses the key as stored after the write, which is the new key when a rename took
            // place.
            int newIdx = _listBoxes[tabIdx].DataStore.Cast<string>().ToList().IndexOf(curLoadId);
            if (newIdx >= 0) _listBoxes[tabIdx].SelectedIndex = newIdx;

            // The baseline is taken after all writes, so closing right after Apply has nothing to
            // revert.
            _lastAppliedSnapshot = TakeSnapshot();
            _buildingData.ClearCatalogCache();
            _ownerComponent?.ExpireSolution(true);
            // The undo snapshot pushed earlier holds the state from before this Apply, so Undo can
            // take the whole Apply back.
            UpdateUndoRedoButtons();
            RefreshDirtyTitle();
            _statusLabel.Text = $"Changes applied: {curLoadId}  ({DateTime.Now:HH:mm:ss})";
        }

        // ============================================================
        // Undo / Redo
        // ============================================================
        private void OnUndoClick()
        {
            // With an empty stack the method does nothing.
            if (_undoStack.Count == 0) return;
            // The current state goes onto the redo stack before the older one is restored, so Redo
            // can return to it.
            _redoStack.Push(TakeSnapshot());
            string json = _undoStack.Pop();
            // Restoring fills the lists with newly deserialized objects. Any reference to an old
            // object, such as _currentItem or the field controls, would then edit something no
            // longer in the catalog, which is why they are cleared next.
            RestoreSnapshot(json);
            ReloadAllLists();
            _currentItem = null;
            _fieldControls.Clear();
            // Only the visible tab's panel is reset; lists for every tab were reloaded just above.
            int restored = _tabControl.SelectedIndex;
            ClearRightPanel(restored);
            _buildingData.ClearCatalogCache();
            // The component is expired right away, even though the restored state has not been
            // applied.
            _ownerComponent?.ExpireSolution(true);
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Undone  (Undo remaining: {_undoStack.Count})";
        }

        private void OnRedoClick()
        {
            // Mirrors OnUndoClick with the stacks swapped: the current state goes onto the undo
            // stack and the most recently undone state is restored.
            if (_redoStack.Count == 0) return;
            _undoStack.Push(TakeSnapshot());
            string json = _redoStack.Pop();
            RestoreSnapshot(json);
            // The same reset as Undo, for the same reason: the restored lists hold new objects.
            ReloadAllLists();
            _currentItem = null;
            _fieldControls.Clear();
            int restored = _tabControl.SelectedIndex;
            ClearRightPanel(restored);
            _buildingData.ClearCatalogCache();
            _ownerComponent?.ExpireSolution(true);
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Redone  (Redo remaining: {_redoStack.Count})";
        }

        /// <summary>Push current state onto the undo stack before making a change.</summary>
        private void PushUndoSnapshot()
        {
            // Callers push before they change anything, so each popped snapshot is the state just
            // before the change that pushed it.
            _undoStack.Push(TakeSnapshot());
            // A new change starts a new branch of history, so redo states recorded before it no
            // longer apply.
            _redoStack.Clear();
            RefreshDirtyTitle();
        }

        /// <summary>Capture all catalog states as JSON.</summary>
        private string TakeSnapshot()
        {
            // The lists are only referenced here. The serialization below is what turns their
            // contents into a string that later edits cannot change.
            var snapshot = new CatalogSnapshot
            {
                Column            = _buildingData.Catalog_Column,
                MainBeam          = _buildingData.Catalog_MainBeam,
                SecondaryBeam     = _buildingData.Catalog_SecondaryBeam,
                Wall              = _buildingData.Catalog_Wall,
                Slab              = _buildingData.Catalog_Slab,
                Brace             = _buildingData.Catalog_Brace,
                Post              = _buildingData.Catalog_Post,
                Material          = _buildingData.Catalog_Material,
                IsolatedFoundation = _buildingData.Catalog_IsolatedFoundation,
                StripFoundation   = _buildingData.Catalog_StripFoundation,
                MatFoundation     = _buildingData.Catalog_MatFoundation,
                Pile              = _buildingData.Catalog_Pile,
                Connection        = _buildingData.Catalog_Connection,
                WallLoad          = _buildingData.Catalog_WallLoad,
                PointLoad         = _buildingData.Catalog_PointLoad,
                LineLoad          = _buildingData.Catalog_LineLoad
            };
            // The same JSON text serves as an undo entry, a redo entry and the applied baseline.
            // HasUnsavedChanges and OnEditorClosing detect changes by comparing these strings
            // directly.
            return JsonConvert.SerializeObject(snapshot);
        }

        /// <summary>Restore catalog state from a JSON snapshot.</summary>
        private void RestoreSnapshot(string json)
        {
            // A null or empty string leaves the catalogs as they are.
            if (string.IsNullOrEmpty(json)) return;
            // CatalogSnapshot's typed properties make Newtonsoft rebuild each list with its
            // concrete item class.
            var snapshot = JsonConvert.DeserializeObject<CatalogSnapshot>(json);
            if (snapshot == null) return;

            // ReplaceList clears and refills the existing list objects instead of assigning new
            // ones, so every holder of these list references sees the restored contents.
            ReplaceList(_buildingData.Catalog_Column,        snapshot.Column);
            ReplaceList(_buildingData.Catalog_MainBeam,      snapshot.MainBeam);
            ReplaceList(_buildingData.Catalog_SecondaryBeam, snapshot.SecondaryBeam);
            ReplaceList(_buildingData.Catalog_Wall,          snapshot.Wall);
            ReplaceList(_buildingData.Catalog_Slab,          snapshot.Slab);
            ReplaceList(_buildingData.Catalog_Brace,         snapshot.Brace);
            ReplaceList(_buildingData.Catalog_Post,          snapshot.Post);
            ReplaceList(_buildingData.Catalog_Material,      snapshot.Material);
            ReplaceList(_buildingData.Catalog_IsolatedFoundation, snapshot.IsolatedFoundation);
            ReplaceList(_buildingData.Catalog_StripFoundation,    snapshot.StripFoundation);
            ReplaceList(_buildingData.Catalog_MatFoundation,      snapshot.MatFoundation);
            ReplaceList(_buildingData.Catalog_Pile,               snapshot.Pile);
            ReplaceList(_buildingData.Catalog_Connection,         snapshot.Connection);
            ReplaceList(_buildingData.Catalog_WallLoad,           snapshot.WallLoad);
            ReplaceList(_buildingData.Catalog_PointLoad,          snapshot.PointLoad);
            ReplaceList(_buildingData.Catalog_LineLoad,           snapshot.LineLoad);

            // Cleared here as well, so every caller gets a fresh cache after a restore.
            _buildingData.ClearCatalogCache();
        }

        /// <summary>Snapshot wrapper for undo/redo.</summary>
        private class CatalogSnapshot
        {
            /// <summary>
            /// Each property has the concrete catalog class as its item type, so deserialization
            /// brings back, for example, WallLoad entries as WallLoadCatalog objects rather than as
            /// a base type.
            /// </summary>
            public List<ColumnCatalog>              Column          { get; set; }
            public List<MainBeamCatalog>            MainBeam        { get; set; }
            public List<SecondaryBeamCatalog>       SecondaryBeam   { get; set; }
            public List<WallCatalog>                Wall            { get; set; }
            public List<SlabCatalog>                Slab            { get; set; }
            public List<BraceCatalog>               Brace           { get; set; }
            public List<PostCatalog>                Post            { get; set; }
            public List<MaterialCatalog>            Material        { get; set; }
            public List<IsolatedFoundationCatalog>  IsolatedFoundation { get; set; }
            public List<StripFoundationCatalog>     StripFoundation { get; set; }
            public List<MatFoundationCatalog>       MatFoundation   { get; set; }
            public List<PileCatalog>                Pile            { get; set; }
            public List<ConnectionCatalog>          Connection      { get; set; }
            public List<WallLoadCatalog>            WallLoad        { get; set; }
            public List<PointLoadCatalog>           PointLoad       { get; set; }
            public List<LineLoadCatalog>            LineLoad        { get; set; }
        }

        /// <summary>
        /// A null source leaves the target cleared and empty.
        /// </summary>
        private static void ReplaceList<T>(List<T> target, List<T> source)
        {
            target.Clear();
            if (source != null) target.AddRange(source);
        }

        /// <summary>Reload ListBox items from the latest catalog data.</summary>
        private void ReloadAllLists()
        {
            // Used after a restore, which can change the items of every catalog and not just the
            // visible tab.
            for (int i = 0; i < TabConfig.Length; i++)
            {
                LoadTypeIdList(i);
            }
        }

        /// <summary>Update Undo/Redo button enabled state.</summary>
        private void UpdateUndoRedoButtons()
        {
            // Called after each change to either stack so the buttons match the stacks.
            _undoButton.Enabled = _undoStack.Count > 0;
            _redoButton.Enabled = _redoStack.Count > 0;
        }

        /// <summary>Show a message box while temporarily lifting the editor's topmost state.</summary>
        private DialogResult ShowTopMostDialog(string message, string title, MessageBoxButtons buttons, MessageBoxType type)
        {
            // Topmost is lowered so the message box can show above the editor, and the finally
            // block sets it back even if Show throws.
            Topmost = false;
            try
            {
                return MessageBox.Show(this, message, title, buttons, type, MessageBoxDefaultButton.Default);
            }
            finally
            {
                Topmost = true;
            }
        }

        // ============================================================
        // Dynamic property panel
        // ============================================================
        private void BuildPropertyPanel(int tabIndex, object item)
        {
            // Returns quietly for a tab without a registered panel.
            if (!_rightPanels.TryGetValue(tabIndex, out var panel)) return;

            var config = TabConfig[tabIndex];
            // The fields follow the type declared for the tab's catalog key, not the item's
            // runtime type.
            var type = GetCatalogType(config.SharedCatalogKey);
            if (type == null) return;

            // Gives readable and writable public properties in metadata-token order, without
            // compatibility, JSON-ignored or CSV-ignored ones.
            var props = GetEditableProperties(type);

            // Get Member_Type from the current item
            string memberType = "";
            // Catalogs without a Member_Type property, such as Material and the load catalogs,
            // leave memberType empty, and an empty value makes every group visible.
            var memberTypeProp = type.GetProperty("Member_Type");
            if (memberTypeProp != null)
                memberType = memberTypeProp.GetValue(item)?.ToString() ?? "";

            // Group properties and filter invisible ones based on Member_Type
            var groups = new Dictionary<string, List<PropertyInfo>>();
            var groupOrder = new List<string>();
            // Groups are kept in the order their first property appears. Example: a Column with
            // Member_Type "S" shows Basic Info and Steel Parameters, while the RC Parameters and
            // Rebar Info groups are skipped entirely.
            foreach (var prop in props)
            {
                string group = GetPropertyGroup(prop.Name);
                if (!IsGroupVisibleForMemberType(group, memberType)) continue;
                if (!groups.ContainsKey(group))
                {
                    groups[group] = new List<PropertyInfo>();
                    groupOrder.Add(group);
                }
                groups[group].Add(prop);
            }

            // Old controls belong to the panel being replaced, so they are dropped before new ones
            // are registered.
            _fieldControls.Clear();

            // Build the content
            panel.Content = null;

            // A single vertical layout holds every group, followed by the reference section at the
            // bottom.
            var layout = new DynamicLayout
            {
                Padding = new Padding(12, 8),
                Spacing = new Size(6, 4)
            };

            // Shared tab header
            if (config.IsSharedTab)
            {
                // Shown only on shared tabs, to name the catalog whose data is being edited.
                layout.Add(new Label
                {
                    Text = $"{config.DisplayName} shares the same data as the '{config.SharedCatalogKey}' catalog",
                    TextColor = Colors.DarkBlue
                });
                // Adds the same spacer that later separates the groups.
                layout.Add(null);
            }

            foreach (var groupName in groupOrder)
            {
                layout.Add(BuildGroupHeader(groupName));

                foreach (var prop in groups[groupName])
                {
                    var field = BuildFieldControl(prop, config.SharedCatalogKey, item);
                    // Registered under the property name, which Apply and CommitFieldValuesToItem
                    // use to find the property to write back.
                    _fieldControls[prop.Name] = field;

                    // The hint becomes the label's tooltip; text boxes show the same hint as
                    // placeholder text.
                    string hint = _fieldHints.TryGetValue(prop.Name, out string h) ? h : "";
                    var label = new Label
                    {
                        Text = prop.Name,
                        Width = 220,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = hint
                    };

                    // The label keeps a fixed width of 220, so fields line up across rows while
                    // the field column takes the remaining width.
                    var rowLayout = new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows = { new TableRow(new TableCell(label), new TableCell(field, true)) }
                    };
                    layout.Add(rowLayout, true, false);
                }
                layout.Add(null); // vertical spacing between groups
            }

            // This scaling empty panel pushes the reference section to the bottom of the form.
            layout.Add(new Panel(), true, true);
            layout.Add(new Panel { Height = 1, BackgroundColor = Colors.Silver });

            var refHeaderPanel = new Panel { Padding = new Padding(0, 4, 0, 2) };
            {
                var refLabel = new Label
                {
                    Text = "▼ Layout References",
                    TextColor = new Color(0.3f, 0.3f, 0.5f),
                    Font = new Font(SystemFont.Bold, 8.5f)
                };
                refHeaderPanel.Content = refLabel;
            }
            layout.Add(refHeaderPanel);
            // The placeholder text is replaced straight away by the RefreshReferencePanel call at
            // the end of this method.
            _referenceCountLabel = new Label { Text = "Scanning...", TextColor = Colors.DimGray };
            layout.Add(_referenceCountLabel);
            // Fixed height; each row shows category, floor and position of one layout member.
            _referenceListBox = new ListBox { Height = 100 };
            layout.Add(_referenceListBox, true, false);

            panel.Content = layout;
            // Runs only after the label and list box above exist, since RefreshReferencePanel
            // returns early while they are null.
            RefreshReferencePanel(_currentItem);
        }

        /// <summary>
        /// Chooses between three dropdown cases and a text box. The current value comes from
        /// ToString, and a null value becomes an empty string.
        /// </summary>
        private Control BuildFieldControl(PropertyInfo prop, string catalogKey, object item)
        {
            string currentValue = "";
            var value = prop.GetValue(item);
            if (value != null) currentValue = value.ToString();

            // Special dropdown: Member_Type
            if (prop.Name == "Member_Type")
            {
                // The member type options are fixed here instead of read from the item.
                var options = new[] { "S", "RC", "SRC", "W" };
                var dropdown = new DropDown { DataStore = options };
                int idx = Array.IndexOf(options, currentValue);
                // A stored value missing from the options shows RC (index 1). Example: an empty
                // Member_Type shows RC, and the next Apply writes "RC" into the item.
                dropdown.SelectedIndex = idx >= 0 ? idx : 1; // default RC

                // Captures the item and the current tab, so the handler acts on the object this
                // panel was built for.
                var localItem = item;
                int localTabIndex = _tabControl.SelectedIndex;
                // The handler is attached after the initial SelectedIndex is set, so building the
                // dropdown does not trigger it.
                dropdown.SelectedIndexChanged += (s, e) =>
                {
                    string newMt = dropdown.SelectedValue?.ToString();
                    if (string.IsNullOrEmpty(newMt)) return;

                    // Only act if the value actually changed (BuildPropertyPanel
                    // re-selects the current value, which would otherwise trigger
                    // a rebuild and drop uncommitted field edits).
                    var mtProp = localItem.GetType().GetProperty("Member_Type");
                    string oldMt = mtProp?.GetValue(localItem)?.ToString() ?? "";
                    // The comparison ignores case, so a stored "rc" and a chosen "RC" count as the
                    // same and cause no rebuild.
                    if (string.Equals(oldMt, newMt, StringComparison.OrdinalIgnoreCase)) return;

                    // The snapshot is taken before the pending field edits are committed, so a
                    // single Undo reverts both those edits and the type change.
                    PushUndoSnapshot();
                    // Pending text edits are written into the item before the rebuild, because the
                    // rebuild reads its values only from the item.
                    CommitFieldValuesToItem(localItem);

                    // Set Member_Type only. Do NOT touch Number_Of_Sections here —
                    // the catalog-aware filters in BuildPropertyPanel handle which
                    // fields to show, and the user keeps their explicit value.
                    if (mtProp != null && mtProp.CanWrite)
                        mtProp.SetValue(localItem, newMt);

                    // The rebuild shows the groups for the new member type, using the item values
                    // just committed.
                    BuildPropertyPanel(localTabIndex, localItem);
                    UpdateUndoRedoButtons();
                    _statusLabel.Text = $"Member_Type changed: {oldMt} → {newMt}";
                };
                return dropdown;
            }

            // Number of sections dropdown
            if (prop.Name == "Number_Of_Sections")
            {
                // Brace offers only 1 or 2 sections; other catalogs allow up to 3. A stored value
                // outside the list shows "1".
                string[] secOptions = catalogKey == "Brace"
                    ? new[] { "1", "2" }
                    : new[] { "1", "2", "3" };
                var dropdown = new DropDown { DataStore = secOptions };
                int idx = Array.IndexOf(secOptions, currentValue);
                dropdown.SelectedIndex = idx >= 0 ? idx : 0;
                return dropdown;
            }

            // Dropdown fields
            if (_fieldDropdownOptions.TryGetValue(prop.Name, out var opts))
            {
                // Table-driven dropdowns such as Unit; a value not found in the options shows the
                // first option.
                var dropdown = new DropDown { DataStore = opts };
                int idx = Array.IndexOf(opts, currentValue);
                dropdown.SelectedIndex = idx >= 0 ? idx : 0;
                return dropdown;
            }

            // Default: text box with hint as placeholder
            string hint = _fieldHints.TryGetValue(prop.Name, out string h) ? h : "";
            // Every property not handled above is edited as free text and converted on Apply by
            // ConvertToPropertyType.
            return new TextBox { Text = currentValue, PlaceholderText = hint };
        }

        /// <summary>
        /// Purely visual, with a bold, coloured title and top padding to separate it from the
        /// previous group.
        /// </summary>
        private static Control BuildGroupHeader(string groupName)
        {
            var panel = new Panel { Padding = new Padding(0, 8, 0, 2) };
            var label = new Label
            {
                Text = $"■ {groupName}",
                TextColor = new Color(0.25f, 0.35f, 0.55f),
                Font = new Font(SystemFont.Bold, 9.5f)
            };
            panel.Content = label;
            return panel;
        }

        /// <summary>Returns a section key for a catalog field name. Fields that match
        /// no section fall into a generic "その他" group.</summary>
        private static string GetPropertyGroup(string name)
        {
            // The first matching check wins, so the order of these checks decides the group.
            // Material_ID and Category are handled before any suffix checks.
            if (name == "Material_ID" || name == "Category") return "Basic Info";
            if (name == "Density" || name == "CO2_Factor" || name == "Unit") return "Material Properties";
            if (name == "Type_ID" || name == "Member_Type" || name == "Number_Of_Sections"
                || name == "Revit_Family" || name == "Revit_Family_Type" || name == "Load_ID") return "Basic Info";
            if (name == "Weight_Per_M" || name == "Width_Thickness_Class") return "Steel Parameters (S/SRC)";
            // Suffix and infix matching. Example: Material_S ends with "_S" and
            // Section_Profile_S_Start contains "_S_", so both land in Steel Parameters.
            if (name == "ShapeType_S" || name.Contains("_S_") || name.EndsWith("_S")) return "Steel Parameters (S/SRC)";
            // Rebar_Opening fields are claimed for the RC group here, before the general Rebar_
            // check on the next line could place them in Rebar Info.
            if (name == "ShapeType_RC" || name.Contains("_RC_") || name.EndsWith("_RC") || name.StartsWith("Rebar_Opening")) return "RC Parameters (RC/SRC)";
            if (name.StartsWith("Rebar_")) return "Rebar Info";
            // For example, Material_W and Section_Profile_W_End land in Timber Parameters.
            if (name == "ShapeType_W" || name.Contains("_W_") || name.EndsWith("_W")) return "Timber Parameters (W)";
            if (name.StartsWith("Taper_")) return "Taper Settings";
            // Fallback group for every name that matches none of the checks above; it is always
            // visible.
            return "その他";
        }

        private static bool IsGroupVisibleForMemberType(string groupName, string memberType)
        {
            // These four groups appear whatever the member type.
            if (groupName == "Basic Info" || groupName == "Material Properties"
                || groupName == "Taper Settings" || groupName == "その他") return true;
            // Trimmed and upper-cased, so " src " matches SRC. Any other value, including an empty
            // one, falls to the default and shows every group.
            switch ((memberType ?? "").Trim().ToUpperInvariant())
            {
                case "S": return groupName == "Steel Parameters (S/SRC)";
                case "RC": return groupName == "RC Parameters (RC/SRC)" || groupName == "Rebar Info";
                // SRC shows steel, RC and rebar groups together, but not timber.
                case "SRC": return groupName == "Steel Parameters (S/SRC)" || groupName == "RC Parameters (RC/SRC)" || groupName == "Rebar Info";
                case "W": return groupName == "Timber Parameters (W)";
                default: return true;
            }
        }

        /// <summary>
        /// Reads current widget values from _fieldControls and writes them to the item.
        /// Without this, BuildPropertyPanel reconstructs the form from the item's stored
        /// values whenever something else rebuilds the panel (e.g. Member_Type change),
        /// silently discarding edits the user hadn't yet committed via Apply.
        /// </summary>
        private void CommitFieldValuesToItem(object item)
        {
            // A null item makes this a no-op.
            if (item == null) return;
            var itemType = item.GetType();
            foreach (var kvp in _fieldControls)
            {
                var prop = itemType.GetProperty(kvp.Key);
                // Controls whose property is missing on this item's type or read-only are skipped.
                if (prop == null || !prop.CanWrite) continue;

                string strValue = "";
                if (kvp.Value is TextBox tb)
                    strValue = tb.Text?.Trim() ?? "";
                else if (kvp.Value is DropDown dd)
                    strValue = dd.SelectedValue?.ToString() ?? "";

                // Uses the same conversion rules as Apply, and a value that throws leaves the
                // property as it was.
                try
                {
                    object converted = ConvertToPropertyType(strValue, prop.PropertyType);
                    prop.SetValue(item, converted);
                }
                catch (Exception) { /* keep existing value */ }
            }
        }

        // ============================================================
        // Helper methods
        // ============================================================

        private static IEnumerable<PropertyInfo> GetEditableProperties(Type type)
        {
            // Orders by MetadataToken, which gives a stable order from the compiled type instead
            // of relying on the unspecified order of GetProperties.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .Where(p => !_compatibilityProperties.Contains(p.Name))
                .Where(p => !Attribute.IsDefined(p, typeof(System.Text.Json.Serialization.JsonIgnoreAttribute)))
                .Where(p => !Attribute.IsDefined(p, typeof(CsvHelper.Configuration.Attributes.IgnoreAttribute)))
                .OrderBy(p => p.MetadataToken);
        }

        private static object ConvertToPropertyType(string value, Type targetType)
        {
            // Strings pass through unchanged; the callers have already trimmed text box input.
            if (targetType == typeof(string)) return value;
            // This check runs before nullable types are unwrapped. A blank value therefore gives
            // 0.0 for double, but null for double?, because double? matches none of the three
            // exact types.
            if (string.IsNullOrWhiteSpace(value))
            {
                if (targetType == typeof(double)) return 0.0;
                if (targetType == typeof(int)) return 0;
                if (targetType == typeof(bool)) return false;
                return null;
            }
            // Example: int? becomes int here, so "5" is parsed as the int 5.
            targetType = Nullable.GetUnderlyingType(targetType) ?? targetType; // double? and int? parse as double and int

            if (targetType == typeof(double))
            {
                // Parsed with the current culture. "3.5" gives 3.5 where the decimal separator is
                // a point, and text that fails to parse gives 0.0 instead of an exception.
                return double.TryParse(value, out double d) ? d : 0.0;
            }
            if (targetType == typeof(int))
            {
                return int.TryParse(value, out int i) ? i : 0;
            }
            if (targetType == typeof(bool))
            {
                // Only "true" in any letter case becomes true; "1", "yes" or any other text gives
                // false.
                return value.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            // Types other than string, double, int and bool (or their nullable forms) get the raw string, which makes
            // SetValue throw unless the property accepts a string.
            return value;
        }

        /// <summary>Get the catalog list by catalog key name.</summary>
        private IList GetCatalogList(string catalogKey)
        {
            // Returns the live list as a non-generic IList, so handlers can Add and Remove objects
            // without knowing the item type. Unknown keys give null, and every caller checks for
            // that.
            return catalogKey switch
            {
                "Column"            => _buildingData.Catalog_Column,
                "MainBeam"          => _buildingData.Catalog_MainBeam,
                "SecondaryBeam"      => _buildingData.Catalog_SecondaryBeam,
                "Wall"              => _buildingData.Catalog_Wall,
                "Slab"              => _buildingData.Catalog_Slab,
                "Brace"             => _buildingData.Catalog_Brace,
                "Post"              => _buildingData.Catalog_Post,
                "Material"          => _buildingData.Catalog_Material,
                "IsolatedFoundation" => _buildingData.Catalog_IsolatedFoundation,
                "StripFoundation"    => _buildingData.Catalog_StripFoundation,
                "MatFoundation"      => _buildingData.Catalog_MatFoundation,
                "Pile"               => _buildingData.Catalog_Pile,
                "Connection"         => _buildingData.Catalog_Connection,
                "WallLoad"  => _buildingData.Catalog_WallLoad,
                "PointLoad" => _buildingData.Catalog_PointLoad,
                "LineLoad"  => _buildingData.Catalog_LineLoad,
                _ => null
            };
        }

        /// <summary>Get the Type of the catalog item by catalog key name.</summary>
        private static Type GetCatalogType(string catalogKey)
        {
            // Must cover the same keys as GetCatalogList. BuildPropertyPanel, paste and floor
            // variants all rely on it to name the item class.
            return catalogKey switch
            {
                "Column"            => typeof(ColumnCatalog),
                "MainBeam"          => typeof(MainBeamCatalog),
                "SecondaryBeam"      => typeof(SecondaryBeamCatalog),
                "Wall"              => typeof(WallCatalog),
                "Slab"              => typeof(SlabCatalog),
                "Brace"             => typeof(BraceCatalog),
                "Post"              => typeof(PostCatalog),
                "Material"          => typeof(MaterialCatalog),
                "IsolatedFoundation" => typeof(IsolatedFoundationCatalog),
                "StripFoundation"    => typeof(StripFoundationCatalog),
                "MatFoundation"      => typeof(MatFoundationCatalog),
                "Pile"               => typeof(PileCatalog),
                "Connection"         => typeof(ConnectionCatalog),
                "WallLoad"  => typeof(WallLoadCatalog),
                "PointLoad" => typeof(PointLoadCatalog),
                "LineLoad"  => typeof(LineLoadCatalog),
                _ => null
            };
        }

        /// <summary>Create a new catalog item with default values.</summary>
        private static ICatalog CreateNewCatalogItem(string catalogKey, string typeId)
        {
            // Has no case for Material or the load catalogs, which OnAddClick builds itself. For
            // those keys this returns null, and the cross-catalog paste branch then stops without
            // adding anything.
            return catalogKey switch
            {
                "Column"     => new ColumnCatalog { Type_ID = typeId, Member_Type = "S" },
                "MainBeam"   => new MainBeamCatalog { Type_ID = typeId, Member_Type = "S" },
                "SecondaryBeam" => new SecondaryBeamCatalog { Type_ID = typeId, Member_Type = "S" },
                "Wall"       => new WallCatalog { Type_ID = typeId, Member_Type = "RC" },
                "Slab"       => new SlabCatalog { Type_ID = typeId, Member_Type = "RC" },
                "Brace"      => new BraceCatalog { Type_ID = typeId, Member_Type = "S" },
                "Post"       => new PostCatalog { Type_ID = typeId, Member_Type = "S" },
                "IsolatedFoundation" => new IsolatedFoundationCatalog { Type_ID = typeId, Member_Type = "RC" },
                "StripFoundation"    => new StripFoundationCatalog { Type_ID = typeId, Member_Type = "RC" },
                "MatFoundation"      => new MatFoundationCatalog { Type_ID = typeId, Member_Type = "RC" },
                "Pile"               => new PileCatalog { Type_ID = typeId, Member_Type = "RC" },
                "Connection"         => new ConnectionCatalog { Type_ID = typeId },
                _ => null
            };
        }

        /// <summary>Get the default Type_ID prefix for a given catalog key.</summary>
        private static string GetDefaultTypeIdPrefix(string catalogKey)
        {
            // Called with SharedCatalogKey, so the Cantilever Beam and Cantilever Slab tabs
            // generate SB and S IDs. Any key not listed falls back to X.
            return catalogKey switch
            {
                "Column"     => "C",
                "MainBeam"   => "G",
                "SecondaryBeam" => "SB",
                "Wall"       => "W",
                "Slab"       => "S",
                "Brace"      => "BR",
                "Post"       => "P",
                "Material"   => "MAT_",
                "IsolatedFoundation" => "F",
                "StripFoundation"    => "SF",
                "MatFoundation"      => "MF",
                "Pile"               => "PL",
                "Connection"         => "JT",
                "WallLoad"  => "WL",
                "PointLoad" => "PT",
                "LineLoad"  => "LL",
                _ => "X"
            };
        }
        // ============================================================
        // Reference display
        // ============================================================
        private void RefreshReferencePanel(object item)
        {
            // Before the first panel has been built, the label and list do not exist yet, so there
            // is nothing to update.
            if (_referenceCountLabel == null || _referenceListBox == null) return;
            if (item == null)
            {
                _referenceCountLabel.Text = "No item selected.";
                _referenceListBox.DataStore = null;
                return;
            }
            // The primary key is taken from the selected tab's config, which matches the item in
            // every call shown.
            int tabIndex = _tabControl.SelectedIndex;
            var config = TabConfig[tabIndex];
            string typeId = item?.GetType().GetProperty(config.PrimaryKeyField)?.GetValue(item)?.ToString();
            if (string.IsNullOrEmpty(typeId))
            {
                _referenceCountLabel.Text = "No Type_ID.";
                _referenceListBox.DataStore = null;
                return;
            }

            // Searches the layout for members naming this key.
            var refs = LayoutReferenceScanner.FindUsages(_buildingData, typeId);
            _referenceCountLabel.Text = refs.Count > 0
                ? $"Referenced in {refs.Count} layout member(s):"
                : "Not used in any layout.";
            // Pads Category to 18 and Floor to 6 characters, left-aligned, so entries line up in
            // the list.
            _referenceListBox.DataStore = refs
                .Select(r => $"{r.Category,-18} {r.Floor,-6} {r.Position}")
                .ToList();
        }

        // ============================================================
        // Copy/Paste/Floor Variants
        // ============================================================
        private void OnCopyClick(int tabIndex)
        {
            if (_currentItem == null) { _statusLabel.Text = "Select an item to copy."; return; }
            // Stores a reference, not a clone; the clone is made at paste time, so values applied
            // to this item after Copy are carried into the paste.
            _catalogClipboard = _currentItem;
            _clipboardCatalogKey = TabConfig[tabIndex].SharedCatalogKey;
            // After the first copy every tab can paste, including tabs of other catalogs.
            foreach (var btn in _pasteButtons.Values) btn.Enabled = true;
            string pk = TabConfig[tabIndex].PrimaryKeyField;
            string curId = _currentItem?.GetType().GetProperty(pk)?.GetValue(_currentItem)?.ToString() ?? "?";
            _statusLabel.Text = $"Copied: {curId}";
        }

        private void OnPasteClick(int tabIndex)
        {
            // Pasting before any Copy only sets a status message.
            if (_catalogClipboard == null) { _statusLabel.Text = "Nothing to paste."; return; }

            var config = TabConfig[tabIndex];
            var catalogList = GetCatalogList(config.SharedCatalogKey);
            if (catalogList == null) return;

            // Pushed before the new ID is worked out, so Undo removes the pasted item.
            PushUndoSnapshot();

            var pkField = config.PrimaryKeyField;
            // Takes the source key from whichever of Type_ID, Material_ID or Load_ID gives a
            // value, in that order, and uses "item" when none does.
            string srcId = _catalogClipboard.GetType().GetProperty("Type_ID")?.GetValue(_catalogClipboard)?.ToString()
                          ?? _catalogClipboard.GetType().GetProperty("Material_ID")?.GetValue(_catalogClipboard)?.ToString()
                          ?? _catalogClipboard.GetType().GetProperty("Load_ID")?.GetValue(_catalogClipboard)?.ToString()
                          ?? "item";
            // Example: pasting C1 into a list that already holds C1_copy gives C1_copy2, and then
            // C1_copy3 on the next paste.
            string newId = srcId + "_copy";
            int suffix = 2;
            while (catalogList.Cast<object>().Any(x => x?.GetType().GetProperty(pkField)?.GetValue(x)?.ToString() == newId))
                newId = srcId + "_copy" + suffix++;

            object newItem;
            // When the copy and the target use the same catalog list, the item is cloned in full
            // by a JSON round trip into the tab's item type.
            if (_clipboardCatalogKey == config.SharedCatalogKey || TabConfig.Any(t => t.SharedCatalogKey == _clipboardCatalogKey && t.SharedCatalogKey == config.SharedCatalogKey))
            {
                var json = JsonConvert.SerializeObject(_catalogClipboard);
                var copyType = GetCatalogType(config.SharedCatalogKey);
                newItem = copyType != null ? JsonConvert.DeserializeObject(json, copyType) : null;
            }
            else
            {
                // Across catalogs, the paste starts from a fresh default item and copies only
                // string properties that have the same name, skipping the primary key; numbers and
                // other types keep their defaults.
                newItem = CreateNewCatalogItem(config.SharedCatalogKey, newId);
                if (newItem == null) return;
                var sourceProps = _catalogClipboard.GetType().GetProperties().Where(p => p.CanRead && p.PropertyType == typeof(string));
                var destType = newItem.GetType();
                foreach (var copyProp in sourceProps)
                {
                    var dp = destType.GetProperty(copyProp.Name);
                    if (dp != null && dp.CanWrite && dp.Name != pkField)
                        dp.SetValue(newItem, copyProp.GetValue(_catalogClipboard));
                }
            }

            // Covers a clone that could not be made because the tab's item type was unknown.
            if (newItem == null) return;
            // The clone still carries the source key, so the unique ID is set only after cloning.
            newItem.GetType().GetProperty(pkField)?.SetValue(newItem, newId);
            catalogList.Add(newItem);

            // Reloads the keys and selects the pasted item, which raises the selection event and
            // shows its fields.
            LoadTypeIdList(tabIndex);
            int idx = _listBoxes[tabIndex].DataStore.Cast<string>().ToList().IndexOf(newId);
            if (idx >= 0) _listBoxes[tabIndex].SelectedIndex = idx;

            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Pasted as: {newId}";
        }

        private void OnFloorVariantClick(int tabIndex)
        {
            if (_currentItem == null) { _statusLabel.Text = "Select an item to generate floor variants."; return; }
            // Variants are named after levels, so with no levels there is nothing to generate.
            if (_buildingData?.Levels == null || _buildingData.Levels.Count == 0)
            {
                _statusLabel.Text = "No levels defined.";
                return;
            }

            var config = TabConfig[tabIndex];
            // Shared tabs are refused. Every non-shared TabConfig row has CatalogKey equal to
            // SharedCatalogKey, so using CatalogKey below reads the same list that the tab
            // displays.
            if (config.IsSharedTab) { _statusLabel.Text = "Floor variants not supported for shared catalogs."; return; }

            var catalogList = GetCatalogList(config.CatalogKey);
            if (catalogList == null) return;

            var pkField = config.PrimaryKeyField;
            // Variant IDs are built from this key, so an item without one cannot be varied.
            string baseId = _currentItem.GetType().GetProperty(pkField)?.GetValue(_currentItem)?.ToString() ?? "";
            if (string.IsNullOrEmpty(baseId)) return;

            // Uses a level's Name, or its Label when Name is null, and drops levels with neither.
            var levelNames = _buildingData.Levels.Select(l => l.Name ?? l.Label).Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (levelNames.Count == 0) return;

            var dlg = new Dialog<DialogResult> { Title = "Generate Floor Variants", ClientSize = new Size(320, 400) };
            // Every level starts checked.
            var checkboxes = levelNames.Select(f => new CheckBox { Text = f, Checked = true }).ToList();
            var panel = new StackLayout { Padding = new Padding(10), Spacing = 5 };
            panel.Items.Add(new Label { Text = $"Generate variants of '{baseId}' for:", Font = new Font(SystemFont.Bold, 9f) });
            foreach (var cb in checkboxes) panel.Items.Add(cb);
            var ok = new Button { Text = "Generate" };
            ok.Click += (s, e) => dlg.Close(DialogResult.Ok);
            var cancel = new Button { Text = "Cancel" };
            cancel.Click += (s, e) => dlg.Close(DialogResult.Cancel);
            panel.Items.Add(new TableLayout { Spacing = new Size(6, 0), Rows = { new TableRow(new TableCell(null, true), ok, cancel) } });
            dlg.Content = new Scrollable { Content = panel };

            // Topmost is lowered while the dialog is open and restored in finally even if
            // ShowModal throws; any result other than Ok cancels.
            Topmost = false; DialogResult res; try { res = dlg.ShowModal(this); } finally { Topmost = true; }
            if (res != DialogResult.Ok) return;
            // Checked is a nullable bool; an unset state counts as unchecked.
            var selected = checkboxes.Where(cb => cb.Checked ?? false).Select(cb => cb.Text).ToList();
            if (selected.Count == 0) return;

            // One undo step covers every variant this run creates.
            PushUndoSnapshot();
            int count = 0;
            foreach (var floor in selected)
            {
                // Example: base G1 and a level named 2F give the ID G1@2F.
                string variantId = baseId + "@" + floor;
                // IDs that already exist are skipped, so running the dialog again adds only the
                // missing variants, and count reports just those.
                if (!catalogList.Cast<object>().Any(x => x?.GetType().GetProperty(pkField)?.GetValue(x)?.ToString() == variantId))
                {
                    // Clones the item's stored values, so text typed into the fields but not yet
                    // applied is not carried into the variants.
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(_currentItem);
                    var copyType = GetCatalogType(config.CatalogKey);
                    var newItem = copyType != null ? Newtonsoft.Json.JsonConvert.DeserializeObject(json, copyType) : null;
                    if (newItem != null) { newItem.GetType().GetProperty(pkField)?.SetValue(newItem, variantId); catalogList.Add(newItem); count++; }
                }
            }
            // Reloads the keys without changing the selection; the base item stays selected.
            LoadTypeIdList(tabIndex);
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Generated {count} floor variant(s) from '{baseId}'.";
        }
    }
}
