using System;

namespace CmnGeneral
{
    public static class StringExtensions
    {
        /// <summary>
        /// Case-sensitive comparison under the invariant culture.
        /// </summary>
        public static bool EqualsInvariant(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.InvariantCulture);
        }
    }
}
