/*
 * Turns message keys into user-facing text in English or Japanese and can fill positional
 * placeholders with caller arguments. The active language is detected once from the UI culture and
 * cached in a static field, unless a caller assigns it explicitly. Get asks GetFormat for the
 * template. GetFormat looks in the table for the active language, then in the English table, and
 * finally returns the key itself, so a non-empty key never yields null. The Japanese templates use
 * the same argument indices as the English ones, sometimes in a different order
 * (rule.justification.invalid puts {1} before {0}). Callers therefore pass arguments in one order
 * whatever the language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalviZo.Core.Localization
{
    /// <summary>
    /// Minimal localization helper.
    /// Language comes from <see cref="CultureInfo.CurrentUICulture"/>
    /// with English as the fallback.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Holds the cached language code, where null means it has not been detected yet. The
        /// getter fills it on the first read, and the setter never stores null. Once any value is
        /// in place, detection does not run again for the life of the process.
        /// </summary>
        static string _currentLanguage;

        /// <summary>
        /// This is the language code used for every lookup. Its value is always "ja" or "en" once
        /// read, because both the detection path and the setter turn anything else into "en". For
        /// example, a UI culture of fr-FR yields "en" and ja-JP yields "ja".
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                // Detection happens only while the field is still null, which means on the first
                // read, provided the setter has not been called before it.
                if (_currentLanguage == null)
                {
                    // Reading the current UI culture is wrapped here. Any exception during
                    // detection then falls back to English instead of escaping from what callers
                    // treat as a simple property read.
                    try
                    {
                        // Only the two-letter ISO language name is compared, so every regional
                        // Japanese culture maps to "ja", and the comparison ignores case. If the
                        // culture were null, the null-conditional yields null, string.Equals
                        // reports it unequal to "ja", and the result is "en".
                        _currentLanguage = string.Equals(CultureInfo.CurrentUICulture?.TwoLetterISOLanguageName,
                                                         "ja",
                                                         StringComparison.OrdinalIgnoreCase)
                            ? "ja"
                            : "en";
                    }
                    catch
                    {
                        // A failed detection is cached as English too, so the culture is not
                        // queried again on later reads.
                        _currentLanguage = "en";
                    }
                }
                // Returns the cached code. A later change to the thread's UI culture is not picked
                // up, because the field is no longer null.
                return _currentLanguage;
            }
            set
            {
                // The comparison is exact and case-sensitive: "ja" and "en" are kept, while "JA",
                // "ja-JP", an empty string or null all become "en". Assigning any value also pins
                // the language and bypasses culture detection.
                _currentLanguage = value == "ja" || value == "en" ? value : "en";
            }
        }

        /// <summary>
        /// Resolves a key to display text and, when arguments are supplied, fills the template's
        /// placeholders using the invariant culture. A call with no extra arguments receives an
        /// empty params array, and an explicit null array takes the same unformatted path.
        /// </summary>
        public static string Get(string key, params object[] args)
        {
            // The template is never null: a missing key comes back as the key text itself, and an
            // empty or null key comes back as "".
            var format = GetFormat(key);
            // Without arguments the template is returned as is, so placeholders such as "{0}" stay
            // visible in the text instead of causing a format error. For example,
            // Get("rule.beamload.loadid_empty") returns "Load_ID is empty." unchanged.
            if (args == null || args.Length == 0) return format;
            try
            {
                // The invariant culture keeps numeric output independent of the user's locale:
                // decimals always use a period and format specifiers behave the same everywhere.
                // For example, rule.slab_on_beam.thickness_invalid with arguments ("S1", "2F",
                // -12.6) renders {2:F0} as "-13", giving "Thickness=-13mm".
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch
            {
                // If string.Format throws, for instance because the template refers to more
                // arguments than were passed, the unformatted template is returned rather than the
                // exception. For example, rule.foundation.floor_invalid uses {0} and {1}, so Get
                // with only one argument yields the raw template with both placeholders still in
                // it.
                return format;
            }
        }

        /// <summary>
        /// Returns the raw, unformatted template for a key by checking three sources in turn: the
        /// active language's table, then English, then the key itself. It does not throw for an
        /// unknown key.
        /// </summary>
        public static string GetFormat(string key)
        {
            // A null or empty key returns "" before any dictionary is touched, because
            // Dictionary.TryGetValue would throw ArgumentNullException on a null key.
            if (string.IsNullOrEmpty(key)) return "";
            // Reading CurrentLanguage here can trigger the one-time culture detection. Both tables
            // are built with ordinal comparison, so keys must match exactly, including case:
            // "Rule.Pile.Floor_Empty" would not find "rule.pile.floor_empty". Both tables are
            // filled with index initializers, so a key repeated inside one initializer overwrites
            // the earlier entry instead of throwing.
            var dict = CurrentLanguage == "ja" ? _ja : _en;
            // The entry was found in the table for the active language, so no fallback is needed.
            if (dict.TryGetValue(key, out var value)) return value;
            // The English fallback runs only when the language is Japanese, because for English
            // the first lookup already searched _en. A key that exists only in _en then shows up
            // in English inside otherwise Japanese output.
            if (CurrentLanguage != "en" && _en.TryGetValue(key, out var fallback)) return fallback;
            // The key itself is the last fallback, so a missing entry appears as a visible dotted
            // identifier such as "rule.x.y" instead of an empty string or an exception. A key
            // without braces then passes through Get's formatting step unchanged.
            return key;
        }

        // ---------------------------------------------------------------
        // English (fallback)
        // ---------------------------------------------------------------
        static readonly Dictionary<string, string> _en = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---------- Business rules (relation/semantic checks) ----------
            ["rule.tertiary.parent_guid_missing"] = "Parent_Instance_ID '{0}' does not match any LayoutSecondaryBeam.",
            ["rule.tertiary.parent_no_match"] = "No parent SecondaryBeam matches (Floor={0}, Area={1}, Direction={2}).",
            ["rule.tertiary.parent_ambiguous"] = "Ambiguous parent: {0} SecondaryBeam candidates match (Floor={1}, Area={2}, Direction={3}, Span_Index={4}).",
            ["rule.tertiary.span_index_out_of_range"] = "Parent_Span_Index {0} out of range [1..{1}] for parent SecondaryBeam[{2}].",

            ["rule.foundation.floor_empty"] = "Floor is empty. Expected the lowest level name (e.g., 'B1F' or '1F').",
            ["rule.foundation.floor_gl_deprecated"] = "Floor='GL' is no longer accepted in v5.0.1. Use the lowest existing level name (e.g., 'B1F' if basement exists, otherwise '1F').",
            ["rule.foundation.floor_invalid"] = "Floor '{0}' does not match any Level. Available: [{1}]",

            ["rule.mainbeam.multi_bay_y"] = "Multi-bay main beam (Y direction): '{0}' → '{1}' spans {2} grid bays. Single-bay beams are recommended for SecondaryBeam Area_Code compatibility.",
            ["rule.mainbeam.multi_bay_x"] = "Multi-bay main beam (X direction): '{0}' → '{1}' spans {2} grid bays. Single-bay beams are recommended for SecondaryBeam Area_Code compatibility.",

            // Area_Code / void-cell consistency
            ["rule.void.support_missing"] = "[V-VOID-1] Floor area '{0}' (Floor={1}) has no non-void main beam or wall on perimeter edge {2}. A void or missing beam cannot support a slab / secondary-beam area.",
            ["rule.void.residual_beam"] = "[V-VOID-2] Main beam '{0}' → '{1}' (Floor={2}) has explicitly voided cells on both sides. Confirm the intent (a corridor/bridge beam is legitimate; otherwise consider voiding the beam too).",
            ["rule.void.orphan_column"] = "[V-VOID-3] Column at '{0}' (Floor={1}) has no connected beam/wall/brace, no supporting foundation, and no covered adjacent cell. Confirm the intent (orphan column).",
            ["rule.void.floating_column"] = "[V-VOID-4] Column at '{0}' (Floor={1}) stands on an explicitly voided column below (Floor={2}) with no supporting main beam at this level. The support path is broken.",

            // Plan-offset consistency
            ["rule.offset.exceeds_half_span"] = "[V-OFF-1] {0}={1} exceeds half of the smallest adjacent span (limit ±{2}) at grid '{3}'. The member crosses into the neighboring bay, which conflicts with Area_Code resolution. Consider adding an auxiliary grid line instead.",
            ["rule.offset.exceeds_recommended"] = "[V-OFF-2] {0}={1} exceeds the recommended limit (±{2}). Large plan offsets are intended for perimeter adjustment only.",
            ["rule.offset.internal_member"] = "[V-OFF-3] Interior member at '{0}' (Floor={1}) has a plan offset. Note: the analytical model (S02) keeps nodes on grid lines, so Analytical and Physical positions will diverge.",

            // Grid_Nodes consistency V-N* / quality V-Q*
            ["rule.gridnode.order_violation"] = "[V-N1] Along grid line '{0}', the actual coordinates of '{1}' and '{2}' are out of order (gap {3}mm ≤ 0). Node offsets must not reorder the grid labels — Area_Code normalization and the one-bay rule depend on label order.",
            ["rule.gridnode.nonconvex_bay"] = "[V-N2] Bay {0} is not strictly convex after node offsets. Fix the offsets, or split/remove the floor areas referencing this bay.",
            ["rule.gridnode.edge_not_straight"] = "[V-N3] Multi-bay area boundary edge {0}: intermediate node '{1}' is {2}mm off the straight line between the edge ends (tolerance ±1mm). Split the area into single bays, or align the offsets (secondary-beam supports would otherwise split their end nodes).",
            ["rule.gridnode.dangling_label"] = "[V-N4] Grid_Nodes references grid line '{0}', which does not exist in Grids.",
            ["rule.gridnode.duplicate_node"] = "[V-N5] Duplicate Grid_Nodes entry for intersection '{0}'.",
            ["rule.gridnode.invalid_number"] = "[V-N6] Offsets of node '{0}' are not valid numbers (NaN/Infinity).",
            ["rule.gridnode.offset_exceeds_axis"] = "[V-N6] Node '{0}': {1}={2} exceeds the total axis extent ({3}). Check units and digits.",
            ["rule.gridnode.near_nodes"] = "[V-N7] Intersections '{0}' and '{1}' are only {2}mm apart after node offsets (<100mm; {3} pair(s) in total). Nearby nodes may be merged unintentionally in analytical export (1mm quantization).",
            ["rule.gridnode.uniform_axis"] = "[V-N8] Every intersection on grid line '{0}' has the same offset. A uniform translation of a whole line should be expressed via Span, not Grid_Nodes (do not write the same movement intent twice).",
            ["rule.gridnode.zero_row"] = "[V-N9] Grid_Nodes entry for '{0}' is (0, 0). Zero rows are unnecessary (sparse recording; the writer never emits them).",
            ["rule.gridnode.q_min_angle"] = "[V-Q1] Area {0} is heavily distorted after node offsets (minimum interior angle {1}°). Consider adding a grid line or reducing the offsets.",
            ["rule.gridnode.q_support_angle"] = "[V-Q2] Secondary beams in area {0} meet their supporting girders at a shallow angle (minimum {1}°). Consider adding a grid line or reducing the offsets.",
            ["rule.gridnode.q_strip_ratio"] = "[V-Q3] Divided slab strips in area {0} are uneven (support edge length ratio {1}). Consider adding a grid line or reducing the offsets.",

            ["rule.matfoundation.multi_bay"] = "[V-MF-1] Mat foundation '{0}' (Floor={1}) spans multiple grid bays ({2}×{3}). Place mat foundations one bay per record (analytical-model interop constraint).",

            ["rule.beamlineload.range_start_negative"] = "Range_Start must be >= 0 (got {0}).",
            ["rule.beamlineload.range_end_zero"] = "Range_End must be > 0 (got {0}). v5.0.1 requires explicit beam length; auto-completion of 0 → beam length is no longer supported.",
            ["rule.beamlineload.range_end_less_than_start"] = "Range_End ({0}) must be > Range_Start ({1}).",

            ["rule.beamload.loadid_empty"] = "Load_ID is empty.",
            ["rule.beamload.pointload_not_found"] = "Load_ID '{0}' does not exist in Catalog_PointLoad.",
            ["rule.beamload.lineload_not_found"] = "Load_ID '{0}' does not exist in Catalog_LineLoad.",
            ["rule.beamload.no_main_beam"] = "No parent MainBeam matches (Floor={0}, {1}->{2}).",
            ["rule.beamload.no_sec_beam"] = "No parent SecondaryBeam matches (Floor={0}, grids around {1}/{2}).",
            ["rule.beamload.span_index_out_of_range"] = "Parent_Span_Index {0} out of range [1..{1}].",
            ["rule.beamload.span_index_required_sec"] = "Parent_Span_Index is required when Parent_Member_Type='SecondaryBeam'.",
            ["rule.beamload.no_cantilever_beam"] = "No parent CantileverBeam matches (Floor={0}, Base_Grid={1}). Set Start_Grid to the cantilever's Base_Grid value.",
            ["rule.beamload.no_tertiary_beam"] = "No parent TertiaryBeam matches (Floor={0}).",
            ["rule.beamload.span_index_required_tertiary"] = "Parent_Span_Index is required when Parent_Member_Type='TertiaryBeam'.",
            ["rule.beamload.unknown_parent_type"] = "Unknown Parent_Member_Type '{0}'. Expected MainBeam / SecondaryBeam / CantileverBeam / TertiaryBeam.",

            ["rule.slabopening.no_parent_area"] = "No parent slab area found (Floor={0}, Area_Code={1}). The Area_Code must match either Layout_Slab or Layout_SecondaryBeam.",
            ["rule.opening.width_invalid"] = "Width must be > 0 (got {0}).",
            ["rule.opening.depth_invalid"] = "Depth must be > 0 (got {0}).",
            ["rule.opening.height_invalid"] = "Height must be > 0 (got {0}).",
            ["rule.opening.offset_from_start_negative"] = "Offset_From_Start must be >= 0 (got {0}).",
            ["rule.slabopening.overlap"] = "Two openings overlap in the same slab area (Floor={0}, Area_Code={1}).",

            ["rule.wallopening.overlap"] = "Two openings overlap in the same parent wall.",
            ["rule.wallopening.parent_guid_missing"] = "Parent_Instance_ID '{0}' does not match any LayoutWall.",
            ["rule.wallopening.parent_no_match"] = "No parent Wall matches (Floor={0}, Start_Grid={1}, End_Grid={2}).",
            ["rule.wallopening.parent_ambiguous"] = "Ambiguous parent: {0} Wall candidates match. Set Parent_Instance_ID explicitly.",

            ["rule.pile.floor_empty"] = "Floor is empty. Expected '{0}'.",
            ["rule.pile.floor_gl_deprecated"] = "Floor='GL' is no longer accepted in v5.0.1. Use '{0}'.",
            ["rule.pile.floor_invalid"] = "Floor '{0}' does not exist in Levels. Expected '{1}'.",
            ["rule.pile.floor_unusual"] = "Floor '{0}' is unusual for piles. Most projects expect '{1}' (lowest level).",

            ["rule.wallload.not_specified"] = "Wall_Load_ID is not specified. Wall self-weight (from WallCatalog) will be used; no finishing/cladding load is added.",
            ["rule.wallload.not_found"] = "Wall_Load_ID '{0}' does not exist in Catalog_WallLoad.",

            ["rule.slab_on_beam.no_slab"] = "Slab_On_Beam=true is set, but this floor has no Layout_Slab or Layout_CantileverSlab. The flag has no effect. Consider clearing the flag if no slabs are intended on this level.",
            ["rule.slab_on_beam.type_id_empty"] = "Slab Type_ID is empty on Floor='{0}'. Slab_On_Beam=true requires a valid Catalog_Slab reference to compute thickness.",
            ["rule.slab_on_beam.catalog_missing"] = "Slab Type_ID='{0}' on Floor='{1}' is not found in Catalog_Slab. Slab_On_Beam=true cannot resolve the thickness for Physical mode export.",
            ["rule.slab_on_beam.thickness_invalid"] = "Catalog_Slab '{0}' (referenced on Floor='{1}') has invalid Thickness={2:F0}mm. Slab_On_Beam=true requires positive thickness (set Section_Profile_RC_Start to a numeric value, e.g., '150').",

            ["rule.justification.invalid"] = "Invalid Justification value '{0}' on {1}. Allowed: Top / Center / Bottom.",

            ["rule.design_phase.invalid"] = "Invalid Design_Phase value '{0}' in Building_Metadata. Allowed: SchematicDesign / AnalysisIteration / Converged / PhysicalDetailing.",

            // ---------- I/O (file/format/dialog messages) ----------
            ["io.json.root_null"] = "Failed to deserialize JSON: root is null",
            ["io.json.invalid_format"] = "Invalid JSON format: {0}",
            ["io.json.read_failed"] = "Failed to read JSON file: {0}",
            ["io.json.write_failed"] = "Failed to write JSON file: {0}",
            ["io.json.validation_failed"] = "Failed to validate JSON: {0}",
            ["io.json.newer_schema"] = "[V-10] This file declares schema version {0}, which is newer than this DalviZo supports ({1}). Unknown fields are ignored — the model may be silently degraded. Please update DalviZo.",

            ["io.csv.read_data_failed"] = "Failed to read CSV data: {0}",
            ["io.csv.write_data_failed"] = "Failed to write CSV data: {0}",
            ["io.csv.read_file_failed"] = "Failed to read CSV file: {0}",
            ["io.csv.write_file_failed"] = "Failed to write CSV file: {0}",
            ["io.csv.read_named_failed"] = "Failed to read {0}: {1}",

            ["io.excel.path_empty"] = "File path is empty",
            ["io.excel.file_not_found"] = "File not found: {0}",
            ["io.excel.load_failed"] = "Failed to load Excel file. Please check:\n1. File is not corrupted\n2. File format is valid (.xlsx)\n3. All required sheets exist\n\nFile: {0}\nError: {1}",
            ["io.excel.load_locked"] = "Failed to load Excel file after {0} attempts.\nThe file may be locked by another application (e.g., Excel).\nPlease close the file and try again.\n\nFile: {1}\nLast error: {2}",
            ["io.excel.save_failed"] = "Failed to save Excel file. Please check:\n1. File is not corrupted\n2. You have write permissions\n3. Disk space is available\n\nFile: {0}\nError: {1}",
            ["io.excel.save_locked"] = "Failed to save Excel file after {0} attempts.\nThe file may be locked by another application (e.g., Excel).\nPlease close the file and try again.\n\nFile: {1}\nLast error: {2}",
            ["io.excel.template_not_found"] = "Template resource not found: {0}\nAvailable resources:\n{1}",
            ["io.excel.template_create_failed"] = "Failed to create new Excel file from template.\nFile: {0}\nUnit System: {1}\nError: {2}",
            ["io.excel.grids_missing_column"] = "Grids sheet must have either 'Span' column (V1.0.1+) or 'Distance' column (V1.0.0).",

            ["io.stbridge.read_failed"] = "Failed to read ST-Bridge XML: {0}",
            ["io.stbridge.axis_angle_unsupported"] = "STBridge: diagonal axis (angle={0}deg) is not supported. Only angle=0 (Y-axis group) and angle=270 (X-axis group) are accepted.",
        };

        // ---------------------------------------------------------------
        // Japanese
        // ---------------------------------------------------------------
        static readonly Dictionary<string, string> _ja = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            // ---------- ビジネスルール (関係性・意味的チェック) ----------
            ["rule.tertiary.parent_guid_missing"] = "Parent_Instance_ID '{0}' に一致する LayoutSecondaryBeam がありません。",
            ["rule.tertiary.parent_no_match"] = "親 SecondaryBeam が見つかりません (Floor={0}, Area={1}, Direction={2})。",
            ["rule.tertiary.parent_ambiguous"] = "親候補が曖昧です: {0} 件の SecondaryBeam が一致 (Floor={1}, Area={2}, Direction={3}, Span_Index={4})。",
            ["rule.tertiary.span_index_out_of_range"] = "Parent_Span_Index {0} が親 SecondaryBeam[{2}] の範囲 [1..{1}] を超えています。",

            ["rule.foundation.floor_empty"] = "Floor が空です。最下層の Level 名 (例: 'B1F' または '1F') を指定してください。",
            ["rule.foundation.floor_gl_deprecated"] = "Floor='GL' は v5.0.1 以降サポートされません。最下層の Level 名 (地下があれば 'B1F'、なければ '1F') を使用してください。",
            ["rule.foundation.floor_invalid"] = "Floor '{0}' に一致する Level がありません。利用可能: [{1}]",

            ["rule.mainbeam.multi_bay_y"] = "複数スパンを跨ぐ大梁 (Y 方向): '{0}' → '{1}' は {2} スパンを跨いでいます。SecondaryBeam の Area_Code 互換性のため、1 スパン梁を推奨します。",
            ["rule.mainbeam.multi_bay_x"] = "複数スパンを跨ぐ大梁 (X 方向): '{0}' → '{1}' は {2} スパンを跨いでいます。SecondaryBeam の Area_Code 互換性のため、1 スパン梁を推奨します。",

            // Area_Code / void-cell 整合性
            ["rule.void.support_missing"] = "[V-VOID-1] 床区画 '{0}'（Floor={1}）の外周辺 {2} に有効な大梁・壁がありません。void または不在の梁はスラブ・小梁区画の支持材になりません。",
            ["rule.void.residual_beam"] = "[V-VOID-2] 大梁 '{0}' → '{1}'（Floor={2}）の両側セルがいずれも明示 void です。意図を確認してください（渡り廊下等は正当。不要であれば梁も void 化を検討）。",
            ["rule.void.orphan_column"] = "[V-VOID-3] 柱 '{0}'（Floor={1}）に取り付く梁・壁・ブレース・支持基礎がなく、隣接セルにも床区画がありません。孤立柱の意図を確認してください。",
            ["rule.void.floating_column"] = "[V-VOID-4] 柱 '{0}'（Floor={1}）の直下階（{2}）の柱が明示 void で、この階に支持大梁もありません。支持経路が途切れています（空中柱）。",

            // 平面オフセット整合
            ["rule.offset.exceeds_half_span"] = "[V-OFF-1] {0}={1} が通り '{3}' の隣接最小スパンの 1/2（上限 ±{2}）以上です。部材が隣区画に食い込み Area_Code 解決と矛盾します。補助通り芯の追加を検討してください。",
            ["rule.offset.exceeds_recommended"] = "[V-OFF-2] {0}={1} が推奨上限（±{2}）を超えています。大きな平面オフセットは外周調整に限定してください。",
            ["rule.offset.internal_member"] = "[V-OFF-3] 内部部材 '{0}'（Floor={1}）に平面オフセットが指定されています。注意: 解析モデル (S02) の節点は通り芯上に留まるため、Analytical と Physical の位置が乖離します。",

            // Grid_Nodes 整合 V-N* / 品質 V-Q*
            ["rule.gridnode.order_violation"] = "[V-N1] 通り '{0}' 上で交点 '{1}' と '{2}' の実座標が逆転しています（間隔 {3}mm ≤ 0）。交点移動でラベル順序を入れ替えることはできません — Area_Code の正規化や大梁 1 ベイ規約はラベル順序に依存しています。",
            ["rule.gridnode.nonconvex_bay"] = "[V-N2] ベイ {0} の実 4 隅が狭義凸ではありません。オフセットを修正するか、このベイを参照する床区画を分割・削除してください。",
            ["rule.gridnode.edge_not_straight"] = "[V-N3] 多ベイ区画の境界辺 {0}: 中間交点 '{1}' が両端を結ぶ直線から {2}mm 外れています（許容 ±1mm）。区画をベイ単位に分割するか、オフセットを直線上に揃えてください（小梁の支持線が折れると端部節点が分裂します）。",
            ["rule.gridnode.dangling_label"] = "[V-N4] Grid_Nodes が存在しない通り '{0}' を参照しています。",
            ["rule.gridnode.duplicate_node"] = "[V-N5] 交点 '{0}' への Grid_Nodes エントリが重複しています。",
            ["rule.gridnode.invalid_number"] = "[V-N6] 交点 '{0}' のオフセットが数値として不正です（NaN / Infinity）。",
            ["rule.gridnode.offset_exceeds_axis"] = "[V-N6] 交点 '{0}': {1}={2} が軸全長（{3}）を超えています。単位・桁を確認してください。",
            ["rule.gridnode.near_nodes"] = "[V-N7] 交点 '{0}' と '{1}' の移動後の距離が {2}mm しかありません（100mm 未満・計 {3} 組）。解析エクスポートの節点統合（1mm 量子化）で意図せず結合される恐れがあります。",
            ["rule.gridnode.uniform_axis"] = "[V-N8] 通り '{0}' の全交点に同一のオフセットが指定されています。通り全体の平行移動は Grid_Nodes ではなく Span で表現してください（同一の移動意図を二重に書かない）。",
            ["rule.gridnode.zero_row"] = "[V-N9] 交点 '{0}' のオフセットが (0, 0) です。零行の記録は不要です（疎記録 — Writer は出力しません）。",
            ["rule.gridnode.q_min_angle"] = "[V-Q1] 区画 {0} が大きく歪んでいます（最小内角 {1}°）。通り芯の追加か移動量の見直しを検討してください。",
            ["rule.gridnode.q_support_angle"] = "[V-Q2] 区画 {0} の小梁が支持大梁と浅い角度（最小 {1}°）で取り付きます。通り芯の追加か移動量の見直しを検討してください。",
            ["rule.gridnode.q_strip_ratio"] = "[V-Q3] 区画 {0} の分割スラブの幅が不均等です（支持辺長比 {1}）。通り芯の追加か移動量の見直しを検討してください。",

            ["rule.matfoundation.multi_bay"] = "[V-MF-1] マット基礎 '{0}'（Floor={1}）が複数ベイ（{2}×{3}）をまたいでいます。マット基礎は 1 ベイ単位で配置してください（解析モデル連携の制約）。",

            ["rule.beamlineload.range_start_negative"] = "Range_Start は 0 以上である必要があります (現在: {0})。",
            ["rule.beamlineload.range_end_zero"] = "Range_End は 0 より大きい必要があります (現在: {0})。v5.0.1 では梁長の明示指定が必要で、0 → 梁長への自動補完は廃止されました。",
            ["rule.beamlineload.range_end_less_than_start"] = "Range_End ({0}) は Range_Start ({1}) より大きい必要があります。",

            ["rule.beamload.loadid_empty"] = "Load_ID が空です。",
            ["rule.beamload.pointload_not_found"] = "Load_ID '{0}' は Catalog_PointLoad に存在しません。",
            ["rule.beamload.lineload_not_found"] = "Load_ID '{0}' は Catalog_LineLoad に存在しません。",
            ["rule.beamload.no_main_beam"] = "親 MainBeam が見つかりません (Floor={0}, {1}->{2})。",
            ["rule.beamload.no_sec_beam"] = "親 SecondaryBeam が見つかりません (Floor={0}, 通り芯 {1}/{2} 付近)。",
            ["rule.beamload.span_index_out_of_range"] = "Parent_Span_Index {0} が範囲 [1..{1}] を超えています。",
            ["rule.beamload.span_index_required_sec"] = "Parent_Member_Type='SecondaryBeam' の場合は Parent_Span_Index が必須です。",
            ["rule.beamload.no_cantilever_beam"] = "親 CantileverBeam が見つかりません (Floor={0}, Base_Grid={1})。Start_Grid に CantileverBeam の Base_Grid 値を設定してください。",
            ["rule.beamload.no_tertiary_beam"] = "親 TertiaryBeam が見つかりません (Floor={0})。",
            ["rule.beamload.span_index_required_tertiary"] = "Parent_Member_Type='TertiaryBeam' の場合は Parent_Span_Index が必須です。",
            ["rule.beamload.unknown_parent_type"] = "Parent_Member_Type '{0}' は不明な値です。期待値: MainBeam / SecondaryBeam / CantileverBeam / TertiaryBeam。",

            ["rule.slabopening.no_parent_area"] = "親となるスラブ領域が見つかりません (Floor={0}, Area_Code={1})。Area_Code は Layout_Slab または Layout_SecondaryBeam のいずれかと一致する必要があります。",
            ["rule.opening.width_invalid"] = "Width は 0 より大きい必要があります (現在: {0})。",
            ["rule.opening.depth_invalid"] = "Depth は 0 より大きい必要があります (現在: {0})。",
            ["rule.opening.height_invalid"] = "Height は 0 より大きい必要があります (現在: {0})。",
            ["rule.opening.offset_from_start_negative"] = "Offset_From_Start は 0 以上である必要があります (現在: {0})。",
            ["rule.slabopening.overlap"] = "同一スラブ領域内で開口が重複しています (Floor={0}, Area_Code={1})。",

            ["rule.wallopening.overlap"] = "同一の親壁内で開口が重複しています。",
            ["rule.wallopening.parent_guid_missing"] = "Parent_Instance_ID '{0}' に一致する LayoutWall がありません。",
            ["rule.wallopening.parent_no_match"] = "親 Wall が見つかりません (Floor={0}, Start_Grid={1}, End_Grid={2})。",
            ["rule.wallopening.parent_ambiguous"] = "親候補が曖昧です: {0} 件の Wall が一致。Parent_Instance_ID を明示してください。",

            ["rule.pile.floor_empty"] = "Floor が空です。期待値: '{0}'。",
            ["rule.pile.floor_gl_deprecated"] = "Floor='GL' は v5.0.1 以降サポートされません。'{0}' を使用してください。",
            ["rule.pile.floor_invalid"] = "Floor '{0}' は Levels に存在しません。期待値: '{1}'。",
            ["rule.pile.floor_unusual"] = "Floor '{0}' は杭の配置階としては一般的ではありません。多くの場合 '{1}' (最下階) を使用します。",

            ["rule.wallload.not_specified"] = "Wall_Load_ID が指定されていません。WallCatalog の自重のみが使用され、仕上げ・外装の荷重は加算されません。",
            ["rule.wallload.not_found"] = "Wall_Load_ID '{0}' は Catalog_WallLoad に存在しません。",

            ["rule.slab_on_beam.no_slab"] = "Slab_On_Beam=true が設定されていますが、この階に Layout_Slab / Layout_CantileverSlab がありません。フラグが効果を持ちません。スラブを配置しない階ならフラグを外してください。",
            ["rule.slab_on_beam.type_id_empty"] = "Floor='{0}' のスラブで Type_ID が空です。Slab_On_Beam=true は Catalog_Slab 参照によるスラブ厚解決が必須です。",
            ["rule.slab_on_beam.catalog_missing"] = "Floor='{1}' のスラブ Type_ID='{0}' が Catalog_Slab に存在しません。Slab_On_Beam=true で Physical mode 出力時にスラブ厚を解決できません。",
            ["rule.slab_on_beam.thickness_invalid"] = "Catalog_Slab '{0}' (Floor='{1}' で参照) の Thickness={2:F0}mm が無効です。Slab_On_Beam=true には正の厚みが必要です (Section_Profile_RC_Start に数値、例: '150' を指定してください)。",

            ["rule.justification.invalid"] = "{1} の Justification 値 '{0}' が無効です。許容値: Top / Center / Bottom。",

            ["rule.design_phase.invalid"] = "Building_Metadata.Design_Phase の値 '{0}' が無効です。許容値: SchematicDesign / AnalysisIteration / Converged / PhysicalDetailing。",

            // ---------- I/O (ファイル/形式/対話メッセージ) ----------
            ["io.json.root_null"] = "JSON のデシリアライズに失敗しました: ルートが null です。",
            ["io.json.invalid_format"] = "JSON の形式が不正です: {0}",
            ["io.json.read_failed"] = "JSON ファイルの読み込みに失敗しました: {0}",
            ["io.json.write_failed"] = "JSON ファイルの書き出しに失敗しました: {0}",
            ["io.json.validation_failed"] = "JSON の検証に失敗しました: {0}",
            ["io.json.newer_schema"] = "[V-10] このファイルのスキーマ版 {0} は、この DalviZo が対応する版 ({1}) より新しいものです。未知のフィールドは無視されるため、モデルが黙って劣化読込される恐れがあります。DalviZo を更新してください。",

            ["io.csv.read_data_failed"] = "CSV データの読み込みに失敗しました: {0}",
            ["io.csv.write_data_failed"] = "CSV データの書き出しに失敗しました: {0}",
            ["io.csv.read_file_failed"] = "CSV ファイルの読み込みに失敗しました: {0}",
            ["io.csv.write_file_failed"] = "CSV ファイルの書き出しに失敗しました: {0}",
            ["io.csv.read_named_failed"] = "{0} の読み込みに失敗しました: {1}",

            ["io.excel.path_empty"] = "ファイルパスが空です",
            ["io.excel.file_not_found"] = "ファイルが見つかりません: {0}",
            ["io.excel.load_failed"] = "Excel ファイルの読み込みに失敗しました。以下を確認してください:\n1. ファイルが破損していない\n2. ファイル形式が正しい (.xlsx)\n3. 必要なシートがすべて存在する\n\nファイル: {0}\nエラー: {1}",
            ["io.excel.load_locked"] = "Excel ファイルの読み込みに {0} 回失敗しました。\n他のアプリケーション (Excel 等) でファイルがロックされている可能性があります。\nファイルを閉じてから再試行してください。\n\nファイル: {1}\n直近のエラー: {2}",
            ["io.excel.save_failed"] = "Excel ファイルの保存に失敗しました。以下を確認してください:\n1. ファイルが破損していない\n2. 書き込み権限がある\n3. ディスク空き容量がある\n\nファイル: {0}\nエラー: {1}",
            ["io.excel.save_locked"] = "Excel ファイルの保存に {0} 回失敗しました。\n他のアプリケーション (Excel 等) でファイルがロックされている可能性があります。\nファイルを閉じてから再試行してください。\n\nファイル: {1}\n直近のエラー: {2}",
            ["io.excel.template_not_found"] = "テンプレートリソースが見つかりません: {0}\n利用可能なリソース:\n{1}",
            ["io.excel.template_create_failed"] = "テンプレートからの Excel ファイル作成に失敗しました。\nファイル: {0}\n単位系: {1}\nエラー: {2}",
            ["io.excel.grids_missing_column"] = "Grids シートには 'Span' 列 (V1.0.1 以降) または 'Distance' 列 (V1.0.0) のいずれかが必要です。",

            ["io.stbridge.read_failed"] = "ST-Bridge XML の読み込みに失敗しました: {0}",
            ["io.stbridge.axis_angle_unsupported"] = "STBridge: 斜め軸 (angle={0}°) はサポートされていません。angle=0 (Y 軸群) または angle=270 (X 軸群) のみ対応しています。",
        };
    }
}
