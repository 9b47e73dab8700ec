/*
 * Saves a whole BuildingData model as a folder of CSV files, one file per category, and offers a
 * separate pre-write check. Write checks its arguments, creates the folder, then calls one private
 * writer per category in a fixed sequence. Each writer joins the folder with a fixed file name and
 * hands rows to CsvHelperUtility, either as typed records or as a key-value dictionary. A failure
 * anywhere in that sequence is added to the shared _errors list and rethrown as
 * DataValidationException. The two layout-beam writers first project their items into CSV row
 * types through SpanSegmentSerializer, and the grid-node writer filters its rows and can delete
 * its file instead of writing it.
 */
namespace DalviZo.Core.IO.CSV;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DalviZo.Core.Localization;
using DalviZo.Data;
using DalviZo.Exceptions;

/// <summary>
/// Writes building data to a directory of CSV files.
/// Each data category maps to its own CSV file.
/// </summary>
public class BuildingDataCsvWriter : IDataWriter
{
    /// <summary>
    /// Per-instance error list that Write clears at the start of every call and passes to
    /// DataValidationException when the write sequence fails. Because it is an instance field, two
    /// overlapping Write calls on the same writer share this one list.
    /// </summary>
    private readonly List<string> _errors = [];

    /// <summary>Writes the entire BuildingData structure to per-category CSV files.</summary>
    public void Write(BuildingData data, string folderPath)
    {
        // Both argument checks run before the try block, so they reach the caller as plain
        // ArgumentNullException and are never wrapped. A folder path that is empty or only
        // whitespace is also reported as ArgumentNullException.
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (string.IsNullOrWhiteSpace(folderPath)) throw new ArgumentNullException(nameof(folderPath));

        // Clearing first means the exception thrown by this call carries only this call's message,
        // not errors left over from an earlier failed Write.
        _errors.Clear();
        // Creating the folder up front lets every category writer below assume the directory
        // exists, and WriteGridNodes relies on that for its delete. CreateDirectory does nothing
        // if the folder is already there, and any IO error it raises is outside the try, so it is
        // not wrapped.
        Directory.CreateDirectory(folderPath);

        // Categories are written one after another with no rollback. If, say, the writer for
        // Levels throws, Global, Building_Metadata, Grids and Grid_Nodes are already on disk and
        // every later file in the list is left untouched.
        try
        {
            // Each call below is independent of the others and handles a null category itself, so
            // a BuildingData with missing lists still produces a full set of files, apart from
            // Grid_Nodes.csv.
            WriteGlobal(data.Global, folderPath);
            WriteBuildingMetadata(data.Metadata, folderPath);
            WriteGrids(data.Grids, folderPath);
            WriteGridNodes(data.Grid_Nodes, folderPath);
            WriteLevels(data.Levels, folderPath);
            WriteCatalogColumn(data.Catalog_Column, folderPath);
            WriteCatalogMainBeam(data.Catalog_MainBeam, folderPath);
            WriteCatalogSecondaryBeam(data.Catalog_SecondaryBeam, folderPath);
            WriteCatalogWall(data.Catalog_Wall, folderPath);
            WriteCatalogSlab(data.Catalog_Slab, folderPath);
            WriteCatalogBrace(data.Catalog_Brace, folderPath);
            WriteCatalogPost(data.Catalog_Post, folderPath);
            WriteCatalogMaterial(data.Catalog_Material, folderPath);
            WriteLoadSettings(data.Load_Settings, folderPath);
            WriteLoadSettingsJPN(data.Load_Settings_JPN, folderPath);
            WriteLoadSettingsINT(data.Load_Settings_INT, folderPath);
            WriteSnowLoadSettings(data.Snow_Load_Settings, folderPath);
            WriteLoadCombinations(data.Load_Combinations, folderPath);
            WriteLayoutColumn(data.Layout_Column, folderPath);
            WriteLayoutMainBeam(data.Layout_MainBeam, folderPath);
            WriteLayoutSecondaryBeam(data.Layout_SecondaryBeam, folderPath);
            WriteLayoutWall(data.Layout_Wall, folderPath);
            WriteLayoutSlab(data.Layout_Slab, folderPath);
            WriteLayoutCantileverBeam(data.Layout_CantileverBeam, folderPath);
            WriteLayoutCantileverSlab(data.Layout_CantileverSlab, folderPath);
            WriteLayoutBrace(data.Layout_Brace, folderPath);
            WriteLayoutPost(data.Layout_Post, folderPath);
            WriteLayoutTertiaryBeam(data.Layout_TertiaryBeam, folderPath);
            WriteLayoutWallOpening(data.Layout_WallOpening, folderPath);
            WriteLayoutSlabOpening(data.Layout_SlabOpening, folderPath);
            WriteLayoutIsolatedFoundation(data.Layout_IsolatedFoundation, folderPath);
            WriteLayoutStripFoundation(data.Layout_StripFoundation, folderPath);
            WriteLayoutMatFoundation(data.Layout_MatFoundation, folderPath);
            WriteLayoutPile(data.Layout_Pile, folderPath);
            WriteLayoutBeamPointLoad(data.Layout_BeamPointLoad, folderPath);
            WriteLayoutBeamLineLoad(data.Layout_BeamLineLoad, folderPath);
            WriteCatalogIsolatedFoundation(data.Catalog_IsolatedFoundation, folderPath);
            WriteCatalogStripFoundation(data.Catalog_StripFoundation, folderPath);
            WriteCatalogMatFoundation(data.Catalog_MatFoundation, folderPath);
            WriteCatalogPile(data.Catalog_Pile, folderPath);
            WriteCatalogConnection(data.Catalog_Connection, folderPath);
            WriteCatalogWallLoad(data.Catalog_WallLoad, folderPath);
            WriteCatalogPointLoad(data.Catalog_PointLoad, folderPath);
            WriteCatalogLineLoad(data.Catalog_LineLoad, folderPath);
            WriteStructuralPlan(data.Structural_Plan, folderPath);
        }
        catch (Exception ex)
        {
            // The message text comes from the localized resource key with the exception message
            // filled in. Only this one message is ever added, so the list has exactly one entry
            // when thrown.
            _errors.Add(Lang.Get("io.csv.write_data_failed", ex.Message));
            // The original exception is kept as the inner exception, so callers can still reach
            // the underlying IO or serializer failure.
            throw new DataValidationException(_errors, ex);
        }
    }

