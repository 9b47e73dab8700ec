/*
 * Chooses which section profile and shape type a catalog row uses and turns profile strings into
 * width and depth numbers. The per-member getters read the Start field that matches Member_Type,
 * with SRC reading the RC fields; walls and slabs always return the RC start profile. There are
 * two parsing routes. The string-based ParseWidth and ParseDepth recognise a prefix and pick a
 * position in the 'x'-split list. ParseWidthWithShapeType and ParseDepthWithShapeType build a
 * Core.SectionProfile instead, and fall back to the string route if that parser throws. On
 * unreadable input both routes return 0 instead of throwing, so callers must treat 0 as "no size".
 * The shapeType argument of ParseWidth and ParseDepth is never read.
 */
using System;
using System.Globalization;
using DalviZo.Data;

namespace DalviZo.Helpers
{
    /// <summary>
    /// Catalog Helper Class
    /// Handles ShapeType switching
    /// </summary>
    public static class MB_CatalogHelper
    {
        /// <summary>
        /// Maps the asterisk, capital X, multiplication sign and full-width asterisk and X to a
        /// lowercase 'x', so that every later Split('x') works. For example, "400X400" and
        /// "400*400" both become "400x400". Null or empty input is returned as is.
        /// </summary>
        private static string NormalizeProfileSeparators(string profile)
        {
            if (string.IsNullOrEmpty(profile))
            {
                return profile;
            }

            // The mapping is one character for one character, so the output is exactly as long as
            // the input.
            var sb = new System.Text.StringBuilder(profile.Length);
            foreach (char c in profile)
            {
                switch (c)
                {
                    case '*':
                    case 'X':
                    case '×':
                    case '＊':
                    case 'Ｘ':
                        sb.Append('x');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        #region Column
        /// <summary>
        /// Get section profile for column based on Member_Type
        /// </summary>
        public static string GetColumnSectionProfile(ColumnCatalog catalog)
        {
            // Matching on Member_Type is exact and case-sensitive. "s", a null type or any other
            // value throws ArgumentException instead of returning null.
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            return catalog.Member_Type switch
            {
                "S" => catalog.Section_Profile_S_Start,
                "RC" => catalog.Section_Profile_RC_Start,
                "SRC" => catalog.Section_Profile_RC_Start, // SRC uses RC section
                "W" => catalog.Section_Profile_W_Start,
                _ => throw new ArgumentException($"Unknown Member_Type: {catalog.Member_Type}")
            };
        }

        /// <summary>
        /// Get shape type for column based on Member_Type
        /// </summary>
        public static string GetColumnShapeType(ColumnCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Unlike GetColumnSectionProfile, an unknown or null Member_Type gives null here
            // instead of an exception, so callers may get a shape type of null for a row that the
            // profile getter would reject.
            return catalog.Member_Type switch
            {
                "S" => catalog.ShapeType_S,
                "RC" => catalog.ShapeType_RC,
                "SRC" => catalog.ShapeType_RC, // SRC uses RC shape
                "W" => catalog.ShapeType_W,
                _ => null
            };
        }
        #endregion

        #region Post
        /// <summary>
        /// Get section profile for post
        /// </summary>
        public static string GetPostSectionProfile(PostCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Same rules as the column getter: SRC reads the RC start profile, and any other type
            // throws.
            return catalog.Member_Type switch
            {
                "S" => catalog.Section_Profile_S_Start,
                "RC" => catalog.Section_Profile_RC_Start,
                "SRC" => catalog.Section_Profile_RC_Start, // SRC uses RC section
                "W" => catalog.Section_Profile_W_Start,
                _ => throw new ArgumentException($"Unknown Member_Type: {catalog.Member_Type}")
            };
        }

        /// <summary>
        /// Get shape type for post
        /// </summary>
        public static string GetPostShapeType(PostCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Returns null for an unknown Member_Type, matching GetColumnShapeType rather than the
            // throwing profile getter.
            return catalog.Member_Type switch
            {
                "S" => catalog.ShapeType_S,
                "RC" => catalog.ShapeType_RC,
                "SRC" => catalog.ShapeType_RC, // SRC uses RC shape
                "W" => catalog.ShapeType_W,
                _ => null
            };
        }
        #endregion

        #region MainBeam
        /// <summary>
        /// Get section profile for main beam based on Member_Type
        /// </summary>
        public static string GetMainBeamSectionProfile(MainBeamCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // The End profiles are never consulted; only the Start field for the member type is
            // returned.
            return catalog.Member_Type switch
            {
                "S" => catalog.Section_Profile_S_Start,
                "RC" => catalog.Section_Profile_RC_Start,
                "SRC" => catalog.Section_Profile_RC_Start, // SRC uses RC section
                "W" => catalog.Section_Profile_W_Start,
                _ => throw new ArgumentException($"Unknown Member_Type: {catalog.Member_Type}")
            };
        }
        #endregion

        #region SecondaryBeam
        /// <summary>
        /// Get section profile for secondary beam based on Member_Type
        /// </summary>
        public static string GetSecondaryBeamSectionProfile(SecondaryBeamCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Same mapping as the main-beam getter, including the exception for an unrecognised
            // Member_Type.
            return catalog.Member_Type switch
            {
                "S" => catalog.Section_Profile_S_Start,
                "RC" => catalog.Section_Profile_RC_Start,
                "SRC" => catalog.Section_Profile_RC_Start, // SRC uses RC section
                "W" => catalog.Section_Profile_W_Start,
                _ => throw new ArgumentException($"Unknown Member_Type: {catalog.Member_Type}")
            };
        }
        #endregion

        #region Brace
        /// <summary>
        /// Get section profile for brace based on Member_Type
        /// </summary>
        public static string GetBraceSectionProfile(BraceCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Picks the same fields as BraceCatalog.Section_Profile, but that property yields null
            // for an unknown Member_Type while this method throws.
            return catalog.Member_Type switch
            {
                "S" => catalog.Section_Profile_S_Start,
                "RC" => catalog.Section_Profile_RC_Start,
                "SRC" => catalog.Section_Profile_RC_Start, // SRC uses RC section
                "W" => catalog.Section_Profile_W_Start,
                _ => throw new ArgumentException($"Unknown Member_Type: {catalog.Member_Type}")
            };
        }
        #endregion

        #region Wall
        /// <summary>
        /// Get section profile for wall (RC only)
        /// </summary>
        public static string GetWallSectionProfile(WallCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Member_Type is not examined; a wall always gets its RC start profile, which may be
            // null.
            return catalog.Section_Profile_RC_Start;
        }
        #endregion

        #region Slab
        /// <summary>
        /// Get section profile for slab (RC thickness only)
        /// </summary>
        public static string GetSlabSectionProfile(SlabCatalog catalog)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));

            // Like walls, slabs ignore Member_Type and return the RC start profile.
            return catalog.Section_Profile_RC_Start;
        }
        #endregion

