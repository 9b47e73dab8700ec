/*
 * Writes a BuildingData object into an .xlsx workbook based on an embedded template.
 * CreateNewFromTemplate copies the metric or imperial template resource to the target path and
 * then hands off to SaveWithRetry, while Save enters the same loop with a single attempt.
 * SaveWithRetry calls SaveInternal, retrying on IOException. SaveInternal holds the file open
 * exclusively, edits an in-memory copy through the Open XML SDK with one writer call per sheet,
 * and then overwrites the file with the edited bytes. Each writer looks up its sheet by name,
 * calls ClearDataRows, and appends rows from index 2 with cells in a fixed column order; a null
 * input, a missing sheet or missing sheet data makes it return without touching the workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Core.Localization;
using DalviZo.Data;

namespace DalviZo.Core
{
    /// <summary>
    /// Class to write BuildingData to an Excel file.
    /// </summary>
    public partial class MB_ExcelWriter
    {
        /// <summary>
        /// Copies the appropriate embedded template file to the specified path for the chosen unit system.
        /// </summary>
        public static bool CreateNewFromTemplate(BuildingData data, string filePath, string unitSystem = "metric")
        {
            // Arguments are checked before the try block, so these exceptions reach the caller
            // unwrapped and no cleanup of the target path runs.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(Lang.Get("io.excel.path_empty"));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Every failure from here on, including a missing template and any error from
            // SaveWithRetry, is caught below. The catch deletes the file at filePath and rethrows
            // as InvalidOperationException with the original exception as the inner one.
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The metric resource is the default and the fallback. It is also the name
                // reported when no template stream is found, even if imperial was requested.
                string resourceName = "DalviZo.Resources.Template_Metric.xlsx";

                // GetManifestResourceStream returns null when no resource has that name, so
                // templateStream may be null here.
                Stream templateStream = assembly.GetManifestResourceStream(resourceName);

                // Load the Imperial template if requested and embedded.
                if (unitSystem.ToLower() == "imperial")
                {
                    // The unit system is lowercased before comparing, so "Imperial" or "IMPERIAL"
                    // selects this branch; any other value keeps the metric template. If the
                    // imperial resource is absent, the metric stream is kept as the fallback.
                    Stream imperialStream = assembly.GetManifestResourceStream("DalviZo.Resources.Template_Imperial.xlsx");
                    if (imperialStream != null)
                    {
                        // The metric stream is disposed before it is replaced, so only one
                        // resource stream stays open. The null-conditional covers a build that
                        // embeds only the imperial template.
                        templateStream?.Dispose();
                        templateStream = imperialStream;
                    }
                }
                // A using block accepts a null stream, which is why the null check is done inside
                // it rather than before.
                using (templateStream)
                {
                    if (templateStream == null)
                    {
                        // All embedded resource names go into the message so a name mismatch
                        // between resourceName and the build can be seen directly.
                        string availableResources = string.Join("\n", assembly.GetManifestResourceNames());
                        throw new FileNotFoundException(
                            Lang.Get("io.excel.template_not_found", resourceName, availableResources));
                    }

                    // File.Create replaces any existing file at the path, so an earlier workbook
                    // there is overwritten by the blank template.
                    using (FileStream fileStream = File.Create(filePath))
                    {
                        // The file stream is closed when this block ends, before SaveWithRetry
                        // runs. SaveInternal then opens the file again with FileShare.None.
                        templateStream.CopyTo(fileStream);
                    }
                }

                // Write the data to the newly copied template
                return SaveWithRetry(data, filePath);
            }
            catch (Exception ex)
            {
                // Clean up partially written or corrupted file
                try { if (File.Exists(filePath)) File.Delete(filePath); } catch { /* Suppress cleanup exceptions */ }
                
                // The localized message carries the path, the unit system and the inner message;
                // the full exception stays available as InnerException.
                throw new InvalidOperationException(
                    Lang.Get("io.excel.template_create_failed", filePath, unitSystem, ex.Message), ex);
            }
        }

        /// <summary>
        /// Saves building data to Excel with retry logic for file locked scenarios.
        /// </summary>
        public static bool SaveWithRetry(BuildingData data, string filePath, int maxRetries = 3, int retryDelayMs = 500)
        {
            // This keeps the most recent retried IOException so the final error can report it.
            Exception lastException = null;

            // With maxRetries at zero or below the loop body never runs, and control goes straight
            // to the IOException at the end with an empty inner message.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // A successful attempt returns the result of SaveInternal, which is true
                    // whenever it does not throw.
                    return SaveInternal(data, filePath);
                }
                catch (IOException ioEx) when (attempt < maxRetries - 1)
                {
                    // File locked - wait and retry
                    lastException = ioEx;
                    // The when filter catches an IOException only on attempts before the last one.
                    // Example with maxRetries 3 and a locked file: attempts 0 and 1 each sleep 500
                    // ms, and the IOException on attempt 2 fails the filter and is wrapped as
                    // InvalidDataException below. FileNotFoundException derives from IOException,
                    // so a missing file is retried in the same way.
                    Thread.Sleep(retryDelayMs);
                    // Each retry calls SaveInternal from scratch, so it reopens the file and
                    // rebuilds the in-memory copy.
                    continue;
                }
                catch (Exception ex)
                {
                    // Non-retryable error
                    throw new InvalidDataException(
                        Lang.Get("io.excel.save_failed", filePath, ex.Message), ex);
                }
            }

            // Only reached when the loop body did not run, because a last-attempt IOException is
            // handled by the general catch instead.
            throw new IOException(
                Lang.Get("io.excel.save_locked", maxRetries, filePath, lastException?.Message ?? ""), 
                lastException);
        }

        /// <summary>
        /// Public entry point - routes to SaveWithRetry for resilient file saving.
        /// Default: single attempt with 500ms delay.
        /// </summary>
        public static bool Save(BuildingData data, string filePath)
        {
            // With maxRetries 1 the filter condition attempt < 0 is never true. Any IOException
            // therefore becomes InvalidDataException straight away, and the 500 ms delay is never
            // used.
            return SaveWithRetry(data, filePath, maxRetries: 1, retryDelayMs: 500);
        }

        /// <summary>
        /// Internal save implementation that performs the actual Excel write operation.
        /// Called by SaveWithRetry wrapper.
        /// </summary>
        private static bool SaveInternal(BuildingData data, string filePath)
        {
            // These checks repeat the ones in CreateNewFromTemplate because SaveWithRetry and Save
            // reach this method directly.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException(Lang.Get("io.excel.path_empty"));
            }
            // The file must already exist; this method only edits a workbook and never creates
            // one. Under SaveWithRetry this FileNotFoundException counts as a retryable
            // IOException.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(Lang.Get("io.excel.file_not_found", filePath));
            }
            // The path checks run before the data check, so a call with both a bad path and null
            // data reports the path problem.
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // The catch rethrows with a bare throw, which keeps the original stack trace; wrapping
            // is left to SaveWithRetry.
            try
            {
                // Open file with FileStream first to explicitly prevent concurrent access
                using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    // Create MemoryStream to edit the document without locking the file stream
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        // The edits run on a memory copy while the FileShare.None handle stays
                        // open, so no other process can open the file between the read and the
                        // write-back. If another process already has the file open, File.Open
                        // throws an IOException, and SaveWithRetry retries on that.
                        fileStream.CopyTo(memoryStream);
                        // The copy leaves the memory stream positioned at its end, so it must be
                        // rewound before the SDK reads the package.
                        memoryStream.Position = 0;

                        // Open the document from the memory stream with explicit settings
                        using (SpreadsheetDocument document = SpreadsheetDocument.Open(memoryStream, true))
                        {
                            // All writers share this one WorkbookPart, and each one finds its own
                            // sheet by name.
                            WorkbookPart workbookPart = document.WorkbookPart;
                            
                            // Write data to all relevant sheets (unit system agnostic)
                            WriteGlobal(workbookPart, data.Global);
                            // Each writer works on a different named sheet. A template that lacks
                            // one of these sheets still saves, because that writer just returns.
                            WriteGrids(workbookPart, data.Grids);
                            WriteGridNodes(workbookPart, data.Grid_Nodes);
                            WriteLevels(workbookPart, data.Levels);
                            WriteBuildingMetadata(workbookPart, data.Metadata);
                            WriteCatalog_Column(workbookPart, data.Catalog_Column);
                            WriteCatalog_MainBeam(workbookPart, data.Catalog_MainBeam);
                            WriteCatalog_SecondaryBeam(workbookPart, data.Catalog_SecondaryBeam);
                            WriteCatalog_Wall(workbookPart, data.Catalog_Wall);
                            WriteCatalog_Slab(workbookPart, data.Catalog_Slab);
                            WriteCatalog_Brace(workbookPart, data.Catalog_Brace);
                            WriteCatalog_Post(workbookPart, data.Catalog_Post);
                            WriteCatalog_Material(workbookPart, data.Catalog_Material);

                            // As with the writers above, a null collection leaves its sheet
                            // exactly as the template had it, because the writer returns before
                            // clearing.
                            WriteCatalogIsolatedFoundation(workbookPart, data.Catalog_IsolatedFoundation);
                            WriteCatalogStripFoundation(workbookPart, data.Catalog_StripFoundation);
                            WriteCatalogMatFoundation(workbookPart, data.Catalog_MatFoundation);
                            WriteCatalogPile(workbookPart, data.Catalog_Pile);
                            WriteCatalogConnection(workbookPart, data.Catalog_Connection);
                            WriteCatalogWallLoad(workbookPart, data.Catalog_WallLoad);
                            WriteCatalogPointLoad(workbookPart, data.Catalog_PointLoad);
                            WriteCatalogLineLoad(workbookPart, data.Catalog_LineLoad);
                            WriteLoadSettings(workbookPart, data.Load_Settings);
                            WriteLoadSettingsJPN(workbookPart, data.Load_Settings_JPN);
                            WriteLoadSettingsINT(workbookPart, data.Load_Settings_INT);
                            WriteSnowLoadSettings(workbookPart, data.Snow_Load_Settings);
                            WriteLoadCombinations(workbookPart, data.Load_Combinations);
                            WriteLayoutColumn(workbookPart, data.Layout_Column);
                            WriteLayoutMainBeam(workbookPart, data.Layout_MainBeam);
                            WriteLayoutSecondaryBeam(workbookPart, data.Layout_SecondaryBeam);
                            WriteLayoutWall(workbookPart, data.Layout_Wall);
                            WriteLayoutSlab(workbookPart, data.Layout_Slab);
                            WriteLayoutCantileverBeam(workbookPart, data.Layout_CantileverBeam);
                            WriteLayoutCantileverSlab(workbookPart, data.Layout_CantileverSlab);
                            WriteLayoutBrace(workbookPart, data.Layout_Brace);
                            WriteLayoutPost(workbookPart, data.Layout_Post);
                            WriteLayoutTertiaryBeam(workbookPart, data.Layout_TertiaryBeam);
                            WriteLayoutWallOpening(workbookPart, data.Layout_WallOpening);
                            WriteLayoutSlabOpening(workbookPart, data.Layout_SlabOpening);
                            WriteLayoutIsolatedFoundation(workbookPart, data.Layout_IsolatedFoundation);
                            WriteLayoutStripFoundation(workbookPart, data.Layout_StripFoundation);
                            WriteLayoutMatFoundation(workbookPart, data.Layout_MatFoundation);
                            WriteLayoutPile(workbookPart, data.Layout_Pile);
                            WriteLayoutBeamPointLoad(workbookPart, data.Layout_BeamPointLoad);
                            WriteLayoutBeamLineLoad(workbookPart, data.Layout_BeamLineLoad);
                            // The plan sheet is written last, but the writers touch separate
                            // sheets, so the order does not change the result.
                            WriteStructuralPlan(workbookPart, data.Structural_Plan);

                            // Save writes the edited parts into the memory stream. The copy back
                            // below comes after this using block, so the document is also disposed
                            // before its bytes are read.
                            document.Save();
                        }

                        // Copy the modified content back to the FileStream
                        memoryStream.Position = 0;
                        // Both streams are rewound so the whole package is copied and the old file
                        // contents are written over from the first byte.
                        fileStream.Position = 0;
                        // Truncating first stops a smaller new package from leaving trailing bytes
                        // of the old one. For example, a 40 KB result written over a 50 KB file
                        // would otherwise keep a 10 KB stale tail inside the zip.
                        fileStream.SetLength(0);
                        memoryStream.CopyTo(fileStream);
                        // FileStream will be flushed and closed automatically
                    }
                }

                // Success is always reported as true; failures surface as exceptions rather than a
                // false result.
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Writes a single record into row 2 of the metadata sheet, 20 cells in a fixed order that
        /// must match the template columns.
        /// </summary>
        private static void WriteBuildingMetadata(WorkbookPart workbookPart, BuildingMetadata metadata)
        {
            // A null metadata object returns before ClearDataRows runs, so the sheet keeps its
            // existing content.
            if (metadata == null) return;

            // Building_Metadataシートを取得
            Sheet sheet = GetSheet(workbookPart, "Building_Metadata");
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            // 既存データのクリア
            ClearDataRows(sheetData);

            // データを2行目に書き込む
            Row dataRow = new Row { RowIndex = 2 };
            
            // Null strings are written as empty cells rather than skipped, so every later value
            // stays in its own column.
            dataRow.Append(CreateCell(metadata.Project_Name ?? ""));
            dataRow.Append(CreateCell(metadata.Building_Name ?? ""));
            dataRow.Append(CreateCell(metadata.Project_Code ?? ""));
            dataRow.Append(CreateCell(metadata.Client_Name ?? ""));
            dataRow.Append(CreateCell(metadata.Architect_Name ?? ""));
            dataRow.Append(CreateCell(metadata.Created_Date ?? ""));
            dataRow.Append(CreateCell(metadata.Modified_Date ?? ""));
            dataRow.Append(CreateCell(metadata.Structure_Type ?? ""));
            // Story counts and wind speed go through CreateNumericCell, unlike the text fields
            // around them.
            dataRow.Append(CreateNumericCell(metadata.Stories_Above));
            dataRow.Append(CreateNumericCell(metadata.Stories_Below));
            dataRow.Append(CreateCell(metadata.Building_Use ?? ""));
            dataRow.Append(CreateCell(metadata.Design_Standard ?? ""));
            dataRow.Append(CreateCell(metadata.Seismic_Zone ?? ""));
            dataRow.Append(CreateCell(metadata.Site_Class ?? ""));
            dataRow.Append(CreateCell(metadata.Seismic_System_X ?? ""));
            dataRow.Append(CreateCell(metadata.Seismic_System_Y ?? ""));
            dataRow.Append(CreateNumericCell(metadata.Basic_Wind_Speed));
            dataRow.Append(CreateCell(metadata.Terrain_Category ?? ""));
            dataRow.Append(CreateCell(metadata.Notes ?? ""));
            // A null, empty or whitespace-only Design_Phase is written as "SchematicDesign".
            dataRow.Append(CreateCell(string.IsNullOrWhiteSpace(metadata.Design_Phase) ? "SchematicDesign" : metadata.Design_Phase)); // 設計フェーズ
            // Each writer calls this only after the row holds all of its cells and before the row
            // is attached to the sheet.
            AssignCellReferences(dataRow);
            sheetData.AppendChild(dataRow);
        }

        /// <summary>
        /// Writes one row per isolated foundation entry with 22 cells each, ending in the custom
        /// properties cell. A null list leaves the sheet alone, while an empty list still runs
        /// ClearDataRows and then adds no rows.
        /// </summary>
        private static void WriteCatalogIsolatedFoundation(WorkbookPart workbookPart, List<IsolatedFoundationCatalog> catalog)
        {
            if (catalog == null) return;

            Sheet sheet = GetSheet(workbookPart, "Catalog_IsolatedFoundation");
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);
            // Row numbers follow list order starting at 2; for example, three entries fill rows 2,
            // 3 and 4.
            uint rowIndex = 2;

            foreach (var fnd in catalog)
            {
                Row dataRow = new Row { RowIndex = rowIndex };
                dataRow.Append(CreateCell(fnd.Type_ID ?? ""));
                dataRow.Append(CreateCell(fnd.Member_Type ?? ""));
                dataRow.Append(CreateCell(fnd.Revit_Family ?? ""));
                dataRow.Append(CreateCell(fnd.Revit_Family_Type ?? ""));
                dataRow.Append(CreateCell(fnd.Shape ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Width_X));
                dataRow.Append(CreateNumericCell(fnd.Width_Y));
                dataRow.Append(CreateNumericCell(fnd.Depth));
                dataRow.Append(CreateNumericCell(fnd.Depth_Step1));
                dataRow.Append(CreateNumericCell(fnd.Embed_Depth));
                dataRow.Append(CreateNumericCell(fnd.Pedestal_Width_X));
                dataRow.Append(CreateNumericCell(fnd.Pedestal_Width_Y));
                dataRow.Append(CreateNumericCell(fnd.Pedestal_Height));
                dataRow.Append(CreateCell(fnd.Material_RC ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Bottom_X ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Bottom_Y ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Top_X ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Top_Y ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Cover_Bottom));
                dataRow.Append(CreateNumericCell(fnd.Bearing_Capacity));
                dataRow.Append(CreateCell(fnd.Notes ?? ""));
                // The custom properties cell is the last column in each catalog row written here.
                dataRow.Append(CreateCustomPropertiesCell(fnd.CustomProperties)); // v5.0: CustomProperties
                AssignCellReferences(dataRow);
                sheetData.AppendChild(dataRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one row per strip foundation entry with 19 cells each, in the same row pattern as
        /// the isolated foundation writer.
        /// </summary>
        private static void WriteCatalogStripFoundation(WorkbookPart workbookPart, List<StripFoundationCatalog> catalog)
        {
            if (catalog == null) return;

            Sheet sheet = GetSheet(workbookPart, "Catalog_StripFoundation");
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);
            uint rowIndex = 2;

            foreach (var fnd in catalog)
            {
                Row dataRow = new Row { RowIndex = rowIndex };
                dataRow.Append(CreateCell(fnd.Type_ID ?? ""));
                // Unlike the other catalog writers here, a null Member_Type is written as "RC"
                // rather than as an empty cell.
                dataRow.Append(CreateCell(fnd.Member_Type ?? "RC")); // v5.5: Member_Type
                dataRow.Append(CreateCell(fnd.Revit_Family ?? ""));
                dataRow.Append(CreateCell(fnd.Revit_Family_Type ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Footing_Width));
                dataRow.Append(CreateNumericCell(fnd.Footing_Depth));
                dataRow.Append(CreateNumericCell(fnd.Stem_Width));
                dataRow.Append(CreateNumericCell(fnd.Stem_Height));
                dataRow.Append(CreateNumericCell(fnd.Embed_Depth));
                dataRow.Append(CreateCell(fnd.Material_RC ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Main_Top ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Main_Bottom ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Stirrup ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Footing_Bottom ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Cover_Bottom));
                dataRow.Append(CreateNumericCell(fnd.Cover_Side));
                dataRow.Append(CreateNumericCell(fnd.Bearing_Capacity));
                dataRow.Append(CreateCell(fnd.Notes ?? ""));
                dataRow.Append(CreateCustomPropertiesCell(fnd.CustomProperties)); // v5.0: CustomProperties
                AssignCellReferences(dataRow);
                sheetData.AppendChild(dataRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one row per mat foundation entry with 17 cells each, covering slab thickness,
        /// downstand size, four rebar fields, covers and bearing capacity.
        /// </summary>
        private static void WriteCatalogMatFoundation(WorkbookPart workbookPart, List<MatFoundationCatalog> catalog)
        {
            if (catalog == null) return;

            Sheet sheet = GetSheet(workbookPart, "Catalog_MatFoundation");
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);
            uint rowIndex = 2;

            foreach (var fnd in catalog)
            {
                Row dataRow = new Row { RowIndex = rowIndex };
                dataRow.Append(CreateCell(fnd.Type_ID ?? ""));
                dataRow.Append(CreateCell(fnd.Member_Type ?? ""));
                dataRow.Append(CreateCell(fnd.Revit_Family ?? ""));
                dataRow.Append(CreateCell(fnd.Revit_Family_Type ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Slab_Thickness));
                dataRow.Append(CreateNumericCell(fnd.Downstand_Depth));
                dataRow.Append(CreateNumericCell(fnd.Downstand_Width));
                dataRow.Append(CreateCell(fnd.Material_RC ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Top_Short ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Top_Long ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Bottom_Short ?? ""));
                dataRow.Append(CreateCell(fnd.Rebar_Bottom_Long ?? ""));
                dataRow.Append(CreateNumericCell(fnd.Cover_Bottom));
                dataRow.Append(CreateNumericCell(fnd.Cover_Top));
                dataRow.Append(CreateNumericCell(fnd.Bearing_Capacity));
                dataRow.Append(CreateCell(fnd.Notes ?? ""));
                dataRow.Append(CreateCustomPropertiesCell(fnd.CustomProperties)); // v5.0: CustomProperties
                AssignCellReferences(dataRow);
                sheetData.AppendChild(dataRow);
                rowIndex++;
            }
        }

        /// <summary>
        /// Writes one row per pile entry with 18 cells each. Diameter, length, wall thickness,
        /// cover and design load are written as numeric cells, and the rest as text.
        /// </summary>
        private static void WriteCatalogPile(WorkbookPart workbookPart, List<PileCatalog> catalog)
        {
            if (catalog == null) return;

            Sheet sheet = GetSheet(workbookPart, "Catalog_Pile");
            if (sheet == null) return;

            SheetData sheetData = GetSheetData(workbookPart, sheet);
            if (sheetData == null) return;

            ClearDataRows(sheetData);
            uint rowIndex = 2;

            foreach (var pile in catalog)
            {
                Row dataRow = new Row { RowIndex = rowIndex };
                dataRow.Append(CreateCell(pile.Type_ID ?? ""));
                dataRow.Append(CreateCell(pile.Member_Type ?? ""));
                dataRow.Append(CreateCell(pile.Revit_Family ?? ""));
                dataRow.Append(CreateCell(pile.Revit_Family_Type ?? ""));
                dataRow.Append(CreateCell(pile.Pile_Type ?? ""));
                dataRow.Append(CreateNumericCell(pile.Diameter));
                dataRow.Append(CreateNumericCell(pile.Length));
                dataRow.Append(CreateCell(pile.Pile_Grade ?? ""));
                dataRow.Append(CreateNumericCell(pile.Wall_Thickness));
                dataRow.Append(CreateCell(pile.Joint_Type ?? ""));
                dataRow.Append(CreateCell(pile.Material_RC ?? ""));
                dataRow.Append(CreateCell(pile.Rebar_Main ?? ""));
                dataRow.Append(CreateCell(pile.Rebar_Spiral ?? ""));
                dataRow.Append(CreateNumericCell(pile.Cover));
                dataRow.Append(CreateCell(pile.Support_Type ?? ""));
                // Design_Load sits between the text columns Support_Type and Notes, so its column
                // position depends on this append order.
                dataRow.Append(CreateNumericCell(pile.Design_Load));
                dataRow.Append(CreateCell(pile.Notes ?? ""));
                dataRow.Append(CreateCustomPropertiesCell(pile.CustomProperties)); // v5.0: CustomProperties
                AssignCellReferences(dataRow);
                sheetData.AppendChild(dataRow);
                rowIndex++;
            }
        }
    }
}
