using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DalviZo.Core;

namespace DalviZo.Core
{
    /// <summary>
    /// Parser for Section_Profile strings following the Excel specification.
    /// Supports formats like: "600x600x16", "Box-500x500x12", "H-400x200x8x13", "Pipe-318.5x9", etc.
    /// </summary>
    public static class SectionProfileParser
    {
        /// <summary>
        /// Regex matches any prefix beginning with SRC/RC/S/W followed by a hyphen
        /// at the start of a Section_Profile string (e.g., "W-557.3x358.2x28.1x43",
        /// "SRC-L1100x800x400x16"). Used to drop the member-type prefix before parsing
        /// so the column-grid letters/W designations are not mistaken for section
        /// shape prefixes. Case-insensitive; covers SRC-, RC-, S-, and W-.
        /// </summary>
        private static readonly Regex _memberTypePrefixRegex = new(
            @"^(?:SRC|RC|S|W)-",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Normalizes character separators in a profile string to the canonical 'x' form.
        /// Handles fullwidth and ASCII variants that may appear when Section_Profile
        /// is typed into Excel cells in non-English-typing contexts, or when values
        /// collected from other sources carry whatever separator the source emitted.
        ///
        /// Variants normalized to 'x':
        ///   '*', 'X' (ASCII uppercase), '×' (U+00D7), '＊' (U+FF0A fullwidth asterisk),
        ///   'Ｘ' (U+FF38 fullwidth uppercase X)
        /// </summary>
        private static string NormalizeSeparators(string profile)
        {
            // Null and empty input are returned unchanged. Parse has already rejected them before
            // this is called.
            if (string.IsNullOrEmpty(profile)) return profile;
            var sb = new StringBuilder(profile.Length);
            foreach (char c in profile)
            {
                switch (c)
                {
                    case '*':
                    // Uppercase 'X' is folded to 'x' as well. None of the shape prefixes (Box,
                    // Rect, H, Pipe, P, C, L) contain an X, so only separators are affected.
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

        /// <summary>
        /// Strips a leading SRC/RC/S/W member-type prefix (with hyphen) so the
        /// remaining string can be matched against the section-profile regex.
        /// Returns the original string unchanged if no such prefix is present.
        /// </summary>
        private static string StripMemberTypePrefix(string profile)
        {
            if (string.IsNullOrEmpty(profile)) return profile;
            // The pattern is anchored at the start, so a prefix is only stripped from the front.
            // At most one prefix is removed per call.
            var m = _memberTypePrefixRegex.Match(profile);
            if (!m.Success) return profile;
            return profile.Substring(m.Length);
        }

        /// <summary>
        /// Parses a Section_Profile string using regex pattern matching.
        /// </summary>
        /// <param name="shapeType">Expected shape category ("Box", "Rect", "H", "Pipe", "C", "L")</param>
        /// <param name="profile">Raw Section_Profile string from Excel</param>
        /// <returns>Typed section profile with shape-specific properties</returns>
        public static SectionProfile Parse(string shapeType, string profile)
        {
            if (string.IsNullOrWhiteSpace(shapeType))
                throw new ArgumentException("ShapeType is empty or null", nameof(shapeType));
            if (string.IsNullOrWhiteSpace(profile))
                throw new ArgumentException("Section_Profile is empty or null", nameof(profile));

            // Step 1: normalize separators ('*', 'X', '×', fullwidth '＊'/'Ｘ' → 'x').
            string normalized = NormalizeSeparators(profile.Trim());

            // Step 2: drop any leading SRC/RC/S/W member-type prefix (with '-')
            //         so column-grid letters and W designations are not mistaken
            //         for section-shape prefixes.
            normalized = StripMemberTypePrefix(normalized);

            // Step 3: dispatch on shape type.
            return shapeType.Trim().ToUpperInvariant() switch
            {
                "BOX" => ParseBox(normalized),
                "RECT" => ParseRect(normalized),
                "H" => ParseH(normalized),
                "PIPE" => ParsePipe(normalized),
                "C" => ParseC(normalized),
                "L" => ParseL(normalized),
                _ => throw new NotSupportedException(
                    $"ShapeType '{shapeType}' is not supported. " +
                    "Supported types: Box, Rect, H, Pipe, C, L")
            };
        }

        /// <summary>
        /// Parses Box profile: "600x600x16" or {SRC,RC,S,W}-prefix variants.
        /// </summary>
        private static BoxSection ParseBox(string profile)
        {
            // Box profile: Width × Depth × Thickness (e.g., "600x600x16"), with an
            // optional SRC/RC/S/W member-type prefix that Step 2 of Parse() already
            // dropped.  No upper depth bound — SRC Box columns can exceed 1000 mm.
            string pattern = @"^(?:Box-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            // This pattern also accepts a leftover "Box-" prefix. Because matching ignores case,
            // "box-" and "BOX-" are accepted too.
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid Box profile format: '{profile}'. " +
                    "Expected format: 'WidthxDepthxThickness' (e.g., '600x600x16')");

            double width = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double depth = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double thickness = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

            // The pattern allows "0" and "0.0", so zero values are only caught here.
            if (width <= 0) throw new FormatException($"Width must be > 0, got: {width}");
            if (depth <= 0) throw new FormatException($"Depth must be > 0, got: {depth}");
            if (thickness <= 0) throw new FormatException($"Thickness must be > 0, got: {thickness}");

            return new BoxSection { Width = width, Depth = depth, Thickness = thickness };
        }

        /// <summary>
        /// Parses Rect profile: "800x800".
        /// </summary>
        private static RectSection ParseRect(string profile)
        {
            // Rect profile: Same as Box (Width × Depth), but without thickness.
            // Optional prefix-tolerant (post-strip of SRC/RC/S/W) for parity with
            // ParseBox — no upper depth bound — so an SRC Rect column whose Depth
            // exceeds 999 is not rejected.
            string pattern = @"^(?:Rect-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            // The pattern has exactly two numbers, so a three-number box string is rejected as a
            // Rect.
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid Rect profile format: '{profile}'. " +
                    "Expected format: 'WidthxDepth' (e.g., '800x800')");

            double width = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double depth = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);

            if (width <= 0) throw new FormatException($"Width must be > 0, got: {width}");
            if (depth <= 0) throw new FormatException($"Depth must be > 0, got: {depth}");

            return new RectSection { Width = width, Depth = depth };
        }

        /// <summary>
        /// Parses H-section profile: "H-400x200x8x13" or "400x200x8x13".
        /// </summary>
        private static HSection ParseH(string profile)
        {
            // H-section profile: Height × FlangeWidth × WebThickness × FlangeThickness
            string pattern = @"^(?:H-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            // H and C strings have the same four-number shape, so the shape type argument alone
            // decides which class is built.
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid H-section profile format: '{profile}'. " +
                    "Expected format: 'H-HeightxWidthxWebThicknessxFlangeThickness' " +
                    "(e.g., 'H-400x200x8x13' or '400x200x8x13')");

            double height = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double flangeWidth = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double webThickness = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            double flangeThickness = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);

