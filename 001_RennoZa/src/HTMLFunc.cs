using System;
using System.Text;
using System.Text.RegularExpressions;

namespace RennoZa
{
    public class HTMLFunc
    {
        /// <summary>
        /// unescape - decodes %XX and %uXXXX escapes, as JavaScript's unescape does.
        /// </summary>
        public static string unescape(string cText)
        {
            if (cText == null)
            {
                return null;
            }
            // The %u form is tried first. A % not followed by valid hex stays as is, so "%41"
            // gives "A" and "%zz" is kept.
            return Regex.Replace(cText, "%u([0-9a-fA-F]{4})|%([0-9a-fA-F]{2})", m =>
                ((char)Convert.ToInt32(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, 16)).ToString());
        }
    }
}
