using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyncFolder.Win32Task.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Determines whether a String matches a simple regular expression composed of the "*" and "?"	characters.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="pattern"></param>
        /// <param name="ignoreCase"></param>
        /// <remarks>
        /// The "*"	filter character represents any string of characters, and the "?" filter character represents
        /// any single character. For example, use "*.txt" to determine whether str contains a path that ends with
        /// the characters ".txt" or "r?t" to determine whether str contains a path that contains "r" followed by
        /// any character followed by "t".
        /// </remarks>
        /// <returns></returns>
        public static bool Like(this String str, String pattern, bool ignoreCase)
        {
            // Escapes the pattern and then turns the escaped * and ? back into wildcards, so every
            // other character is matched literally; the anchors require the whole string to match.
            var regexPattern = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            var regex = new Regex(regexPattern, (ignoreCase) ? RegexOptions.IgnoreCase : RegexOptions.None);
            return regex.IsMatch(str);
        }

        /// <summary>
        /// Thin wrapper around Regex.Replace; the pattern is compiled on every call.
        /// </summary>
        public static string RegexReplace(this string str, string pattern, string replacement)
        {
            return Regex.Replace(str, pattern, replacement);
        }

        /// <summary>
        /// Converts an hexadecimal string into a byte array
        /// </summary>
        /// <returns>The byte array.</returns>
        /// <param name="hex">Hex.</param>
        public static byte[] ToByteArray(this string hex)
        {
            // Each byte needs two digits, e.g. "0A1f" gives { 0x0A, 0x1F }.
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            byte[] arr = new byte[hex.Length >> 1];

            for (int i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        public static int GetHexVal(char hex)
        {
            int val = (int)hex;
            // Subtracts 48 for '0'-'9', 55 for 'A'-'F' and 87 for 'a'-'f'; other characters are
            // not checked and give meaningless values.
            return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }


        /// <param name="s"></param>
        /// <param name="separators"></param>
        /// <param name="newVal">The replacement string.</param>
        /// <returns></returns>
        /// http://stackoverflow.com/questions/10016180/string-format-replace-character
        public static string ReplaceChars(this String s, char[] separators, string newVal)
        {
            // Empty entries are dropped, so runs of separators collapse into one newVal and
            // separators at the start disappear.
            var pieces = s.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            // A single piece that ended with a separator keeps one newVal, e.g. "abc," with ","
            // and ";" gives "abc;".
            return (pieces.Length == 1 && s.Length > 0 && s.IndexOfAny(separators, s.Length - 1) != -1)
                ? pieces[0] + newVal
                : String.Join(newVal, pieces);
        }
    }
}
