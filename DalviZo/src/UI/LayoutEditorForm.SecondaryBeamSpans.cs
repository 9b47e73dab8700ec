/*
 * Builds and drives the secondary-beam span grid and the tertiary-beam parent pickers in the
 * layout editor form. RefreshSbGrid turns _sbModel into one row item per span plus a trailing row,
 * and rebuilds the ID combo choices each time. Grid edits and changes to the common Type/Slab
 * dropdowns write through _sbModel, then refresh both the dropdowns and the grid;
 * _suppressSbEvents keeps those programmatic refills from re-entering the handlers. For tertiary
 * beams, choosing a parent secondary beam rebuilds the span list, which rebuilds the existing-beam
 * list and the canvas strip, which in turn drives selection and field population.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.UI
{
    /// <summary>
    /// 二次梁レイアウト編集フォーム (Eto.Forms)
    /// Create / Edit モード切り替え
    /// </summary>
    public partial class LayoutEditorForm : MbpEditorFormBase
    {
        /// <summary>
        /// The two ID combo cells are kept in fields so RefreshSbGrid can later swap their
        /// DataStore without rebuilding the grid; every editable column binds a string property of
        /// SbSpanRowItem.
        /// </summary>
        private GridView BuildSbSpanGrid()
        {
            var grid = new GridView { ShowHeader = true, AllowMultipleSelection = false, GridLines = GridLines.Both, Height = 170 };
            // Beam Type / Slab Type は ID プルダウンセル（未登録IDも選択肢として保持）。
            _sbBeamTypeCell = new ComboBoxCell
            {
                Binding = Binding.Property<SbSpanRowItem, string>(r => r.BeamType)
                               .Convert(v => (object)v, o => o as string ?? ""),
                DataStore = new List<ListItem>()
            };
            // The back conversion turns a null or non-string selection into "", which is the key
            // of the "—" item that BuildIdCellStore always puts first.
            _sbSlabTypeCell = new ComboBoxCell
            {
                Binding = Binding.Property<SbSpanRowItem, string>(r => r.SlabType)
                               .Convert(v => (object)v, o => o as string ?? ""),
                DataStore = new List<ListItem>()
            };
            // The empty key shows as "—", so a row with no justification set still matches an item
            // in the list.
            var justDataStore = new List<ListItem>
            {
                new ListItem { Key = "", Text = "—" },
                new ListItem { Key = "Top", Text = "Top" },
                new ListItem { Key = "Center", Text = "Center" },
                new ListItem { Key = "Bottom", Text = "Bottom" }
            };
            var justCell = new ComboBoxCell
            {
                Binding = Binding.Property<SbSpanRowItem, string>(r => r.Justification)
                                 .Convert(v => (object)v, o => o as string ?? ""),
                DataStore = justDataStore
            };
            // The label column is read-only; it only identifies the span or trailing row.
            grid.Columns.Add(new GridColumn { HeaderText = "#", Editable = false, Width = 84, DataCell = new TextBoxCell { Binding = Binding.Property<SbSpanRowItem, string>(r => r.Label) } });

            // BeamType 列（ID プルダウン）
            grid.Columns.Add(new GridColumn { HeaderText = "Beam Type", Editable = true, Width = 76, DataCell = _sbBeamTypeCell });

            // 始点 ΔZ
            grid.Columns.Add(new GridColumn { HeaderText = "ΔZ Start (mm)", Editable = true, Width = 80, DataCell = new TextBoxCell { Binding = Binding.Property<SbSpanRowItem, string>(r => r.OffsetStartZText) } });

            // 末端 ΔZ
            grid.Columns.Add(new GridColumn { HeaderText = "ΔZ End (mm)", Editable = true, Width = 76, DataCell = new TextBoxCell { Binding = Binding.Property<SbSpanRowItem, string>(r => r.OffsetEndZText) } });

            // Rot(度)
            grid.Columns.Add(new GridColumn { HeaderText = "Rot (°)", Editable = true, Width = 52, DataCell = new TextBoxCell { Binding = Binding.Property<SbSpanRowItem, string>(r => r.RotationText) } });


            // Justif. 列
            grid.Columns.Add(new GridColumn { HeaderText = "Justif.", Editable = true, Width = 66, DataCell = justCell });

            // Slab Type 列（ID プルダウン）
            grid.Columns.Add(new GridColumn { HeaderText = "Slab Type", Editable = true, Width = 76, DataCell = _sbSlabTypeCell });

            // Slab ΔZ 列
            grid.Columns.Add(new GridColumn { HeaderText = "Slab ΔZ (mm)", Editable = true, Width = 78, DataCell = new TextBoxCell { Binding = Binding.Property<SbSpanRowItem, string>(r => r.SlabOffsetZText) } });

            // 行背景色（末尾行=グレー、それ以外は交互色）
            grid.RowFormatting += (s, e) =>
            {
                // Formatting runs for every row on each redraw, so any exception is swallowed here
                // rather than allowed to break painting.
                try
                {
                    if (!(e.Item is SbSpanRowItem row)) return;
                    // The trailing row is always gray; other rows alternate by grid row parity, so
                    // row 0 takes SbBeamEven, row 1 SbBeamOdd, row 2 SbBeamEven again.
                    e.BackgroundColor = row.IsTrailing ? SbTrailingGray : e.Row % 2 == 0 ? SbBeamEven : SbBeamOdd;
                }
                catch { }
            };

            // --- Eto WPF GridHandler でコンボ編集が取り消される問題への対処 ---
            // コンボセルの編集開始を記録する
            grid.CellEditing += (s, e) => { _sbComboCellEditing = e.GridColumn?.DataCell is ComboBoxCell; };

            // コンボ編集中にデータセル以外をクリックした場合は、保留された OutsideMouseDown を抹消して編集の取り消しを防ぐ
            grid.MouseUp += (s, e) =>
            {
                try
                {
                    // Only a primary-button release is considered; other buttons leave pending
                    // edit state untouched.
                    if (e.Buttons != MouseButtons.Primary) return;
                    // Acts only while a combo edit started in CellEditing is still open; a
                    // text-cell edit or an already closed edit is left to the grid's normal
                    // handling.
                    if (!_sbComboCellEditing || !grid.IsEditing) return;
                    var hit = grid.GetCellAt(e.Location);
                    // A null hit or a header/empty-area hit counts as outside the data cells;
                    // clicks on data cells are left alone.
                    if (hit == null || hit.Type != GridCellType.Data)
                    {
                        // The key is null when the reflection lookup failed, and then nothing is
                        // removed from grid.Properties.
                        object outsideKey = GetEtoOutsideMouseDownKey(grid);
                        if (outsideKey != null) grid.Properties.Remove(outsideKey);
                    }
                }
                catch { }
            };

            // CellEdited: 編集終了後に共通ドロップダウンを更新し、編集中でなければ該当行を再読み込みする
            grid.CellEdited += (s, e) =>
            {
                try
                {
                    // Cleared at every edit end so a later MouseUp does not treat the grid as
                    // still in a combo edit.
                    _sbComboCellEditing = false;
                    // The row index is copied before deferring because the event args are not used
                    // inside the later callback.
                    int currentRow = e.Row;
                    // AsyncInvoke defers the refresh until after this handler returns, so it runs
                    // outside the grid's own edit-end processing.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        try
                        {
                            // If the span grid has been rebuilt and replaced since this edit, the
                            // queued callback belongs to a discarded grid and does nothing.
                            if (_sbSpanGrid != grid) return;
                            RefreshSbCommonDropDowns();
                            // Only the edited row is reloaded, and only when it has a valid index
                            // and no new edit has started in the meantime.
                            if (currentRow >= 0 && !grid.IsEditing) grid.ReloadData(currentRow);
                        }
                        catch (InvalidOperationException) { }
                        catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
                    });
                }
                catch (Exception ex) { SetStatus("[Error]\n" + ex.Message); }
            };
            return grid;
        }

        // Eto Wpf GridHandler 内部のセンチネル用 static object を反射で取得する。
        // 取得できない場合（他バージョンの Eto や WPF 以外）は null を返し、抹消は行わない。
        private static object GetEtoOutsideMouseDownKey(GridView grid)
        {
            // The flag is set before the lookup, so a failed lookup is cached as null and
            // reflection runs at most once for the process.
            if (!_etoOutsideMouseDownKeyResolved)
            {
                _etoOutsideMouseDownKeyResolved = true;
                try
                {
                    // The type is fetched from the handler's own assembly with throwOnError false,
                    // and the static field is read with GetValue(null); any missing link yields
                    // null.
                    _etoOutsideMouseDownKey = grid?.Handler?.GetType().Assembly
                        .GetType("Eto.Wpf.Forms.Controls.GridHandler", false)?
                        .GetField("OutsideMouseDown_Key", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
                        .GetValue(null);
                }
                catch { _etoOutsideMouseDownKey = null; }
            }
            return _etoOutsideMouseDownKey;
        }

        /// <summary>行モデル→Grid（スパン行＋末尾行）。</summary>
        private void RefreshSbGrid()
        {
            // Both the model and the grid must exist; before either is built this is a no-op.
            if (_sbModel == null || _sbSpanGrid == null) return;
            // ComboBox の選択肢はカタログ ID ＋行の現在 ID で都度作り直す
            _sbBeamTypeCell.DataStore = BuildIdCellStore(GetSbCatalogIds(), _sbModel.Rows.Select(r => r.TypeId));
            // The slab choices also include the trailing slab's ID, because the trailing row
            // carries a slab but no beam type.
            _sbSlabTypeCell.DataStore = BuildIdCellStore(GetSlabCatalogIds(), _sbModel.Rows.Select(r => r.SlabTypeId).Concat(new[] { _sbModel.TrailingSlabTypeId }));

            var rows = new List<SbSpanRowItem>();
            // Span rows use model indices 0 to Division-1; with Division 3 this gives indices 0,
            // 1, 2.
            for (int i = 0; i < _sbModel.Division; i++) rows.Add(new SbSpanRowItem(_sbModel, i, SetStatus));
            // Index -1 marks the trailing row, so the grid always holds Division+1 rows, e.g. 4
            // rows for Division 3.
            rows.Add(new SbSpanRowItem(_sbModel, -1, SetStatus));
            _sbSpanGrid.DataStore = rows;
        }

        /// <summary>
        /// Order is "—" first, then catalog IDs, then current IDs absent from the catalog; e.g.
        /// catalog [A, B] with current [B, X, X, ""] yields —, A, B, X.
        /// </summary>
        private static List<ListItem> BuildIdCellStore(List<string> catalogIds, IEnumerable<string> currentIds)
        {
            const string EmptyLabel = "—";
            var store = new List<ListItem> { new ListItem { Key = "", Text = EmptyLabel } };
            foreach (var id in catalogIds.Where(id => !string.IsNullOrEmpty(id)))
                store.Add(new ListItem { Key = id, Text = id });
            // 現在値がカタログに見つからない場合も選択肢に残す
            foreach (var id in currentIds.Where(id => !string.IsNullOrEmpty(id)).Distinct())
                if (!store.Any(it => it.Key == id)) store.Add(new ListItem { Key = id, Text = id });
            return store;
        }

        /// <summary>共通TypeId/共通SlabTypeIdドロップダウンを行モデルから更新（_suppressSbEvents ガード下）。未登録ID/混在の保持もここ。</summary>
        private void RefreshSbCommonDropDowns()
        {
            if (_sbModel == null || _sbCommonTypeDrop == null || _sbCommonSlabDrop == null) return;
            // The previous flag value is restored afterwards, so a call made inside an already
            // suppressed section keeps suppression on.
            bool suppress = _suppressSbEvents;
            // Refilling items and setting SelectedKey can fire the dropdowns' change handlers,
            // which return early while this flag is set.
            _suppressSbEvents = true;
            try
            {
                FillCommonDrop(_sbCommonTypeDrop, GetSbCatalogIds(), _sbModel.GetCommonTypeId());
                FillCommonDrop(_sbCommonSlabDrop, GetSlabCatalogIds(), _sbModel.GetCommonSlabTypeId());
            }
            finally { _suppressSbEvents = suppress; }
        }

        /// <summary>
        /// The list is rebuilt from scratch; a mixed state adds and selects a "(Mixed)" item, and a
        /// uniform value missing from the catalog is appended so it can still be selected, e.g.
        /// catalog [A] with value Z gives —, A, Z with Z selected.
        /// </summary>
        private static void FillCommonDrop(DropDown dd, List<string> catalogIds, (string Value, bool Mixed) common)
        {
            dd.Items.Clear();
            dd.Items.Add(new ListItem { Key = "", Text = "—" });
            foreach (var id in catalogIds.Where(id => !string.IsNullOrEmpty(id)))
                dd.Items.Add(new ListItem { Key = id, Text = id });
            if (common.Mixed)
            {
                dd.Items.Add(new ListItem { Key = MixedKey, Text = "(Mixed)" });
                dd.SelectedKey = MixedKey;
            }
            else
            {
                // A null common value is treated as "" and selects the "—" item.
                string v = common.Value ?? "";
                if (v != "" && !dd.Items.Any(it => it.Key == v))
                    dd.Items.Add(new ListItem { Key = v, Text = v });
                dd.SelectedKey = v;
            }
        }

        /// <summary>
        /// Used in confirmation prompts so an empty ID reads as "—" instead of blank quotes.
        /// </summary>
        private static string DisplayIdText(string key) => string.IsNullOrEmpty(key) ? "—" : key;

        /// <summary>
        /// Resize comes first because the grid rebuild reads Division and the common values can
        /// change once rows are added or removed.
        /// </summary>
        private void OnSbDivisionChanged()
        {
            if (_suppressSbEvents || _sbModel == null) return;
            _sbModel.Resize(GetSbDivision());
            RefreshSbGrid();
            RefreshSbCommonDropDowns();
        }

        private void OnSbCommonTypeChanged()
        {
            if (_suppressSbEvents || _sbModel == null || _sbCommonTypeDrop == null) return;
            string picked = _sbCommonTypeDrop.SelectedKey;
            // Picking "(Mixed)" itself, or a null key, leaves the model unchanged.
            if (picked == null || picked == MixedKey) return;   // (Mixed)表示中の選択は適用しない
            var common = _sbModel.GetCommonTypeId();
            // Re-selecting the current uniform value does nothing, which also absorbs change
            // events that repeat the same key.
            if (!common.isMixed && (common.value ?? "") == picked) return;   // 現在値と同じ：何もしない
            // Confirmation is requested only when spans disagree; a uniform value is overwritten
            // without asking.
            if (common.isMixed)
            {
                string current = _sbModel.DescribeTypeIds();
                // Topmost is lowered while the message box is open and restored after it closes,
                // so the dialog can appear above the form.
                Topmost = false;
                var res = MessageBox.Show(this, $"Type ID differs between spans ({current}).\nOverwrite all {_sbModel.Division} spans with '{DisplayIdText(picked)}'?", "Overwrite All Spans", MessageBoxButtons.OKCancel, MessageBoxType.Question);
                Topmost = true;
                // On cancel the dropdowns are refilled from the model, which puts the selection
                // back on "(Mixed)".
                if (res != DialogResult.Ok) { RefreshSbCommonDropDowns(); return; }
            }
            // The model is updated first, then both dropdowns and the grid are rebuilt from it.
            _sbModel.ApplyCommonTypeId(picked);
            RefreshSbCommonDropDowns();
            RefreshSbGrid();
            SetStatus($"Type ID applied to {_sbModel.Division} span(s).");
        }

        private void OnSbCommonSlabChanged()
        {
            if (_suppressSbEvents || _sbModel == null || _sbCommonSlabDrop == null) return;
            string picked = _sbCommonSlabDrop.SelectedKey;
            if (picked == null || picked == MixedKey) return;
            var common = _sbModel.GetCommonSlabTypeId();
            if (!common.isMixed && (common.value ?? "") == picked) return;
            // Slabs number one more than spans because the trailing row has its own slab; Division
            // 4 gives 5 slabs.
            int slabCount = _sbModel.Division + 1;
            if (common.isMixed)
            {
                string current = _sbModel.DescribeSlabTypeIds();
                Topmost = false;
                var res = MessageBox.Show(this, $"Slab Type ID differs between slabs ({current}).\nOverwrite all {slabCount} slabs with '{DisplayIdText(picked)}'?", "Overwrite All Slabs", MessageBoxButtons.OKCancel, MessageBoxType.Question);
                Topmost = true;
                if (res != DialogResult.Ok) { RefreshSbCommonDropDowns(); return; }
            }
            _sbModel.ApplyCommonSlabTypeId(picked);
            RefreshSbCommonDropDowns();
            RefreshSbGrid();
            SetStatus($"Slab Type ID applied to {slabCount} slab(s).");
        }

        /// <summary>Span Rows Expander の開閉に合わせてサイドバー幅を調整する: 展開時は拡大、折りたたみ時はユーザーが動かしていなければ元の位置へ戻す。</summary>
        private void OnSbSpanExpanderChanged()
        {
            if (_splitter == null || _sbSpanExpander == null) return;
            if (_sbSpanExpander.Expanded)
            {
                // 展開前のスプリッター位置を保持
                _splitterRestorePos = _splitter.Position;
                // Expanding resets _splitterUserMoved, so a collapse restores the remembered
                // position unless the splitter is moved again in between.
                _splitterUserMoved = false;
                // The sidebar is only widened, never narrowed, when expanding.
                if (_splitter.Position < SbExpandedSidebarWidth) SetSplitterPosition(SbExpandedSidebarWidth);
            }
            else if (!_splitterUserMoved)
                SetSplitterPosition(_splitterRestorePos);
        }

        private void SetSplitterPosition(int pos)
        {
            // Tracking is suppressed so this programmatic move is not counted as a user move;
            // finally resets the flag even if setting Position throws.
            _suppressSplitterTracking = true;
            try { _splitter.Position = pos; }
            finally { _suppressSplitterTracking = false; }
        }


        // ==================== Tertiary Beam UI Handlers ====================

        private LayoutSecondaryBeam ResolveParentSb(string parentKey)
        {
            // An empty key or missing layout list yields null, which callers treat as no parent.
            if (string.IsNullOrEmpty(parentKey) || _data?.Layout_SecondaryBeam == null) return null;
            // A beam matches by Instance_ID or by its "Floor|Area_Code|Direction" key, both
            // case-insensitive and in the formats used by RebuildTbParentSbDropDown; the first
            // match wins.
            return _data.Layout_SecondaryBeam.FirstOrDefault(sb => sb != null &&
                ((!string.IsNullOrEmpty(sb.Instance_ID) && string.Equals(sb.Instance_ID, parentKey, StringComparison.OrdinalIgnoreCase))
                 || string.Equals($"{sb.Floor}|{sb.Area_Code}|{sb.Direction}", parentKey, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Null or non-numeric keys give 0, which callers reject with their span &gt;= 1 checks.
        /// </summary>
        private static int ParseSpanKey(string key) => int.TryParse(key, out int n) ? n : 0;

        private void RebuildTbParentSbDropDown()
        {
            if (_tbParentSbDrop == null) return;
            _tbParentSbDrop.Items.Clear();
            if (_data?.Layout_SecondaryBeam != null)
            {
                // An empty floor selection disables the floor filter and lists every non-void
                // beam.
                string floor = _ddFloor.SelectedKey ?? "";
                foreach (var sb in _data.Layout_SecondaryBeam)
                {
                    if (sb == null || sb.Is_Void) continue;
                    if (!string.IsNullOrEmpty(floor) && !string.Equals(sb.Floor, floor, StringComparison.OrdinalIgnoreCase)) continue;
                    string label = $"{sb.Floor}: {sb.Area_Code} [{sb.Direction}] div{sb.Division}";
                    // Beams without an Instance_ID fall back to the composite key that
                    // ResolveParentSb also accepts.
                    string key = string.IsNullOrEmpty(sb.Instance_ID) ? $"{sb.Floor}|{sb.Area_Code}|{sb.Direction}" : sb.Instance_ID;
                    _tbParentSbDrop.Items.Add(new ListItem { Text = label, Key = key });
                }
            }
            if (_tbParentSbDrop.Items.Count > 0) _tbParentSbDrop.SelectedIndex = 0;
            // The cascade is called even when the list is empty, so the span list and everything
            // below it are cleared too.
            OnTbParentSbChanged();
        }

        private void OnTbParentSbChanged()
        {
            if (_tbParentSpanDrop == null) return;
            _tbParentSpanDrop.Items.Clear();
            LayoutSecondaryBeam parentSb = ResolveParentSb(_tbParentSbDrop?.SelectedKey);
            if (parentSb != null)
            {
                bool hasSpans = parentSb.Spans != null && parentSb.Spans.Count > 0;
                // With explicit spans, 1..Count are listed plus one extra entry; e.g. 3 spans give
                // 1 to 4, while no spans and Division 0 give just 1.
                int user = hasSpans ? parentSb.Spans.Count : Math.Max(1, parentSb.Division);
                for (int i = 1; i <= user; i++)
                    _tbParentSpanDrop.Items.Add(new ListItem { Text = i.ToString(), Key = i.ToString() });
                if (hasSpans) _tbParentSpanDrop.Items.Add(new ListItem { Text = (user + 1).ToString(), Key = (user + 1).ToString() });
            }
            if (_tbParentSpanDrop.Items.Count > 0) _tbParentSpanDrop.SelectedIndex = 0;
            OnTbParentSpanChanged();
        }

        private void OnTbParentSpanChanged()
        {
            if (_tbExistingDrop == null) return;
            _tbExistingDrop.Items.Clear();
            // "(New)" is always first; its "__NEW__" key is what OnTbExistingChanged checks for.
            _tbExistingDrop.Items.Add(new ListItem { Text = "(New)", Key = "__NEW__" });

            LayoutSecondaryBeam sb = ResolveParentSb(_tbParentSbDrop?.SelectedKey);
            int span = ParseSpanKey(_tbParentSpanDrop?.SelectedKey);
            if (sb != null && span >= 1)
            {
                if (_data?.Layout_TertiaryBeam != null)
                {
                    foreach (var t in _data.Layout_TertiaryBeam)
                    {
                        // Only beams under this parent and on the selected span are listed, void
                        // ones included with a "⌀ " prefix.
                        if (t == null || !IsTertiaryChildOf(t, sb) || t.Parent_Span_Index != span) continue;
                        string prefix = t.Is_Void ? "⌀ " : "";
                        _tbExistingDrop.Items.Add(new ListItem { Text = $"{prefix}[{t.Direction}] div{t.Division}", Key = t.Instance_ID });
                    }
                }
            }
            // Index 0 is always "(New)", so changing span never auto-selects an existing beam.
            _tbExistingDrop.SelectedIndex = 0;
            UpdateButtonStates();

            // The canvas strip and position label follow the same validity test as the list above.
            if (sb != null && span >= 1)
            {
                _canvas.SetTertiaryTargetStrip(sb, span);
                _lblPosition.Text = $"{FloorPrefix(sb.Floor)}{sb.Area_Code} [span {span}]";
            }
            else
            {
                _canvas.ClearTertiaryTargetStrip();
            }
        }

        private void OnTbExistingChanged()
        {
            if (_tbExistingDrop == null) return;
            string key = _tbExistingDrop.SelectedKey;
            // In Edit mode, choosing "(New)" or nothing also drops the selected layout item; in
            // Create mode only the canvas selection is cleared.
            if (key == "__NEW__" || string.IsNullOrEmpty(key))
            {
                if (_editorMode == EditorMode.Edit) _selectedLayoutItem = null;
                _canvas.SelectItem(null);
                UpdateButtonStates();
                return;
            }
            // Lookup is by exact, case-sensitive Instance_ID; an unknown key only refreshes the
            // buttons.
            LayoutTertiaryBeam target = _data?.Layout_TertiaryBeam?.FirstOrDefault(t => t.Instance_ID == key);
            if (target == null) { UpdateButtonStates(); return; }

            // Fields are loaded only in Edit mode; Create mode just highlights the beam on the
            // canvas.
            if (_editorMode == EditorMode.Edit)
            {
                _selectedLayoutItem = target;
                PopulateFieldsFromItem(target);
            }
            _canvas.SelectItem(target);
            UpdateButtonStates();
        }

        // ==================== 行モデル構築・リセット ====================

        private int GetTbDivision()
        {
            // A missing stepper counts as 1; the value is rounded and then clamped, e.g. 0.4
            // rounds to 0 and becomes 1.
            int v = (int)Math.Round(_tbDivisionStepper?.Value ?? 1);
            return v < 1 ? 1 : v;
        }

        private void ResetTbModelToDefaults()
        {
            // Defaults take the first ID from each catalog, or "" when a catalog is empty, and the
            // grid and dropdowns are then rebuilt from the new model.
            _tbModel = new DalviZo.Core.TertiaryBeamSpanModel(GetTbDivision(),
                GetSbCatalogIds().FirstOrDefault() ?? "",
                GetSlabCatalogIds().FirstOrDefault() ?? "");
            RefreshTbGrid();
            RefreshTbCommonDropDowns();
        }

        /// <summary>三次梁の行モデルが未生成なら既定値で作る。</summary>
        private void EnsureTbModel()
        {
            // Creates the model lazily so an existing model keeps its row edits.
            if (_tbModel == null) ResetTbModelToDefaults();
        }
    }
}
