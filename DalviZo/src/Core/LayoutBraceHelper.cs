/*
 * Recognizes brace layout type strings as either a single brace or a double (X) brace, ignoring
 * case and surrounding whitespace, and maps them to the canonical names "Single" and "Double".
 */
using System;

namespace DalviZo.Core
{
    internal static class LayoutBraceHelper
    {
        public static bool IsSingle(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return false;
            return string.Equals(type.Trim(), "Single", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"Double", "X", "Cross", "X-brace" 등을 X브레이스로 인식</summary>
        public static bool IsDouble(string type)
        {
            if (string.IsNullOrWhiteSpace(type)) return false;
            string t = type.Trim();
            // Only whole-string matches after trimming count; e.g. " x " is Double, but "X brace"
            // with an inner space is not recognized.
            return string.Equals(t, "Double", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "X", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Cross", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "X-brace", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Xbrace", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "Double-brace", StringComparison.OrdinalIgnoreCase)
                || string.Equals(t, "DoubleBrace", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsSupported(string type)
        {
            return IsSingle(type) || IsDouble(type);
        }

        /// <summary>
        /// Single is checked first. Null, blank or unrecognized input returns null rather than a
        /// default name.
        /// </summary>
        public static string? NormalizedName(string type)
        {
            if (IsSingle(type)) return "Single";
            if (IsDouble(type)) return "Double";
            return null;
        }
    }
}
