/*
 * Reads a structural-building workbook (.xlsx) through the Open XML SDK into one BuildingData
 * object. LoadWithRetry and Load wrap LoadInternal, which copies the file into memory, opens it
 * read-only and calls one reader per sheet. Each reader finds its sheet by exact name, skips the
 * header row and maps cells to model properties by column letter, using GetCellByColumnName,
 * GetCellValue and GetRowValues together with the Parse helpers. A missing sheet yields an empty
 * list or a default settings object rather than an error, and blank or unreadable cells become
 * empty strings, 0, 0.0, null or a fixed default text. After every sheet is read, LoadInternal
 * migrates legacy load settings, resolves tertiary-beam parents, validates, appends reader
 * warnings and builds the catalog cache, in that order; all members are static and share nothing
 * beyond the WorkbookPart passed to each reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DalviZo.Data;
using DalviZo.Core.Localization;
using DalviZo.Core.IO;

namespace DalviZo.Core;

// ══════════════════════════════════════════════════════════════════
// MB_ExcelReader.cs
//   - Global_Settings: Origin_X/Y/Z を読み込む追加対応
//   - Grid_Line: Distance → Span 変換ロジック追加（Span カラム優先）
//   - Catalog_XX: Structural_Color / Type_Color → Revit_Family / Revit_Family_Type 対応済み
//   - Catalog_Material: Unit カラム追加対応（既存）
// ══════════════════════════════════════════════════════════════════

public class MB_ExcelReader
{
    /// <summary>
    /// Runs LoadInternal up to maxRetries times, sleeping retryDelayMs between attempts, and
    /// retries only on IOException. The exception filter matches only while i &lt; maxRetries - 1,
    /// so with the default of 3, IOExceptions on attempts 0 and 1 sleep and retry, while an
    /// IOException on attempt 2 skips that handler and is wrapped by the general catch as
    /// InvalidDataException. FileNotFoundException derives from IOException, so a missing file is
    /// also retried before being wrapped. Any other exception type is wrapped on its first
    /// occurrence without retrying.
    /// </summary>
    public static BuildingData LoadWithRetry(string filePath, int maxRetries = 3, int retryDelayMs = 500)
    {
        // Holds the most recent IOException so the final throw can chain it as the inner
        // exception; it stays null when no IOException was caught.
        Exception lastEx = null;
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                return LoadInternal(filePath);
            }
            catch (IOException ex) when (i < maxRetries - 1)
            {
                lastEx = ex;
                // Blocks the calling thread for the whole delay. The next attempt starts the read
                // from scratch, because LoadInternal keeps no state between calls and builds a
                // fresh BuildingData each time.
                System.Threading.Thread.Sleep(retryDelayMs);
            }
            catch (Exception ex)
            {
                // Every failure that is not retried, including the ArgumentException for a blank
                // path and any parser or reader exception from LoadInternal, leaves as
                // InvalidDataException with a localized message built from the path and the
                // original message, and with the original exception attached as InnerException.
                throw new InvalidDataException(Lang.Get("io.excel.load_failed", filePath, ex.Message), ex);
            }
        }
        // Reached only when the loop body never runs, that is when maxRetries is zero or negative;
        // inside the loop every attempt either returns, throws, or moves on to a later attempt.
        throw new IOException(Lang.Get("io.excel.load_locked", maxRetries, filePath, lastEx?.Message ?? ""), lastEx);
    }

    /// <summary>
    /// Single attempt: with maxRetries 1 the retry filter is never true, so any failure, IO errors
    /// included, surfaces as InvalidDataException.
    /// </summary>
    public static BuildingData Load(string filePath)
        => LoadWithRetry(filePath, maxRetries: 1);

    /// <summary>
    /// Builds the whole BuildingData from one workbook in a fixed order: sheet readers, legacy load
    /// migration, parent-ID resolution, validation, then the catalog cache. Each reader returns an
    /// empty list or a default object when its sheet is absent, so a workbook holding only some of
    /// the sheets still loads.
    /// </summary>
    private static BuildingData LoadInternal(string filePath)
    {
        // The two guards throw exceptions that LoadWithRetry treats differently: ArgumentException
        // is wrapped at once, while FileNotFoundException, being an IOException, goes through the
        // retry loop first.
        if (string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException(Lang.Get("io.excel.path_empty"));
        if (!File.Exists(filePath))
            throw new FileNotFoundException(Lang.Get("io.excel.file_not_found", filePath));

        // materialWarnings collects number and unit problems found while reading Catalog_Material;
        // they are not thrown but are merged into the validation result after the validator has
        // run.
        var data = new BuildingData();
        var materialWarnings = new List<string>();
        bool hasLegacySpanEntry = false;

        // FileShare.ReadWrite lets the workbook be read while another process still has it open
        // for writing. The bytes are copied into a MemoryStream and the package is opened from
        // that copy with the read-only flag (second argument false), so parsing never reads from
        // the file stream itself.
        using var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        ms.Position = 0;
        using var doc      = SpreadsheetDocument.Open(ms, false);
        var       wbPart   = doc.WorkbookPart;

        // Global settings, grids, grid nodes and levels are read first; ReadGrids and ReadLevels
        // also fill each entry's cumulative Distance before they return.
        data.Global      = ReadGlobalSettings(wbPart);
        data.Grids       = ReadGrids(wbPart);
        data.Grid_Nodes  = ReadGridNodes(wbPart);
        data.Levels      = ReadLevels(wbPart);
        // The Span_Entry sheet is never parsed; its presence only sets a flag that becomes a
        // warning once validation has run.
        if (GetSheet(wbPart, "Span_Entry") != null)
            hasLegacySpanEntry = true;
        data.Metadata    = ReadBuildingMetadata(wbPart);

        // ReadCatalogs assigns the member and material catalogs on data directly and is the only
        // reader that receives the warning list.
        ReadCatalogs(wbPart, data, materialWarnings);

        // Foundation, connection and load catalogs are read here; each returns an empty list when
        // its sheet is missing.
        data.Catalog_IsolatedFoundation = ReadCatalogIsolatedFoundation(wbPart);
        data.Catalog_StripFoundation    = ReadCatalogStripFoundation(wbPart);
        data.Catalog_MatFoundation      = ReadCatalogMatFoundation(wbPart);
        data.Catalog_Pile               = ReadCatalogPile(wbPart);
        data.Catalog_Connection         = ReadCatalogConnection(wbPart);
        data.Catalog_WallLoad           = ReadCatalogWallLoad(wbPart);
        data.Catalog_PointLoad          = ReadCatalogPointLoad(wbPart);
        data.Catalog_LineLoad            = ReadCatalogLineLoad(wbPart);

        // No cross-sheet lookup happens while reading: each layout reader only converts its own
        // cells, and Type_ID, grid and floor texts are stored as written.
        data.Layout_Column          = ReadLayoutColumn(wbPart);
        data.Layout_MainBeam        = ReadLayoutMainBeam(wbPart);
        data.Layout_SecondaryBeam   = ReadLayoutSecondaryBeam(wbPart);
        data.Layout_Wall            = ReadLayoutWall(wbPart);
        data.Layout_Slab            = ReadLayoutSlab(wbPart);
        data.Layout_CantileverBeam  = ReadLayoutCantileverBeam(wbPart);
        data.Layout_CantileverSlab  = ReadLayoutCantileverSlab(wbPart);
        data.Layout_Brace           = ReadLayoutBrace(wbPart);
        data.Layout_Post            = ReadLayoutPost(wbPart);
        // All three load-setting tables are read as stored; MigrateLegacyLoadSettings runs further
        // down, after every one of these assignments has been made.
        data.Load_Settings_JPN      = ReadLoadSettingsJPN(wbPart);
        data.Load_Settings_INT      = ReadLoadSettingsINT(wbPart);
        data.Load_Settings          = ReadLoadSettings(wbPart);
        data.Structural_Plan        = ReadStructuralPlan(wbPart);

        // Snow load rows and load combinations are plain tables read in sheet order with no
        // post-processing here.
        data.Snow_Load_Settings = ReadSnowLoadSettings(wbPart);

        data.Load_Combinations      = ReadLoadCombinations(wbPart);

        // Tertiary beams are read after secondary beams, and both lists must be populated before
        // ResolveParentInstanceIds is called below.
        data.Layout_TertiaryBeam    = ReadLayoutTertiaryBeam(wbPart);
        data.Layout_WallOpening     = ReadLayoutWallOpening(wbPart);
        data.Layout_SlabOpening     = ReadLayoutSlabOpening(wbPart);

        // Foundation layouts and beam load layouts write no debug count, unlike most other
        // readers.
        data.Layout_IsolatedFoundation = ReadLayoutIsolatedFoundation(wbPart);
        data.Layout_StripFoundation    = ReadLayoutStripFoundation(wbPart);
        data.Layout_MatFoundation      = ReadLayoutMatFoundation(wbPart);
        data.Layout_Pile               = ReadLayoutPile(wbPart);

        data.Layout_BeamPointLoad = ReadLayoutBeamPointLoad(wbPart);
        data.Layout_BeamLineLoad  = ReadLayoutBeamLineLoad(wbPart);

        // v5.7.4: Migrate legacy load settings (e.g. Load_Settings_JPN) to official Load_Setting + Load_Combination
        data.MigrateLegacyLoadSettings();

        // v5.12.0: Resolve legacy Parent_Span_Index-based Tertiary Beam attachment to Parent_Instance_ID
        SpanSegmentSerializer.ResolveParentInstanceIds(data.Layout_TertiaryBeam, data.Layout_SecondaryBeam);

        // The validator is created only after migration and parent resolution, so it sees the data
        // in its final shape.
        var validator = new MB_CatalogValidator(data);
        var validation = validator.Validate();

        // Reader warnings are appended to the validator's warning list with the fixed Location
        // Catalog_Material, so they appear next to validator findings but never count as errors.
        foreach (var w in materialWarnings)
        {
            validation.Warnings.Add(new ValidationMessage
            {
                Location = "Catalog_Material",
                Message  = w,
                Severity = ValidationSeverity.Warning,
            });
        }

        // The legacy-sheet notice is a warning only; loading continues and no data is taken from
        // that sheet.
        if (hasLegacySpanEntry)
        {
            validation.Warnings.Add(new ValidationMessage
            {
                Location = "Span_Entry",
                Message  = "Legacy 'Span_Entry' sheet was detected and ignored "
                         + "(v5.0.0 file). Span data is now stored in Layout_SecondaryBeam "
                         + "/ Layout_TertiaryBeam as /-delimited columns. Re-export the file "
                         + "to remove this sheet.",
                Severity = ValidationSeverity.Warning,
            });
        }

        // Validation output goes only to the debug listener. Nothing here stops the load, even
        // when errors exist, so callers have to inspect data.ValidationResult themselves.
        if (validation.Errors.Count > 0 || validation.Warnings.Count > 0)
        {
            if (validation.Errors.Count > 0)
            {
                foreach (var err in validation.Errors)
                    Debug.WriteLine($"  ERROR   [{err.Location}]: {err.Message}");
            }
            if (validation.Warnings.Count > 0)
            {
                foreach (var warn in validation.Warnings)
                    Debug.WriteLine($"  WARNING [{warn.Location}]: {warn.Message}");
            }
        }
        else
        {
            Debug.WriteLine("  Validation passed — no errors or warnings.");
        }

        // The result is stored first and BuildCatalogCache runs last, after every catalog list has
        // reached its final state.
        data.ValidationResult = validation;
        data.BuildCatalogCache();

        Debug.WriteLine("──────────────────────────────────────────");
        return data;
    }

    // ──────────────────────────────────────────────────────────────
    // 建物概要
    // ──────────────────────────────────────────────────────────────

    private static BuildingMetadata ReadBuildingMetadata(WorkbookPart wbPart)
    {
        // Reads one record from row 2 of Building_Metadata, columns A to T; rows after that are
        // ignored. A missing sheet, missing sheet data or missing data row returns a
        // BuildingMetadata with its default values.
        var metadata = new BuildingMetadata();
        var sheet    = GetSheet(wbPart, "Building_Metadata");
        if (sheet == null) return metadata;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return metadata;

        var firstDataRow = sheetData.Elements<Row>().Skip(1).FirstOrDefault();
        if (firstDataRow == null) return metadata;

        // Twenty positions are fetched so that indexes 0 to 19 below are always present; missing
        // cells arrive as empty strings.
        var values = GetRowValues(firstDataRow, wbPart, 20);

        // int.TryParse sets the out value to 0 on failure, so a blank or non-integer story count
        // such as '3F' becomes 0 with no warning.
        int.TryParse(values[8]?.Trim(), out int storiesAbove);
        int.TryParse(values[9]?.Trim(), out int storiesBelow);

        metadata.Project_Name      = values[0]?.Trim() ?? "";
        metadata.Building_Name     = values[1]?.Trim() ?? "";
        metadata.Project_Code      = values[2]?.Trim() ?? "";
        metadata.Client_Name       = values[3]?.Trim() ?? "";
        metadata.Architect_Name    = values[4]?.Trim() ?? "";
        metadata.Created_Date      = values[5]?.Trim() ?? "";
        metadata.Modified_Date     = values[6]?.Trim() ?? "";
        metadata.Structure_Type    = values[7]?.Trim() ?? "";
        metadata.Stories_Above     = storiesAbove;
        metadata.Stories_Below     = storiesBelow;
        metadata.Building_Use      = values[10]?.Trim() ?? "";
        metadata.Design_Standard   = values[11]?.Trim() ?? "";
        metadata.Seismic_Zone      = values[12]?.Trim() ?? "";
        metadata.Site_Class        = values[13]?.Trim() ?? "";
        metadata.Seismic_System_X  = values[14]?.Trim() ?? "";
        metadata.Seismic_System_Y  = values[15]?.Trim() ?? "";
        // ParseDouble turns a blank or unreadable wind speed into 0.0.
        metadata.Basic_Wind_Speed  = ParseDouble(values[16]);
        metadata.Terrain_Category  = values[17]?.Trim() ?? "";
        metadata.Notes             = values[18]?.Trim() ?? "";
        // A blank Design_Phase becomes SchematicDesign; every other text field keeps an empty
        // string when its cell is blank.
        metadata.Design_Phase      = string.IsNullOrWhiteSpace(values[19]) ? "SchematicDesign" : values[19].Trim();

        Debug.WriteLine($"  Read Building_Metadata: {metadata.Building_Name}");
        return metadata;
    }

    // ──────────────────────────────────────────────────────────────
    // Global_Settings  ★ Origin_X/Y/Z 追加対応（v2 external coordinates）
    // ──────────────────────────────────────────────────────────────

    private static GlobalSettings ReadGlobalSettings(WorkbookPart wbPart)
    {
        // Reads key-value rows with the key in column A and the value in column B. Keys are
        // matched exactly after trimming, unknown keys are ignored, and if a key appears twice the
        // later row wins because each row simply overwrites the property.
        var settings = new GlobalSettings();

        // ★ v5.11.x: "Global_Settings" → legacy "Global" フォールバック対応
        var sheet = GetSheet(wbPart, "Global_Settings", legacyFallback: "Global");
        if (sheet == null) return settings;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return settings;

        // The first row is treated as a header and skipped, so a key placed in row 1 is never
        // read.
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA = GetCellByColumnName(row, "A");
            var cellB = GetCellByColumnName(row, "B");

            var key   = GetCellValue(cellA, wbPart);
            var value = GetCellValue(cellB, wbPart);

            if (string.IsNullOrWhiteSpace(key)) continue;

            switch (key.Trim())
            {
                case "Origin_X":         settings.Origin_X         = ParseDouble(value);               break;
                case "Origin_Y":         settings.Origin_Y         = ParseDouble(value);               break;
                case "Origin_Z":         settings.Origin_Z         = ParseDouble(value);               break;
                case "UnitSystem":       settings.UnitSystem       = value?.Trim() ?? "metric";        break;
                // A blank North_Direction falls back to Y+, while the origin coordinates and
                // True_North_Angle fall back to 0.0 through ParseDouble.
                case "North_Direction":  settings.North_Direction  = string.IsNullOrWhiteSpace(value) ? "Y+" : value.Trim(); break;
                case "True_North_Angle": settings.True_North_Angle = ParseDouble(value);               break;
            }
        }

        Debug.WriteLine($"  Read Global_Settings: Origin=({settings.Origin_X}, {settings.Origin_Y}, {settings.Origin_Z}), Unit={settings.UnitSystem}");
        return settings;
    }

    // ──────────────────────────────────────────────────────────────
    // Grid_Line  ★ Span カラム優先、Distance 互換対応
    // ──────────────────────────────────────────────────────────────

    private static List<GridLine> ReadGrids(WorkbookPart wbPart)
    {
        // Reads an axis from column A, a label from column B and a number from column C for each
        // grid line, deciding how to interpret column C from the header row. Rows missing axis or
        // label are skipped. Before returning, every GridLine has its Span filled and
        // MB_GridSystem.AccumulateGridDistances has set its absolute Distance.
        var grids = new List<GridLine>();
        var sheet = GetSheet(wbPart, "Grid_Line", legacyFallback: "Grids");
        if (sheet == null)
        {
            Debug.WriteLine("  [WARNING] Grid_Line sheet not found.");
            return grids;
        }

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return grids;

        // ヘッダー行を解析して列名 → 列番号マップを構築
        var headerRow = sheetData.Elements<Row>().FirstOrDefault();
        if (headerRow == null) return grids;

        // The header map stores the trimmed, upper-cased text of every header cell, so 'span',
        // 'Span ' and 'SPAN' all match. Only presence is tested: the value is still read from
        // column C, whichever column the matching header sits in.
        var headerMap = new List<string>();
        foreach (var cell in headerRow.Elements<Cell>())
        {
            var val = GetCellValue(cell, wbPart);
            headerMap.Add(val?.Trim().ToUpper() ?? "");
        }

        // ★ v6.0: Span is now standard. Distance is a legacy fallback.
        bool hasSpanCol     = headerMap.Contains("SPAN");
        // When both headers exist, Span wins and column C is read as a span.
        bool hasDistanceCol = headerMap.Contains("DISTANCE");

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA = GetCellByColumnName(row, "A");
            var cellB = GetCellByColumnName(row, "B");

            var axis  = GetCellValue(cellA, wbPart);
            var label = GetCellValue(cellB, wbPart);

            // Both axis and label are required; a row with only one of them is dropped without a
            // message.
            if (string.IsNullOrWhiteSpace(axis) || string.IsNullOrWhiteSpace(label))
                continue;

            // The branch is fixed for the whole sheet by the header, not chosen row by row.
            if (hasSpanCol)
            {
                // ★ v6.0: Span カラムから直接読む（Distance は廃止）
                var spanText = GetCellValue(GetCellByColumnName(row, "C"), wbPart);
                double span  = ParseDouble(spanText);

                grids.Add(new GridLine
                {
                    Axis     = axis.Trim(),
                    Label    = label.Trim(),
                    Span     = span,
                });
            }
            else if (hasDistanceCol)
            {
                // ★ v6.0: Legacy Distance fallback (old workbook without Span)
                // Distance is read into Span directly; Span→Distance conversion happens below
                var distText  = GetCellValue(GetCellByColumnName(row, "C"), wbPart);
                // The legacy value is parsed into Distance and Span is left at 0, because spans
                // can only be derived once every row of the axis has been collected.
                double dist   = ParseDouble(distText);
                grids.Add(new GridLine
                {
                    Axis     = axis.Trim(),
                    Label    = label.Trim(),
                    Distance = dist,          // temp holder
                    Span     = 0,             // will be computed
                });
            }
            else
            {
                // A header with neither SPAN nor DISTANCE fails only when the sheet has at least
                // one row with both axis and label; such a sheet with no data rows returns an
                // empty list. The exception leaves LoadInternal and is wrapped by LoadWithRetry.
                throw new InvalidDataException(Lang.Get("io.excel.grids_missing_column"));
            }
        }

        // ★ v6.0: Legacy files without Span must still open.  Convert the
        // old cumulative Distance values into per-axis Span values.
        if (hasDistanceCol && !hasSpanCol)
            ConvertDistanceToSpan(grids);

        // Accumulate user spans into scene distances (the inverse of the
        // conversion above).  After this call each GridLine.Distance holds
        // the absolute X or Y coordinate; Span remains the user-defined
        // distance from the previous gridline.
        MB_GridSystem.AccumulateGridDistances(grids);

        // By this point each entry's Span is the gap to the previous line on its axis and Distance
        // is the absolute coordinate.
        Debug.WriteLine($"  Read Grid_Line: {grids.Count} entries");
        return grids;
    }

    /// <summary>
    /// 旧形式（Distance 列のみ）から Span を差分計算する内部メソッド。
    /// AxisGroup ごとに Distance 昇順で差分を算出。
    /// </summary>
    private static void ConvertDistanceToSpan(List<GridLine> grids)
    {
        // Null or empty input returns at once; otherwise each GridLine object is updated in place,
        // so the caller's list keeps its original row order.
        if (grids == null || grids.Count == 0) return;

        // Grouping uses the trimmed Axis text exactly, so 'X' and 'x' form separate groups and are
        // converted independently.
        var groups = grids.GroupBy(g => g.Axis);
        foreach (var group in groups)
        {
            // Sorting by Distance keeps the differences positive even when rows are out of order.
            // Example: X lines at 6000, 0 and 13000 sort to 0, 6000, 13000 and receive spans 0,
            // 6000 and 7000.
            var sorted = group.OrderBy(g => g.Distance).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i == 0)
                {
                    // First gridline: Span = Distance (offset from origin)
                    sorted[i].Span = sorted[i].Distance;
                }
                else
                {
                    sorted[i].Span = sorted[i].Distance - sorted[i - 1].Distance;
                }
            }
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Grid_Nodes (Offset)
    // ──────────────────────────────────────────────────────────────

    private static List<GridNode> ReadGridNodes(WorkbookPart wbPart)
    {
        // Grid_Nodes is optional; a missing sheet returns an empty list without any debug message.
        var nodes = new List<GridNode>();
        var sheet = GetSheet(wbPart, "Grid_Nodes");
        if (sheet == null)
        {
            // Not mandatory if empty, but if sheet exists it should be read.
            return nodes;
        }

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return nodes;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Five positions, A to E: X label, Y label, X offset, Y offset and notes.
            var values = GetRowValues(row, wbPart, 5);
            // A row is kept when either label is present, so a node with only an X label is stored
            // with an empty Y_Label; both offsets default to 0.0 when blank.
            if (!string.IsNullOrWhiteSpace(values[0]) || !string.IsNullOrWhiteSpace(values[1]))
            {
                nodes.Add(new GridNode
                {
                    X_Label   = values[0].Trim(),
                    Y_Label   = values[1].Trim(),
                    Offset_X  = ParseDouble(values[2]),
                    Offset_Y  = ParseDouble(values[3]),
                    Notes     = values[4].Trim(),
                });
            }
        }
        Debug.WriteLine($"  Read Grid_Nodes: {nodes.Count} entries");
        return nodes;
    }

    // ──────────────────────────────────────────────────────────────
    // Levels
    // ──────────────────────────────────────────────────────────────

    private static List<Level> ReadLevels(WorkbookPart wbPart)
    {
        // Levels keep sheet order, which matters because AccumulateLevelDistances sums heights in
        // exactly that order.
        var levels = new List<Level>();
        var sheet  = GetSheet(wbPart, "Levels");
        if (sheet == null)
        {
            Debug.WriteLine("  [WARNING] Levels sheet not found.");
            return levels;
        }

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return levels;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var name             = GetCellValue(GetCellByColumnName(row, "A"), wbPart);
            var label            = GetCellValue(GetCellByColumnName(row, "B"), wbPart);
            var height_text      = GetCellValue(GetCellByColumnName(row, "C"), wbPart);
            var topOfBeamOffset  = GetCellValue(GetCellByColumnName(row, "D"), wbPart);
            var slOffset         = GetCellValue(GetCellByColumnName(row, "E"), wbPart);
            var level_type_text  = GetCellValue(GetCellByColumnName(row, "F"), wbPart);
            // Column G is not read here; column H holds Slab_On_Beam.
            var slabOnBeamText   = GetCellValue(GetCellByColumnName(row, "H"), wbPart);

            // Rows without a name in column A are dropped, even when they carry a label or a
            // height.
            if (string.IsNullOrWhiteSpace(name)) continue;

            // Height, top-of-beam offset and SL offset all become 0.0 when blank or unreadable.
            double height = ParseDouble(height_text);

            // TopOfBeamOffset / SLOffset 読み込み（空→0.0 フォールバック）
            double tob = ParseDouble(topOfBeamOffset);
            double sl  = ParseDouble(slOffset);

            // ★ v5.11.x: Level_Type が "GL" のとき Is_GL
            if (string.IsNullOrWhiteSpace(level_type_text)) level_type_text = "Standard";
            // The GL test ignores case, so 'gl' also marks the ground level, while Level_Type
            // keeps the text as written; a blank type is stored as Standard.
            bool isGL = level_type_text.Trim().Equals("GL", StringComparison.OrdinalIgnoreCase);
            // ★ v5.13.0: Slab_On_Beam は Revit ネイティブ仕様（スラブ上端 = レベル）。H 列で指定する。
            bool slabOnBeam = !string.IsNullOrWhiteSpace(slabOnBeamText)
                && (slabOnBeamText.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || slabOnBeamText.Trim() == "1");

            // Only 'TRUE' in any case, or '1', in column H enables Slab_On_Beam; 'yes' or 'Y'
            // leave it false. Forcing a GL level's height to 0 means it adds nothing to the
            // running total in AccumulateLevelDistances.
            levels.Add(new Level
            {
                Name                 = name.Trim(),
                Label                = label.Trim(),
                Height               = isGL ? 0 : height,   // GL は Revit で 0 から作るので Height は無視
                Top_of_Beam_Offset   = tob,
                SL_Offset            = sl,
                Level_Type           = level_type_text.Trim(),
                Is_GL                = isGL,
                Slab_On_Beam         = slabOnBeam,
            });
        }

        // ★ v6.0: Accumulate heights for Distance (Scene display Z coordinate)
        AccumulateLevelDistances(levels);

        Debug.WriteLine($"  Read Levels: {levels.Count} entries");
        return levels;
    }

    /// <summary>
    /// ★ v6.0: 階高を累積し、Distance（シーン表示用 Z 座標）を設定する。
    /// </summary>
    internal static void AccumulateLevelDistances(List<Level> levels)
    {
        // Distance is the running sum of Height in list order, so each level's Distance includes
        // its own height. Example: heights 0 (GL), 4000 and 3500 give Distances 0, 4000 and 7500.
        // After reordering or inserting levels, this has to be called again to keep Distance
        // consistent.
        double cumulative = 0;
        foreach (var level in levels)
        {
            cumulative    += level.Height;
            level.Distance = cumulative;
        }
    }

    // ──────────────────────────────────────────────────────────────
    // Catalog読み込み（v2: Structural_Color / Type_Color → Revit_Family / Revit_Family_Type）
    // ──────────────────────────────────────────────────────────────

    private static void ReadCatalogs(WorkbookPart wbPart, BuildingData data, List<string> materialWarnings)
    {
        // Fills eight catalog lists directly on data. Only the material reader can report
        // warnings; the other catalog readers quietly turn unreadable numbers into null or 0.0.
        data.Catalog_Column    = ReadCatalogColumn(wbPart);
        data.Catalog_MainBeam      = ReadCatalogMainBeam(wbPart);
        data.Catalog_SecondaryBeam = ReadCatalogSecondaryBeam(wbPart);
        data.Catalog_Wall          = ReadCatalogWall(wbPart);
        data.Catalog_Slab          = ReadCatalogSlab(wbPart);
        data.Catalog_Brace     = ReadCatalogBrace(wbPart);
        data.Catalog_Post      = ReadCatalogPost(wbPart);
        data.Catalog_Material  = ReadCatalogMaterial(wbPart, materialWarnings);
    }

    private static List<ColumnCatalog> ReadCatalogColumn(WorkbookPart wbPart)
    {
        // Columns A to Z map by position to properties; the first row is the header and rows with
        // a blank Type_ID are skipped. Section values A_S through Weight_Per_M use
        // ParseNullableDouble, so blank or unreadable cells stay null instead of becoming 0.
        var catalogs = new List<ColumnCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Column");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // GetRowValues fetches every position even when the row stores fewer cells, returning
            // empty strings for the gaps, so the indexed reads below never run past the list and
            // Trim never meets null.
            var values = GetRowValues(row, wbPart, 26); // User Excel: 26 columns
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                catalogs.Add(new ColumnCatalog
                {
                    Type_ID                      = values[0].Trim(),
                    Mark                         = values[1].Trim(),
                    Member_Type                  = values[2].Trim(),
                    Number_Of_Sections           = values[3].Trim(),
                    ShapeType_S                  = values[4].Trim(),
                    Section_Profile_S_Start      = values[5].Trim(),
                    Material_S                   = values[6].Trim(),
                    ShapeType_RC                 = values[7].Trim(),
                    Section_Profile_RC_Start     = values[8].Trim(),
                    Material_RC                  = values[9].Trim(),
                    Rebar_Main_X                 = values[10].Trim(),
                    Rebar_Main_Y                 = values[11].Trim(),
                    Rebar_Hoop                   = values[12].Trim(),
                    ShapeType_W                  = values[13].Trim(),
                    Section_Profile_W_Start      = values[14].Trim(),
                    Material_W                   = values[15].Trim(),
                    Revit_Family                 = values[16].Trim(),
                    Revit_Family_Type            = values[17].Trim(),
                    A_S                          = ParseNullableDouble(values[18]),
                    Ix_S                         = ParseNullableDouble(values[19]),
                    Iy_S                         = ParseNullableDouble(values[20]),
                    Zx_S                         = ParseNullableDouble(values[21]),
                    Weight_Per_M                 = ParseNullableDouble(values[22]),
                    Width_Thickness_Class        = values[23].Trim(),
                    Notes                        = values[24].Trim(),
                    CustomProperties             = ParseCustomProperties(values[25]),
                });
            }
        }
        Debug.WriteLine($"  Read Catalog_Column: {catalogs.Count} entries");
        return catalogs;
    }

    private static List<MainBeamCatalog> ReadCatalogMainBeam(WorkbookPart wbPart)
    {
        // Same pattern as the column catalog over 40 positions, A to AN, with Start, Middle and
        // End values for the S, RC and W section profiles and for the RC top, bottom and stirrup
        // rebar. Taper lengths and section values are nullable.
        var catalogs = new List<MainBeamCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_MainBeam");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Forty positions means indexes 0 to 39; a property added to the sheet needs both a
            // larger count here and a new index below.
            var values = GetRowValues(row, wbPart, 40);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                catalogs.Add(new MainBeamCatalog
                {
                    Type_ID                       = values[0].Trim(),
                    Mark                          = values[1].Trim(),
                    Member_Type                   = values[2].Trim(),
                    Number_Of_Sections            = values[3].Trim(),
                    ShapeType_S                   = values[4].Trim(),
                    Section_Profile_S_Start       = values[5].Trim(),
                    Section_Profile_S_Middle      = values[6].Trim(),
                    Section_Profile_S_End         = values[7].Trim(),
                    Material_S                    = values[8].Trim(),
                    ShapeType_RC                  = values[9].Trim(),
                    Section_Profile_RC_Start      = values[10].Trim(),
                    Section_Profile_RC_Middle     = values[11].Trim(),
                    Section_Profile_RC_End        = values[12].Trim(),
                    Material_RC                   = values[13].Trim(),
                    Rebar_Main_Top_Start          = values[14].Trim(),
                    Rebar_Main_Top_Middle         = values[15].Trim(),
                    Rebar_Main_Top_End            = values[16].Trim(),
                    Rebar_Main_Bottom_Start       = values[17].Trim(),
                    Rebar_Main_Bottom_Middle      = values[18].Trim(),
                    Rebar_Main_Bottom_End         = values[19].Trim(),
                    Rebar_Stirrup_Start           = values[20].Trim(),
                    Rebar_Stirrup_Middle          = values[21].Trim(),
                    Rebar_Stirrup_End             = values[22].Trim(),
                    ShapeType_W                   = values[23].Trim(),
                    Section_Profile_W_Start       = values[24].Trim(),
                    Section_Profile_W_Middle      = values[25].Trim(),
                    Section_Profile_W_End         = values[26].Trim(),
                    Material_W                    = values[27].Trim(),
                    Taper_Length_Start            = ParseNullableDouble(values[28]),
                    Taper_Length_End              = ParseNullableDouble(values[29]),
                    Revit_Family                  = values[30].Trim(),
                    Revit_Family_Type             = values[31].Trim(),
                    A_S                           = ParseNullableDouble(values[32]),
                    Ix_S                          = ParseNullableDouble(values[33]),
                    Iy_S                          = ParseNullableDouble(values[34]),
                    Zx_S                          = ParseNullableDouble(values[35]),
                    Weight_Per_M                  = ParseNullableDouble(values[36]),
                    Width_Thickness_Class         = values[37].Trim(),
                    Notes                         = values[38].Trim(),
                    CustomProperties              = ParseCustomProperties(values[39]),
                });
            }
        }
        Debug.WriteLine($"  Read Catalog_MainBeam: {catalogs.Count} entries");
        return catalogs;
    }

    private static List<SecondaryBeamCatalog> ReadCatalogSecondaryBeam(WorkbookPart wbPart)
    {
        // The index mapping matches ReadCatalogMainBeam exactly; changing one reader without the
        // other makes the two sheets read differently.
        var catalogs = new List<SecondaryBeamCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_SecondaryBeam");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 40);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                catalogs.Add(new SecondaryBeamCatalog
                {
                    Type_ID                       = values[0].Trim(),
                    Mark                          = values[1].Trim(),
                    Member_Type                   = values[2].Trim(),
                    Number_Of_Sections            = values[3].Trim(),
                    ShapeType_S                   = values[4].Trim(),
                    Section_Profile_S_Start       = values[5].Trim(),
                    Section_Profile_S_Middle      = values[6].Trim(),
                    Section_Profile_S_End         = values[7].Trim(),
                    Material_S                    = values[8].Trim(),
                    ShapeType_RC                  = values[9].Trim(),
                    Section_Profile_RC_Start      = values[10].Trim(),
                    Section_Profile_RC_Middle     = values[11].Trim(),
                    Section_Profile_RC_End        = values[12].Trim(),
                    Material_RC                   = values[13].Trim(),
                    Rebar_Main_Top_Start          = values[14].Trim(),
                    Rebar_Main_Top_Middle         = values[15].Trim(),
                    Rebar_Main_Top_End            = values[16].Trim(),
                    Rebar_Main_Bottom_Start       = values[17].Trim(),
                    Rebar_Main_Bottom_Middle      = values[18].Trim(),
                    Rebar_Main_Bottom_End         = values[19].Trim(),
                    Rebar_Stirrup_Start           = values[20].Trim(),
                    Rebar_Stirrup_Middle          = values[21].Trim(),
                    Rebar_Stirrup_End             = values[22].Trim(),
                    ShapeType_W                   = values[23].Trim(),
                    Section_Profile_W_Start       = values[24].Trim(),
                    Section_Profile_W_Middle      = values[25].Trim(),
                    Section_Profile_W_End         = values[26].Trim(),
                    Material_W                    = values[27].Trim(),
                    Taper_Length_Start            = ParseNullableDouble(values[28]),
                    Taper_Length_End              = ParseNullableDouble(values[29]),
                    Revit_Family                  = values[30].Trim(),
                    Revit_Family_Type             = values[31].Trim(),
                    A_S                           = ParseNullableDouble(values[32]),
                    Ix_S                          = ParseNullableDouble(values[33]),
                    Iy_S                          = ParseNullableDouble(values[34]),
                    Zx_S                          = ParseNullableDouble(values[35]),
                    Weight_Per_M                  = ParseNullableDouble(values[36]),
                    Width_Thickness_Class         = values[37].Trim(),
                    Notes                         = values[38].Trim(),
                    CustomProperties              = ParseCustomProperties(values[39]),
                });
            }
        }
        Debug.WriteLine($"  Read Catalog_SecondaryBeam: {catalogs.Count} entries");
        return catalogs;
    }

    private static List<WallCatalog> ReadCatalogWall(WorkbookPart wbPart)
    {
        // Seventeen positions, A to Q. Unlike the column and beam catalogs, the RC section profile
        // sits in column E before the shape type in column F.
        var catalogs = new List<WallCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Wall");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        // 17列目 CustomProperties (Q列) を読み込み
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 17);
            // The object is built only for a non-blank Type_ID; every text column is trimmed and
            // the last one is parsed as JSON.
            if (!string.IsNullOrWhiteSpace(values[0]))
                catalogs.Add(new WallCatalog
                {
                    Type_ID = values[0].Trim(), Mark = values[1].Trim(), Member_Type = values[2].Trim(),
                    Number_Of_Sections = values[3].Trim(), Section_Profile_RC_Start = values[4].Trim(), ShapeType_RC = values[5].Trim(),
                    Material_RC = values[6].Trim(), Rebar_Vertical = values[7].Trim(), Rebar_Horizontal = values[8].Trim(),
                    Rebar_Opening_Vertical = values[9].Trim(), Rebar_Opening_Horizontal = values[10].Trim(), Rebar_Opening_Diagonal = values[11].Trim(),
                    Rebar_Tie = values[12].Trim(), Revit_Family = values[13].Trim(), Revit_Family_Type = values[14].Trim(),
                    Notes = values[15].Trim(), CustomProperties = ParseCustomProperties(values[16]),
                });
        }
        Debug.WriteLine($"  Read Catalog_Wall: {catalogs.Count} entries");
        return catalogs;
    }

    private static List<SlabCatalog> ReadCatalogSlab(WorkbookPart wbPart)
    {
        // Sixteen positions, A to P; column L carries a Load_ID, which the slab entry keeps as
        // text without checking it against any load table.
        var catalogs = new List<SlabCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Slab");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // 16列目 CustomProperties (P列) 読み込み
            var values = GetRowValues(row, wbPart, 16);
            if (!string.IsNullOrWhiteSpace(values[0]))
                catalogs.Add(new SlabCatalog
                {
                    Type_ID = values[0].Trim(), Mark = values[1].Trim(), Member_Type = values[2].Trim(),
                    Number_Of_Sections = values[3].Trim(), Section_Profile_RC_Start = values[4].Trim(), ShapeType_RC = values[5].Trim(),
                    Material_RC = values[6].Trim(), Rebar_Top_Short = values[7].Trim(), Rebar_Top_Long = values[8].Trim(),
                    Rebar_Bottom_Short = values[9].Trim(), Rebar_Bottom_Long = values[10].Trim(), Load_ID = values[11].Trim(),
                    Revit_Family = values[12].Trim(), Revit_Family_Type = values[13].Trim(),
                    Notes = values[14].Trim(), CustomProperties = ParseCustomProperties(values[15]),
                });
        }
        Debug.WriteLine($"  Read Catalog_Slab: {catalogs.Count} entries");
        return catalogs;
    }

    // ──────────────────────────────────────────────────────────────
    // Catalog_Brace
    // ──────────────────────────────────────────────────────────────

    private static List<BraceCatalog> ReadCatalogBrace(WorkbookPart wbPart)
    {
        // Steel, RC and W sections have only Start and End profiles here, with no Middle, and the
        // RC rebar is a single main and tie pair. Rows with a blank Type_ID are skipped.
        var catalogs = new List<BraceCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Brace");
        // 列数: 28列
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 28);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                catalogs.Add(new BraceCatalog
                {
                    Type_ID                    = values[0].Trim(),
                    Mark                       = values[1].Trim(),
                    Member_Type                = values[2].Trim(),
                    Number_Of_Sections         = values[3].Trim(),
                    ShapeType_S                = values[4].Trim(),
                    Section_Profile_S_Start    = values[5].Trim(),
                    Section_Profile_S_End      = values[6].Trim(),
                    Material_S                 = values[7].Trim(),
                    ShapeType_RC               = values[8].Trim(),
                    Section_Profile_RC_Start   = values[9].Trim(),
                    Section_Profile_RC_End     = values[10].Trim(),
                    Material_RC                = values[11].Trim(),
                    Rebar_Main                 = values[12].Trim(),
                    Rebar_Tie                  = values[13].Trim(),
                    ShapeType_W                = values[14].Trim(),
                    Section_Profile_W_Start    = values[15].Trim(),
                    Section_Profile_W_End      = values[16].Trim(),
                    Material_W                 = values[17].Trim(),
                    Revit_Family               = values[18].Trim(),
                    Revit_Family_Type          = values[19].Trim(),
                    A_S                        = ParseNullableDouble(values[20]),
                    Ix_S                       = ParseNullableDouble(values[21]),
                    Iy_S                       = ParseNullableDouble(values[22]),
                    Zx_S                       = ParseNullableDouble(values[23]),
                    Weight_Per_M               = ParseNullableDouble(values[24]),
                    Width_Thickness_Class      = values[25].Trim(),
                    Notes                      = values[26].Trim(),
                    CustomProperties           = ParseCustomProperties(values[27]),
                });
            }
        }
        Debug.WriteLine($"  Read Catalog_Brace: {catalogs.Count} entries");
        return catalogs;
    }

    // ──────────────────────────────────────────────────────────────
    // Catalog_Post  ★ v9.5.0
    // ──────────────────────────────────────────────────────────────

    private static List<PostCatalog> ReadCatalogPost(WorkbookPart wbPart)
    {
        // Uses the same 26-position order as Catalog_Column, so a row copied between the two
        // sheets lines up column for column.
        var catalogs = new List<PostCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Post");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 26);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                catalogs.Add(new PostCatalog
                {
                    Type_ID                 = values[0].Trim(),
                    Mark                    = values[1].Trim(),
                    Member_Type             = values[2].Trim(),
                    Number_Of_Sections      = values[3].Trim(),
                    ShapeType_S             = values[4].Trim(),
                    Section_Profile_S_Start = values[5].Trim(),
                    Material_S              = values[6].Trim(),
                    ShapeType_RC            = values[7].Trim(),
                    Section_Profile_RC_Start= values[8].Trim(),
                    Material_RC             = values[9].Trim(),
                    Rebar_Main_X            = values[10].Trim(),
                    Rebar_Main_Y            = values[11].Trim(),
                    Rebar_Hoop              = values[12].Trim(),
                    ShapeType_W             = values[13].Trim(),
                    Section_Profile_W_Start = values[14].Trim(),
                    Material_W              = values[15].Trim(),
                    Revit_Family            = values[16].Trim(),
                    Revit_Family_Type       = values[17].Trim(),
                    A_S                     = ParseNullableDouble(values[18]),
                    Ix_S                    = ParseNullableDouble(values[19]),
                    Iy_S                    = ParseNullableDouble(values[20]),
                    Zx_S                    = ParseNullableDouble(values[21]),
                    Weight_Per_M            = ParseNullableDouble(values[22]),
                    Width_Thickness_Class   = values[23].Trim(),
                    Notes                   = values[24].Trim(),
                    CustomProperties        = ParseCustomProperties(values[25]),
                });
            }
        }
        Debug.WriteLine($"  Read Catalog_Post: {catalogs.Count} entries");
        return catalogs;
    }

    // ──────────────────────────────────────────────────────────────
    // Catalog_Material ★ Unit カラム追加対応
    // ──────────────────────────────────────────────────────────────

    private static List<MaterialCatalog> ReadCatalogMaterial(WorkbookPart wbPart, List<string> warnings)
    {
        // Eleven positions, A to K. Material_ID is required; numbers that fail to parse are kept
        // as null and reported through the warnings list instead of stopping the load.
        var catalogs = new List<MaterialCatalog>();
        var sheet    = GetSheet(wbPart, "Catalog_Material");
        if (sheet == null) return catalogs;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return catalogs;

        // Accepted units compare without regard to case; a blank Unit is allowed and raises no
        // warning.
        var validUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kg-CO2e/kg", "kg-CO2e/m3",
        };

        // rowNum is raised before each row is handled, including rows later skipped for a blank
        // ID, so the first data row reports as 2, matching the sheet's numbering with the header
        // in row 1.
        int rowNum = 1; // ヘッダー行はスキップ済み
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            rowNum++;
            // ★ v5.1 拡張: F=E_Modulus, G=G_Modulus, H=Poisson_Ratio (+3 列)
            // 11列目 CustomProperties (K列) 読み込みを追加
            var values = GetRowValues(row, wbPart, 11);

            var id = values[0]?.Trim();
            if (!string.IsNullOrWhiteSpace(id))
            {
                // Density and CO2_Factor stay null when unreadable; the checks below tell that
                // case apart from a blank cell, which is not reported. Example: '7,850' fails
                // under the invariant culture and produces a warning, while an empty cell is
                // simply null.
                double? density     = ParseNullableDouble(values[2]);
                double? co2Factor   = ParseNullableDouble(values[3]);
                string  unit        = values[4]?.Trim() ?? "";

                // バリデーション: 数値パース失敗時に警告
                if (!density.HasValue && !string.IsNullOrWhiteSpace(values[2]))
                    warnings?.Add($"Row {rowNum}: Density '{values[2]}' could not be parsed as number. Treating as null.");
                if (!co2Factor.HasValue && !string.IsNullOrWhiteSpace(values[3]))
                    warnings?.Add($"Row {rowNum}: CO2_Factor '{values[3]}' could not be parsed as number. Treating as null.");

                // バリデーション: 不正な Unit 値
                if (!string.IsNullOrEmpty(unit) && !validUnits.Contains(unit))
                    warnings?.Add($"Unknown Unit '{unit}' in row {rowNum}. Expected: kg-CO2e/kg or kg-CO2e/m3.");

                // The entry is added even after a warning, so a bad number never drops the
                // material.
                catalogs.Add(new MaterialCatalog
                {
                    Material_ID    = id,
                    Category       = values[1]?.Trim() ?? "",
                    Density        = density,
                    CO2_Factor     = co2Factor,
                    Unit           = unit,
                    // ★ v5.1 拡張値の読み込み（空欄なら null = 未指定）
                    E_Modulus      = ParseNullableDouble(values[5]),
                    G_Modulus      = ParseNullableDouble(values[6]),
                    Poisson_Ratio  = ParseNullableDouble(values[7]),
                    Standard       = values[8]?.Trim() ?? "",
                    Notes          = values[9]?.Trim() ?? "",
                    CustomProperties = ParseCustomProperties(values[10]), // K列読み込み
                });
            }
        }

        Debug.WriteLine($"  Read Catalog_Material: {catalogs.Count} entries");
        return catalogs;
    }

    // ──────────────────────────────────────────────────────────────
    // 基礎・接合部・荷重カタログ
    // ──────────────────────────────────────────────────────────────

    private static List<IsolatedFoundationCatalog> ReadCatalogIsolatedFoundation(WorkbookPart wbPart)
    {
        var list = new List<IsolatedFoundationCatalog>();
        // GetSheetData returns null for a null sheet, so one check covers both a missing sheet and
        // a sheet without data. Twenty-two positions, A to V: plan sizes, depth and embed depth
        // use ParseDouble and become 0.0 when blank, while step, pedestal, cover and bearing
        // values stay nullable.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_IsolatedFoundation"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v7.0.0: Added Notes (U) and CustomProperties (V)
            var values = GetRowValues(row, wbPart, 22);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new IsolatedFoundationCatalog {
                    Type_ID=values[0].Trim(), Member_Type=values[1].Trim(),
                    Revit_Family=values[2].Trim(), Revit_Family_Type=values[3].Trim(),
                    Shape=values[4].Trim(), Width_X=ParseDouble(values[5]), Width_Y=ParseDouble(values[6]), Depth=ParseDouble(values[7]),
                    Depth_Step1=ParseNullableDouble(values[8]), Embed_Depth=ParseDouble(values[9]),
                    Pedestal_Width_X=ParseNullableDouble(values[10]), Pedestal_Width_Y=ParseNullableDouble(values[11]), Pedestal_Height=ParseNullableDouble(values[12]),
                    Material_RC=values[13].Trim(), Rebar_Bottom_X=values[14].Trim(), Rebar_Bottom_Y=values[15].Trim(),
                    Rebar_Top_X=values[16].Trim(), Rebar_Top_Y=values[17].Trim(), Cover_Bottom=ParseNullableDouble(values[18]),
                    Bearing_Capacity=ParseNullableDouble(values[19]),
                    Notes=values[20].Trim(), CustomProperties=ParseCustomProperties(values[21])
                });
        }
        Debug.WriteLine($"  Read Catalog_IsolatedFoundation: {list.Count} entries");
        return list;
    }

    private static List<StripFoundationCatalog> ReadCatalogStripFoundation(WorkbookPart wbPart)
    {
        var list = new List<StripFoundationCatalog>();
        // Nineteen positions, A to S; footing and stem sizes and embed depth default to 0.0, while
        // the two covers and bearing capacity stay null when blank.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_StripFoundation"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v7.0.0: Added Notes (R) and CustomProperties (S)
            var values = GetRowValues(row, wbPart, 19);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new StripFoundationCatalog {
                    Type_ID=values[0].Trim(), Member_Type=values[1].Trim(),
                    Revit_Family=values[2].Trim(), Revit_Family_Type=values[3].Trim(),
                    Footing_Width=ParseDouble(values[4]), Footing_Depth=ParseDouble(values[5]),
                    Stem_Width=ParseDouble(values[6]), Stem_Height=ParseDouble(values[7]), Embed_Depth=ParseDouble(values[8]),
                    Material_RC=values[9].Trim(), Rebar_Main_Top=values[10].Trim(), Rebar_Main_Bottom=values[11].Trim(),
                    Rebar_Stirrup=values[12].Trim(), Rebar_Footing_Bottom=values[13].Trim(), Cover_Bottom=ParseNullableDouble(values[14]), Cover_Side=ParseNullableDouble(values[15]),
                    Bearing_Capacity=ParseNullableDouble(values[16]),
                    Notes=values[17].Trim(), CustomProperties=ParseCustomProperties(values[18])
                }); 
        }
        Debug.WriteLine($"  Read Catalog_StripFoundation: {list.Count} entries");
        return list;
    }

    private static List<MatFoundationCatalog> ReadCatalogMatFoundation(WorkbookPart wbPart)
    {
        var list = new List<MatFoundationCatalog>();
        // Seventeen positions, A to Q; slab thickness defaults to 0.0, while downstand sizes,
        // covers and bearing capacity stay nullable.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_MatFoundation"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v7.0.0: Added Notes (P) and CustomProperties (Q)
            var values = GetRowValues(row, wbPart, 17);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new MatFoundationCatalog {
                    Type_ID=values[0].Trim(), Member_Type=values[1].Trim(),
                    Revit_Family=values[2].Trim(), Revit_Family_Type=values[3].Trim(),
                    Slab_Thickness=ParseDouble(values[4]), Downstand_Depth=ParseNullableDouble(values[5]), Downstand_Width=ParseNullableDouble(values[6]),
                    Material_RC=values[7].Trim(), Rebar_Top_Short=values[8].Trim(), Rebar_Top_Long=values[9].Trim(),
                    Rebar_Bottom_Short=values[10].Trim(), Rebar_Bottom_Long=values[11].Trim(), Cover_Bottom=ParseNullableDouble(values[12]), Cover_Top=ParseNullableDouble(values[13]),
                    Bearing_Capacity=ParseNullableDouble(values[14]),
                    Notes=values[15].Trim(), CustomProperties=ParseCustomProperties(values[16])
                });
        }
        Debug.WriteLine($"  Read Catalog_MatFoundation: {list.Count} entries");
        return list;
    }

    private static List<PileCatalog> ReadCatalogPile(WorkbookPart wbPart)
    {
        var list = new List<PileCatalog>();
        // Eighteen positions, A to R; diameter and length default to 0.0, while wall thickness,
        // cover and design load are nullable.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_Pile"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v7.0.0: Added Notes (Q) and CustomProperties (R)
            var values = GetRowValues(row, wbPart, 18);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new PileCatalog {
                    Type_ID=values[0].Trim(), Member_Type=values[1].Trim(),
                    Revit_Family=values[2].Trim(), Revit_Family_Type=values[3].Trim(),
                    Pile_Type=values[4].Trim(), Diameter=ParseDouble(values[5]), Length=ParseDouble(values[6]),
                    Pile_Grade=values[7].Trim(), Wall_Thickness=ParseNullableDouble(values[8]), Joint_Type=values[9].Trim(),
                    Material_RC=values[10].Trim(), Rebar_Main=values[11].Trim(), Rebar_Spiral=values[12].Trim(), Cover=ParseNullableDouble(values[13]),
                    Support_Type=values[14].Trim(), Design_Load=ParseNullableDouble(values[15]),
                    Notes=values[16].Trim(), CustomProperties=ParseCustomProperties(values[17])
                }); 
        }
        Debug.WriteLine($"  Read Catalog_Pile: {list.Count} entries");
        return list;
    }

    private static List<ConnectionCatalog> ReadCatalogConnection(WorkbookPart wbPart)
    {
        var list = new List<ConnectionCatalog>();
        // Nine positions, A to I, all kept as trimmed text except CustomProperties, which is
        // parsed as JSON.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_Connection"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 9);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new ConnectionCatalog { Type_ID=values[0].Trim(), Member_Type=values[1].Trim(), Revit_Family=values[2].Trim(), Revit_Family_Type=values[3].Trim(), Connection_Type=values[4].Trim(), Bolt_Grade=values[5].Trim(), Weld_Type=values[6].Trim(), Notes=values[7].Trim(), CustomProperties=ParseCustomProperties(values[8]) });
        }
        Debug.WriteLine($"  Read Catalog_Connection: {list.Count} entries");
        return list;
    }

    private static List<WallLoadCatalog> ReadCatalogWallLoad(WorkbookPart wbPart)
    {
        var list = new List<WallLoadCatalog>();
        // The wall, point and line load catalogs share one six-position shape: ID, description, a
        // dead-load value that becomes 0.0 when blank, a live-load value that stays null when
        // blank, notes and CustomProperties.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_WallLoad"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 6);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new WallLoadCatalog { Load_ID=values[0].Trim(), Description=values[1].Trim(), DL_Area=ParseDouble(values[2]), LL_Area=ParseNullableDouble(values[3]), Notes=values[4].Trim(), CustomProperties=ParseCustomProperties(values[5]) });
        }
        Debug.WriteLine($"  Read Catalog_WallLoad: {list.Count} entries");
        return list;
    }

    private static List<PointLoadCatalog> ReadCatalogPointLoad(WorkbookPart wbPart)
    {
        var list = new List<PointLoadCatalog>();
        // Same six-position shape as the wall load catalog, with P_Dead required and P_Live
        // nullable.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_PointLoad"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 6);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new PointLoadCatalog { Load_ID=values[0].Trim(), Description=values[1].Trim(), P_Dead=ParseDouble(values[2]), P_Live=ParseNullableDouble(values[3]), Notes=values[4].Trim(), CustomProperties=ParseCustomProperties(values[5]) });
        }
        Debug.WriteLine($"  Read Catalog_PointLoad: {list.Count} entries");
        return list;
    }

    private static List<LineLoadCatalog> ReadCatalogLineLoad(WorkbookPart wbPart)
    {
        var list = new List<LineLoadCatalog>();
        // Same six-position shape again, with W_Dead required and W_Live nullable.
        var sheetData = GetSheetData(wbPart, GetSheet(wbPart, "Catalog_LineLoad"));
        if (sheetData == null) return list;
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 6);
            if (!string.IsNullOrWhiteSpace(values[0]))
                list.Add(new LineLoadCatalog { Load_ID=values[0].Trim(), Description=values[1].Trim(), W_Dead=ParseDouble(values[2]), W_Live=ParseNullableDouble(values[3]), Notes=values[4].Trim(), CustomProperties=ParseCustomProperties(values[5]) });
        }
        Debug.WriteLine($"  Read Catalog_LineLoad: {list.Count} entries");
        return list;
    }

    private static List<LayoutColumn> ReadLayoutColumn(WorkbookPart wbPart)
    {
        // Each cell is looked up by letter, A to R, rather than through GetRowValues; both routes
        // use GetCellByColumnName, so rows with and without cell references are read the same way.
        var list     = new List<LayoutColumn>();
        var sheet    = GetSheet(wbPart, "Layout_Column");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        // v7.0.0: Column_Base_Type column introduced between Type_ID and Rotation.
        // v9.2.0: Restraint_Code (N) / Column_Base_Joint (O) / Base_End_Release_Code (P) /
        // Column_Top_Joint (Q) / Top_End_Release_Code (R)。Connection 列は撤去済み。
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA  = GetCellByColumnName(row, "A");
            var cellB  = GetCellByColumnName(row, "B");
            var cellC  = GetCellByColumnName(row, "C");
            var cellD  = GetCellByColumnName(row, "D");
            var cellE  = GetCellByColumnName(row, "E");
            var cellF  = GetCellByColumnName(row, "F");
            var cellG  = GetCellByColumnName(row, "G");
            var cellH  = GetCellByColumnName(row, "H");
            var cellI  = GetCellByColumnName(row, "I");
            var cellJ  = GetCellByColumnName(row, "J");
            var cellK  = GetCellByColumnName(row, "K");
            var cellL  = GetCellByColumnName(row, "L");
            var cellM  = GetCellByColumnName(row, "M");
            var cellN  = GetCellByColumnName(row, "N");
            var cellO  = GetCellByColumnName(row, "O");
            var cellP  = GetCellByColumnName(row, "P");
            var cellQ  = GetCellByColumnName(row, "Q");
            var cellR  = GetCellByColumnName(row, "R");

            // GetCellValue returns an empty string for a missing cell, so none of these values is
            // null even where the code below uses null-conditional calls.
            var instanceId       = GetCellValue(cellA, wbPart);
            var floor            = GetCellValue(cellB, wbPart);
            var gridInt          = GetCellValue(cellC, wbPart);
            var typeId           = GetCellValue(cellD, wbPart);
            var columnBaseType   = GetCellValue(cellE, wbPart);
            var rotation         = GetCellValue(cellF, wbPart);
            var offsetX          = GetCellValue(cellG, wbPart);
            var offsetY          = GetCellValue(cellH, wbPart);
            var offsetBase       = GetCellValue(cellI, wbPart);
            var offsetTop        = GetCellValue(cellJ, wbPart);
            var isVoid           = GetCellValue(cellK, wbPart);
            var notes            = GetCellValue(cellL, wbPart);
            var customProperties = GetCellValue(cellM, wbPart);
            var restraintCode    = GetCellValue(cellN, wbPart);
            var columnBaseJoint  = GetCellValue(cellO, wbPart);
            var baseEndReleaseCode = GetCellValue(cellP, wbPart);
            var columnTopJoint   = GetCellValue(cellQ, wbPart);
            var topEndReleaseCode = GetCellValue(cellR, wbPart);

            // Floor and grid intersection are the only required cells; a row with a blank Type_ID
            // is still kept with an empty Type_ID.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(gridInt)) continue;

            // Boolean-typed cells arrive as TRUE or FALSE, so both a checked Boolean cell and the
            // text 'true' set Is_Void; any other text, including '1' typed as text, leaves it
            // false.
            bool voidFlag = isVoid?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true;
            var column = new LayoutColumn
            {
                Floor                = floor.Trim(),
                Grid_Intersection    = gridInt.Trim(),
                Type_ID              = typeId?.Trim() ?? "",
                // v7.0.0: new
                Column_Base_Type     = columnBaseType?.Trim() ?? "",
                Rotation             = ParseDouble(rotation),
                Offset_X             = ParseDouble(offsetX),
                Offset_Y             = ParseDouble(offsetY),
                Offset_Base          = ParseDouble(offsetBase),
                Offset_Top           = ParseDouble(offsetTop),
                Is_Void              = voidFlag,
                Notes                = notes?.Trim() ?? "",
                CustomProperties     = ParseCustomProperties(customProperties),
                // v9.2.0: Code references + Column top joint / top release (replaces Connection)
                Restraint_Code            = restraintCode?.Trim() ?? "",
                Column_Base_Joint         = string.IsNullOrWhiteSpace(columnBaseJoint) ? "Rigid" : columnBaseJoint.Trim(),
                Base_End_Release_Code     = baseEndReleaseCode?.Trim() ?? "",
                Column_Top_Joint          = string.IsNullOrWhiteSpace(columnTopJoint) ? "Rigid" : columnTopJoint.Trim(),
                Top_End_Release_Code      = topEndReleaseCode?.Trim() ?? "",
            };
            // Instance_ID is assigned only when the cell has text, so a blank cell keeps whatever
            // value a new LayoutColumn starts with.
            if (!string.IsNullOrWhiteSpace(instanceId))
                column.Instance_ID = instanceId.Trim();
            list.Add(column);
        }

        Debug.WriteLine($"  Read Layout_Column: {list.Count} entries");
        return list;
    }

    private static List<LayoutMainBeam> ReadLayoutMainBeam(WorkbookPart wbPart)
    {
        // Reads twenty positions, A to T, through GetRowValues; floor, start grid and end grid are
        // required.
        var list  = new List<LayoutMainBeam>();
        var sheet = GetSheet(wbPart, "Layout_MainBeam");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        // A=Instance_ID, B=Floor, C=Start_Grid, D=End_Grid, E=Type_ID,
        // F,G,H=OffsetStart XYZ, I,J,K=OffsetEnd XYZ, L=Rotation, M=Justification,
        // N=Joint_Start, O=Joint_End, P=Is_Void, Q=Notes, R=CustomProperties,
        // S=End_Release_Start_Code, T=End_Release_End_Code
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values           = GetRowValues(row, wbPart, 20);
            var instanceId       = values[0];
            var floor            = values[1];
            var sGrid            = values[2];
            var eGrid            = values[3];
            var typeId           = values[4];
            var isVoid           = values[15];
            var notes            = values[16];
            var customProperties = values[17];

            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(sGrid) || string.IsNullOrWhiteSpace(eGrid)) continue;

            // isVoid is never null here because GetRowValues fills missing cells with empty
            // strings, which is why Trim is called directly.
            bool voidFlag = isVoid.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            // Blank Justification becomes Top and blank joints become Rigid, while every offset
            // and Rotation falls back to 0.0.
            var beam = new LayoutMainBeam
            {
                Floor                 = floor.Trim(),
                Start_Grid            = sGrid.Trim(),
                End_Grid              = eGrid.Trim(),
                Type_ID               = typeId.Trim(),
                Offset_Start_X        = ParseDouble(values[5]),
                Offset_Start_Y        = ParseDouble(values[6]),
                Offset_Start_Z        = ParseDouble(values[7]),
                Offset_End_X          = ParseDouble(values[8]),
                Offset_End_Y          = ParseDouble(values[9]),
                Offset_End_Z          = ParseDouble(values[10]),
                Rotation              = ParseDouble(values[11]),
                Justification         = string.IsNullOrWhiteSpace(values[12]) ? "Top" : values[12].Trim(),
                Joint_Start           = string.IsNullOrWhiteSpace(values[13]) ? "Rigid" : values[13].Trim(),
                Joint_End             = string.IsNullOrWhiteSpace(values[14]) ? "Rigid" : values[14].Trim(),
                Is_Void               = voidFlag,
                Notes                 = notes.Trim(),
                CustomProperties      = ParseCustomProperties(customProperties),
                End_Release_Start_Code= values[18]?.Trim() ?? "",
                End_Release_End_Code  = values[19]?.Trim() ?? "",
            };
            // Same Instance_ID rule as the column layout: only a non-blank cell overrides the
            // object's starting value.
            if (!string.IsNullOrWhiteSpace(instanceId))
                beam.Instance_ID = instanceId.Trim();
            list.Add(beam);
        }

        Debug.WriteLine($"  Read Layout_MainBeam: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Layout_SecondaryBeam（スパン列は DeserializeWithTrailing で展開）
    // ──────────────────────────────────────────────────────────────

    private static List<LayoutSecondaryBeam> ReadLayoutSecondaryBeam(WorkbookPart wbPart)
    {
        // Nineteen positions, A to S. Columns D and G to L hold slash-delimited span data that
        // SpanSegmentSerializer expands into a list; the remaining columns are single values.
        var list  = new List<LayoutSecondaryBeam>();
        var sheet = GetSheet(wbPart, "Layout_SecondaryBeam");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values      = GetRowValues(row, wbPart, 19);
            var instanceId  = values[0];
            var floor       = values[1];
            var areaCode    = values[2];
            var direction   = values[4];
            var divisionVal = values[5];
            var jointStart  = values[12];
            var jointEnd    = values[13];
            var isVoid      = values[14];
            var notes       = values[15];
            var customProps = values[16];

            // Rows need a floor and an area code; a blank direction is kept as an empty string.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(areaCode)) continue;

            // A blank or non-integer Division becomes 0 through TryParse and is passed to the
            // serializer as such.
            int.TryParse(divisionVal, out int division);
            bool voidFlag = isVoid.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);

            // Argument order does not follow column order: column L (index 11) is passed before J
            // (index 9), and K (index 10) comes last after the two out parameters, which return
            // the trailing slab type ID and slab Z offset stored on the beam.
            var spans = SpanSegmentSerializer.DeserializeWithTrailing(
                division, values[3], values[6], values[7], values[8], values[11], values[9],
                out string trailingSlabTypeId, out double trailingOffsetSlabZ, values[10]);

            // Secondary beam joints default to Pin when blank, whereas main beams default to
            // Rigid.
            var beam = new LayoutSecondaryBeam
            {
                Floor                        = floor.Trim(),
                Area_Code                    = areaCode.Trim(),
                Direction                    = direction.Trim(),
                Division                     = division,
                Spans                        = spans,
                Trailing_Slab_Type_ID        = trailingSlabTypeId,
                Trailing_Offset_Slab_Z       = trailingOffsetSlabZ,
                Joint_Start                  = string.IsNullOrWhiteSpace(jointStart) ? "Pin" : jointStart.Trim(),
                Joint_End                    = string.IsNullOrWhiteSpace(jointEnd) ? "Pin" : jointEnd.Trim(),
                Is_Void                      = voidFlag,
                Notes                        = notes.Trim(),
                CustomProperties             = ParseCustomProperties(customProps),
                End_Release_Start_Code       = values[17]?.Trim() ?? "",
                End_Release_End_Code         = values[18]?.Trim() ?? "",
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                beam.Instance_ID = instanceId.Trim();
            list.Add(beam);
        }

        Debug.WriteLine($"  Read Layout_SecondaryBeam: {list.Count} entries");
        return list;
    }

    private static List<LayoutWall> ReadLayoutWall(WorkbookPart wbPart)
    {
        // Columns A to M by letter, with the wall load ID in column J; floor and both grids are
        // required.
        var list  = new List<LayoutWall>();
        var sheet = GetSheet(wbPart, "Layout_Wall");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA = GetCellByColumnName(row, "A");
            var cellB = GetCellByColumnName(row, "B");
            var cellC = GetCellByColumnName(row, "C");
            var cellD = GetCellByColumnName(row, "D");
            var cellE = GetCellByColumnName(row, "E");
            var cellF = GetCellByColumnName(row, "F");
            var cellG = GetCellByColumnName(row, "G");
            var cellH = GetCellByColumnName(row, "H");
            var cellI = GetCellByColumnName(row, "I");
            var cellJ = GetCellByColumnName(row, "J");
            var cellK = GetCellByColumnName(row, "K");
            var cellL = GetCellByColumnName(row, "L");
            var cellM = GetCellByColumnName(row, "M");

            var instanceId = GetCellValue(cellA, wbPart);
            var floor       = GetCellValue(cellB, wbPart);
            var sGrid       = GetCellValue(cellC, wbPart);
            var eGrid       = GetCellValue(cellD, wbPart);
            var typeId      = GetCellValue(cellE, wbPart);
            var oSX         = GetCellValue(cellF, wbPart);
            var oSY         = GetCellValue(cellG, wbPart);
            var oEX         = GetCellValue(cellH, wbPart);
            var oEY         = GetCellValue(cellI, wbPart);
            var wallLoadId  = GetCellValue(cellJ, wbPart);

            var isVoid      = GetCellValue(cellK, wbPart);
            var notes       = GetCellValue(cellL, wbPart);
            var customProperties = GetCellValue(cellM, wbPart);

            // Type_ID may be blank; the wall is kept with an empty Type_ID and offsets default to
            // 0.0.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(sGrid) || string.IsNullOrWhiteSpace(eGrid)) continue;

            var wall = new LayoutWall
            {
                Floor           = floor.Trim(),
                Start_Grid      = sGrid.Trim(),
                End_Grid        = eGrid.Trim(),
                Type_ID         = typeId?.Trim() ?? "",
                Offset_Start_X  = ParseDouble(oSX),
                Offset_Start_Y  = ParseDouble(oSY),
                Offset_End_X    = ParseDouble(oEX),
                Offset_End_Y    = ParseDouble(oEY),
                Wall_Load_ID    = wallLoadId?.Trim() ?? "",
                Is_Void         = isVoid?.Trim().Equals("TRUE", System.StringComparison.OrdinalIgnoreCase) == true,
                Notes           = notes?.Trim() ?? "",
                CustomProperties= ParseCustomProperties(customProperties),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                wall.Instance_ID = instanceId.Trim();
            list.Add(wall);
        }

        Debug.WriteLine($"  Read Layout_Wall: {list.Count} entries");
        return list;
    }

    private static List<LayoutSlab> ReadLayoutSlab(WorkbookPart wbPart)
    {
        // Columns A to H; floor and area code are required, and CustomProperties is read straight
        // from column H while the object is built.
        var list  = new List<LayoutSlab>();
        var sheet = GetSheet(wbPart, "Layout_Slab");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA = GetCellByColumnName(row, "A");
            var cellB = GetCellByColumnName(row, "B");
            var cellC = GetCellByColumnName(row, "C"); // ★ v5.0.0: Zone → AreaCode
            var cellD = GetCellByColumnName(row, "D");
            var cellE = GetCellByColumnName(row, "E");
            var cellF = GetCellByColumnName(row, "F");
            var cellG = GetCellByColumnName(row, "G");
            var cellH = GetCellByColumnName(row, "H");

            var instanceId = GetCellValue(cellA, wbPart);
            var floor       = GetCellValue(cellB, wbPart);
            var areaCode    = GetCellValue(cellC, wbPart); // v5.0.0: AreaCode
            var typeId      = GetCellValue(cellD, wbPart);
            var oZVal       = GetCellValue(cellE, wbPart);
            var isVoid      = GetCellValue(cellF, wbPart);
            var notes       = GetCellValue(cellG, wbPart);

            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(areaCode)) continue;

            // A blank or unreadable Z offset becomes 0.0.
            double offsetZ = ParseDouble(oZVal);
            bool voidFlag = isVoid?.Trim().Equals("TRUE", System.StringComparison.OrdinalIgnoreCase) == true;

            var slab = new LayoutSlab
            {
                Floor           = floor.Trim(),
                Area_Code       = areaCode.Trim(),
                Type_ID         = typeId?.Trim() ?? "",
                Offset_Z        = offsetZ,
                Is_Void         = voidFlag,
                Notes           = notes?.Trim() ?? "",
                CustomProperties = ParseCustomProperties(GetCellValue(cellH, wbPart)),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                slab.Instance_ID = instanceId.Trim();
            list.Add(slab);
        }

        Debug.WriteLine($"  Read Layout_Slab: {list.Count} entries");
        return list;
    }

    private static List<LayoutCantileverBeam> ReadLayoutCantileverBeam(WorkbookPart wbPart)
    {
        // Reads columns A to V by letter; the meaning of each column is noted on its lookup below.
        var list  = new List<LayoutCantileverBeam>();
        var sheet = GetSheet(wbPart, "Layout_CantileverBeam");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // A=Instance_ID, B=Floor, C=Type, D=Base_Grid, E=Direction
            // F=Length, G=Type_ID
            // H,I,J=OffsetStart XYZ, K,L,M=OffsetEnd XYZ, N=Rotation, O=Justification
            // P=Joint_Start, Q=Joint_End, R=Is_Void, S=Notes, T=CustomProperties
            // U=End_Release_Start_Code, V=End_Release_End_Code
            var cellA = GetCellByColumnName(row, "A"); // Instance_ID
            var cellB = GetCellByColumnName(row, "B"); // Floor
            var cellC = GetCellByColumnName(row, "C"); // Type → LayoutCantileverBeam.Type
            var cellD = GetCellByColumnName(row, "D"); // Base_Grid
            var cellE = GetCellByColumnName(row, "E"); // Direction
            var cellF = GetCellByColumnName(row, "F"); // Length
            var cellG = GetCellByColumnName(row, "G"); // Type_ID
            var cellH = GetCellByColumnName(row, "H"); // OffsetStart X
            var cellI = GetCellByColumnName(row, "I"); // OffsetStart Y
            var cellJ = GetCellByColumnName(row, "J"); // OffsetStart Z
            var cellK = GetCellByColumnName(row, "K"); // OffsetEnd X
            var cellL = GetCellByColumnName(row, "L"); // OffsetEnd Y
            var cellM = GetCellByColumnName(row, "M"); // OffsetEnd Z
            var cellN = GetCellByColumnName(row, "N"); // Rotation
            var cellO = GetCellByColumnName(row, "O"); // Justification
            var cellP = GetCellByColumnName(row, "P"); // Joint_Start
            var cellQ = GetCellByColumnName(row, "Q"); // Joint_End
            var cellR = GetCellByColumnName(row, "R"); // Is_Void
            var cellS = GetCellByColumnName(row, "S"); // Notes
            var cellT = GetCellByColumnName(row, "T"); // CustomProperties
            var cellU = GetCellByColumnName(row, "U"); // End_Release_Start_Code
            var cellV = GetCellByColumnName(row, "V"); // End_Release_End_Code

            var instanceId       = GetCellValue(cellA, wbPart);
            var floor            = GetCellValue(cellB, wbPart);
            var cantType         = GetCellValue(cellC, wbPart);
            var baseGrid         = GetCellValue(cellD, wbPart);
            var direction        = GetCellValue(cellE, wbPart);
            var lengthStr        = GetCellValue(cellF, wbPart);
            var typeId           = GetCellValue(cellG, wbPart);
            var offsetStartX     = GetCellValue(cellH, wbPart);
            var offsetStartY     = GetCellValue(cellI, wbPart);
            var offsetStartZ     = GetCellValue(cellJ, wbPart);
            var offsetEndX       = GetCellValue(cellK, wbPart);
            var offsetEndY       = GetCellValue(cellL, wbPart);
            var offsetEndZ       = GetCellValue(cellM, wbPart);
            var rotation         = GetCellValue(cellN, wbPart);
            var justification    = GetCellValue(cellO, wbPart);
            var jointStart       = GetCellValue(cellP, wbPart);
            var jointEnd         = GetCellValue(cellQ, wbPart);
            var isVoid           = GetCellValue(cellR, wbPart);
            var notes            = GetCellValue(cellS, wbPart);
            var customProperties = GetCellValue(cellT, wbPart);

            // The required pair is floor and the cantilever Type in column C; Base_Grid and
            // Direction may be blank and are stored as empty strings.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(cantType)) continue;

            bool voidFlag = isVoid?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true;

            // A blank Length becomes 0.0, Justification defaults to Top and both joints to Rigid,
            // matching the main beam defaults.
            var beam = new LayoutCantileverBeam
            {
                Floor           = floor.Trim(),
                Type            = cantType.Trim(),
                Base_Grid       = baseGrid?.Trim() ?? "",
                Direction       = direction?.Trim() ?? "",
                Length          = ParseDouble(lengthStr),
                Type_ID         = typeId?.Trim() ?? "",
                Offset_Start_X  = ParseDouble(offsetStartX),
                Offset_Start_Y  = ParseDouble(offsetStartY),
                Offset_Start_Z  = ParseDouble(offsetStartZ),
                Offset_End_X    = ParseDouble(offsetEndX),
                Offset_End_Y    = ParseDouble(offsetEndY),
                Offset_End_Z    = ParseDouble(offsetEndZ),
                Rotation        = ParseDouble(rotation),
                Justification   = string.IsNullOrWhiteSpace(justification) ? "Top" : justification.Trim(),
                Joint_Start     = string.IsNullOrWhiteSpace(jointStart) ? "Rigid" : jointStart.Trim(),
                Joint_End       = string.IsNullOrWhiteSpace(jointEnd)   ? "Rigid" : jointEnd.Trim(),
                Is_Void         = voidFlag,
                Notes           = notes?.Trim() ?? "",
                CustomProperties= ParseCustomProperties(customProperties),
                End_Release_Start_Code = GetCellValue(cellU, wbPart)?.Trim() ?? "",
                End_Release_End_Code = GetCellValue(cellV, wbPart)?.Trim() ?? "",
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                beam.Instance_ID = instanceId.Trim();
            list.Add(beam);
        }

        Debug.WriteLine($"  Read Layout_CantileverBeam: {list.Count} entries");
        return list;
    }

    private static List<LayoutCantileverSlab> ReadLayoutCantileverSlab(WorkbookPart wbPart)
    {
        var list  = new List<LayoutCantileverSlab>();
        var sheet = GetSheet(wbPart, "Layout_CantileverSlab");
        if (sheet == null) return list;

        // Columns A to J, read by letter.
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // A=Instance_ID, B=Floor, C=Base_Grid, D=Direction
            // E=Length, F=Type_ID, G=Offset_Z
            // H=Is_Void, I=Notes, J=CustomProperties
            var cellA = GetCellByColumnName(row, "A"); // Instance_ID
            var cellB = GetCellByColumnName(row, "B"); // Floor
            var cellC = GetCellByColumnName(row, "C"); // Base_Grid
            var cellD = GetCellByColumnName(row, "D"); // Direction
            var cellE = GetCellByColumnName(row, "E"); // Length
            var cellF = GetCellByColumnName(row, "F"); // Type_ID
            var cellG = GetCellByColumnName(row, "G"); // Offset_Z
            var cellH = GetCellByColumnName(row, "H"); // Is_Void
            var cellI = GetCellByColumnName(row, "I"); // Notes
            var cellJ = GetCellByColumnName(row, "J"); // CustomProperties

            var instanceId       = GetCellValue(cellA, wbPart);
            var floor            = GetCellValue(cellB, wbPart);
            var baseGrid         = GetCellValue(cellC, wbPart);
            var direction        = GetCellValue(cellD, wbPart);
            var lengthStr        = GetCellValue(cellE, wbPart);
            var typeId           = GetCellValue(cellF, wbPart);
            var offsetZ          = GetCellValue(cellG, wbPart);
            var isVoid           = GetCellValue(cellH, wbPart);
            var notes            = GetCellValue(cellI, wbPart);
            var customProperties = GetCellValue(cellJ, wbPart);

            // Floor and Base_Grid are required here, whereas the cantilever beam requires Type
            // instead of a grid.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(baseGrid)) continue;

            bool voidFlag = isVoid?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true;

            var slab = new LayoutCantileverSlab
            {
                Floor           = floor.Trim(),
                Base_Grid       = baseGrid.Trim(),
                Direction       = direction?.Trim() ?? "",
                Length          = ParseDouble(lengthStr),
                Type_ID         = typeId?.Trim() ?? "",
                Offset_Z        = ParseDouble(offsetZ),
                Is_Void         = voidFlag,
                Notes           = notes?.Trim() ?? "",
                CustomProperties= ParseCustomProperties(customProperties),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                slab.Instance_ID = instanceId.Trim();
            list.Add(slab);
        }

        Debug.WriteLine($"  Read Layout_CantileverSlab: {list.Count} entries");
        return list;
    }

    private static StructuralPlanSettings ReadStructuralPlan(WorkbookPart wbPart)
    {
        // Reads key-value rows with the key in column A, the value in B, and a parameter name and
        // description in C and D. Unlike most readers, it writes no debug line.
        var settings = new StructuralPlanSettings();
        var sheet    = GetSheet(wbPart, "Structural_Plan");
        if (sheet == null) return settings;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return settings;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA = GetCellByColumnName(row, "A");
            var cellB = GetCellByColumnName(row, "B");
            var cellC = GetCellByColumnName(row, "C");
            var cellD = GetCellByColumnName(row, "D");
            var key         = GetCellValue(cellA, wbPart);
            var value       = GetCellValue(cellB, wbPart);
            var paramName   = GetCellValue(cellC, wbPart) ?? "";
            var description = GetCellValue(cellD, wbPart) ?? "";

            if (string.IsNullOrWhiteSpace(key)) continue;

            // ParameterMetadata is recorded for every non-blank key before the switch, so keys the
            // switch does not recognise still keep their name and description; a repeated key
            // overwrites the earlier pair.
            string trimmedKey = key.Trim();

            // ★ v5.12.x Plan UI: パラメータ名／説明を保持
            settings.ParameterMetadata[trimmedKey] = (paramName?.Trim() ?? "", description?.Trim() ?? "");

            // Unrecognised keys change no setting, and every numeric setting falls back to 0.0
            // when its value is blank or unreadable.
            switch (trimmedKey)
            {
                case "Text_Height_Grid":          settings.Text_Height_Grid          = ParseDouble(value); break;
                case "Text_Height_Member":        settings.Text_Height_Member        = ParseDouble(value); break;
                case "Text_Offset_Beam":          settings.Text_Offset_Beam          = ParseDouble(value); break;
                case "Line_Weight_Grid":          settings.Line_Weight_Grid          = ParseDouble(value); break;
                case "Line_Weight_Column":        settings.Line_Weight_Column        = ParseDouble(value); break;
                case "Line_Weight_Beam":          settings.Line_Weight_Beam          = ParseDouble(value); break;
                case "Line_Weight_Brace":         settings.Line_Weight_Brace         = ParseDouble(value); break;
                case "Line_Weight_Slab":          settings.Line_Weight_Slab          = ParseDouble(value); break;
                case "Dimension_Text_Height":     settings.Dimension_Text_Height     = ParseDouble(value); break;
                case "Dimension_Arrow_Size":      settings.Dimension_Arrow_Size      = ParseDouble(value); break;
                case "Dimension_Extension":       settings.Dimension_Extension       = ParseDouble(value); break;
                case "Dimension_Offset":          settings.Dimension_Offset          = ParseDouble(value); break;
                case "Brace_Line_Offset":         settings.Brace_Line_Offset         = ParseDouble(value); break;
                case "Brace_Cutback":             settings.Brace_Cutback             = ParseDouble(value); break;
                // ★ v5.5.0: ブレース芯をはり芯に合わせる flag
                // （ParseDouble で 0/1 を一旦受け、bool には >0 で変換する）
                case "Brace_Snap_To_Beam_Center":
                {
                    // The flag is true only for a number above zero: '1' or '0.5' enables it,
                    // while '0', a blank cell or 'yes' all parse to 0.0 and leave it off.
                    double raw = ParseDouble(value);
                    settings.Brace_Snap_To_Beam_Center = raw > 0.0;
                    break;
                }
                case "Grid_Extension_Start":      settings.Grid_Extension_Start      = ParseDouble(value); break;
                case "Grid_Extension_End":        settings.Grid_Extension_End        = ParseDouble(value); break;
                case "Grid_Balloon_Offset_Base":  settings.Grid_Balloon_Offset_Base  = ParseDouble(value); break;
                // 4本の寸法ギャップ設定
                case "Dimension_Gap_Y1":          settings.Dimension_Gap_Y1          = ParseDouble(value); break;
                case "Dimension_Gap_Y2":          settings.Dimension_Gap_Y2          = ParseDouble(value); break;
                case "Dimension_Gap_X1":          settings.Dimension_Gap_X1          = ParseDouble(value); break;
                case "Dimension_Gap_X2":          settings.Dimension_Gap_X2          = ParseDouble(value); break;
                case "Dimension_Base_Offset_Y":   settings.Dimension_Base_Offset_Y   = ParseDouble(value); break;
                case "Dimension_Base_Offset_X":   settings.Dimension_Base_Offset_X   = ParseDouble(value); break;
                // ★ v5.12.x: Link Planning UI 用追加プロパティ
                case "Label_Offset_Column":       settings.Label_Offset_Column       = ParseDouble(value); break;
                case "Post_Display_Tolerance":    settings.Post_Display_Tolerance    = ParseDouble(value); break;
                // ★ v5.13.0: 施工図 GL レベル
                case "GL_Level":                  settings.GL_Level                  = ParseDouble(value); break;
            }
        }
        return settings;
    }

    private static List<LayoutPost> ReadLayoutPost(WorkbookPart wbPart)
    {
        // Columns A to R by letter; the code references and base and top joint columns sit after
        // CustomProperties in M to R.
        var list  = new List<LayoutPost>();
        var sheet = GetSheet(wbPart, "Layout_Post");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA  = GetCellByColumnName(row, "A");
            var cellB  = GetCellByColumnName(row, "B");
            var cellC  = GetCellByColumnName(row, "C");
            var cellD  = GetCellByColumnName(row, "D");
            var cellE  = GetCellByColumnName(row, "E");
            var cellF  = GetCellByColumnName(row, "F");
            var cellG  = GetCellByColumnName(row, "G");
            var cellH  = GetCellByColumnName(row, "H");
            var cellI  = GetCellByColumnName(row, "I");
            var cellJ  = GetCellByColumnName(row, "J");
            var cellK  = GetCellByColumnName(row, "K");
            var cellL  = GetCellByColumnName(row, "L");
            var cellM  = GetCellByColumnName(row, "M");
            var cellN  = GetCellByColumnName(row, "N");
            var cellO  = GetCellByColumnName(row, "O");
            var cellP  = GetCellByColumnName(row, "P");
            var cellQ  = GetCellByColumnName(row, "Q");
            var cellR  = GetCellByColumnName(row, "R");

            var instanceId       = GetCellValue(cellA, wbPart);
            var floor            = GetCellValue(cellB, wbPart);
            var gridIntersection = GetCellValue(cellC, wbPart);
            var typeId           = GetCellValue(cellD, wbPart);
            var posX             = GetCellValue(cellE, wbPart);
            var posY             = GetCellValue(cellF, wbPart);
            var rotation         = GetCellValue(cellG, wbPart);
            var offsetBase       = GetCellValue(cellH, wbPart);
            var offsetTop        = GetCellValue(cellI, wbPart);
            var isVoid           = GetCellValue(cellJ, wbPart);
            var notes            = GetCellValue(cellK, wbPart);
            var customProperties = GetCellValue(cellL, wbPart);
            var restraintCode    = GetCellValue(cellM, wbPart);
            var postBaseType     = GetCellValue(cellN, wbPart);
            var postBaseJoint    = GetCellValue(cellO, wbPart);
            var baseEndReleaseCode = GetCellValue(cellP, wbPart);
            var postTopJoint     = GetCellValue(cellQ, wbPart);
            var topEndReleaseCode = GetCellValue(cellR, wbPart);

            // Floor and Type_ID are required; the grid intersection may be blank and is then
            // stored as an empty string next to the numeric Position_X and Position_Y.
            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(typeId)) continue;

            // Base and top joints default to Pin when blank, whereas Layout_Column defaults to
            // Rigid.
            var post = new LayoutPost
            {
                Floor             = floor.Trim(),
                Grid_Intersection = gridIntersection?.Trim() ?? "",
                Type_ID           = typeId.Trim(),
                Position_X        = ParseDouble(posX),
                Position_Y        = ParseDouble(posY),
                Rotation          = ParseDouble(rotation),
                Offset_Base       = ParseDouble(offsetBase),
                Offset_Top        = ParseDouble(offsetTop),
                Is_Void           = isVoid?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true,
                Notes             = notes?.Trim() ?? "",
                CustomProperties  = ParseCustomProperties(customProperties),
                Restraint_Code    = restraintCode?.Trim() ?? "",
                Post_Base_Type    = postBaseType?.Trim() ?? "",
                Post_Base_Joint   = string.IsNullOrWhiteSpace(postBaseJoint) ? "Pin" : postBaseJoint.Trim(),
                Base_End_Release_Code = baseEndReleaseCode?.Trim() ?? "",
                Post_Top_Joint    = string.IsNullOrWhiteSpace(postTopJoint)  ? "Pin" : postTopJoint.Trim(),
                Top_End_Release_Code = topEndReleaseCode?.Trim() ?? "",
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                post.Instance_ID = instanceId.Trim();
            list.Add(post);
        }

        Debug.WriteLine($"  Read Layout_Post: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Load_Settings v2 読み込み（既存互換）
    // ──────────────────────────────────────────────────────────────

    private static List<LoadSetting> ReadLoadSettings(WorkbookPart wbPart)
    {
        // Seven positions, A to G; rows need a Load_ID, and the four load values default to 0.0
        // when blank or unreadable.
        var list  = new List<LoadSetting>();
        var sheet = GetSheet(wbPart, "Load_Setting");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 7);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                double dl       = ParseDouble(values[2]);
                double llFloor  = ParseDouble(values[3]);
                double llFrame  = ParseDouble(values[4]);
                double llSeismic= ParseDouble(values[5]);

                list.Add(new LoadSetting
                {
                    Load_ID    = values[0].Trim(),
                    Room_Name  = values[1].Trim(),
                    DL         = dl,
                    LL_Floor   = llFloor,
                    LL_Frame   = llFrame,
                    LL_Seismic = llSeismic,
                    Notes      = values[6].Trim(),
                });
            }
        }
        Debug.WriteLine($"  Read Load_Settings: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Load_Setting_JPN
    // ──────────────────────────────────────────────────────────────

    private static List<LoadSettingJPN> ReadLoadSettingsJPN(WorkbookPart wbPart)
    {
        var list  = new List<LoadSettingJPN>();
        var sheet = GetSheet(wbPart, "Load_Setting_JPN");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Nine positions, A to I; column G is the roof flag and H the snow zone ID.
            var values = GetRowValues(row, wbPart, 9);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                double dl        = ParseDouble(values[2]);
                double llFloor   = ParseDouble(values[3]);
                double llFrame   = ParseDouble(values[4]);
                double llSeismic = ParseDouble(values[5]);
                // 'TRUE' in any case matches, which also covers Boolean-typed cells after
                // GetCellValue converts them.
                bool   isRoof    = values[6].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);

                // ★ v5.11.x: Load_Setting_JPN に Snow_Zone_ID 列を追加
                list.Add(new LoadSettingJPN
                {
                    Load_ID         = values[0].Trim(),
                    Room_Name       = values[1].Trim(),
                    DL              = dl,
                    LL_Floor        = llFloor,
                    LL_Frame        = llFrame,
                    LL_Seismic      = llSeismic,
                    Is_Roof         = isRoof,
                    Snow_Zone_ID    = values[7].Trim(),
                    Notes           = values[8].Trim(),
                });
            }
        }
        Debug.WriteLine($"  Read Load_Settings_JPN: {list.Count} entries");
        return list;
    }

    private static List<LoadSettingINT> ReadLoadSettingsINT(WorkbookPart wbPart)
    {
        var list  = new List<LoadSettingINT>();
        var sheet = GetSheet(wbPart, "Load_Setting_INT");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Eleven positions, A to K; the three load values default to 0.0 and the load case
            // names are kept as text.
            var values = GetRowValues(row, wbPart, 11);
            if (!string.IsNullOrWhiteSpace(values[0]))
            {
                bool isRoof = values[8].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);

                list.Add(new LoadSettingINT
                {
                    Load_ID            = values[0].Trim(),
                    Description        = values[1].Trim(),
                    DL                 = ParseDouble(values[2]),
                    SDL                = ParseDouble(values[3]),
                    LL                 = ParseDouble(values[4]),
                    Load_Case_DL       = values[5].Trim(),
                    Load_Case_SDL      = values[6].Trim(),
                    Load_Case_LL       = values[7].Trim(),
                    Is_Roof            = isRoof,
                    Snow_Zone_ID       = values[9].Trim(),
                    Notes              = values[10].Trim(),
                });
            }
        }
        Debug.WriteLine($"  Read Load_Settings_INT: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Layout_TertiaryBeam
    // ──────────────────────────────────────────────────────────────

    private static List<LayoutTertiaryBeam> ReadLayoutTertiaryBeam(WorkbookPart wbPart)
    {
        var list  = new List<LayoutTertiaryBeam>();
        var sheet = GetSheet(wbPart, "Layout_TertiaryBeam");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        // A=Instance_ID, B=Floor, C=Parent_Instance_ID, D=Parent_Area_Code, E=Parent_Direction,
        // F=Parent_Span_Index, G=Direction, H=Division, I..O=スパン列,
        // P=Joint_Start, Q=Joint_End, R=Is_Void, S=Notes, T=CustomProperties,
        // U=End_Release_Start_Code, V=End_Release_End_Code
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Twenty-two positions, A to V; only Floor is required, so a row with a blank parent
            // or direction is still read.
            var values      = GetRowValues(row, wbPart, 22);
            var instanceId  = values[0];
            var floor       = values[1];
            var parentId    = values[2];
            var parentArea  = values[3];
            var parentDir   = values[4];
            var parentSpan  = values[5];
            var direction   = values[6];
            var divisionVal = values[7];
            var jointStart  = values[15];
            var jointEnd    = values[16];
            var isVoid      = values[17];
            var notes       = values[18];
            var customProps = values[19];

            if (string.IsNullOrWhiteSpace(floor)) continue;

            int.TryParse(divisionVal, out int division);
            // Parent_Span_Index becomes 0 when blank or non-integer; LoadInternal later hands this
            // list together with the secondary beams to ResolveParentInstanceIds.
            int.TryParse(parentSpan, out int parentSpanIndex);
            bool voidFlag = isVoid.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase);

            var spans = SpanSegmentSerializer.DeserializeWithTrailing(
                division, values[8], values[9], values[10], values[11], values[12], values[13],
                out string trailingSlabTypeId, out double trailingOffsetSlabZ, values[14]);

            // Tertiary beam joints default to Pin, like the secondary beams; parent fields are
            // trimmed but not checked here.
            var beam = new LayoutTertiaryBeam
            {
                Floor                   = floor.Trim(),
                Parent_Instance_ID      = parentId.Trim(),
                Parent_Area_Code        = parentArea.Trim(),
                Parent_Direction        = parentDir.Trim(),
                Parent_Span_Index       = parentSpanIndex,
                Direction               = direction.Trim(),
                Division                = division,
                Spans                   = spans,
                Trailing_Slab_Type_ID   = trailingSlabTypeId,
                Trailing_Offset_Slab_Z  = trailingOffsetSlabZ,
                Joint_Start             = string.IsNullOrWhiteSpace(jointStart) ? "Pin" : jointStart.Trim(),
                Joint_End               = string.IsNullOrWhiteSpace(jointEnd) ? "Pin" : jointEnd.Trim(),
                Is_Void                 = voidFlag,
                Notes                   = notes.Trim(),
                CustomProperties        = ParseCustomProperties(customProps),
                End_Release_Start_Code  = values[20]?.Trim() ?? "",
                End_Release_End_Code    = values[21]?.Trim() ?? "",
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                beam.Instance_ID = instanceId.Trim();
            list.Add(beam);
        }

        Debug.WriteLine($"  Read Layout_TertiaryBeam: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Layout_WallOpening ★ v4.0 新規
    // ──────────────────────────────────────────────────────────────

    private static List<LayoutWallOpening> ReadLayoutWallOpening(WorkbookPart wbPart)
    {
        // Columns A to M by letter; only Floor is required. A blank Opening_Type becomes Void, and
        // dimensions and sill height default to 0.0.
        var list  = new List<LayoutWallOpening>();
        var sheet = GetSheet(wbPart, "Layout_WallOpening");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA  = GetCellByColumnName(row, "A");
            var cellB  = GetCellByColumnName(row, "B");
            var cellC  = GetCellByColumnName(row, "C");
            var cellD  = GetCellByColumnName(row, "D");
            var cellE  = GetCellByColumnName(row, "E");
            var cellF  = GetCellByColumnName(row, "F");
            var cellG  = GetCellByColumnName(row, "G");
            var cellH  = GetCellByColumnName(row, "H");
            var cellI  = GetCellByColumnName(row, "I");
            var cellJ  = GetCellByColumnName(row, "J");
            var cellK  = GetCellByColumnName(row, "K");
            var cellL  = GetCellByColumnName(row, "L");
            var cellM  = GetCellByColumnName(row, "M");

            var instanceId = GetCellValue(cellA, wbPart);
            var parentId    = GetCellValue(cellB, wbPart);
            var floor       = GetCellValue(cellC, wbPart);
            var startGrid   = GetCellValue(cellD, wbPart);
            var endGrid     = GetCellValue(cellE, wbPart);
            var offsetStart = GetCellValue(cellF, wbPart);
            var width       = GetCellValue(cellG, wbPart);
            var height      = GetCellValue(cellH, wbPart);
            var sillHeight  = GetCellValue(cellI, wbPart);
            var openingTypeV = GetCellValue(cellJ, wbPart);
            var voidV        = GetCellValue(cellK, wbPart);
            var notes       = GetCellValue(cellL, wbPart);
            var customProps = GetCellValue(cellM, wbPart);

            if (string.IsNullOrWhiteSpace(floor)) continue;

            var opening = new LayoutWallOpening
            {
                Parent_Instance_ID  = parentId?.Trim() ?? "",
                Floor               = floor.Trim(),
                Start_Grid          = startGrid?.Trim() ?? "",
                End_Grid            = endGrid?.Trim()   ?? "",
                Offset_From_Start   = ParseDouble(offsetStart),
                Width               = ParseDouble(width),
                Height              = ParseDouble(height),
                Sill_Height_From_FL = ParseDouble(sillHeight),
                Opening_Type        = string.IsNullOrWhiteSpace(openingTypeV) ? "Void" : openingTypeV.Trim(),
                Is_Void             = voidV?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true,
                Notes               = notes?.Trim() ?? "",
                CustomProperties    = ParseCustomProperties(customProps),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                opening.Instance_ID = instanceId.Trim();
            list.Add(opening);
        }

        Debug.WriteLine($"  Read Layout_WallOpening: {list.Count} entries");
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // Layout_SlabOpening ★ v4.0 新規
    // ──────────────────────────────────────────────────────────────

    private static List<LayoutSlabOpening> ReadLayoutSlabOpening(WorkbookPart wbPart)
    {
        // Columns A to K by letter; only Floor is required. Center, width and depth default to 0.0
        // and a blank Shape becomes Rect.
        var list  = new List<LayoutSlabOpening>();
        var sheet = GetSheet(wbPart, "Layout_SlabOpening");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA  = GetCellByColumnName(row, "A");
            var cellB  = GetCellByColumnName(row, "B");
            var cellC  = GetCellByColumnName(row, "C");
            var cellD  = GetCellByColumnName(row, "D");
            var cellE  = GetCellByColumnName(row, "E");
            var cellF  = GetCellByColumnName(row, "F");
            var cellG  = GetCellByColumnName(row, "G");
            var cellH  = GetCellByColumnName(row, "H");
            var cellI  = GetCellByColumnName(row, "I");
            var cellJ  = GetCellByColumnName(row, "J");
            var cellK  = GetCellByColumnName(row, "K");

            var instanceId = GetCellValue(cellA, wbPart);
            var floor       = GetCellValue(cellB, wbPart);
            var areaCode    = GetCellValue(cellC, wbPart); // v5.0.0: AreaCode
            var centerX     = GetCellValue(cellD, wbPart);
            var centerY     = GetCellValue(cellE, wbPart);
            var width       = GetCellValue(cellF, wbPart);
            var depth       = GetCellValue(cellG, wbPart);
            var shape       = GetCellValue(cellH, wbPart);
            var isVoidV     = GetCellValue(cellI, wbPart);
            var notes       = GetCellValue(cellJ, wbPart);
            var customProps = GetCellValue(cellK, wbPart);

            if (string.IsNullOrWhiteSpace(floor)) continue;

            var opening = new LayoutSlabOpening
            {
                Floor            = floor.Trim(),
                Area_Code        = areaCode?.Trim() ?? "",
                Center_X         = ParseDouble(centerX),
                Center_Y         = ParseDouble(centerY),
                Width            = ParseDouble(width),
                Depth            = ParseDouble(depth),
                Shape            = string.IsNullOrWhiteSpace(shape) ? "Rect" : shape.Trim(),
                Is_Void          = isVoidV?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true,
                Notes            = notes?.Trim() ?? "",
                CustomProperties = ParseCustomProperties(customProps),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                opening.Instance_ID = instanceId.Trim();
            list.Add(opening);
        }

        Debug.WriteLine($"  Read Layout_SlabOpening: {list.Count} entries");
        return list;
    }


    private static List<LayoutIsolatedFoundation> ReadLayoutIsolatedFoundation(WorkbookPart wbPart)
    {
        // Ten positions, A to J; only Floor is required, and grid intersection and Type_ID are
        // stored as empty strings when blank.
        var list  = new List<LayoutIsolatedFoundation>();
        var sheet = GetSheet(wbPart, "Layout_IsolatedFoundation");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 10);
            string instanceId = values[0], floor = values[1];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            var item = new LayoutIsolatedFoundation {
                Floor = floor.Trim(), Grid_Intersection = values[2].Trim(),
                Type_ID = values[3].Trim(),
                Offset_X = ParseDouble(values[4]), Offset_Y = ParseDouble(values[5]), Offset_Top = ParseDouble(values[6]),
                Is_Void = values[7].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                Notes = values[8].Trim(), CustomProperties = ParseCustomProperties(values[9])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    private static List<LayoutStripFoundation> ReadLayoutStripFoundation(WorkbookPart wbPart)
    {
        // Eleven positions, A to K; only Floor is required and the three offsets default to 0.0.
        var list  = new List<LayoutStripFoundation>();
        var sheet = GetSheet(wbPart, "Layout_StripFoundation");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 11);
            string instanceId = values[0], floor = values[1];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            var item = new LayoutStripFoundation {
                Floor = floor.Trim(), Start_Grid = values[2].Trim(), End_Grid = values[3].Trim(),
                Type_ID = values[4].Trim(),
                Offset_Start = ParseDouble(values[5]), Offset_End = ParseDouble(values[6]), Offset_Top = ParseDouble(values[7]),
                Is_Void = values[8].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                Notes = values[9].Trim(), CustomProperties = ParseCustomProperties(values[10])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    private static List<LayoutMatFoundation> ReadLayoutMatFoundation(WorkbookPart wbPart)
    {
        var list  = new List<LayoutMatFoundation>();
        var sheet = GetSheet(wbPart, "Layout_MatFoundation");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v7.0.0: A=Instance_ID, B=Floor, C=AreaCode, D=Type_ID, E=Offset_Z, F=Is_Void, G=Notes, H=CustomProperties
            var values = GetRowValues(row, wbPart, 8);
            string instanceId = values[0], floor = values[1], areaC = values[2];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            // The area code is not required; a blank one is stored as empty text.
            var item = new LayoutMatFoundation {
                Floor = floor.Trim(), Area_Code = areaC.Trim(),
                Type_ID = values[3].Trim(),
                Offset_Z = ParseDouble(values[4]),
                Is_Void = values[5].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                Notes = values[6].Trim(), CustomProperties = ParseCustomProperties(values[7])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    private static List<LayoutPile> ReadLayoutPile(WorkbookPart wbPart)
    {
        var list  = new List<LayoutPile>();
        var sheet = GetSheet(wbPart, "Layout_Pile");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // v8.0.0: H/I = Pile_Cap_Depth / Offset_Top
            var values = GetRowValues(row, wbPart, 12);
            string instanceId = values[0], floor = values[1];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            // A blank Arrangement becomes 1P; cap widths, depth and top offset default to 0.0.
            var item = new LayoutPile {
                Floor = floor.Trim(), Grid_Intersection = values[2].Trim(),
                Type_ID = values[3].Trim(), Arrangement = string.IsNullOrWhiteSpace(values[4]) ? "1P" : values[4].Trim(),
                Pile_Cap_Width_X = ParseDouble(values[5]), Pile_Cap_Width_Y = ParseDouble(values[6]),
                Pile_Cap_Depth = ParseDouble(values[7]),
                Offset_Top = ParseDouble(values[8]),
                Is_Void = values[9].Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase),
                Notes = values[10].Trim(), CustomProperties = ParseCustomProperties(values[11])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    private static List<LayoutBeamPointLoad> ReadLayoutBeamPointLoad(WorkbookPart wbPart)
    {
        var list  = new List<LayoutBeamPointLoad>();
        var sheet = GetSheet(wbPart, "Layout_BeamPointLoad");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 10);
            string instanceId = values[0], floor = values[1];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            // Parent_Member_Type defaults to MainBeam. Parent_Span_Index goes through
            // ParseNullableInt, so a blank cell stays null and '2.0' becomes 2; Position defaults
            // to 0.0.
            var item = new LayoutBeamPointLoad {
                Floor              = floor.Trim(),
                Parent_Member_Type = string.IsNullOrWhiteSpace(values[2]) ? "MainBeam" : values[2].Trim(),
                Parent_Span_Index  = ParseNullableInt(values[3]),
                Start_Grid         = values[4].Trim(), End_Grid = values[5].Trim(),
                Load_ID            = values[6].Trim(), // v5.7.2
                Position           = ParseDouble(values[7]),
                Notes              = values[8].Trim(), CustomProperties = ParseCustomProperties(values[9])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    private static List<SnowLoadSetting> ReadSnowLoadSettings(WorkbookPart wbPart)
    {
        // Nine positions, A to I, keyed by Zone_ID in column A; blank IDs skip the row and every
        // numeric column defaults to 0.0.
        var list  = new List<SnowLoadSetting>();
        var sheet = GetSheet(wbPart, "SnowLoad_Setting");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        // 9 columns
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var values = GetRowValues(row, wbPart, 9);
            string zoneId = values[0];
            if (string.IsNullOrWhiteSpace(zoneId)) continue;
            list.Add(new SnowLoadSetting {
                Zone_ID           = zoneId.Trim(),
                Description       = values[1].Trim(),
                Ground_Depth_cm   = ParseDouble(values[2]),
                Unit_Load         = ParseDouble(values[3]),
                Reduction_Factor  = ParseDouble(values[4]),
                Snow_Load_kPa     = ParseDouble(values[5]),
                Ground_Load_kPa   = ParseDouble(values[6]),
                Load_Case_Name    = values[7].Trim(),
                Notes             = values[8].Trim(),
            });
        }
        return list;
    }

    private static List<LoadCombinationSetting> ReadLoadCombinations(WorkbookPart wbPart)
    {
        var list  = new List<LoadCombinationSetting>();
        var sheet = GetSheet(wbPart, "LoadCombination_Setting");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Each row holds one case name and factor; rows sharing a Combo_ID stay separate
            // entries and are not merged. A blank Combo_Type becomes Linear Add and a blank factor
            // becomes 0.0.
            var values = GetRowValues(row, wbPart, 6);
            string comboId = values[0];
            if (string.IsNullOrWhiteSpace(comboId)) continue;
            list.Add(new LoadCombinationSetting {
                Combo_ID         = comboId.Trim(),
                Name             = values[1].Trim(),
                Combo_Type       = string.IsNullOrWhiteSpace(values[2]) ? "Linear Add" : values[2].Trim(),
                Case_Name        = values[3].Trim(),
                Factor           = ParseDouble(values[4]),
                Notes            = values[5].Trim(),
            });
        }
        return list;
    }

    private static List<LayoutBeamLineLoad> ReadLayoutBeamLineLoad(WorkbookPart wbPart)
    {
        var list  = new List<LayoutBeamLineLoad>();
        var sheet = GetSheet(wbPart, "Layout_BeamLineLoad");
        if (sheet == null) return list;
        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        // v7.1.0: Parent_Member_Type / Parent_Span_Index prefix
        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            // Eleven positions, A to K; parent defaults match the point-load reader, and
            // Range_Start and Range_End default to 0.0.
            var values = GetRowValues(row, wbPart, 11);
            string instanceId = values[0], floor = values[1];
            if (string.IsNullOrWhiteSpace(floor)) continue;
            var item = new LayoutBeamLineLoad {
                Floor               = floor.Trim(),
                Parent_Member_Type  = string.IsNullOrWhiteSpace(values[2]) ? "MainBeam" : values[2].Trim(),
                Parent_Span_Index   = ParseNullableInt(values[3]),
                Start_Grid          = values[4].Trim(), End_Grid = values[5].Trim(),
                Load_ID             = values[6].Trim(), // v5.7.2
                Range_Start         = ParseDouble(values[7]), Range_End = ParseDouble(values[8]),
                Notes               = values[9].Trim(), CustomProperties = ParseCustomProperties(values[10])
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                item.Instance_ID = instanceId.Trim(); // ★ v5.2
            list.Add(item);
        }
        return list;
    }

    // ──────────────────────────────────────────────────────────────
    // ユーティリティ
    // ──────────────────────────────────────────────────────────────

    private static Cell? GetCellByColumnName(Row? row, string columnName)
    {
        // Finds a cell in two passes. The first matches the letters of each cell's reference, so
        // 'C' finds the cell referenced C7. The second runs only when nothing matched and counts
        // the cells without a reference in document order, taking the one at the column's index;
        // cells that carry a reference are not counted in that pass.
        if (row == null) return null;

        // v7.0.0: Pass 1 — セルに r="A5" 属性が付いている場合の名前検索
        foreach (var c in row.Elements<Cell>())
        {
            // The comparison is exact and case-sensitive; every caller here passes upper-case
            // letters.
            if (c.CellReference != null && GetColumnName(c.CellReference!) == columnName)
                return c;
        }

        // Pass 2 — r 属性なしセルは列インデックスで順次取得（移行直後の匿名セル対応）
        int targetIndex = ColumnNameToIndex(columnName);
        if (targetIndex >= 0)
        {
            // Example: for 'C' the target index is 2, so the third unreferenced cell is returned;
            // with only two such cells the method returns null and the caller reads an empty
            // string.
            int nullRefCount = 0;
            foreach (var c in row.Elements<Cell>())
            {
                if (c.CellReference == null)
                {
                    if (nullRefCount == targetIndex) return c;
                    nullRefCount++;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// v7.0.0: Convert Excel column name (A/B/C/.../AB/...) to 0-based index. Returns -1 for invalid.
    /// </summary>
    private static int ColumnNameToIndex(string columnName)
    {
        if (string.IsNullOrEmpty(columnName)) return -1;
        // Base 26 with A counted as 1: 'AB' gives 1*26 + 2 = 28, minus 1 for index 27, and 'A'
        // gives 0. Any character outside A to Z after upper-casing returns -1, which makes the
        // caller skip the second pass.
        int result = 0;
        foreach (char ch in columnName.ToUpperInvariant())
        {
            if (ch < 'A' || ch > 'Z') return -1;
            result = result * 26 + (ch - 'A' + 1);
        }
        return result - 1; // convert to 0-based
    }

    private static string GetColumnName(string cellReference)
    {
        if (string.IsNullOrEmpty(cellReference)) return string.Empty;
        // Collects the leading letters of a reference and stops at the first non-letter, so 'AB12'
        // yields 'AB' and '12' yields an empty string.
        string columnName = string.Empty;
        foreach (char c in cellReference)
        {
            if (char.IsLetter(c))
                columnName += c;
            else
                break;
        }
        return columnName;
    }

    /// <summary>
    /// 0 から始まるインデックスを Excel の列名 (A, B, C ... Z, AA, AB ...) に変換する
    /// </summary>
    private static string GetColumnNameByIndex(int index)
    {
        if (index < 0) return "A";
        if (index < 26) return "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[index].ToString();

        // Two-letter names: index 26 gives first 0 and second 0, i.e. 'AA'; index 39 gives first 0
        // and second 13, i.e. 'AN', the last position of the beam catalogs. This branch covers
        // indices up to 701, which is 'ZZ'.
        int first = (index / 26) - 1;
        int second = index % 26;
        if (first >= 0 && first < 26)
            return "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[first].ToString() + "ABCDEFGHIJKLMNOPQRSTUVWXYZ"[second];
        return "A";
    }

    /// <summary>
    /// v7.0.0: 行の各セルを順番に取得する。r="A5" 属性なし（移行直後）の
    /// セルも col index で確実に拾う。
    /// </summary>
    private static List<string> GetRowValues(Row row, WorkbookPart wbPart, int columnCount)
    {
        // Returns exactly columnCount strings, one per column from A onward, with an empty string
        // for any missing cell, so callers can index up to columnCount - 1 without bounds checks.
        // Each position calls GetCellByColumnName, which scans the row's cells again.
        var list = new List<string>();
        for (int i = 0; i < columnCount; i++)
        {
            string colName = GetColumnNameByIndex(i);
            var    cell    = GetCellByColumnName(row, colName);
            var    val     = GetCellValue(cell, wbPart);
            list.Add(val);
        }
        return list;
    }

    private static Sheet? GetSheet(WorkbookPart wbPart, string sheetName, string? legacyFallback = null)
    {
        // Names compare exactly and case-sensitively; the fallback name is tried only when the
        // primary name is absent, so a workbook holding both sheets is read from the primary one.
        var sheet = wbPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == sheetName);
        if (sheet == null && legacyFallback != null)
            sheet = wbPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name == legacyFallback);
        return sheet;
    }

    private static double? ParseNullableDouble(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // NumberStyles.Float with the invariant culture accepts a sign, a decimal point and an
        // exponent, so '1.5e3' gives 1500, while a comma decimal such as '1,5' fails and returns
        // null.
        if (double.TryParse(value.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double result))
            return result;
        return null;
    }

    /// <summary>
    /// CustomProperties の JSON 文字列を Dictionary に変換する（System.Text.Json 使用、追加パッケージ不要）
    /// </summary>
    private static Dictionary<string, object> ParseCustomProperties(string? value)
    {
        // Blank input returns a new empty dictionary, so every record always gets a non-null
        // CustomProperties.
        if (string.IsNullOrWhiteSpace(value))
            return new Dictionary<string, object>();

        try
        {
            using var doc  = JsonDocument.Parse(value.Trim());
            var       root = doc.RootElement;
            // A valid JSON value that is not an object, such as an array or a bare number, also
            // yields an empty dictionary.
            if (root.ValueKind != JsonValueKind.Object)
                return new Dictionary<string, object>();

            var result = new Dictionary<string, object>();
            foreach (var prop in root.EnumerateObject())
            {
                switch (prop.Value.ValueKind)
                {
                    case JsonValueKind.String:
                        result[prop.Name] = prop.Value.GetString()!;
                        break;
                    case JsonValueKind.Number:
                        // Whole numbers become long and others double: an object with n set to 3
                        // and x set to 2.5 stores 3 as long and 2.5 as double.
                        if (prop.Value.TryGetInt64(out long longVal))
                            result[prop.Name] = longVal;
                        else
                            result[prop.Name] = prop.Value.GetDouble();
                        break;
                    case JsonValueKind.True:
                        result[prop.Name] = true;
                        break;
                    case JsonValueKind.False:
                        result[prop.Name] = false;
                        break;
                    default:
                        // Nested objects, arrays and JSON null are kept as their raw JSON text, so
                        // a null value arrives as the string 'null'.
                        result[prop.Name] = prop.Value.GetRawText();
                        break;
                }
            }
            return result;
        }
        catch
        {
            // Malformed JSON returns an empty dictionary instead of failing the load, so a typo in
            // a CustomProperties cell drops all of that cell's properties without a warning.
            return new Dictionary<string, object>();
        }
    }

    private static SheetData? GetSheetData(WorkbookPart wbPart, Sheet? sheet)
    {
        if (sheet == null) return null;
        // The sheet's Id is the relationship ID pointing to its worksheet part; only the first
        // SheetData element of that worksheet is read.
        var worksheetPart = (WorksheetPart)wbPart.GetPartById(sheet.Id!);
        return worksheetPart.Worksheet.GetFirstChild<SheetData>();
    }

    /// <summary>
    /// セル値を取得。SharedStrings / 数値 / Boolean の型別に処理する。
    /// v7.0.0: InlineString サポート追加（Python openpyxl 等が inline string で書いたセルを正しく読めるように）。
    /// </summary>
    private static string GetCellValue(Cell? cell, WorkbookPart wbPart)
    {
        // A missing cell yields an empty string, which is what lets the readers trim values
        // without null checks.
        if (cell == null) return string.Empty;
        string value = string.Empty;

        if (cell.DataType?.Value == CellValues.InlineString)
        {
            // Python openpyxl や Excel の inline string セルを読む
            if (cell.InlineString != null)
                value = ExtractInlineStringText(cell.InlineString);
        }
        else if (cell.DataType?.Value == CellValues.SharedString)
        {
            // A shared-string cell stores an index into the workbook's shared string table; a
            // non-numeric index leaves the value empty, and an index past the end is logged and
            // also yields empty.
            if (cell.CellValue != null && int.TryParse(cell.CellValue.InnerText, out int id))
            {
                var sst = wbPart.SharedStringTablePart;
                if (sst != null && id >= 0)
                {
                    if (id < sst.SharedStringTable.ChildElements.Count)
                        value = ExtractSharedStringText(sst.SharedStringTable.ElementAt(id) as SharedStringItem);
                    else
                        Debug.WriteLine($"    [GetCellValue] SharedString index {id} out of range (cell: {cell.CellReference})");
                }
                else
                    Debug.WriteLine($"    [GetCellValue] SharedStringTablePart is null (cell: {cell.CellReference})");
            }
        }
        else if (cell.DataType?.Value == CellValues.Boolean)
        {
            // v7.6.3: Boolean cell support (e.g. Is_Top_of_Beam written as bool by XML library)
            // Boolean cells store "1"/"0" in CellValue.InnerText directly (not as shared string index)
            if (cell.CellValue != null)
            {
                string rawBool = cell.CellValue.InnerText?.Trim() ?? "";
                // Boolean cells are normalised to 'TRUE' or 'FALSE', which is the text the Is_Void
                // and Is_Roof checks compare against.
                value = (rawBool == "1" || rawBool.Equals("true", StringComparison.OrdinalIgnoreCase))
                    ? "TRUE" : "FALSE";
            }
        }
        else
        {
            // Numbers, plain strings and stored formula results land here; the stored text comes
            // back unchanged, so a number cell holding 6000 gives '6000' whatever its display
            // format. With no CellValue, the cell's whole inner text is used.
            if (cell.CellValue != null)      value = cell.CellValue.InnerText;
            else if (!string.IsNullOrEmpty(cell.InnerText)) value = cell.InnerText;
        }
        return value;
    }
    /// <summary>
    /// v7.0.0: SharedStringItem からテキストを抽出。
    /// 通常の Text プロパティ（XML 直書き）と複数 Run の組合せ（v7.0.0 で openpyxl が書く形式）の両方に対応。
    /// </summary>
    private static string ExtractSharedStringText(SharedStringItem? item)
    {
        if (item == null) return string.Empty;
        // A plain item has one Text child; rich-text items have none and hold runs instead, which
        // are concatenated, so runs 'Col' and 'umn' give 'Column'.
        if (item.Text != null) return item.Text.Text ?? string.Empty;

        // 太字など行内装飾があるセルでは、Run の並びから連結して読む
        var sb = new System.Text.StringBuilder();
        foreach (var run in item.Elements<Run>())
            if (run.Text != null) sb.Append(run.Text.Text);
        return sb.ToString();
    }

    /// <summary>v7.0.0: InlineString からテキストを抽出。</summary>
    private static string ExtractInlineStringText(InlineString? inlineString)
    {
        if (inlineString == null) return string.Empty;
        // Applies the same plain-or-runs rule as ExtractSharedStringText to an inline string.
        if (inlineString.Text != null) return inlineString.Text.Text ?? string.Empty;

        var sb = new System.Text.StringBuilder();
        foreach (var run in inlineString.Elements<Run>())
            if (run.Text != null) sb.Append(run.Text.Text);
        return sb.ToString();
    }

    // ──────────────────────────────────────────────────────────────
    // Layout_Brace  ★ v6.1 新規
    // ──────────────────────────────────────────────────────────────

    private static List<LayoutBrace> ReadLayoutBrace(WorkbookPart wbPart)
    {
        // Columns A to Q by letter; floor and both grids are required. Type in column F is stored
        // separately from the catalog Type_ID in column E, and a blank Justification becomes
        // Center, not Top as for beams.
        var list  = new List<LayoutBrace>();
        var sheet = GetSheet(wbPart, "Layout_Brace");
        if (sheet == null) return list;

        var sheetData = GetSheetData(wbPart, sheet);
        if (sheetData == null) return list;

        foreach (var row in sheetData.Elements<Row>().Skip(1))
        {
            var cellA  = GetCellByColumnName(row, "A");
            var cellB  = GetCellByColumnName(row, "B");
            var cellC  = GetCellByColumnName(row, "C");
            var cellD  = GetCellByColumnName(row, "D");
            var cellE  = GetCellByColumnName(row, "E");
            var cellF  = GetCellByColumnName(row, "F");
            var cellG  = GetCellByColumnName(row, "G");
            var cellH  = GetCellByColumnName(row, "H");
            var cellI  = GetCellByColumnName(row, "I");
            var cellJ  = GetCellByColumnName(row, "J");
            var cellK  = GetCellByColumnName(row, "K");
            var cellL  = GetCellByColumnName(row, "L");
            var cellM  = GetCellByColumnName(row, "M");
            var cellN  = GetCellByColumnName(row, "N");
            var cellO  = GetCellByColumnName(row, "O");
            var cellP  = GetCellByColumnName(row, "P");
            var cellQ  = GetCellByColumnName(row, "Q");

            var instanceId       = GetCellValue(cellA, wbPart);
            var floor            = GetCellValue(cellB, wbPart);
            var startGrid        = GetCellValue(cellC, wbPart);
            var endGrid          = GetCellValue(cellD, wbPart);
            var typeId           = GetCellValue(cellE, wbPart);
            var type             = GetCellValue(cellF, wbPart);
            var offsetStartX     = GetCellValue(cellG, wbPart);
            var offsetStartY     = GetCellValue(cellH, wbPart);
            var offsetStartZ     = GetCellValue(cellI, wbPart);
            var offsetEndX       = GetCellValue(cellJ, wbPart);
            var offsetEndY       = GetCellValue(cellK, wbPart);
            var offsetEndZ       = GetCellValue(cellL, wbPart);
            var rotation         = GetCellValue(cellM, wbPart);
            var justification    = GetCellValue(cellN, wbPart);
            var isVoid           = GetCellValue(cellO, wbPart);
            var notes            = GetCellValue(cellP, wbPart);
            var customProperties = GetCellValue(cellQ, wbPart);

            if (string.IsNullOrWhiteSpace(floor) || string.IsNullOrWhiteSpace(startGrid) || string.IsNullOrWhiteSpace(endGrid)) continue;

            bool voidFlag = isVoid?.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) == true;

            var brace = new LayoutBrace
            {
                Floor            = floor.Trim(),
                Start_Grid       = startGrid.Trim(),
                End_Grid         = endGrid.Trim(),
                Type_ID          = typeId?.Trim() ?? "",
                Type             = type?.Trim() ?? "",
                Offset_Start_X   = ParseDouble(offsetStartX),
                Offset_Start_Y   = ParseDouble(offsetStartY),
                Offset_Start_Z   = ParseDouble(offsetStartZ),
                Offset_End_X     = ParseDouble(offsetEndX),
                Offset_End_Y     = ParseDouble(offsetEndY),
                Offset_End_Z     = ParseDouble(offsetEndZ),
                Rotation         = ParseDouble(rotation),
                Justification    = string.IsNullOrWhiteSpace(justification) ? "Center" : justification.Trim(),
                Is_Void          = voidFlag,
                Notes            = notes?.Trim() ?? "",
                CustomProperties = ParseCustomProperties(customProperties),
            };
            if (!string.IsNullOrWhiteSpace(instanceId))
                brace.Instance_ID = instanceId.Trim();
            list.Add(brace);
        }

        Debug.WriteLine($"  Read Layout_Brace: {list.Count} entries");
        return list;
    }

    static double ParseDouble(string? value)
    {
        // Blank and unreadable input both return 0.0, so 'abc' cannot be told apart from an
        // explicit zero; readers use ParseNullableDouble where that difference is kept.
        if (string.IsNullOrWhiteSpace(value)) return 0.0;
        if (double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double result))
            return result;
        return 0.0;
    }

    /// <summary>
    /// v5.7.2: Parse nullable int (int? 返却)。空欄/不正値は null。
    /// </summary>
    private static int? ParseNullableInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Integers parse directly; decimal text is rounded with Math.Round's default to-even rule,
        // so '2.6' gives 3, '2.5' gives 2 and '3.5' gives 4. Text that is not a number returns
        // null.
        if (int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result))
            return result;
        if (double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dval))
            return (int)Math.Round(dval);
        return null;
    }
}
