/*
 * Writes the model's connection and load catalogs, plan and global settings, grid lines, grid node
 * offsets and levels into named worksheets of a workbook that is already open. Each writer finds
 * its sheet by name, sometimes with a second fallback name, gets its SheetData, clears the
 * existing data rows and appends new rows from row 2 onward. Cells come from the shared
 * CreateCell, CreateNumericCell, CreateBooleanCell and CreateCustomPropertiesCell helpers, and
 * AssignCellReferences is called on each row before it is appended. Apart from Grid_Nodes, a null
 * input, a missing sheet or missing sheet data makes a writer return before clearing, so the old
 * rows stay, while an empty list clears them. Only Grid_Nodes can create its sheet, through
 * GetOrCreateSheet, and only when it has rows to write.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
namespace DalviZo.Core
{
    /// <summary>
    /// Excel (.xlsx) ライター
    /// EOJ向けExcelファイルを生成する
    /// </summary>
    public partial class MB_ExcelWriter
    {
        #region Catalog_Connection

        /// <summary>
        /// Writes one row per connection catalog entry: eight text columns, with null fields
        /// written as empty strings, followed by a CustomProperties cell as the ninth column.
        /// </summary>
        private static void WriteCatalogConnection(WorkbookPart workbookPart, List<ConnectionCatalog> catalog)
        {
            // A null list leaves the sheet untouched, whereas an empty list still reaches
            // ClearDataRows and empties the data rows.
            if (catalog == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Catalog_Connection", null);
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            // Data starts at row 2 and row 1 is never written here; entries are laid out in list
            // order with no sorting, so with three entries the rows are 2, 3 and 4.
            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(item.Type_ID ?? ""));
                row.Append(CreateCell(item.Member_Type ?? ""));
                row.Append(CreateCell(item.Revit_Family ?? ""));
                row.Append(CreateCell(item.Revit_Family_Type ?? ""));
                row.Append(CreateCell(item.Connection_Type ?? ""));
                row.Append(CreateCell(item.Bolt_Grade ?? ""));
                row.Append(CreateCell(item.Weld_Type ?? ""));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                // Runs after all cells are appended, so the references it assigns match the final
                // column order of the row.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion

        #region Catalog_WallLoad

        /// <summary>
        /// Same layout as the connection catalog, but the two per-area load values go in as numeric
        /// cells, which gives six columns in total.
        /// </summary>
        private static void WriteCatalogWallLoad(WorkbookPart workbookPart, List<WallLoadCatalog> catalog)
        {
            if (catalog == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Catalog_WallLoad", null);
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(item.Load_ID ?? ""));
                row.Append(CreateCell(item.Description ?? ""));
                row.Append(CreateNumericCell(item.DL_Area));
                row.Append(CreateNumericCell(item.LL_Area));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion

        #region Catalog_PointLoad

        /// <summary>
        /// Point load catalog rows carry P_Dead and P_Live as numeric cells between the description
        /// and the notes.
        /// </summary>
        private static void WriteCatalogPointLoad(WorkbookPart workbookPart, List<PointLoadCatalog> catalog)
        {
            if (catalog == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Catalog_PointLoad", null);
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(item.Load_ID ?? ""));
                row.Append(CreateCell(item.Description ?? ""));
                row.Append(CreateNumericCell(item.P_Dead));
                row.Append(CreateNumericCell(item.P_Live));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion

        #region Catalog_LineLoad

        /// <summary>
        /// Line load catalog rows carry W_Dead and W_Live as numeric cells between the description
        /// and the notes.
        /// </summary>
        private static void WriteCatalogLineLoad(WorkbookPart workbookPart, List<LineLoadCatalog> catalog)
        {
            if (catalog == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Catalog_LineLoad", null);
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(item.Load_ID ?? ""));
                row.Append(CreateCell(item.Description ?? ""));
                row.Append(CreateNumericCell(item.W_Dead));
                row.Append(CreateNumericCell(item.W_Live));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion

        #region Structural_Plan

        /// <summary>
        /// Writes the plan drawing settings as a fixed list of parameter rows with four columns
        /// (name, value, unit, note) rather than one row per list item.
        /// </summary>
        private static void WriteStructuralPlan(WorkbookPart workbookPart, StructuralPlanSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Structural_Plan", null);
            if (sheet == null)
            {
                return;
            }

            // The local EmitRow below captures sheetData; it is declared before the null check but
            // only called after it, which is why it uses the null-forgiving operator.
            var sheetData = GetSheetData(workbookPart, sheet);
            // PR59: Single-point Helper to unify input (decimal/bool), unit, and note. ParameterMetadata
            // overrides defaults at write time so extension parameters round-trip without code-wide edits.
            void EmitRow(uint idx, string parameter, double value, string unitDefault, string descriptionDefault)
            {
                string unit = unitDefault;
                string note = descriptionDefault;
                // Metadata entries override unit and note separately, and a null or empty override
                // keeps the default, so an entry of ("pt", "") for Text_Height_Grid gives unit
                // "pt" while keeping the note 通り芯文字サイズ.
                if (settings.ParameterMetadata != null
                    && settings.ParameterMetadata.TryGetValue(parameter, out var meta))
                {
                    if (!string.IsNullOrEmpty(meta.Item1)) unit = meta.Item1;
                    if (!string.IsNullOrEmpty(meta.Item2)) note = meta.Item2!;
                }
                var row = new Row { RowIndex = idx };
                row.Append(CreateCell(parameter));
                row.Append(CreateNumericCell(value));
                row.Append(CreateCell(unit));
                row.Append(CreateCell(note));
                AssignCellReferences(row);
                sheetData!.AppendChild(row);
            }
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            // r++ passes the current row and then increments, so the 27 parameters fill rows 2
            // through 28 in the order listed; reordering these calls reorders the sheet.
            uint r = 2;
            EmitRow(r++, "Text_Height_Grid",       settings.Text_Height_Grid,       "mm",   "通り芯文字サイズ");
            EmitRow(r++, "Text_Height_Member",     settings.Text_Height_Member,     "mm",   "部材文字サイズ");
            EmitRow(r++, "Text_Offset_Beam",       settings.Text_Offset_Beam,       "mm",   "梁TypeID垂直オフセット距離");
            EmitRow(r++, "Line_Weight_Grid",       settings.Line_Weight_Grid,       "mm",   "通り芯線太さ");
            EmitRow(r++, "Line_Weight_Column",     settings.Line_Weight_Column,     "mm",   "柱線太さ");
            EmitRow(r++, "Line_Weight_Beam",       settings.Line_Weight_Beam,       "mm",   "梁線太さ");
            EmitRow(r++, "Line_Weight_Brace",      settings.Line_Weight_Brace,      "mm",   "ブレース線太さ");
            EmitRow(r++, "Line_Weight_Slab",       settings.Line_Weight_Slab,       "mm",   "スラブ線太さ");
            EmitRow(r++, "Dimension_Text_Height",  settings.Dimension_Text_Height,  "mm",   "寸法値テキスト高さ");
            EmitRow(r++, "Dimension_Arrow_Size",   settings.Dimension_Arrow_Size,   "mm",   "矢印サイズ");
            EmitRow(r++, "Dimension_Extension",    settings.Dimension_Extension,    "mm",   "寸法補助線の延長");
            EmitRow(r++, "Dimension_Offset",       settings.Dimension_Offset,       "mm",   "寸法線とオブジェクト間の距離");
            EmitRow(r++, "Brace_Line_Offset",      settings.Brace_Line_Offset,      "mm",   "ブレース線分オフセット距離");
            EmitRow(r++, "Grid_Extension_Start",   settings.Grid_Extension_Start,   "mm",   "グリッド線始端延長距離");
            EmitRow(r++, "Grid_Extension_End",     settings.Grid_Extension_End,     "mm",   "グリッド線終端延長距離");
            EmitRow(r++, "Grid_Balloon_Offset_Base", settings.Grid_Balloon_Offset_Base, "mm", "バルーンオフセット基準値");
            EmitRow(r++, "Dimension_Gap_Y1",       settings.Dimension_Gap_Y1,       "mm",   "Y方向寸法線1段目ギャップ");
            EmitRow(r++, "Dimension_Gap_Y2",       settings.Dimension_Gap_Y2,       "mm",   "Y方向寸法線2段目ギャップ");
            EmitRow(r++, "Dimension_Gap_X1",       settings.Dimension_Gap_X1,       "mm",   "X方向寸法線1段目ギャップ");
            EmitRow(r++, "Dimension_Gap_X2",       settings.Dimension_Gap_X2,       "mm",   "X方向寸法線2段目ギャップ");
            EmitRow(r++, "Dimension_Base_Offset_Y", settings.Dimension_Base_Offset_Y, "mm",   "Y方向寸法線基準オフセット");
            EmitRow(r++, "Dimension_Base_Offset_X", settings.Dimension_Base_Offset_X, "mm",   "X方向寸法線基準オフセット");
            EmitRow(r++, "Label_Offset_Column",    settings.Label_Offset_Column,    "mm",   "柱ラベルY方向オフセット");
            EmitRow(r++, "Post_Display_Tolerance", settings.Post_Display_Tolerance,"mm",   "間柱表示許容値（軸組図）");
            EmitRow(r++, "GL_Level",               settings.GL_Level,               "mm",   "GLレベル（基準高さ）");
            // The only boolean setting is stored as a number, 1.0 for true and 0.0 for false, and
            // labelled with unit "bool" so it fits the numeric value column.
            EmitRow(r++, "Brace_Snap_To_Beam_Center", settings.Brace_Snap_To_Beam_Center ? 1.0 : 0.0, "bool", "ブレース端部を大梁断面中心に自動移動");
            EmitRow(r++, "Brace_Cutback",          settings.Brace_Cutback,          "mm",   "ブレースカットバック寸法（軸組図）");
        }
        #endregion

        #region Global_Settings

        /// <summary>
        /// Writes the global settings as rows of parameter name, value cell and note; Emit takes a
        /// prebuilt cell so numeric and text values can share one column.
        /// </summary>
        private static void WriteGlobal(WorkbookPart workbookPart, GlobalSettings global)
        {
            if (global == null)
            {
                return;
            }

            // "Global_Settings" first, falls back to legacy "Global".
            var sheet = GetSheet(workbookPart, "Global_Settings", "Global");
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            // Captures sheetData and relies on every call coming after the null check further
            // down.
            void Emit(uint idx, string param, Cell valueCell, string note)
            {
                var row = new Row { RowIndex = idx };
                row.Append(CreateCell(param));
                row.Append(valueCell);
                row.Append(CreateCell(note));
                AssignCellReferences(row);
                sheetData!.AppendChild(row);
            }
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint r = 2;
            Emit(r++, "Origin_X",        CreateNumericCell(global.Origin_X),       "Grid origin X offset (mm)");
            Emit(r++, "Origin_Y",        CreateNumericCell(global.Origin_Y),       "Grid origin Y offset (mm)");
            // A null UnitSystem is written as "metric" and a null North_Direction as "Y+", so
            // these cells are never left empty.
            Emit(r++, "UnitSystem",      CreateCell(global.UnitSystem ?? "metric"), "Unit system: metric (mm) or imperial (inch)");
            Emit(r++, "Origin_Z",        CreateNumericCell(global.Origin_Z),       "GL の Rhino Z 座標（情報保持のみ）");
            Emit(r++, "North_Direction", CreateCell(global.North_Direction ?? "Y+"), "\"Y+\" / \"Y-\" / \"X+\" / \"X-\"（情報保持のみ）");
            Emit(r++, "True_North_Angle",CreateNumericCell(global.True_North_Angle),"真北偏角（情報保持のみ）");
        }
        #endregion

        #region Grid_Line

        /// <summary>
        /// Writes one row per grid line with axis, label and span, and uses the "Grids" sheet when
        /// no "Grid_Line" sheet is found.
        /// </summary>
        private static void WriteGrids(WorkbookPart workbookPart, List<GridLine> grids)
        {
            if (grids == null)
            {
                return;
            }

            var sheet = GetSheet(workbookPart, "Grid_Line", "Grids");
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var grid in grids)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(grid.Axis));
                row.Append(CreateCell(grid.Label));
                row.Append(CreateNumericCell(grid.Span));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion

        #region Grid_Nodes (sheet 6)

        /// <summary>
        /// 個別通芯ノードオフセット書き出し。Offset_X または Offset_Y が非ゼロのノードだけ書き出す
        /// （空シートを作らないため）。
        /// </summary>
        private static void WriteGridNodes(WorkbookPart workbookPart, List<GridNode> nodes)
        {
            // A null list counts as empty, and null nodes are dropped along with nodes whose
            // offsets are both exactly zero; a node at (0, 150) is kept and one at (0, 0) is left
            // out.
            var nonZero = (nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                .ToList();
            if (nonZero.Count == 0)
            {
                // 全ゼロなら、シート自体は削除せずにデータ行だけクリアする
                // （他シートからの参照が壊れることを避ける）。
                var existing = GetSheet(workbookPart, "Grid_Nodes", null);
                // Clears only if the sheet already exists, so a workbook without Grid_Nodes does
                // not get an empty sheet added.
                if (existing != null) ClearDataRows(GetSheetData(workbookPart, existing));
                return;
            }

            // Reached only when at least one node has an offset; the header names passed here are
            // used only if the sheet has to be created.
            var sheet = GetOrCreateSheet(workbookPart, "Grid_Nodes", "X_Label", "Y_Label", "Offset_X", "Offset_Y", "Notes");
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            // Rows follow the filtered order, so skipped zero-offset nodes leave no gaps in the
            // row numbers.
            foreach (var node in nonZero)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(node.X_Label ?? ""));
                row.Append(CreateCell(node.Y_Label ?? ""));
                row.Append(CreateNumericCell(node.Offset_X));
                row.Append(CreateNumericCell(node.Offset_Y));
                row.Append(CreateCell(node.Notes ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// 既存シートが無い場合はヘッダー付きで新規作成して返す。EmptyTemplate.xlsx には
        /// Grid_Nodes / Grid_Line_Definitions を含む 9 シート分のひな形が既にあるため、
        /// 通常は既存シートが見つかる。テスト時のクリーンブックなど見つからない場合のフォールバック。
        /// </summary>
        private static Sheet GetOrCreateSheet(WorkbookPart workbookPart, string sheetName, params string[] headers)
        {
            // An existing sheet is returned unchanged and the headers are ignored, so its header
            // row is neither checked nor rewritten.
            var existing = GetSheet(workbookPart, sheetName, null);
            if (existing != null) return existing;

            // Makes a new worksheet part whose SheetData starts with just the header row at row 1,
            // so later writers can add data from row 2.
            var newPart = workbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            newPart.Worksheet = new Worksheet(sheetData);

            var headerRow = new Row { RowIndex = 1 };
            foreach (var h in headers) headerRow.Append(CreateCell(h));
            AssignCellReferences(headerRow);
            sheetData.AppendChild(headerRow);

            // Adds the Sheets collection if the workbook lacks one, so the new sheet always has a
            // parent.
            var sheets = workbookPart.Workbook.GetFirstChild<Sheets>();
            if (sheets == null)
            {
                sheets = new Sheets();
                workbookPart.Workbook.AppendChild(sheets);
            }
            // Picks one more than the highest existing SheetId so it cannot clash; with IDs 1, 2
            // and 5 the new sheet gets 6, and with no sheets it gets 1.
            uint sheetId = 1;
            foreach (var s in sheets.Elements<Sheet>())
                if (s.SheetId != null && s.SheetId.Value >= sheetId) sheetId = s.SheetId.Value + 1;

            // Id is the relationship ID that links the sheet entry to its worksheet part; the
            // sheet is appended after all existing tabs.
            var newSheet = new Sheet
            {
                Id = workbookPart.GetIdOfPart(newPart),
                SheetId = sheetId,
                Name = sheetName
            };
            sheets.Append(newSheet);
            return newSheet;
        }
        #endregion

        #region Levels

        /// <summary>
        /// Writes one row per level with name, label, three numeric offsets, level type and two
        /// boolean flags.
        /// </summary>
        private static void WriteLevels(WorkbookPart workbookPart, List<Level> levels)
        {
            if (levels == null)
            {
                return;
            }
            var sheet = GetSheet(workbookPart, "Levels", null);
            if (sheet == null)
            {
                return;
            }

            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                return;
            }

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var level in levels)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(level.Name));
                row.Append(CreateCell(level.Label));
                row.Append(CreateNumericCell(level.Height));
                row.Append(CreateNumericCell(level.Top_of_Beam_Offset));
                row.Append(CreateNumericCell(level.SL_Offset));
                // null → "Standard" 確定（EOJ Schema xs:enum 制約）
                row.Append(CreateCell(level.Level_Type ?? "Standard"));
                // The two flags go through CreateBooleanCell, unlike the plan setting that encodes
                // its boolean as 1.0 or 0.0.
                row.Append(CreateBooleanCell(level.Is_GL));
                row.Append(CreateBooleanCell(level.Slab_On_Beam));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
        #endregion
    }
}
