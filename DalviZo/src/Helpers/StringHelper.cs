/*
 * Extension methods that compare strings ordinally while ignoring case, returning false instead of
 * throwing when the receiver is null.
 */
using System;

namespace DalviZo.Helpers
{
    public static class StringHelper
    {
        private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;

        public static bool EqualsIgnoreCase(this string a, string b)
        {
            // Handle both null case for total safety
            if (a == null && b == null) return true;
            // Two nulls count as equal, but null against any string is unequal.
            if (a == null || b == null) return false;

            // StringComparer.OrdinalIgnoreCase uses OrdinalIgnoreCase comparison
            return Comparer.Equals(a, b);
        }

        public static bool StartsWithIgnoreCase(this string a, string b)
        {
            // A null receiver short-circuits to null, which becomes false.
            return a?.StartsWith(b, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public static bool EndsWithIgnoreCase(this string a, string b)
        {
            return a?.EndsWith(b, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public static bool ContainsIgnoreCase(this string a, string b)
        {
            if (a == null || b == null) return false;
            // An empty b yields index 0, so it is contained in every non-null a.
            return a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
