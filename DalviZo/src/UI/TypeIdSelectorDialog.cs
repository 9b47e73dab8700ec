/*
 * Presents any sequence of catalog objects in a single-selection, read-only grid and returns the
 * chosen row's Type_ID as a string dialog result. The grid's columns are generated by reflection
 * from the public instance properties of the first item's runtime type, and they are added before
 * the data store is set. Double-click and OK both go through SelectCurrentTypeId, which reads the
 * Type_ID property of the selected row by reflection and closes the dialog with that value. Cancel
 * closes with null. When nothing valid is selected, a message box appears and the dialog stays
 * open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// Type_ID選択ダイアログ（v5.8.0）
    /// カテゴリーに応じたカタログデータを表示し、Type_IDを選択させる
    /// </summary>
    public class TypeIdSelectorDialog : Dialog<string>
    {
        private GridView _gridView;
        private string _selectedTypeId;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="categoryName">カテゴリー名（ダイアログタイトル用）</param>
        /// <param name="catalogItems">カタログアイテムのリスト</param>
        public TypeIdSelectorDialog(string categoryName, IEnumerable<object> catalogItems)
        {
            Title = $"Type_ID 選択 - {categoryName}";
            ClientSize = new Eto.Drawing.Size(600, 400);
            Resizable = true;

            InitializeUI(catalogItems);
        }

        private void InitializeUI(IEnumerable<object> catalogItems)
        {
            // GridView作成
            _gridView = new GridView
            {
                AllowMultipleSelection = false,
                ShowHeader = true,
                RowHeight = 24
            };

            // カラム追加
            foreach (var column in CreateColumns(catalogItems))
            {
                _gridView.Columns.Add(column);
            }

            // データバインド
            _gridView.DataStore = catalogItems;

            // ダブルクリックで選択
            _gridView.CellDoubleClick += (s, e) => SelectCurrentTypeId();

            // ボタン
            var okButton = new Button { Text = "OK" };
            // OK shares the double-click path, so pressing it with no row selected only shows a
            // warning and leaves the dialog open.
            okButton.Click += (s, e) => SelectCurrentTypeId();

            var cancelButton = new Button { Text = "Cancel" };
            // Cancel sets the dialog result to null, the same result as selecting a row whose
            // Type_ID value is null.
            cancelButton.Click += (s, e) => Close(null);

            // レイアウト
            Content = new TableLayout
            {
                Padding = 10,
                Spacing = new Eto.Drawing.Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(_gridView, true)),
                    new TableRow
                    {
                        ScaleHeight = false,
                        Cells =
                        {
                            new TableCell { ScaleWidth = true },
                            new TableCell(okButton, scaleWidth: false),
                            new TableCell(cancelButton, scaleWidth: false)
                        }
                    }
                }
            };

            DefaultButton = okButton;
            AbortButton = cancelButton;
        }

        /// <summary>
        /// リフレクションで動的にカラムを作成
        /// </summary>
        private List<GridColumn> CreateColumns(IEnumerable<object> catalogItems)
        {
            var columns = new List<GridColumn>();

            // A null or empty sequence produces no columns, so the grid shows nothing and OK can
            // only warn.
            if (catalogItems == null || !catalogItems.Any())
                return columns;

            // 最初の要素から型情報を取得
            var firstItem = catalogItems.First();
            // Only the first item's runtime type decides which columns exist.
            var type = firstItem.GetType();

            // 表示対象のプロパティを取得（Browsable属性を尊重）
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => {
                    // Properties marked Browsable(false) are hidden. Properties without the
                    // attribute, or with Browsable(true), get a column.
                    var browsable = (BrowsableAttribute)Attribute.GetCustomAttribute(p, typeof(BrowsableAttribute));
                    return browsable == null || browsable.Browsable;
                });

            foreach (var prop in properties)
            {
                var propCopy = prop; // クロージャー用にコピー
                // Each cell reads the property from its row by reflection and converts the value
                // with ToString, showing null as empty text. Columns are read-only, and the
                // Type_ID column is 100 pixels wide while every other column is 150.
                columns.Add(new GridColumn
                {
                    HeaderText = prop.Name,
                    DataCell = new TextBoxCell
                    {
                        Binding = Binding.Delegate<object, string>(r => propCopy.GetValue(r)?.ToString() ?? "")
                    },
                    Editable = false,
                    Width = prop.Name == "Type_ID" ? 100 : 150
                });
            }

            return columns;
        }

        /// <summary>
        /// 現在選択中のType_IDを保存して閉じる
        /// </summary>
        private void SelectCurrentTypeId()
        {
            // With no selection, the user is warned and the dialog stays open for another choice.
            if (_gridView.SelectedItem == null)
            {
                MessageBox.Show("Type_IDを選択してください。", MessageBoxType.Warning);
                return;
            }

            // Type_IDプロパティを取得（リフレクション）
            var selectedItem = _gridView.SelectedItem;
            // The property is looked up by exact name on the selected row's own runtime type, not
            // on the type that was used to build the columns.
            var typeIdProp = selectedItem.GetType().GetProperty("Type_ID");

            if (typeIdProp != null)
            {
                // If the property value is null, the dialog closes with a null result, just as
                // Cancel does.
                _selectedTypeId = typeIdProp.GetValue(selectedItem)?.ToString();
                Close(_selectedTypeId);
            }
            else
            {
                // If the selected row's type has no Type_ID property, the error is shown and the
                // dialog stays open, so the user can still cancel.
                MessageBox.Show("Type_IDプロパティが見つかりません。", MessageBoxType.Error);
            }
        }
    }
}
