/*
 * Compares and replaces text without regard to case. Contains and Equals use ordinal case folding;
 * replacement uses a regex with IgnoreCase.
 */
using System;
using System.Text.RegularExpressions;

namespace Intelledox.Common.Extensions
{
    /// <summary>
    /// Case-insensitive string operations.
    /// </summary>
    public static class StringExtensions
    {
        public static string ReplaceIgnoreCase(this string value, string oldValue, string newValue)
        {
            // oldValue is escaped so it matches literally, and each $ in newValue is doubled so
            // "a$1" is inserted as written rather than read as a group reference.
            return Regex.Replace(value, Regex.Escape(oldValue), newValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        public static bool ContainsIgnoreCase(this string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
