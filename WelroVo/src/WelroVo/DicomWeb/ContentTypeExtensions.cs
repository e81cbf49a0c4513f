/*
 * Decides whether a list of accepted media types, such as an HTTP Accept header, admits a given
 * content type. AcceptsContentType compares each entry's main type, then its "type" and
 * "transfer-syntax" parameters, through Matches, which strips quotes with Unquote and allows
 * wildcards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace WelroVo.DicomWeb
{
    static internal class ContentTypeExtensions
    {
        /// <summary>
        /// Returns true on the first entry that fits; main types are compared with exact,
        /// case-sensitive equality.
        /// </summary>
        static public bool AcceptsContentType(this IEnumerable<MediaTypeWithQualityHeaderValue> mediaTypes, ContentType contentType)
        {
            foreach (var mediaType in mediaTypes)
            {
                if (contentType.MainType == mediaType.MediaType)
                {
                    if (string.IsNullOrEmpty(contentType.SubType))
                        return true;
                    
                    foreach (var parameter in mediaType.Parameters)
                    {
                        if (parameter.Name == "type")
                        {
                            if (Matches(parameter.Value, contentType.SubType))
                            {
                                // With no transfer syntax requested, a matching "type" parameter
                                // is enough.
                                if (contentType.TransferSyntax == null)
                                    return true;

                                if (mediaType.Parameters.Any(transferSyntax => transferSyntax.Name == "transfer-syntax" && Matches(transferSyntax.Value, contentType.TransferSyntax)))
                                    return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        static private bool Matches(string pattern, string input)
        {
            // A null or empty input matches any pattern.
            if (!string.IsNullOrEmpty(input))
            {
                pattern = Unquote(pattern);

                if (input.Equals(pattern))
                    return true;

                pattern = Regex.Escape(pattern ?? string.Empty);
                pattern = pattern.Replace(@"\*/", ".*/");
                pattern = pattern.Replace(@"/\*", "/.*");

                return Regex.IsMatch(input, "^" + pattern + "$");
            }

            return true;
        }

        static private string Unquote(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // A leading quote causes both the first and last characters to be dropped.
            if (value.Length >= 2 && value[0] == '"')
                value = value.Substring(1, value.Length - 2);

            return value;
        }
    }
}
