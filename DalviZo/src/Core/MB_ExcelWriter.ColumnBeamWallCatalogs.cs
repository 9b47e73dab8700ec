/*
 * Copies four typed catalog lists (columns, main beams, secondary beams and walls) onto their own
 * named worksheets in an OpenXML workbook. Each method takes the same path: check the list, find
 * the sheet by name, get its SheetData, clear the existing data rows, then append one row per
 * record from row 2 downward. A null list, missing sheet or missing SheetData ends the method
 * before ClearDataRows runs, so that sheet keeps its old contents. Each method works only from its
 * arguments and a local row counter, so they can be called in any order.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace DalviZo.Core
{
    public partial class MB_ExcelWriter
    {
  
        /// <summary>  
        /// 列カタログを書き込む  
        /// </summary>  
        private static void WriteCatalog_Column(WorkbookPart workbookPart, List<ColumnCatalog> catalog)
        {
            // A null list is only logged through Debug.WriteLine, which produces output only in
            // debug builds, and the caller gets no signal that the sheet was skipped. An empty
            // list is not caught here: it clears the sheet and writes nothing.
            if (catalog == null)
            {
                Debug.WriteLine("WarningExcelWriterWriting Column_Data: catalog is null");
                return;
            }

            // The sheet is found by its exact name, so renaming the worksheet in the template
            // makes this method skip the write.
            Sheet sheet = GetSheet(workbookPart, "Catalog_Column");
            if (sheet == null)
            {
                Debug.WriteLine("WarningExcelWriterWriting Column_Data: Sheet 'Catalog_Column' not found");
                return;
            }

            SheetData? sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                Debug.WriteLine("WarningExcelWriterWriting Column_Data: SheetData is null");
                return;
            }

            // Clearing happens only after all three lookups succeed, so a failed lookup never
            // leaves the sheet half-emptied.
            ClearDataRows(sheetData);

            // Records are written from row 2, so this method never writes to row 1. For example,
            // three records fill rows 2, 3 and 4.
            UInt32 rowIndex = 2;
            foreach (var record in catalog)
            {
                // The row carries its index explicitly rather than relying on its position in
                // SheetData.
                Row row = new Row { RowIndex = rowIndex };

                // Argument position decides the column, so adding, removing or reordering a
                // property here shifts every later column. Null strings become empty text cells
                // and nullable numbers go through CreateNullableNumericCell, so each record yields
                // exactly 26 cells, even when fields are missing.
                row.Append(
                    CreateCell(record.Type_ID ?? ""),
                    CreateCell(record.Mark ?? ""),
                    CreateCell(record.Member_Type ?? ""),
                    CreateCell(record.Number_Of_Sections ?? ""),

                    CreateCell(record.ShapeType_S ?? ""),
                    CreateCell(record.Section_Profile_S_Start ?? ""),
                    CreateCell(record.Material_S ?? ""),

                    CreateCell(record.ShapeType_RC ?? ""),
                    CreateCell(record.Section_Profile_RC_Start ?? ""),
                    CreateCell(record.Material_RC ?? ""),
                    CreateCell(record.Rebar_Main_X ?? ""),
                    CreateCell(record.Rebar_Main_Y ?? ""),
                    CreateCell(record.Rebar_Hoop ?? ""),

                    CreateCell(record.ShapeType_W ?? ""),
                    CreateCell(record.Section_Profile_W_Start ?? ""),
                    CreateCell(record.Material_W ?? ""),

                    CreateCell(record.Revit_Family ?? ""),
                    CreateCell(record.Revit_Family_Type ?? ""),

                    CreateNullableNumericCell(record.A_S),
                    CreateNullableNumericCell(record.Ix_S),
                    CreateNullableNumericCell(record.Iy_S),
                    CreateNullableNumericCell(record.Zx_S),
                    CreateNullableNumericCell(record.Weight_Per_M),
                    CreateCell(record.Width_Thickness_Class ?? ""),

                    CreateCell(record.Notes ?? ""),
                    CreateCustomPropertiesCell(record.CustomProperties)
                );

                // This runs only after the full row is built and its RowIndex is set, so it sees
                // the final cell count and row number.
                AssignCellReferences(row);
                // Rows are appended in list order, so the sheet order matches the catalog order.
                sheetData.AppendChild(row);
                rowIndex++;
            }


            // This success message is also logged for an empty list that wrote no rows.
            Debug.WriteLine("SuccessExcelWriter Column_Data Completed");
        }

        /// <summary>  
        /// 主梁カタログを書き込む（Start/Middle/Endあり、Taper_Length_Start/End）  
        /// </summary>  
        private static void WriteCatalog_MainBeam(WorkbookPart workbookPart, List<MainBeamCatalog> catalog)
        {
            // This beam writer has the same guard-and-write flow as the column writer, but it
            // fills a wider row with Start/Middle/End values.
            if (catalog == null)
            {
                Debug.WriteLine("WarningWriting MainBeam_Data: catalog is null");
                return;
            }

            // A missing sheet leaves the workbook unchanged and is reported only to the debug
            // output.
            Sheet sheet = GetSheet(workbookPart, "Catalog_MainBeam");
            if (sheet == null)
            {
                Debug.WriteLine("WarningWriting MainBeam_Data: Sheet 'Catalog_MainBeam' not found");
                return;
            }

            SheetData? sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                Debug.WriteLine("WarningWriting MainBeam_Data: SheetData is null");
                return;
            }

            // The old rows are removed before writing, so a shorter list than last time leaves no
            // stale rows below the new data.
            ClearDataRows(sheetData);

            // The first record goes to row 2, and record n goes to row n + 1.
            UInt32 rowIndex = 2;
            foreach (var record in catalog)
            {
                Row row = new Row { RowIndex = rowIndex };

                // This row has 40 cells. Each steel, RC and W group holds a shape type, three
                // section profiles and a material; the RC group also holds nine rebar cells (top,
                // bottom and stirrup, each at Start/Middle/End). The two taper lengths are numeric
                // cells placed between the W group and the Revit family columns.
                row.Append(
                    CreateCell(record.Type_ID ?? ""),
                    CreateCell(record.Mark ?? ""),
                    CreateCell(record.Member_Type ?? ""),
                    CreateCell(record.Number_Of_Sections ?? ""),

                    CreateCell(record.ShapeType_S ?? ""),
                    CreateCell(record.Section_Profile_S_Start ?? ""),
                    CreateCell(record.Section_Profile_S_Middle ?? ""),
                    CreateCell(record.Section_Profile_S_End ?? ""),
                    CreateCell(record.Material_S ?? ""),

                    CreateCell(record.ShapeType_RC ?? ""),
                    CreateCell(record.Section_Profile_RC_Start ?? ""),
                    CreateCell(record.Section_Profile_RC_Middle ?? ""),
                    CreateCell(record.Section_Profile_RC_End ?? ""),
                    CreateCell(record.Material_RC ?? ""),
                    CreateCell(record.Rebar_Main_Top_Start ?? ""),
                    CreateCell(record.Rebar_Main_Top_Middle ?? ""),
                    CreateCell(record.Rebar_Main_Top_End ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_Start ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_Middle ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_End ?? ""),
                    CreateCell(record.Rebar_Stirrup_Start ?? ""),
                    CreateCell(record.Rebar_Stirrup_Middle ?? ""),
                    CreateCell(record.Rebar_Stirrup_End ?? ""),

                    CreateCell(record.ShapeType_W ?? ""),
                    CreateCell(record.Section_Profile_W_Start ?? ""),
                    CreateCell(record.Section_Profile_W_Middle ?? ""),
                    CreateCell(record.Section_Profile_W_End ?? ""),
                    CreateCell(record.Material_W ?? ""),

                    CreateNullableNumericCell(record.Taper_Length_Start),
                    CreateNullableNumericCell(record.Taper_Length_End),

                    CreateCell(record.Revit_Family ?? ""),
                    CreateCell(record.Revit_Family_Type ?? ""),

                    CreateNullableNumericCell(record.A_S),
                    CreateNullableNumericCell(record.Ix_S),
                    CreateNullableNumericCell(record.Iy_S),
                    CreateNullableNumericCell(record.Zx_S),
                    CreateNullableNumericCell(record.Weight_Per_M),
                    CreateCell(record.Width_Thickness_Class ?? ""),
                    CreateCell(record.Notes ?? ""),
                    CreateCustomPropertiesCell(record.CustomProperties)
                );

                // Cell references are assigned once the row's cells and index are final.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }

            Debug.WriteLine("SuccessExcelWriter MainBeam_Data Completed");
        }

        /// <summary>  
        /// 間梁カタログを書き込む（Start/Middle/Endあり、Taper_Length_Start/End）  
        /// </summary>  
        private static void WriteCatalog_SecondaryBeam(WorkbookPart workbookPart, List<SecondaryBeamCatalog> catalog)
        {
            // The secondary beam writer repeats the main beam logic exactly, differing only in
            // record type, sheet name and log text, so changes to one layout usually need
            // mirroring in the other.
            if (catalog == null)
            {
                Debug.WriteLine("WarningWriting SecondaryBeam_Data: catalog is null");
                return;
            }

            // The target sheet name is fixed; there is no fallback if the sheet is absent.
            Sheet sheet = GetSheet(workbookPart, "Catalog_SecondaryBeam");
            if (sheet == null)
            {
                Debug.WriteLine("WarningWriting SecondaryBeam_Data: Sheet 'Catalog_SecondaryBeam' not found");
                return;
            }

            SheetData? sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                Debug.WriteLine("WarningWriting SecondaryBeam_Data: SheetData is null");
                return;
            }

            ClearDataRows(sheetData);

            UInt32 rowIndex = 2;
            foreach (var record in catalog)
            {
                Row row = new Row { RowIndex = rowIndex };

                // The cell order matches WriteCatalog_MainBeam column for column, 40 cells in all.
                // The two sheets therefore share a layout as long as both lists are kept in step.
                row.Append(
                    CreateCell(record.Type_ID ?? ""),
                    CreateCell(record.Mark ?? ""),
                    CreateCell(record.Member_Type ?? ""),
                    CreateCell(record.Number_Of_Sections ?? ""),

                    CreateCell(record.ShapeType_S ?? ""),
                    CreateCell(record.Section_Profile_S_Start ?? ""),
                    CreateCell(record.Section_Profile_S_Middle ?? ""),
                    CreateCell(record.Section_Profile_S_End ?? ""),
                    CreateCell(record.Material_S ?? ""),

                    CreateCell(record.ShapeType_RC ?? ""),
                    CreateCell(record.Section_Profile_RC_Start ?? ""),
                    CreateCell(record.Section_Profile_RC_Middle ?? ""),
                    CreateCell(record.Section_Profile_RC_End ?? ""),
                    CreateCell(record.Material_RC ?? ""),
                    CreateCell(record.Rebar_Main_Top_Start ?? ""),
                    CreateCell(record.Rebar_Main_Top_Middle ?? ""),
                    CreateCell(record.Rebar_Main_Top_End ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_Start ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_Middle ?? ""),
                    CreateCell(record.Rebar_Main_Bottom_End ?? ""),
                    CreateCell(record.Rebar_Stirrup_Start ?? ""),
                    CreateCell(record.Rebar_Stirrup_Middle ?? ""),
                    CreateCell(record.Rebar_Stirrup_End ?? ""),

                    CreateCell(record.ShapeType_W ?? ""),
                    CreateCell(record.Section_Profile_W_Start ?? ""),
                    CreateCell(record.Section_Profile_W_Middle ?? ""),
                    CreateCell(record.Section_Profile_W_End ?? ""),
                    CreateCell(record.Material_W ?? ""),

                    CreateNullableNumericCell(record.Taper_Length_Start),
                    CreateNullableNumericCell(record.Taper_Length_End),

                    CreateCell(record.Revit_Family ?? ""),
                    CreateCell(record.Revit_Family_Type ?? ""),

                    CreateNullableNumericCell(record.A_S),
                    CreateNullableNumericCell(record.Ix_S),
                    CreateNullableNumericCell(record.Iy_S),
                    CreateNullableNumericCell(record.Zx_S),
                    CreateNullableNumericCell(record.Weight_Per_M),
                    CreateCell(record.Width_Thickness_Class ?? ""),
                    CreateCell(record.Notes ?? ""),
                    CreateCustomPropertiesCell(record.CustomProperties)
                );

                // Numbering and appending follow the same order as the other writers: references
                // first, then append, then advance the counter.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }

            Debug.WriteLine("SuccessExcelWriter SecondaryBeam_Data Completed");
        }

        /// <summary>  
        /// 壁カタログを書き込む  
        /// </summary>  
        private static void WriteCatalog_Wall(WorkbookPart workbookPart, List<WallCatalog> catalog)
        {
            // Walls follow the same null, sheet and SheetData guards as the other catalogs.
            if (catalog == null)
            {
                Debug.WriteLine("WarningWriting Wall_Data: catalog is null");
                return;
            }

            // The wall sheet is looked up by its own fixed name, separate from the other three
            // catalog sheets.
            Sheet sheet = GetSheet(workbookPart, "Catalog_Wall");
            if (sheet == null)
            {
                Debug.WriteLine("WarningWriting Wall_Data: Sheet 'Catalog_Wall' not found");
                return;
            }

            SheetData? sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null)
            {
                Debug.WriteLine("WarningWriting Wall_Data: SheetData is null");
                return;
            }

            // Clearing is deferred until every lookup has succeeded, as in the other writers.
            ClearDataRows(sheetData);

            UInt32 rowIndex = 2;
            foreach (var record in catalog)
            {
                Row row = new Row { RowIndex = rowIndex };

                // The wall row has 17 cells and no steel, W, taper or section-property columns.
                // Unlike the other catalogs, it writes the RC section profile before the RC shape
                // type, so this order must match the wall sheet's own columns rather than the
                // other catalogs. The six rebar cells follow directly after the RC material.
                row.Append(
                    CreateCell(record.Type_ID ?? ""),
                    CreateCell(record.Mark ?? ""),
                    CreateCell(record.Member_Type ?? ""),
                    CreateCell(record.Number_Of_Sections ?? ""),

                    CreateCell(record.Section_Profile_RC_Start ?? ""),
                    CreateCell(record.ShapeType_RC ?? ""),
                    CreateCell(record.Material_RC ?? ""),

                    CreateCell(record.Rebar_Vertical ?? ""),
                    CreateCell(record.Rebar_Horizontal ?? ""),
                    CreateCell(record.Rebar_Opening_Vertical ?? ""),
                    CreateCell(record.Rebar_Opening_Horizontal ?? ""),
                    CreateCell(record.Rebar_Opening_Diagonal ?? ""),
                    CreateCell(record.Rebar_Tie ?? ""),

                    CreateCell(record.Revit_Family ?? ""),
                    CreateCell(record.Revit_Family_Type ?? ""),
                    CreateCell(record.Notes ?? ""),
                    CreateCustomPropertiesCell(record.CustomProperties)
                );

                // References are assigned before appending, after the RowIndex is already fixed.
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }



            // This is reached whenever the guards pass, whatever the number of rows written.
            Debug.WriteLine("SuccessExcelWriter Wall_Data Completed");
        }
    }
}
