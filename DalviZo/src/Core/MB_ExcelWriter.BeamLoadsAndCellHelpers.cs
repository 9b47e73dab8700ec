/*
 * Replaces the data rows of four load-related worksheets in an open workbook with rows built from
 * in-memory lists, and supplies the shared cell helpers they use. Each writer works in the same
 * order: find the sheet by name, fetch its SheetData, drop every row after the first (the header),
 * then append one row per item starting at row 2. Cells are created in column order without
 * references. AssignCellReferences stamps A1-style references only once a row is complete, so each
 * column letter comes from the cell's position in the row. A null list, a missing sheet or missing
 * SheetData leaves the sheet untouched.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Writes data back to the Excel workbook.
    /// </summary>
    public partial class MB_ExcelWriter
    {
        /// <summary>梁スパン集中荷重データを書き込む</summary>
        private static void WriteLayoutBeamPointLoad(WorkbookPart workbookPart, System.Collections.Generic.List<DalviZo.Data.LayoutBeamPointLoad> items)
        {
            // A null list returns before anything is cleared, so the existing rows survive; an
            // empty list instead clears the sheet down to its header.
            if (items == null) return;
            var sheet = GetSheet(workbookPart, "Layout_BeamPointLoad");
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);
            // Row 1 holds the header kept by ClearDataRows, so data rows are numbered from 2.
            uint r = 2;
            foreach (var item in items)
            {
                var row = new Row { RowIndex = r };
                row.Append(CreateCell(item.Instance_ID ?? ""));
                row.Append(CreateCell(item.Floor));
                // A missing parent type is written as "MainBeam" rather than left blank.
                row.Append(CreateCell(item.Parent_Member_Type ?? "MainBeam"));
                // With no span index the column still gets an empty text cell, so later columns
                // keep their positions; Position therefore always lands in column H.
                row.Append(item.Parent_Span_Index.HasValue ? CreateNumericCell(item.Parent_Span_Index.Value) : CreateCell(""));
                row.Append(CreateCell(item.Start_Grid ?? ""));
                row.Append(CreateCell(item.End_Grid ?? ""));
                row.Append(CreateCell(item.Load_ID ?? ""));
                row.Append(CreateNumericCell(item.Position));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                
                // References must be assigned after every cell is appended, because each letter is
                // taken from the cell's position in the row.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                r++;
            }
        }

        /// <summary>梁スパン線荷重データを書き込む</summary>
        private static void WriteLayoutBeamLineLoad(WorkbookPart workbookPart, System.Collections.Generic.List<DalviZo.Data.LayoutBeamLineLoad> items)
        {
            if (items == null) return;
            var sheet = GetSheet(workbookPart, "Layout_BeamLineLoad");
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);
            uint r = 2;
            foreach (var item in items)
            {
                var row = new Row { RowIndex = r };
                row.Append(CreateCell(item.Instance_ID ?? ""));
                row.Append(CreateCell(item.Floor));
                row.Append(CreateCell(item.Parent_Member_Type ?? "MainBeam"));
                row.Append(item.Parent_Span_Index.HasValue ? CreateNumericCell(item.Parent_Span_Index.Value) : CreateCell(""));
                row.Append(CreateCell(item.Start_Grid ?? ""));
                row.Append(CreateCell(item.End_Grid ?? ""));
                row.Append(CreateCell(item.Load_ID ?? ""));
                // The layout matches the point-load sheet except that the single Position column
                // becomes Range_Start and Range_End in columns H and I, which shifts Notes and
                // CustomProperties to J and K.
                row.Append(CreateNumericCell(item.Range_Start));
                row.Append(CreateNumericCell(item.Range_End));
                row.Append(CreateCell(item.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(item.CustomProperties));
                
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                r++;
            }
        }

        /// <summary>
        /// Writes one row per snow zone to "SnowLoad_Setting", using the same clear-then-append
        /// steps as the beam-load writers.
        /// </summary>
        private static void WriteSnowLoadSettings(WorkbookPart workbookPart, List<SnowLoadSetting> list)
        {
            if (list == null) return;
            var sheet = GetSheet(workbookPart, "SnowLoad_Setting");
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);
            uint r = 2;
            foreach (var item in list)
            {
                var row = new Row { RowIndex = r };
                // Nine columns, A to I; unlike the beam-load sheets there is no CustomProperties
                // column.
                row.Append(CreateCell(item.Zone_ID ?? ""));
                row.Append(CreateCell(item.Description ?? ""));
                row.Append(CreateNumericCell(item.Ground_Depth_cm));
                row.Append(CreateNumericCell(item.Unit_Load));
                row.Append(CreateNumericCell(item.Reduction_Factor));
                row.Append(CreateNumericCell(item.Snow_Load_kPa));
                row.Append(CreateNumericCell(item.Ground_Load_kPa));
                row.Append(CreateCell(item.Load_Case_Name ?? ""));
                row.Append(CreateCell(item.Notes ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                r++;
            }
        }

        /// <summary>
        /// Writes load combination rows to "LoadCombination_Setting"; only the header row is kept
        /// before the items are appended.
        /// </summary>
        private static void WriteLoadCombinations(WorkbookPart workbookPart, List<LoadCombinationSetting> list)
        {
            if (list == null) return;
            var sheet = GetSheet(workbookPart, "LoadCombination_Setting");
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);
            uint r = 2;
            foreach (var item in list)
            {
                // Each item becomes its own row holding one Case_Name and Factor; a missing
                // Combo_Type is written as "Linear Add".
                var row = new Row { RowIndex = r };
                row.Append(CreateCell(item.Combo_ID ?? ""));
                row.Append(CreateCell(item.Name ?? ""));
                row.Append(CreateCell(item.Combo_Type ?? "Linear Add"));
                row.Append(CreateCell(item.Case_Name ?? ""));
                row.Append(CreateNumericCell(item.Factor));
                row.Append(CreateCell(item.Notes ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                r++;
            }
        }
        /// <summary>
        /// Returns null when neither name matches; the writers in this file pass only the current
        /// name.
        /// </summary>
        private static Sheet GetSheet(WorkbookPart workbookPart, string sheetName, string legacyFallback = null)
        {
            // The name comparison is exact and case-sensitive; the legacy name is tried only when
            // the current name finds nothing.
            var sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == sheetName);

            // フォールバック: 旧名でも検索
            if (sheet == null && legacyFallback != null)
            {
                sheet = workbookPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == legacyFallback);
            }

            return sheet;
        }

        private static Cell CreateNullableNumericCell(double? value)
        {
            // A null value yields an empty inline-string cell, unlike the nullable
            // CreateNumericCell overload, which yields a String-typed cell with an empty value.
            if (value == null) return CreateCell("");
            return CreateNumericCell(value.Value);
        }
        private static Cell CreateBooleanCell(bool value)
        {
            var cell = new Cell { DataType = CellValues.Boolean };
            // SpreadsheetML stores booleans as "1" or "0", not as "true" or "false".
            cell.CellValue = new CellValue(value ? "1" : "0");
            return cell;
        }

        /// <summary>
        /// CustomProperties 辞書を JSON 文字列に変換して CreateCell で返す共通ヘルパー。
        /// 空または未設定の場合は空文字列セルを返す。
        /// </summary>
        private static Cell CreateCustomPropertiesCell(Dictionary<string, object> props)
        {
            if (props == null || props.Count == 0) return CreateCell("");
            try
            {
                var opts = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                return CreateCell(JsonSerializer.Serialize(props, opts));
            }
            catch { return CreateCell(""); }
        }

        private static SheetData GetSheetData(WorkbookPart workbookPart, Sheet sheet)
        {
            if (sheet == null) return null;
            // sheet.Id is the relationship id that links the Sheet entry in the workbook to its
            // WorksheetPart.
            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id);
            return worksheetPart.Worksheet.GetFirstChild<SheetData>();
        }

        private static void ClearDataRows(SheetData sheetData)
        {
            if (sheetData == null) return;
            // The header is taken by position as the first Row element, not by its RowIndex; the
            // rows are copied into a list first so the collection is not modified while it is
            // enumerated.
            var rows = sheetData.Elements<Row>().Skip(1).ToList();
            foreach (var r in rows)
                sheetData.RemoveChild(r);
        }

        private static Cell CreateCell(string value)
        {
            // Inline strings keep the text inside the cell itself, so no shared-string table needs
            // updating; null becomes empty text.
            return new Cell
            {
                DataType = CellValues.InlineString,
                InlineString = new InlineString(new Text(value ?? ""))
            };
        }

        private static Cell CreateNumericCell(double value)
        {
            return new Cell
            {
                CellValue = new CellValue(value.ToString(CultureInfo.InvariantCulture)),
                DataType = CellValues.Number
            };
        }

        // Nullable<double> 用オーバーロード
        private static Cell CreateNumericCell(double? value)
        {
            if (value == null)
                return new Cell { DataType = CellValues.String, CellValue = new CellValue("") };
            return CreateNumericCell(value.Value);
        }

        /// <summary>0 始まりのインデックスから Excel 列文字 (A, B, …, AA …) を返す</summary>
        private static string GetColumnLetter(int zeroBasedIndex)
        {
            // Indexes 0 to 25 map straight to A to Z.
            if (zeroBasedIndex < 26) return "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[zeroBasedIndex].ToString();
            // For two letters with index 27, first = 27 / 26 - 1 = 0 and second = 1, giving "AB";
            // index 26 gives "AA". Only two letters are built, so the index must stay below 702,
            // since "ZZ" is 701.
            int first = zeroBasedIndex / 26 - 1;
            int second = zeroBasedIndex % 26;
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[first].ToString() + "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[second].ToString();
        }

        /// <summary>
        /// 行内の全セルに CellReference (A1 形式) を付与する。
        /// </summary>
        private static void AssignCellReferences(Row row)
        {
            // A row without a RowIndex is referenced as row 1.
            uint rowIndex = (uint)(row.RowIndex ?? 1u);
            int cellIndex = 0;
            // Cells are lettered from A in order, so a row must have no gaps: a cell meant for
            // column C has to be the row's third cell.
            foreach (var cell in row.Elements<Cell>())
            {
                cell.CellReference = $"{GetColumnLetter(cellIndex)}{rowIndex}";
                cellIndex++;
            }
        }
    }
}
