/*
 * Shows a non-modal, always-on-top window listing the static LayoutEditorShortcuts.Rows in a
 * three-column, read-only grid. Rows flagged IsSection act as group headers: they are drawn bold
 * on a grey background and cannot stay selected. The _suppressSelection flag guards the selection
 * handler against the nested SelectionChanged that its own UnselectAll call can raise. The window
 * closes from its Close button or the H key.
 */
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Layout Editor のショートカット一覧を表示する軽量フォーム。
    ///
    /// 情報源は <see cref="LayoutEditorShortcuts.Rows"/> の静的データ。
    /// </summary>
    public class ShortcutListForm : Form
    {
        private readonly GridView _grid;
        /// <summary>
        /// Set to true only for the duration of the UnselectAll call in the selection handler.
        /// </summary>
        private bool _suppressSelection;

        public ShortcutListForm()
        {
            Title = "Shortcut List — Layout Editor";
            ClientSize = new Size(460, 520);
            Resizable = true;
            // Keeps the list above other windows while the user keeps working elsewhere.
            Topmost = true;

            // Created once and shared by every section cell, rather than allocated on each
            // formatting call.
            var sectionFont = new Font(SystemFont.Bold, 9f);

            _grid = new GridView
            {
                DataStore = LayoutEditorShortcuts.Rows,
                ShowHeader = true,
                AllowMultipleSelection = false,
            };

            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Operation",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<LayoutEditorShortcuts.Row, string>(r => r.Operation),
                },
                Editable = false,
                Width = 150,
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Shortcut",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<LayoutEditorShortcuts.Row, string>(r => r.Key),
                },
                Editable = false,
                Width = 100,
            });
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = "Description",
                DataCell = new TextBoxCell
                {
                    Binding = Binding.Property<LayoutEditorShortcuts.Row, string>(r => r.Description),
                },
                Editable = false,
                Width = 200,
            });

            // Runs for each cell as it is drawn. Only section rows are restyled; all other rows
            // keep the grid's default look.
            _grid.CellFormatting += (s, e) =>
            {
                if (e.Item is LayoutEditorShortcuts.Row row && row.IsSection)
                {
                    e.BackgroundColor = Colors.LightGrey;
                    e.Font = sectionFont;
                }
            };

            // Section 行の選択抑止。
            _grid.SelectionChanged += (s, e) =>
            {
                // Ignores the nested event raised while the handler itself is clearing the
                // selection.
                if (_suppressSelection) return;
                if (_grid.SelectedItem is LayoutEditorShortcuts.Row row && row.IsSection)
                {
                    _suppressSelection = true;
                    // UnselectAll can raise SelectionChanged again. The flag makes that nested
                    // call return at once, so clicking a section row simply leaves nothing
                    // selected.
                    _grid.UnselectAll();
                    _suppressSelection = false;
                }
            };

            var closeBtn = new Button { Text = "Close" };
            closeBtn.Click += (s, e) => Close();

            var buttonBar = new TableLayout
            {
                Padding = new Padding(8, 6),
                Spacing = new Size(6, 0),
            };
            // The empty Panel cell scales to take the free width, which pushes the Close button to
            // the right edge.
            buttonBar.Rows.Add(new TableRow(
                new TableCell(new Panel(), true),
                new TableCell(closeBtn, false)));

            var content = new TableLayout();
            // Only the grid row scales, so extra window height goes to the list while the button
            // bar keeps its height.
            content.Rows.Add(new TableRow(new TableCell(_grid)) { ScaleHeight = true });
            content.Rows.Add(buttonBar);
            Content = content;

            // H キーで閉じる
            KeyDown += (s, e) =>
            {
                if (e.Key == Keys.H)
                {
                    // The key is marked handled before the window closes, so it is not processed
                    // further.
                    e.Handled = true;
                    Close();
                }
            };
        }
    }
}
