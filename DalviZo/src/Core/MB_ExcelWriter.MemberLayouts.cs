/*
 * Each method writes one list of layout or load records into its own named worksheet of an open
 * workbook, one row per record, starting at row 2. All eight follow the same path: a null list
 * returns at once, then the sheet and its SheetData are looked up and the method quietly returns
 * if either is missing. After that the existing data rows are cleared, and a row is built cell by
 * cell with the shared Create*Cell helpers. Each row is then given its cell references with
 * AssignCellReferences and appended in list order. The methods are static and share no state, and
 * only the secondary-beam writer reshapes its data first, passing its span list through
 * SpanSegmentSerializer.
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
    /// <summary>
    /// Write sections to the Excel workbook.
    /// </summary>
    public partial class MB_ExcelWriter
    {
        /// <summary>
        /// Writes secondary beams to Layout_SecondaryBeam; unlike the other writers, several
        /// columns come from a serialized span segment rather than straight from the beam.
        /// </summary>
        private static void WriteLayoutSecondaryBeam(WorkbookPart workbookPart, List<LayoutSecondaryBeam> beams)
        {
            // A null list leaves the sheet untouched, while an empty list still reaches
            // ClearDataRows below, so it empties the sheet's data rows and writes nothing back.
            if (beams == null) return;
            // The sheet is found by its exact name; a workbook without a sheet of that name makes
            // the whole method a no-op.
            var sheet = GetSheet(workbookPart, "Layout_SecondaryBeam", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            // Clearing comes before any append, so rows from an earlier write are not mixed with
            // the new ones.
            ClearDataRows(sheetData);

            // Numbering starts at 2, so row 1 is never written here; the first beam goes to row 2,
            // the tenth to row 11.
            uint rowIndex = 2;
            foreach (var beam in beams)
            {
                // Serialize folds the beam's Spans together with the trailing slab type and
                // trailing slab Z offset into one result whose fields fill six of the columns
                // below.
                var seg = SpanSegmentSerializer.Serialize(beam.Spans, beam.Trailing_Slab_Type_ID, beam.Trailing_Offset_Slab_Z);
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(beam.Instance_ID ?? ""));
                row.Append(CreateCell(beam.Floor));
                row.Append(CreateCell(beam.Area_Code));
                // No create call takes a column, so the order of these Append calls alone decides
                // which column each value lands in; segment fields are interleaved with beam
                // fields and must stay in this order.
                row.Append(CreateCell(seg.Type_ID));
                row.Append(CreateCell(beam.Direction));
                row.Append(CreateNumericCell(beam.Division));
                row.Append(CreateCell(seg.Slab_Type_ID));
                // The segment's offset, rotation and justification values go through CreateCell,
                // not CreateNumericCell as the single-valued offsets on other sheets do.
                row.Append(CreateCell(seg.Offset_Start_Z));
                row.Append(CreateCell(seg.Offset_End_Z));
                row.Append(CreateCell(seg.Rotation));
                row.Append(CreateCell(seg.Justification));
                row.Append(CreateCell(seg.Offset_Slab_Z));
                // A missing joint on either end is written as "Pin" rather than left blank.
                row.Append(CreateCell(beam.Joint_Start ?? "Pin"));
                row.Append(CreateCell(beam.Joint_End ?? "Pin"));
                row.Append(CreateBooleanCell(beam.Is_Void));
                row.Append(CreateCell(beam.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(beam.CustomProperties));
                row.Append(CreateCell(beam.End_Release_Start_Code ?? ""));
                row.Append(CreateCell(beam.End_Release_End_Code ?? ""));
                // Runs only after every cell has been appended, so the references cover the full
                // row; appending a cell after this call would leave that cell without one.
                AssignCellReferences(row);
                // Rows are appended in list order with strictly rising RowIndex values, one per
                // beam, so the sheet order matches the input list.
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes walls to Layout_Wall, one row per wall with grid start and end, four numeric X/Y
        /// offsets, the wall load ID, the void flag, notes and custom properties.
        /// </summary>
        private static void WriteLayoutWall(WorkbookPart workbookPart, List<LayoutWall> walls)
        {
            if (walls == null) return;
            var sheet = GetSheet(workbookPart, "Layout_Wall", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var wall in walls)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(wall.Instance_ID ?? ""));
                row.Append(CreateCell(wall.Floor));
                row.Append(CreateCell(wall.Start_Grid));
                row.Append(CreateCell(wall.End_Grid));
                row.Append(CreateCell(wall.Type_ID));
                row.Append(CreateNumericCell(wall.Offset_Start_X));
                row.Append(CreateNumericCell(wall.Offset_Start_Y));
                row.Append(CreateNumericCell(wall.Offset_End_X));
                row.Append(CreateNumericCell(wall.Offset_End_Y));
                // An unset wall load ID becomes an empty string, while Floor, grids and Type_ID
                // are passed through without a default.
                row.Append(CreateCell(wall.Wall_Load_ID ?? ""));
                row.Append(CreateBooleanCell(wall.Is_Void));
                row.Append(CreateCell(wall.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(wall.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes slabs to Layout_Slab: identity, floor, area code, type, one numeric Z offset,
        /// void flag, notes and custom properties.
        /// </summary>
        private static void WriteLayoutSlab(WorkbookPart workbookPart, List<LayoutSlab> slabs)
        {
            if (slabs == null) return;
            var sheet = GetSheet(workbookPart, "Layout_Slab", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var slab in slabs)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(slab.Instance_ID ?? ""));
                row.Append(CreateCell(slab.Floor));
                row.Append(CreateCell(slab.Area_Code));
                row.Append(CreateCell(slab.Type_ID));
                row.Append(CreateNumericCell(slab.Offset_Z));
                row.Append(CreateBooleanCell(slab.Is_Void));
                row.Append(CreateCell(slab.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(slab.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes cantilever beams to Layout_CantileverBeam, with a base grid, direction and
        /// numeric length and full start and end offsets in X, Y and Z.
        /// </summary>
        private static void WriteLayoutCantileverBeam(WorkbookPart workbookPart, List<LayoutCantileverBeam> beams)
        {
            if (beams == null) return;
            var sheet = GetSheet(workbookPart, "Layout_CantileverBeam", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var beam in beams)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(beam.Instance_ID ?? ""));
                row.Append(CreateCell(beam.Floor));
                row.Append(CreateCell(beam.Type));
                row.Append(CreateCell(beam.Base_Grid));
                row.Append(CreateCell(beam.Direction));
                row.Append(CreateNumericCell(beam.Length));
                row.Append(CreateCell(beam.Type_ID));
                row.Append(CreateNumericCell(beam.Offset_Start_X));
                row.Append(CreateNumericCell(beam.Offset_Start_Y));
                row.Append(CreateNumericCell(beam.Offset_Start_Z));
                row.Append(CreateNumericCell(beam.Offset_End_X));
                row.Append(CreateNumericCell(beam.Offset_End_Y));
                row.Append(CreateNumericCell(beam.Offset_End_Z));
                row.Append(CreateNumericCell(beam.Rotation));
                // The defaults here differ from the secondary-beam sheet: justification falls back
                // to "Top" and both joints to "Rigid", not "Pin".
                row.Append(CreateCell(beam.Justification ?? "Top"));
                row.Append(CreateCell(beam.Joint_Start ?? "Rigid"));
                row.Append(CreateCell(beam.Joint_End ?? "Rigid"));
                row.Append(CreateBooleanCell(beam.Is_Void));
                row.Append(CreateCell(beam.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(beam.CustomProperties));
                // The two end-release codes sit after the custom-properties column, in the same
                // trailing position as on the secondary-beam sheet.
                row.Append(CreateCell(beam.End_Release_Start_Code ?? ""));
                row.Append(CreateCell(beam.End_Release_End_Code ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes cantilever slabs to Layout_CantileverSlab, placed by base grid, direction and
        /// length, with a single numeric Z offset.
        /// </summary>
        private static void WriteLayoutCantileverSlab(WorkbookPart workbookPart, List<LayoutCantileverSlab> slabs)
        {
            if (slabs == null) return;
            var sheet = GetSheet(workbookPart, "Layout_CantileverSlab", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var slab in slabs)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(slab.Instance_ID ?? ""));
                row.Append(CreateCell(slab.Floor));
                row.Append(CreateCell(slab.Base_Grid));
                row.Append(CreateCell(slab.Direction));
                row.Append(CreateNumericCell(slab.Length));
                row.Append(CreateCell(slab.Type_ID));
                row.Append(CreateNumericCell(slab.Offset_Z));
                row.Append(CreateBooleanCell(slab.Is_Void));
                row.Append(CreateCell(slab.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(slab.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes braces to Layout_Brace; unlike the beam writers, every text field here is
        /// coalesced to an empty string when null.
        /// </summary>
        private static void WriteLayoutBrace(WorkbookPart workbookPart, List<LayoutBrace> braces)
        {
            if (braces == null) return;
            var sheet = GetSheet(workbookPart, "Layout_Brace", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var brace in braces)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(brace.Instance_ID ?? ""));
                row.Append(CreateCell(brace.Floor ?? ""));
                row.Append(CreateCell(brace.Start_Grid ?? ""));
                row.Append(CreateCell(brace.End_Grid ?? ""));
                row.Append(CreateCell(brace.Type_ID ?? ""));
                row.Append(CreateCell(brace.Type ?? ""));
                row.Append(CreateNumericCell(brace.Offset_Start_X));
                row.Append(CreateNumericCell(brace.Offset_Start_Y));
                row.Append(CreateNumericCell(brace.Offset_Start_Z));
                row.Append(CreateNumericCell(brace.Offset_End_X));
                row.Append(CreateNumericCell(brace.Offset_End_Y));
                row.Append(CreateNumericCell(brace.Offset_End_Z));
                row.Append(CreateNumericCell(brace.Rotation));
                // A missing justification is written as "Center", unlike the "Top" default used
                // for cantilever beams.
                row.Append(CreateCell(brace.Justification ?? "Center"));
                row.Append(CreateBooleanCell(brace.Is_Void));
                row.Append(CreateCell(brace.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(brace.CustomProperties));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes posts to Layout_Post, placed by grid intersection plus numeric X/Y position, with
        /// base and top offsets and the base and top joint data in the trailing columns.
        /// </summary>
        private static void WriteLayoutPost(WorkbookPart workbookPart, List<LayoutPost> posts)
        {
            if (posts == null) return;
            var sheet = GetSheet(workbookPart, "Layout_Post", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var post in posts)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(post.Instance_ID ?? ""));
                row.Append(CreateCell(post.Floor ?? ""));
                row.Append(CreateCell(post.Grid_Intersection ?? ""));
                row.Append(CreateCell(post.Type_ID ?? ""));
                row.Append(CreateNumericCell(post.Position_X));
                row.Append(CreateNumericCell(post.Position_Y));
                row.Append(CreateNumericCell(post.Rotation));
                row.Append(CreateNumericCell(post.Offset_Base));
                row.Append(CreateNumericCell(post.Offset_Top));
                row.Append(CreateBooleanCell(post.Is_Void));
                row.Append(CreateCell(post.Notes ?? ""));
                row.Append(CreateCustomPropertiesCell(post.CustomProperties));
                // Restraint and base-type codes follow the custom-properties column; each joint is
                // followed by its own end-release code, base first and then top.
                row.Append(CreateCell(post.Restraint_Code ?? ""));
                row.Append(CreateCell(post.Post_Base_Type ?? ""));
                // Both post joints default to "Pin" when null, matching the secondary-beam joints.
                row.Append(CreateCell(post.Post_Base_Joint ?? "Pin"));
                row.Append(CreateCell(post.Base_End_Release_Code ?? ""));
                row.Append(CreateCell(post.Post_Top_Joint ?? "Pin"));
                row.Append(CreateCell(post.Top_End_Release_Code ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes load settings to Load_Setting, one row per load ID and room name, with four
        /// numeric load values; it has no void flag or custom-properties column.
        /// </summary>
        private static void WriteLoadSettings(WorkbookPart workbookPart, List<LoadSetting> loadSettings)
        {
            if (loadSettings == null) return;
            var sheet = GetSheet(workbookPart, "Load_Setting", null);
            if (sheet == null) return;
            var sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;
            ClearDataRows(sheetData);

            uint rowIndex = 2;
            foreach (var load in loadSettings)
            {
                var row = new Row { RowIndex = rowIndex };
                row.Append(CreateCell(load.Load_ID ?? ""));
                row.Append(CreateCell(load.Room_Name ?? ""));
                // DL and the three LL values are written as numeric cells in a fixed order: floor,
                // frame, then seismic.
                row.Append(CreateNumericCell(load.DL));
                row.Append(CreateNumericCell(load.LL_Floor));
                row.Append(CreateNumericCell(load.LL_Frame));
                row.Append(CreateNumericCell(load.LL_Seismic));
                row.Append(CreateCell(load.Notes ?? ""));
                AssignCellReferences(row);
                sheetData.AppendChild(row);
                rowIndex++;
            }
        }
    }
}