    /// <summary>Asynchronously writes building data to per-category CSV files.</summary>
    public async Task WriteAsync(BuildingData data, string folderPath)
    {
        // Task.Run moves the blocking file IO onto a thread-pool thread. ArgumentNullException or
        // DataValidationException from Write surfaces when the returned task is awaited.
        await Task.Run(() => Write(data, folderPath));
    }

    /// <summary>Validates a BuildingData structure before writing.</summary>
    public bool Validate(BuildingData data, out List<string> errors)
    {
        // Validate is not called by Write. It checks only four conditions, and its messages are
        // fixed English strings rather than Lang lookups.
        errors = new();
        // A null model stops checking at once. Otherwise every failing check below adds its own
        // message, so data with an empty Grids list and a null Levels list yields two messages and
        // returns false.
        if (data == null) { errors.Add("BuildingData is null"); return false; }
        if (data.Global == null) errors.Add("Global settings is null");
        if (data.Grids == null || data.Grids.Count == 0) errors.Add("Grids list is null or empty");
        if (data.Levels == null || data.Levels.Count == 0) errors.Add("Levels list is null or empty");
        if (data.Catalog_Column == null) errors.Add("Catalog_Column list is null");
        // Valid means no message was added. Categories other than the four checked here are never
        // inspected.
        return errors.Count == 0;
    }

    /// <summary>Writes Global.csv as key-value pairs.</summary>
    private void WriteGlobal(GlobalSettings? global, string folderPath)
    {
        // A null Global is replaced by a default-constructed GlobalSettings, so Global.csv is
        // always written with all six keys present.
        global ??= new GlobalSettings();
        string filePath = Path.Combine(folderPath, "Global.csv");
        // Null text settings fall back to "metric" and "Y+", while numeric settings go through
        // FormatDouble, which keeps number formatting in one helper.
        var kv = new Dictionary<string, string>
        {
            ["Origin_X"]        = CsvHelperUtility.FormatDouble(global.Origin_X),
            ["Origin_Y"]        = CsvHelperUtility.FormatDouble(global.Origin_Y),
            ["UnitSystem"]      = global.UnitSystem ?? "metric",
            ["Origin_Z"]        = CsvHelperUtility.FormatDouble(global.Origin_Z),
            ["North_Direction"] = global.North_Direction ?? "Y+",
            ["True_North_Angle"] = CsvHelperUtility.FormatDouble(global.True_North_Angle)
        };
        // Global.csv is a key-value sheet, unlike the record tables written by most of the other
        // category writers.
        CsvHelperUtility.WriteKeyValue(filePath, kv);
    }

