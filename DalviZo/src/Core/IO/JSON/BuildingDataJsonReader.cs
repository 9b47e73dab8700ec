/*
 * Loads a building model from a JSON file into a `BuildingData` object. `Read` and `ReadAsync`
 * check the path, deserialize the text into the private `JsonRoot` using the shared serializer
 * options, then hand the result to `ConvertToBuildingData`. That method replaces each missing
 * section with an empty list or a default object, runs the level and grid distance helpers, builds
 * the catalog cache and resolves tertiary beam parents. Failures other than a missing file or a
 * validation error are wrapped in `DataValidationException` with a localized message. `Validate`
 * repeats the deserialization but reports into an error list instead of throwing, and `Warnings`
 * is instance state that each conversion clears and refills.
 */
using DalviZo.Exceptions;
using DalviZo.Data;
using DalviZo.Core.Localization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalviZo.Core.IO.JSON
{
    /// <summary>
    /// JSON入力ファイルを読み込むリーダークラス
    /// </summary>
    public class BuildingDataJsonReader : IDataReader
    {
        /// <summary>
        /// Built once in the constructor and shared by Read, ReadAsync and Validate, so all three
        /// accept exactly the same JSON syntax.
        /// </summary>
        private readonly JsonSerializerOptions _options;
        /// <summary>
        /// Compared numerically through System.Version in CheckSchemaVersion, so it must stay a
        /// dotted number that Version.TryParse accepts; otherwise no newer-schema warning is ever
        /// raised.
        /// </summary>
        public const string SupportedSchemaVersion = "5.9.0";
        /// <summary>
        /// Non-fatal messages from the most recent conversion; ConvertToBuildingData clears it
        /// first, so callers must read it after each Read or ReadAsync before the next one.
        /// Validate never touches it.
        /// </summary>
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// BuildingDataJsonReaderのコンストラクタ
        /// </summary>
        public BuildingDataJsonReader()
        {
            // Property names are matched case-sensitively and not renamed, so JSON keys must equal
            // the JsonPropertyName values exactly. Comments are skipped, trailing commas are
            // tolerated, and quoted numbers such as "12.5" are accepted for numeric properties.
            _options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = false,
                PropertyNamingPolicy = null,
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                NumberHandling = JsonNumberHandling.AllowReadingFromString
            };
        }

        /// <summary>
        /// JSONファイルから建物データを読み込む
        /// </summary>
        /// <param name="filePath">入力ファイルパス</param>
        /// <returns>建物データオブジェクト</returns>
        /// <exception cref="ArgumentNullException">ファイルパスがnullまたは空の場合</exception>
        /// <exception cref="FileNotFoundException">ファイルが見つからない場合</exception>
        /// <exception cref="DataValidationException">データの検証に失敗した場合</exception>
        public BuildingData Read(string filePath)
        {
            // A whitespace-only path such as "  " is also reported as ArgumentNullException, not
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException(nameof(filePath));

            // Checked before the try block so that FileNotFoundException reaches the caller
            // unwrapped; the catch filter below also lets one through if the file vanishes before
            // it is read.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"File not found: {filePath}");

            try
            {
                // JSONファイルを読み込み
                var json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                // Deserialize returns null when the whole document is the JSON literal null, which
                // is handled next.
                var root = JsonSerializer.Deserialize<JsonRoot>(json, _options);

                // Thrown inside the try, but the second catch filter excludes
                // DataValidationException, so it propagates as is instead of being wrapped a
                // second time.
                if (root == null)
                    throw new DataValidationException(new List<string> { Lang.Get("io.json.root_null") });

                // JSONルートオブジェクトをBuildingDataに変換
                return ConvertToBuildingData(root);
            }
            catch (JsonException ex)
            {
                // Covers malformed syntax and type mismatches, such as text in a numeric field
                // that is not a number; the parser message is embedded in the localized text and
                // the original is kept as the inner exception.
                var errors = new List<string> { Lang.Get("io.json.invalid_format", ex.Message) };
                throw new DataValidationException(errors, ex);
            }
            catch (Exception ex) when (ex is not FileNotFoundException and not DataValidationException)
            {
                // Catches anything else, for example I/O or access errors or an exception from the
                // conversion helpers, and turns it into a DataValidationException, so callers only
                // need to handle the three documented types.
                var errors = new List<string> { Lang.Get("io.json.read_failed", ex.Message) };
                throw new DataValidationException(errors, ex);
            }
        }

        /// <summary>
        /// JSONファイルから建物データを非同期で読み込む
        /// </summary>
        /// <param name="filePath">入力ファイルパス</param>
        /// <returns>建物データオブジェクト</returns>
        public async Task<BuildingData> ReadAsync(string filePath)
        {
            // Mirrors Read step for step; only the file access and deserialization are
            // asynchronous.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException(nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException($"File not found: {filePath}");

            try
            {
                // JSONファイルを非同期で読み込み
                await using var stream = File.OpenRead(filePath);
                // System.Text.Json reads the stream as UTF-8 bytes, matching the explicit UTF-8
                // used by Read; the stream stays open until the method returns and is then
                // disposed asynchronously.
                var root = await JsonSerializer.DeserializeAsync<JsonRoot>(stream, _options);

                if (root == null)
                    throw new DataValidationException(new List<string> { Lang.Get("io.json.root_null") });

                // The conversion itself runs synchronously on the continuation after
                // deserialization completes.
                return ConvertToBuildingData(root);
            }
            catch (JsonException ex)
            {
                var errors = new List<string> { Lang.Get("io.json.invalid_format", ex.Message) };
                throw new DataValidationException(errors, ex);
            }
            catch (Exception ex) when (ex is not FileNotFoundException and not DataValidationException)
            {
                var errors = new List<string> { Lang.Get("io.json.read_failed", ex.Message) };
                throw new DataValidationException(errors, ex);
            }
        }

        /// <summary>
        /// データファイルを検証する
        /// </summary>
        /// <param name="filePath">入力ファイルパス</param>
        /// <param name="errors">検証エラー一覧</param>
        /// <returns>検証成功の場合はtrue、失敗の場合はfalse</returns>
        public bool Validate(string filePath, out List<string> errors)
        {
            // Assigned first so the out list is never null, even when the method returns true.
            errors = new List<string>();

            if (string.IsNullOrWhiteSpace(filePath))
            {
                // Early checks add a plain message and return false instead of throwing like Read
                // does.
                errors.Add("File path is null or empty");
                return false;
            }

            if (!File.Exists(filePath))
            {
                errors.Add($"File not found: {filePath}");
                return false;
            }

            try
            {
                // Validate stops after deserialization and never calls ConvertToBuildingData, so
                // the schema version check, the distance helpers and the catalog cache are not
                // exercised here.
                var json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                var root = JsonSerializer.Deserialize<JsonRoot>(json, _options);

                if (root == null)
                {
                    errors.Add("JSON root is null");
                    return false;
                }

                // The only content check: a missing or null Global section fails validation,
                // whereas Read would quietly substitute a default GlobalSettings.
                if (root.Global == null)
                    errors.Add("Global settings not found in JSON");

                // True only when no message was added; with this code that means Global was
                // present.
                return errors.Count == 0;
            }
            catch (JsonException ex)
            {
                errors.Add(Lang.Get("io.json.invalid_format", ex.Message));
                return false;
            }
            catch (Exception ex)
            {
                // Unlike Read, there is no filter, so every exception becomes an error entry and
                // the method never throws for a bad file.
                errors.Add(Lang.Get("io.json.validation_failed", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Adds a warning only when the file's version parses and is strictly greater than
        /// SupportedSchemaVersion. Example: "5.10.0" parses to 5.10.0, which is greater than 5.9.0,
        /// so a warning is added. "5.9" has an undefined build component that compares lower than
        /// 0, so it counts as older and adds none. "6" or "v6" fail to parse and are ignored
        /// silently.
        /// </summary>
        private void CheckSchemaVersion(string? dataVersion)
        {
            // A file with no version, or a blank one, is read without any warning.
            if (string.IsNullOrWhiteSpace(dataVersion))
                return;

            // Trim lets values with surrounding spaces, such as " 6.0 ", still parse; the
            // untrimmed text is what appears in the warning.
            if (Version.TryParse(dataVersion.Trim(), out var parsedData) &&
                Version.TryParse(SupportedSchemaVersion, out var parsedSupported) &&
                parsedData > parsedSupported)
            {
                Warnings.Add(Lang.Get("io.json.newer_schema", dataVersion, SupportedSchemaVersion));
            }
        }

        /// <summary>
        /// The order matters here: warnings are reset, the version is checked, the lists are
        /// defaulted and accumulated, the result is assembled, and only then are the cache and
        /// parent references built.
        /// </summary>
        private BuildingData ConvertToBuildingData(JsonRoot root)
        {
            // Cleared before the version check so that warnings from an earlier read on this
            // instance do not carry over.
            Warnings.Clear();
            CheckSchemaVersion(root.Version);
            // Defaulted before the helper call so the helper never receives null. The same list
            // instance is stored in data.Levels, so whatever the helper does to its entries is
            // what the result contains.
            var levels = root.Levels ?? new List<Level>();
            MB_ExcelReader.AccumulateLevelDistances(levels);
            // Grids follow the same pattern as levels: default to an empty list, pass it to
            // MB_GridSystem.AccumulateGridDistances, then store that same instance.
            var grids = root.Grids ?? new List<GridLine>();
            MB_GridSystem.AccumulateGridDistances(grids);
            // Every absent section becomes an empty list or a new default object, so later code
            // can iterate without null checks. Metadata comes from the "Building_Metadata" key,
            // and Load_Settings comes from the singular "Load_Setting" key.
            var data = new BuildingData
            {
                Metadata = root.Building_Metadata ?? new BuildingMetadata(),
                Global = root.Global ?? new GlobalSettings(),
                Grids = grids,
                Levels = levels,
                Grid_Nodes = root.Grid_Nodes ?? new List<GridNode>(),
                Catalog_Column = root.Catalog_Column ?? new List<ColumnCatalog>(),
                Catalog_MainBeam = root.Catalog_MainBeam ?? new List<MainBeamCatalog>(),
                Catalog_SecondaryBeam = root.Catalog_SecondaryBeam ?? new List<SecondaryBeamCatalog>(),
                Catalog_Brace = root.Catalog_Brace ?? new List<BraceCatalog>(),
                Catalog_Post = root.Catalog_Post ?? new List<PostCatalog>(),
                Catalog_Wall = root.Catalog_Wall ?? new List<WallCatalog>(),
                Catalog_Slab = root.Catalog_Slab ?? new List<SlabCatalog>(),
                Catalog_Material = root.Catalog_Material ?? new List<MaterialCatalog>(),
                Catalog_IsolatedFoundation = root.Catalog_IsolatedFoundation ?? new List<IsolatedFoundationCatalog>(),
                Catalog_StripFoundation = root.Catalog_StripFoundation ?? new List<StripFoundationCatalog>(),
                Catalog_MatFoundation = root.Catalog_MatFoundation ?? new List<MatFoundationCatalog>(),
                Catalog_Pile = root.Catalog_Pile ?? new List<PileCatalog>(),
                Catalog_Connection = root.Catalog_Connection ?? new List<ConnectionCatalog>(),
                Catalog_WallLoad = root.Catalog_WallLoad ?? new List<WallLoadCatalog>(),
                Catalog_PointLoad = root.Catalog_PointLoad ?? new List<PointLoadCatalog>(),
                Catalog_LineLoad = root.Catalog_LineLoad ?? new List<LineLoadCatalog>(),
                Load_Settings = root.Load_Setting ?? new List<LoadSetting>(),
                Load_Settings_JPN = root.Load_Settings_JPN ?? new List<LoadSettingJPN>(),
                Load_Settings_INT = root.Load_Settings_INT ?? new List<LoadSettingINT>(),
                Snow_Load_Settings = root.Snow_Load_Settings ?? new List<SnowLoadSetting>(),
                Load_Combinations = root.Load_Combinations ?? new List<LoadCombinationSetting>(),
                Layout_Column = root.Layout_Column ?? new List<LayoutColumn>(),
                Layout_MainBeam = root.Layout_MainBeam ?? new List<LayoutMainBeam>(),
                Layout_SecondaryBeam = root.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>(),
                Layout_TertiaryBeam = root.Layout_TertiaryBeam ?? new List<LayoutTertiaryBeam>(),
                Layout_CantileverBeam = root.Layout_CantileverBeam ?? new List<LayoutCantileverBeam>(),
                Layout_Brace = root.Layout_Brace ?? new List<LayoutBrace>(),
                Layout_Post = root.Layout_Post ?? new List<LayoutPost>(),
                Layout_Wall = root.Layout_Wall ?? new List<LayoutWall>(),
                Layout_WallOpening = root.Layout_WallOpening ?? new List<LayoutWallOpening>(),
                Layout_Slab = root.Layout_Slab ?? new List<LayoutSlab>(),
                Layout_SlabOpening = root.Layout_SlabOpening ?? new List<LayoutSlabOpening>(),
                Layout_CantileverSlab = root.Layout_CantileverSlab ?? new List<LayoutCantileverSlab>(),
                Layout_IsolatedFoundation = root.Layout_IsolatedFoundation ?? new List<LayoutIsolatedFoundation>(),
                Layout_StripFoundation = root.Layout_StripFoundation ?? new List<LayoutStripFoundation>(),
                Layout_MatFoundation = root.Layout_MatFoundation ?? new List<LayoutMatFoundation>(),
                Layout_Pile = root.Layout_Pile ?? new List<LayoutPile>(),
                Layout_BeamPointLoad = root.Layout_BeamPointLoad ?? new List<LayoutBeamPointLoad>(),
                Layout_BeamLineLoad = root.Layout_BeamLineLoad ?? new List<LayoutBeamLineLoad>(),
                Structural_Plan = root.Structural_Plan ?? new StructuralPlanSettings()
            };

            // Runs only after every catalog list has been assigned, because the cache is built
            // from the data object's own lists.
            data.BuildCatalogCache();
            // Links tertiary beams to secondary beam instances; both arguments are guaranteed
            // non-null by the defaults above, and empty lists are passed through as they are.
            SpanSegmentSerializer.ResolveParentInstanceIds(data.Layout_TertiaryBeam, data.Layout_SecondaryBeam);
            return data;
        }

        /// <summary>
        /// JSONバインド用のルートオブジェクト
        /// </summary>
        private class JsonRoot
        {
            /// <summary>
            /// Each property binds to the JSON key written in its attribute; because matching is
            /// case-sensitive, a key such as "grids" would not bind to Grids and would leave the
            /// section empty.
            /// </summary>
            [JsonPropertyName("$schema")]
            public string? Schema { get; set; }

            /// <summary>
            /// Passed to CheckSchemaVersion; it has no effect on how the rest of the document is
            /// bound.
            /// </summary>
            [JsonPropertyName("version")]
            public string? Version { get; set; }

            [JsonPropertyName("Grid_Nodes")]
            public List<GridNode>? Grid_Nodes { get; set; }

            /// <summary>
            /// The lowercase "metadata" key binds to JsonMetadata and is separate from
            /// "Building_Metadata", which is the source of BuildingData.Metadata.
            /// </summary>
            [JsonPropertyName("metadata")]
            public JsonMetadata? Metadata { get; set; }

            [JsonPropertyName("Building_Metadata")]
            public BuildingMetadata? Building_Metadata { get; set; }

            /// <summary>
            /// Optional for Read, which falls back to a default GlobalSettings, but required by
            /// Validate.
            /// </summary>
            [JsonPropertyName("Global")]
            public GlobalSettings? Global { get; set; }

            [JsonPropertyName("Grids")]
            public List<GridLine>? Grids { get; set; }

            [JsonPropertyName("Levels")]
            public List<Level>? Levels { get; set; }

            [JsonPropertyName("Catalog_Column")]
            public List<ColumnCatalog>? Catalog_Column { get; set; }

            [JsonPropertyName("Catalog_MainBeam")]
            public List<MainBeamCatalog>? Catalog_MainBeam { get; set; }

            [JsonPropertyName("Catalog_SecondaryBeam")]
            public List<SecondaryBeamCatalog>? Catalog_SecondaryBeam { get; set; }

            [JsonPropertyName("Catalog_Brace")]
            public List<BraceCatalog>? Catalog_Brace { get; set; }

            [JsonPropertyName("Catalog_Post")]
            public List<PostCatalog>? Catalog_Post { get; set; }

            [JsonPropertyName("Catalog_Wall")]
            public List<WallCatalog>? Catalog_Wall { get; set; }

            [JsonPropertyName("Catalog_Slab")]
            public List<SlabCatalog>? Catalog_Slab { get; set; }

            [JsonPropertyName("Catalog_Material")]
            public List<MaterialCatalog>? Catalog_Material { get; set; }

            [JsonPropertyName("Catalog_IsolatedFoundation")]
            public List<IsolatedFoundationCatalog>? Catalog_IsolatedFoundation { get; set; }

            [JsonPropertyName("Catalog_StripFoundation")]
            public List<StripFoundationCatalog>? Catalog_StripFoundation { get; set; }

            [JsonPropertyName("Catalog_MatFoundation")]
            public List<MatFoundationCatalog>? Catalog_MatFoundation { get; set; }

            [JsonPropertyName("Catalog_Pile")]
            public List<PileCatalog>? Catalog_Pile { get; set; }

            [JsonPropertyName("Catalog_Connection")]
            public List<ConnectionCatalog>? Catalog_Connection { get; set; }

            [JsonPropertyName("Catalog_WallLoad")]
            public List<WallLoadCatalog>? Catalog_WallLoad { get; set; }

            [JsonPropertyName("Catalog_PointLoad")]
            public List<PointLoadCatalog>? Catalog_PointLoad { get; set; }

            [JsonPropertyName("Catalog_LineLoad")]
            public List<LineLoadCatalog>? Catalog_LineLoad { get; set; }

            /// <summary>
            /// The JSON key is singular, unlike the plural Load_Settings_JPN and Load_Settings_INT
            /// keys; a file using "Load_Settings" would leave this section empty.
            /// </summary>
            [JsonPropertyName("Load_Setting")]
            public List<LoadSetting>? Load_Setting { get; set; }

            [JsonPropertyName("Load_Settings_JPN")]
            public List<LoadSettingJPN>? Load_Settings_JPN { get; set; }

            [JsonPropertyName("Load_Settings_INT")]
            public List<LoadSettingINT>? Load_Settings_INT { get; set; }

            [JsonPropertyName("Snow_Load_Settings")]
            public List<SnowLoadSetting>? Snow_Load_Settings { get; set; }

            [JsonPropertyName("Load_Combinations")]
            public List<LoadCombinationSetting>? Load_Combinations { get; set; }

            [JsonPropertyName("Layout_Column")]
            public List<LayoutColumn>? Layout_Column { get; set; }

            [JsonPropertyName("Layout_MainBeam")]
            public List<LayoutMainBeam>? Layout_MainBeam { get; set; }

            [JsonPropertyName("Layout_SecondaryBeam")]
            public List<LayoutSecondaryBeam>? Layout_SecondaryBeam { get; set; }

            [JsonPropertyName("Layout_TertiaryBeam")]
            public List<LayoutTertiaryBeam>? Layout_TertiaryBeam { get; set; }

            [JsonPropertyName("Layout_CantileverBeam")]
            public List<LayoutCantileverBeam>? Layout_CantileverBeam { get; set; }

            [JsonPropertyName("Layout_Brace")]
            public List<LayoutBrace>? Layout_Brace { get; set; }

            [JsonPropertyName("Layout_Post")]
            public List<LayoutPost>? Layout_Post { get; set; }

            [JsonPropertyName("Layout_Wall")]
            public List<LayoutWall>? Layout_Wall { get; set; }

            [JsonPropertyName("Layout_WallOpening")]
            public List<LayoutWallOpening>? Layout_WallOpening { get; set; }

            [JsonPropertyName("Layout_Slab")]
            public List<LayoutSlab>? Layout_Slab { get; set; }

            [JsonPropertyName("Layout_SlabOpening")]
            public List<LayoutSlabOpening>? Layout_SlabOpening { get; set; }

            [JsonPropertyName("Layout_CantileverSlab")]
            public List<LayoutCantileverSlab>? Layout_CantileverSlab { get; set; }

            [JsonPropertyName("Layout_IsolatedFoundation")]
            public List<LayoutIsolatedFoundation>? Layout_IsolatedFoundation { get; set; }

            [JsonPropertyName("Layout_StripFoundation")]
            public List<LayoutStripFoundation>? Layout_StripFoundation { get; set; }

            [JsonPropertyName("Layout_MatFoundation")]
            public List<LayoutMatFoundation>? Layout_MatFoundation { get; set; }

            [JsonPropertyName("Layout_Pile")]
            public List<LayoutPile>? Layout_Pile { get; set; }

            [JsonPropertyName("Layout_BeamPointLoad")]
            public List<LayoutBeamPointLoad>? Layout_BeamPointLoad { get; set; }

            [JsonPropertyName("Layout_BeamLineLoad")]
            public List<LayoutBeamLineLoad>? Layout_BeamLineLoad { get; set; }

            /// <summary>
            /// A single object rather than a list; when it is absent, a new StructuralPlanSettings
            /// instance is used.
            /// </summary>
            [JsonPropertyName("Structural_Plan")]
            public StructuralPlanSettings? Structural_Plan { get; set; }
        }

        /// <summary>
        /// JSONバインド用のメタデータオブジェクト
        /// </summary>
        private class JsonMetadata
        {
            /// <summary>
            /// System.Text.Json expects ISO 8601 text for DateTime; a value in another format
            /// raises JsonException, which Read reports as an invalid format. Null or an absent key
            /// leaves the property null.
            /// </summary>
            [JsonPropertyName("createdAt")]
            public DateTime? CreatedAt { get; set; }

            [JsonPropertyName("modifiedAt")]
            public DateTime? ModifiedAt { get; set; }

            /// <summary>
            /// Free text in the file; no version comparison or other check is applied to this value
            /// or to applicationVersion.
            /// </summary>
            [JsonPropertyName("application")]
            public string? Application { get; set; }

            [JsonPropertyName("applicationVersion")]
            public string? ApplicationVersion { get; set; }
        }
    }
}