        #region Width/Depth Parsing
        /// <summary>
        /// Parse width from section profile
        /// Format examples:
        /// H-200x200x8x12 → 200 (flange width)
        /// Box-300x16 → 300 (square)
        /// Box-300x300x16 → 300 (box)
        /// Pipe-500x16 → 500 (pipe OD)
        /// C-180x75x7x10 → 75 (channel flange)
        /// L-90x90x7 → 90 (angle leg A)
        /// 450x800 → 450 (reinforced concrete width)
        /// </summary>
        public static double ParseWidth(string sectionProfile, string shapeType = null)
        {
            // Null, empty or whitespace-only profiles return 0 before any normalisation.
            if (string.IsNullOrWhiteSpace(sectionProfile))
                return 0;

            // Normalisation must run first; otherwise a profile such as "H-200X200" would split
            // into one part and fall through to later checks.
            sectionProfile = NormalizeProfileSeparators(sectionProfile);

            // Every number is read with TryParse, so this catch only guarantees that no exception
            // of any kind escapes; any failure gives 0.
            try
            {
                // H-形鋼: H-高x幅x...
                if (sectionProfile.StartsWith("H-", StringComparison.OrdinalIgnoreCase))
                {
                    // Trace for "H-200x200x8x12": the parts are 200, 200, 8 and 12, so parts[1] =
                    // 200 is the flange width. Invariant culture with AllowThousands reads "1,200"
                    // as 1200. If this parse fails, the code does not return; it falls through to
                    // the later branches.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double width))
                        return width; // Flange width
                }

                // □ シリーズ (角形鋼管): □ は 文字列で "Box-"
                if (sectionProfile.StartsWith("Box-", StringComparison.OrdinalIgnoreCase))
                {
                    // The first number is the width for both "Box-300x16" and "Box-300x300x16",
                    // giving 300 in each case.
                    string[] parts = sectionProfile.Substring(4).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double size))
                        return size; // Width = Depth for square
                }

