/*
 * Loads a building model from a folder of CSV tables into one BuildingData object, with one
 * private reader per table and Read calling them all through a single object initializer. Read
 * stores the folder in _folderPath and clears _errors before any reader runs, so the readers rely
 * on that order and add their recoverable failures to the shared list. Most tables are optional: a
 * missing file gives an empty list or default object, and a read failure is logged and replaced by
 * an empty result. ReadGlobal, ReadStructuralPlan and a failing ReadGrids let exceptions escape to
 * Read, which wraps them in DataValidationException. Validate is a separate presence check that
 * touches no instance state, and ParseDouble turns key-value text into numbers with fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using DalviZo.Core.Localization;
using DalviZo.Data;
using DalviZo.Exceptions;

namespace DalviZo.Core.IO.CSV
{
    /// <summary>
    /// Keeps per-call state in two fields, so one instance reads one folder at a time; Errors
    /// exposes the list that the most recent Read filled.
    /// </summary>
    public class BuildingDataCsvReader : IDataReader
    {
        /// <summary>
        /// Set by Read before the initializer runs; every private reader builds its file path from
        /// it instead of taking a parameter, so it always refers to the folder of the current or
        /// last Read.
        /// </summary>
        private string _folderPath;
        /// <summary>
        /// Cleared at the start of each Read and appended to by readers that recover, by ReadGrids
        /// before it rethrows, and by Read's catch. Errors returns this same instance, so a caller
        /// holding Errors sees it change on the next Read.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// Errors of the tables that the last Read recovered from (read as empty), as the JSON
        /// reader's Warnings.
        /// </summary>
        public IReadOnlyList<string> Errors => _errors;

        /// <summary>
        /// The path checks run before any state changes, so a blank or missing folder throws
        /// ArgumentNullException or DirectoryNotFoundException directly, not wrapped, and the
        /// previous call's _errors stay intact.
        /// </summary>
        public BuildingData Read(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
                throw new ArgumentNullException(nameof(folderPath));

            if (!Directory.Exists(folderPath))
                throw new DirectoryNotFoundException($"Folder not found: {folderPath}");

            // Must come before the initializer below, because every reader reads _folderPath
            // rather than receiving the folder.
            _folderPath = folderPath;
            // Clearing here, after the path checks, means Errors describes only this load;
            // messages from a previous Read are dropped.
            _errors.Clear();

            try
            {
                // Property initializers run top to bottom, so the readers execute in this listed
                // order and their messages land in _errors in that order. A reader that lets an
                // exception out, such as ReadGlobal, ReadGrids or ReadStructuralPlan, stops the
                // remaining readers and skips BuildCatalogCache.
                var data = new BuildingData
                {
                    Global = ReadGlobal(),
                    Metadata = ReadBuildingMetadata(),
                    Grids = ReadGrids(),
                    Grid_Nodes = ReadGridNodes(),
                    Levels = ReadLevels(),
                    Catalog_Column = ReadCatalogColumn(),
                    Catalog_MainBeam = ReadCatalogMainBeam(),
                    Catalog_SecondaryBeam = ReadCatalogSecondaryBeam(),
                    Catalog_Wall = ReadCatalogWall(),
                    Catalog_Slab = ReadCatalogSlab(),
                    Catalog_Brace = ReadCatalogBrace(),
                    Catalog_Post = ReadCatalogPost(),
                    Catalog_Material = ReadCatalogMaterial(),
                    Load_Settings = ReadLoadSettings(),
                    Load_Settings_JPN = ReadLoadSettingsJPN(),
                    Load_Settings_INT = ReadLoadSettingsINT(),
                    Snow_Load_Settings = ReadSnowLoadSettings(),
                    Load_Combinations = ReadLoadCombinations(),
                    Layout_Column = ReadLayoutColumn(),
                    Layout_MainBeam = ReadLayoutMainBeam(),
                    Layout_SecondaryBeam = ReadLayoutSecondaryBeam(),
                    Layout_Wall = ReadLayoutWall(),
                    Layout_Slab = ReadLayoutSlab(),
                    Layout_CantileverBeam = ReadLayoutCantileverBeam(),
                    Layout_CantileverSlab = ReadLayoutCantileverSlab(),
                    Layout_Brace = ReadLayoutBrace(),
                    Layout_Post = ReadLayoutPost(),
                    Layout_TertiaryBeam = ReadLayoutTertiaryBeam(),
                    Layout_WallOpening = ReadLayoutWallOpening(),
                    Layout_SlabOpening = ReadLayoutSlabOpening(),
                    Layout_IsolatedFoundation = ReadLayoutIsolatedFoundation(),
                    Layout_StripFoundation = ReadLayoutStripFoundation(),
                    Layout_MatFoundation = ReadLayoutMatFoundation(),
                    Layout_Pile = ReadLayoutPile(),
                    Layout_BeamPointLoad = ReadLayoutBeamPointLoad(),
                    Layout_BeamLineLoad = ReadLayoutBeamLineLoad(),
                    Catalog_IsolatedFoundation = ReadCatalogIsolatedFoundation(),
                    Catalog_StripFoundation = ReadCatalogStripFoundation(),
                    Catalog_MatFoundation = ReadCatalogMatFoundation(),
                    Catalog_Pile = ReadCatalogPile(),
                    Catalog_Connection = ReadCatalogConnection(),
                    Catalog_WallLoad = ReadCatalogWallLoad(),
                    Catalog_PointLoad = ReadCatalogPointLoad(),
                    Catalog_LineLoad = ReadCatalogLineLoad(),
                    Structural_Plan = ReadStructuralPlan()
                };

                // Runs only after every property has been assigned, so it sees the fully populated
                // object; an exception thrown here is also wrapped by the catch below.
                data.BuildCatalogCache();

                return data;
            }
            catch (Exception ex)
            {
                // Errors collected by readers that recover on their own reach the caller through
                // this exception, or through Errors when the Read succeeds.
                _errors.Add(Lang.Get("io.csv.read_data_failed", ex.Message));
                // The exception receives _errors and keeps the original as its inner exception.
                // For example, after an earlier Catalog_Wall.csv failure and a Grids.csv parse
                // failure, the list holds three entries: the wall message, the grids message with
                // stack trace, and the read_data_failed entry built from the rethrown
                // IOException's message.
                throw new DataValidationException(_errors, ex);
            }
        }

        public async Task<BuildingData> ReadAsync(string folderPath)
        {
            // Runs the synchronous Read on a thread-pool thread, and its exceptions, including
            // DataValidationException, surface at the await. Because the fields belong to the
            // instance, overlapping calls on one reader share _folderPath and _errors.
            return await Task.Run(() => Read(folderPath));
        }

        /// <summary>
        /// Checks only that the folder exists and that the seven files listed below are present. It
        /// does not open or parse them, and it fills its own list, leaving _errors and _folderPath
        /// untouched.
        /// </summary>
        public bool Validate(string folderPath, out List<string> errors)
        {
            errors = new List<string>();

            // Returns early here, so a blank path yields exactly one message and no file checks.
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                errors.Add("Folder path is null or empty");
                return false;
            }

            if (!Directory.Exists(folderPath))
            {
                errors.Add($"Folder not found: {folderPath}");
                return false;
            }

            // Read is more lenient than this list: missing Levels.csv and the three catalog files
            // come back as empty lists without a message, and a missing Grids.csv is only logged.
            // Validate is therefore where their absence becomes a failure.
            var requiredFiles = new[]
            {
                "Global.csv",
                "Grids.csv",
                "Levels.csv",
                "Catalog_Column.csv",
                "Catalog_MainBeam.csv",
                "Catalog_SecondaryBeam.csv",
                "Structural_Plan.csv"
            };

            // Every missing file is reported, not just the first. With Levels.csv and
            // Structural_Plan.csv both absent, errors holds two messages and the result is false.
            foreach (var file in requiredFiles)
            {
                string filePath = Path.Combine(folderPath, file);
                if (!File.Exists(filePath))
                {
                    errors.Add($"Required file not found: {file}");
                }
            }

            return errors.Count == 0;
        }

        /// <summary>
        /// There is no existence check and no try block, so CsvHelperUtility.ReadKeyValue alone
        /// decides what happens with this file. Any exception goes straight to Read's catch and
        /// aborts the whole load.
        /// </summary>
        private GlobalSettings ReadGlobal()
        {
            string path = Path.Combine(_folderPath, "Global.csv");
            var dict = CsvHelperUtility.ReadKeyValue(path);
            // Numeric keys go through ParseDouble, so a missing or unparseable Origin_X becomes 0.
            // UnitSystem keeps the stored value even when it is empty and uses metric only if the
            // key is absent. North_Direction also replaces a blank value, so North_Direction set
            // to spaces gives Y+.
            return new GlobalSettings
            {
                Origin_X = ParseDouble(dict, "Origin_X", 0),
                Origin_Y = ParseDouble(dict, "Origin_Y", 0),
                UnitSystem = dict.TryGetValue("UnitSystem", out var us) ? us : "metric",
                Origin_Z = ParseDouble(dict, "Origin_Z", 0),
                North_Direction = dict.TryGetValue("North_Direction", out var nd) && !string.IsNullOrWhiteSpace(nd) ? nd : "Y+",
                True_North_Angle = ParseDouble(dict, "True_North_Angle", 0),
            };
        }

        /// <summary>
        /// Only the first row is used; extra rows are ignored. A missing file, a null or empty
        /// result, or a read failure each give a default BuildingMetadata, and only the failure
        /// adds a message.
        /// </summary>
        private BuildingMetadata ReadBuildingMetadata()
        {
            string path = Path.Combine(_folderPath, "Building_Metadata.csv");
            if (!File.Exists(path)) return new BuildingMetadata();
            try
            {
                var rows = CsvHelperUtility.ReadRecords<BuildingMetadata>(path);
                return rows != null && rows.Count > 0 ? rows[0] : new BuildingMetadata();
            }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Building_Metadata.csv", ex.Message));
                return new BuildingMetadata();
            }
        }

        /// <summary>
        /// Unlike the other list readers, this one logs a missing or empty file and still
        /// continues, but it rethrows on a read failure, so a malformed Grids.csv aborts Read.
        /// </summary>
        private List<GridLine> ReadGrids()
        {
            string path = Path.Combine(_folderPath, "Grids.csv");
            if (!File.Exists(path))
            {
                // This is the only list reader that logs a missing file; the load then goes on
                // with no grids.
                _errors.Add($"Grids.csv not found: {path}");
                return new List<GridLine>();
            }
            try
            {
                var grids = CsvHelperUtility.ReadRecords<GridLine>(path);
                // AccumulateGridDistances runs only on a non-empty list; an empty file is logged
                // and its list is returned unchanged.
                if (grids == null || grids.Count == 0)
                    _errors.Add($"Grids.csv loaded but contains no data: {path}");
                else
                    MB_GridSystem.AccumulateGridDistances(grids);
                // A null result becomes an empty list, so BuildingData.Grids is not null whenever
                // Read returns.
                return grids ?? new List<GridLine>();
            }
            catch (Exception ex)
            {
                // The logged message includes the stack trace, while the rethrown IOException
                // carries only the short message, with the original as its inner exception.
                string msg = Lang.Get("io.csv.read_named_failed", "Grids.csv", ex.Message)
                    + "\nStackTrace: " + ex.StackTrace;
                _errors.Add(msg);
                throw new IOException(Lang.Get("io.csv.read_named_failed", "Grids.csv", ex.Message), ex);
            }
        }

        /// <summary>
        /// This pattern is shared by the list readers below. An absent optional file yields an
        /// empty list with no message, and any exception while reading is logged under the file
        /// name and replaced by an empty list, so one bad table does not stop the load.
        /// </summary>
        private List<GridNode> ReadGridNodes()
        {
            string path = Path.Combine(_folderPath, "Grid_Nodes.csv");
            if (!File.Exists(path)) return new List<GridNode>();
            try { return CsvHelperUtility.ReadRecords<GridNode>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Grid_Nodes.csv", ex.Message));
                return new List<GridNode>();
            }
        }

        /// <summary>
        /// A missing Levels.csv gives an empty list with no message, although Validate requires the
        /// file.
        /// </summary>
        private List<Level> ReadLevels()
        {
            string path = Path.Combine(_folderPath, "Levels.csv");
            if (!File.Exists(path)) return new List<Level>();
            try
            {
                // AccumulateLevelDistances runs inside the try, so if it throws, the levels
                // already read are discarded and Levels becomes empty with a logged message.
                var levels = CsvHelperUtility.ReadRecords<Level>(path);
                MB_ExcelReader.AccumulateLevelDistances(levels);
                return levels;
            }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Levels.csv", ex.Message));
                return new List<Level>();
            }
        }

        /// <summary>
        /// Validate lists this file as required, but here its absence yields an empty list without
        /// a message. The same holds for Catalog_MainBeam.csv and Catalog_SecondaryBeam.csv below.
        /// </summary>
        private List<ColumnCatalog> ReadCatalogColumn()
        {
            string path = Path.Combine(_folderPath, "Catalog_Column.csv");
            if (!File.Exists(path)) return new List<ColumnCatalog>();
            try { return CsvHelperUtility.ReadRecords<ColumnCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Column.csv", ex.Message));
                return new List<ColumnCatalog>();
            }
        }

        private List<MainBeamCatalog> ReadCatalogMainBeam()
        {
            string path = Path.Combine(_folderPath, "Catalog_MainBeam.csv");
            if (!File.Exists(path)) return new List<MainBeamCatalog>();
            try { return CsvHelperUtility.ReadRecords<MainBeamCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_MainBeam.csv", ex.Message));
                return new List<MainBeamCatalog>();
            }
        }

        private List<SecondaryBeamCatalog> ReadCatalogSecondaryBeam()
        {
            string path = Path.Combine(_folderPath, "Catalog_SecondaryBeam.csv");
            if (!File.Exists(path)) return new List<SecondaryBeamCatalog>();
            try { return CsvHelperUtility.ReadRecords<SecondaryBeamCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_SecondaryBeam.csv", ex.Message));
                return new List<SecondaryBeamCatalog>();
            }
        }

        private List<WallCatalog> ReadCatalogWall()
        {
            string path = Path.Combine(_folderPath, "Catalog_Wall.csv");
            if (!File.Exists(path)) return new List<WallCatalog>();
            try { return CsvHelperUtility.ReadRecords<WallCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Wall.csv", ex.Message));
                return new List<WallCatalog>();
            }
        }

        private List<SlabCatalog> ReadCatalogSlab()
        {
            string path = Path.Combine(_folderPath, "Catalog_Slab.csv");
            if (!File.Exists(path)) return new List<SlabCatalog>();
            try { return CsvHelperUtility.ReadRecords<SlabCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Slab.csv", ex.Message));
                return new List<SlabCatalog>();
            }
        }

        private List<BraceCatalog> ReadCatalogBrace()
        {
            string path = Path.Combine(_folderPath, "Catalog_Brace.csv");
            if (!File.Exists(path)) return new List<BraceCatalog>();
            try { return CsvHelperUtility.ReadRecords<BraceCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Brace.csv", ex.Message));
                return new List<BraceCatalog>();
            }
        }

        private List<PostCatalog> ReadCatalogPost()
        {
            string path = Path.Combine(_folderPath, "Catalog_Post.csv");
            if (!File.Exists(path)) return new List<PostCatalog>();
            try { return CsvHelperUtility.ReadRecords<PostCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Post.csv", ex.Message));
                return new List<PostCatalog>();
            }
        }

        private List<MaterialCatalog> ReadCatalogMaterial()
        {
            string path = Path.Combine(_folderPath, "Catalog_Material.csv");
            if (!File.Exists(path)) return new List<MaterialCatalog>();

            try
            {
                return CsvHelperUtility.ReadRecords<MaterialCatalog>(path);
            }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Material.csv", ex.Message));
                return new List<MaterialCatalog>();
            }
        }

        /// <summary>
        /// The file is named Load_Setting.csv, singular, while the method and property use the
        /// plural. A file with a different name is not found and silently reads as an empty list.
        /// </summary>
        private List<LoadSetting> ReadLoadSettings()
        {
            string path = Path.Combine(_folderPath, "Load_Setting.csv");
            if (!File.Exists(path)) return new List<LoadSetting>();
            try { return CsvHelperUtility.ReadRecords<LoadSetting>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Load_Setting.csv", ex.Message));
                return new List<LoadSetting>();
            }
        }

        /// <summary>
        /// Layout tables like this one are read straight into their model types. The secondary and
        /// tertiary beam tables differ: they go through a CSV row type and are converted.
        /// </summary>
        private List<LayoutColumn> ReadLayoutColumn()
        {
            string path = Path.Combine(_folderPath, "Layout_Column.csv");
            if (!File.Exists(path)) return new List<LayoutColumn>();
            try { return CsvHelperUtility.ReadRecords<LayoutColumn>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Column.csv", ex.Message));
                return new List<LayoutColumn>();
            }
        }

        private List<LayoutMainBeam> ReadLayoutMainBeam()
        {
            string path = Path.Combine(_folderPath, "Layout_MainBeam.csv");
            if (!File.Exists(path)) return new List<LayoutMainBeam>();
            try { return CsvHelperUtility.ReadRecords<LayoutMainBeam>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_MainBeam.csv", ex.Message));
                return new List<LayoutMainBeam>();
            }
        }

        /// <summary>
        /// Reads LayoutSecondaryBeamCsvRow records and converts each into LayoutSecondaryBeam,
        /// rebuilding Spans from the row's flat text columns with SpanSegmentSerializer.
        /// </summary>
        private List<LayoutSecondaryBeam> ReadLayoutSecondaryBeam()
        {
            string path = Path.Combine(_folderPath, "Layout_SecondaryBeam.csv");
            if (!File.Exists(path)) return new List<LayoutSecondaryBeam>();
            try
            {
                // ToList forces the lazy Select inside the try. An exception while converting any
                // row is therefore caught here, and the whole table becomes empty, not just that
                // row.
                return CsvHelperUtility.ReadRecords<LayoutSecondaryBeamCsvRow>(path)
                    .Select(r =>
                    {
                        // A Division of zero or less is passed as 1, so the deserializer always
                        // receives a count of at least 1, but the raw value is still stored in
                        // Division below. For example, Division 0 is deserialized with a count of
                        // 1 while the item keeps Division 0. Null text columns are passed as empty
                        // strings.
                        var spans = SpanSegmentSerializer.DeserializeWithTrailing(
                            r.Division > 0 ? r.Division : 1,
                            r.Type_ID ?? "", r.Slab_Type_ID ?? "",
                            r.Offset_Start_Z ?? "", r.Offset_End_Z ?? "", r.Offset_Slab_Z ?? "", r.Rotation ?? "",
                            out string trailingSlabTypeId, out double trailingOffsetSlabZ);
                        // The two trailing values are set from the out parameters of the call
                        // above, not read from a column of their own. Null release codes and notes
                        // become empty strings.
                        return new LayoutSecondaryBeam
                        {
                            Floor = r.Floor,
                            Area_Code = r.Area_Code,
                            Direction = r.Direction,
                            Division = r.Division,
                            Spans = spans,
                            Trailing_Slab_Type_ID = trailingSlabTypeId,
                            Trailing_Offset_Slab_Z = trailingOffsetSlabZ,
                            End_Release_Start_Code = r.End_Release_Start_Code ?? "",
                            End_Release_End_Code   = r.End_Release_End_Code   ?? "",
                            Is_Void = r.Is_Void,
                            Notes = r.Notes ?? ""
                        };
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_SecondaryBeam.csv", ex.Message));
                return new List<LayoutSecondaryBeam>();
            }
        }

        private List<LayoutWall> ReadLayoutWall()
        {
            string path = Path.Combine(_folderPath, "Layout_Wall.csv");
            if (!File.Exists(path)) return new List<LayoutWall>();
            try { return CsvHelperUtility.ReadRecords<LayoutWall>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Wall.csv", ex.Message));
                return new List<LayoutWall>();
            }
        }

        private List<LayoutSlab> ReadLayoutSlab()
        {
            string path = Path.Combine(_folderPath, "Layout_Slab.csv");
            if (!File.Exists(path)) return new List<LayoutSlab>();
            try { return CsvHelperUtility.ReadRecords<LayoutSlab>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Slab.csv", ex.Message));
                return new List<LayoutSlab>();
            }
        }

        private List<LayoutCantileverBeam> ReadLayoutCantileverBeam()
        {
            string path = Path.Combine(_folderPath, "Layout_CantileverBeam.csv");
            if (!File.Exists(path)) return new List<LayoutCantileverBeam>();
            try { return CsvHelperUtility.ReadRecords<LayoutCantileverBeam>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_CantileverBeam.csv", ex.Message));
                return new List<LayoutCantileverBeam>();
            }
        }

        private List<LayoutCantileverSlab> ReadLayoutCantileverSlab()
        {
            string path = Path.Combine(_folderPath, "Layout_CantileverSlab.csv");
            if (!File.Exists(path)) return new List<LayoutCantileverSlab>();
            try { return CsvHelperUtility.ReadRecords<LayoutCantileverSlab>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_CantileverSlab.csv", ex.Message));
                return new List<LayoutCantileverSlab>();
            }
        }

        private List<LayoutBrace> ReadLayoutBrace()
        {
            string path = Path.Combine(_folderPath, "Layout_Brace.csv");
            if (!File.Exists(path)) return new List<LayoutBrace>();
            try { return CsvHelperUtility.ReadRecords<LayoutBrace>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Brace.csv", ex.Message));
                return new List<LayoutBrace>();
            }
        }

        private List<LayoutPost> ReadLayoutPost()
        {
            string path = Path.Combine(_folderPath, "Layout_Post.csv");
            if (!File.Exists(path)) return new List<LayoutPost>();
            try { return CsvHelperUtility.ReadRecords<LayoutPost>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Post.csv", ex.Message));
                return new List<LayoutPost>();
            }
        }

        /// <summary>
        /// The JPN and INT load settings are separate optional tables; both can be present and both
        /// are kept.
        /// </summary>
        private List<LoadSettingJPN> ReadLoadSettingsJPN()
        {
            string path = Path.Combine(_folderPath, "Load_Setting_JPN.csv");
            if (!File.Exists(path)) return new List<LoadSettingJPN>();
            try { return CsvHelperUtility.ReadRecords<LoadSettingJPN>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Load_Setting_JPN.csv", ex.Message));
                return new List<LoadSettingJPN>();
            }
        }

        private List<LoadSettingINT> ReadLoadSettingsINT()
        {
            string path = Path.Combine(_folderPath, "Load_Setting_INT.csv");
            if (!File.Exists(path)) return new List<LoadSettingINT>();
            try { return CsvHelperUtility.ReadRecords<LoadSettingINT>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Load_Setting_INT.csv", ex.Message));
                return new List<LoadSettingINT>();
            }
        }

        /// <summary>
        /// The file name SnowLoad_Setting.csv has no underscore between Snow and Load, unlike the
        /// property. A file named after the property is not found and reads as an empty list
        /// without a message.
        /// </summary>
        private List<SnowLoadSetting> ReadSnowLoadSettings()
        {
            string path = Path.Combine(_folderPath, "SnowLoad_Setting.csv");
            if (!File.Exists(path)) return new List<SnowLoadSetting>();
            try { return CsvHelperUtility.ReadRecords<SnowLoadSetting>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "SnowLoad_Setting.csv", ex.Message));
                return new List<SnowLoadSetting>();
            }
        }

        /// <summary>
        /// The file is read from LoadCombination_Setting.csv, whose name differs from the property
        /// Load_Combinations; a missing file yields an empty list with no message.
        /// </summary>
        private List<LoadCombinationSetting> ReadLoadCombinations()
        {
            string path = Path.Combine(_folderPath, "LoadCombination_Setting.csv");
            if (!File.Exists(path)) return new List<LoadCombinationSetting>();
            try { return CsvHelperUtility.ReadRecords<LoadCombinationSetting>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "LoadCombination_Setting.csv", ex.Message));
                return new List<LoadCombinationSetting>();
            }
        }

        /// <summary>
        /// Uses the same row conversion as ReadLayoutSecondaryBeam and adds parent references,
        /// joint defaults and an optional instance id.
        /// </summary>
        private List<LayoutTertiaryBeam> ReadLayoutTertiaryBeam()
        {
            string path = Path.Combine(_folderPath, "Layout_TertiaryBeam.csv");
            if (!File.Exists(path)) return new List<LayoutTertiaryBeam>();
            try
            {
                return CsvHelperUtility.ReadRecords<LayoutTertiaryBeamCsvRow>(path)
                    .Select(r =>
                    {
                        var spans = SpanSegmentSerializer.DeserializeWithTrailing(
                            r.Division > 0 ? r.Division : 1,
                            r.Type_ID ?? "", r.Slab_Type_ID ?? "",
                            r.Offset_Start_Z ?? "", r.Offset_End_Z ?? "", r.Offset_Slab_Z ?? "", r.Rotation ?? "",
                            out string trailingSlabTypeId, out double trailingOffsetSlabZ);
                        // Null parent text fields become empty strings, while Parent_Span_Index is
                        // copied as is. A blank or whitespace Joint_Start or Joint_End becomes
                        // Pin: a row with Joint_Start empty and Joint_End Fix gives Pin and Fix.
                        var item = new LayoutTertiaryBeam
                        {
                            Floor = r.Floor,
                            Parent_Instance_ID = r.Parent_Instance_ID ?? "",
                            Parent_Area_Code   = r.Parent_Area_Code   ?? "",
                            Parent_Direction   = r.Parent_Direction   ?? "",
                            Parent_Span_Index  = r.Parent_Span_Index,
                            Direction = r.Direction ?? "",
                            Division = r.Division,
                            Spans = spans,
                            Trailing_Slab_Type_ID = trailingSlabTypeId,
                            Trailing_Offset_Slab_Z = trailingOffsetSlabZ,
                            Joint_Start = string.IsNullOrWhiteSpace(r.Joint_Start) ? "Pin" : r.Joint_Start,
                            Joint_End   = string.IsNullOrWhiteSpace(r.Joint_End)   ? "Pin" : r.Joint_End,
                            End_Release_Start_Code = r.End_Release_Start_Code ?? "",
                            End_Release_End_Code   = r.End_Release_End_Code   ?? "",
                            Is_Void = r.Is_Void,
                            Notes = r.Notes ?? ""
                        };
                        // Instance_ID is assigned only when the CSV has a non-blank value.
                        // Otherwise the item keeps the value its LayoutTertiaryBeam initializer
                        // gives it, so a blank column does not overwrite it with an empty string.
                        if (!string.IsNullOrWhiteSpace(r.Instance_ID))
                            item.Instance_ID = r.Instance_ID;
                        return item;
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_TertiaryBeam.csv", ex.Message));
                return new List<LayoutTertiaryBeam>();
            }
        }

        private List<LayoutWallOpening> ReadLayoutWallOpening()
        {
            string path = Path.Combine(_folderPath, "Layout_WallOpening.csv");
            if (!File.Exists(path)) return new List<LayoutWallOpening>();
            try { return CsvHelperUtility.ReadRecords<LayoutWallOpening>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_WallOpening.csv", ex.Message));
                return new List<LayoutWallOpening>();
            }
        }

        private List<LayoutSlabOpening> ReadLayoutSlabOpening()
        {
            string path = Path.Combine(_folderPath, "Layout_SlabOpening.csv");
            if (!File.Exists(path)) return new List<LayoutSlabOpening>();
            try { return CsvHelperUtility.ReadRecords<LayoutSlabOpening>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_SlabOpening.csv", ex.Message));
                return new List<LayoutSlabOpening>();
            }
        }

        /// <summary>
        /// Foundation layouts and their catalogs are read independently; this reader does no
        /// cross-check between a layout row and the catalog tables.
        /// </summary>
        private List<LayoutIsolatedFoundation> ReadLayoutIsolatedFoundation()
        {
            string path = Path.Combine(_folderPath, "Layout_IsolatedFoundation.csv");
            if (!File.Exists(path)) return new List<LayoutIsolatedFoundation>();
            try { return CsvHelperUtility.ReadRecords<LayoutIsolatedFoundation>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_IsolatedFoundation.csv", ex.Message));
                return new List<LayoutIsolatedFoundation>();
            }
        }

        private List<LayoutStripFoundation> ReadLayoutStripFoundation()
        {
            string path = Path.Combine(_folderPath, "Layout_StripFoundation.csv");
            if (!File.Exists(path)) return new List<LayoutStripFoundation>();
            try { return CsvHelperUtility.ReadRecords<LayoutStripFoundation>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_StripFoundation.csv", ex.Message));
                return new List<LayoutStripFoundation>();
            }
        }

        private List<LayoutMatFoundation> ReadLayoutMatFoundation()
        {
            string path = Path.Combine(_folderPath, "Layout_MatFoundation.csv");
            if (!File.Exists(path)) return new List<LayoutMatFoundation>();
            try { return CsvHelperUtility.ReadRecords<LayoutMatFoundation>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_MatFoundation.csv", ex.Message));
                return new List<LayoutMatFoundation>();
            }
        }

        private List<LayoutPile> ReadLayoutPile()
        {
            string path = Path.Combine(_folderPath, "Layout_Pile.csv");
            if (!File.Exists(path)) return new List<LayoutPile>();
            try { return CsvHelperUtility.ReadRecords<LayoutPile>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_Pile.csv", ex.Message));
                return new List<LayoutPile>();
            }
        }

        private List<LayoutBeamPointLoad> ReadLayoutBeamPointLoad()
        {
            string path = Path.Combine(_folderPath, "Layout_BeamPointLoad.csv");
            if (!File.Exists(path)) return new List<LayoutBeamPointLoad>();
            try { return CsvHelperUtility.ReadRecords<LayoutBeamPointLoad>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_BeamPointLoad.csv", ex.Message));
                return new List<LayoutBeamPointLoad>();
            }
        }

        private List<LayoutBeamLineLoad> ReadLayoutBeamLineLoad()
        {
            string path = Path.Combine(_folderPath, "Layout_BeamLineLoad.csv");
            if (!File.Exists(path)) return new List<LayoutBeamLineLoad>();
            try { return CsvHelperUtility.ReadRecords<LayoutBeamLineLoad>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Layout_BeamLineLoad.csv", ex.Message));
                return new List<LayoutBeamLineLoad>();
            }
        }

        private List<IsolatedFoundationCatalog> ReadCatalogIsolatedFoundation()
        {
            string path = Path.Combine(_folderPath, "Catalog_IsolatedFoundation.csv");
            if (!File.Exists(path)) return new List<IsolatedFoundationCatalog>();
            try { return CsvHelperUtility.ReadRecords<IsolatedFoundationCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_IsolatedFoundation.csv", ex.Message));
                return new List<IsolatedFoundationCatalog>();
            }
        }

        private List<StripFoundationCatalog> ReadCatalogStripFoundation()
        {
            string path = Path.Combine(_folderPath, "Catalog_StripFoundation.csv");
            if (!File.Exists(path)) return new List<StripFoundationCatalog>();
            try { return CsvHelperUtility.ReadRecords<StripFoundationCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_StripFoundation.csv", ex.Message));
                return new List<StripFoundationCatalog>();
            }
        }

        private List<MatFoundationCatalog> ReadCatalogMatFoundation()
        {
            string path = Path.Combine(_folderPath, "Catalog_MatFoundation.csv");
            if (!File.Exists(path)) return new List<MatFoundationCatalog>();
            try { return CsvHelperUtility.ReadRecords<MatFoundationCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_MatFoundation.csv", ex.Message));
                return new List<MatFoundationCatalog>();
            }
        }

        private List<PileCatalog> ReadCatalogPile()
        {
            string path = Path.Combine(_folderPath, "Catalog_Pile.csv");
            if (!File.Exists(path)) return new List<PileCatalog>();
            try { return CsvHelperUtility.ReadRecords<PileCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Pile.csv", ex.Message));
                return new List<PileCatalog>();
            }
        }

        private List<ConnectionCatalog> ReadCatalogConnection()
        {
            string path = Path.Combine(_folderPath, "Catalog_Connection.csv");
            if (!File.Exists(path)) return new List<ConnectionCatalog>();
            try { return CsvHelperUtility.ReadRecords<ConnectionCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_Connection.csv", ex.Message));
                return new List<ConnectionCatalog>();
            }
        }

        private List<WallLoadCatalog> ReadCatalogWallLoad()
        {
            string path = Path.Combine(_folderPath, "Catalog_WallLoad.csv");
            if (!File.Exists(path)) return new List<WallLoadCatalog>();
            try { return CsvHelperUtility.ReadRecords<WallLoadCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_WallLoad.csv", ex.Message));
                return new List<WallLoadCatalog>();
            }
        }

        private List<PointLoadCatalog> ReadCatalogPointLoad()
        {
            string path = Path.Combine(_folderPath, "Catalog_PointLoad.csv");
            if (!File.Exists(path)) return new List<PointLoadCatalog>();
            try { return CsvHelperUtility.ReadRecords<PointLoadCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_PointLoad.csv", ex.Message));
                return new List<PointLoadCatalog>();
            }
        }

        private List<LineLoadCatalog> ReadCatalogLineLoad()
        {
            string path = Path.Combine(_folderPath, "Catalog_LineLoad.csv");
            if (!File.Exists(path)) return new List<LineLoadCatalog>();
            try { return CsvHelperUtility.ReadRecords<LineLoadCatalog>(path); }
            catch (Exception ex)
            {
                _errors.Add(Lang.Get("io.csv.read_named_failed", "Catalog_LineLoad.csv", ex.Message));
                return new List<LineLoadCatalog>();
            }
        }

        /// <summary>
        /// Like ReadGlobal, this has no existence check or try, although Validate requires the
        /// file. Each setting falls back to the literal beside it: a file lacking Text_Height_Grid
        /// gives 500, and a negative default such as Brace_Line_Offset -500 passes through
        /// unchanged.
        /// </summary>
        private StructuralPlanSettings ReadStructuralPlan()
        {
            string path = Path.Combine(_folderPath, "Structural_Plan.csv");
            var dict = CsvHelperUtility.ReadKeyValue(path);
            // Each key is parsed on its own, so one bad value resets only that setting to its
            // default and leaves the others as read.
            return new StructuralPlanSettings
            {
                Text_Height_Grid = ParseDouble(dict, "Text_Height_Grid", 500),
                Text_Height_Member = ParseDouble(dict, "Text_Height_Member", 300),
                Text_Offset_Beam = ParseDouble(dict, "Text_Offset_Beam", 200),
                Line_Weight_Grid = ParseDouble(dict, "Line_Weight_Grid", 0.5),
                Line_Weight_Column = ParseDouble(dict, "Line_Weight_Column", 0.7),
                Line_Weight_Beam = ParseDouble(dict, "Line_Weight_Beam", 0.35),
                Line_Weight_Brace = ParseDouble(dict, "Line_Weight_Brace", 0.35),
                Line_Weight_Slab = ParseDouble(dict, "Line_Weight_Slab", 0.25),
                Dimension_Text_Height = ParseDouble(dict, "Dimension_Text_Height", 250),
                Dimension_Arrow_Size = ParseDouble(dict, "Dimension_Arrow_Size", 150),
                Dimension_Extension = ParseDouble(dict, "Dimension_Extension", 500),
                Dimension_Offset = ParseDouble(dict, "Dimension_Offset", 300),
                Brace_Line_Offset = ParseDouble(dict, "Brace_Line_Offset", -500),
                Grid_Extension_Start = ParseDouble(dict, "Grid_Extension_Start", 5000),
                Grid_Extension_End                 = ParseDouble(dict, "Grid_Extension_End",                2500),
                Grid_Balloon_Offset_Base            = ParseDouble(dict, "Grid_Balloon_Offset_Base",           200),
                Dimension_Gap_Y1                  = ParseDouble(dict, "Dimension_Gap_Y1",                    50),
                Dimension_Gap_Y2                  = ParseDouble(dict, "Dimension_Gap_Y2",                   800),
                Dimension_Gap_X1                  = ParseDouble(dict, "Dimension_Gap_X1",                  2000),
                Dimension_Gap_X2                  = ParseDouble(dict, "Dimension_Gap_X2",                  1600),
                Dimension_Base_Offset_Y           = ParseDouble(dict, "Dimension_Base_Offset_Y",          5000),
                Dimension_Base_Offset_X           = ParseDouble(dict, "Dimension_Base_Offset_X",          4000),
                Label_Offset_Column               = ParseDouble(dict, "Label_Offset_Column",               200),
            };
        }

        /// <summary>
        /// Returns the parsed value when the key exists and parses, otherwise the default. A
        /// present but blank or non-numeric value, for example abc, also gives the default.
        /// </summary>
        private double ParseDouble(Dictionary<string, string> dict, string key, double defaultValue)
        {
            // Invariant culture fixes the decimal separator as a dot whatever the machine locale,
            // so 0.35 reads as 0.35 everywhere. NumberStyles.Any also admits surrounding
            // whitespace, signs, exponents and thousands separators, so 1,500 reads as 1500.
            if (dict.TryGetValue(key, out string val) &&
                double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
                return result;
            return defaultValue;
        }
    }
}
