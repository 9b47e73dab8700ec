/*
 * Builds an in-memory list of standard steel sections from an embedded text table and computes
 * their section properties from the dimensions written in each profile name. The static
 * constructor parses every data line once through ParseSection. FindMinForBeam and
 * FindMinForColumn select from that list, while GetOrParse computes any well-formed profile string
 * on demand and caches it under a lock. All paths share TryConvertCategory for shape strings and
 * NormalizeProfile for profile text, so the regexes only ever see lowercase, space-free text with
 * a plain x separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalviZo.Core
{
    /// <summary>
    /// JIS G 3192（H形鋼）、JIS G 3466（角形鋼管）、JIS G 3444（円形鋼管）の
    /// 規定断面をリポジトリに埋め込みの静的データとして保持し、断面性能を計算する。
    /// HTTPアクセスなし・外部ファイルI/Oなし。
    /// </summary>
    public static class JisSteelDatabase
    {
        #region 内蔵データ文字列（NuGet/外部依存性不要）

        /// <summary>
        /// Each data line has the form "shape,profile", and blank lines and lines starting with #
        /// are skipped. The shape token must be one that TryConvertCategory accepts, and the
        /// profile must match the regex for that shape. Otherwise the line is dropped without an
        /// error.
        /// </summary>
        private const string _embeddedData =
            "\n" +
            "# ============================================================\n" +
            "# H形鋼 JIS G 3192 --- 細幅系（Narrow Flange）20断面\n" +
            "# ============================================================\n" +
            "H,H-100x50x5x7\n" +
            "H,H-125x60x6x8\n" +
            "H,H-150x75x5x7\n" +
            "H,H-175x90x5x8\n" +
            "H,H-198x99x4.5x7\n" +
            "H,H-200x100x5.5x8\n" +
            "H,H-248x124x5x8\n" +
            "H,H-250x125x6x9\n" +
            "H,H-298x149x5.5x8\n" +
            "H,H-300x150x6.5x9\n" +
            "H,H-346x174x6x9\n" +
            "H,H-350x175x7x11\n" +
            "H,H-396x199x7x11\n" +
            "H,H-400x200x8x13\n" +
            "H,H-446x199x8x12\n" +
            "H,H-450x200x9x14\n" +
            "H,H-496x199x9x14\n" +
            "H,H-500x200x10x16\n" +
            "H,H-596x199x10x15\n" +
            "H,H-600x200x11x17\n" +
            "# ============================================================\n" +
            "# H形鋼 JIS G 3192 --- 中幅系（Medium Flange）14断面\n" +
            "# ============================================================\n" +
            "H,H-244x175x7x11\n" +
            "H,H-294x200x8x12\n" +
            "H,H-340x250x9x14\n" +
            "H,H-390x300x10x16\n" +
            "H,H-440x300x11x18\n" +
            "H,H-488x300x11x18\n" +
            "H,H-588x300x12x20\n" +
            "H,H-594x302x14x23\n" +
            "H,H-692x300x13x20\n" +
            "H,H-700x300x13x24\n" +
            "H,H-792x300x14x22\n" +
            "H,H-800x300x14x26\n" +
            "H,H-900x300x16x28\n" +
            "H,H-1000x300x19x36\n" +
            "# ============================================================\n" +
            "# H形鋼 JIS G 3192 --- 広幅系・正方形系（Wide Flange / Square）9断面\n" +
            "# ============================================================\n" +
            "H,H-100x100x6x8\n" +
            "H,H-125x125x6.5x9\n" +
            "H,H-150x150x7x10\n" +
            "H,H-175x175x7.5x11\n" +
            "H,H-200x200x8x12\n" +
            "H,H-250x250x9x14\n" +
            "H,H-300x300x10x15\n" +
            "H,H-350x350x12x19\n" +
            "H,H-400x400x13x21\n" +
            "# ============================================================\n" +
            "# 角形鋼管 JIS G 3466（STKR）/ BCP295・BCP325 / BCR295\n" +
            "# ============================================================\n" +
            "# --- 小断面（主に間柱・ブレース用）9断面 ---\n" +
            "BOX,BOX-75x75x3.2\n" +
            "BOX,BOX-100x100x3.2\n" +
            "BOX,BOX-100x100x4.5\n" +
            "BOX,BOX-125x125x4.5\n" +
            "BOX,BOX-125x125x6\n" +
            "BOX,BOX-150x150x4.5\n" +
            "BOX,BOX-150x150x6\n" +
            "BOX,BOX-175x175x6\n" +
            "BOX,BOX-175x175x9\n" +
            "# --- 中断面（梁・柱）17断面 ---\n" +
            "BOX,BOX-200x200x6\n" +
            "BOX,BOX-200x200x9\n" +
            "BOX,BOX-200x200x12\n" +
            "BOX,BOX-250x250x6\n" +
            "BOX,BOX-250x250x9\n" +
            "BOX,BOX-250x250x12\n" +
            "BOX,BOX-300x300x6\n" +
            "BOX,BOX-300x300x9\n" +
            "BOX,BOX-300x300x12\n" +
            "BOX,BOX-300x300x16\n" +
            "BOX,BOX-350x350x9\n" +
            "BOX,BOX-350x350x12\n" +
            "BOX,BOX-350x350x16\n" +
            "BOX,BOX-400x400x9\n" +
            "BOX,BOX-400x400x12\n" +
            "BOX,BOX-400x400x16\n" +
            "BOX,BOX-400x400x19\n" +
            "# --- 大断面（柱・大スパン）15断面 ---\n" +
            "BOX,BOX-450x450x12\n" +
            "BOX,BOX-450x450x16\n" +
            "BOX,BOX-450x450x19\n" +
            "BOX,BOX-500x500x12\n" +
            "BOX,BOX-500x500x16\n" +
            "BOX,BOX-500x500x19\n" +
            "BOX,BOX-550x550x16\n" +
            "BOX,BOX-550x550x19\n" +
            "BOX,BOX-550x550x22\n" +
            "BOX,BOX-600x600x16\n" +
            "BOX,BOX-600x600x19\n" +
            "BOX,BOX-600x600x22\n" +
            "BOX,BOX-650x650x22\n" +
            "BOX,BOX-700x700x22\n" +
            "BOX,BOX-700x700x25\n" +
            "# ============================================================\n" +
            "# 円形鋼管 JIS G 3444（STK）/ JIS G 3475（STKN）\n" +
            "# ============================================================\n" +
            "# --- 小径（主に間柱・ブレース・手摺り）10断面 ---\n" +
            "PIPE,P-34.0x2.3\n" +
            "PIPE,P-42.7x2.3\n" +
            "PIPE,P-48.6x2.3\n" +
            "PIPE,P-48.6x3.5\n" +
            "PIPE,P-60.5x2.3\n" +
            "PIPE,P-60.5x3.5\n" +
            "PIPE,P-76.3x3.2\n" +
            "PIPE,P-76.3x4.5\n" +
            "PIPE,P-89.1x3.2\n" +
            "PIPE,P-89.1x4.5\n" +
            "# --- 中径（梁・ブレース・柱）16断面 ---\n" +
            "PIPE,P-101.6x3.2\n" +
            "PIPE,P-101.6x4.5\n" +
            "PIPE,P-114.3x3.5\n" +
            "PIPE,P-114.3x4.5\n" +
            "PIPE,P-114.3x6.0\n" +
            "PIPE,P-139.8x4.0\n" +
            "PIPE,P-139.8x5.0\n" +
            "PIPE,P-139.8x6.0\n" +
            "PIPE,P-165.2x5.0\n" +
            "PIPE,P-165.2x6.0\n" +
            "PIPE,P-190.7x5.3\n" +
            "PIPE,P-190.7x6.0\n" +
            "PIPE,P-190.7x9.0\n" +
            "PIPE,P-216.3x5.8\n" +
            "PIPE,P-216.3x8.0\n" +
            "PIPE,P-216.3x9.0\n" +
            "# --- 大径（柱・大スパン構造）16断面 ---\n" +
            "PIPE,P-267.4x6.0\n" +
            "PIPE,P-267.4x9.0\n" +
            "PIPE,P-318.5x6.9\n" +
            "PIPE,P-318.5x9.0\n" +
            "PIPE,P-318.5x12.0\n" +
            "PIPE,P-355.6x7.9\n" +
            "PIPE,P-355.6x9.0\n" +
            "PIPE,P-355.6x12.0\n" +
            "PIPE,P-406.4x9.0\n" +
            "PIPE,P-406.4x12.0\n" +
            "PIPE,P-457.2x9.0\n" +
            "PIPE,P-457.2x12.0\n" +
            "PIPE,P-508.0x9.0\n" +
            "PIPE,P-508.0x12.0\n" +
            "PIPE,P-558.8x12.0\n" +
            "PIPE,P-609.6x12.0\n";

        #endregion
        #region 静的辞書・正規表現

        /// <summary>
        /// Matches four numbers, H x B x tw x tf, with an optional prefix ending in a hyphen such
        /// as "h-". The x is lowercase, so only text already converted by NormalizeProfile matches.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _regexH = new System.Text.RegularExpressions.Regex(
            @"^(?:[^-]+-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches the three-number tube form H x B x t. Because of the anchors, a four-number
        /// string does not match here.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _regexBox3 = new System.Text.RegularExpressions.Regex(
            @"^(?:[^-]+-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches two numbers; square tubes (H x t) and pipes (D x t) share this pattern.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _regexBox2 = new System.Text.RegularExpressions.Regex(
            @"^(?:[^-]+-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Filled once by the static constructor and never changed afterwards, so the finder
        /// methods read it without locking. OrderBy is stable, so sections with equal sort keys
        /// keep their order from the embedded data.
        /// </summary>
        private static readonly List<JisSteelSection> _builtinSections;

        /// <summary>
        /// The key is the shape category plus the normalized profile, so the same string requested
        /// under different shape types is cached separately.
        /// </summary>
        private static readonly Dictionary<string, JisSteelSection> _cache = new Dictionary<string, JisSteelSection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards every read and write of _cache; parsing itself happens outside the lock.
        /// </summary>
        private static readonly object _cacheLock = new object();

        /// <summary>
        /// Runs before the first use of any member. A line with the wrong number of commas, an
        /// unknown shape token or a profile that fails its regex is skipped silently, so a bad data
        /// line shrinks the list instead of failing.
        /// </summary>
        static JisSteelDatabase()
        {
            _builtinSections = new List<JisSteelSection>();
            var lines = _embeddedData.Split('\n');
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                var parts = line.Split(',');
                if (parts.Length != 2) continue;
                var shapeStr = parts[0].Trim();
                var profileStr = parts[1].Trim();
                var sec = ParseSection(profileStr, shapeStr);
                if (sec != null) _builtinSections.Add(sec);
            }
        }

        #endregion

        #region 公開メソッド

        /// <summary>
        /// 断面名（「H-100x50x5x7」など、接頭辞は省略可）より JisSteelSection を返す。
        /// キャッシュ → 動的計算の順で処理する。
        /// </summary>
        public static JisSteelSection GetOrParse(string profileStr, string shapeTypeS)
        {
            // Blank inputs return null rather than throwing, and so does an unknown shape string.
            if (string.IsNullOrWhiteSpace(profileStr) || string.IsNullOrWhiteSpace(shapeTypeS)) return null;

            // 断面種別と正規化した断面名をキャッシュキーにする（空白除去・小文字化）
            if (!TryConvertCategory(shapeTypeS, out var cacheCat)) return null;
            // The key joins the category's enum name with the normalized profile, for example
            // "HSection:h-100x50x5x7". "H" and "I" map to the same category, so they share
            // entries.
            string cacheKey = cacheCat + ":" + NormalizeProfile(profileStr);

            // The lock is released before parsing. Two callers missing the same key may both parse
            // it, and both results come from the same dimensions.
            lock (_cacheLock)
            {
                if (_cache.TryGetValue(cacheKey, out var cached))
                    return cached;
            }

            // 動的計算（ParseSection 内で正規化されるため元の文字列を渡す）
            var parsed = ParseSection(profileStr.Trim(), shapeTypeS);
            // _builtinSections is not consulted, so any well-formed profile is accepted whether it
            // is listed or not. Strings that fail their regex are never cached and are parsed
            // again on each call.
            if (parsed == null) return null;

            lock (_cacheLock)
            {
                // The indexer replaces an entry that a concurrent caller already added, where Add
                // would throw.
                _cache[cacheKey] = parsed;
            }
            return parsed;
        }

        /// <summary>
        /// 梁用：必要高さ以上で最も低い内蔵断面を返す。該当がなければ最も高い断面、候補がなければ null を返す。
        /// </summary>
        /// <param name="requiredDepth_mm">必要な最小断面高さ (mm)</param>
        /// <param name="shapeTypeS">"H"/"BOX"/"PIPE"（shapeType 側 文字列キー）</param>
        /// <param name="extraFilter">追加の絞り込み条件（null なら無条件）</param>
        public static JisSteelSection FindMinForBeam(double requiredDepth_mm, string shapeTypeS, Func<JisSteelSection, bool> extraFilter = null)
        {
            if (!TryConvertCategory(shapeTypeS, out var cat)) return null;

            // Candidates are sorted by height, lowest first, and equal heights keep their data
            // order.
            var filtered = _builtinSections
                .Where(s => s.Category == cat)
                .Where(s => extraFilter == null || extraFilter(s))
                .OrderBy(s => s.H)
                .ToList();

            if (filtered.Count == 0) return null;

            // Example: with 260 and "H" and no filter, heights up to 250 are passed over and
            // H-294x200x8x12 is returned, as the first height of at least 260.
            var result = filtered.FirstOrDefault(s => s.H >= requiredDepth_mm);
            // When no candidate is tall enough, the tallest is returned, for example
            // H-1000x300x19x36 for 1200. Callers must compare H with the request to know whether
            // it was met.
            return result ?? filtered.Last();
        }

        /// <summary>
        /// 柱用：必要断面積・必要断面二次モーメント・細長比の条件を満たす最小断面積の内蔵断面を返す。
        /// 該当がなければ最大断面積の断面、候補がなければ null を返す。
        /// </summary>
        public static JisSteelSection FindMinForColumn(double requiredIx_mm4, double requiredA_mm2, double maxSlenderness, double storyHeight_mm, string shapeTypeS, Func<JisSteelSection, bool> extraFilter = null)
        {
            if (!TryConvertCategory(shapeTypeS, out var cat)) return null;

            // Candidates are sorted by area, so the first match is also the lightest, because
            // WeightPerM is proportional to A.
            var filtered = _builtinSections
                .Where(s => s.Category == cat)
                .Where(s => extraFilter == null || extraFilter(s))
                .OrderBy(s => s.A)
                .ToList();

            if (filtered.Count == 0) return null;

            // All three conditions must hold. Slenderness is storyHeight_mm / iy and uses only the
            // iy radius; for pipes ix equals iy. Example: a storyHeight_mm of 3500 with iy = 50
            // gives 70, which passes when maxSlenderness is 70 or more. When iy is not positive,
            // the slenderness test is skipped.
            var result = filtered.FirstOrDefault(s =>
                s.A >= requiredA_mm2 &&
                s.Ix >= requiredIx_mm4 &&
                (s.iy > 0 ? (storyHeight_mm / s.iy) <= maxSlenderness : true));
            // Falls back to the candidate with the largest area, so callers must recheck A, Ix and
            // slenderness to know whether every requirement was met.
            return result ?? filtered.Last();
        }

        /// <summary>
        /// 断面種別（文字列）を SteelShapeCategory に変換する。
        /// 「H」「I」を H形鋼、「Box」「BOX」「box」「B」「b」「□」を角形鋼管、
        /// 「Pipe」「PIPE」「pipe」「P」「p」「〇」を円形鋼管に対応。
        /// </summary>
        public static bool TryConvertCategory(string shapeTypeS, out SteelShapeCategory category)
        {
            // Null becomes an empty string and falls to the default branch. Matching is exact
            // after trimming, so "Box" is accepted but "bOx" and "h" are not.
            string s = shapeTypeS?.Trim() ?? "";
            switch (s)
            {
                // --- H形鋼等価 ---
                case "H":
                case "I":
                    category = SteelShapeCategory.HSection;
                    return true;
                // --- 角形鋼管等価 ---
                case "Box":
                case "BOX":
                case "box":
                case "B":
                case "b":
                case "□":
                    category = SteelShapeCategory.BoxSection;
                    return true;
                // --- 円形鋼管等価 ---
                case "Pipe":
                case "PIPE":
                case "pipe":
                case "P":
                case "p":
                case "〇":
                    category = SteelShapeCategory.PipeSection;
                    return true;
                default:
                    // The out value must be assigned even on failure, so callers have to rely on
                    // the false return, not on this value.
                    category = SteelShapeCategory.HSection;
                    return false;
            }
        }

        #endregion

        #region 内部メソッド

        private static string NormalizeProfile(string profileStr)
        {
            if (profileStr == null) return null;
            // Maps "×" and uppercase X to x, removes every half-width space, then lowercases. For
            // example, "H-100 × 50X5x7" becomes "h-100x50x5x7".
            return profileStr.Trim().Replace("×", "x").Replace("X", "x").Replace(" ", "").ToLowerInvariant();
        }

        private static JisSteelSection ParseSection(string profileStr, string shapeTypeS)
        {
            // The category is checked again here because the static constructor calls this method
            // directly with raw data tokens.
            if (!TryConvertCategory(shapeTypeS, out var cat)) return null;

            string norm = NormalizeProfile(profileStr);

            switch (cat)
            {
                case SteelShapeCategory.HSection:
                    return ParseHSection(norm, cat);
                case SteelShapeCategory.BoxSection:
                    return ParseBoxSection(norm, cat);
                case SteelShapeCategory.PipeSection:
                    return ParsePipeSection(norm, cat);
                default:
                    return null;
            }
        }

        /// <summary>H×B×tw×tf（高さ×フランジ幅×ウェブ厚×フランジ厚）パーサー</summary>
        private static JisSteelSection ParseHSection(string profileStr, SteelShapeCategory category)
        {
            // The text is already normalized. A string with only two or three numbers does not
            // match, and null is returned.
            var m = _regexH.Match(profileStr);
            if (!m.Success) return null;

            // Example for h-100x50x5x7: A = 2*50*7 + (100-14)*5 = 1130 mm², Ix = (50*100³ -
            // 45*86³)/12 ≈ 1.78e6 mm⁴, and the weight is 1130 * 7.85e-3 ≈ 8.87 kg/m. The formulas
            // treat the section as three plain rectangles with no fillets.
            double H = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);   // 高さ
            double B = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);   // フランジ幅
            double tw = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);  // ウェブ厚
            double tf = double.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture);  // フランジ厚

            // 断面積
            double A = 2.0 * B * tf + (H - 2.0 * tf) * tw;

            // X軸断面二次モーメント（強軸）
            double Ix = (B * System.Math.Pow(H, 3) - (B - tw) * System.Math.Pow(H - 2.0 * tf, 3)) / 12.0;

            // Y軸断面二次モーメント（弱軸）
            double Iy = (2.0 * tf * System.Math.Pow(B, 3) + (H - 2.0 * tf) * System.Math.Pow(tw, 3)) / 12.0;

            // 断面係数（強軸）
            double Zx = Ix / (H / 2.0);

            // 断面係数（弱軸）
            double Zy = Iy / (B / 2.0);

            // 回転半径（強軸 / 弱軸）
            double ix = System.Math.Sqrt(Ix / A);
            // FindMinForColumn uses this value in its slenderness check.
            double iy = System.Math.Sqrt(Iy / A);

            // 単位重量 kg/m（鋼密度7850kg/m³）
            double weightPerM = A * 7.85e-3;

            // ProfileKey stores the normalized text, so the data line H-100x50x5x7 gets the key
            // "h-100x50x5x7". t stays 0 because H sections use tw and tf.
            return new JisSteelSection
            {
                ProfileKey = profileStr,
                Category = category,
                H = H,
                B = B,
                tw = tw,
                tf = tf,
                t = 0,
                A = A,
                Ix = Ix,
                Iy = Iy,
                Zx = Zx,
                Zy = Zy,
                ix = ix,
                iy = iy,
                WeightPerM = weightPerM
            };
        }

        /// <summary>角形鋼管 H×B×t（長方形）／ H×t（正方形）パーサー</summary>
        private static JisSteelSection ParseBoxSection(string profileStr, SteelShapeCategory category)
        {
            // 3値形式：H×B×t
            var m3 = _regexBox3.Match(profileStr);
            // Three numbers, as in box-200x100x9, are read as height, width and thickness. A
            // four-number string matches neither box regex and returns null.
            if (m3.Success)
            {
                double H = double.Parse(m3.Groups[1].Value, CultureInfo.InvariantCulture);
                double B = double.Parse(m3.Groups[2].Value, CultureInfo.InvariantCulture);
                double t = double.Parse(m3.Groups[3].Value, CultureInfo.InvariantCulture);
                return ComputeBox(profileStr, category, H, B, t);
            }

            // 2値（正方形）形式：H×t
            var m2 = _regexBox2.Match(profileStr);
            // Two numbers, as in box-200x9, mean a square tube, so height and width are both 200.
            if (m2.Success)
            {
                double H = double.Parse(m2.Groups[1].Value, CultureInfo.InvariantCulture);
                double t = double.Parse(m2.Groups[2].Value, CultureInfo.InvariantCulture);
                return ComputeBox(profileStr, category, H, H, t);  // 正方形
            }

            return null;
        }

        /// <summary>
        /// Treats the tube as a solid outer rectangle minus the hollow inner rectangle, with square
        /// corners. Example for box-100x100x3.2: A = 100*100 - 93.6*93.6 = 1239.04 mm².
        /// </summary>
        private static JisSteelSection ComputeBox(string profileStr, SteelShapeCategory category, double H, double B, double t)
        {
            double A = H * B - (H - 2.0 * t) * (B - 2.0 * t);
            // For Ix, H is cubed because bending is about the axis across the height; Iy swaps the
            // roles of H and B.
            double Ix = (B * System.Math.Pow(H, 3) - (B - 2.0 * t) * System.Math.Pow(H - 2.0 * t, 3)) / 12.0;
            double Iy = (H * System.Math.Pow(B, 3) - (H - 2.0 * t) * System.Math.Pow(B - 2.0 * t, 3)) / 12.0;
            double Zx = Ix / (H / 2.0);
            double Zy = Iy / (B / 2.0);
            double ix = System.Math.Sqrt(Ix / A);
            double iy = System.Math.Sqrt(Iy / A);
            // The factor 7.85e-3 converts mm² of area to kg per metre: 7850 kg/m³ is 7.85e-6
            // kg/mm³, times 1000 mm per metre.
            double weightPerM = A * 7.85e-3;

            return new JisSteelSection
            {
                ProfileKey = profileStr,
                Category = category,
                H = H,
                B = B,
                tw = 0, tf = 0,
                t = t,
                A = A, Ix = Ix, Iy = Iy, Zx = Zx, Zy = Zy,
                ix = ix, iy = iy,
                WeightPerM = weightPerM
            };
        }

        /// <summary>円形鋼管 D×t（外径 × 肉厚）パーサー</summary>
        private static JisSteelSection ParsePipeSection(string profileStr, SteelShapeCategory category)
        {
            // Pipes reuse the two-number regex, so p-34.0x2.3 gives D = 34.0 and t = 2.3.
            var m = _regexBox2.Match(profileStr);
            if (!m.Success) return null;

            double D = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);   // 外径
            double t = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);    // 肉厚

            double innerD = D - 2.0 * t;
            // Example for p-34.0x2.3: innerD = 29.4 and A = π/4 * (34.0² - 29.4²) ≈ 229.05 mm².
            double A = (System.Math.PI / 4.0) * (D * D - innerD * innerD);
            double Ix = (System.Math.PI / 64.0) * (System.Math.Pow(D, 4) - System.Math.Pow(innerD, 4));
            // 断面係数 Z = I / (D/2)
            double Za = Ix / (D / 2.0);
            // 回転半径 i = √(I/A)
            double iy = System.Math.Sqrt(Ix / A);
            double weightPerM = A * 7.85e-3;

            // A circle has the same inertia about every axis, so Iy, Zy and ix copy the single Ix,
            // Za and iy values. H and B both hold the outer diameter.
            return new JisSteelSection
            {
                ProfileKey = profileStr,
                Category = category,
                H = D,
                B = D,
                tw = 0, tf = 0,
                t = t,
                A = A, Ix = Ix, Iy = Ix,
                Zx = Za, Zy = Za,
                ix = iy, iy = iy,
                WeightPerM = weightPerM
            };
        }

        #endregion
    }
}
