/*
 * Copies load-setting and layout lists from the data model into same-named worksheets of an open
 * spreadsheet package, one row per list item. Every writer takes the same path: it stops when the
 * list, the named sheet or that sheet's data is missing, calls ClearDataRows, then builds rows
 * from index 2 upward, appends cells in a fixed column order, lets AssignCellReferences stamp the
 * row and attaches it to the sheet data. The writers keep no state of their own beyond the
 * WorkbookPart passed in. Each one needs its target sheet to exist already and returns silently
 * when it does not. Null text fields become empty strings or a per-column default, while numeric
 * and boolean values go through their own cell builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Data;
using DalviZo.Core.IO;

namespace DalviZo.Core
{
    public partial class MB_ExcelWriter
    {
        #region Load Settings

        /// <summary>
        /// Writes each LoadSettingJPN as one nine-cell row of Load_Setting_JPN. A null list returns
        /// before the sheet is looked up, so the workbook is untouched. An empty list still reaches
        /// ClearDataRows and then appends nothing.
        /// </summary>
        private static void WriteLoadSettingsJPN(WorkbookPart workbookPart,
                                                 List<LoadSettingJPN> list)
        {
            if (list == null) return;

            Sheet sheet = GetSheet(workbookPart, "Load_Setting_JPN", null);
            // A missing sheet or missing sheet data ends the write without an exception, so the
            // caller cannot tell it from a successful write.
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            // Rows are numbered from 2, so row 1 is never written here. The item at zero-based
            // list position n lands in row n + 2: three settings fill rows 2, 3 and 4.
            uint rowIndex = 2;
            foreach (var ls in list)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                // Column position comes only from argument order. A new field must be inserted
                // exactly where its column sits in the sheet, or every later column shifts by one.
                newRow.Append(
                    CreateCell(ls.Load_ID ?? ""),
                    CreateCell(ls.Room_Name ?? ""),
                    CreateNumericCell(ls.DL),
                    CreateNumericCell(ls.LL_Floor),
                    CreateNumericCell(ls.LL_Frame),
                    CreateNumericCell(ls.LL_Seismic),
                    CreateBooleanCell(ls.Is_Roof),
                    CreateCell(ls.Snow_Zone_ID ?? ""),
                    CreateCell(ls.Notes ?? ""));
                // Runs after all cells are appended and before the row joins the sheet, so it sees
                // the complete cell list together with the row's RowIndex.
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Uses the same guard, clear and numbering sequence as the JPN writer but writes eleven
        /// cells. The three load values DL, SDL and LL are followed, after them, by the three
        /// load-case names in the same order.
        /// </summary>
        private static void WriteLoadSettingsINT(WorkbookPart workbookPart,
                                                 List<LoadSettingINT> list)
        {
            if (list == null) return;

            Sheet sheet = GetSheet(workbookPart, "Load_Setting_INT", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            // The counter rises by exactly one per item, so rows stay contiguous even when an
            // item's text fields are all null.
            uint rowIndex = 2;
            foreach (var ls in list)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                newRow.Append(
                    CreateCell(ls.Load_ID ?? ""),
                    CreateCell(ls.Description ?? ""),
                    CreateNumericCell(ls.DL),
                    CreateNumericCell(ls.SDL),
                    CreateNumericCell(ls.LL),
                    CreateCell(ls.Load_Case_DL ?? ""),
                    CreateCell(ls.Load_Case_SDL ?? ""),
                    CreateCell(ls.Load_Case_LL ?? ""),
                    CreateBooleanCell(ls.Is_Roof),
                    CreateCell(ls.Snow_Zone_ID ?? ""),
                    CreateCell(ls.Notes ?? ""));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        #endregion

        #region Layout (Tertiary Beam / Opening / Foundation)

        /// <summary>
        /// Writes one 22-cell row per tertiary beam. Null joint fields fall back to "Pin" rather
        /// than an empty string.
        /// </summary>
        private static void WriteLayoutTertiaryBeam(WorkbookPart workbookPart,
                                                    List<LayoutTertiaryBeam> beams)
        {
            if (beams == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_TertiaryBeam", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var tb in beams)
            {
                // Serialize runs once per beam and folds the span list together with the trailing
                // slab type and trailing slab offset into seven strings. Because these are written
                // with CreateCell, span offsets and rotations reach the sheet as text, not as
                // numeric cells.
                var cols = SpanSegmentSerializer.Serialize(tb.Spans, tb.Trailing_Slab_Type_ID, tb.Trailing_Offset_Slab_Z);

                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                // Parent_Span_Index and Division are the only numeric cells and Is_Void the only
                // boolean. The seven serialized columns sit between Division and Joint_Start, and
                // the two end-release codes come last, after the custom-properties cell.
                newRow.Append(
                    CreateCell(tb.Instance_ID ?? ""),
                    CreateCell(tb.Floor ?? ""),
                    CreateCell(tb.Parent_Instance_ID ?? ""),
                    CreateCell(tb.Parent_Area_Code ?? ""),
                    CreateCell(tb.Parent_Direction ?? ""),
                    CreateNumericCell(tb.Parent_Span_Index),
                    // 検証済み Direction を書き戻す（base 値）。
                    CreateCell(tb.Direction ?? ""),
                    CreateNumericCell(tb.Division),
                    // スパン直列列。セルの順序は
                    // Type_ID → Slab_Type_ID → Offset_Start_Z → Offset_End_Z → Offset_Slab_Z → Rotation → Justification
                    CreateCell(cols.Type_ID),
                    CreateCell(cols.Slab_Type_ID),
                    CreateCell(cols.Offset_Start_Z),
                    CreateCell(cols.Offset_End_Z),
                    CreateCell(cols.Offset_Slab_Z),
                    CreateCell(cols.Rotation),
                    CreateCell(cols.Justification),
                    CreateCell(tb.Joint_Start ?? "Pin"),
                    CreateCell(tb.Joint_End ?? "Pin"),
                    CreateBooleanCell(tb.Is_Void),
                    CreateCell(tb.Notes ?? ""),
                    CreateCustomPropertiesCell(tb.CustomProperties),
                    // 小梁端部のリリースコード。
                    CreateCell(tb.End_Release_Start_Code ?? ""),
                    CreateCell(tb.End_Release_End_Code ?? ""));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one 13-cell row per wall opening, placed by its start and end grids plus an
        /// offset from the start. Width, height and sill height are numeric, and a null
        /// Opening_Type is written as "Void".
        /// </summary>
        private static void WriteLayoutWallOpening(WorkbookPart workbookPart,
                                                   List<LayoutWallOpening> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_WallOpening", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                // Floor is handed to CreateCell as it stands, without the empty-string fallback
                // the other text fields get.
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Parent_Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Start_Grid ?? ""),
                    CreateCell(item.End_Grid ?? ""),
                    CreateNumericCell(item.Offset_From_Start),
                    CreateNumericCell(item.Width),
                    CreateNumericCell(item.Height),
                    CreateNumericCell(item.Sill_Height_From_FL),
                    CreateCell(item.Opening_Type ?? "Void"),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one eleven-cell row per slab opening, located by its center X and Y within an
        /// area code and sized by width and depth. A null Shape is written as "Rect".
        /// </summary>
        private static void WriteLayoutSlabOpening(WorkbookPart workbookPart,
                                                   List<LayoutSlabOpening> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_SlabOpening", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Area_Code ?? ""),
                    CreateNumericCell(item.Center_X),
                    CreateNumericCell(item.Center_Y),
                    CreateNumericCell(item.Width),
                    CreateNumericCell(item.Depth),
                    CreateCell(item.Shape ?? "Rect"),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one ten-cell row per isolated foundation, keyed by a grid intersection and a type
        /// ID, with X, Y and top offsets as numeric cells.
        /// </summary>
        private static void WriteLayoutIsolatedFoundation(WorkbookPart workbookPart,
                                                          List<LayoutIsolatedFoundation> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_IsolatedFoundation", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Grid_Intersection ?? ""),
                    CreateCell(item.Type_ID ?? ""),
                    CreateNumericCell(item.Offset_X),
                    CreateNumericCell(item.Offset_Y),
                    CreateNumericCell(item.Offset_Top),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one eleven-cell row per strip foundation running from a start grid to an end
        /// grid. The start, end and top offsets are numeric cells, in that order after Type_ID.
        /// </summary>
        private static void WriteLayoutStripFoundation(WorkbookPart workbookPart,
                                                       List<LayoutStripFoundation> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_StripFoundation", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Start_Grid ?? ""),
                    CreateCell(item.End_Grid ?? ""),
                    CreateCell(item.Type_ID ?? ""),
                    CreateNumericCell(item.Offset_Start),
                    CreateNumericCell(item.Offset_End),
                    CreateNumericCell(item.Offset_Top),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one eight-cell row per mat foundation, the narrowest layout here. It carries an
        /// area code, a type ID and a single vertical offset, Offset_Z.
        /// </summary>
        private static void WriteLayoutMatFoundation(WorkbookPart workbookPart,
                                                     List<LayoutMatFoundation> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_MatFoundation", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Area_Code ?? ""),
                    CreateCell(item.Type_ID ?? ""),
                    CreateNumericCell(item.Offset_Z),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one twelve-cell row per pile and defaults a null Arrangement to "1P". The three
        /// pile-cap dimensions precede Offset_Top, so any new cap dimension belongs before that
        /// column.
        /// </summary>
        private static void WriteLayoutPile(WorkbookPart workbookPart,
                                            List<LayoutPile> items)
        {
            if (items == null) return;

            Sheet sheet = GetSheet(workbookPart, "Layout_Pile", null);
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var item in items)
            {
                Row newRow = new Row { RowIndex = (UInt32Value)rowIndex };
                // Custom properties always occupy the last cell of the row, built by
                // CreateCustomPropertiesCell, as in the other layout writers except the tertiary
                // beams, where the two end-release code cells follow it.
                newRow.Append(
                    CreateCell(item.Instance_ID ?? ""),
                    CreateCell(item.Floor),
                    CreateCell(item.Grid_Intersection ?? ""),
                    CreateCell(item.Type_ID ?? ""),
                    CreateCell(item.Arrangement ?? "1P"),
                    CreateNumericCell(item.Pile_Cap_Width_X),
                    CreateNumericCell(item.Pile_Cap_Width_Y),
                    CreateNumericCell(item.Pile_Cap_Depth),
                    CreateNumericCell(item.Offset_Top),
                    CreateBooleanCell(item.Is_Void),
                    CreateCell(item.Notes ?? ""),
                    CreateCustomPropertiesCell(item.CustomProperties));
                AssignCellReferences(newRow);
                sheetData.AppendChild(newRow);
                rowIndex++;
            }
        }

        #endregion
    }
}