            var section = new HSection
            {
                Height = height,
                FlangeWidth = flangeWidth,
                WebThickness = webThickness,
                FlangeThickness = flangeThickness
            };

            // Range checks for H sections are left to HSection.Validate. Its message is wrapped in
            // a FormatException so callers catch a single exception type.
            if (!section.Validate(out string error))
                throw new FormatException(
                    $"Invalid H-section dimensions in '{profile}': {error}");

            return section;
        }

        /// <summary>
        /// Parses Pipe (CFT) profile: "Pipe-318.5x9" or "318.5x9".
        /// </summary>
        private static PipeSection ParsePipe(string profile)
        {
            // Pipe profile: OuterDiameter × Thickness
            string pattern = @"^(?:Pipe-|P-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            // "P-" is accepted as a short alias for "Pipe-".
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid Pipe profile format: '{profile}'. " +
                    "Expected format: 'Pipe-OuterDiameterxThickness' " +
                    "(e.g., 'Pipe-318.5x9' or '318.5x9')");

            double outerDiameter = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double thickness = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);

            // These checks repeat PipeSection.Validate so that a failure surfaces as a
            // FormatException. For example, "100x50" fails because 50 is not below the radius of
            // 50.
            if (outerDiameter <= 0) 
                throw new FormatException($"Outer diameter must be > 0, got: {outerDiameter}");
            if (thickness <= 0) 
                throw new FormatException($"Thickness must be > 0, got: {thickness}");
            if (thickness >= outerDiameter / 2) 
                throw new FormatException($"Thickness ({thickness}) must be < outer radius ({outerDiameter / 2})");

            return new PipeSection { OuterDiameter = outerDiameter, Thickness = thickness };
        }

        /// <summary>
        /// Parses C-section profile: "C-200x80x7.5x11" or "200x80x7.5x11".
        /// </summary>
        private static CSection ParseC(string profile)
        {
            // C-section profile: Height × FlangeWidth × WebThickness × FlangeThickness
            string pattern = @"^(?:C-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid C-section profile format: '{profile}'. " +
                    "Expected format: 'C-HeightxWidthxWebThicknessxFlangeThickness' " +
                    "(e.g., 'C-200x80x7.5x11' or '200x80x7.5x11')");

            double height = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double flangeWidth = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double webThickness = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            double flangeThickness = double.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);

            var section = new CSection
            {
                Height = height,
                FlangeWidth = flangeWidth,
                WebThickness = webThickness,
                FlangeThickness = flangeThickness
            };

            if (!section.Validate(out string error))
                throw new FormatException(
                    $"Invalid C-section dimensions in '{profile}': {error}");

            return section;
        }

        /// <summary>
        /// Parses L-section profile: "L-90x90x7" or "90x90x7".
        /// </summary>
        private static LSection ParseL(string profile)
        {
            // L-section profile: LegALength × LegBLength × Thickness
            string pattern = @"^(?:L-)?(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)x(\d+(?:\.\d+)?)$";
            // L strings have the same three-number shape as Box strings, so "600x600x16" parses as
            // either, depending on the shape type.
            var match = Regex.Match(profile, pattern, RegexOptions.IgnoreCase);
            
            if (!match.Success)
                throw new FormatException(
                    $"Invalid L-section profile format: '{profile}'. " +
                    "Expected format: 'L-LegALengthxLegBLengthxThickness' " +
                    "(e.g., 'L-90x90x7' or 'L-150x90x12')");

            double legALength = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            double legBLength = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            double thickness = double.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

            var section = new LSection
            {
                LegALength = legALength,
                LegBLength = legBLength,
                Thickness = thickness
            };

            if (!section.Validate(out string error))
                throw new FormatException(
                    $"Invalid L-section dimensions in '{profile}': {error}");

            return section;
        }

        /// <summary>
        /// Attempts to parse a Section_Profile string without throwing exceptions.
        /// </summary>
        /// <param name="shapeType">Expected shape category</param>
        /// <param name="profile">Raw Section_Profile string</param>
        /// <param name="result">Parsed result if successful</param>
        /// <returns>True if parsing succeeded, false otherwise</returns>
        public static bool TryParse(string shapeType, string profile, out SectionProfile result)
        {
            // Every exception is swallowed, including an unsupported shape type, so the caller
            // only sees false with a null result.
            try
            {
                result = Parse(shapeType, profile);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