    /// <summary>Writes Building_Metadata.csv as a single-row table.</summary>
    private void WriteBuildingMetadata(BuildingMetadata? metadata, string folderPath)
    {
        // A null metadata object is replaced by a default instance, so the file always gets
        // exactly one data row.
        metadata ??= new BuildingMetadata();
        string filePath = Path.Combine(folderPath, "Building_Metadata.csv");
        CsvHelperUtility.WriteRecords(filePath, new List<BuildingMetadata> { metadata });
    }

    /// <summary>Writes Grids.csv with header + rows.</summary>
    private void WriteGrids(List<GridLine>? grids, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Grids.csv");
        // A null or empty list gets a typed empty List<GridLine>, so WriteRecords is never passed
        // null and is still called for zero records.
        if (grids == null || grids.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<GridLine>()); return; }
        CsvHelperUtility.WriteRecords(filePath, grids);
    }

    /// <summary>
    /// Writes <c>Grid_Nodes.csv</c>. Only nodes with at least one non-zero offset
    /// are written &mdash; rows with Offset_X == 0 &amp;&amp; Offset_Y == 0 are dropped
    /// to avoid cluttering the CSV with default entries. If no nodes have non-zero
    /// offsets the file is not written at all.
    /// </summary>
    private void WriteGridNodes(List<GridNode>? nodes, string folderPath)
    {
        // Null entries are skipped and the offsets are compared exactly to 0.0. A node with
        // offsets (0, 0) or (-0.0, 0) is dropped, while one with (0, 1.5) or (1e-12, 0) is kept.
        var nonZero = (nodes ?? new List<GridNode>())
            .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
            .ToList();
        string filePath = Path.Combine(folderPath, "Grid_Nodes.csv");
        // With nothing to write, any Grid_Nodes.csv left in the folder from an earlier save is
        // deleted. File.Delete does not throw when the file is absent, and the folder already
        // exists from Write.
        if (nonZero.Count == 0) { File.Delete(filePath); return; }
        CsvHelperUtility.WriteRecords(filePath, nonZero);
    }

    /// <summary>Writes Levels.csv with header + rows.</summary>
    private void WriteLevels(List<Level>? levels, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Levels.csv");
        // Same empty-list handling as WriteGrids: a null list becomes a typed empty list before
        // the write.
        if (levels == null || levels.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<Level>()); return; }
        CsvHelperUtility.WriteRecords(filePath, levels);
    }

    /// <summary>Writes Catalog_Column.csv with header + rows.</summary>
    private void WriteCatalogColumn(List<ColumnCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Column.csv");
        // The null-coalescing pattern used by the catalog writers has the same effect as the
        // explicit empty check in WriteGrids: null becomes an empty list and the write still
        // happens.
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<ColumnCatalog>());
    }

    /// <summary>Writes Catalog_MainBeam.csv with header + rows.</summary>
    private void WriteCatalogMainBeam(List<MainBeamCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_MainBeam.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<MainBeamCatalog>());
    }

    /// <summary>Writes Catalog_SecondaryBeam.csv with header + rows.</summary>
    private void WriteCatalogSecondaryBeam(List<SecondaryBeamCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_SecondaryBeam.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<SecondaryBeamCatalog>());
    }

    /// <summary>Writes Catalog_Wall.csv with header + rows.</summary>
    private void WriteCatalogWall(List<WallCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Wall.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<WallCatalog>());
    }

    /// <summary>Writes Catalog_Slab.csv with header + rows.</summary>
    private void WriteCatalogSlab(List<SlabCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Slab.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<SlabCatalog>());
    }

    /// <summary>Writes Catalog_Brace.csv with header + rows.</summary>
    private void WriteCatalogBrace(List<BraceCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Brace.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<BraceCatalog>());
    }

    /// <summary>Writes Catalog_Post.csv with header + rows.</summary>
    private void WriteCatalogPost(List<PostCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Post.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<PostCatalog>());
    }

    /// <summary>Writes Catalog_Material.csv with header + rows.</summary>
    private void WriteCatalogMaterial(List<MaterialCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Material.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<MaterialCatalog>());
    }

    /// <summary>Writes Load_Setting.csv with header + rows.</summary>
    private void WriteLoadSettings(List<LoadSetting>? settings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Load_Setting.csv");
        // The file name is Load_Setting.csv, singular, although the method and the data property
        // use the plural form.
        CsvHelperUtility.WriteRecords(filePath, settings ?? new List<LoadSetting>());
    }

    /// <summary>
    /// Writes the Layout_Column.csv file.
    /// </summary>
    private void WriteLayoutColumn(List<LayoutColumn>? columns, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Column.csv");
        // A null or empty layout list is written as an empty typed list, so WriteRecords is always
        // called for Layout_Column.csv.
        if (columns == null || columns.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutColumn>()); return; }
        CsvHelperUtility.WriteRecords(filePath, columns);
    }

    /// <summary>
    /// Writes the Layout_MainBeam.csv file.
    /// </summary>
    private void WriteLayoutMainBeam(List<LayoutMainBeam>? beams, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_MainBeam.csv");
        // Same null-or-empty handling as the other layout writers above.
        if (beams == null || beams.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutMainBeam>()); return; }
        CsvHelperUtility.WriteRecords(filePath, beams);
    }

    /// <summary>
    /// Writes Layout_SecondaryBeam.csv. Span-segment fields are flattened via the
    /// <see cref="SpanSegmentSerializer"/> helper.
    /// </summary>
    private void WriteLayoutSecondaryBeam(List<LayoutSecondaryBeam>? beams, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_SecondaryBeam.csv");
        // Each beam is projected into a flat LayoutSecondaryBeamCsvRow. The Select is lazy, so
        // Serialize runs only while WriteRecords enumerates the rows, and any exception it raises
        // reaches Write's catch block from inside that call.
        var rows = (beams ?? new List<LayoutSecondaryBeam>()).Select(b =>
        {
            // The span list and the trailing slab values are folded into single column values.
            // Type, slab type, both Z offsets, rotation and slab offset all come from the
            // serializer, not from the beam itself.
            var serialized = SpanSegmentSerializer.Serialize(
                b.Spans, b.Trailing_Slab_Type_ID, b.Trailing_Offset_Slab_Z);
            // The identifying fields are copied as they are. Only the release codes and Notes are
            // null-coalesced, so the CSV gets empty cells instead of nulls for them.
            return new LayoutSecondaryBeamCsvRow
            {
                Floor           = b.Floor,
                Area_Code       = b.Area_Code,
                Direction       = b.Direction,
                Division        = b.Division,
                Type_ID         = serialized.Type_ID,
                Slab_Type_ID    = serialized.Slab_Type_ID,
                Offset_Start_Z  = serialized.Offset_Start_Z,
                Offset_End_Z    = serialized.Offset_End_Z,
                Rotation        = serialized.Rotation,
                Offset_Slab_Z   = serialized.Offset_Slab_Z,
                End_Release_Start_Code = b.End_Release_Start_Code ?? "",
                End_Release_End_Code   = b.End_Release_End_Code ?? "",
                Is_Void         = b.Is_Void,
                Notes           = b.Notes ?? ""
            };
        });
        // A null beams list reaches here as an empty sequence, so the file is still written with
        // no rows.
        CsvHelperUtility.WriteRecords(filePath, rows);
    }

    /// <summary>
    /// Writes the Layout_Wall.csv file.
    /// </summary>
    private void WriteLayoutWall(List<LayoutWall>? walls, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Wall.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (walls == null || walls.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutWall>()); return; }
        CsvHelperUtility.WriteRecords(filePath, walls);
    }

    /// <summary>
    /// Writes the Layout_Slab.csv file.
    /// </summary>
    private void WriteLayoutSlab(List<LayoutSlab>? slabs, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Slab.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (slabs == null || slabs.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutSlab>()); return; }
        CsvHelperUtility.WriteRecords(filePath, slabs);
    }

    /// <summary>
    /// Writes the Layout_CantileverBeam.csv file.
    /// </summary>
    private void WriteLayoutCantileverBeam(List<LayoutCantileverBeam>? beams, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_CantileverBeam.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (beams == null || beams.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutCantileverBeam>()); return; }
        CsvHelperUtility.WriteRecords(filePath, beams);
    }

    /// <summary>
    /// Writes the Layout_CantileverSlab.csv file.
    /// </summary>
    private void WriteLayoutCantileverSlab(List<LayoutCantileverSlab>? slabs, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_CantileverSlab.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (slabs == null || slabs.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutCantileverSlab>()); return; }
        CsvHelperUtility.WriteRecords(filePath, slabs);
    }

    /// <summary>
    /// Writes the Layout_Brace.csv file.
    /// </summary>
    private void WriteLayoutBrace(List<LayoutBrace>? braces, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Brace.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (braces == null || braces.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutBrace>()); return; }
        CsvHelperUtility.WriteRecords(filePath, braces);
    }

    /// <summary>
    /// Writes the Layout_Post.csv file.
    /// </summary>
    private void WriteLayoutPost(List<LayoutPost>? posts, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Post.csv");
        // Same null-or-empty handling as Layout_Column.csv.
        if (posts == null || posts.Count == 0) { CsvHelperUtility.WriteRecords(filePath, new List<LayoutPost>()); return; }
        CsvHelperUtility.WriteRecords(filePath, posts);
    }

    /// <summary>Writes Load_Setting_JPN.csv with header + rows.</summary>
    private void WriteLoadSettingsJPN(List<LoadSettingJPN>? settings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Load_Setting_JPN.csv");
        // Written to Load_Setting_JPN.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, settings ?? new List<LoadSettingJPN>());
    }

    /// <summary>Writes Load_Setting_INT.csv with header + rows.</summary>
    private void WriteLoadSettingsINT(List<LoadSettingINT>? settings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Load_Setting_INT.csv");
        // Written to Load_Setting_INT.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, settings ?? new List<LoadSettingINT>());
    }

    /// <summary>Writes SnowLoad_Setting.csv with header + rows.</summary>
    private void WriteSnowLoadSettings(List<SnowLoadSetting>? settings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "SnowLoad_Setting.csv");
        // The file name here is SnowLoad_Setting.csv, without the underscore that the method name
        // has.
        CsvHelperUtility.WriteRecords(filePath, settings ?? new List<SnowLoadSetting>());
    }

    /// <summary>Writes LoadCombination_Setting.csv with header + rows.</summary>
    private void WriteLoadCombinations(List<LoadCombinationSetting>? settings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "LoadCombination_Setting.csv");
        // The file name is LoadCombination_Setting.csv, which differs from the Load_Combinations
        // property it comes from.
        CsvHelperUtility.WriteRecords(filePath, settings ?? new List<LoadCombinationSetting>());
    }

    /// <summary>Writes Layout_TertiaryBeam.csv. Span-segment fields are flattened via the
    /// <see cref="SpanSegmentSerializer"/> helper.</summary>
    private void WriteLayoutTertiaryBeam(List<LayoutTertiaryBeam>? beams, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_TertiaryBeam.csv");
        // This works like WriteLayoutSecondaryBeam: a lazy projection whose serializer runs during
        // WriteRecords. The row also carries the parent-beam link fields and joint types.
        var rows = (beams ?? new List<LayoutTertiaryBeam>()).Select(b =>
        {
            // The span fields are serialized the same way as for secondary beams, so both files
            // hold their span data in matching column formats.
            var serialized = SpanSegmentSerializer.Serialize(
                b.Spans, b.Trailing_Slab_Type_ID, b.Trailing_Offset_Slab_Z);
            // The parent and direction fields are null-coalesced to empty strings, and
            // Parent_Span_Index and Division are copied as they are.
            return new LayoutTertiaryBeamCsvRow
            {
                Instance_ID            = b.Instance_ID,
                Floor                  = b.Floor,
                Parent_Instance_ID     = b.Parent_Instance_ID ?? "",
                Parent_Area_Code       = b.Parent_Area_Code ?? "",
                Parent_Direction       = b.Parent_Direction ?? "",
                Parent_Span_Index      = b.Parent_Span_Index,
                Direction              = b.Direction ?? "",
                Division               = b.Division,
                Type_ID                = serialized.Type_ID,
                Slab_Type_ID           = serialized.Slab_Type_ID,
                Offset_Start_Z         = serialized.Offset_Start_Z,
                Offset_End_Z           = serialized.Offset_End_Z,
                Offset_Slab_Z          = serialized.Offset_Slab_Z,
                Rotation               = serialized.Rotation,
                Joint_Start            = b.Joint_Start ?? "Pin",
                Joint_End              = b.Joint_End ?? "Pin",
                End_Release_Start_Code = b.End_Release_Start_Code ?? "",
                End_Release_End_Code   = b.End_Release_End_Code ?? "",
                Is_Void                = b.Is_Void,
                Notes                  = b.Notes ?? ""
            };
        });
        // A null beams list becomes an empty sequence, so Layout_TertiaryBeam.csv is still written
        // with no rows.
        CsvHelperUtility.WriteRecords(filePath, rows);
    }

    /// <summary>Writes Layout_WallOpening.csv with header + rows.</summary>
    private void WriteLayoutWallOpening(List<LayoutWallOpening>? openings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_WallOpening.csv");
        // From here on the layout writers use the shorter ?? form, which gives the same
        // null-to-empty result as the explicit checks earlier in the class.
        CsvHelperUtility.WriteRecords(filePath, openings ?? new List<LayoutWallOpening>());
    }

    /// <summary>Writes Layout_SlabOpening.csv with header + rows.</summary>
    private void WriteLayoutSlabOpening(List<LayoutSlabOpening>? openings, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_SlabOpening.csv");
        CsvHelperUtility.WriteRecords(filePath, openings ?? new List<LayoutSlabOpening>());
    }

    /// <summary>Writes Layout_IsolatedFoundation.csv with header + rows.</summary>
    private void WriteLayoutIsolatedFoundation(List<LayoutIsolatedFoundation>? items, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_IsolatedFoundation.csv");
        CsvHelperUtility.WriteRecords(filePath, items ?? new List<LayoutIsolatedFoundation>());
    }

    /// <summary>Writes Layout_StripFoundation.csv with header + rows.</summary>
    private void WriteLayoutStripFoundation(List<LayoutStripFoundation>? items, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_StripFoundation.csv");
        CsvHelperUtility.WriteRecords(filePath, items ?? new List<LayoutStripFoundation>());
    }

    /// <summary>Writes Layout_MatFoundation.csv with header + rows.</summary>
    private void WriteLayoutMatFoundation(List<LayoutMatFoundation>? items, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_MatFoundation.csv");
        CsvHelperUtility.WriteRecords(filePath, items ?? new List<LayoutMatFoundation>());
    }

    /// <summary>Writes Layout_Pile.csv with header + rows.</summary>
    private void WriteLayoutPile(List<LayoutPile>? piles, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_Pile.csv");
        CsvHelperUtility.WriteRecords(filePath, piles ?? new List<LayoutPile>());
    }

    /// <summary>Writes Layout_BeamPointLoad.csv with header + rows.</summary>
    private void WriteLayoutBeamPointLoad(List<LayoutBeamPointLoad>? loads, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_BeamPointLoad.csv");
        // Written to Layout_BeamPointLoad.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, loads ?? new List<LayoutBeamPointLoad>());
    }

    /// <summary>Writes Layout_BeamLineLoad.csv with header + rows.</summary>
    private void WriteLayoutBeamLineLoad(List<LayoutBeamLineLoad>? loads, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Layout_BeamLineLoad.csv");
        // Written to Layout_BeamLineLoad.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, loads ?? new List<LayoutBeamLineLoad>());
    }

    /// <summary>Writes Catalog_IsolatedFoundation.csv with header + rows.</summary>
    private void WriteCatalogIsolatedFoundation(List<IsolatedFoundationCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_IsolatedFoundation.csv");
        // The foundation catalogs are written after all layout files, in the order Write calls
        // them, not grouped with the earlier catalogs.
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<IsolatedFoundationCatalog>());
    }

    /// <summary>Writes Catalog_StripFoundation.csv with header + rows.</summary>
    private void WriteCatalogStripFoundation(List<StripFoundationCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_StripFoundation.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<StripFoundationCatalog>());
    }

    /// <summary>Writes Catalog_MatFoundation.csv with header + rows.</summary>
    private void WriteCatalogMatFoundation(List<MatFoundationCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_MatFoundation.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<MatFoundationCatalog>());
    }

    /// <summary>Writes Catalog_Pile.csv with header + rows.</summary>
    private void WriteCatalogPile(List<PileCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Pile.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<PileCatalog>());
    }

    /// <summary>Writes Catalog_Connection.csv with header + rows.</summary>
    private void WriteCatalogConnection(List<ConnectionCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_Connection.csv");
        // Written to Catalog_Connection.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<ConnectionCatalog>());
    }

    /// <summary>Writes Catalog_WallLoad.csv with header + rows.</summary>
    private void WriteCatalogWallLoad(List<WallLoadCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_WallLoad.csv");
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<WallLoadCatalog>());
    }

    /// <summary>Writes Catalog_PointLoad.csv with header + rows.</summary>
    private void WriteCatalogPointLoad(List<PointLoadCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_PointLoad.csv");
        // Written to Catalog_PointLoad.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<PointLoadCatalog>());
    }

    /// <summary>Writes Catalog_LineLoad.csv with header + rows.</summary>
    private void WriteCatalogLineLoad(List<LineLoadCatalog>? catalog, string folderPath)
    {
        string filePath = Path.Combine(folderPath, "Catalog_LineLoad.csv");
        // Written to Catalog_LineLoad.csv. A null list is written as an empty one.
        CsvHelperUtility.WriteRecords(filePath, catalog ?? new List<LineLoadCatalog>());
    }

    /// <summary>Writes Structural_Plan.csv as key-value pairs.</summary>
    private void WriteStructuralPlan(StructuralPlanSettings? settings, string folderPath)
    {
        // A null plan-settings object is replaced by defaults, so Structural_Plan.csv always has
        // all of its keys, each taking the default property value.
        settings ??= new StructuralPlanSettings();
        string filePath = Path.Combine(folderPath, "Structural_Plan.csv");
        // Every entry is numeric and formatted by FormatDouble, so the number text matches
        // Global.csv and a new drawing setting needs only one more key here.
        var kv = new Dictionary<string, string>
        {
            ["Text_Height_Grid"]         = CsvHelperUtility.FormatDouble(settings.Text_Height_Grid),
            ["Text_Height_Member"]       = CsvHelperUtility.FormatDouble(settings.Text_Height_Member),
            ["Text_Offset_Beam"]         = CsvHelperUtility.FormatDouble(settings.Text_Offset_Beam),
            ["Line_Weight_Grid"]         = CsvHelperUtility.FormatDouble(settings.Line_Weight_Grid),
            ["Line_Weight_Column"]       = CsvHelperUtility.FormatDouble(settings.Line_Weight_Column),
            ["Line_Weight_Beam"]         = CsvHelperUtility.FormatDouble(settings.Line_Weight_Beam),
            ["Line_Weight_Brace"]        = CsvHelperUtility.FormatDouble(settings.Line_Weight_Brace),
            ["Line_Weight_Slab"]         = CsvHelperUtility.FormatDouble(settings.Line_Weight_Slab),
            ["Dimension_Text_Height"]    = CsvHelperUtility.FormatDouble(settings.Dimension_Text_Height),
            ["Dimension_Arrow_Size"]     = CsvHelperUtility.FormatDouble(settings.Dimension_Arrow_Size),
            ["Dimension_Extension"]      = CsvHelperUtility.FormatDouble(settings.Dimension_Extension),
            ["Dimension_Offset"]         = CsvHelperUtility.FormatDouble(settings.Dimension_Offset),
            ["Brace_Line_Offset"]        = CsvHelperUtility.FormatDouble(settings.Brace_Line_Offset),
            ["Grid_Extension_Start"]     = CsvHelperUtility.FormatDouble(settings.Grid_Extension_Start),
            ["Grid_Extension_End"]       = CsvHelperUtility.FormatDouble(settings.Grid_Extension_End),
            ["Grid_Balloon_Offset_Base"] = CsvHelperUtility.FormatDouble(settings.Grid_Balloon_Offset_Base),
            ["Dimension_Gap_Y1"]         = CsvHelperUtility.FormatDouble(settings.Dimension_Gap_Y1),
            ["Dimension_Gap_Y2"]         = CsvHelperUtility.FormatDouble(settings.Dimension_Gap_Y2),
            ["Dimension_Gap_X1"]         = CsvHelperUtility.FormatDouble(settings.Dimension_Gap_X1),
            ["Dimension_Gap_X2"]         = CsvHelperUtility.FormatDouble(settings.Dimension_Gap_X2),
            ["Dimension_Base_Offset_Y"]  = CsvHelperUtility.FormatDouble(settings.Dimension_Base_Offset_Y),
            ["Dimension_Base_Offset_X"]  = CsvHelperUtility.FormatDouble(settings.Dimension_Base_Offset_X),
            ["Label_Offset_Column"]      = CsvHelperUtility.FormatDouble(settings.Label_Offset_Column)
        };
        // This is the last file written, so its presence shows that every earlier category writer
        // in the sequence finished without throwing.
        CsvHelperUtility.WriteKeyValue(filePath, kv);
    }
}
