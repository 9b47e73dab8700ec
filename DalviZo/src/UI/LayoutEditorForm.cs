/*
 * Builds the window for editing where structural elements are placed in a BuildingData object
 * opened from a Grasshopper component. The window has a menu bar, a horizontal splitter with a
 * sidebar and a canvas, and a bottom bar with status, filter chip, unapplied marker, Undo/Redo and
 * Apply. The constructor builds the controls, wires events, refreshes the contents, and then
 * stores a string snapshot of the layouts as the baseline. Undo and redo states are kept as
 * strings on two stacks. Menu items call handlers such as OnApplyClicked, Undo, Redo and
 * SetViewMode, and two radio groups track the view and the editor mode.
 */
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Core;
using DalviZo.Data;
using System.Collections.Generic;

namespace DalviZo.UI
{
    /// <summary>構造要素の配置を編集する Eto フォーム。</summary>
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        private BuildingData _data;
        /// <summary>
        /// The Grasshopper component that opened this editor; it is readonly, so it stays fixed for
        /// the form's lifetime.
        /// </summary>
        private readonly GH_Component _ownerComponent;

        private enum EditorMode { Create, Edit }
        /// <summary>
        /// Starts in Create, matching the Create Mode radio item, which is checked when the menu is
        /// built.
        /// </summary>
        private EditorMode _editorMode = EditorMode.Create;
        private SegmentedButton _segMode;
        private Panel _modeColorBar;
        private bool _suppressModeEvent;
        private SegmentedButton _segView;
        private bool _suppressViewEvent;
        private DropDown _ddCategory;
        private string _lastValidCategoryKey;
        private Label _lblFloorGrid;
        private DropDown _ddFloor, _ddGrid;
        private Label _lblTolerance;
        private TextBox _tbTolerance;
        private Label _lblTypeId;
        private ComboBox _cbTypeId;
        private Label _lblPosition;
        private Panel _paramPanel;
        private Label _lblStatus;
        private Button _btnPlace, _btnUpdate, _btnDelete, _btnApply;
        private Button _btnUndo, _btnRedo;
        private Label _lblModeHint;
        private Panel _hintStrip;
        private Panel _hintStripBar;
        private Eto.Forms.LinkButton _lnkEditThisMember;
        private Eto.Forms.LinkButton _lnkUpdateMultiple;
        private Button _btnFilterChip;
        private Label _lblUnapplied;

        private ButtonMenuItem _miUndo, _miRedo, _miUpdateMultiple,
                               _miDeleteSelected, _miClearSelection, _miClearFilter;
        private RadioMenuItem _miViewPlan, _miViewElevation;
        private RadioMenuItem _miModeCreate, _miModeEdit;

        private ShortcutListForm _shortcutForm;
        private LayoutFilterForm _filterForm;

        private bool _suppressCategoryEvent;

        /// <summary>
        /// Assigned only at the end of the constructor, after BuildUI, WireEvents and RefreshAll
        /// have run, so it reflects the data as refreshed for display.
        /// </summary>
        private string _baselineSnapshot;   // 開いた時点（= 最後に Apply で反映した状態）
        /// <summary>
        /// Both stacks hold strings, the same type as _baselineSnapshot, so any of them can stand
        /// for a whole layout state.
        /// </summary>
        private readonly Stack<string> _undoStack = new Stack<string>();
        private readonly Stack<string> _redoStack = new Stack<string>();
        private Dictionary<string, Control> _params = new Dictionary<string, Control>();

        private Expander _detailsExpander;

        // 二次梁（SecondaryBeam）
        private SecondaryBeamSpanModel _sbModel;
        private DropDown _sbDirectionDrop;
        private NumericStepper _sbDivisionStepper;
        private DropDown _sbCommonTypeDrop;
        private DropDown _sbCommonSlabDrop;
        private Expander _sbSpanExpander;
        private GridView _sbSpanGrid;
        private readonly Dictionary<string, string> _detailParamDefaults = new Dictionary<string, string>();
        private bool _suppressSbEvents;
        private bool _sbComboCellEditing;
        /// <summary>
        /// Widths in pixels. The sidebar default of 640 is more than double the splitter's initial
        /// position of 300.
        /// </summary>
        private const int SbExpandedSidebarWidth = 640;
        private const int SbPanelControlWidth          = 220; // 通常フィールド（数値・トグルボタン）
        private const int SbPanelWideControlWidth      = 280; // ドロップダウン系（分割方向・共通TypePath等）
        /// <summary>
        /// Starts at 300, the same value the splitter is given as its initial Position in BuildUI.
        /// </summary>
        private int _splitterRestorePos = 300;
        private static object _etoOutsideMouseDownKey;
        private static bool _etoOutsideMouseDownKeyResolved;

