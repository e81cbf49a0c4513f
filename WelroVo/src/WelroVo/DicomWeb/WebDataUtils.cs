/*
 * Decides whether a content type is acceptable under a list of accepted media types with
 * parameters, as from an HTTP Accept header. Matches compares the main type exactly, then checks
 * the subtype against a "type" parameter and, when a transfer syntax is set, checks it against a
 * "transfer-syntax" parameter. Both checks go through WildcardMatch, which strips quotes with
 * Dequote before comparing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace WelroVo.DicomWeb
{
    internal static class WebDataUtils
    {
        /// <summary>
        /// Returns true at the first entry that passes every check, so an empty list yields false.
        /// </summary>
        public static bool Matches (this IEnumerable<MediaTypeWithQualityHeaderValue> v1,ContentType c)
        {
            foreach (var V in v1)
            {
                if (c.MainType != V.MediaType)
                    continue;

                // An empty subtype matches on the main type alone, and parameters are not
                // examined.
                if (string.IsNullOrEmpty(c.SubType))
                    return true;

                foreach (var P in V.Parameters)
                {
                    if (P.Name == "type" && WildcardMatch(P.Value, c.SubType))
                    {
                        if (c.TransferSyntax == null)
                            return true;

                        // The transfer syntax must be found on the same accepted entry whose type
                        // matched, not on another entry.
                        if (V.Parameters.Any(p => p.Name == "transfer-syntax" && WildcardMatch(p.Value, c.TransferSyntax)))
                            return true;
                    }
                }
            }
            return false;
        }

        static bool WildcardMatch(string Pattern, string String)
        {
            // An empty or null value matches any pattern.
            if (string.IsNullOrEmpty(String))
                return true;

            Pattern = Dequote(Pattern);

            if (String.Equals(Pattern))
                return true;

            Pattern = Regex.Escape(Pattern);
            Pattern = Pattern.Replace("\\*/", ".*/");
            Pattern = Pattern.Replace("/\\*", "/.*");

            // The pattern is anchored, so it must match the whole value, and only "*"
            // directly beside a "/" becomes a wildcard.
            return Regex.IsMatch(String, "^" + Pattern + "$");
        }

        static string Dequote(string p)
        {
            if (string.IsNullOrEmpty(p))
                return p;

            // When the value starts with a quote, the first and last characters are both dropped.
            if (p.Length >= 2 && p[0] == '"')
                p = p.Substring(1, p.Length - 2);

            return p;
        }
    }
}
