// Stand-in for the AntiXSS library's Encoder (the package is not served here).
using System.Text;

namespace Microsoft.Security.Application
{
    /// <summary>
    /// Encodes text for safe output.
    /// </summary>
    public static class Encoder
    {
        /// <summary>
        /// A quoted JavaScript string literal of the text: letters, digits, space, comma, period,
        /// hyphen and underscore stay as they are, every other character is escaped.
        /// </summary>
        public static string JavaScriptEncode(string input)
        {
            var result = new StringBuilder("'");
            foreach (var c in input ?? "")
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || " ,.-_".IndexOf(c) >= 0)
                {
                    result.Append(c);
                }
                else
                {
                    result.Append(c < 256 ? "\\x" + ((int)c).ToString("x2") : "\\u" + ((int)c).ToString("x4"));
                }
            }

            return result.Append('\'').ToString();
        }
    }
}
