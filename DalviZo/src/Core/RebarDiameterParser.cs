using System;
using System.Collections.Generic;
using DalviZo.Core;

namespace DalviZo.Core
{
    /// <summary>
    /// Parses rebar diameter notation as defined in the Excel specification.
    /// Supports formats like: "D19", "#10", "D16", etc.
    /// </summary>
    public static class RebarDiameterParser
    {
        /// <summary>
        /// Parses rebar diameter notation from Excel format.
        /// The spec uses "D19" for 19mm diameter, "#10" for bar number 10.
        /// </summary>
        /// <param name="notation">Rebar notation string (e.g., "D19", "#10", "D16")</param>
        /// <returns>Diameter in mm as double</returns>
        public static double ParseDiameter(string notation)
        {
            // Blank notation returns 0 instead of throwing, so callers can treat 0 as "no rebar".
            if (string.IsNullOrWhiteSpace(notation))
                return 0.0;

            notation = notation.Trim();

            // Handle "D19" format: D + diameter in mm
            if (notation.StartsWith("D", StringComparison.OrdinalIgnoreCase))
            {
                // If the text after "D" is not a number, execution falls through to the other
                // formats and may end in the exception below.
                if (double.TryParse(notation.Substring(1), out double dValue))
                {
                    return dValue;
                }
            }

            // Handle "#10" format: # + bar number (US standard)
            if (notation.StartsWith("#") && int.TryParse(notation.Substring(1), out int barNumber))
            {
                // Bar numbers go through the size table rather than being read as millimetres. For
                // example, "#10" gives 32.3, not 10.
                return ConvertBarNumberToMm(barNumber);
            }

            // Handle "Ø19" format: Ø symbol + diameter (European standard)
            if ((notation.StartsWith("Ø") || notation.StartsWith("O", StringComparison.OrdinalIgnoreCase)))
            {
                if (double.TryParse(notation.Substring(1), out double phiValue))
                {
                    return phiValue;
                }
            }

            // Handle pure numeric format: assume diameter in mm
            if (double.TryParse(notation, out double numericValue))
            {
                return numericValue;
            }

            throw new ArgumentException($"Unknown rebar notation: {notation}");
        }

