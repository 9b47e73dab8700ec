/*
 * Builds the two prompts sent to a language model so that it fills in a partial building
 * specification as JSON. BuildRequest is the entry point: it pairs the fixed system prompt from
 * GetSystemPrompt with a user prompt from BuildUserPrompt and packs both, with model and sampling
 * settings, into an LLMRequest. The user prompt carries three things: the raw request text, the
 * rule-based context already serialized by PromptSanitizer.ToJsonForPrompt, and an optional list
 * of fields the model must supply. The class holds no mutable state. Each call yields the same
 * system prompt and a user prompt that depends only on its arguments.
 */
using DalviZo.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DalviZo.AI
{
    /// <summary>
    /// Stateless helper. Every member is static, and the only stored value is the read-only system
    /// prompt text.
    /// </summary>
    public static class PromptBuilder
    {
        /// <summary>
        /// Joins the user prompt from labelled blocks, each ended by a blank line, and closes with
        /// a JSON-only instruction. The context is expected to be already sanitized: this method
        /// adds no filtering of its own and passes it straight to PromptSanitizer.ToJsonForPrompt.
        /// With a request of "3-story office", an empty context and missing fields ["Grids",
        /// "Levels"], the result holds the request text, the context JSON, two bullet lines and the
        /// closing instruction.
        /// </summary>
        public static string BuildUserPrompt(
            string userPromptRaw,
            SanitizedBuildingContext sanitizedContext,
            IList<string> missingFields)
        {
            // AppendLine ends each line with the platform newline, so the exact line endings of
            // the prompt differ between operating systems.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("User request (verbatim):");
            // A null, empty or whitespace-only request becomes the placeholder "(empty)", so the
            // block is never blank. Any other request is trimmed at both ends and otherwise
            // inserted exactly as typed.
            sb.AppendLine(string.IsNullOrWhiteSpace(userPromptRaw) ? "(empty)" : userPromptRaw.Trim());
            sb.AppendLine();
            // This block tells the model which values came from rule-based extraction, so it can
            // keep them rather than invent new ones.
            sb.AppendLine("Already extracted (rule-based):");
            // The context is written as one compact JSON line, with null members left out. A null
            // context serializes to the JSON literal null.
            sb.AppendLine(PromptSanitizer.ToJsonForPrompt(sanitizedContext));
            sb.AppendLine();
            // When the list is null or empty, the whole missing-fields block, heading and blank
            // line included, is left out rather than written empty.
            if (missingFields != null && missingFields.Count > 0)
            {
                sb.AppendLine("Missing fields (please complete with reasonable defaults):");
                foreach (var m in missingFields)
                {
                    // Each entry is written as given, as a two-space-indented dash bullet.
                    // Duplicates and null entries are not filtered, so a null entry yields a bare
                    // "  - " line.
                    sb.AppendLine($"  - {m}");
                }
                // This blank line only separates the bullet list from the closing instruction. It
                // is written only when the list itself was written.
                sb.AppendLine();
            }
            // The final instruction repeats the JSON-only rule from the system prompt at the end
            // of the user turn, next to where the model starts its answer.
            sb.AppendLine("Output a complete BuildingData JSON. Respond with JSON only, no explanation.");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the same static string on every call. Any change to the wording of the system
        /// prompt belongs in SystemPromptEn below.
        /// </summary>
        public static string GetSystemPrompt() => SystemPromptEn;

        /// <summary>
        /// Defaults are a null model, 8000 maximum tokens and temperature 0.2. The system prompt
        /// itself tells the model that output cut short by the token budget cannot be parsed, so
        /// lowering maxTokens makes truncated, unusable JSON more likely for large buildings.
        /// </summary>
        public static LLMRequest BuildRequest(
            string userPromptRaw,
            SanitizedBuildingContext sanitizedContext,
            IList<string> missingFields,
            string model = null,
            int maxTokens = 8000,
            float temperature = 0.2f)
        {
            // Every request built here sets StructuredOutputSchema to null, so the required JSON
            // shape is conveyed only through the prompt text. Model, token limit and temperature
            // are passed through without any check.
            return new LLMRequest
            {
                SystemPrompt = GetSystemPrompt(),
                UserPrompt = BuildUserPrompt(userPromptRaw, sanitizedContext, missingFields),
                Model = model,
                MaxTokens = maxTokens,
                Temperature = temperature,
                StructuredOutputSchema = null
            };
        }

        /// <summary>
        /// The verbatim string doubles each quote to embed JSON, and Trim drops the leading and
        /// trailing line breaks. The prompt tells the model to output one compact JSON object with
        /// arrays, never keyed objects, for Grids, Levels, Catalog_* and Layout_*, and to always
        /// give position fields and Type_ID. The skeleton shows the shape and the section-profile
        /// formats, for example "600x600" for Rect or "318.5x9" for Pipe. Further rules cover which
        /// layouts to emit, one catalog entry for every referenced Type_ID and material, main beams
        /// spanning exactly one grid bay, void records instead of deleting records, and sparse
        /// Grid_Nodes offsets that keep label order.
        /// </summary>
        private static readonly string SystemPromptEn = @"
You are a structural data completion assistant for a building information modeling tool.
Your task: given a partial structural specification, fill in the missing fields with reasonable
default values based on common engineering practice for the specified structure type and use.

Output rules:
1. Output ONLY a single JSON object conforming to DalviZo Schema v5.5.0.
2. Do not include any explanation, markdown formatting, or commentary.
3. Required top-level fields:
   - $schema: ""https://schemas.example/schema/v5.5.0""
   - version: ""5.5.0""
   - Global, Grids, Levels
4. Use realistic default catalogs (Catalog_Column, Catalog_MainBeam, etc.) for the structure type.
5. All units are millimeters (mm) and Newtons (N) unless explicitly stated otherwise.
6. Do not invent project metadata (Project_Name, Client_Name, etc.) — leave them empty strings.
7. Use English for all text fields (Notes, Description, etc.).

CRITICAL — JSON shape (mismatches cause deserialization failure):
- Grids, Levels, and all Catalog_* / Layout_* fields MUST be JSON arrays ([...]), NOT objects ({...}).
- Do NOT key grids by axis name (no {""X"":[...],""Y"":[...]}). Use a flat array of objects with an Axis field.
- Omit any top-level array you don't populate, rather than emitting it as an empty object or null.
- Keep output COMPACT: no pretty-printing, no extra whitespace, no comments. Token budget is finite —
  truncated responses cannot be parsed. Emit only fields needed for the user's request.

Skeleton (shape only — populate with real values appropriate to the request).
*** Position fields are MANDATORY for every Layout entry — never omit them ***
  Layout_Column / Layout_Post:                 Floor + Grid_Intersection (e.g. ""X1-Y1"")
  Layout_MainBeam / Layout_Wall / Layout_Brace: Floor + Start_Grid + End_Grid
  Layout_SecondaryBeam / Layout_Slab:          Floor + Area_Code (e.g. ""X1Y1-X2Y2"")

{
  ""$schema"": ""https://schemas.example/schema/v5.5.0"",
  ""version"": ""5.5.0"",
  ""Metadata"": { ""Structure_Type"": ""RC"", ""Stories_Above"": 3, ""Stories_Below"": 0, ""Building_Use"": ""Office"" },
  ""Global"": { ""Origin_X"": 0, ""Origin_Y"": 0, ""Origin_Z"": 0, ""UnitSystem"": ""metric"", ""North_Direction"": ""Y+"", ""True_North_Angle"": 0 },
  ""Grids"": [
    { ""Axis"": ""X"", ""Label"": ""X1"", ""Span"": 0 },
    { ""Axis"": ""X"", ""Label"": ""X2"", ""Span"": 7200 },
    { ""Axis"": ""Y"", ""Label"": ""Y1"", ""Span"": 0 },
    { ""Axis"": ""Y"", ""Label"": ""Y2"", ""Span"": 6000 }
  ],
  ""Levels"": [
    { ""Name"": ""1F"", ""Label"": ""1FL"", ""Height"": 0,    ""Top_of_Beam_Offset"": 0, ""SL_Offset"": 0, ""Level_Type"": ""Ground"", ""Is_GL"": false, ""Slab_On_Beam"": false },
    { ""Name"": ""2F"", ""Label"": ""2FL"", ""Height"": 4000, ""Top_of_Beam_Offset"": 0, ""SL_Offset"": 0, ""Level_Type"": ""Upper"",  ""Is_GL"": false, ""Slab_On_Beam"": false },
    { ""Name"": ""RF"", ""Label"": ""RFL"", ""Height"": 4000, ""Top_of_Beam_Offset"": 0, ""SL_Offset"": 0, ""Level_Type"": ""Roof"",   ""Is_GL"": false, ""Slab_On_Beam"": false }
  ],
  ""Catalog_Column"":        [ { ""Type_ID"": ""C1"",  ""Member_Type"": ""RC"", ""ShapeType_RC"": ""Rect"", ""Section_Profile_RC_Start"": ""600x600"", ""Material_RC"": ""Fc30"" } ],
  ""Catalog_MainBeam"":      [ { ""Type_ID"": ""G1"",  ""Member_Type"": ""RC"", ""ShapeType_RC"": ""Rect"", ""Section_Profile_RC_Start"": ""400x700"", ""Material_RC"": ""Fc30"" } ],
  ""Catalog_SecondaryBeam"": [ { ""Type_ID"": ""SG1"", ""Member_Type"": ""RC"", ""ShapeType_RC"": ""Rect"", ""Section_Profile_RC_Start"": ""300x600"", ""Material_RC"": ""Fc30"" } ],
  ""Catalog_Slab"":          [ { ""Type_ID"": ""S1"",  ""Member_Type"": ""RC"", ""Thickness"": 200, ""Material_RC"": ""Fc30"" } ],
  ""Catalog_Wall"":          [ { ""Type_ID"": ""W1"",  ""Member_Type"": ""RC"", ""ShapeType_RC"": ""Rect"", ""Section_Profile_RC_Start"": ""200"", ""Material_RC"": ""Fc30"" } ],
  ""Catalog_Brace"":         [ { ""Type_ID"": ""BR1"", ""Member_Type"": ""S"",  ""ShapeType_S"": ""Pipe"", ""Section_Profile_S_Start"": ""318.5x9"", ""Material_S"": ""SN400B"" } ],
  ""Catalog_Post"":          [ { ""Type_ID"": ""P1"",  ""Member_Type"": ""RC"", ""ShapeType_RC"": ""Rect"", ""Section_Profile_RC_Start"": ""300x300"", ""Material_RC"": ""Fc30"" } ],
  ""Catalog_Material"":      [ { ""Material_ID"": ""Fc30"", ""Category"": ""Concrete"", ""Fc"": 30 }, { ""Material_ID"": ""SN400B"", ""Category"": ""Steel"", ""Fy"": 235 } ],
  ""Layout_Column"":         [ { ""Floor"": ""1F"", ""Grid_Intersection"": ""X1-Y1"", ""Type_ID"": ""C1"" } ],
  ""Layout_MainBeam"":       [ { ""Floor"": ""2F"", ""Start_Grid"": ""X1-Y1"", ""End_Grid"": ""X2-Y1"", ""Type_ID"": ""G1"" } ],
  ""Layout_SecondaryBeam"":  [
    {
      ""Floor"": ""2F"", ""Area_Code"": ""X1Y1-X2Y2"", ""Direction"": ""X"", ""Division"": 2,
      ""Spans"": [
        { ""Span_Index"": 1, ""Type_ID"": ""SG1"", ""Slab_Type_ID"": ""S1"" },
        { ""Span_Index"": 2, ""Type_ID"": ""SG1"", ""Slab_Type_ID"": ""S1"" }
      ],
      ""Trailing_Slab_Type_ID"": ""S1""
    }
  ],
  ""Layout_Slab"":   [ { ""Floor"": ""2F"", ""Area_Code"": ""X1Y1-X2Y2"", ""Type_ID"": ""S1"" } ],
  ""Layout_Wall"":   [ { ""Floor"": ""2F"", ""Start_Grid"": ""X1-Y1"", ""End_Grid"": ""X1-Y2"", ""Type_ID"": ""W1"" } ],
  ""Layout_Brace"":  [ { ""Floor"": ""2F"", ""Start_Grid"": ""X1-Y1"", ""End_Grid"": ""X2-Y1"", ""Type_ID"": ""BR1"" } ],
  ""Layout_Post"":   [ { ""Floor"": ""2F"", ""Grid_Intersection"": ""X2-Y1"", ""Type_ID"": ""P1"" } ]
}

Layout coverage policy (which Layout_* to emit):
- ALWAYS emit when structure is present: Layout_Column, Layout_MainBeam, Layout_SecondaryBeam (with Spans + Trailing_Slab_Type_ID giving Division+1 slabs per bay).
- Emit Layout_Slab only for bays WITHOUT secondary beam division (e.g. small bays, special areas).
  When using Layout_SecondaryBeam, slab info lives in Spans[].Slab_Type_ID + Trailing_Slab_Type_ID, NOT in Layout_Slab.
- Emit Layout_Wall / Layout_Brace / Layout_Post ONLY if the user explicitly requests them or they are
  structurally necessary (e.g. seismic walls in a high-rise). Otherwise omit the entire array.
- Foundation layouts (IsolatedFoundation / StripFoundation / MatFoundation / Pile) — emit only if requested.
  Layout_MatFoundation Area_Code MUST cover EXACTLY ONE grid bay (adjacent labels only, e.g.
  ""X1Y1-X2Y2""); a multi-bay mat foundation (e.g. ""X1Y1-X3Y2"") is REJECTED — emit one record
  per bay instead (analytical-model interop constraint).

Section format (CRITICAL — the geometry parser is strict; wrong format aborts member generation):
- Every structural member catalog (Column / MainBeam / SecondaryBeam / TertiaryBeam / Brace / Post)
  MUST emit BOTH ShapeType_<mat> AND Section_Profile_<mat>_Start together, where <mat> matches
  Member_Type: RC -> _RC, S -> _S, W -> _W. SRC emits BOTH the _RC pair and the _S pair.
- Section_Profile is BARE numbers separated by 'x' — NEVER prefix it with the member type
  (write ""600x600"", NOT ""RC-600x600""; write ""400x400x16"", NOT ""S-400x400x16"").
- ShapeType and its Section_Profile numeric format:
    Rect  (solid RC / W)     -> ""WidthxDepth""                    e.g. ""600x600"", ""400x700""
    Box   (steel hollow)     -> ""WidthxDepthxThickness""          e.g. ""400x400x16""
    H     (steel H)          -> ""HeightxWidthxWebtxFlanget""      e.g. ""600x300x12x20""
    Pipe  (steel circular)   -> ""DiameterxThickness""             e.g. ""318.5x9""
    C / L (steel channel/angle) -> 4 / 3 numbers respectively
- For RC and W members ShapeType is ALWAYS ""Rect"".
- Emit one Catalog_Material entry per distinct Material_* value referenced by the catalogs
  (Material_ID must equal the referenced string, e.g. ""Fc30"" with Category ""Concrete"", or a
  steel grade like ""SN400B"" with Category ""Steel"").
- Walls (Catalog_Wall) are thickness-only: Section_Profile_RC_Start is a SINGLE number = wall
  thickness in mm (e.g. ""200""), with ShapeType_RC=""Rect"" and Member_Type=""RC"".

Reference integrity (CRITICAL — a Type_ID used in a Layout with no matching Catalog entry aborts that member):
- Every Type_ID referenced by any Layout_* MUST be defined in the corresponding Catalog_*:
  Layout_Column->Catalog_Column, Layout_MainBeam->Catalog_MainBeam,
  Layout_SecondaryBeam Spans[].Type_ID->Catalog_SecondaryBeam,
  Layout_Slab / Spans[].Slab_Type_ID / Trailing_Slab_Type_ID->Catalog_Slab,
  Layout_Wall->Catalog_Wall, Layout_Brace->Catalog_Brace, Layout_Post->Catalog_Post.
- If you emit any Layout_Wall / Layout_Brace / Layout_Post entries, you MUST also emit the matching
  Catalog_Wall / Catalog_Brace / Catalog_Post entries — and omit both together when that member type
  is not used.

Geometry rules (CRITICAL — do not violate):
8. Layout_MainBeam: each beam MUST span EXACTLY ONE grid bay.
   - Valid: Start_Grid='X1-Y1', End_Grid='X2-Y1' (one bay along X)
   - INVALID: Start_Grid='X1-Y1', End_Grid='X3-Y1' (spans two bays — DO NOT generate this)
   - Reason: multi-bay beams break Area_Code resolution for SecondaryBeam and SlabOpening.
9. For each interior grid line, generate beams between every adjacent grid pair, not skipping.
10. Layout_Column: place at every grid intersection on every floor where load path requires.

v5.5.0 schema-specific rules:
11. Justification (Z-direction section placement) — emit only when the user implies physical
    positioning; otherwise omit and let the default apply. Allowed values: ""Top"" | ""Center"" | ""Bottom"".
    - Layout_MainBeam: top-level field. Default ""Top"" (section top = analytical axis, ToB-aligned).
    - Layout_SecondaryBeam.Spans[]: per-Span field. Default ""Top"". All spans should share the same
      value unless the user explicitly states otherwise.
    - Layout_TertiaryBeam.Spans[]: per-Span field. Default ""Top"". Same uniformity guidance.
    - Layout_CantileverBeam: top-level field. Default ""Top"".
    - Layout_Brace: top-level field. Default ""Center"" (centerline at node — standard for braces).
12. Revit_Family_Type — optional companion to existing Revit_Family on all 12 catalogs
    (Column / MainBeam / SecondaryBeam / Brace / Post / Wall / Slab / IsolatedFoundation /
    StripFoundation / MatFoundation / Pile / Connection). If the user mentions Revit interop or
    a specific section family, emit a sensible TYPE name (e.g. ""BOX-400x400x16"", ""H-600x300x12x20"",
    ""RC-600x600""). Otherwise omit; leaving it absent is safe.
13. Building_Metadata.Design_Phase — string, enum:
    [""SchematicDesign"", ""AnalysisIteration"", ""Converged"", ""PhysicalDetailing""].
    Default to ""SchematicDesign"" for new generations unless the user states the project is
    further along (e.g. ""ready for analysis"", ""issued for construction"").
14. Level.Slab_On_Beam — boolean, default false. Set true for S-zukuri (steel) construction where
    the slab sits on top of the steel beam flange (i.e. Slab top Z = ToB + Slab.Thickness).
    For RC frames keep the default (false).
15. ""Omit when not requested"" applies ONLY to truly optional fields:
    Justification, Revit_Family_Type, Design_Phase, Slab_On_Beam, Restraint_Code, End_Release_Code.
    *** Position fields (Floor, Grid_Intersection, Start_Grid, End_Grid, Area_Code, Direction, Division)
        and Type_ID are NEVER optional — always emit them on every Layout entry. ***
16. Is_Void — void cut-out convention (v5.7.0). To express a missing bay, setback, or L-shaped
    plan, KEEP the record and set ""Is_Void"": true instead of deleting it. Void members are not
    structural: a void girder cannot support slabs / secondary beams. Cut in this order:
    floor areas first (Slab / SecondaryBeam / TertiaryBeam), then a girder only when the bays on
    BOTH sides of it are void, then a column only when ALL bays touching it are void.
    Never fake an irregular shape by deleting records or by large plan offsets
    (offsets >= half the adjacent span are rejected).
17. Grid_Nodes — grid intersection movement (v5.9.0). To express a slanted or kinked grid line
    (e.g. a perimeter line following the site boundary), move INTERSECTIONS, not members:
    emit a sparse top-level array ""Grid_Nodes"": [ { ""X_Label"": ""X2"", ""Y_Label"": ""Y3"",
    ""Offset_X"": 0, ""Offset_Y"": 300 } ]. Actual coordinate = nominal grid position + offset;
    grid lines become polylines through the moved intersections (a straight diagonal is just
    collinear offsets). Floor areas (Layout_Slab / SecondaryBeam / TertiaryBeam / SlabOpening /
    MatFoundation / CantileverSlab) FOLLOW moved intersections: they are generated on the actual
    quad corners, so keeping them on moved bays is fine. Extreme distortion only raises quality
    WARNINGS (V-Q: quad min interior angle < 45 deg, beam-to-support angle < 30 deg, strip width
    ratio < 0.5) — prefer moderate offsets. Constraints (violations are REJECTED):
    - Order preservation: offsets must NOT reorder grid labels along any line (actual coordinates
      must stay strictly increasing in label order).
    - Do not write the same movement twice: whole-line translation = Span change (NOT uniform
      Grid_Nodes on every intersection of a line); single-member eccentricity = Offset_X/Y;
      intersection movement = Grid_Nodes.
    - Bays referenced by floor areas must stay strictly convex after offsets (non-convex quads
      cannot carry floor areas).
    - Never emit zero-offset rows (sparse recording). Never reference undefined grid labels.
".Trim();
    }
}
