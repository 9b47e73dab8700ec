using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using DalviZo.Core;
using Newtonsoft.Json;

namespace DalviZo.AI
{
    public static class ResponseValidator
    {
        public static ResponseValidationResult Validate(string responseJson)
        {
            var result = new ResponseValidationResult();

            // A null, empty or whitespace-only response stops validation before any parsing, and
            // Data stays null.
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                result.IsValid = false;
                result.Errors.Add("Empty response from LLM.");
                return result;
            }

            // Markdown fences around the JSON would make the parser fail, so they are removed
            // before deserializing.
            string json = StripMarkdownFence(responseJson);

            BuildingData data;
            try
            {
                // Uses the strict settings defined below. Unknown members are ignored, so extra
                // keys from the model never cause a parse failure.
                data = JsonConvert.DeserializeObject<BuildingData>(json, _jsonSettings);
            }
            catch (JsonException ex)
            {
                result.IsValid = false;
                result.Errors.Add("JSON parse failed: " + Truncate(ex.Message, 200));
                return result;
            }
            catch (Exception ex)
            {
                result.IsValid = false;
                result.Errors.Add("Unexpected error during JSON parse: " + Truncate(ex.Message, 200));
                return result;
            }

            // The JSON literal "null" deserializes without an exception but gives no model, so it
            // is treated as its own error.
            if (data == null)
            {
                result.IsValid = false;
                result.Errors.Add("JSON parsed to null.");
                return result;
            }

            // Keep the deserialized model so callers can use it without parsing the JSON again.
            result.Data = data;

            // Distances are not serialized, so rebuild the accumulated grid and level
            // distances on the in-memory model before it is passed on.
            try
            {
                // This must run before CheckMainBeamOneBay, because BuildAxisOrder sorts grid
                // lines by Distance. If the rebuild throws, the failure is only a warning and the
                // later checks use whatever Distance values the model already holds.
                if (data.Grids != null && data.Grids.Count > 0)
                    MB_GridSystem.AccumulateGridDistances(data.Grids);
                if (data.Levels != null && data.Levels.Count > 0)
                    MB_ExcelReader.AccumulateLevelDistances(data.Levels);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("Distance restore failed: " + Truncate(ex.Message, 150));
            }

            // Strip member-type prefixes from section profiles and fill missing shape types,
            // in the in-memory model only.
            try { NormalizeSectionCatalogs(data, result); }
            catch (Exception ex) { result.Warnings.Add("Section normalization failed: " + Truncate(ex.Message, 150)); }

            // Add a minimal Catalog_Material entry for every Material_ID that a catalog
            // references but that is not defined.
            try { CompleteMaterialCatalog(data, result); }
            catch (Exception ex) { result.Warnings.Add("Material completion failed: " + Truncate(ex.Message, 150)); }

            // Required fields
            if (data.Global == null)
                result.Errors.Add("Missing required field: Global");
            // Missing required fields are recorded and checking continues, so one response reports
            // as many problems as possible at once. The later checks return early on null lists.
            if (data.Grids == null || data.Grids.Count == 0)
                result.Errors.Add("Missing required field: Grids");
            if (data.Levels == null || data.Levels.Count == 0)
                result.Errors.Add("Missing required field: Levels");

            // Every layout member's Type_ID must point at an entry of the matching catalog,
            // including the span beams and their slabs.
            CheckTypeIdResolution(data, result);

            // Floor-name validation: every Layout item's Floor field must reference a Levels[].Name.
            CheckFloorNames(data, result);

            // Grid-reference validation: Grid_Intersection / Start_Grid / End_Grid must be
            // "<label>-<label>" pairs over Grids[] labels; Area_Code corners must be grid
            // intersections.
            CheckGridReferences(data, result);

            // Single-bay invariant: a main beam whose Start_Grid/End_Grid differ along
            // exactly one axis should also be exactly one step along that axis.
            CheckMainBeamOneBay(data, result);

            // Secondary/Tertiary beam Division vs. Spans count consistency.
            CheckSecondaryBeamSpans(data, result);

            // Dimension sanity
            CheckDimensionSanity(data, result);

            // Enum validation — warnings only, so a typo'd enum does not block generation.
            CheckEnumValues(data, result);

            // Void_Rules / offset-limit validation; errors go to result.Errors.
            CheckVoidAndOffsetErrors(data, result);

            // Grid_Nodes validation; errors go to result.Errors.
            CheckGridNodeErrors(data, result);

            // Layout_MatFoundation validation; errors go to result.Errors.
            CheckMatFoundationErrors(data, result);

            // Only Errors decide validity. Warnings, including every auto-fix and normalization
            // notice above, never make the result invalid.
            result.IsValid = result.Errors.Count == 0;
            return result;
        }

