/*
 * Serializes an in-memory BuildingData model to an indented UTF-8 JSON file, either synchronously
 * or asynchronously. Both write paths check their arguments and create the target folder when it
 * is missing. They then map the model onto the private JsonRoot shape through CreateJsonRoot,
 * which fills every null section with an empty default. The schema and version strings written
 * depend on whether any grid node has a nonzero offset, and when none does the Grid_Nodes key is
 * left out entirely. Failures while writing are rethrown as DataValidationException with a
 * localized message, while Validate is a separate, lighter null check that the writers never call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq; // Required for .Where() and .ToList()
using System.Text.Encodings.Web; // Required for UnsafeRelaxedJsonEscaping
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using DalviZo.Core.Localization;
using DalviZo.Data;
using DalviZo.Exceptions;

namespace DalviZo.Core.IO.JSON
{
    public class BuildingDataJsonWriter : IDataWriter
    {
        /// <summary>
        /// The only instance state: built once in the constructor and reused by both write methods,
        /// so every file gets identical formatting.
        /// </summary>
        private readonly JsonSerializerOptions _options;

        public BuildingDataJsonWriter()
        {
            _options = new JsonSerializerOptions
            {
                WriteIndented = true,
                DefaultIgnoreCondition = JsonIgnoreCondition.Never,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                PropertyNamingPolicy = null
            };
        }

        /// <summary>
        /// Serializes the whole document to a string in memory first, then writes it in one call,
        /// replacing any existing file at that path.
        /// </summary>
        public void Write(BuildingData data, string filePath)
        {
            // These checks sit outside the try block, so they reach the caller as
            // ArgumentNullException instead of being wrapped; an empty or whitespace-only path
            // also raises ArgumentNullException, not ArgumentException.
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));

            try
            {
                // GetDirectoryName returns an empty string for a bare file name such as
                // "model.json", in which case no folder is created and the file is written
                // relative to the current directory.
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Mapping happens inside the try, so an exception raised while building the root
                // is also reported as a write failure.
                var jsonRoot = CreateJsonRoot(data);
                string json = JsonSerializer.Serialize(jsonRoot, _options);
                // UTF8Encoding(false) suppresses the byte-order mark, matching the BOM-less UTF-8
                // that SerializeAsync produces in WriteAsync.
                File.WriteAllText(filePath, json, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                // Any failure inside the try, from folder creation, mapping, serialization or file
                // I/O, is wrapped with the original exception kept as the inner exception and its
                // message formatted into the localized io.json.write_failed text.
                throw new DataValidationException(new List<string>
                {
                    Lang.Get("io.json.write_failed", ex.Message)
                }, ex);
            }
        }

        /// <summary>
        /// Same steps and error handling as Write, but streams the JSON straight into the file
        /// instead of building the full string first.
        /// </summary>
        public async Task WriteAsync(BuildingData data, string filePath)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));

            try
            {
                var directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var jsonRoot = CreateJsonRoot(data);

                // File.Create creates or truncates the file before serialization begins; await
                // using disposes the stream asynchronously once SerializeAsync completes, still
                // inside the try, so an error raised while flushing on disposal is wrapped the
                // same way.
                await using FileStream stream = File.Create(filePath);
                await JsonSerializer.SerializeAsync(stream, jsonRoot, _options);
            }
            catch (Exception ex)
            {
                throw new DataValidationException(new List<string>
                {
                     Lang.Get("io.json.write_failed", ex.Message)
                }, ex);
            }
        }

        /// <summary>
        /// Collects one message per missing required part instead of stopping at the first, so a
        /// model lacking both Global and Levels yields two entries and returns false. Only Global,
        /// Grids, Levels and Catalog_Column are checked, and the messages are fixed English strings
        /// rather than Lang lookups. The write methods do not call this; they substitute empty
        /// defaults for null sections instead.
        /// </summary>
        public bool Validate(BuildingData data, out List<string> errors)
        {
            errors = new List<string>();
            // A null model returns at once, because every later check would dereference it.
            if (data == null) { errors.Add("BuildingData is null"); return false; }
            if (data.Global == null) errors.Add("Global settings is null");
            if (data.Grids == null) errors.Add("Grids list is null");
            if (data.Levels == null) errors.Add("Levels list is null");
            if (data.Catalog_Column == null) errors.Add("Catalog_Column list is null");

            return errors.Count == 0;
        }

        // =========================================================
        // [ADDED v5.9.0] 通り芯・通り芯節点 独立レイヤー対応
        // -----------------
        // 通り芯(Grids)と通り芯節点(Grid_Nodes)を別レイヤーとして JSON 出力する。
        // Grid_Nodes は「x/y ゼロ以外の節点」のみを対象とする。x/y が両方 0 の
        // 節点は Offset_X = Offset_Y = 0 であり、「通り芯からのずれなし」を意味する
        // ため、書き出さない。これにより従来の v5.5.0 と同一内容の JSON を出力でき、
        // 既存 JSON / 5.5.0 読み込みコードとの完全な後方互換性を保つ。
        // =========================================================
        private class JsonRoot
        {
            /// <summary>
            /// Keys are written in the order these properties are declared, so moving a property in
            /// this class changes the order of keys in the output file.
            /// </summary>
            [JsonPropertyName("$schema")] public string Schema { get; set; } = string.Empty;
            [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
            /// <summary>
            /// Nullable, but CreateJsonRoot always sets it; under the Never ignore condition an
            /// unset value would be written as null rather than omitted.
            /// </summary>
            [JsonPropertyName("metadata")] public JsonMetadata? Metadata { get; set; }
            [JsonPropertyName("Building_Metadata")] public BuildingMetadata Building_Metadata { get; set; } = new BuildingMetadata();

            [JsonPropertyName("Global")] public GlobalSettings Global { get; set; } = new GlobalSettings();

            /// <summary>
            /// Written even when empty, as an empty array; Grid_Nodes below is the only collection
            /// that can be left out of the file.
            /// </summary>
            [JsonPropertyName("Grids")] public List<GridLine> Grids { get; set; } = new List<GridLine>();

            /// <summary>
            /// [ADDED v5.9.0] 通り芯節点レイヤー。
            /// x/y の少なくとも一方が 0 でない節点のみを格納する。全節点がゼロの場合は
            /// null となり JsonIgnore(WhenWritingNull) により出力されず、
            /// 従来の v5.5.0 と同一の JSON となる。
            /// </summary>
            [JsonPropertyName("Grid_Nodes")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public List<GridNode>? Grid_Nodes { get; set; }

            [JsonPropertyName("Levels")] public List<Level> Levels { get; set; } = new List<Level>();

            [JsonPropertyName("Catalog_Column")] public List<ColumnCatalog> Catalog_Column { get; set; } = new List<ColumnCatalog>();
            [JsonPropertyName("Catalog_MainBeam")] public List<MainBeamCatalog> Catalog_MainBeam { get; set; } = new List<MainBeamCatalog>();
            [JsonPropertyName("Catalog_SecondaryBeam")] public List<SecondaryBeamCatalog> Catalog_SecondaryBeam { get; set; } = new List<SecondaryBeamCatalog>();
            [JsonPropertyName("Catalog_Brace")] public List<BraceCatalog> Catalog_Brace { get; set; } = new List<BraceCatalog>();
            [JsonPropertyName("Catalog_Post")] public List<PostCatalog> Catalog_Post { get; set; } = new List<PostCatalog>();
            [JsonPropertyName("Catalog_Wall")] public List<WallCatalog> Catalog_Wall { get; set; } = new List<WallCatalog>();
            [JsonPropertyName("Catalog_Slab")] public List<SlabCatalog> Catalog_Slab { get; set; } = new List<SlabCatalog>();
            [JsonPropertyName("Catalog_Material")] public List<MaterialCatalog> Catalog_Material { get; set; } = new List<MaterialCatalog>();
            [JsonPropertyName("Catalog_IsolatedFoundation")] public List<IsolatedFoundationCatalog> Catalog_IsolatedFoundation { get; set; } = new List<IsolatedFoundationCatalog>();
            [JsonPropertyName("Catalog_StripFoundation")] public List<StripFoundationCatalog> Catalog_StripFoundation { get; set; } = new List<StripFoundationCatalog>();
            [JsonPropertyName("Catalog_MatFoundation")] public List<MatFoundationCatalog> Catalog_MatFoundation { get; set; } = new List<MatFoundationCatalog>();
            [JsonPropertyName("Catalog_Pile")] public List<PileCatalog> Catalog_Pile { get; set; } = new List<PileCatalog>();
            [JsonPropertyName("Catalog_Connection")] public List<ConnectionCatalog> Catalog_Connection { get; set; } = new List<ConnectionCatalog>();
            [JsonPropertyName("Catalog_WallLoad")] public List<WallLoadCatalog> Catalog_WallLoad { get; set; } = new List<WallLoadCatalog>();
            [JsonPropertyName("Catalog_PointLoad")] public List<PointLoadCatalog> Catalog_PointLoad { get; set; } = new List<PointLoadCatalog>();
            [JsonPropertyName("Catalog_LineLoad")] public List<LineLoadCatalog> Catalog_LineLoad { get; set; } = new List<LineLoadCatalog>();

            /// <summary>
            /// The JSON key is the singular Load_Setting, while CreateJsonRoot fills it from the
            /// plural BuildingData.Load_Settings.
            /// </summary>
            [JsonPropertyName("Load_Setting")] public List<LoadSetting> Load_Setting { get; set; } = new List<LoadSetting>();
            [JsonPropertyName("Load_Settings_JPN")] public List<LoadSettingJPN> Load_Settings_JPN { get; set; } = new List<LoadSettingJPN>();
            [JsonPropertyName("Load_Settings_INT")] public List<LoadSettingINT> Load_Settings_INT { get; set; } = new List<LoadSettingINT>();
            [JsonPropertyName("Snow_Load_Settings")] public List<SnowLoadSetting> Snow_Load_Settings { get; set; } = new List<SnowLoadSetting>();
            [JsonPropertyName("Load_Combinations")] public List<LoadCombinationSetting> Load_Combinations { get; set; } = new List<LoadCombinationSetting>();

            [JsonPropertyName("Layout_Column")] public List<LayoutColumn> Layout_Column { get; set; } = new List<LayoutColumn>();
            [JsonPropertyName("Layout_MainBeam")] public List<LayoutMainBeam> Layout_MainBeam { get; set; } = new List<LayoutMainBeam>();
            [JsonPropertyName("Layout_SecondaryBeam")] public List<LayoutSecondaryBeam> Layout_SecondaryBeam { get; set; } = new List<LayoutSecondaryBeam>();
            [JsonPropertyName("Layout_TertiaryBeam")] public List<LayoutTertiaryBeam> Layout_TertiaryBeam { get; set; } = new List<LayoutTertiaryBeam>();
            [JsonPropertyName("Layout_CantileverBeam")] public List<LayoutCantileverBeam> Layout_CantileverBeam { get; set; } = new List<LayoutCantileverBeam>();
            [JsonPropertyName("Layout_Brace")] public List<LayoutBrace> Layout_Brace { get; set; } = new List<LayoutBrace>();
            [JsonPropertyName("Layout_Post")] public List<LayoutPost> Layout_Post { get; set; } = new List<LayoutPost>();
            [JsonPropertyName("Layout_Wall")] public List<LayoutWall> Layout_Wall { get; set; } = new List<LayoutWall>();
            [JsonPropertyName("Layout_WallOpening")] public List<LayoutWallOpening> Layout_WallOpening { get; set; } = new List<LayoutWallOpening>();
            [JsonPropertyName("Layout_Slab")] public List<LayoutSlab> Layout_Slab { get; set; } = new List<LayoutSlab>();
            [JsonPropertyName("Layout_SlabOpening")] public List<LayoutSlabOpening> Layout_SlabOpening { get; set; } = new List<LayoutSlabOpening>();
            [JsonPropertyName("Layout_CantileverSlab")] public List<LayoutCantileverSlab> Layout_CantileverSlab { get; set; } = new List<LayoutCantileverSlab>();
            [JsonPropertyName("Layout_IsolatedFoundation")] public List<LayoutIsolatedFoundation> Layout_IsolatedFoundation { get; set; } = new List<LayoutIsolatedFoundation>();
            [JsonPropertyName("Layout_StripFoundation")] public List<LayoutStripFoundation> Layout_StripFoundation { get; set; } = new List<LayoutStripFoundation>();
            [JsonPropertyName("Layout_MatFoundation")] public List<LayoutMatFoundation> Layout_MatFoundation { get; set; } = new List<LayoutMatFoundation>();
            [JsonPropertyName("Layout_Pile")] public List<LayoutPile> Layout_Pile { get; set; } = new List<LayoutPile>();
            [JsonPropertyName("Layout_BeamPointLoad")] public List<LayoutBeamPointLoad> Layout_BeamPointLoad { get; set; } = new List<LayoutBeamPointLoad>();
            [JsonPropertyName("Layout_BeamLineLoad")] public List<LayoutBeamLineLoad> Layout_BeamLineLoad { get; set; } = new List<LayoutBeamLineLoad>();

            /// <summary>
            /// Unlike the lists above, a single settings object, replaced by a fresh default
            /// instance when the model has none.
            /// </summary>
            [JsonPropertyName("Structural_Plan")] public StructuralPlanSettings Structural_Plan { get; set; } = new StructuralPlanSettings();
        }

        /// <summary>
        /// Describes the writing run rather than the building itself; CreateJsonRoot sets every
        /// field at write time, so nothing here is read back from the model.
        /// </summary>
        private class JsonMetadata
        {
            /// <summary>
            /// Both timestamps come from separate DateTime.UtcNow reads on each write, so they are
            /// in UTC, never taken from the input, and may differ by a few ticks.
            /// </summary>
            [JsonPropertyName("createdAt")] public DateTime CreatedAt { get; set; }
            [JsonPropertyName("modifiedAt")] public DateTime ModifiedAt { get; set; }
            [JsonPropertyName("application")] public string Application { get; set; } = string.Empty;
            [JsonPropertyName("applicationVersion")] public string ApplicationVersion { get; set; } = string.Empty;
        }

        /// <summary>
        /// Builds the serialization shape from the model without validating it: each null section
        /// becomes an empty list or default object, so every key except Grid_Nodes always appears.
        /// Collections other than the filtered nodes are assigned by reference, so the caller's own
        /// list instances are what gets serialized.
        /// </summary>
        private JsonRoot CreateJsonRoot(BuildingData data)
        {
            // [ADDED v5.9.0] x/y ゼロ以外の通り芯節点のみを抽出（ゼロ節点は除外）
            var sourceNodes = (data.Grid_Nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                .ToList();

            // [ADDED v5.9.0] x/y ゼロ以外の節点が 1 つでもあれば v5.9.0、無ければ v5.5.0
            bool hasNodes = sourceNodes.Count > 0;

            // Node filtering compares exactly against 0.0: for nodes (0, 0), null and (0, 1.5),
            // only (0, 1.5) survives, hasNodes is true, and the 5.9.0 schema and version are
            // written with one Grid_Nodes entry. A tiny offset such as 1e-12 counts as nonzero,
            // while -0.0 equals 0.0 and is dropped. ApplicationVersion stays fixed whichever
            // version is chosen.
            return new JsonRoot
            {
                // [ADDED] 節点を持つ場合のみ v5.9.0 スキーマを出力。従来 v5.5.0 と完全後方互換。
                Schema = hasNodes ? "https://schema-host.example/schema/v5.9.0" : "https://schema-host.example/schema/v5.5.0",
                Version = hasNodes ? "5.9.0" : "5.5.0",

                Metadata = new JsonMetadata
                {
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow,
                    Application = "DalviZo",
                    ApplicationVersion = "5.5.0" // 内部スキーマは5.5.0を踏襲
                },

                Building_Metadata = data.Metadata ?? new BuildingMetadata(),
                Global = data.Global ?? new GlobalSettings(),

                Grids = data.Grids ?? new List<GridLine>(),

                // [ADDED v5.9.0] 通り芯節点（x/y ゼロ以外のみ）。空なら null → 出力されない
                Grid_Nodes = hasNodes ? sourceNodes : null,

                Levels = data.Levels ?? new List<Level>(),

                Catalog_Column = data.Catalog_Column ?? new List<ColumnCatalog>(),
                Catalog_MainBeam = data.Catalog_MainBeam ?? new List<MainBeamCatalog>(),
                Catalog_SecondaryBeam = data.Catalog_SecondaryBeam ?? new List<SecondaryBeamCatalog>(),
                Catalog_Brace = data.Catalog_Brace ?? new List<BraceCatalog>(),
                Catalog_Post = data.Catalog_Post ?? new List<PostCatalog>(),
                Catalog_Wall = data.Catalog_Wall ?? new List<WallCatalog>(),
                Catalog_Slab = data.Catalog_Slab ?? new List<SlabCatalog>(),
                Catalog_Material = data.Catalog_Material ?? new List<MaterialCatalog>(),
                Catalog_IsolatedFoundation = data.Catalog_IsolatedFoundation ?? new List<IsolatedFoundationCatalog>(),
                Catalog_StripFoundation = data.Catalog_StripFoundation ?? new List<StripFoundationCatalog>(),
                Catalog_MatFoundation = data.Catalog_MatFoundation ?? new List<MatFoundationCatalog>(),
                Catalog_Pile = data.Catalog_Pile ?? new List<PileCatalog>(),
                Catalog_Connection = data.Catalog_Connection ?? new List<ConnectionCatalog>(),
                Catalog_WallLoad = data.Catalog_WallLoad ?? new List<WallLoadCatalog>(),
                Catalog_PointLoad = data.Catalog_PointLoad ?? new List<PointLoadCatalog>(),
                Catalog_LineLoad = data.Catalog_LineLoad ?? new List<LineLoadCatalog>(),

                Load_Setting = data.Load_Settings ?? new List<LoadSetting>(),
                Load_Settings_JPN = data.Load_Settings_JPN ?? new List<LoadSettingJPN>(),
                Load_Settings_INT = data.Load_Settings_INT ?? new List<LoadSettingINT>(),
                Snow_Load_Settings = data.Snow_Load_Settings ?? new List<SnowLoadSetting>(),
                Load_Combinations = data.Load_Combinations ?? new List<LoadCombinationSetting>(),

                Layout_Column = data.Layout_Column ?? new List<LayoutColumn>(),
                Layout_MainBeam = data.Layout_MainBeam ?? new List<LayoutMainBeam>(),
                Layout_SecondaryBeam = data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>(),
                Layout_TertiaryBeam = data.Layout_TertiaryBeam ?? new List<LayoutTertiaryBeam>(),
                Layout_CantileverBeam = data.Layout_CantileverBeam ?? new List<LayoutCantileverBeam>(),
                Layout_Brace = data.Layout_Brace ?? new List<LayoutBrace>(),
                Layout_Post = data.Layout_Post ?? new List<LayoutPost>(),
                Layout_Wall = data.Layout_Wall ?? new List<LayoutWall>(),
                Layout_WallOpening = data.Layout_WallOpening ?? new List<LayoutWallOpening>(),
                Layout_Slab = data.Layout_Slab ?? new List<LayoutSlab>(),
                Layout_SlabOpening = data.Layout_SlabOpening ?? new List<LayoutSlabOpening>(),
                Layout_CantileverSlab = data.Layout_CantileverSlab ?? new List<LayoutCantileverSlab>(),
                Layout_IsolatedFoundation = data.Layout_IsolatedFoundation ?? new List<LayoutIsolatedFoundation>(),
                Layout_StripFoundation = data.Layout_StripFoundation ?? new List<LayoutStripFoundation>(),
                Layout_MatFoundation = data.Layout_MatFoundation ?? new List<LayoutMatFoundation>(),
                Layout_Pile = data.Layout_Pile ?? new List<LayoutPile>(),
                Layout_BeamPointLoad = data.Layout_BeamPointLoad ?? new List<LayoutBeamPointLoad>(),
                Layout_BeamLineLoad = data.Layout_BeamLineLoad ?? new List<LayoutBeamLineLoad>(),

                Structural_Plan = data.Structural_Plan ?? new StructuralPlanSettings()
            };
        }
    }
}
