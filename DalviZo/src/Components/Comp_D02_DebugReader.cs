/*
 * Dumps the raw contents of one worksheet of an .xlsx workbook as text for troubleshooting.
 * SolveInstance checks the path and copies the whole file into memory. It then opens the copy
 * read-only with the Open XML SDK, lists every sheet name, and prints up to the first ten rows
 * cell by cell, with each value resolved by GetCellValue. Every outcome, including a missing sheet
 * or a thrown error, ends as a string on the single Info output. Errors are also raised as
 * component messages.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Exceptions;
using DalviZo.Util;

namespace DalviZo.Components
{
    /// <summary>
    /// Debug component to inspect raw Excel file content
    /// </summary>
    public class Comp_D02_DebugReader : GH_Component
    {
        public Comp_D02_DebugReader()
            : base("Debug Reader (Excel inspector)", "Debug",
                  "Debug-only: Show raw Excel file structure and content. Used when Excel parsing fails — for normal data inspection use Data Viewer (D05).",
                  "DalviZo", "6. Utility")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Required. Without a value the solve returns before any output is set.
            pManager.AddTextParameter("Path", "Path", "Path to Excel file (.xlsx)", GH_ParamAccess.item);
            // Defaults to Global. The later match against sheet names uses string equality, so it
            // is exact and case-sensitive.
            pManager.AddTextParameter("SheetName", "Sheet", "Sheet name to inspect", GH_ParamAccess.item, "Global");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Info", "Info", "Debug information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = string.Empty;
            string sheetName = "Global";

            if (!DA.GetData(0, ref path)) return;
            DA.GetData(1, ref sheetName);

            try
            {
                // A wired but blank or whitespace-only path is reported as a user error and never
                // reaches File.Exists.
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new MBDataException(
                        "Excel file path is not specified.\nPlease provide a file path.",
                        "EmptyPath",
                        componentName: Name);
                }

                // Checked up front so that a missing file produces a message showing the path
                // instead of a raw IO exception.
                if (!File.Exists(path))
                {
                    throw new MBDataException(
                        $"The specified file was not found.\n\nPath: {path}",
                        $"FileNotFound: {path}",
                        filePath: path,
                        componentName: Name);
                }

                string info = "";

                // FileShare.ReadWrite lets the file be opened even while another program holds it
                // open for writing. The workbook is then parsed from the in-memory copy rather
                // than from the file.
                using (FileStream fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var stream = new MemoryStream())
                {
                    fileStream.CopyTo(stream);
                    // CopyTo leaves the position at the end of the stream. Without this rewind the
                    // package reader would start reading at the end.
                    stream.Position = 0;

                    // The false argument opens the package read-only, so nothing is written back
                    // to the stream.
                    using (SpreadsheetDocument doc = SpreadsheetDocument.Open(stream, false))
                    {
                        WorkbookPart? wbPart = doc.WorkbookPart;
                        info += "=== Available Sheets ===\n";
                        // The sheet list is printed before the requested sheet is looked up. The
                        // output therefore shows the valid names even when the lookup fails.
                        foreach (var sheet in wbPart!.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>())
                        {
                            info += $"- {sheet.Name}\n";
                        }
                        info += "\n";

                        // Takes the first sheet whose Name equals sheetName exactly, so a request
                        // for global does not match a sheet named Global.
                        var theSheet = wbPart.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>()
                            .FirstOrDefault(s => s.Name == sheetName);
                        if (theSheet == null)
                        {
                            info += $"❌ Sheet '{sheetName}' not found!\n";
                            // Early exits set Info themselves and skip the success remark at the
                            // end.
                            DA.SetData(0, info);
                            return;
                        }

                        info += $"=== Sheet: {sheetName} ===\n";
                        // The sheet element carries only a relationship id. The worksheet content
                        // lives in a separate part that is resolved through that id.
                        WorksheetPart wsPart = (WorksheetPart)wbPart.GetPartById(theSheet.Id!);
                        SheetData? sheetData = wsPart.Worksheet.GetFirstChild<SheetData>();

                        if (sheetData == null)
                        {
                            info += "❌ SheetData is null!\n";
                            DA.SetData(0, info);
                            return;
                        }

                        // Counts only the row elements stored in SheetData. Rows with no stored
                        // row element are not counted, so the total can be lower than the highest
                        // row number.
                        var rows = sheetData.Elements<Row>().ToList();
                        info += $"Total Rows: {rows.Count}\n\n";

                        // Show first 10 rows with cell details
                        int maxRows = Math.Min(10, rows.Count);
                        // maxRows caps the output at ten rows. A sheet with 4 stored rows prints
                        // all 4; one with 25 prints 10, and the note below reports 15 more.
                        for (int i = 0; i < maxRows; i++)
                        {
                            var row = rows[i];
                            // i + 1 is the position in the stored list, while RowIndex is the
                            // spreadsheet row number. The two differ when rows are skipped; for
                            // example, the third stored row may carry RowIndex=5.
                            info += $"Row {i + 1} (RowIndex={row.RowIndex}):\n";

                            var cells = row.Elements<Cell>().ToList();
                            foreach (var cell in cells)
                            {
                                // Cells are listed in stored order, so a cell with no stored
                                // element simply does not appear.
                                string cellRef = (string)cell.CellReference!;
                                string value = GetCellValue(cell, wbPart);
                                // The brackets make empty or whitespace-only values visible in the
                                // text.
                                info += $"  {cellRef}: [{value}]\n";
                            }
                            info += "\n";
                        }

                        if (rows.Count > 10)
                        {
                            info += $"... and {rows.Count - 10} more rows\n";
                        }
                    }
                }

                DA.SetData(0, info);
                // A remark, not a warning, marks a successful dump.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Debug info generated.");
            }
            catch (MBDataException ex) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetData(0, $"Error: {ex.UserMessage}");
            }
            catch (MBException ex) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.UserMessage);
                DA.SetData(0, $"Error: {ex.UserMessage}");
            }
            catch (Exception ex) {
                var mbEx = new MBException(
                    "An unexpected error occurred in Debug Excel Reader.\nPlease check the debug log for details.",
                    $"UnexpectedError in {Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                // Only this branch appends the stack trace to Info, so the trace of an unexpected
                // failure is visible on the canvas itself.
                DA.SetData(0, $"Error: {mbEx.UserMessage}\n\nStack Trace:\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Turns a cell into display text according to its data type. Inline strings read their
        /// text element. Shared strings look up the workbook's shared string table by the numeric
        /// index stored in the cell: a stored 3 returns the fourth table entry. Anything else
        /// returns the raw stored text, so numbers, booleans and dates appear unformatted, exactly
        /// as stored.
        /// </summary>
        private string GetCellValue(Cell cell, WorkbookPart workbookPart)
        {
            if (cell == null) return string.Empty;
            // Returned unchanged when the cell has no value, or when its shared string table is
            // missing.
            string value = string.Empty;

            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                if (cell.InlineString != null)
                    value = cell.InlineString.Text?.Text ?? string.Empty;
            }
            else if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                if (cell.CellValue != null)
                {
                    var sstPart = workbookPart.SharedStringTablePart;
                    // A missing table leaves the value empty. An index outside the table or a
                    // non-numeric value throws, and the generic catch in SolveInstance turns that
                    // into an error message.
                    if (sstPart != null)
                        value = sstPart.SharedStringTable.ElementAt(int.Parse(cell.CellValue.InnerText)).InnerText;
                }
            }
            else if (cell.CellValue != null)
                value = cell.CellValue.InnerText;
            else if (!string.IsNullOrEmpty(cell.InnerText))
                value = cell.InnerText;

            return value;
        }

        public override Guid ComponentGuid => new Guid("A1B2C3D4-9999-0000-0000-000000000099");
        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_DebugExcelReader.png");
    }
}