        /// <summary>
        /// Delegates to the shared Core MatFoundation evaluator and adds its error
        /// findings to the result. Failures of the evaluator become a warning.
        /// </summary>
        private static void CheckMatFoundationErrors(BuildingData data, ResponseValidationResult result)
        {
            // If there are no mat foundations, the evaluator is never built.
            if (data.Layout_MatFoundation == null || data.Layout_MatFoundation.Count == 0)
                return;
            try
            {
                var model = Core.Validation.Rules.Rule_MatFoundation_SingleBay.BuildModel(data);
                foreach (var f in Core.Validation.MatFoundationRuleCore.Evaluate(model))
                {
                    // Only error findings are copied. Non-error findings from the rule core are
                    // dropped on this path.
                    if (!f.IsError) continue;
                    result.Errors.Add(f.Location + ": "
                        + DalviZo.Core.Localization.Lang.Get(f.MessageKey, f.Args));
                }
            }
            catch (Exception ex)
            {
                // Diagnostic issue — never blocks generation.
                result.Warnings.Add("MatFoundation validation skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to <see cref="Core.Validation.GridNodeRuleCore"/> and adds its error
        /// findings to the result. Absent Grid_Nodes → nothing is checked.
        /// </summary>
        private static void CheckGridNodeErrors(BuildingData data, ResponseValidationResult result)
        {
            // If Grid_Nodes is absent or empty, nothing is checked and no warning is added.
            if (data.Grid_Nodes == null || data.Grid_Nodes.Count == 0)
                return;
            try
            {
                var model = Core.Validation.Rules.Rule_GridNodes_Valid.BuildModel(data);
                foreach (var f in Core.Validation.GridNodeRuleCore.EvaluateAll(model))
                {
                    if (!f.IsError) continue;
                    result.Errors.Add(f.Location + ": "
                        + DalviZo.Core.Localization.Lang.Get(f.MessageKey, f.Args));
                }
            }
            catch (Exception ex)
            {
                // Diagnostic issue — never blocks generation.
                result.Warnings.Add("Grid_Nodes validation skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to the VoidOffsetRuleCore. Void errors and offset-limit errors are
        /// merged onto result.Errors.
        /// </summary>
        private static void CheckVoidAndOffsetErrors(BuildingData data, ResponseValidationResult result)
        {
            // No early return here, so the adapter runs on every model. Any exception from it
            // becomes a single warning.
            try
            {
                var model = Core.Validation.Rules.VoidOffsetModelAdapter.Build(data);
                // Void findings come first, then offset-limit findings, and that is the order in
                // which they appear in Errors.
                var findings = Core.Validation.VoidOffsetRuleCore.EvaluateVoidRules(model)
                    .Concat(Core.Validation.VoidOffsetRuleCore.EvaluateOffsetLimits(
                        model, Core.Validation.Rules.VoidOffsetModelAdapter.BuildOffsetInputs(data)));
                foreach (var f in findings)
                {
                    if (!f.IsError) continue;
                    result.Errors.Add(f.Location + ": "
                        + DalviZo.Core.Localization.Lang.Get(f.MessageKey, f.Args));
                }
            }
            catch (Exception ex)
            {
                // Diagnostic issue — never blocks generation.
                result.Warnings.Add("Void/offset validation skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Matching is ordinal, so case matters: "top" produces a warning.
        /// </summary>
        private static readonly HashSet<string> _validJustifications =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "Top", "Center", "Bottom"
            };

        private static readonly HashSet<string> _validDesignPhases =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "SchematicDesign", "AnalysisIteration", "Converged", "PhysicalDetailing"
            };

        /// <summary>
        /// Each bad value produces its own warning. Unlike the Type_ID and grid checks, nothing
        /// here is deduplicated.
        /// </summary>
        private static void CheckEnumValues(BuildingData data, ResponseValidationResult result)
        {
            // A missing or empty Design_Phase is accepted without comment. Only non-empty unknown
            // values produce a warning.
            if (data.Metadata != null && !string.IsNullOrEmpty(data.Metadata.Design_Phase))
            {
                if (!_validDesignPhases.Contains(data.Metadata.Design_Phase))
                    result.Warnings.Add("Metadata.Design_Phase '" + data.Metadata.Design_Phase
                        + "' is not a known v5.5.0 value (expected: SchematicDesign / AnalysisIteration / Converged / PhysicalDetailing).");
            }

            if (data.Layout_MainBeam != null)
            {
                foreach (var lb in data.Layout_MainBeam)
                {
                    // Null items and empty Justification values are skipped. The value is
                    // optional.
                    if (string.IsNullOrEmpty(lb?.Justification)) continue;
                    if (!_validJustifications.Contains(lb.Justification))
                        result.Warnings.Add("Layout_MainBeam.Justification '" + lb.Justification
                            + "' is invalid (expected: Top / Center / Bottom).");
                }
            }
            if (data.Layout_CantileverBeam != null)
            {
                foreach (var cb in data.Layout_CantileverBeam)
                {
                    if (string.IsNullOrEmpty(cb?.Justification)) continue;
                    if (!_validJustifications.Contains(cb.Justification))
                        result.Warnings.Add("Layout_CantileverBeam.Justification '" + cb.Justification
                            + "' is invalid (expected: Top / Center / Bottom).");
                }
            }
            if (data.Layout_Brace != null)
            {
                foreach (var br in data.Layout_Brace)
                {
                    if (string.IsNullOrEmpty(br?.Justification)) continue;
                    if (!_validJustifications.Contains(br.Justification))
                        result.Warnings.Add("Layout_Brace.Justification '" + br.Justification
                            + "' is invalid (expected: Top / Center / Bottom).");
                }
            }
            if (data.Layout_SecondaryBeam != null)
            {
                foreach (var sb in data.Layout_SecondaryBeam)
                {
                    // Secondary and tertiary beams carry Justification per span, not per beam.
                    CheckSpanJustification(sb?.Spans, "Layout_SecondaryBeam", result);
                }
            }
            if (data.Layout_TertiaryBeam != null)
            {
                foreach (var tb in data.Layout_TertiaryBeam)
                {
                    CheckSpanJustification(tb?.Spans, "Layout_TertiaryBeam", result);
                }
            }
        }

        private static void CheckSpanJustification(List<SpanEntry> spans, string layoutName, ResponseValidationResult result)
        {
            if (spans == null) return;
            foreach (var s in spans)
            {
                if (s == null) continue;
                if (string.IsNullOrEmpty(s.Justification)) continue;
                if (!_validJustifications.Contains(s.Justification))
                    result.Warnings.Add(layoutName + ".Spans[].Justification '" + s.Justification
                        + "' is invalid (expected: Top / Center / Bottom).");
            }
        }

        /// <summary>
        /// Removes a leading markdown code fence (with optional language tag) and
        /// any trailing "```". Used so <see cref="JsonConvert.DeserializeObject{T}(string, JsonSerializerSettings)"/>
        /// receives raw JSON.
        /// </summary>
        private static string StripMarkdownFence(string text)
        {
            text = text.Trim();
            if (text.StartsWith("```"))
            {
                // If the fence has no newline after it (for example "```{...}```"), the opening
                // backticks stay in place and the parse then fails.
                int firstNewline = text.IndexOf('\n');
                if (firstNewline > 0)
                    text = text.Substring(firstNewline + 1);
                // The closing fence is only stripped when the opening one was present. A trailing
                // fence on its own stays in the text.
                if (text.EndsWith("```"))
                    text = text.Substring(0, text.Length - 3);
            }
            // Trimming again removes the newline that sat before the closing fence.
            return text.Trim();
        }

        // Strict settings for the LLM-response path: no type-name handling and a capped
        // nesting depth. Do not change TypeNameHandling to a non-None value on this path.
        private static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.None,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            MaxDepth = 64
        };

        // ----------------------------------------------------------------------
        // Section catalog normalization, run on the deserialized model only:
        //   1. strip a member-type prefix from stored section profiles ("S-H-,,," -> "H-,,,")
        //   2. infer a missing ShapeType_* from the cleaned profile's dimension count
        // ----------------------------------------------------------------------
        private static readonly string[] _sectionFamilies = { "S", "RC", "W" };
        private static readonly string[] _sectionPositions = { "Start", "Middle", "End" };

        // Member-type prefix of a section profile ("S-", "SRC-", "RC-", "W-").
        private static readonly System.Text.RegularExpressions.Regex _memberTypePrefixRegex =
            new System.Text.RegularExpressions.Regex(@"^(?:SRC|RC|S|W)-",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private static void NormalizeSectionCatalogs(BuildingData data, ResponseValidationResult result)
        {
            NormalizeCatalogList(data.Catalog_Column, nameof(data.Catalog_Column), result);
            NormalizeCatalogList(data.Catalog_MainBeam, nameof(data.Catalog_MainBeam), result);
            NormalizeCatalogList(data.Catalog_SecondaryBeam, nameof(data.Catalog_SecondaryBeam), result);
            NormalizeCatalogList(data.Catalog_Brace, nameof(data.Catalog_Brace), result);
            NormalizeCatalogList(data.Catalog_Post, nameof(data.Catalog_Post), result);
        }

        // Null-safe: a missing catalog list just has nothing to normalize.
        private static void NormalizeCatalogList<T>(List<T> list, string category, ResponseValidationResult result)
            where T : class, ICatalog
        {
            if (list == null) return;
            foreach (var cat in list)
            {
                if (cat == null) continue;
                NormalizeCatalogSections(cat, category, result);
            }
        }

        private static void NormalizeCatalogSections(ICatalog cat, string category, ResponseValidationResult result)
        {
            var type = cat.GetType();

            // 1. Strip member-type prefixes from the section profiles of each family.
            foreach (var family in _sectionFamilies)
            {
                var shapeProp = type.GetProperty("ShapeType_" + family);
                // Reflection lets one routine serve every catalog type. A catalog with no string
                // ShapeType_<family> property skips that family entirely.
                if (shapeProp == null || shapeProp.PropertyType != typeof(string)) continue;

                string inferredProfile = null;
                bool anyProfile = false;
                foreach (var pos in _sectionPositions)
                {
                    var profProp = type.GetProperty("Section_Profile_" + family + "_" + pos);
                    // Positions missing from a catalog type are skipped, so a type that has only
                    // Start profiles still works.
                    if (profProp == null || profProp.PropertyType != typeof(string)) continue;
                    var raw = profProp.GetValue(cat) as string;
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    // The value is trimmed before stripping and compared with the untrimmed raw
                    // value. Whitespace around a profile therefore counts as a change: it is
                    // written back and reported, even when there is no prefix.
                    var cleaned = StripMemberTypePrefix(raw.Trim());
                    if (cleaned != raw)
                    {
                        profProp.SetValue(cat, cleaned);
                        result.Warnings.Add($"{category} '{cat.Type_ID}': normalized "
                            + $"Section_Profile_{family}_{pos} '{raw}' -> '{cleaned}'.");
                    }
                    anyProfile = true;
                    // Inference uses the first non-empty profile in Start, Middle, End order.
                    // Later positions never override it.
                    if (inferredProfile == null) inferredProfile = cleaned;
                }

                // 2. ShapeType fallback: section family present but its ShapeType_* cell empty.
                if (anyProfile && string.IsNullOrWhiteSpace(shapeProp.GetValue(cat) as string))
                {
                    var inferred = InferShapeType(family, inferredProfile);
                    shapeProp.SetValue(cat, inferred);
                    result.Warnings.Add($"{category} '{cat.Type_ID}': ShapeType_{family} missing; "
                        + $"inferred '{inferred}' from '{inferredProfile}'.");
                }
            }
        }

        private static string StripMemberTypePrefix(string profile)
        {
            if (string.IsNullOrEmpty(profile)) return profile;
            var m = _memberTypePrefixRegex.Match(profile);
            // Only one prefix is removed. "S-RC-..." keeps "RC-...".
            return m.Success ? profile.Substring(m.Length) : profile;
        }

        // RC/W families default to "Rect"; steel shapes are inferred from the dimension count.
        private static string InferShapeType(string family, string profile)
        {
            // The family alone decides the shape for RC and W, whatever the profile says.
            if (family == "RC" || family == "W") return "Rect";
            // Worked examples: "300x150x6.5x9" has 4 tokens and gives H, "200x200x9" has 3 and
            // gives Box, "216.3x8.2" has 2 and gives Pipe. A profile with no separator has 1 token
            // and falls to Box.
            switch (CountDimensionTokens(profile))
            {
                case 4: return "H";
                case 3: return "Box";
                case 2: return "Pipe";
                default: return "Box";
            }
        }

        private static int CountDimensionTokens(string profile)
        {
            if (string.IsNullOrWhiteSpace(profile)) return 0;
            // Tokens are separators plus one. Each listed ASCII or full-width multiplication-like
            // character counts as one separator, and decimal points do not.
            int n = 1;
            foreach (char c in profile)
                if (c == 'x' || c == 'X' || c == '×' || c == '＊' || c == '*' || c == 'Ｘ') n++;
            return n;
        }

        // ----------------------------------------------------------------------
        // Material catalog completion.
        //
        // A Material_* field of a member/primitive catalog should resolve to a
        // Catalog_Material Material_ID entry. For every referenced id that is not defined,
        // a minimal entry is appended (Category inferred from the referencing field:
        // Material_S→Steel, Material_RC→Concrete, Material_W→Wood) with a default Density
        // and CO2 unit, and a Warning is added for each auto-added entry. Existing entries
        // are never changed.
        // ----------------------------------------------------------------------
        private static void CompleteMaterialCatalog(BuildingData data, ResponseValidationResult result)
        {
            // (a) ids already present in Catalog_Material.
            var defined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (data.Catalog_Material != null)
            {
                foreach (var m in data.Catalog_Material)
                {
                    if (m != null && !string.IsNullOrWhiteSpace(m.Material_ID))
                        defined.Add(m.Material_ID);
                }
            }

            // (b) every Material_ID referenced by a member/primitive catalog, with the Category
            // the referencing field implies. The first category seen for an id wins.
            var refs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            CollectMaterialRefs(data.Catalog_Column, refs);
            CollectMaterialRefs(data.Catalog_MainBeam, refs);
            CollectMaterialRefs(data.Catalog_SecondaryBeam, refs);
            CollectMaterialRefs(data.Catalog_Brace, refs);
            CollectMaterialRefs(data.Catalog_Post, refs);
            CollectMaterialRefs(data.Catalog_Slab, refs);
            CollectMaterialRefs(data.Catalog_Wall, refs);
            CollectMaterialRefs(data.Catalog_IsolatedFoundation, refs);
            CollectMaterialRefs(data.Catalog_StripFoundation, refs);
            CollectMaterialRefs(data.Catalog_MatFoundation, refs);
            CollectMaterialRefs(data.Catalog_Pile, refs);

            // With no references, the method returns before creating the list, so a null
            // Catalog_Material stays null.
            if (refs.Count == 0) return;

            // (c) add minimal entries for the undefined ones, with a Warning each.
            if (data.Catalog_Material == null)
                data.Catalog_Material = new List<MaterialCatalog>();
            foreach (var kv in refs)
            {
                // Each auto-added entry gets its own warning.
                if (defined.Contains(kv.Key)) continue;
                data.Catalog_Material.Add(MakeDefaultMaterial(kv.Key, kv.Value));
                defined.Add(kv.Key); // keep the pass idempotent if a key somehow repeats
                result.Warnings.Add($"Catalog_Material: auto-added '{kv.Key}' (Category={kv.Value}, minimal) — referenced by a catalog "
                    + "but not defined. Structural properties are inferred from the name downstream; CO2_Factor left unset.");
            }
        }

        // Fold one catalog list's Material_* references into refs (= first category that
        // references each id). Null-safe: a missing list contributes no references.
        private static void CollectMaterialRefs<T>(List<T> list, Dictionary<string, string> refs) where T : class, ICatalog
        {
            if (list == null) return;
            foreach (var cat in list)
            {
                if (cat == null) continue;
                var type = cat.GetType();
                void TryAdd(string field, string category)
                {
                    // The slot name comes from ColumnCatalog but is looked up on the runtime type.
                    // A catalog without that property simply contributes nothing.
                    var val = type.GetProperty(field)?.GetValue(cat) as string;
                    // The first category seen for an id wins. Catalogs are read in the call order
                    // above, so a Column reference decides before a Slab one.
                    if (!string.IsNullOrWhiteSpace(val) && !refs.ContainsKey(val))
                        refs[val] = category;
                }
                // Member_Type decides which Material_* slots are read.
                switch ((cat.Member_Type ?? "").Trim().ToUpperInvariant())
                {
                    case "S":   TryAdd(nameof(ColumnCatalog.Material_S), "Steel"); break;
                    case "RC":  TryAdd(nameof(ColumnCatalog.Material_RC), "Concrete"); break;
                    case "SRC": TryAdd(nameof(ColumnCatalog.Material_S), "Steel");
                                TryAdd(nameof(ColumnCatalog.Material_RC), "Concrete"); break;
                    case "W":   TryAdd(nameof(ColumnCatalog.Material_W), "Wood"); break;
                    // An unrecognised type reads every slot, so no referenced material is missed
                    // when Member_Type is wrong.
                    default:    // empty/unrecognised Member_Type — scan all slots
                                TryAdd(nameof(ColumnCatalog.Material_S), "Steel");
                                TryAdd(nameof(ColumnCatalog.Material_RC), "Concrete");
                                TryAdd(nameof(ColumnCatalog.Material_W), "Wood"); break;
                }
            }
        }

        // Default Density (kg/m³) and CO2 unit by Category: Steel 7,850, Concrete 2,400,
        // Wood 500. Other categories get only the id and category.
        private static MaterialCatalog MakeDefaultMaterial(string id, string category)
        {
            var m = new MaterialCatalog
            {
                Material_ID = id,
                Category = category,
            };
            // Categories other than the three listed keep a null or default Density and Unit.
            // CO2_Factor is never set here.
            switch (category)
            {
                case "Steel":
                    m.Density = 7850;
                    m.Unit = "kg-CO2e/kg";
                    break;
                case "Concrete":
                    m.Density = 2400;
                    m.Unit = "kg-CO2e/m3";
                    break;
                case "Wood":
                    m.Density = 500;
                    m.Unit = "kg-CO2e/m3";
                    break;
            }
            return m;
        }

        // ----------------------------------------------------------------------
        // Type_ID resolution: every Layout_* Type_ID must be defined in the matching
        // Catalog_*; span beams are checked against Catalog_SecondaryBeam and their
        // slabs (per span and trailing) against Catalog_Slab. Dangling ids are errors.
        // ----------------------------------------------------------------------
        private static void CheckTypeIdResolution(BuildingData data, ResponseValidationResult result)
        {
            // Build catalog Type_ID sets once per catalog type so the per-member
            // check is O(1) instead of O(catalog).
            var columnIds = CatalogIds(data.Catalog_Column);
            var mainBeamIds = CatalogIds(data.Catalog_MainBeam);
            var secBeamIds = CatalogIds(data.Catalog_SecondaryBeam);
            var slabIds = CatalogIds(data.Catalog_Slab);
            var wallIds = CatalogIds(data.Catalog_Wall);
            var braceIds = CatalogIds(data.Catalog_Brace);
            var postIds = CatalogIds(data.Catalog_Post);
            var isolatedIds = CatalogIds(data.Catalog_IsolatedFoundation);
            var stripIds = CatalogIds(data.Catalog_StripFoundation);
            var matIds = CatalogIds(data.Catalog_MatFoundation);
            var pileIds = CatalogIds(data.Catalog_Pile);

            // Dedupe per (layout, id) so one orphan Type_ID used by many members is
            // reported only once.
            var reported = new HashSet<string>(StringComparer.Ordinal);
            CheckDirectTypeId(data.Layout_Column, columnIds, nameof(data.Catalog_Column),
                              nameof(data.Layout_Column), reported, result);
            CheckDirectTypeId(data.Layout_MainBeam, mainBeamIds, nameof(data.Catalog_MainBeam),
                              nameof(data.Layout_MainBeam), reported, result);
            CheckDirectTypeId(data.Layout_Slab, slabIds, nameof(data.Catalog_Slab),
                              nameof(data.Layout_Slab), reported, result);
            CheckDirectTypeId(data.Layout_Wall, wallIds, nameof(data.Catalog_Wall),
                              nameof(data.Layout_Wall), reported, result);
            CheckDirectTypeId(data.Layout_Brace, braceIds, nameof(data.Catalog_Brace),
                              nameof(data.Layout_Brace), reported, result);
            CheckDirectTypeId(data.Layout_Post, postIds, nameof(data.Catalog_Post),
                              nameof(data.Layout_Post), reported, result);
            CheckDirectTypeId(data.Layout_CantileverBeam, secBeamIds, nameof(data.Catalog_SecondaryBeam),
                              nameof(data.Layout_CantileverBeam), reported, result);
            CheckDirectTypeId(data.Layout_CantileverSlab, slabIds, nameof(data.Catalog_Slab),
                              nameof(data.Layout_CantileverSlab), reported, result);
            CheckDirectTypeId(data.Layout_IsolatedFoundation, isolatedIds, nameof(data.Catalog_IsolatedFoundation),
                              nameof(data.Layout_IsolatedFoundation), reported, result);
            CheckDirectTypeId(data.Layout_StripFoundation, stripIds, nameof(data.Catalog_StripFoundation),
                              nameof(data.Layout_StripFoundation), reported, result);
            CheckDirectTypeId(data.Layout_MatFoundation, matIds, nameof(data.Catalog_MatFoundation),
                              nameof(data.Layout_MatFoundation), reported, result);
            CheckDirectTypeId(data.Layout_Pile, pileIds, nameof(data.Catalog_Pile),
                              nameof(data.Layout_Pile), reported, result);

            CheckSpanBeamTypeId(data.Layout_SecondaryBeam, secBeamIds, slabIds,
                                nameof(data.Layout_SecondaryBeam), reported, result);
            CheckSpanBeamTypeId(data.Layout_TertiaryBeam, secBeamIds, slabIds,
                                nameof(data.Layout_TertiaryBeam), reported, result);
        }

        private static HashSet<string> CatalogIds<T>(List<T> catalog) where T : class, ICatalog
        {
            // Ids are compared ordinally, unlike materials. A layout Type_ID that differs only in
            // case counts as undefined.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            if (catalog != null)
            {
                foreach (var item in catalog)
                {
                    if (item == null) continue;
                    // Catalog entries with an empty Type_ID cannot be referenced and are left out.
                    if (!string.IsNullOrEmpty(item.Type_ID)) ids.Add(item.Type_ID);
                }
            }
            return ids;
        }

        // Reads the 'Type_ID' property of a Layout_* item by reflection; item types
        // without that property are skipped.
        //
        // Dedupe: one error per (layout, Type_ID).
        private static void CheckDirectTypeId<T>(List<T> list, HashSet<string> catalogIds,
                                                 string catalogName, string layoutName,
                                                 HashSet<string> reported,
                                                 ResponseValidationResult result)
        {
            if (list == null) return;
            // The property is looked up on the declared element type T, not on each item, so
            // subclasses with extra properties are not considered.
            var prop = typeof(T).GetProperty("Type_ID");
            if (prop == null) return;
            foreach (var item in list)
            {
                if (item == null) continue;
                var typeId = prop.GetValue(item) as string;
                // An empty Type_ID on a layout item is not an error here.
                if (string.IsNullOrEmpty(typeId)) continue;
                // reported.Add runs only for missing ids because of short-circuiting, so the set
                // holds only ids that were reported. The layout name in the key means the same
                // orphan id is reported once per layout.
                if (!catalogIds.Contains(typeId) && reported.Add(layoutName + "|" + typeId))
                {
                    result.Errors.Add($"{layoutName} references undefined Type_ID '{typeId}' "
                        + $"— define it in {catalogName}.");
                }
            }
        }

        // Span beams: each SpanEntry names a beam type (Type_ID, checked against
        // Catalog_SecondaryBeam) and an optional slab type (Slab_Type_ID, checked against
        // Catalog_Slab); the trailing slab (Trailing_Slab_Type_ID) is checked against
        // Catalog_Slab too.
        //
        // Dedupe: one error per (layout, kind, id) regardless of how many spans reuse the id.
        private static void CheckSpanBeamTypeId<T>(List<T> list,
                                                   HashSet<string> beamIds, HashSet<string> slabIds,
                                                   string layoutName,
                                                   HashSet<string> reported,
                                                   ResponseValidationResult result)
        {
            if (list == null) return;
            var spansProp = typeof(T).GetProperty("Spans");
            var trailingProp = typeof(T).GetProperty("Trailing_Slab_Type_ID");
            foreach (var item in list)
            {
                if (item == null) continue;
                // Spans is read only when it is exactly a List<SpanEntry>. Any other collection
                // type is treated as having no spans.
                var spans = spansProp?.GetValue(item) as List<SpanEntry>;
                if (spans != null)
                {
                    foreach (var span in spans)
                    {
                        if (span == null) continue;
                        // Beam, slab and trailing ids use separate key kinds. One id missing as
                        // both a beam and a slab therefore gives two errors.
                        if (!string.IsNullOrEmpty(span.Type_ID) && !beamIds.Contains(span.Type_ID)
                            && reported.Add(layoutName + "|beam|" + span.Type_ID))
                            result.Errors.Add($"{layoutName} Spans references undefined beam Type_ID "
                                + $"'{span.Type_ID}' — define it in Catalog_SecondaryBeam.");
                        if (!string.IsNullOrEmpty(span.Slab_Type_ID) && !slabIds.Contains(span.Slab_Type_ID)
                            && reported.Add(layoutName + "|slab|" + span.Slab_Type_ID))
                            result.Errors.Add($"{layoutName} Spans references undefined "
                                + $"Slab_Type_ID '{span.Slab_Type_ID}' — define it in Catalog_Slab.");
                    }
                }
                // The trailing slab is checked even when Spans is null.
                var trailing = trailingProp?.GetValue(item) as string;
                if (!string.IsNullOrEmpty(trailing) && !slabIds.Contains(trailing)
                    && reported.Add(layoutName + "|trailing|" + trailing))
                    result.Errors.Add($"{layoutName} Trailing_Slab_Type_ID '{trailing}' is undefined "
                        + $"— define it in Catalog_Slab.");
            }
        }

        // ----------------------------------------------------------------------
        // Floor name validation.
        // Every Layout item's `Floor` must match a `Levels[].Name`.
        // ----------------------------------------------------------------------
        private static void CheckFloorNames(BuildingData data, ResponseValidationResult result)
        {
            if (data.Levels == null) return;
            var levelNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var lv in data.Levels)
                if (!string.IsNullOrEmpty(lv?.Name)) levelNames.Add(lv.Name);
            // With no named levels, every Floor would be flagged, so the check is skipped. The
            // missing-Levels error is already reported elsewhere.
            if (levelNames.Count == 0) return;

            // Dedupe per (layout, bad-floor-name): one error per unknown name per layout.
            var reported = new HashSet<string>(StringComparer.Ordinal);

            foreach (var (item, layoutName) in EnumerateLayoutItems(data))
            {
                var floor = GetStringProp(item, "Floor");
                // An empty Floor is allowed, and matching is case-sensitive.
                if (!string.IsNullOrEmpty(floor) && !levelNames.Contains(floor)
                    && reported.Add(layoutName + "|" + floor))
                {
                    result.Errors.Add($"{layoutName} references unknown Floor '{floor}' — must match a Levels[].Name.");
                }
            }
        }

        // ----------------------------------------------------------------------
        // Grid-reference validation: pure string checking of layout references
        // against the Grids[] labels.
        // ----------------------------------------------------------------------
        private static void CheckGridReferences(BuildingData data, ResponseValidationResult result)
        {
            // Without grids there is nothing to match, and the missing-Grids error is already
            // recorded.
            if (data.Grids == null || data.Grids.Count == 0) return;

            var gridLabels = new HashSet<string>(StringComparer.Ordinal);
            var xLabels = new List<string>();   // axis X grid lines
            var yLabels = new List<string>();   // axis Y grid lines
            foreach (var g in data.Grids)
            {
                if (g == null || string.IsNullOrEmpty(g.Label)) continue;
                gridLabels.Add(g.Label);
                // Lines whose Axis is neither X nor Y still count as valid labels for node
                // references, but they cannot form an Area_Code corner.
                if (string.Equals(g.Axis, "X", StringComparison.OrdinalIgnoreCase)) xLabels.Add(g.Label);
                else if (string.Equals(g.Axis, "Y", StringComparison.OrdinalIgnoreCase)) yLabels.Add(g.Label);
            }

            var reported = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (item, layoutName) in EnumerateLayoutItems(data))
            {
                CheckNodeRef(GetStringProp(item, "Grid_Intersection"), gridLabels, layoutName,
                             "Grid_Intersection", reported, result);
                CheckNodeRef(GetStringProp(item, "Start_Grid"), gridLabels, layoutName,
                             "Start_Grid", reported, result);
                CheckNodeRef(GetStringProp(item, "End_Grid"), gridLabels, layoutName,
                             "End_Grid", reported, result);

                // Area_Code corners must each be a grid intersection: an axis-X label
                // followed by an axis-Y label.
                CheckAreaRef(GetStringProp(item, "Area_Code"), xLabels, yLabels,
                             layoutName, reported, result);
            }
        }

        // Grid-intersection form "<label>-<label>" — both components must be Grids[] labels.
        private static void CheckNodeRef(string value, HashSet<string> gridLabels, string layoutName,
                                         string field, HashSet<string> reported,
                                         ResponseValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // A label that itself contains "-" splits into more than two parts, so that reference
            // is not checked at all.
            var parts = value.Split('-');
            if (parts.Length != 2) return; // non-conforming forms are not checked here
            foreach (var raw in parts)
            {
                var label = raw.Trim();
                // An empty side ends the check for the whole value. A valid-looking other side is
                // not reported either.
                if (label.Length == 0) return;
                // Both sides are checked independently. In "1-Z", only "Z" is reported when "1"
                // exists.
                if (!gridLabels.Contains(label) && reported.Add($"{layoutName}|{field}|{label}"))
                {
                    result.Errors.Add($"{layoutName}.{field} '{value}' references undefined grid '{label}'.");
                }
            }
        }

        // Area_Code '<corner>-<corner>': each corner must be a grid intersection.
        // An unparseable corner is a form problem, not this rule's job.
        private static void CheckAreaRef(string value, List<string> xLabels, List<string> yLabels,
                                         string layoutName, HashSet<string> reported,
                                         ResponseValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var parts = value.Split('-');
            if (parts.Length != 2) return;
            foreach (var raw in parts)
            {
                var corner = raw.Trim();
                if (corner.Length == 0) return;
                // Not resolving only counts as an error when the corner starts with an
                // axis-X label; a corner with no axis-X label prefix is left alone.
                if (AreaCornerResolves(corner, xLabels, yLabels, out bool parseable))
                    continue;
                // A corner with no axis-X prefix is treated as unparseable, and no error is added
                // for it.
                if (parseable && reported.Add($"{layoutName}|Area_Code|{corner}"))
                {
                    result.Errors.Add($"{layoutName}.Area_Code '{value}' corner '{corner}' "
                        + "references an undefined grid intersection.");
                }
            }
        }

        // A corner resolves only as an actual Grids[] intersection: axis-X prefix label
        // (longest first) + remainder present in the axis-Y label set. 'parseable' reports
        // whether any axis-X label is a prefix of the corner.
        private static bool AreaCornerResolves(string corner,
                                               List<string> xLabels, List<string> yLabels,
                                               out bool parseable)
        {
            parseable = false;
            // Longest labels are tried first, so with X labels "1" and "10", the corner "10A" is
            // tried as "10"+"A" before "1"+"0A".
            foreach (var xl in xLabels.OrderByDescending(s => s.Length))
            {
                if (string.IsNullOrEmpty(xl) || !corner.StartsWith(xl, StringComparison.Ordinal)) continue;
                parseable = true;
                // If the remainder is not a Y label, shorter X prefixes are still tried before the
                // corner is given up as unresolved.
                if (yLabels.Contains(corner.Substring(xl.Length))) return true;
            }
            return false;
        }

        // ----------------------------------------------------------------------
        // Single-bay invariant: a main beam whose Start_Grid/End_Grid differ along
        // exactly one axis should also be exactly one step along that axis. Diagonal
        // and identical nodes are not checked. Reported as a warning.
        // ----------------------------------------------------------------------
        private static void CheckMainBeamOneBay(BuildingData data, ResponseValidationResult result)
        {
            if (data.Layout_MainBeam == null || data.Grids == null) return;

            // The order follows Distance, not the position in the JSON, so this depends on the
            // distances rebuilt at the start of Validate.
            var xOrder = BuildAxisOrder(data.Grids, "X");
            var yOrder = BuildAxisOrder(data.Grids, "Y");

            var reported = new HashSet<string>(StringComparer.Ordinal); // one warning per Start->End pair
            foreach (var mb in data.Layout_MainBeam)
            {
                // A beam without both ends, or with an end that does not name one X and one Y
                // label, is skipped silently. The grid-reference check reports those cases.
                if (mb == null || string.IsNullOrEmpty(mb.Start_Grid) || string.IsNullOrEmpty(mb.End_Grid))
                    continue;
                var s = SplitNode(mb.Start_Grid, xOrder, yOrder);
                var e = SplitNode(mb.End_Grid, xOrder, yOrder);
                if (s == null || e == null) continue;
                int diff;
                // The bay count is the difference of sorted indices. For example, with X lines 1,
                // 2, 3, a beam from 1-A to 3-A has diff 2 and is warned about.
                if (s.Value.xl == e.Value.xl && s.Value.yl != e.Value.yl)
                    diff = Math.Abs(yOrder[s.Value.yl] - yOrder[e.Value.yl]);
                else if (s.Value.yl == e.Value.yl && s.Value.xl != e.Value.xl)
                    diff = Math.Abs(xOrder[s.Value.xl] - xOrder[e.Value.xl]);
                else
                    continue; // diagonal or identical
                // The key is direction-sensitive, so A->B and B->A are warned about separately.
                if (diff > 1 && reported.Add(mb.Start_Grid + "->" + mb.End_Grid))
                    result.Warnings.Add($"Layout_MainBeam '{mb.Start_Grid}'->'{mb.End_Grid}' spans "
                        + $"{diff} bays; a main beam should span exactly one grid bay (multi-bay "
                        + $"beams break Area_Code resolution for SecondaryBeam/Slab).");
            }
        }

        // Index of each grid label along one axis, ordered by Distance (first occurrence wins).
        private static Dictionary<string, int> BuildAxisOrder(List<GridLine> grids, string axis)
        {
            var lines = new List<GridLine>();
            foreach (var g in grids)
            {
                if (g != null && !string.IsNullOrEmpty(g.Label)
                    && string.Equals(g.Axis, axis, StringComparison.OrdinalIgnoreCase))
                    lines.Add(g);
            }
            lines.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            var order = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < lines.Count; i++)
            {
                // If a label appears twice on one axis, its index is the first position in
                // distance order.
                if (!order.ContainsKey(lines[i].Label))
                    order[lines[i].Label] = i;
            }
            return order;
        }

        // Splits "<label>-<label>" into (x label, y label), accepting either order.
        private static (string xl, string yl)? SplitNode(string node, Dictionary<string, int> xOrder, Dictionary<string, int> yOrder)
        {
            var parts = node.Split('-');
            if (parts.Length != 2) return null;
            var first = parts[0].Trim();
            var second = parts[1].Trim();
            // Either "X-Y" or "Y-X" order is accepted. X wins when a label exists on both axes.
            if (xOrder.ContainsKey(first) && yOrder.ContainsKey(second)) return (first, second);
            if (yOrder.ContainsKey(first) && xOrder.ContainsKey(second)) return (second, first);
            return null;
        }

        // ----------------------------------------------------------------------
        // Secondary / Tertiary beam Division / Spans count consistency.
        //
        //   - `Division == N` means the bay is split into N section beams.
        //   - `Spans[]` should hold exactly N SpanEntry items.
        //   - The trailing slab (`Trailing_Slab_Type_ID`) is separate and not counted
        //     in `Spans[]`.
        // A mismatch is reported as a warning.
        // ----------------------------------------------------------------------
        private static void CheckSecondaryBeamSpans(BuildingData data, ResponseValidationResult result)
        {
            CheckDivisionConsistency(data.Layout_SecondaryBeam, nameof(data.Layout_SecondaryBeam), result);
            CheckDivisionConsistency(data.Layout_TertiaryBeam, nameof(data.Layout_TertiaryBeam), result);
        }

        private static void CheckDivisionConsistency<T>(List<T> list, string layoutName, ResponseValidationResult result)
        {
            if (list == null) return;
            var divProp = typeof(T).GetProperty("Division");
            var spansProp = typeof(T).GetProperty("Spans");
            var codeProp = typeof(T).GetProperty("Area_Code");
            foreach (var item in list)
            {
                if (item == null) continue;
                // A missing or non-int Division counts as 0, which disables the check.
                int div = (divProp?.GetValue(item) is int d) ? d : 0;
                var spans = spansProp?.GetValue(item) as List<SpanEntry>;
                int spanCount = (spans != null) ? spans.Count : 0;
                // Zero spans is not a mismatch. Only a non-empty Spans list of the wrong length
                // produces a warning.
                if (div > 0 && spanCount > 0 && spanCount != div)
                {
                    var code = codeProp?.GetValue(item) as string;
                    result.Warnings.Add($"{layoutName}{(string.IsNullOrEmpty(code) ? "" : " '" + code + "'")}: "
                        + $"Division={div} but Spans has {spanCount} entries (expected {div}; the "
                        + $"trailing slab is separate via Trailing_Slab_Type_ID).");
                }
            }
        }

        /// <summary>
        /// Items are yielded in this fixed layout order, which sets the order of floor and grid
        /// errors. Null lists and null items are skipped.
        /// </summary>
        private static IEnumerable<(object item, string name)> EnumerateLayoutItems(BuildingData data)
        {
            (IEnumerable? list, string name)[] sources =
            {
                (data.Layout_Column, nameof(data.Layout_Column)),
                (data.Layout_MainBeam, nameof(data.Layout_MainBeam)),
                (data.Layout_SecondaryBeam, nameof(data.Layout_SecondaryBeam)),
                (data.Layout_TertiaryBeam, nameof(data.Layout_TertiaryBeam)),
                (data.Layout_Wall, nameof(data.Layout_Wall)),
                (data.Layout_Slab, nameof(data.Layout_Slab)),
                (data.Layout_CantileverBeam, nameof(data.Layout_CantileverBeam)),
                (data.Layout_CantileverSlab, nameof(data.Layout_CantileverSlab)),
                (data.Layout_Brace, nameof(data.Layout_Brace)),
                (data.Layout_Post, nameof(data.Layout_Post)),
                (data.Layout_IsolatedFoundation, nameof(data.Layout_IsolatedFoundation)),
                (data.Layout_StripFoundation, nameof(data.Layout_StripFoundation)),
                (data.Layout_MatFoundation, nameof(data.Layout_MatFoundation)),
                (data.Layout_Pile, nameof(data.Layout_Pile)),
            };
            foreach (var (list, name) in sources)
            {
                if (list == null) continue;
                foreach (var item in list)
                {
                    if (item != null) yield return (item, name);
                }
            }
        }

        /// <summary>
        /// Item types without the property give null, which every caller treats as "not set".
        /// </summary>
        private static string? GetStringProp(object item, string propName)
        {
            var prop = item?.GetType().GetProperty(propName);
            return prop?.GetValue(item) as string;
        }

        // ----------------------------------------------------------------------
        // Dimension sanity checks.
        //
        // Flags obviously broken values (grid Span outside 0..100000, level Height
        // outside 0..50000). Warnings only.
        // ----------------------------------------------------------------------
        private static void CheckDimensionSanity(BuildingData data, ResponseValidationResult result)
        {
            if (data.Grids != null)
            {
                foreach (var g in data.Grids)
                {
                    // Bounds are inclusive, so 0 and 100000 pass. Any negative or larger value
                    // gets one warning per grid, with no deduplication.
                    if (g != null && (g.Span < 0 || g.Span > 100000))
                        result.Warnings.Add($"Grid '{g.Label}' has unrealistic Span: {g.Span}");
                }
            }
            if (data.Levels != null)
            {
                foreach (var lv in data.Levels)
                {
                    // Heights from 0 to 50000 inclusive pass. Each level outside that range is
                    // reported separately.
                    if (lv != null && (lv.Height < 0 || lv.Height > 50000))
                        result.Warnings.Add($"Level '{lv.Name}' has unrealistic Height: {lv.Height}");
                }
            }
        }

        private static string Truncate(string s, int max)
        {
            // A truncated result is max + 3 characters long because of the "..." suffix. Null or
            // short input is returned unchanged.
            if (string.IsNullOrEmpty(s) || s.Length <= max) return s;
            return s.Substring(0, max) + "...";
        }
    }
}
