/*
 * Shows a list of proposed Change objects in a modal-style Eto window so a user can approve or
 * reject each one, then closes and tells the owning Grasshopper component to re-solve. The
 * constructor copies the incoming list and builds five stacked panels; the tree, status bar and
 * bulk buttons all read and write the Approved flag on those same Change instances, which the
 * owner later reads. Every approval edit goes through the Change objects first, then RefreshTree
 * rebuilds the rows from them and UpdateStatus recounts them. Result ends as "applied" only
 * through the Apply button; any other way of closing clears every approval first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using DalviZo.Core.Diff;

namespace DalviZo.UI
{
    /// <summary>
    /// Because Approved is assigned through foreach variables, Change is a reference type, so
    /// toggles here change the caller's objects even though the list itself is copied.
    /// </summary>
    public class DiffApprovalForm : Form
    {
        private readonly List<Change> _changes;
        private readonly GH_Component _owner;
        /// <summary>
        /// Starts as "cancelled" so closing the window by any path other than Apply counts as a
        /// cancel in OnClosing.
        /// </summary>
        public string Result { get; private set; } = "cancelled";
        public bool IsApplied => Result == "applied";
        /// <summary>
        /// Null when nothing is selected or when a header row is selected, since headers carry no
        /// Change.
        /// </summary>
        public Change? SelectedChange { get; private set; }
        public event EventHandler? SelectedChangeChanged;

        private TreeGridView _tree = null!;
        private Label _statusLabel = null!;
        private Button _applyBtn = null!;

        public DiffApprovalForm(IList<Change> changes, GH_Component owner)
        {
            // A null argument gives an empty list, so every count below is 0 and the tree shows no
            // rows.
            _changes = changes?.ToList() ?? new List<Change>();
            _owner = owner;

            Title = "BuildingData Diff & Approval (AI 変更承認)";
            ClientSize = new Size(900, 600);
            Padding = new Padding(0);
            Resizable = false;
            Topmost = true;
            ShowInTaskbar = true;  // taskbar visible so user can find it if obscured

            // Panel order is significant: BuildTreeView runs before BuildStatusBar and
            // BuildActionBar, so its first RefreshTree and any early UpdateStatus see null
            // _statusLabel and _applyBtn and rely on their null guards.
            var layout = new DynamicLayout { Spacing = new Size(0, 0) };
            layout.Add(BuildWarningBanner(), yscale: false);
            layout.Add(BuildSummaryBar(), yscale: false);
            layout.Add(BuildTreeView(), yscale: true);
            layout.Add(BuildStatusBar(), yscale: false);
            layout.Add(BuildActionBar(), yscale: false);
            Content = layout;

            // Runs after every panel exists, so this is the first call that writes both the status
            // counter and the Apply button label, e.g. "Apply (0 件適用 / Apply 0 changes)" when
            // nothing starts approved.
            UpdateStatus("初期状態: 全変更が未承認 / Initial: all changes unchecked");
        }

        // ════════════════════════════════════════════════════════════════
        // BANNER: AI-data warning + 警告 (Japanese + English)
        // ════════════════════════════════════════════════════════════════
        private Control BuildWarningBanner()
        {
            var warnJp = new Label
            {
                Text = "⚠️ 警告: AI による編集の可能性があります。構造設計者の責任として、各変更を個別に確認・承認してください。不明な変更は必ず Reject してください。",
                Wrap  = WrapMode.Word,
                Font  = new Font(SystemFont.Default, 10),
                TextColor = Color.FromArgb(80, 40, 0, 255),
            };
            var warnEn = new Label
            {
                Text = "⚠️ Warning: AI-generated edits detected. As the structural designer, review and approve each change individually. When in doubt, REJECT.",
                Wrap  = WrapMode.Word,
                Font  = new Font(SystemFont.Default, 9),
                TextColor = Color.FromArgb(80, 40, 0, 255),
            };
            return new StackLayout
            {
                Padding = new Padding(15, 10),
                Spacing = 4,
                BackgroundColor = Color.FromArgb(255, 245, 200, 255),
                Items = { warnJp, warnEn }
            };
        }

        // ════════════════════════════════════════════════════════════════
        // SUMMARY: counts (Add / Modify / Remove)
        // ════════════════════════════════════════════════════════════════
        private Control BuildSummaryBar()
        {
            // Counts are taken once at build time, so the summary text does not follow later
            // edits; a Change whose Kind is none of the three is counted in n only.
            int n = _changes.Count;
            int addCount = _changes.Count(c => c.Kind == ChangeKind.Add);
            int removeCount = _changes.Count(c => c.Kind == ChangeKind.Remove);
            int modifyCount = _changes.Count(c => c.Kind == ChangeKind.Modify);

            var summary = new Label
            {
                Text = $"検出された変更 / Changes: {n} 件 (Modify: {modifyCount}, Add: {addCount}, Remove: {removeCount})",
                Font = new Font(SystemFont.Bold, 10),
            };

            // Reject-all: one-click escape hatch — per-row checkboxes are small
            // and easy to miss, especially on first use. Flips every toggle
            // back to off with a single click.
            var rejectAllBtn = new Button
            {
                Text = "Reject All (全チェック解除)",
            };
            // Clears the flags on the models, then rebuilds the tree so every checkbox cell,
            // including header rows, shows off.
            rejectAllBtn.Click += (_, __) =>
            {
                foreach (var c in _changes) c.Approved = false;
                RefreshTree();
                UpdateStatus(
                    $"Reject All: 全 {n} 件のチェックを解除しました。" +
                    $"このまま Apply すると何も反映されません (Cancel と同等)。");
            };

            // Approve-all path: DELIBERATELY MULTI-STEP.
            //   1. Arm the checkbox  (toggle, alone does nothing)
            //   2. Then click THIS button  (only this approves everything)
            // This way:
            //   - Accidental clicks won't blast-approve.
            //   - Approval is REVIEW-AWARE — you must consciously enable it.
            var armApproveAll = new CheckBox
            {
                Text = "⚠️ Arm Approve All",
                ToolTip = "一括承認は推奨されません。チェック ON にしてから [Approve All] を押してください。"
            };
            var approveAllBtn = new Button
            {
                Text = "Approve All (全承認)",
                Enabled = false,             // disabled until checkbox armed
            };
            armApproveAll.CheckedChanged += (_, __) =>
            {
                // Checked is a nullable bool, so comparing with true treats both false and null as
                // disarmed.
                approveAllBtn.Enabled = armApproveAll.Checked == true;
            };
            approveAllBtn.Click += (_, __) =>
            {
                // Sets the model first and rebuilds after, because the tree cells hold copies of
                // the flag taken when the rows were built.
                foreach (var c in _changes) c.Approved = true;
                RefreshTree();                 // force-rebuild with new Approved state
                // Unchecking the box fires CheckedChanged, which disables the button again until
                // the user re-arms it.
                armApproveAll.Checked = false;        // disarm after click (one-shot)
                UpdateStatus(
                    $"Approve All: 全 {n} 件を承認チェックしました。" +
                    $"右下の [Apply] を押すと全変更を反映します。");
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Padding = new Padding(15, 8),
                Items =
                {
                    summary,
                    null, // spacer
                    rejectAllBtn,
                    armApproveAll,
                    approveAllBtn,
                }
            };
        }

        // ════════════════════════════════════════════════════════════════
        // TREE VIEW: checkbox / Kind / Category & location / Before → After
        // ════════════════════════════════════════════════════════════════
        // Toggle all descendant change checkboxes under a category header.
        private void ToggleChildrenApproved(DiffTreeItem? node, bool approved)
        {
            // Walks depth-first: a category header's children are leaf rows or instance headers,
            // and instance headers are recursed into so their field rows change too.
            if (node == null) return;
            foreach (var child in node.Children)
            {
                // Skips children that are not DiffTreeItem rows, because only those can carry a
                // Change or a header flag.
                if (child is not DiffTreeItem c) continue;
                if (c.Change != null) c.Change.Approved = approved;
                if (c.IsCategoryHeader) ToggleChildrenApproved(c, approved);
            }
        }

        private Control BuildTreeView()
        {
            // Column indexes 0 to 3 match the order of values passed to each DiffTreeItem:
            // approved flag, kind, location label, before-to-after text.
            _tree = new TreeGridView { ShowHeader = true, AllowMultipleSelection = false };

            // Only this column is editable; an edit raises CellEdited, which copies the new value
            // back into the model.
            _tree.Columns.Add(new GridColumn
            {
                HeaderText = "✓ 承認",
                DataCell = new CheckBoxCell(0),
                Editable = true,
                Width = 70
            });
            _tree.Columns.Add(new GridColumn
            {
                HeaderText = "Kind",
                DataCell = new TextBoxCell(1),
                Width = 80,
            });
            _tree.Columns.Add(new GridColumn
            {
                HeaderText = "Category / Location (位置)",
                DataCell = new TextBoxCell(2),
                Width = 380,
            });
            _tree.Columns.Add(new GridColumn
            {
                HeaderText = "Before → After",
                DataCell = new TextBoxCell(3),
                Width = 360,
            });

            // Wired before the first RefreshTree so any edit after the tree is shown reaches the
            // Change models.
            _tree.CellEdited += OnCellEdited;

            _tree.SelectionChanged += (s, e) =>
            {
                // The pattern matches only rows whose Change is set, so category and instance
                // headers give null.
                Change? def = _tree.SelectedItem is DiffTreeItem { Change: Change c } ? c : null;
                // The event is raised only when the selected Change differs from the previous one,
                // so reselecting the same row stays silent.
                if (SelectedChange != def)
                {
                    SelectedChange = def;
                    SelectedChangeChanged?.Invoke(this, EventArgs.Empty);
                    if (def != null) UpdateStatus($"選択中: {def.Category} - {def.ResolvedDisplayKey}");
                }
            };

            // Fills the tree during construction; before this line the constructor has not yet
            // built the status or action bars.
            RefreshTree();
            return _tree;
        }

        // ════════════════════════════════════════════════════════════════
        // TREE BUILDER: Root → Category → Instance (location) → Field
        // ════════════════════════════════════════════════════════════════
        // Separator between before and after values.
        private const string ARROW = " → ";

        private void RefreshTree()
        {
            // Guards calls made before BuildTreeView has created the grid.
            if (_tree == null) return;

            // Build the new collection off-tree, then assign it to DataStore once.
            var roots = new TreeGridItemCollection();
            // The new rows read the current Approved flags, so this rebuild is how header
            // checkboxes pick up changes made to their children.
            BuildTreeNodes(roots);

            _tree.DataStore = roots;
            _tree.ReloadData();
        }

        /// <summary>
        /// Builds three levels: one header per Category, then per InstanceKey either a single leaf
        /// row or an instance header with one row per field change.
        /// </summary>
        private void BuildTreeNodes(TreeGridItemCollection root)
        {
            // Ordinal comparison keeps key ordering locale-independent.
            var catGroups = _changes
                .GroupBy(c => c.Category)
                .OrderBy(g => g.Key, StringComparer.Ordinal);

            foreach (var catG in catGroups)
            {
                // The header box shows checked only when every change in the category is approved;
                // one rejected change leaves it unchecked.
                bool catAllApproved = catG.All(c => c.Approved);
                var catHdr = new DiffTreeItem(
                    catAllApproved,
                    "",                                  // Kind column empty for header
                    $"{catG.Key} ({catG.Count()} 件)",
                    "→ クリックで一括承認/拒否"
                )
                { IsCategoryHeader = true, Expanded = true };
                root.Add(catHdr);

                var instGroups = catG
                    .GroupBy(c => c.InstanceKey)
                    .OrderBy(g => g.First().ResolvedDisplayKey, StringComparer.Ordinal);

                foreach (var instG in instGroups)
                {
                    string locLabel = instG.First().ResolvedDisplayKey;

                    // Only a group holding exactly one non-Modify change becomes a leaf; a lone
                    // Modify, or any group of two or more changes, takes the header branch, e.g.
                    // three Modify changes on one instance give a header labelled "(3 fields)"
                    // with three rows beneath.
                    if (instG.Count() == 1 && instG.First().Kind != ChangeKind.Modify)
                    {
                        // Add/Remove instance is a single node (no field sub-rows).
                        var only = instG.First();
                        // Setting Change makes this row a leaf that OnCellEdited writes straight
                        // back to the model.
                        var node = new DiffTreeItem(
                            only.Approved,
                            only.Kind.ToString(),
                            "  " + locLabel,
                            only.Kind == ChangeKind.Add ? "(NEW 追加)" : "(DELETE 削除)"
                        )
                        { Change = only };
                        catHdr.Children.Add(node);
                    }
                    else
                    {
                        // Modify instance: expand to show field-level sub-rows
                        bool instAllApproved = instG.All(c => c.Approved);
                        // This header also sets IsCategoryHeader, so ToggleChildrenApproved and
                        // OnCellEdited treat it like a category header and toggle only its own
                        // field rows.
                        var instHdr = new DiffTreeItem(
                            instAllApproved,
                            "",
                            $"  {locLabel} ({instG.Count()} fields)",
                            "→ クリックで一括承認/拒否"
                        )
                        { IsCategoryHeader = true, Expanded = true };
                        catHdr.Children.Add(instHdr);

                        // Field rows, sorted by field path (ordinal)
                        var sortedChanges = instG.OrderBy(x => x.FieldPath, StringComparer.Ordinal);
                        foreach (var c in sortedChanges)
                        {
                            var f = new DiffTreeItem(
                                c.Approved,
                                c.Kind.ToString(),
                                "    ." + c.FieldPath,
                                FormatVal(c.BeforeValue) + ARROW + FormatVal(c.AfterValue)
                            )
                            { Change = c };
                            instHdr.Children.Add(f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a value into display text: null becomes "(null)", the string A becomes "A" in
        /// quotes so empty or space-only strings stay visible, and 12 becomes 12.
        /// </summary>
        private static string FormatVal(object? v)
        {
            if (v == null) return "(null)";
            if (v is string s) return "\"" + s + "\"";
            // Falls back to an empty string if ToString returns null.
            return v.ToString() ?? "";
        }

        // ════════════════════════════════════════════════════════════════
        // STATUS BAR: approval counter + last action
        // ════════════════════════════════════════════════════════════════
        private Control BuildStatusBar()
        {
            _statusLabel = new Label
            {
                Text = "",
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.DarkBlue
            };
            return new StackLayout
            {
                Padding = new Padding(15, 6),
                BackgroundColor = Color.FromArgb(0xF0, 0xF8, 0xFF),
                Items = { _statusLabel }
            };
        }

        /// <summary>
        /// The counter is recomputed from the models on every call, e.g. 3 approved out of 10 gives
        /// "承認チェック: 3 / 10", followed by the message after a separator when one is given.
        /// </summary>
        private void UpdateStatus(string? baseMessage = null)
        {
            // Returns early while the status bar is not yet built; in that case the Apply label is
            // not updated either.
            if (_statusLabel == null) return;
            int approved = _changes.Count(c => c.Approved);
            int total = _changes.Count;
            string counter = $"承認チェック: {approved} / {total}";
            _statusLabel.Text = string.IsNullOrEmpty(baseMessage) ? counter : counter + "    |    " + baseMessage;

            // Drive Apply button label to match current approval count so
            // the user sees affordance-as-feedback ("3 件適用" vs "0 件適用").
            if (_applyBtn != null)
                _applyBtn.Text = $"Apply ({approved} 件適用 / Apply {approved} changes)";
        }

        // ════════════════════════════════════════════════════════════════
        // ACTION BAR: Apply / Cancel
        //   — Apply is ALWAYS reachable (no disabled state).
        //   — An empty approval set applied == zero changes == Cancel.
        // ════════════════════════════════════════════════════════════════
        private Control BuildActionBar()
        {
            // Placeholder text only; the constructor's UpdateStatus call replaces it with the real
            // approved count.
            _applyBtn = new Button { Text = "Apply (0 件適用 / Apply 0 changes)" };
            _applyBtn.Click += (_, __) =>
            {
                // Set before closing so that OnClosing sees "applied" and leaves the approval
                // flags as they are.
                Result = "applied";
                CloseAndNotifyOwner();
            };

            var cancelBtn = new Button { Text = "Cancel (何も反映しない)" };
            cancelBtn.Click += (_, __) =>
            {
                // Force every row back to unapproved so ExpireSolution re-runs with
                // after == before, regardless of what the user had toggled.
                foreach (var c in _changes) c.Approved = false;
                // Result is already "cancelled" here, so the Close call that follows also runs
                // OnClosing's reset branch.
                Result = "cancelled";
                CloseAndNotifyOwner();
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Padding = new Padding(15, 10),
                BackgroundColor = Color.FromArgb(0xF5, 0xF5, 0xF5),
                Items =
                {
                    null, // spacer eats remaining width -> Cancel/Apply on the right
                    cancelBtn,
                    _applyBtn,
                }
            };
        }

        /// <summary>
        /// Closes first and then calls ExpireSolution(true); the owner is expected to read each
        /// Change.Approved when it re-solves.
        /// </summary>
        private void CloseAndNotifyOwner()
        {
            try { Close(); } catch { /* form may already be closed in edge cases */ }
            // Wake the owning component so it re-solves with the approval state.
            try { _owner?.ExpireSolution(true); } catch { /* swallow – form/component survives */ }
        }

        /// <summary>
        /// Runs on every close, including the Close call from the buttons; only a Result of
        /// "applied" skips the reset.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // If the user closed the window with the X-button (not via Apply/Cancel)
            // never silently half-apply.
            if (Result == null || Result == "cancelled")
            {
                // Clearing every flag means the owner's re-solve applies no change, whatever the
                // user had checked.
                foreach (var c in _changes) c.Approved = false;
                Result = "cancelled";
                // Same wake-up as CloseAndNotifyOwner.
                try { _owner?.ExpireSolution(true); } catch { }
            }
            // The event args are passed through unchanged, so this override never blocks the
            // window from closing.
            base.OnClosing(e);
        }

        // ════════════════════════════════════════════════════════════════
        // EVENT HANDLER: checkbox edits write the new state back to the Change
        // model; header rows toggle all of their descendants.
        // ════════════════════════════════════════════════════════════════
        private void OnCellEdited(object? sender, GridViewCellEventArgs e)
        {
            // Ignores edits on rows that are not DiffTreeItem instances.
            if (e.Item is not DiffTreeItem item) return;

            // A missing or non-bool value in column 0 is read as false, which counts as rejected.
            bool approved = item.GetValue(0) is bool v && v;

            // For a leaf row the tree is not rebuilt, so its parent header keeps showing the state
            // it had at the last RefreshTree.
            if (item.Change != null)
            {
                item.Change.Approved = approved;
                UpdateStatus($"変更 '{item.Change.ResolvedDisplayKey}' を {(approved ? "承認" : "拒否")}");
                return;
            }

            if (item.IsCategoryHeader)
            {
                // Headers carry no Change, so their new value is pushed down to all descendants,
                // then the tree is rebuilt so the child checkboxes show it.
                ToggleChildrenApproved(item, approved);
                UpdateStatus($"カテゴリ全体を {(approved ? "全承認" : "全拒否")} (子要素含む)");
                RefreshTree();
            }
        }
    }

    // ════════════════════════════════════════════════════════════════
    // DiffTreeItem: TreeGridItem carrying the Change object, plus category-header flag.
    // ════════════════════════════════════════════════════════════════
    internal class DiffTreeItem : TreeGridItem
    {
        public DiffTreeItem() { }
        /// <summary>
        /// Values are stored in column order and read back by the cell indexes set in
        /// BuildTreeView.
        /// </summary>
        public DiffTreeItem(params object[] values) : base(values) { }

        /// <summary>
        /// Stays null on header rows; the code tells leaf rows apart by checking this property for
        /// null.
        /// </summary>
        public Change Change { get; set; }
        /// <summary>
        /// Set on both category headers and instance headers, the two row kinds that stand for a
        /// group of changes.
        /// </summary>
        public bool IsCategoryHeader { get; set; }
    }
}
