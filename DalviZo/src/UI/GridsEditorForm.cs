/*
 * Edits a building's grid lines as a table of axis, label and span rows, and on a second tab edits
 * the per-intersection offsets stored in the data's Grid_Nodes list. Table edits change only the
 * private _rows copy, which has snapshot undo/redo and a dirty flag. They reach Data.Grids only
 * when Apply validates the rows, writes them back and expires the owning Grasshopper component.
 * Node offsets and the slant macro instead write straight into the shared BuildingData and expire
 * the owner at once, outside the undo history. Both tabs read coordinates produced by
 * RecalcDistances, which must run after any change to row order or spans and before distances are
 * read.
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
    /// <summary>
    /// スパンオフセットテーブルエディタ。
    /// 通り（X/Y）の一覧をスプレッドシート風に編集し、
    /// Apply 時に Data.Grids を更新 + コンポーネント再計算。
    /// </summary>
    public class GridsEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// Shared building model. Apply, node offsets, the slant macro and label or delete cascades
        /// all write into it, and UpdateData can replace it with another instance.
        /// </summary>
        private BuildingData _data;
        /// <summary>
        /// Component that owns the editor. It is expired to trigger a recompute, and when it is a
        /// Comp_D06_GridsEditor it is also told which row to highlight.
        /// </summary>
        private readonly Grasshopper.Kernel.GH_Component _ownerComponent;
        /// <summary>
        /// True once the table rows differ from what was loaded or last applied. Node-offset edits
        /// never set it because they are written to the data immediately.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Label of the row as it stood when a Label-column edit began. It is null for edits in
        /// other columns and is read and reset by CellEdited.
        /// </summary>
        private string? _labelBeforeEdit;

        // --- UI ---
        private GridView _grid = null!;
        private Button _btnAddX = null!;
        private Button _btnAddY = null!;
        private Button _btnDelete = null!;
        private Button _btnSlant = null!;
        private TabControl _tabs = null!;
        private Drawable _nodeCanvas = null!;
        private TextBox _txtNodeDx = null!;
        private TextBox _txtNodeDy = null!;
        private TextBox _txtNodeNote = null!;
        private Label _lblNodeSel = null!;
        private Label _lblNodeStatus = null!;
        private Button _btnNodeApply = null!;
        private Button _btnNodeClear = null!;
        /// <summary>
        /// Axis labels of the intersection picked on the canvas. It stays null until the first
        /// click lands close enough to a node, and that first pick is what enables the node inputs.
        /// </summary>
        private (string x, string y)? _selectedNode;
        private Button _btnMoveUp = null!;
        private Button _btnMoveDown = null!;
        private Button _btnUndo = null!;
        private Button _btnRedo = null!;
        private Button _btnApply = null!;
        private Label _lblStatus = null!;

        // --- Data ---
        private List<GridRowItem> _rows = new();
        /// <summary>
        /// Each entry is a deep copy of _rows taken before a change, because the grid binding
        /// mutates GridRowItem objects in place. A new edit clears the redo stack.
        /// </summary>
        private readonly Stack<List<GridRowItem>> _undoStack = new();
        private readonly Stack<List<GridRowItem>> _redoStack = new();

        /// <summary>
        /// LoadFromData runs before BuildUI, so the grid, buttons and status label are still
        /// unassigned at that point; LoadFromData touches none of them.
        /// </summary>
        public GridsEditorForm(BuildingData data, Grasshopper.Kernel.GH_Component owner)
        {
            _data = data;
            _ownerComponent = owner;
            SetBaseTitle("Grids Editor — DalviZo");
            MinimumSize = new Size(700, 520);
            Size = new Size(900, 640);
            Resizable = true;

            LoadFromData();
            BuildUI();
        }

        // === データ変換 ===

        private void LoadFromData()
        {
            // A null Grids list is treated as an empty table. Each GridLine is wrapped in a
            // mutable row item so that edits stay out of the data until Apply.
            _rows = (_data.Grids ?? new List<GridLine>())
                .Select(g => new GridRowItem(g))
                .ToList();
            RecalcDistances();
            _isDirty = false;
            RefreshDirtyTitle();
        }

        /// <summary>
        /// Distance を累積 Spanから自動計算。通りごとにグループ化して算出。
        /// </summary>
        private void RecalcDistances()
        {
            // Each axis keeps its own running total in list order, so interleaved X and Y rows do
            // not affect each other. For X spans 0, 6000 and 4500 the distances come out as 0,
            // 6000 and 10500. Rows whose axis is neither X nor Y are skipped and keep their old
            // Distance.
            foreach (var axis in new[] { "X", "Y" })
            {
                double cumulative = 0;
                foreach (var row in _rows.Where(r => r.Axis.Equals(axis, StringComparison.OrdinalIgnoreCase)))
                {
                    cumulative += row.Span;
                    row.Distance = cumulative;
                }
            }
        }

        // === Undo / Redo ===

        private void PushUndo()
        {
            // The snapshot is taken before the caller mutates _rows. Clearing redo means an undone
            // state cannot be redone once a fresh edit is made.
            _undoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _redoStack.Clear();
            UpdateUndoRedoButtons();
        }

        private void OnUndo(object? sender, EventArgs e)
        {
            // The current rows go onto the redo stack before the popped snapshot replaces them, so
            // undo and redo mirror each other. Distances are recomputed from spans rather than
            // taken from the snapshot.
            if (_undoStack.Count == 0) return;
            _redoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _rows = _undoStack.Pop();
            RecalcDistances();
            RefreshGridView();
            UpdateUndoRedoButtons();
            // Stepping through history counts as an edit, so the form stays dirty even after
            // undoing all the way back to the loaded state.
            MarkDirty();
        }

        private void OnRedo(object? sender, EventArgs e)
        {
            if (_redoStack.Count == 0) return;
            // Mirror of OnUndo: the current rows move to the undo stack before the redo snapshot
            // is restored.
            _undoStack.Push(_rows.Select(r => r.Clone()).ToList());
            _rows = _redoStack.Pop();
            RecalcDistances();
            RefreshGridView();
            UpdateUndoRedoButtons();
            MarkDirty();
        }

        private void UpdateUndoRedoButtons()
        {
            // The null checks cover calls made before BuildUI has created the buttons.
            if (_btnUndo != null) _btnUndo.Enabled = _undoStack.Count > 0;
            if (_btnRedo != null) _btnRedo.Enabled = _redoStack.Count > 0;
        }

        // === Dirty マーク ===

        private void MarkDirty()
        {
            _isDirty = true;
            // _lblStatus must already exist here, which holds because this method is only reached
            // from handlers wired up in BuildUI.
            _lblStatus.Text = "Editing — press Apply to commit";
            RefreshDirtyTitle();
        }

        /// <summary>
        /// The base class consults this to detect unsaved changes. Only table edits count, not node
        /// offsets.
        /// </summary>
        protected override bool HasUnsavedChanges() => _isDirty;

        private void NotifyHighlight(int rowIndex)
        {
            // Does nothing when the owner is any other component type.
            if (_ownerComponent as Components.Comp_D06_GridsEditor is { } gridsComp)
                gridsComp.SetHighlightedIndex(rowIndex);
        }

        // === UI 構築 ===

        private void BuildUI()
        {
            // グリッドビュー
            _grid = new GridView
            {
                ShowHeader = true,
                AllowMultipleSelection = false,
                GridLines = GridLines.Both
            };

            // Column order matters: the CellEditing and CellEdited handlers treat column index 1
            // as the Label column.
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Axis",
                Width = 60,
                Editable = true,
                DataCell = new TextBoxCell("Axis")
            });

            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Label",
                Width = 80,
                Editable = true,
                DataCell = new TextBoxCell("Label")
            });
            // The explicit binding shows the double span as a whole number, so 6000.4 displays as
            // 6000 while the stored value keeps its decimals until the cell is overwritten.
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Span (mm)",
                Width = 110,
                Editable = true,
                DataCell = new TextBoxCell("Span")
                {
                    Binding = Binding.Property<GridRowItem, double>(r => r.Span)
                        .Convert(v => v.ToString("F0"), s =>
                        {
                            // A failed parse leaves v at 0, so text such as "abc" writes a span of
                            // 0 instead of keeping the old value. Parsing uses the current
                            // culture.
                            double.TryParse(s, out var v);
                            return v;
                        })
                }
            });
            // Read-only column: the convert-back returns 0 and the cell cannot be edited, so
            // Distance only ever comes from RecalcDistances.
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Distance (mm)  ※Auto",
                Width = 160,
                Editable = false,
                DataCell = new TextBoxCell("Distance")
                {
                    Binding = Binding.Property<GridRowItem, double>(r => r.Distance)
                        .Convert(v => v.ToString("F0"), _ => 0) // 書き込みは無視
                }
            });

            // The grid is filled with rows before the edit handlers below are attached.
            RefreshGridView();

            // Label 編集の前後を記録（連動ダイアログ判定用）
            _grid.CellEditing += (s2, e2) =>
            {
                // Every edit that begins takes a snapshot, including edits the user ends without
                // changing anything.
                PushUndo(); // before the binding writes the new value
                // Only the Label column records the old value. Any other column clears it, so
                // CellEdited cannot mistake a span edit for a rename.
                if (e2.Column == 1 && e2.Row >= 0 && e2.Row < _rows.Count)
                    _labelBeforeEdit = _rows[e2.Row].Label;
                else
                    _labelBeforeEdit = null;
            };

            _grid.CellEdited += (s, e) =>
            {
                // The old label is read first because the field is reset further down whatever the
                // outcome.
                var oldLabel = _labelBeforeEdit;
                var newLabel = e.Row >= 0 && e.Row < _rows.Count ? _rows[e.Row].Label : null;
                // A rename needs both labels non-empty and different. Renaming X2 to XA qualifies,
                // while clearing a label or labelling a previously blank row does not.
                bool labelChanged = e.Column == 1
                    && !string.IsNullOrEmpty(oldLabel)
                    && !string.IsNullOrEmpty(newLabel)
                    && oldLabel != newLabel;

                // Any commit may have changed a span, so distances are recomputed and the view
                // rebound after every edit.
                RecalcDistances();
                RefreshGridView();
                MarkDirty();
                NotifyHighlight(_grid.SelectedRow);

                // --- Grid Label 変更の参照連動 ---
                _labelBeforeEdit = null;
                if (labelChanged)
                {
                    // The scan uses the old label, because the row itself already holds the new
                    // one.
                    var refs = LayoutReferenceScanner.FindGridUsages(_data, oldLabel!);
                    if (refs.Count > 0)
                    {
                        // Topmost を一時解除してダイアログを前面に出す
                        Topmost = false;
                        // The rename is already in _rows. The dialog only decides whether layout
                        // items that name the old label are rewritten in _data as well.
                        var dlg = new LabelCascadeDialog("Grid label", oldLabel!, newLabel!, refs);
                        var result = dlg.ShowModal(this);
                        // Topmost is restored right after the modal closes so the editor stays
                        // above the host window.
                        Topmost = true;

                        if (result == DialogResult.Yes) // 参照側のラベルも更新
                        {
                            // This rewrites references in the shared data immediately and outside
                            // the undo history, while the grid row itself still waits for Apply.
                            LayoutReferenceScanner.ReplaceGridLabel(_data, oldLabel!, newLabel!);
                            _lblStatus.Text = $"Updated {refs.Count} layout reference(s): \"{oldLabel}\" → \"{newLabel}\"";
                        }
                        // それ以外: Grid Label のみ（既に行データに入っている）
                    }
                }
            };

            // Selecting a row passes the grid's current selected index on to the owner's
            // highlight.
            _grid.SelectionChanged += (s, e) => NotifyHighlight(_grid.SelectedRow);

            // ボタン
            _btnAddX = new Button { Text = "+ X Grid", Width = 110 };
            _btnAddY = new Button { Text = "+ Y Grid", Width = 110 };
            // The slant button is created here but placed on the Node Offsets tab, so it must
            // exist before BuildNodeOffsetTab runs below.
            _btnSlant = new Button { Text = "通りを振る…", Width = 110 };
            _btnDelete = new Button { Text = "Delete", Width = 70 };
            _btnMoveUp = new Button { Text = "↑", Width = 40 };
            _btnMoveDown = new Button { Text = "↓", Width = 40 };
            // Undo and Redo start disabled because both stacks are empty after loading.
            _btnUndo = new Button { Text = "Undo", Width = 60, Enabled = false };
            _btnRedo = new Button { Text = "Redo", Width = 60, Enabled = false };
            _btnApply = new Button { Text = "Apply", Width = 80 };

            _btnAddX.Click += OnAddX;
            _btnAddY.Click += OnAddY;
            _btnSlant.Click += OnSlantLine;
            _btnDelete.Click += OnDelete;
            _btnMoveUp.Click += OnMoveUp;
            _btnMoveDown.Click += OnMoveDown;
            _btnUndo.Click += OnUndo;
            _btnRedo.Click += OnRedo;
            _btnApply.Click += OnApply;

            _lblStatus = new Label { Text = "Data loaded", TextColor = Colors.DimGray };

            // レイアウト
            var toolbarRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Padding = new Padding(4),
                Items =
                {
                    _btnAddX, _btnAddY,
                    new StackLayoutItem(null, true), // Spacer
                    _btnMoveUp, _btnMoveDown, _btnDelete
                }
            };

            // The status label takes the stretching slot so that Apply stays at the right edge.
            var bottomRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Padding = new Padding(4),
                Items = { _btnUndo, _btnRedo, new StackLayoutItem(_lblStatus, true), _btnApply }
            };

            // Tab 0: 通り編集（グリッドテーブル UI）
            var linesTab = new DynamicLayout
            {
                Padding = new Padding(6),
                Spacing = new Size(0, 4)
            };
            linesTab.Rows.Add(toolbarRow);
            // YScale lets the table take all of the remaining height.
            linesTab.Rows.Add(new DynamicRow(new DynamicControl { Control = _grid, YScale = true }));
            linesTab.Rows.Add(bottomRow);

            _tabs = new TabControl();
            _tabs.Pages.Add(new TabPage { Text = "通り (Lines)", Content = linesTab });
            _tabs.Pages.Add(new TabPage { Text = "交点移動 (Node Offsets)", Content = BuildNodeOffsetTab() });
            // Switching tabs repaints the canvas so it reflects rows that were edited on the Lines
            // tab.
            _tabs.SelectedIndexChanged += (s, e) => _nodeCanvas?.Invalidate();

            Content = _tabs;
        }

        // Tab 1: 位置合わせ（交点オフセット Grid_Nodes）
        private Control BuildNodeOffsetTab()
        {
            // The canvas has no state of its own: paint and click handlers both recompute node
            // positions from _rows and Grid_Nodes on every call.
            _nodeCanvas = new Drawable { BackgroundColor = Colors.White };
            _nodeCanvas.Paint += OnNodeCanvasPaint;
            _nodeCanvas.MouseDown += OnNodeCanvasMouseDown;

            _lblNodeSel = new Label { Text = "交点をクリックして選択", TextColor = Colors.DimGray };
            // The offset inputs and buttons stay disabled until a node is picked, so OnNodeApply
            // and OnNodeClear normally run with a selection.
            _txtNodeDx = new TextBox { Text = "0", Width = 110, Enabled = false };
            _txtNodeDy = new TextBox { Text = "0", Width = 110, Enabled = false };
            _txtNodeNote = new TextBox { Text = "", Width = 110, Enabled = false };
            _btnNodeApply = new Button { Text = "Apply", Width = 90, Enabled = false };
            _btnNodeClear = new Button { Text = "戻す (0,0)", Width = 90, Enabled = false };
            _lblNodeStatus = new Label { Text = "", TextColor = Colors.DimGray, Wrap = WrapMode.Word };
            _btnNodeApply.Click += OnNodeApply;
            _btnNodeClear.Click += OnNodeClear;

            var nodeSide = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Padding = new Padding(8),
                Width = 220,
                Items =
                {
                    new Label { Text = "選択交点", Font = SystemFonts.Bold() },
                    _lblNodeSel,
                    new Label { Text = "X 移動量 (mm)" }, _txtNodeDx,
                    new Label { Text = "Y 移動量 (mm)" }, _txtNodeDy,
                    new Label { Text = "Notes" }, _txtNodeNote,
                    new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { _btnNodeApply, _btnNodeClear } },
                    new Label { Text = " " },
                    _btnSlant,
                    new Label { Text = " " },
                    new Label
                    {
                        Text = "● 赤 = 移動済み交点\n通り芯は移動後の交点を結ぶ折れ線で表示。\n寸法・検証は Comp_V01 の V-N 群が判定します。",
                        TextColor = Colors.DimGray, Wrap = WrapMode.Word, Width = 200
                    },
                    new StackLayoutItem(null, true),
                    _lblNodeStatus
                }
            };

            // The side panel keeps its fixed width while the canvas takes all extra width.
            var nodesTab = new DynamicLayout
            {
                Padding = new Padding(0),
                Rows =
                {
                    new DynamicRow(
                        new DynamicControl { Control = nodeSide, XScale = false },
                        new DynamicControl { Control = _nodeCanvas, XScale = true })
                }
            };

            return nodesTab;
        }

        // === 位置合わせ（交点オフセット Grid_Nodes）===

        /// <summary>通り名目座標（累積 Distance）＋オフセットから表示用の交点一覧を計算。</summary>
        private List<(string xLabel, string yLabel, double nomX, double nomY, double offX, double offY, bool moved)> ComputeNodePoints()
        {
            // Distances are refreshed first because rows may have changed since the last
            // recompute. Rows with blank labels are left out, since nodes are keyed by label.
            RecalcDistances();
            var xs = _rows.Where(r => r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.Label))
                          .OrderBy(r => r.Distance).ToList();
            var ys = _rows.Where(r => r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.Label))
                          .OrderBy(r => r.Distance).ToList();
            // Builds the full cross product: 3 X lines and 4 Y lines give 12 points, each carrying
            // its nominal position and its offset position.
            var pts = new List<(string, string, double, double, double, double, bool)>();
            foreach (var x in xs)
                foreach (var y in ys)
                {
                    var node = FindNode(x.Label, y.Label);
                    // An intersection with no stored node sits at its nominal point. A stored node
                    // whose offsets are both zero is also not marked as moved.
                    double dx = node?.Offset_X ?? 0.0;
                    double dy = node?.Offset_Y ?? 0.0;
                    bool moved = node != null && (dx != 0.0 || dy != 0.0);
                    pts.Add((x.Label, y.Label, x.Distance, y.Distance, x.Distance + dx, y.Distance + dy, moved));
                }
            return pts;
        }

        /// <summary>
        /// Compares trimmed stored labels with the given labels, ignoring case, and returns the
        /// first match. A null data object or null list yields null, and null entries are skipped.
        /// </summary>
        private GridNode? FindNode(string xLabel, string yLabel)
            => _data?.Grid_Nodes?.FirstOrDefault(n =>
                n != null &&
                string.Equals(n.X_Label?.Trim(), xLabel, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(n.Y_Label?.Trim(), yLabel, StringComparison.OrdinalIgnoreCase));

        /// <summary>通り座標全体を Drawable に収める単純線形変換。</summary>
        private Func<double, double, PointF> MakeNodeTransform(
            List<(string xLabel, string yLabel, double nomX, double nomY, double offX, double offY, bool moved)> pts, SizeF size)
        {
            // The bounds include both nominal and offset positions so that moved points stay on
            // screen.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            foreach (var p in pts)
            {
                minX = Math.Min(minX, Math.Min(p.nomX, p.offX)); maxX = Math.Max(maxX, Math.Max(p.nomX, p.offX));
                minY = Math.Min(minY, Math.Min(p.nomY, p.offY)); maxY = Math.Max(maxY, Math.Max(p.nomY, p.offY));
            }
            // Spans are clamped to 1 mm so that a single line or coincident points cannot cause a
            // division by zero.
            double spanX = Math.Max(maxX - minX, 1.0), spanY = Math.Max(maxY - minY, 1.0);
            // A 42-pixel margin on each side leaves 84 pixels less per axis, and one shared scale
            // keeps the plan undistorted. On a 500×400 canvas with spans of 12000 and 6000 mm, the
            // scale is min(416/12000, 316/6000), about 0.0347 px per mm.
            double scale = Math.Min((size.Width - 84f) / spanX, (size.Height - 84f) / spanY);
            // A canvas smaller than the margins gives a non-positive scale, which falls back to 1.
            if (scale <= 0 || double.IsInfinity(scale)) scale = 1.0;
            double ox = minX, oy = minY; float sh = size.Height;
            // Screen Y grows downward, so model Y is flipped: the point (minX, minY) lands at (42,
            // height − 42).
            return (xv, yv) => new PointF((float)(42 + (xv - ox) * scale), (float)(sh - 42 - (yv - oy) * scale));
        }

        private void OnNodeCanvasPaint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            var size = _nodeCanvas.Size;
            // The canvas is too small to draw anything meaningful.
            if (size.Width < 40 || size.Height < 40) return;
            var pts = ComputeNodePoints();
            if (pts.Count == 0)
            {
                g.DrawText(SystemFonts.Default(), Colors.DimGray, 10, 10, "通りがありません（「通り」タブで追加してください）");
                return;
            }
            // The transform is rebuilt from the current size on every paint. OnNodeCanvasMouseDown
            // rebuilds it the same way, so clicks hit what was drawn.
            var T = MakeNodeTransform(pts, new SizeF(size.Width, size.Height));

            // 通り芯: 移動後の交点を結ぶ折れ線で描き、先頭交点に通り名を表示
            var byXLine = pts.GroupBy(p => p.xLabel);
            var byYLine = pts.GroupBy(p => p.yLabel);
            var solidG = new Pen(Colors.SteelBlue, 1.4f);
            var guide = new Pen(Colors.Silver, 1f) { DashStyle = DashStyles.Dash };
            foreach (var xLine in byXLine)
            {
                // Each X line is a polyline through its offset points in nominal Y order, so a
                // moved node bends the line instead of reordering it. Its label sits below the
                // point with the lowest nominal Y.
                var col = xLine.OrderBy(p => p.nomY).ToList();
                for (int i = 0; i < col.Count - 1; i++)
                    g.DrawLine(solidG, T(col[i].offX, col[i].offY), T(col[i + 1].offX, col[i + 1].offY));
                var first = col[0];
                var p = T(first.offX, first.offY);
                g.DrawText(SystemFonts.Default(), Colors.Black, p.X - 8, p.Y + 12, first.xLabel);
            }
            foreach (var yLine in byYLine)
            {
                // Y lines are drawn the same way in nominal X order, with the label placed left of
                // the point with the lowest nominal X.
                var row = yLine.OrderBy(p => p.nomX).ToList();
                for (int i = 0; i < row.Count - 1; i++)
                    g.DrawLine(solidG, T(row[i].offX, row[i].offY), T(row[i + 1].offX, row[i + 1].offY));
                var first = row[0];
                var p = T(first.offX, first.offY);
                g.DrawText(SystemFonts.Default(), Colors.Black, p.X - 30, p.Y - 7, first.yLabel);
            }

            // 点: 移動済み = 赤 + 名目位置の小マーカー / 移動前 = 灰色
            foreach (var p in pts)
            {
                var nominal = T(p.nomX, p.nomY);
                var cur = T(p.offX, p.offY);
                // A moved node shows a dashed guide from a grey nominal marker to a red dot
                // labelled with its signed offset, for example (+150, -25).
                if (p.moved)
                {
                    g.DrawLine(guide, nominal, cur);
                    g.DrawEllipse(Colors.Silver, nominal.X - 3, nominal.Y - 3, 6, 6);
                    g.FillEllipse(Colors.Crimson, cur.X - 4, cur.Y - 4, 8, 8);
                    g.DrawText(SystemFonts.Default(), Colors.Crimson, cur.X + 6, cur.Y - 14,
                        $"({FmtOff(p.offX - p.nomX)}, {FmtOff(p.offY - p.nomY)})");
                }
                else
                {
                    g.FillEllipse(Colors.DimGray, cur.X - 2.5f, cur.Y - 2.5f, 5, 5);
                }
                // Selection matching ignores case, as FindNode does.
                if (_selectedNode.HasValue
                    && string.Equals(_selectedNode.Value.x, p.xLabel, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(_selectedNode.Value.y, p.yLabel, StringComparison.OrdinalIgnoreCase))
                {
                    g.DrawEllipse(new Pen(Colors.Orange, 2f), cur.X - 8, cur.Y - 8, 16, 16);
                }
            }
        }

        private void OnNodeCanvasMouseDown(object? sender, MouseEventArgs e)
        {
            var size = _nodeCanvas.Size;
            // Recomputes the same points and transform as the paint handler so that hit testing
            // lines up with the drawing.
            var pts = ComputeNodePoints();
            if (pts.Count == 0) return;
            var T = MakeNodeTransform(pts, new SizeF(size.Width, size.Height));
            (string x, string y)? best = null;
            float bestDist = float.MaxValue;
            foreach (var p in pts)
            {
                var c = T(p.offX, p.offY);
                float d = (float)Math.Sqrt((c.X - e.Location.X) * (c.X - e.Location.X)
                                         + (c.Y - e.Location.Y) * (c.Y - e.Location.Y));
                // Keeps the nearest offset position found so far; on a tie the earlier point wins.
                if (d < bestDist) { bestDist = d; best = (p.xLabel, p.yLabel); }
            }
            // A click more than 14 pixels from every node leaves the current selection unchanged.
            if (!best.HasValue || bestDist > 14f) return;
            _selectedNode = best;
            var node = FindNode(best.Value.x, best.Value.y);
            _lblNodeSel.Text = $"{best.Value.x}-{best.Value.y}";
            // Offsets are shown with up to three decimals. An intersection with no stored entry
            // shows 0.
            _txtNodeDx.Text = (node?.Offset_X ?? 0.0).ToString("0.###");
            _txtNodeDy.Text = (node?.Offset_Y ?? 0.0).ToString("0.###");
            _txtNodeNote.Text = node?.Notes ?? "";
            _txtNodeDx.Enabled = _txtNodeDy.Enabled = _txtNodeNote.Enabled = true;
            _btnNodeApply.Enabled = _btnNodeClear.Enabled = true;
            _nodeCanvas.Invalidate();
        }

        private void OnNodeApply(object? sender, EventArgs e)
        {
            if (!_selectedNode.HasValue || _data == null) return;
            // Parsing uses the current culture. NaN and infinity are refused as well as text that
            // does not parse, and in those cases nothing is written.
            if (!double.TryParse(_txtNodeDx.Text, out double dx) || !double.TryParse(_txtNodeDy.Text, out double dy)
                || double.IsNaN(dx) || double.IsInfinity(dx) || double.IsNaN(dy) || double.IsInfinity(dy))
            {
                _lblNodeStatus.Text = "移動量が数値ではありません";
                return;
            }
            // The value is written straight into the data. The note text is always passed, so an
            // empty box clears an existing note.
            ApplyNodeOffset(_selectedNode.Value.x, _selectedNode.Value.y, dx, dy, _txtNodeNote.Text);
        }

        private void OnNodeClear(object? sender, EventArgs e)
        {
            if (!_selectedNode.HasValue || _data == null) return;
            // Zero offsets make ApplyNodeOffset remove the entry, and null notes means no note is
            // written.
            ApplyNodeOffset(_selectedNode.Value.x, _selectedNode.Value.y, 0, 0, null);
            _txtNodeDx.Text = "0"; _txtNodeDy.Text = "0";
        }

        private void ApplyNodeOffset(string xLabel, string yLabel, double dx, double dy, string? notes)
        {
            // Grid_Nodes is created on demand so the add branch below always has a list to add to.
            if (_data!.Grid_Nodes == null) _data.Grid_Nodes = new List<GridNode>();
            var existing = FindNode(xLabel, yLabel);
            bool changed;
            // Zero on both axes means the nominal position, so the entry is removed rather than
            // stored with zeros. This keeps Grid_Nodes limited to intersections that have actually
            // moved.
            if (dx == 0 && dy == 0)
            {
                if (existing != null)
                {
                    _data.Grid_Nodes.Remove(existing);
                    _lblNodeStatus.Text = $"{xLabel}-{yLabel} のオフセットを解除しました（即時反映）";
                    changed = true;
                }
                else
                {
                    _lblNodeStatus.Text = $"{xLabel}-{yLabel} は名目位置のままです";
                    changed = false;
                }
            }
            else if (existing != null)
            {
                existing.Offset_X = dx;
                existing.Offset_Y = dy;
                // Null notes keep the existing note unchanged.
                if (notes != null) existing.Notes = notes;
                _lblNodeStatus.Text = $"{xLabel}-{yLabel} を ({FmtOff(dx)}, {FmtOff(dy)}) へ更新しました（即時反映）";
                changed = true;
            }
            else
            {
                _data.Grid_Nodes.Add(new GridNode
                {
                    X_Label = xLabel, Y_Label = yLabel,
                    Offset_X = dx, Offset_Y = dy,
                    Notes = notes ?? ""
                });
                _lblNodeStatus.Text = $"{xLabel}-{yLabel} を ({FmtOff(dx)}, {FmtOff(dy)}) へ移動しました（即時反映）";
                changed = true;
            }
            _nodeCanvas?.Invalidate();
            // The owner is expired only when the data actually changed, so resetting an unmoved
            // node causes no recompute.
            if (changed) ExpireOwner();
        }

        private void ExpireOwner()
        {
            // An owner that is not a GH_DocumentObject, including null, gets no recompute.
            if (_ownerComponent is Grasshopper.Kernel.GH_DocumentObject obj)
                obj.ExpireSolution(true);
        }

        /// <summary>
        /// Positive values get an explicit plus sign: 150 gives "+150", -25.5 gives "-25.5", and 0
        /// gives "0".
        /// </summary>
        private static string FmtOff(double v) => v > 0 ? $"+{v:0.###}" : v.ToString("0.###");

        private void RefreshGridView()
        {
            // Reassigning DataStore rebuilds the rows, so the selected index is saved first and
            // restored only if it is still in range. After deleting the last row, for example, it
            // is not.
            int selectedRow = _grid.SelectedRow;
            _grid.DataStore = _rows.Cast<object>().ToList();
            if (selectedRow >= 0 && selectedRow < _rows.Count)
                _grid.SelectRow(selectedRow);
        }

        private void OnAddX(object? sender, EventArgs e)
        {
            // The snapshot is taken first so the insertion can be undone.
            PushUndo();
            // X 通りの最後の行の後に挿入
            var lastX = _rows.LastOrDefault(r => r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase));
            // Inserting after the last X row keeps each axis contiguous. With rows X1, X2, Y1 the
            // new row goes to index 2; with no X rows it is appended at the end.
            int insertIdx = lastX != null ? _rows.IndexOf(lastX) + 1 : _rows.Count;
            // The first X row gets span 0, the origin that Apply requires, and later rows get a
            // default of 6000 mm. The label is built only from the count, so if another row
            // already carries that name, Apply reports the duplicate.
            int xCount = _rows.Count(r => r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)) + 1;
            _rows.Insert(insertIdx, new GridRowItem
            {
                Axis = "X",
                Label = $"X{xCount}",
                Span = xCount == 1 ? 0 : 6000
            });

            RecalcDistances();
            RefreshGridView();
            _grid.SelectRow(insertIdx);
            MarkDirty();
        }

        private void OnAddY(object? sender, EventArgs e)
        {
            PushUndo();
            // Same placement and defaults as OnAddX, applied to the Y axis.
            var lastY = _rows.LastOrDefault(r => r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase));
            int insertIdx = lastY != null ? _rows.IndexOf(lastY) + 1 : _rows.Count;
            int yCount = _rows.Count(r => r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)) + 1;
            _rows.Insert(insertIdx, new GridRowItem
            {
                Axis = "Y",
                Label = $"Y{yCount}",
                Span = yCount == 1 ? 0 : 6000
            });

            RecalcDistances();
            RefreshGridView();
            _grid.SelectRow(insertIdx);
            MarkDirty();
        }

        private void OnDelete(object? sender, EventArgs e)
        {
            int idx = _grid.SelectedRow;
            if (idx < 0 || idx >= _rows.Count) return;

            // References are looked up by label before anything is removed, so the dialog can list
            // what depends on this grid; the row is also kept for the status text.
            var row = _rows[idx];

            // --- 参照検出 ---
            var refs = _data != null
                ? LayoutReferenceScanner.FindGridUsages(_data, row.Label)
                : new List<LayoutReferenceScanner.LayoutRef>();

            // The dialog result selects the outcome. Cancel keeps everything, Yes with references
            // also removes the dependent layout items, and any other result removes only the row.
            Topmost = false;
            var dlg = new DeleteCascadeDialog("Grid", row.Label, refs);
            var result = dlg.ShowModal(this);
            Topmost = true;

            if (result == DialogResult.Cancel) return;

            // Undo captures only the row list. Layout items removed by the cascade below are not
            // part of the snapshot.
            PushUndo();
            _rows.RemoveAt(idx);

            if (result == DialogResult.Yes && refs.Count > 0) // 連鎖削除
            {
                // Grid 行を削除してから残参照を除去
                RemoveGridRefsFromData(refs);
            }

            // Removing a row shifts the running distances of the later rows on its axis, so they
            // are recomputed.
            RecalcDistances();
            RefreshGridView();
            MarkDirty();
            // The message counts related items only when the cascade actually ran.
            _lblStatus.Text = result == DialogResult.Yes && refs.Count > 0
                ? $"Deleted grid \"{row.Label}\" and {refs.Count} related layout item(s)."
                : $"Deleted grid \"{row.Label}\".";
        }

        /// <summary>
        /// 通りを振る（交点オフセットの線形展開）。
        /// 交差する通りを名目位置（累積距離）順に並べ、始端/終端のオフセットから
        /// 各交点へ線形補間した値を Data.Grid_Nodes に書く。展開後も個別交点は再調整可。
        /// </summary>
        private void OnSlantLine(object? sender, EventArgs e)
        {
            // Every labelled row of either axis is offered as the line to slant.
            if (_data == null) return;
            var lines = _rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Label))
                .Select(r => (axis: r.Axis, label: r.Label))
                .ToList();
            if (lines.Count == 0) { _lblStatus.Text = "通りがありません"; return; }

            var lineDrop = new DropDown();
            foreach (var ln in lines)
            {
                string axis = ln.axis, lab = ln.label;
                // The key packs axis and label as "axis/label" and is split again after the dialog
                // closes.
                lineDrop.Items.Add(new ListItem { Key = $"{axis}/{lab}", Text = $"{lab}（{axis} 通り）" });
            }
            lineDrop.SelectedIndex = 0;

            var txtStart = new TextBox { Text = "0", Width = 110 };
            var txtEnd = new TextBox { Text = "0", Width = 110 };
            var btnOk = new Button { Text = "OK" };
            var btnCancel = new Button { Text = "Cancel" };
            var dlg = new Dialog<bool> { Title = "通りを振る（交点オフセットの線形展開）", Padding = new Padding(10) };
            btnOk.Click += (s2, e2) => dlg.Close(true);
            btnCancel.Click += (s2, e2) => dlg.Close(false);
            dlg.DefaultButton = btnOk; dlg.AbortButton = btnCancel;
            dlg.Content = new TableLayout
            {
                Spacing = new Size(6, 6),
                Rows =
                {
                    new TableRow(new Label { Text = "対象通り" }, lineDrop),
                    new TableRow(new Label { Text = "始端オフセット (mm)" }, txtStart),
                    new TableRow(new Label { Text = "終端オフセット (mm)" }, txtEnd),
                    new TableRow(new Label { Text = "※ 交差通りの並び順（距離順）に線形補間で展開します。\n※ 通りに直交する方向（X 通り→Offset_X / Y 通り→Offset_Y）へ振ります。\n※ 展開後も各交点は Grid_Nodes として個別に再調整できます。",
                                             TextColor = Colors.DimGray }),
                    new TableRow(new TableLayout
                    {
                        Spacing = new Size(6, 0),
                        Rows = { new TableRow(null, btnCancel, btnOk) }
                    })
                }
            };
            Topmost = false;
            bool confirmed = dlg.ShowModal(this);
            Topmost = true;
            if (!confirmed) return;

            string? sel = (lineDrop.SelectedValue as ListItem)?.Key;
            if (string.IsNullOrEmpty(sel) || !sel.Contains('/')) return;
            // The key is split at the first slash, so "X/X2" gives axis X and label X2, and a
            // label that itself contains a slash survives intact.
            int k = sel.IndexOf('/');
            string axisSel = sel.Substring(0, k);
            string lineLabel = sel.Substring(k + 1);
            bool lineIsX = axisSel.Equals("X", StringComparison.OrdinalIgnoreCase);
            // Both offsets must parse in the current culture; otherwise nothing changes.
            if (!double.TryParse(txtStart.Text, out double start)
                || !double.TryParse(txtEnd.Text, out double end))
            { _lblStatus.Text = "オフセットが数値ではありません"; return; }

            RecalcDistances();
            // The crossing lines are all labelled rows of the other axis, sorted by distance so
            // that interpolation follows their physical order.
            var crossers = _rows
                .Where(r => !r.Axis.Equals(axisSel, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(r.Label))
                .OrderBy(r => r.Distance).Select(r => r.Label).ToList();
            // Interpolation needs a distinct first and last crossing line.
            if (crossers.Count < 2) { _lblStatus.Text = "交差通りが 2 本未満のため展開できません"; return; }

            if (_data.Grid_Nodes == null) _data.Grid_Nodes = new List<GridNode>();
            // All stored nodes on the chosen line are dropped first, so the macro replaces any
            // earlier per-node edits along it.
            _data.Grid_Nodes.RemoveAll(n => n != null &&
                string.Equals((lineIsX ? n.X_Label : n.Y_Label)?.Trim(), lineLabel, StringComparison.OrdinalIgnoreCase));
            int added = 0;
            for (int i = 0; i < crossers.Count; i++)
            {
                // Interpolation runs over the crossing index. Start 0, end 300 and four crossers
                // give 0, 100, 200 and 300; the zero is skipped, so three nodes are added.
                double val = start + (end - start) * i / (crossers.Count - 1);
                if (val == 0.0) continue; // オフセット0は通常交点（名目位置）
                _data.Grid_Nodes.Add(new GridNode
                {
                    X_Label = lineIsX ? lineLabel : crossers[i],
                    Y_Label = lineIsX ? crossers[i] : lineLabel,
                    Offset_X = lineIsX ? val : 0.0,
                    Offset_Y = lineIsX ? 0.0 : val,
                    Notes = "通り2点マクロ"
                });
                added++;
            }
            _lblStatus.Text = $"通り {lineLabel} を振りました（Grid_Nodes {added} 行を展開・即時反映）";
            if (_lblNodeStatus != null) _lblNodeStatus.Text = $"通り {lineLabel} を振りました（{added} 交点・即時反映）";
            _nodeCanvas?.Invalidate();
            // Like node edits, this writes to the data directly and bypasses both the undo stack
            // and Apply.
            ExpireOwner();
        }

        /// <summary>削除したグリッドを参照する残参照を純データから除去する（連鎖削除）。</summary>
        private void RemoveGridRefsFromData(List<LayoutReferenceScanner.LayoutRef> refs)
        {
            // Each reference is removed from the list that matches its category. Unknown
            // categories are ignored, and null lists are skipped by the null-conditional.
            if (_data == null) return;
            foreach (var r in refs)
            {
                switch (r.Category)
                {
                    case "Column": _data.Layout_Column?.Remove(r.Item as LayoutColumn); break;
                    case "Post": _data.Layout_Post?.Remove(r.Item as LayoutPost); break;
                    case "MainBeam": _data.Layout_MainBeam?.Remove(r.Item as LayoutMainBeam); break;
                    case "SecondaryBeam": _data.Layout_SecondaryBeam?.Remove(r.Item as LayoutSecondaryBeam); break;
                    case "Slab": _data.Layout_Slab?.Remove(r.Item as LayoutSlab); break;
                    case "CantileverSlab": _data.Layout_CantileverSlab?.Remove(r.Item as LayoutCantileverSlab); break;
                    case "Wall": _data.Layout_Wall?.Remove(r.Item as LayoutWall); break;
                    case "Brace": _data.Layout_Brace?.Remove(r.Item as LayoutBrace); break;
                    case "CantileverBeam": _data.Layout_CantileverBeam?.Remove(r.Item as LayoutCantileverBeam); break;
                    case "GridNode": _data.Grid_Nodes?.Remove(r.Item as GridNode); break; // Grid_Nodes 行も連鎖削除
                }
            }
        }

        private void OnMoveUp(object? sender, EventArgs e)
        {
            int idx = _grid.SelectedRow;
            // The top row, or no selection at all, cannot move up.
            if (idx <= 0 || idx >= _rows.Count) return;

            PushUndo();
            var item = _rows[idx];
            _rows[idx] = _rows[idx - 1];
            _rows[idx - 1] = item;
            // Swapping changes list order and with it each axis's running distances, so they are
            // recomputed. Swapping an X row with a Y neighbour leaves each axis's own order
            // intact.
            RecalcDistances();
            RefreshGridView();
            _grid.SelectRow(idx - 1);
            MarkDirty();
        }

        private void OnMoveDown(object? sender, EventArgs e)
        {
            int idx = _grid.SelectedRow;
            // The bottom row, or no selection at all, cannot move down.
            if (idx < 0 || idx >= _rows.Count - 1) return;

            PushUndo();
            var item = _rows[idx];
            _rows[idx] = _rows[idx + 1];
            _rows[idx + 1] = item;
            RecalcDistances();
            RefreshGridView();
            _grid.SelectRow(idx + 1);
            MarkDirty();
        }

        /// <summary>
        /// Apply: バリデーション → Data.Grids に書き戻し → コンポーネント再計算。
        /// </summary>
        private void OnApply(object? sender, EventArgs e)
        {
            // Errors block the write; warnings only ask for confirmation.
            var errors = new List<string>();
            var warnings = new List<string>();

            var xGrids = _rows.Where(r => r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)).ToList();
            var yGrids = _rows.Where(r => r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)).ToList();

            // --- エラー: 処理をブロックする ---
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Axis is checked case-insensitively, so "x" passes.
                if (string.IsNullOrWhiteSpace(r.Axis) || (!r.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)
                    && !r.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)))
                    errors.Add($"Row {i + 1}: Axis must be 'X' or 'Y'.");
                if (string.IsNullOrWhiteSpace(r.Label))
                    errors.Add($"Row {i + 1}: Label is empty.");
                if (r.Span < 0)
                    errors.Add($"Row {i + 1}: Span must be 0 or greater.");
            }
            // Duplicates are counted per upper-cased axis using trimmed labels. "X1" and " X1 " on
            // the same axis clash, while X1 on the X axis and X1 on the Y axis do not.
            foreach (var grp in _rows.GroupBy(r => r.Axis.ToUpperInvariant()))
                foreach (var dup in grp.GroupBy(r => r.Label.Trim()).Where(g2 => g2.Count() > 1).Select(g2 => g2.Key))
                    errors.Add($"Axis={grp.Key}: Label '{dup}' is duplicated.");
            // The first row of each axis in list order is the origin and must have span 0.
            if (xGrids.Count > 0 && xGrids[0].Span != 0.0)
                errors.Add($"X-axis: first grid ({xGrids[0].Label}) Span must be 0 (origin distance).");
            if (yGrids.Count > 0 && yGrids[0].Span != 0.0)
                errors.Add($"Y-axis: first grid ({yGrids[0].Label}) Span must be 0 (origin distance).");

            // --- 警告: 確認ダイアログ ---
            if (xGrids.Count == 0)
                warnings.Add("No X-axis grids defined. Both X and Y are required for structural analysis.");
            if (yGrids.Count == 0)
                warnings.Add("No Y-axis grids defined. Both X and Y are required for structural analysis.");
            if (xGrids.Count == 1)
                warnings.Add("Only 1 X-axis grid. 2 or more are recommended for column/beam placement.");
            if (yGrids.Count == 1)
                warnings.Add("Only 1 Y-axis grid. 2 or more are recommended for column/beam placement.");
            // Spans strictly between 0 and 1000 raise a unit warning: 600 warns, while 0 and 1000
            // do not.
            foreach (var r in xGrids.Skip(1).Concat(yGrids.Skip(1)))
                if (r.Span > 0 && r.Span < 1000)
                    warnings.Add($"Grid '{r.Label}' Span={r.Span:F0}mm is very small. Please check the unit.");

            // Errors are reported before warnings, so the user never confirms warnings for rows
            // that would be rejected anyway.
            if (errors.Count > 0)
            {
                Topmost = false;
                MessageBox.Show(this, "[Error]\n" + string.Join("\n", errors), "Input Error", MessageBoxType.Error);
                Topmost = true;
                return;
            }
            if (warnings.Count > 0)
            {
                Topmost = false;
                var result = MessageBox.Show(this, "[Warning]\n" + string.Join("\n", warnings) + "\n\nApply anyway?",
                    "Confirm", MessageBoxButtons.YesNo, MessageBoxType.Warning);
                Topmost = true;
                if (result != DialogResult.Yes) return;
            }

            // Data に書き戻し
            _data.Grids = _rows.Select(r => r.ToGridLine()).ToList();

            // Distance を再計算（手動変更を防ぐ）
            MB_GridSystem.AccumulateGridDistances(_data.Grids);

            // コンポーネント再計算トリガー
            _ownerComponent.ExpireSolution(true);

            // Only a successful write clears the dirty flag. The undo history is kept.
            _isDirty = false;
            _lblStatus.Text = $"Applied ({_rows.Count} grids)";
            RefreshDirtyTitle();
        }

        // === クローズ ===

        protected override void OnEditorClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Passes -1, which matches no row, on close.
            NotifyHighlight(-1);
        }

        // === 外部から更新 ===

        public void UpdateData(BuildingData data)
        {
            // Replaces the data and reloads the rows, discarding unapplied edits without asking.
            // History is cleared because the old snapshots belong to the previous data.
            _data = data;
            LoadFromData();
            _undoStack.Clear();
            _redoStack.Clear();
            UpdateUndoRedoButtons();
            RefreshGridView();
            _lblStatus.Text = "Data updated";
        }

        // === 内部データモデル ===

        private class GridRowItem
        {
            /// <summary>
            /// The default axis of X also covers a GridLine whose Axis is null.
            /// </summary>
            public string Axis { get; set; } = "X";
            public string Label { get; set; } = "";
            public double Span { get; set; }
            public double Distance { get; set; }

            public GridRowItem() { }
            public GridRowItem(GridLine g)
            {
                Axis = g.Axis ?? "X";
                Label = g.Label ?? "";
                Span = g.Span;
                Distance = g.Distance;
            }

            /// <summary>
            /// Copies all four values. Undo snapshots use it so that later in-place edits cannot
            /// reach them.
            /// </summary>
            public GridRowItem Clone() => new()
            {
                Axis = Axis, Label = Label, Span = Span,
                Distance = Distance
            };

            /// <summary>
            /// Distance is not written back; only axis, label and span are.
            /// </summary>
            public GridLine ToGridLine() => new()
            {
                Axis = Axis, Label = Label, Span = Span
            };
        }
    }
}