        private Splitter _splitter;
        /// <summary>
        /// Set to true by the splitter's PositionChanged handler unless _suppressSplitterTracking
        /// is set. Code that moves the splitter itself can raise that flag first so the move is not
        /// counted as a user drag.
        /// </summary>
        private bool _splitterUserMoved;
        private bool _suppressSplitterTracking;

        private DropDown _tbParentSbDrop, _tbParentSpanDrop, _tbExistingDrop;
        private TertiaryBeamSpanModel _tbModel;
        private DropDown _tbDirectionDrop;
        private NumericStepper _tbDivisionStepper;
        private DropDown _tbCommonTypeDrop;
        private DropDown _tbCommonSlabDrop;
        private Expander _tbSpanExpander;
        private GridView _tbSpanGrid;
        private bool _suppressTbEvents;
        private bool _tbComboCellEditing;

        private DropDown _woParentWallDrop, _woExistingDrop;
        private DropDown _loadParentBeamDrop, _loadLoadIdDrop, _loadExistingDrop;

        private LayoutCanvas _canvas;
        private string _pendingGridAddress;
        private string _clickedFloor;
        private object _selectedLayoutItem;
        private string _mainBeamStart, _wallStart, _braceStart, _stripFoundationStart;

        private const string MixedKey = "__MIXED__";

        // 二次梁・三次梁グリッドのコンボボックス列
        private ComboBoxCell _sbBeamTypeCell, _sbSlabTypeCell;
        private ComboBoxCell _tbBeamTypeCell, _tbSlabTypeCell;

        // ================================================================
        // Category metadata
        // ================================================================

        /// <summary>Category 一覧の表示名。</summary>
        private static string GetCategoryListDisplayName(string key)
        {
            // Appends " (View Only)" when the key is in CanvasPlacementPendingCategories. For
            // example, a key whose display name is "Brace" and which is in that set is listed as
            // "Brace (View Only)".
            string name = GetCategoryDisplayName(key);
            return CanvasPlacementPendingCategories.Contains(key) ? name + " (View Only)" : name;
        }

        /// <summary>内部 key のサイドバー表示名。</summary>
        private static string GetCategoryDisplayName(string key)
        {
            // Categories and CategoryDisplayNames are read as parallel arrays by index. A key that
            // is not in Categories gives -1, and the raw key is returned unchanged.
            int idx = System.Array.IndexOf(Categories, key);
            return idx >= 0 ? CategoryDisplayNames[idx] : key;
        }

        // ================================================================
        // Constructor
        // ================================================================

        public LayoutEditorForm(BuildingData data, GH_Component ownerComponent)
        {
            _data = data;
            _ownerComponent = ownerComponent;

            // Default client area is 1160 by 720, and the user can resize the window.
            SetBaseTitle("Layout Editor — DalviZo");
            ClientSize = new Size(1160, 720);
            Resizable  = true;

            // BuildUI runs first so every control field is assigned before WireEvents and
            // RefreshAll use them. Reordering these calls would leave those fields null when they
            // are accessed.
            BuildUI();
            WireEvents();
            RefreshAll();
            _baselineSnapshot = SerializeLayouts();
        }

        // ================================================================
        // UI building
        // ================================================================

        private void BuildUI()
        {
            Menu = BuildMenuBar();

            // Horizontal orientation places the two panels side by side. Fixing Panel1 keeps the
            // sidebar at its width when the window resizes, so the canvas takes any extra space.
            _splitter = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Position = 300,
                FixedPanel = SplitterFixedPanel.Panel1,
            };
            _splitter.Panel1 = BuildLeftPanel();
            _splitter.Panel2 = BuildCanvasPanel();
            _splitter.PositionChanged += (s, e) =>
            {
                if (!_suppressSplitterTracking) _splitterUserMoved = true;
            };