                // φ シリーズ (丸形鋼管): φ は 文字列で "Pipe-" 
                if (sectionProfile.StartsWith("Pipe-", StringComparison.OrdinalIgnoreCase))
                {
                    // A pipe's outer diameter in parts[0] serves as its width, so "Pipe-500x16"
                    // gives 500.
                    string[] parts = sectionProfile.Substring(5).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double outerDia))
                        return outerDia;
                }

                // C 形鋼
                if (sectionProfile.StartsWith("C-", StringComparison.OrdinalIgnoreCase))
                {
                    // For a channel, the flange width is the second number: "C-180x75x7x10" gives
                    // 75, not the 180 height.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double flangeWidth))
                        return flangeWidth;
                }

                // L 形鋼 (等辺山形鋼)
                if (sectionProfile.StartsWith("L-", StringComparison.OrdinalIgnoreCase))
                {
                    // For an angle, the first number is taken as leg A, so "L-90x90x7" gives 90.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double legA))
                        return legA;
                }

                // RC 断面: 幅x高さ（名前なし）
                if (sectionProfile.Contains("x"))
                {
                    // Any remaining profile containing 'x' is read as width-by-depth, so "450x800"
                    // gives 450. A prefix not recognised above stays in parts[0] and fails to
                    // parse.
                    string[] parts = sectionProfile.Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double width))
                        return width;
                }
                
                // 単純な数値
                if (double.TryParse(sectionProfile, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double simpleValue))
                    return simpleValue;

                // Reached when no branch produced a number, for example for a name-only profile
                // with no digits.
                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Parse depth from section profile
        /// Format examples:
        /// H-200x200x8x12 → 200 (depth)
        /// Box-300x300x16 → 300 (box)
        /// Pipe-500x16 → 500 (pipe OD)
        /// C-180x75x7x10 → 180 (channel depth)
        /// L-90x90x7 → 90 (angle leg B)
        /// 450x800 → 800 (reinforced concrete depth)
        /// </summary>
        public static double ParseDepth(string sectionProfile, string shapeType = null)
        {
            // Same blank-input rule as ParseWidth: blank input returns 0 without normalising.
            if (string.IsNullOrWhiteSpace(sectionProfile))
                return 0;

            // Normalising here keeps ParseDepth consistent with ParseWidth for the same input
            // string.
            sectionProfile = NormalizeProfileSeparators(sectionProfile);

            try
            {
                // H-形鋼: H-高x幅x...
                if (sectionProfile.StartsWith("H-", StringComparison.OrdinalIgnoreCase))
                {
                    // The H-section height is the first number, so "H-300x150x6.5x9" gives 300
                    // while ParseWidth gives 150.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double depth))
                        return depth;
                }

                // □ シリーズ (角形鋼管): □ は 文字列で "Box-"
                if (sectionProfile.StartsWith("Box-", StringComparison.OrdinalIgnoreCase))
                {
                    // With three or more parts the depth comes from the second number, which keeps
                    // rectangular boxes such as "Box-400x300x16" distinct from their width.
                    string[] parts = sectionProfile.Substring(4).Split('x');
                    // Depth is read from parts[1] for "Box-300x300x16", giving 300. The two-number
                    // form "Box-300x16" is square, so depth equals the size in parts[0].
                    if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double size))
                        return size; // Width = Depth for square
                    // If parts[0] does not parse in the two-part form, this check is skipped as
                    // well because it needs three parts, and control falls through.
                    if (parts.Length >= 3 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double depth))
                        return depth;
                }

                // φ シリーズ (丸形鋼管): φ は 文字列で "Pipe-"
                if (sectionProfile.StartsWith("Pipe-", StringComparison.OrdinalIgnoreCase))
                {
                    // Depth equals width for pipes because both come from the outer diameter in
                    // parts[0].
                    string[] parts = sectionProfile.Substring(5).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double outerDia))
                        return outerDia;
                }

                // C 形鋼
                if (sectionProfile.StartsWith("C-", StringComparison.OrdinalIgnoreCase))
                {
                    // The channel height is the first number: "C-180x75x7x10" gives 180.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double flangeHeight))
                        return flangeHeight;
                }

                // L 形鋼 (等辺山形鋼)
                if (sectionProfile.StartsWith("L-", StringComparison.OrdinalIgnoreCase))
                {
                    // Leg B is the second number, so "L-90x90x7" gives 90, and "L-100x75x7" would
                    // give 75. A single-number angle has no parts[1] and falls through.
                    string[] parts = sectionProfile.Substring(2).Split('x');
                    if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double legB))
                        return legB;
                }

                // RC 断面: 幅x高さ（名前なし）
                if (sectionProfile.Contains("x"))
                {
                    // "450x800" gives 800. A plain number such as "300" has no 'x' and reaches the
                    // numeric check below, so it yields 300 for both width and depth.
                    string[] parts = sectionProfile.Split('x');
                    if (parts.Length >= 2 && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double depth))
                        return depth;
                }
                
                // 単純な数値
                if (double.TryParse(sectionProfile, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double simpleValue))
                    return simpleValue;

                // Zero is the shared "could not determine" result for both parsers.
                return 0;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region Width/Depth from SectionProfile
        /// <summary>
        /// Get width from SectionProfile object
        /// </summary>
        public static double GetWidthFromProfile(Core.SectionProfile profile)
        {
            // Width is chosen by the runtime section type: flange width for H and C sections,
            // outer diameter for pipes and leg A for angles. A null profile or any other
            // SectionProfile subtype gives 0.
            if (profile == null) return 0;

            return profile switch
            {
                Core.HSection h => h.FlangeWidth,
                Core.RectSection r => r.Width,
                Core.BoxSection b => b.Width,
                Core.PipeSection p => p.OuterDiameter,
                Core.CSection c => c.FlangeWidth,
                Core.LSection l => l.LegALength,
                _ => 0
            };
        }

        /// <summary>
        /// Get depth from SectionProfile object
        /// </summary>
        public static double GetDepthFromProfile(Core.SectionProfile profile)
        {
            if (profile == null) return 0;

            // Depth mirrors GetWidthFromProfile, using height, depth, outer diameter or leg B. A
            // pipe therefore reports the same value for width and depth.
            return profile switch
            {
                Core.HSection h => h.Height,
                Core.RectSection r => r.Depth,
                Core.BoxSection b => b.Depth,
                Core.PipeSection p => p.OuterDiameter,
                Core.CSection c => c.Height,
                Core.LSection l => l.LegBLength,
                _ => 0
            };
        }

        /// <summary>
        /// Parse width using ShapeType-aware parser (recommended)
        /// </summary>
        public static double ParseWidthWithShapeType(string shapeType, string sectionProfile)
        {
            // The argument order is reversed from ParseWidth. A blank shape type returns 0 here,
            // even though the legacy parser alone could have read the profile.
            if (string.IsNullOrWhiteSpace(shapeType) || string.IsNullOrWhiteSpace(sectionProfile))
                return 0;

            try
            {
                // Only an exception from SectionProfileParser.Parse triggers the legacy fallback.
                // A null or unlisted profile type returned without throwing gives 0, with no
                // second attempt.
                var profile = Core.SectionProfileParser.Parse(shapeType, sectionProfile);
                return GetWidthFromProfile(profile);
            }
            catch
            {
                // Fallback to legacy parser
                return ParseWidth(sectionProfile, shapeType);
            }
        }

        /// <summary>
        /// Parse depth using ShapeType-aware parser (recommended)
        /// </summary>
        public static double ParseDepthWithShapeType(string shapeType, string sectionProfile)
        {
            // Requires both inputs, exactly as ParseWidthWithShapeType does, so a missing shape
            // type yields depth 0.
            if (string.IsNullOrWhiteSpace(shapeType) || string.IsNullOrWhiteSpace(sectionProfile))
                return 0;

            try
            {
                // The fallback calls ParseDepth with the same string, so a profile the typed
                // parser rejects still gets the string-based depth rules.
                var profile = Core.SectionProfileParser.Parse(shapeType, sectionProfile);
                return GetDepthFromProfile(profile);
            }
            catch
            {
                // Fallback to legacy parser
                return ParseDepth(sectionProfile, shapeType);
            }
        }
        #endregion
    }
}