        /// <summary>
        /// Attempts to parse rebar diameter notation without throwing exceptions.
        /// </summary>
        /// <param name="notation">Rebar notation string</param>
        /// <param name="diameter">Parsed diameter in mm</param>
        /// <returns>True if parsing succeeded, false otherwise</returns>
        public static bool TryParseDiameter(string notation, out double diameter)
        {
            try
            {
                diameter = ParseDiameter(notation);
                return true;
            }
            catch
            {
                // Failure reports 0, the same value as blank input, so callers cannot tell the two
                // apart by the diameter alone.
                diameter = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Converts US bar number to equivalent diameter in mm.
        /// Based on ASTM standard bar sizes.
        /// </summary>
        private static double ConvertBarNumberToMm(int barNumber)
        {
            // US standard bar numbers to diameter conversion
            var barSizes = new Dictionary<int, double>
            {
                {3, 9.5},   // #3 bar = 9.5mm
                {4, 12.7},  // #4 bar = 12.7mm
                {5, 15.9},  // #5 bar = 15.9mm
                {6, 19.1},  // #6 bar = 19.1mm
                {7, 22.2},  // #7 bar = 22.2mm
                {8, 25.4},  // #8 bar = 25.4mm
                {9, 28.6},  // #9 bar = 28.6mm
                {10, 32.3}, // #10 bar = 32.3mm
                {11, 35.8}, // #11 bar = 35.8mm
                {14, 43.0}, // #14 bar = 43mm
                {18, 57.3}  // #18 bar = 57.3mm
            };

            // Table entries take priority. Other numbers use n/8 inch; for example, #12 gives 12 ×
            // 0.125 × 25.4 = 38.1.
            if (barSizes.ContainsKey(barNumber))
                return barSizes[barNumber];

            // If bar number is not in standard list, calculate approximate diameter
            // Bar number × 1/8 inch = approximate diameter in mm
            return barNumber * 0.125 * 25.4;
        }

        /// <summary>
        /// Parses the count prefix of a full rebar notation.
        /// Spec format: N-D{dia} or N-#{barno}
        /// </summary>
        /// <param name="notation">Rebar notation (e.g., "3-D16", "4-#10")</param>
        /// <returns>The count (e.g., 3); 0 if none is present</returns>
        public static int ParseCount(string notation)
        {
            if (string.IsNullOrWhiteSpace(notation))
                return 0;

            // Only the text before the first '-' is read. "3-D16" gives 3, while "D16" (no hyphen)
            // and "x-D16" give 0.
            var parts = notation.Split('-');
            if (parts.Length < 2)
                return 0;

            // The count is the first part
            if (int.TryParse(parts[0], out int count))
                return count;

            return 0;
        }

        /// <summary>
        /// Extracts the rebar diameter notation from a full rebar string.
        /// Spec format: N-D{dia} or N-#{barno}
        /// </summary>
        /// <param name="notation">Rebar notation (e.g., "3-D16", "4-#10")</param>
        /// <returns>Just the rebar diameter portion: "D16", "#10"</returns>
        public static string ExtractDiameterNotation(string notation)
        {
            if (string.IsNullOrWhiteSpace(notation))
                return string.Empty;

            // Only the second hyphen-separated part is returned, with any '@' suffix kept. For
            // example, "3-D16@118" gives "D16@118".
            var parts = notation.Split('-');
            // Without a hyphen, the whole trimmed string is treated as the diameter notation. For
            // example, "D16" gives "D16".
            if (parts.Length < 2)
                return notation.Trim();

            // The diameter is the second part
            return parts[1].Trim();
        }

        /// <summary>
        /// Parses a pitch suffix in rebar notation.
        /// Spec format: "{count}-{diameter}@{pitch}" (e.g., "3-D16@118").
        /// Returns 0 when notation carries no pitch suffix ("3-D16").
        /// </summary>
        /// <param name="notation">Rebar notation string</param>
        /// <returns>Pitch in mm as double; 0 if no pitch suffix is present</returns>
        public static double ParsePitch(string notation)
        {
            if (string.IsNullOrWhiteSpace(notation))
                return 0.0;

            // A trailing '@' with nothing after it, or a non-numeric pitch, returns 0. For
            // example, "3-D16@118" gives 118.
            int atIndex = notation.IndexOf('@');
            if (atIndex >= 0 && atIndex < notation.Length - 1)
            {
                string pitchPart = notation.Substring(atIndex + 1).Trim();
                if (double.TryParse(pitchPart, out double pitch))
                {
                    return pitch;
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Parses number of legs from shear rebar input.
        /// Spec format: "{legs}-D{dia}" (e.g., "2-D10")
        /// </summary>
        /// <param name="notation">Rebar notation (e.g., "2-D10", "4-#10")</param>
        /// <returns>Number of legs</returns>
        public static int ParseLegs(string notation)
        {
            if (string.IsNullOrWhiteSpace(notation))
                return 0;

            var parts = notation.Split('-');
            if (parts.Length < 2)
                return 0;

            // The legs are the first part
            if (int.TryParse(parts[0], out int legs))
                return legs;

            return 0;
        }

        /// <summary>
        /// Parses beam Main Rebar notation with top/side/bottom counts.
        /// Format: "{TopCount}/{SideCount}/{BottomCount}-{DiameterNotation}"
        /// </summary>
        /// <param name="notation">e.g., "2/1/2-D22"</param>
        /// <returns>(Top, Side, Bottom) counts</returns>
        public static (int Top, int Side, int Bottom) ParseBeamMainRebar(string notation)
        {
            if (string.IsNullOrWhiteSpace(notation))
                return (0, 0, 0);

            var parts = notation.Split('-');
            if (parts.Length < 2)
                return (0, 0, 0);

            // "2/1/2-D22" gives (2, 1, 2). Fewer than three slash parts gives all zeros, and a
            // part that is not a number becomes 0 on its own.
            var countParts = parts[0].Split('/');
            if (countParts.Length < 3)
                return (0, 0, 0);

            int.TryParse(countParts[0], out int top);
            int.TryParse(countParts[1], out int side);
            int.TryParse(countParts[2], out int bottom);
            return (top, side, bottom);
        }
    }
}