            // The splitter row has ScaleHeight set, so it takes all remaining height and leaves
            // the bottom bar at its own fixed height.
            var root = new TableLayout
            {
                Rows =
                {
                    new TableRow(_splitter) { ScaleHeight = true },
                    BuildBottomBar()
                }
            };
            Content = root;
        }

        private MenuBar BuildMenuBar()
        {
            // Shortcut keys come from LayoutEditorShortcuts, so the menu text and the key bindings
            // share one definition.
            var miApply = new ButtonMenuItem { Text = "Apply Changes", Shortcut = LayoutEditorShortcuts.Apply };
            miApply.Click += (s, e) => OnApplyClicked();

            var miClose = new ButtonMenuItem { Text = "Close", Shortcut = LayoutEditorShortcuts.CloseEditor };
            miClose.Click += (s, e) => Close();

            // Undo and Redo start disabled because both stacks are empty when the form opens.
            _miUndo = new ButtonMenuItem { Text = "Undo", Shortcut = LayoutEditorShortcuts.Undo, Enabled = false };
            _miUndo.Click += (s, e) => Undo();
            _miRedo = new ButtonMenuItem { Text = "Redo", Shortcut = LayoutEditorShortcuts.Redo, Enabled = false };
            _miRedo.Click += (s, e) => Redo();
            _miUpdateMultiple = new ButtonMenuItem { Text = "Update Multiple…", Shortcut = LayoutEditorShortcuts.UpdateMultiple, Enabled = false };
            _miUpdateMultiple.Click += (s, e) => OnBulkUpdateClicked();
            // Del and Esc appear only in the item text; no Shortcut property is assigned to these
            // two items.
            _miDeleteSelected = new ButtonMenuItem { Text = "Delete Selected  (Del)", Enabled = false };
            _miDeleteSelected.Click += (s, e) => OnDeleteClicked();
            _miClearSelection = new ButtonMenuItem { Text = "Clear Selection  (Esc)", Enabled = false };
            _miClearSelection.Click += (s, e) => ClearAllSelection();

            // Passing _miViewPlan to the second item's constructor puts both in one radio group,
            // so checking one unchecks the other. Plan View starts checked.
            _miViewPlan     = new RadioMenuItem { Text = "Plan View",     Shortcut = LayoutEditorShortcuts.PlanView, Checked = true };
            _miViewElevation = new RadioMenuItem(_miViewPlan) { Text = "Elevation View", Shortcut = LayoutEditorShortcuts.ElevationView };
            _miViewPlan.Click      += (s, e) => SetViewMode(true);
            _miViewElevation.Click += (s, e) => SetViewMode(false);

            var miFitView = new ButtonMenuItem { Text = "Fit to View", Shortcut = LayoutEditorShortcuts.FitToView };
            // Fits the canvas to its content, then invalidates it so the new view is redrawn right
            // away.
            miFitView.Click += (s, e) => { _canvas.FitToContent(); _canvas.Invalidate(); };

            var miFilter = new ButtonMenuItem { Text = "Filter…", Shortcut = LayoutEditorShortcuts.Filter };
            miFilter.Click += (s, e) => OpenFilterWindow();
            // Starts disabled, like the other selection- and filter-dependent items.
            _miClearFilter = new ButtonMenuItem { Text = "Clear Filter", Shortcut = LayoutEditorShortcuts.ClearFilter, Enabled = false };
            _miClearFilter.Click += (s, e) => ClearFilter();

            // A second radio group, separate from the view group, so the view and the mode are
            // checked independently.
            _miModeCreate = new RadioMenuItem { Text = "Create Mode", Shortcut = LayoutEditorShortcuts.CreateMode, Checked = true };
            _miModeEdit   = new RadioMenuItem(_miModeCreate) { Text = "Edit Mode", Shortcut = LayoutEditorShortcuts.EditMode };
            _miModeCreate.Click += (s, e) => SetEditorModeFromMenu(EditorMode.Create);
            _miModeEdit.Click   += (s, e) => SetEditorModeFromMenu(EditorMode.Edit);

            var miRefresh = new ButtonMenuItem { Text = "Refresh Catalog", Shortcut = LayoutEditorShortcuts.RefreshCatalog };
            miRefresh.Click += (s, e) => OnRefreshCatalogClicked();

            var miList = new ButtonMenuItem { Text = "Shortcut List…", Shortcut = LayoutEditorShortcuts.ShortcutList };
            miList.Click += (s, e) => OpenShortcutList();

            var fileMenu = new ButtonMenuItem { Text = "&File" };
            fileMenu.Items.Add(miApply);
            fileMenu.Items.Add(new SeparatorMenuItem());
            fileMenu.Items.Add(miClose);

            var editMenu = new ButtonMenuItem { Text = "&Edit" };
            editMenu.Items.Add(_miUndo);
            editMenu.Items.Add(_miRedo);
            editMenu.Items.Add(new SeparatorMenuItem());
            editMenu.Items.Add(_miUpdateMultiple);
            editMenu.Items.Add(_miDeleteSelected);
            editMenu.Items.Add(_miClearSelection);

            var viewMenu = new ButtonMenuItem { Text = "&View" };
            viewMenu.Items.Add(_miViewPlan);
            viewMenu.Items.Add(_miViewElevation);
            viewMenu.Items.Add(new SeparatorMenuItem());
            viewMenu.Items.Add(miFitView);
            viewMenu.Items.Add(new SeparatorMenuItem());
            viewMenu.Items.Add(miFilter);
            viewMenu.Items.Add(_miClearFilter);

            var modeMenu = new ButtonMenuItem { Text = "&Mode" };
            modeMenu.Items.Add(_miModeCreate);
            modeMenu.Items.Add(_miModeEdit);

            var toolsMenu = new ButtonMenuItem { Text = "&Tools" };
            toolsMenu.Items.Add(miRefresh);

            var helpMenu = new ButtonMenuItem { Text = "&Help" };
            helpMenu.Items.Add(miList);

            // MenuBarSystemItems.None stops Eto from adding its platform default menu items, so
            // only the six menus listed here appear.
            return new MenuBar
            {
                IncludeSystemItems = MenuBarSystemItems.None,
                Items = { fileMenu, editMenu, viewMenu, modeMenu, toolsMenu, helpMenu }
            };
        }

        private Control BuildBottomBar()
        {
            // No wrapping keeps status messages on one line within the fixed-height bar.
            _lblStatus = new Label
            {
                Text = "",
                TextColor = Colors.DimGray,
                Wrap = WrapMode.None,
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center
            };

            // Starts hidden with empty text; its tooltip tells the user that clicking it clears
            // the filter.
            _btnFilterChip = new Button
            {
                Text = "",
                Visible = false,
                ToolTip = "Click to clear filter (Ctrl+Shift+F)"
            };

            // Hidden at start and drawn in bold in UnappliedAmber.
            _lblUnapplied = new Label
            {
                Text = "● Unapplied changes",
                TextColor = UnappliedAmber,
                Font = new Font(SystemFont.Bold, 9f),
                VerticalAlignment = Eto.Forms.VerticalAlignment.Center,
                Visible = false
            };

            _btnUndo = new Button { Text = "↩ Undo", Enabled = false, ToolTip = "Undo (Ctrl+Z)" };
            _btnRedo = new Button { Text = "↪ Redo", Enabled = false, ToolTip = "Redo (Ctrl+Y)" };
            // Apply gets a minimum size and a bold font so it is the most prominent button in the
            // bar.
            _btnApply = new Button { Text = "Apply Changes", MinimumSize = new Size(130, 28), Font = new Font(SystemFont.Bold, 9f), ToolTip = "Apply edits to Grasshopper (Ctrl+S)" };

            // Only the status label's cell scales, so it absorbs spare width and keeps the chip,
            // marker and buttons packed at the right edge.
            var layout = new TableLayout
            {
                Padding = new Padding(8, 4),
                Spacing = new Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_lblStatus, true),
                        new TableCell(_btnFilterChip, false),
                        new TableCell(_lblUnapplied, false),
                        new TableCell(_btnUndo, false),
                        new TableCell(_btnRedo, false),
                        new TableCell(_btnApply, false)
                    )
                }
            };
            // A fixed height of 36 pairs with the root layout, where only the splitter row scales.
            return new Panel { Height = 36, Content = layout };
        }
    }
}
