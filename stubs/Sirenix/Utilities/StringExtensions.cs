// Stand-in for Odin's string helpers (Sirenix.Utilities.StringExtensions): Contains with a comparison type.
using System;

namespace Sirenix.Utilities
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string toCheck, StringComparison comparisonType)
        {
            return source.IndexOf(toCheck, comparisonType) >= 0;
        }
    }
}
