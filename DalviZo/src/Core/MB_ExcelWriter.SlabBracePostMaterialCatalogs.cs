/*
 * Writes six record lists into worksheets of the same names in an already opened workbook, one
 * record per row. Each writer follows the same path: find the sheet by name, get its row
 * container, clear the old data rows, then build one row per record from row 2 down and append it.
 * Cell values are positional, so the order of the cell-building calls defines the column layout. A
 * null list, a missing sheet or missing sheet data leaves that sheet unchanged, while an empty
 * list still clears its old data rows. The methods share no state beyond the workbook part passed
 * in, so they can run in any order.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DalviZo.Core
{
    /// <summary>
    /// Excel入出力 - 既存Excelファイルへのデータ書き込み（OpenXML版）
    /// </summary>
    public partial class MB_ExcelWriter
    {
        #region 統合ビルダーへの書き込み

        /// <summary>
        /// Catalog_Slabシートに書き込み
        /// </summary>
        private static void WriteCatalog_Slab(WorkbookPart workbookPart, List<SlabCatalog> catalog)
        {
            // A null list returns before the sheet is touched, so its existing rows survive; an
            // empty list instead goes on to clear them and writes nothing.
            if (catalog == null) return;
            // Lookup is by sheet name; if the workbook has no sheet found under Catalog_Slab, the
            // method ends silently rather than creating one.
            Sheet sheet = GetSheet(workbookPart, "Catalog_Slab", null);
            if (sheet == null) return;
            
            // Rows are appended to this SheetData; without it there is nowhere to write, so the
            // method stops before clearing anything.
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            // データ行をクリア（ヘッダ行以外）
            ClearDataRows(sheetData);
            
            // Row 1 is left for the header, so data starts at 2; the nth item of the list
            // (counting from 1) lands on row n+1, e.g. three slabs fill rows 2, 3 and 4.
            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                // RowIndex comes from the counter, so row numbers follow list position and not any
                // rows that were in the sheet before.
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // The first call fills the first column, so inserting or reordering a call shifts
                // every later value one column over. Null strings become empty text cells instead
                // of being skipped, which keeps later columns aligned; the custom properties cell
                // is always last.
                row.Append(
                    CreateCell(item.Type_ID ?? ""),
                    CreateCell(item.Mark ?? ""),
                    CreateCell(item.Member_Type ?? ""),
                    CreateCell(item.Number_Of_Sections ?? ""),
                    CreateCell(item.Section_Profile_RC_Start ?? ""),
                    CreateCell(item.ShapeType_RC ?? ""),
                    CreateCell(item.Material_RC ?? ""),
                    CreateCell(item.Rebar_Top_Short ?? ""),
                    CreateCell(item.Rebar_Top_Long ?? ""),
                    CreateCell(item.Rebar_Bottom_Short ?? ""),
                    CreateCell(item.Rebar_Bottom_Long ?? ""),
                    CreateCell(item.Load_ID ?? ""),
                    CreateCell(item.Revit_Family ?? ""),
                    CreateCell(item.Revit_Family_Type ?? ""),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties)
                );
                
                // Runs only after every cell has been appended, so it sees the row's complete,
                // final set of cells.
                AssignCellReferences(row);
                // Rows go in in list order, keeping row indexes ascending within the sheet data.
                sheetData.AppendChild(row);
                // Incremented once per item, so no row number is skipped or reused.
                rowIndex++;
            }
        }

        /// <summary>
        /// Catalog_Braceシートに書き込み
        /// </summary>
        private static void WriteCatalog_Brace(WorkbookPart workbookPart, List<BraceCatalog> catalog)
        {
            // Same null-list guard as the slab writer: a null list clears nothing on
            // Catalog_Brace.
            if (catalog == null) return;
            Sheet sheet = GetSheet(workbookPart, "Catalog_Brace", null);
            if (sheet == null) return;
            
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            // Clearing comes before writing, so rows left from an earlier, longer list do not
            // linger below the new ones.
            ClearDataRows(sheetData);
            
            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // Steel, RC and W each get shape type, start profile, end profile and material in
                // that order. A_S through Weight_Per_M go through the nullable numeric builder
                // rather than the plain one, so absent values reach it as null instead of being
                // forced to a number. Moving any call changes the column of every field after it.
                row.Append(
                    CreateCell(item.Type_ID ?? ""),
                    CreateCell(item.Mark ?? ""),
                    CreateCell(item.Member_Type ?? ""),
                    CreateCell(item.Number_Of_Sections ?? ""),
                    CreateCell(item.ShapeType_S ?? ""),
                    CreateCell(item.Section_Profile_S_Start ?? ""),
                    CreateCell(item.Section_Profile_S_End ?? ""),
                    CreateCell(item.Material_S ?? ""),
                    CreateCell(item.ShapeType_RC ?? ""),
                    CreateCell(item.Section_Profile_RC_Start ?? ""),
                    CreateCell(item.Section_Profile_RC_End ?? ""),
                    CreateCell(item.Material_RC ?? ""),
                    CreateCell(item.Rebar_Main ?? ""),
                    CreateCell(item.Rebar_Tie ?? ""),
                    CreateCell(item.ShapeType_W ?? ""),
                    CreateCell(item.Section_Profile_W_Start ?? ""),
                    CreateCell(item.Section_Profile_W_End ?? ""),
                    CreateCell(item.Material_W ?? ""),
                    CreateCell(item.Revit_Family ?? ""),
                    CreateCell(item.Revit_Family_Type ?? ""),
                    CreateNullableNumericCell(item.A_S),
                    CreateNullableNumericCell(item.Ix_S),
                    CreateNullableNumericCell(item.Iy_S),
                    CreateNullableNumericCell(item.Zx_S),
                    CreateNullableNumericCell(item.Weight_Per_M),
                    CreateCell(item.Width_Thickness_Class ?? ""),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties)
                );
                
                // References are assigned on the finished row, then the row is appended, as in
                // every writer here.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Catalog_Postシートに書き込み
        /// </summary>
        private static void WriteCatalog_Post(WorkbookPart workbookPart, List<PostCatalog> catalog)
        {
            // A null list leaves the Catalog_Post sheet exactly as it was.
            if (catalog == null) return;
            Sheet sheet = GetSheet(workbookPart, "Catalog_Post", null);
            if (sheet == null) return;
            
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            ClearDataRows(sheetData);
            
            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // Each material group has a single start profile and no end profile, and rebar is
                // split into main X, main Y and hoop; counting the calls gives 26 cells per row,
                // the last being custom properties.
                row.Append(
                    CreateCell(item.Type_ID ?? ""),
                    CreateCell(item.Mark ?? ""),
                    CreateCell(item.Member_Type ?? ""),
                    CreateCell(item.Number_Of_Sections ?? ""),
                    CreateCell(item.ShapeType_S ?? ""),
                    CreateCell(item.Section_Profile_S_Start ?? ""),
                    CreateCell(item.Material_S ?? ""),
                    CreateCell(item.ShapeType_RC ?? ""),
                    CreateCell(item.Section_Profile_RC_Start ?? ""),
                    CreateCell(item.Material_RC ?? ""),
                    CreateCell(item.Rebar_Main_X ?? ""),
                    CreateCell(item.Rebar_Main_Y ?? ""),
                    CreateCell(item.Rebar_Hoop ?? ""),
                    CreateCell(item.ShapeType_W ?? ""),
                    CreateCell(item.Section_Profile_W_Start ?? ""),
                    CreateCell(item.Material_W ?? ""),
                    CreateCell(item.Revit_Family ?? ""),
                    CreateCell(item.Revit_Family_Type ?? ""),
                    CreateNullableNumericCell(item.A_S),
                    CreateNullableNumericCell(item.Ix_S),
                    CreateNullableNumericCell(item.Iy_S),
                    CreateNullableNumericCell(item.Zx_S),
                    CreateNullableNumericCell(item.Weight_Per_M),
                    CreateCell(item.Width_Thickness_Class ?? ""),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties)
                );
                
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Catalog_Materialシートに書き込み
        /// </summary>
        private static void WriteCatalog_Material(WorkbookPart workbookPart, List<MaterialCatalog> catalog)
        {
            // Null list returns early; an empty list still clears the sheet below.
            if (catalog == null) return;
            Sheet sheet = GetSheet(workbookPart, "Catalog_Material", null);
            if (sheet == null) return;
            
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            ClearDataRows(sheetData);
            
            uint rowIndex = 2;
            foreach (var item in catalog)
            {
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // Density and CO2_Factor are passed to the plain numeric builder, while E_Modulus,
                // G_Modulus and Poisson_Ratio go to the nullable one, so only those three can
                // reach it as absent values; the row has 11 cells.
                row.Append(
                    CreateCell(item.Material_ID ?? ""),
                    CreateCell(item.Category ?? ""),
                    CreateNumericCell(item.Density),
                    CreateNumericCell(item.CO2_Factor),
                    CreateCell(item.Unit ?? ""),
                    CreateNullableNumericCell(item.E_Modulus),
                    CreateNullableNumericCell(item.G_Modulus),
                    CreateNullableNumericCell(item.Poisson_Ratio),
                    CreateCell(item.Standard ?? ""),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties)
                );
                
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Layout_Columnシートに書き込み
        /// </summary>
        private static void WriteLayoutColumn(WorkbookPart workbookPart, List<LayoutColumn> columns)
        {
            // A null column list leaves Layout_Column untouched.
            if (columns == null) return;
            Sheet sheet = GetSheet(workbookPart, "Layout_Column", null);
            if (sheet == null) return;
            
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            // Old column rows are removed before new ones are written from row 2.
            ClearDataRows(sheetData);
            
            uint rowIndex = 2;
            foreach (var item in columns)
            {
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // The five end-condition cells come after the custom properties cell, so they sit
                // to its right. The two joint columns default to "Rigid" when null, while the
                // three release codes default to empty text, so a record without joint data reads
                // as rigidly jointed in the sheet.
                row.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Grid_Intersection),
                    CreateCell(item.Type_ID),
                    CreateCell(item.Column_Base_Type ?? ""),
                    CreateNumericCell(item.Rotation),
                    CreateNumericCell(item.Offset_X),
                    CreateNumericCell(item.Offset_Y),
                    CreateNumericCell(item.Offset_Base),
                    CreateNumericCell(item.Offset_Top),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties),

                    // 端部条件列
                    CreateCell(item.Restraint_Code ?? ""),
                    CreateCell(item.Column_Base_Joint ?? "Rigid"),
                    CreateCell(item.Base_End_Release_Code ?? ""),
                    CreateCell(item.Column_Top_Joint ?? "Rigid"),
                    CreateCell(item.Top_End_Release_Code ?? "")
                );
                
                // Called once the row holds all 18 cells, before the row joins the sheet.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Layout_MainBeamシートに書き込み
        /// </summary>
        private static void WriteLayoutMainBeam(WorkbookPart workbookPart, List<LayoutMainBeam> beams)
        {
            // A null beam list leaves Layout_MainBeam untouched.
            if (beams == null) return;
            Sheet sheet = GetSheet(workbookPart, "Layout_MainBeam", null);
            if (sheet == null) return;
            
            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            
            // Existing beam data rows are cleared first, so the sheet ends up holding exactly the
            // rows of this list.
            ClearDataRows(sheetData);
            
            uint rowIndex = 2;
            foreach (var item in beams)
            {
                Row row = new Row { RowIndex = (UInt32Value)rowIndex };
                
                // Offsets go start X, Y, Z then end X, Y, Z. A null Justification is written as
                // "Top" and null start or end joints as "Rigid", while the two release codes at
                // the end fall back to empty text.
                row.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Start_Grid),
                    CreateCell(item.End_Grid),
                    CreateCell(item.Type_ID),
                    CreateNumericCell(item.Offset_Start_X),
                    CreateNumericCell(item.Offset_Start_Y),
                    CreateNumericCell(item.Offset_Start_Z),
                    CreateNumericCell(item.Offset_End_X),
                    CreateNumericCell(item.Offset_End_Y),
                    CreateNumericCell(item.Offset_End_Z),
                    CreateNumericCell(item.Rotation),
                    CreateCell(item.Justification ?? "Top"),
                    CreateCell(item.Joint_Start ?? "Rigid"),
                    CreateCell(item.Joint_End ?? "Rigid"),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties),

                    // 端部接続条件列（代表コード2列）
                    CreateCell(item.End_Release_Start_Code ?? ""),
                    CreateCell(item.End_Release_End_Code ?? "")
                );
                
                // The row is complete here, with 20 cells, so references cover every cell.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                // Advances the row number so the next beam lands on the following row.
                rowIndex++;
            }
        }

        #endregion
    }
}
