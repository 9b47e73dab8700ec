/*
 * A tabbed Eto.Forms editor over five load collections of a BuildingData model: Japanese and
 * international loads, snow zones, load combinations and a legacy list. Each tab lists items by
 * their key property and builds input rows by reflection for the selected item. Typed values stay
 * in the controls until Apply writes them back and expires the owning Grasshopper component.
 * Before each change, Undo and Redo take one JSON snapshot of all five lists. On close, the lists
 * are rolled back to the last applied snapshot if they differ from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// Load Setting Editor (v5.0.1) — Eto.Forms.
    /// 5 tabs on MbpEditorFormBase: JPN / INT / Snow / Combination / Legacy (deprecated).
    /// </summary>
    public class LoadSettingEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// The model being edited. UpdateData replaces it, and RestoreSnapshot swaps its five lists
        /// for freshly deserialized ones.
        /// </summary>
        private BuildingData _buildingData;
        private readonly GH_Component _ownerComponent;

        private TabControl _tabControl;
        /// <summary>
        /// These per-tab arrays are indexed by a tab's position in Tabs, so every tab index used
        /// here must be a valid Tabs index.
        /// </summary>
        private readonly ListBox[] _listBoxes;
        private readonly Panel[] _rightPanels;
        private readonly Dictionary<string, Control>[] _fieldControlsPerTab;
        /// <summary>
        /// Holds the item whose fields are on screen in each tab, or null. Apply writes back every
        /// non-null entry, not just the active tab's.
        /// </summary>
        private object[] _currentItems;

        // Undo / Redo stacks (JSON snapshots of all 5 load collections at once,
        // so a bundled snapshot keeps Apply atomic across
        // JPN ↔ INT ↔ Snow ↔ Combination ↔ Legacy).
        private readonly Stack<string> _undoStack = new Stack<string>();
        private readonly Stack<string> _redoStack = new Stack<string>();
        /// <summary>
        /// The JSON baseline from the last Apply, constructor or UpdateData. Comparing it with a
        /// fresh snapshot detects added or deleted items, and OnEditorClosing restores it.
        /// </summary>
        private string _lastAppliedSnapshot;
        /// <summary>
        /// Set by the field change handlers, because typed values live only in the controls until
        /// Apply and so never show up in a snapshot comparison.
        /// </summary>
        private bool _fieldEdited;

        // UI controls
        private Button _undoButton;
        private Button _redoButton;
        private Label _statusLabel;
        private Button _applyButton;

        // Tab configuration — kept in code so new load surfaces can be added
        // without touching the layout code.
        private struct TabConfig
        {
            public string Name;                            // "JPN" / "International" / "Snow" / "Combination" / "Legacy (deprecated)"
            public string PrimaryKey;                      // "Load_ID" / "Zone_ID" / "Combo_ID"
            public string IdPrefix;                        // "LD" / "SZ" / "LC"
            public Type ItemType;                          // concrete LoadSettingX / SnowLoadSetting / LoadCombinationSetting
            public Func<BuildingData, IList> ListAccessor; // d => d.Load_Settings_JPN etc.
        }

        // Five tabs in display order: 日本基準 → 国際基準 → 積雪 → 荷重組み合せ →
        // 旧仕様 (deprecated last so it's still reachable but visually demoted).
        private static readonly TabConfig[] Tabs = new[]
        {
            new TabConfig
            {
                Name = "JPN",
                PrimaryKey = "Load_ID",
                IdPrefix = "LD",
                ItemType = typeof(LoadSettingJPN),
                ListAccessor = d => d.Load_Settings_JPN
            },
            new TabConfig
            {
                Name = "International (ASCE / EN)",
                PrimaryKey = "Load_ID",
                IdPrefix = "LD",
                ItemType = typeof(LoadSettingINT),
                ListAccessor = d => d.Load_Settings_INT
            },
            new TabConfig
            {
                Name = "Snow",
                PrimaryKey = "Zone_ID",
                IdPrefix = "SZ",
                ItemType = typeof(SnowLoadSetting),
                ListAccessor = d => d.Snow_Load_Settings
            },
            new TabConfig
            {
                Name = "Combination",
                PrimaryKey = "Combo_ID",
                IdPrefix = "LC",
                ItemType = typeof(LoadCombinationSetting),
                ListAccessor = d => d.Load_Combinations
            },
            new TabConfig
            {
                Name = "Legacy (deprecated)",
                PrimaryKey = "Load_ID",
                IdPrefix = "LD",
                ItemType = typeof(LoadSetting),
                ListAccessor = d => d.Load_Settings
            }
        };

        // Field hint per property name.
        // Shown as a gray annotation next to each property input so the
        // designer can tell what, e.g., "LL" (Live Load on Frame vs ON Floor) means
        // without re-reading the source.
        private static readonly Dictionary<string, string> FieldHints = new Dictionary<string, string>
        {
            // Shared
            ["Load_ID"]           = "e.g. LD1=Office, LD2=Corridor, LD3=Roof",
            ["Room_Name"]         = "e.g. Office / Residence / Corridor / Stairs / Roof / Storage",
            ["Description"]       = "Free-form description (e.g. 'Heavy storage room')",

            // JPN + INT + Legacy (loads)
            ["DL"]                = "Dead load (kN/m²) — JPN Office: 1.3 / Residence: 1.3 / Roof: 1.0",
            ["LL_Floor"]          = "Live load for floor design (kN/m²) — Office: 2.9, Residence: 1.8, Storage: 4.0+",
            ["LL_Frame"]          = "Live load for frame design (kN/m²) — Office: 1.8, Residence: 1.3, Storage: 3.0+",
            ["LL_Seismic"]        = "Live load for seismic check (kN/m²) — Office: 0.6, Residence: 0.6",
            ["SDL"]               = "Superimposed dead load (kN/m²) — finishes/MEP: 0.5 - 1.5 typical",
            ["LL"]                = "Live load (kN/m²) — Office: 2.4, Residence: 1.9, Assembly: 4.8",
            ["Load_Case_DL"]      = "Reference load case ID for DL (e.g. 'DEAD')",
            ["Load_Case_SDL"]     = "Reference load case ID for SDL (e.g. 'SDEAD')",
            ["Load_Case_LL"]      = "Reference load case ID for LL (e.g. 'LIVE')",
            ["Is_Roof"]           = "True if this load applies to roof level",

            // Snow
            ["Snow_Zone_ID"]      = "Reference Snow Zone_ID (e.g. SZ1)",
            ["Zone_ID"]           = "e.g. SZ1=多雪区域 / SZ2=一般地域 (Heavy / General snow zone)",
            ["Ground_Depth_cm"]   = "Design ground snow depth (cm) — Sapporo: 130, Tokyo: 30, Naha: 0",
            ["Unit_Load"]         = "Unit weight per cm (kN/m²/cm) — typical 0.020 (general) / 0.030 (heavy)",
            ["Reduction_Factor"]  = "Roof slope reduction (1.0 = flat roof, decreasing with slope)",
            ["Snow_Load_kPa"]     = "Calculated snow load on roof (kN/m²) = Ground × Unit × Reduction",
            ["Ground_Load_kPa"]   = "Ground snow load (kN/m²) = Ground_Depth × Unit_Load",
            ["Load_Case_Name"]    = "Load case name (e.g. 'SNOW' / 'SLIDE_SNOW')",

            // Combination
            ["Combo_ID"]          = "e.g. LT-1=Long term, SN-1=Snow, WN-X+=Wind X+, EQ-Y-=Seismic Y-",
            ["Name"]              = "Combination name (e.g. 'Long Term Service')",
            ["Combo_Type"]        = "Linear Add / Envelope / Linear-Static",
            ["Case_Name"]         = "Referenced load case name (must match Load_Case_* in JPN/INT tab)",
            ["Factor"]            = "Combination factor — JPN: DL=1.0/LL=1.0, INT (ASCE LRFD): DL=1.2/LL=1.6",
            ["Direction"]         = "Direction qualifier (X+ / X- / Y+ / Y-) for wind/seismic",
            ["Notes"]             = "Free-form notes / remarks"
        };

        /// <summary>
        /// The steps must run in this order. The per-tab arrays must exist before InitializeUI,
        /// because BuildTabPage fills _listBoxes and _rightPanels. LoadList needs those list boxes.
        /// The baseline snapshot is taken last, so that it reflects the loaded data.
        /// </summary>
        public LoadSettingEditorForm(BuildingData data, GH_Component ownerComponent)
        {
            _buildingData = data;
            _ownerComponent = ownerComponent;
            _listBoxes = new ListBox[Tabs.Length];
            _rightPanels = new Panel[Tabs.Length];
            _fieldControlsPerTab = new Dictionary<string, Control>[Tabs.Length];
            _currentItems = new object[Tabs.Length];
            for (int i = 0; i < Tabs.Length; i++)
                _fieldControlsPerTab[i] = new Dictionary<string, Control>();
            InitializeUI();
            for (int i = 0; i < Tabs.Length; i++)
                LoadList(i);
            _lastAppliedSnapshot = TakeSnapshot();
            RefreshDirtyTitle();
        }

        // ── Refresh data after component re-solve ─────────────────────────────────

        public void UpdateData(BuildingData data)
        {
            // A re-solve that replaces the model discards the undo history of the old data; the same
            // model handed back (the editor's own Apply, Undo or Redo re-solve) keeps it. The
            // selections and baseline snapshot are taken anew either way.
            bool replaced = !ReferenceEquals(data, _buildingData);
            // All five tabs are reset because any held item may belong to the old model, and its
            // controls would then write into objects no longer shown.
            _buildingData = data;
            for (int i = 0; i < Tabs.Length; i++)
            {
                LoadList(i);
                _currentItems[i] = null;
                _fieldControlsPerTab[i].Clear();
                ShowEmptyPanel(i);
            }
            // A different model instance means the snapshots describe other data, so both stacks
            // are dropped. The same instance keeps its history.
            if (replaced)
            {
                _undoStack.Clear();
                _redoStack.Clear();
            }
            _fieldEdited = false;
            // The baseline is re-taken from the incoming data, so the form starts clean even when
            // the history is kept.
            _lastAppliedSnapshot = TakeSnapshot();
            UpdateUndoRedoButtons();
        }

        // ── UI Construction ───────────────────────────────────────────────────────

        private void InitializeUI()
        {
            SetBaseTitle("Load Setting Editor (v5.0.1) - MakeBuilding Pro");
            ClientSize = new Eto.Drawing.Size(820, 560);
            Resizable = true;

            // One page per Tabs entry is added in array order, so page index and tab index
            // coincide.
            _tabControl = new TabControl();
            for (int i = 0; i < Tabs.Length; i++)
                _tabControl.Pages.Add(BuildTabPage(i));

            _statusLabel = new Label { Text = "Ready — v5.0.1 Load Setting Editor", VerticalAlignment = VerticalAlignment.Center };
            _undoButton = new Button { Text = "↩ Undo", Width = 80, Enabled = false };
            _undoButton.Click += (s, e) => OnUndoClick();
            _redoButton = new Button { Text = "↪ Redo", Width = 80, Enabled = false };
            _redoButton.Click += (s, e) => OnRedoClick();
            _applyButton = new Button { Text = "Apply Changes", Width = 160 };
            _applyButton.Click += (s, e) => OnApplyClick();

            var toolbar = new TableLayout
            {
                Padding = new Eto.Drawing.Padding(6, 4),
                Spacing = new Eto.Drawing.Size(6, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(_statusLabel, true),
                        _undoButton, _redoButton,
                        _applyButton)
                }
            };

            var bottom = new DynamicLayout();
            bottom.Add(_tabControl, true, true);
            bottom.Add(toolbar, false, false);

            Content = bottom;

            // Ctrl+Z / Ctrl+Y
            KeyDown += (s, e) =>
            {
                if (e.Modifiers.HasFlag(Keys.Control))
                {
                    if (e.Key == Keys.Z) { OnUndoClick(); e.Handled = true; }
                    else if (e.Key == Keys.Y) { OnRedoClick(); e.Handled = true; }
                }
            };
        }

        private TabPage BuildTabPage(int tabIndex)
        {
            var cfg = Tabs[tabIndex];

            // Each handler below is bound to this tab's index, so the shared handlers act only on
            // this tab's list, panel and control map.
            _listBoxes[tabIndex] = new ListBox { Width = 200 };
            int capturedIdx = tabIndex;
            _listBoxes[tabIndex].SelectedIndexChanged += (s, e) => OnListSelectionChanged(capturedIdx);

            var addBtn = new Button { Text = "+ Add", Width = 90 };
            addBtn.Click += (s, e) => OnAddClick(capturedIdx);
            var delBtn = new Button { Text = "- Delete", Width = 90 };
            delBtn.Click += (s, e) => OnDeleteClick(capturedIdx);

            var listBar = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(4, 0),
                Rows = { new TableRow(addBtn, delBtn) }
            };

            var leftLayout = new DynamicLayout { Padding = new Padding(4) };
            leftLayout.Add(_listBoxes[tabIndex], false, true);
            leftLayout.Add(listBar, false, false);
            var leftPanel = new Panel { Content = leftLayout, Width = 210 };

            // The panel starts with the placeholder text. Its content is replaced wholesale by
            // BuildPropertyPanel or ShowEmptyPanel.
            _rightPanels[tabIndex] = new Panel();
            ShowEmptyPanel(tabIndex);

            // The panel is wrapped in a scroller that stretches to full width but not full height,
            // so long property lists scroll vertically.
            var scroll = new Scrollable
            {
                Content = _rightPanels[tabIndex],
                ExpandContentWidth = true,
                ExpandContentHeight = false
            };

            var split = new Splitter
            {
                Orientation = Orientation.Horizontal,
                Position = 215,
                Panel1 = leftPanel,
                Panel2 = scroll
            };

            return new TabPage { Text = cfg.Name, Content = split };
        }

        // ── List management ───────────────────────────────────────────────────────

        private void LoadList(int tabIndex)
        {
            // The list shows keys, not objects. Items whose key is null or whitespace are left out
            // and can't be selected or deleted from this form.
            var cfg = Tabs[tabIndex];
            var collection = cfg.ListAccessor(_buildingData);
            var ids = new List<string>();
            if (collection != null)
            {
                foreach (var item in collection)
                {
                    var keyId = GetPrimaryKey(item, cfg.PrimaryKey);
                    if (!string.IsNullOrWhiteSpace(keyId)) ids.Add(keyId);
                }
            }
            // A fresh List<string> is always assigned here. The selection and delete handlers cast
            // DataStore back to List<string> and depend on that.
            _listBoxes[tabIndex].DataStore = ids;
        }

        private void OnListSelectionChanged(int tabIndex)
        {
            var listBox = _listBoxes[tabIndex];
            // SelectedIndex is -1 when nothing is selected, for example while the list is being
            // reloaded, so no panel is built then.
            if (listBox.SelectedIndex < 0) return;
            var cfg = Tabs[tabIndex];
            var selectedId = ((List<string>)listBox.DataStore).ElementAt(listBox.SelectedIndex);
            var collection = cfg.ListAccessor(_buildingData);
            object selectedItem = null;
            // The item is found by matching its key string. If two items share a key, the first
            // one in collection order is the one edited.
            foreach (var item in collection)
            {
                if (GetPrimaryKey(item, cfg.PrimaryKey) == selectedId) { selectedItem = item; break; }
            }
            if (selectedItem == null) return;
            _currentItems[tabIndex] = selectedItem;
            // The old control map is cleared before the new panel is built, so WriteBackFields
            // never targets controls from a previous item.
            _fieldControlsPerTab[tabIndex].Clear();
            BuildPropertyPanel(tabIndex, selectedItem);
        }

        private void OnAddClick(int tabIndex)
        {
            // The snapshot is taken before the list changes, so Undo removes the added item. It
            // also clears the redo stack.
            PushUndoSnapshot();
            var cfg = Tabs[tabIndex];
            var collection = cfg.ListAccessor(_buildingData);
            // Numbering starts at count + 1 and steps up until the key is free. For example, with
            // LD2 and LD3 left after LD1 was deleted, the count is 2, so LD3 is tried first; it is
            // taken, so the new key is LD4.
            int nextNum = collection.Count + 1;
            string newId = $"{cfg.IdPrefix}{nextNum}";
            while (ContainsKey(collection, cfg.PrimaryKey, newId)) { nextNum++; newId = $"{cfg.IdPrefix}{nextNum}"; }

            // The item type needs a public parameterless constructor. Only the key property is
            // set; every other field keeps its constructor default.
            var newItem = Activator.CreateInstance(cfg.ItemType);
            cfg.ItemType.GetProperty(cfg.PrimaryKey)?.SetValue(newItem, newId);
            collection.Add(newItem);

            LoadList(tabIndex);
            var ids = ((List<string>)_listBoxes[tabIndex].DataStore);
            var idx = ids.IndexOf(newId);
            // Selecting the new entry raises the selection handler, which opens its fields for
            // editing straight away.
            if (idx >= 0) _listBoxes[tabIndex].SelectedIndex = idx;
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"[{cfg.Name}] Added: {newId} (press Apply to commit)";
        }

        private void OnDeleteClick(int tabIndex)
        {
            var listBox = _listBoxes[tabIndex];
            if (listBox.SelectedIndex < 0)
            {
                _statusLabel.Text = "Select an item to delete";
                return;
            }

            var cfg = Tabs[tabIndex];
            var selectedId = ((List<string>)listBox.DataStore).ElementAt(listBox.SelectedIndex);
            // The user confirms before any snapshot is pushed, so answering No leaves the undo and
            // redo stacks untouched.
            var confirm = MessageBox.Show(this, $"Delete '{selectedId}'?",
                "Confirm", MessageBoxButtons.YesNo, MessageBoxType.Question);
            if (confirm != DialogResult.Yes) return;

            PushUndoSnapshot();
            var collection = cfg.ListAccessor(_buildingData);
            object toDel = null;
            // The first item with a matching key is removed. The panel is cleared only when a
            // match was found.
            foreach (var item in collection)
                if (GetPrimaryKey(item, cfg.PrimaryKey) == selectedId) { toDel = item; break; }
            if (toDel != null)
            {
                collection.Remove(toDel);
                _currentItems[tabIndex] = null;
                _fieldControlsPerTab[tabIndex].Clear();
                LoadList(tabIndex);
                ShowEmptyPanel(tabIndex);
            }
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"[{cfg.Name}] Deleted: {selectedId} (press Apply to commit)";
        }

        // ── Build right-side property panel ───────────────────────────────────────

        private void BuildPropertyPanel(int tabIndex, object item)
        {
            var layout = new DynamicLayout
            {
                Spacing = new Eto.Drawing.Size(2, 4),
                Padding = new Padding(8)
            };
            layout.BeginVertical();
            var cfg = Tabs[tabIndex];
            layout.Add(new Label
            {
                Text = $"{cfg.Name}: {item.GetType().Name}",
                Font = new Font(SystemFont.Bold, 10),
                TextColor = Colors.DarkBlue
            });

            // Only public instance properties that can be both read and written get a row.
            // CustomProperties is always excluded.
            var props = item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite)
                .Where(p => p.Name != "CustomProperties")
                .ToList();

            foreach (var prop in props)
            {
                var ctrl = BuildInputForProperty(prop, item);
                // A null control means the property type has no editor here, so no row and no map
                // entry is added, and WriteBackFields leaves that property alone.
                if (ctrl == null) continue;

                // The map key is the property name, which WriteBackFields looks up again on the
                // item to write each value back.
                _fieldControlsPerTab[tabIndex][prop.Name] = ctrl;
                // The handlers are attached after the initial values are set in the control
                // initializers, so building the panel does not itself mark the form as edited.
                if (ctrl is TextBox tb)
                    tb.TextChanged += (s, ev) => { _fieldEdited = true; RefreshDirtyTitle(); };
                else if (ctrl is CheckBox cb)
                    cb.CheckedChanged += (s, ev) => { _fieldEdited = true; RefreshDirtyTitle(); };

                // Hint text (if any) shown to the right of the input field
                string hint = FieldHints.TryGetValue(prop.Name, out var h) ? "  (" + h + ")" : "";

                layout.AddSeparateRow(
                    new Label { Text = prop.Name + ":", Width = 160, VerticalAlignment = VerticalAlignment.Center },
                    ctrl,
                    new Label { Text = hint, TextColor = Colors.Gray, VerticalAlignment = VerticalAlignment.Center }
                );
            }

            layout.EndVertical();
            _rightPanels[tabIndex].Content = layout;
        }

        private Control BuildInputForProperty(PropertyInfo p, object item)
        {
            // Editors exist only for exact string, double, int and bool types. Nullable and other
            // types fall through to null.
            var val = p.GetValue(item);

            if (p.PropertyType == typeof(string))
            {
                return new TextBox { Text = (string)val ?? "", Width = 220 };
            }
            if (p.PropertyType == typeof(double))
            {
                // Doubles are formatted with the invariant culture and at most three decimals, so
                // 2.50 shows as "2.5" and 1.0 as "1". ParseDouble reads the text back with the
                // same culture.
                return new TextBox
                {
                    Text = ((double)(val ?? 0.0)).ToString("0.###", CultureInfo.InvariantCulture),
                    Width = 120
                };
            }
            if (p.PropertyType == typeof(int))
            {
                return new TextBox { Text = (val ?? 0).ToString(), Width = 80 };
            }
            if (p.PropertyType == typeof(bool))
            {
                return new CheckBox { Checked = (bool?)val ?? false };
            }
            // Complex types (Dictionary<string,double> Support_Condition,
            // List<string> enumerated lists) are skipped.
            return null;
        }

        private void ShowEmptyPanel(int tabIndex)
        {
            var cfg = Tabs[tabIndex];
            _rightPanels[tabIndex].Content = new Label
            {
                Text = $"Select an item from the [{cfg.Name}] list, or press '+ Add' to create a new entry.",
                TextColor = Colors.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        // ── Apply / Write-back / Close ────────────────────────────────────────────

        private void OnApplyClick()
        {
            // Apply itself is undoable. The snapshot taken before write-back lets Undo return to
            // the values from before this Apply.
            PushUndoSnapshot();
            for (int i = 0; i < Tabs.Length; i++)
            {
                var item = _currentItems[i];
                if (item != null) WriteBackFields(i, item);
            }
            // The lists are reloaded because an edited key field changes the displayed IDs.
            // Reloading drops the selection, but the held items and controls remain.
            for (int i = 0; i < Tabs.Length; i++)
                LoadList(i);
            // The new baseline is taken after write-back, so HasUnsavedChanges reports false until
            // the next edit.
            _lastAppliedSnapshot = TakeSnapshot();
            _fieldEdited = false;
            RefreshDirtyTitle();
            // Expiring with recompute makes the component solve again with the changed model.
            _ownerComponent.ExpireSolution(true);
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Applied  ({DateTime.Now:HH:mm:ss})";
        }

        /// <summary>
        /// Unsaved means either typed but unapplied field values, or list contents that differ from
        /// the last applied snapshot.
        /// </summary>
        protected override bool HasUnsavedChanges() =>
            _fieldEdited || TakeSnapshot() != _lastAppliedSnapshot;

        protected override void OnEditorClosing(CancelEventArgs e)
        {
            // Added or deleted items already live in the model's lists, so closing without Apply
            // rolls them back. Typed field values need no rollback, as they were never written.
            if (TakeSnapshot() != _lastAppliedSnapshot)
                RestoreSnapshot(_lastAppliedSnapshot);
        }

        private void WriteBackFields(int tabIndex, object item)
        {
            foreach (var kvp in _fieldControlsPerTab[tabIndex])
            {
                var prop = item.GetType().GetProperty(kvp.Key);
                if (prop == null || !prop.CanWrite) continue;
                // Strings are trimmed, and a null Text becomes an empty string.
                if (prop.PropertyType == typeof(string) && kvp.Value is TextBox tb)
                    prop.SetValue(item, tb.Text?.Trim() ?? "");
                else if (prop.PropertyType == typeof(double) && kvp.Value is TextBox tb2)
                    prop.SetValue(item, ParseDouble(tb2.Text, (double)(prop.GetValue(item) ?? 0.0)));
                else if (prop.PropertyType == typeof(int) && kvp.Value is TextBox tb3)
                    prop.SetValue(item, int.TryParse(tb3.Text?.Trim(), out var iv) ? iv : (int)(prop.GetValue(item) ?? 0));
                else if (prop.PropertyType == typeof(bool) && kvp.Value is CheckBox cb)
                    prop.SetValue(item, cb.Checked ?? false);
            }
        }

        // ── Undo / Redo ───────────────────────────────────────────────────────────

        private void OnUndoClick()
        {
            if (_undoStack.Count == 0) return;
            // The current state goes onto the redo stack before the pop, so Redo can return to it
            // exactly.
            _redoStack.Push(TakeSnapshot());
            RestoreSnapshot(_undoStack.Pop());
            // The restore replaced every list with new instances, so the held items and controls
            // are dropped and the component re-solves to pick up the restored data.
            ReloadAllAfterRestore();
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Undone  ({_undoStack.Count} remaining)";
        }

        private void OnRedoClick()
        {
            if (_redoStack.Count == 0) return;
            // This mirrors Undo: the current state is saved for Undo before the redo snapshot is
            // applied.
            _undoStack.Push(TakeSnapshot());
            RestoreSnapshot(_redoStack.Pop());
            ReloadAllAfterRestore();
            UpdateUndoRedoButtons();
            _statusLabel.Text = $"Redone  ({_redoStack.Count} remaining)";
        }

        private void ReloadAllAfterRestore()
        {
            for (int i = 0; i < Tabs.Length; i++)
            {
                _currentItems[i] = null;
                _fieldControlsPerTab[i].Clear();
                LoadList(i);
                ShowEmptyPanel(i);
            }
            _ownerComponent.ExpireSolution(true);
        }

        // ── Snapshots (all 5 collections, JSON) ───────────────────────────────────

        private void PushUndoSnapshot()
        {
            // Any new change clears the redo stack, so a branch undone earlier can no longer be
            // redone.
            _undoStack.Push(TakeSnapshot());
            _redoStack.Clear();
            RefreshDirtyTitle();
        }

        private string TakeSnapshot()
        {
            // All five lists are serialized in one object, so one snapshot string captures,
            // compares and restores them together.
            var wrapper = new
            {
                JPN   = _buildingData.Load_Settings_JPN,
                INT   = _buildingData.Load_Settings_INT,
                Snow  = _buildingData.Snow_Load_Settings,
                Combo = _buildingData.Load_Combinations,
                Legacy = _buildingData.Load_Settings
            };
            return JsonConvert.SerializeObject(wrapper);
        }

        private void RestoreSnapshot(string json)
        {
            if (string.IsNullOrEmpty(json)) return;
            // The anonymous template gives the deserializer the concrete element type for each
            // list. Its property names must match those in TakeSnapshot.
            var anon = new
            {
                JPN    = new List<LoadSettingJPN>(),
                INT    = new List<LoadSettingINT>(),
                Snow   = new List<SnowLoadSetting>(),
                Combo  = new List<LoadCombinationSetting>(),
                Legacy = new List<LoadSetting>()
            };
            var data = JsonConvert.DeserializeAnonymousType(json, anon);
            if (data == null) return;
            // A list missing from the JSON becomes an empty list rather than null, so later
            // LoadList and enumeration calls see a collection.
            _buildingData.Load_Settings_JPN  = data.JPN    ?? new List<LoadSettingJPN>();
            _buildingData.Load_Settings_INT  = data.INT    ?? new List<LoadSettingINT>();
            _buildingData.Snow_Load_Settings  = data.Snow   ?? new List<SnowLoadSetting>();
            _buildingData.Load_Combinations  = data.Combo  ?? new List<LoadCombinationSetting>();
            _buildingData.Load_Settings      = data.Legacy ?? new List<LoadSetting>();
        }

        private void UpdateUndoRedoButtons()
        {
            _undoButton.Enabled = _undoStack.Count > 0;
            _redoButton.Enabled = _redoStack.Count > 0;
            RefreshDirtyTitle();
        }

        // ── Helpers ───────────────────────────────────────────────────────────────

        private static string GetPrimaryKey(object item, string keyName)
        {
            // Returns null for a null item or a missing property. Otherwise it returns the value's
            // ToString, so keys compare as strings.
            if (item == null) return null;
            var prop = item.GetType().GetProperty(keyName);
            return prop?.GetValue(item)?.ToString();
        }

        /// <summary>
        /// This is a linear scan over the list, used by OnAddClick to skip keys that are already
        /// taken.
        /// </summary>
        private static bool ContainsKey(IList list, string keyName, string value)
        {
            foreach (var item in list)
                if (GetPrimaryKey(item, keyName) == value) return true;
            return false;
        }

        private static double ParseDouble(string text, double fallback)
        {
            // Blank input returns the fallback. Otherwise the trimmed text must parse as an
            // invariant-culture float, such as "1.2" or "3e-2", or the fallback is returned.
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }
    }
}
