using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using WelroVo;
using WelroVo.Enums;
using WelroVo.UIDs;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

using MediaTypeHeaderValue = Microsoft.Net.Http.Headers.MediaTypeHeaderValue;


namespace WelroVo.DicomWeb
{
    /// <summary>
    /// A base class for controllers that support the DICOM RESTful services.
    /// </summary>
    /// <remarks>
    /// It is intended for subclassing and it contains the common 
    /// functionality for the different DICOM RESTful service types
    /// </remarks>
    public abstract class RestfulController : ControllerBase
    {
        /// <summary>
        /// Selects the media type of the response from the accepted and the requested media types.
        /// </summary>
        /// <returns>The selected content type, or null if none is available.</returns>
        internal ContentType SelectContentType(ContentTypeList header)
        {

            ContentTypeList available;
            ContentType result = null;

            // ignore secondary transfer syntax for Wado-RS http get
            if (this is Internal.WadoRSController)
            {
                var wado = this as Internal.WadoRSController;
                var transferSyntax = wado.TransferSyntax;

                if (!string.IsNullOrEmpty(transferSyntax))
                {
                    // When the WADO-RS controller has a transfer syntax set, only accepted entries
                    // with no syntax, that exact syntax, or the "*" wildcard are kept, so a
                    // secondary syntax in the Accept header cannot be chosen.
                    available = new ContentTypeList(header.SelectAcceptable(GetAcceptedMediaTypes().Where(q => string.IsNullOrEmpty(q.TransferSyntax) ||
                                                                                                                 q.TransferSyntax.Equals(transferSyntax) ||
                                                                                                                 q.TransferSyntax.Equals("*"))));
                }
                else
                {
                    available = new ContentTypeList(header.SelectAcceptable(GetAcceptedMediaTypes()));
                }
            }
            else
            {
                available = new ContentTypeList(header.SelectAcceptable(GetAcceptedMediaTypes()));
            }

            // Entries with a negative adjusted weight are left out of the mixed-type check below,
            // but they stay in the available list used for the final choice.
            var weighted = available.Where(q => q.AdjustedWeight >= 0);

            // Accepting both native and rendered media types at once is refused unless the
            // AllowMixedMediaTypes registry word is nonzero.
            if (weighted.Any(q => q.Native) && weighted.Any(q => q.Rendered))
            {
                if (DicomGlobal.GetRegWord("AllowMixedMediaTypes", 0) == 0)
                {
                    throw new System.Net.Http.HttpRequestException("No compatible meida types found");
                }
            }

            // The explicitly requested media types (query parameter first, then headers) take
            // priority; the first available entry is the fallback, and the result is null only
            // when nothing is available.
            result = available.SelectAcceptable(GetRequestedMediaTypes()).FirstOrDefault();
            if (result == null) result = available.FirstOrDefault();

            return result;
        }

        /// <summary>
        /// With both flags set, every listed media type appears twice, first as a bulk-data entry
        /// and then as a rendered one, so the list order puts native types ahead of rendered ones.
        /// </summary>
        internal static ContentTypeList CreateMediaTypes(DicomDataSet dataset, bool hasBulkData, bool hasRenderedData)
        {
            ContentTypeList results = new ContentTypeList();

            var list = TransferSyntaxLister.GetAvailableMediaTypes(dataset);

            if (hasBulkData)
            {
                results.AddRange(list.ConvertAll(q => new ContentType(q, null, null, false)));
            }

            if(hasRenderedData)
            {
                results.AddRange(list.ConvertAll(q => new ContentType(q, null, null, true)));
            }


            return results;
        }

        /// <summary>
        /// Create a rudimentry response with headers
        /// </summary>
        /// <param name="statusCode"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        internal static HttpResponseMessage CreateErrorResponse(HttpStatusCode statusCode, string  content)
        {
            // The cross-origin headers match those in CreateMultipartResponse so that error
            // replies can also be read by browser clients on other origins.
            var response = new HttpResponseMessage(statusCode)
            {
                Content = new StringContent(content),
                Headers =
                {
                    { "Access-Control-Allow-Origin", "*"},
                    { "Access-Control-Max-Age", "86400"},
                    { "Access-Control-Allow-Methods", "GET" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            };
            return response;

        }

        /// <summary>
        /// Gets the _preferred_ content types from the request headers
        /// sorted by weight
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<ContentType> GetAcceptedMediaTypes()
        {

            var result = new List<ContentType>();

            // Every request header is scanned, not only Accept; any header whose value mentions
            // "application/" or "image/" is parsed as a media type list.
            foreach (var h in Request.HttpContext.Request.Headers)
            {
                if (h.Key.Equals("Accept") && h.Value.FirstOrDefault().Equals("*/*"))
                {
                    result.Add(new ContentType("*/*", TransferSyntaxes.ExplicitVRLittleEndian , 1.0f, false));
                    continue;
                }

                // Headers with no "application/" or "image/" media type are skipped; "image/jpeg"
                // alone gives an entry, so a rendered request can ask for it.
                if (string.IsNullOrEmpty(h.Value.ToString()) || !(h.Value.ToString().ToLower().Contains("application/") || h.Value.ToString().ToLower().Contains("image/")))
                {
                    continue;
                }

                // The value is lower-cased before splitting, so the string comparisons below are
                // all case-insensitive.
                string[] searchfor = h.Value.ToString().Trim().ToLower().Split(',');

                for (int i = 0; i < searchfor.Length; i++)
                {
                    string search = searchfor[i];

                    float w = 1.0f;
                    string mime = "";
                    string ts = "";
                    bool multipart = false;

                    var markers = search.Split(';');

                    for (int m = 0; m < markers.Length; m++)
                    {
                        
                         string parameter = markers[m].Trim();

                        if (parameter.StartsWith("application/"))
                        {
                            mime = parameter;
                        }
                        else if (parameter.StartsWith("q="))
                        {
                            var q = 0f;
                            // A q value that cannot be parsed leaves q at 0, so "q=abc" gives
                            // weight 0 instead of the default 1.0.
                            float.TryParse(parameter.Substring(2), out q);
                            w = q;
                        }
                        else if(parameter.StartsWith("transfer-syntax"))
                        {
                            // This skips "transfer-syntax" plus one character, normally "=", and
                            // removes quotes; for example transfer-syntax="1.2.840.10008.1.2.1"
                            // gives 1.2.840.10008.1.2.1.
                            ts = parameter.Substring("transfer-syntax".Length+1).Replace("\"", "");
                        }
                        else if(parameter.Contains("part"))
                        {
                            multipart = parameter.Equals("multipart/related");
                        }
                        else if (parameter.StartsWith("type="))
                        {
                            mime = parameter.Substring("type=".Length).Replace("\"","");                               
                        }

                        // While no mime has been found, the current parameter is taken as the
                        // mime, so the first marker becomes the mime even when it is not an
                        // application type.
                        if(string.IsNullOrEmpty(mime))
                        {
                            mime = parameter;
                        }
                    }

                    // An entry without a transfer-syntax parameter defaults to Explicit VR Little
                    // Endian.
                    if (string.IsNullOrEmpty(ts))
                    {
                        ts = TransferSyntaxes.ExplicitVRLittleEndian;

                    }



                    var contentType = new ContentType(mime, ts, w, multipart);
                    result.Add(contentType);
                }
            }

            

            // The sort is stable, so entries with equal weight keep their header order.
            return result.OrderByDescending(c => c.Weight);

        }

        /// <summary>
        /// Extracts querystring into a list of keyvalue pairs
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        internal static List<KeyValuePair<string, string>> ParseQueryString(HttpRequest request)
        {

            string query;
            string[] vars, keyvalue;

            var result = new List<KeyValuePair<string, string>>();

            var queryString = request.QueryString;

            if(!string.IsNullOrEmpty(queryString.Value))
            {
                query = request.QueryString.Value;

                // QueryString.Value normally begins with "?", which is removed before splitting on
                // "&".
                if (request.QueryString.Value.StartsWith('?'))
                {
                    query = request.QueryString.Value.Substring(1, request.QueryString.Value.Length - 1);
                }

                vars = query.Split("&");

            }
            else
            {
                return result;

            }

            if (vars == null) return result;
            if (vars.Length == 0) return result;

            for (var i = 0; i < vars.Length; i++)
            {
                keyvalue = vars[i].Trim().Split('=');

                // Pairs without exactly one "=" are dropped, such as a bare flag or a value that
                // contains "=". Keys and values are URL-decoded, so "Doe%5EJane" gives "Doe^Jane".
                if (keyvalue.Length != 2) continue;

                var key = Uri.UnescapeDataString(keyvalue[0]);
                var value = Uri.UnescapeDataString(keyvalue[1]);
                result.Add(new KeyValuePair<string, string>(key,value));


            }

            return result;

        }

        /// <summary>
        /// Gets the media types requested by the "accept" query parameter,
        /// or else by the request headers
        /// </summary>
        /// <returns></returns>
        private ContentTypeList GetRequestedMediaTypes()
        {
            var result = new ContentTypeList();

            // Only the first "accept" query parameter counts, and the key match is case-sensitive.
            var accept = ParseQueryString(Request).Where(q => q.Key.Equals("accept")).Select(q => q.Value).FirstOrDefault();

            if (!string.IsNullOrEmpty(accept))
            {
                var values = accept.Split(',');

                for (var i = 0; i < values.Length; i++)
                {
                    // Parse throws on a malformed entry, so one bad value in the accept parameter
                    // fails the whole request.
                    var mediaType = System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse(values[i]);
                    result.Add(new ContentType(mediaType));
                }

                return result;
            }

            var accepted = GetAcceptedMediaTypes();

            if (accepted.Any())
            {
                result.AddRange(accepted);
            }

            return result;
        }

        /// <summary>
        /// Parses a string with serialized tags to a list of keywords
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        internal static List<Keyword> ParseKeywordPath(string path)
        {
            List<Keyword> result = new List<Keyword>();

            string separator;
            string[] keywords;

            // A comma (sent encoded as "%2C", decoded by ParseQueryString) separates path items
            // when present; otherwise items are separated by dots, such as "00081115.00081150".
            if (path.Contains(","))
            {
                separator = ",";

            }
            else
            {
                separator = ".";
            }

            keywords = path.Split(separator);

            for (var i = 0; i < keywords.Length; i++)
            {
                var keyword = ParseKeyword(keywords[i]);

                // Items that cannot be parsed are skipped silently, so the path that results may
                // be shorter than the input.
                if (keyword != null) result.Add(keyword.Value);
            }

            return result;

        }

        /// <summary>
        /// Converts a single string representation of a keyword to a keyword
        /// </summary>
        /// <param name="keywordText"></param>
        /// <returns></returns>
        internal static Keyword?  ParseKeyword(string keywordText)
        {
            // Plain hex comes first, so a keyword name that is also valid hex, such as "ADD", is
            // read as a tag number, not a name.
            if (int.TryParse(keywordText, System.Globalization.NumberStyles.HexNumber, null, out int tag))
            {
                // Eight hex digits such as "0020000D" give the group and element as one int;
                // values above 7FFFFFFF fail TryParse.
                return (Keyword)tag;
            }

            if(keywordText.StartsWith("0x"))
            {
                keywordText = keywordText.Remove(0, 2);

                if (int.TryParse(keywordText, System.Globalization.NumberStyles.HexNumber, null, out int element))
                {
                    return (Keyword)element;
                }

                // A "0x" prefix that is not followed by valid hex gives null; it is not then tried
                // as a keyword name.
                return null;
            }

            // The name match ignores case.
            if (Keyword.TryParse(keywordText, true, out Keyword keyword))
            {
                return keyword;
            }

            return null;
        }

        /// <summary>
        /// Validates if the ContentType header is multipart
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        internal static bool IsMultipart(string contentType)
        {
            return !string.IsNullOrEmpty(contentType) && contentType.Contains("multipart/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts a boundary
        /// </summary>
        /// <param name="mediaType"></param>
        /// <param name="lengthLimit"></param>
        /// <returns></returns>
        /// <exception cref="System.IO.InvalidDataException"></exception>
        internal static string GetMultipartBoundary(MediaTypeHeaderValue mediaType, int lengthLimit)
        {
            var boundary = HeaderUtilities.RemoveQuotes(mediaType.Boundary).Value;
            if (string.IsNullOrWhiteSpace(boundary))
            {
                throw new System.IO.InvalidDataException("Missing content-type boundary.");
            }

            if (boundary.Length > lengthLimit)
            {
                throw new System.IO.InvalidDataException(string.Format("Multipart boundary length limit {0} exceeded.", lengthLimit));
            }

            return  boundary;
        }

        /// <summary>
        /// Generates a response with headers.
        /// </summary>
        /// <param name="dataSets"></param>
        /// <param name="hasBulkdata"></param>
        /// <param name="hasNoData"></param>
        /// <param name="requestedMediaType"></param>
        /// <param name="sequencePath"></param>
        /// <param name="statusCode"></param>
        /// <returns></returns>
        internal static HttpResponseMessage CreateMultipartResponse(
            IEnumerable<DicomDataSet> dataSets,
           Func<DicomDataSet, ContentTypeList> hasBulkdata,
           Func<bool, string, ContentTypeList> hasNoData,
           Func<ContentTypeList, ContentType> requestedMediaType,
           Func<SequencePath, string> sequencePath, 
           HttpStatusCode statusCode =  HttpStatusCode.OK)
        {
            WebContent response;

            // An empty set gives 204 No Content through the error builder, so the same
            // cross-origin headers are still sent.
            if (!dataSets.Any())
            {
                return CreateErrorResponse(HttpStatusCode.NoContent, "");
            }

            response = WebContent.CreateFromDataSets(dataSets, hasBulkdata, hasNoData, requestedMediaType, sequencePath);

            // This runs after the parts are built, since it needs their content types; a JPEG
            // Baseline part with any dataset above 8 bits stored gives 400.
            if (dataSets.Any(q => q.BitsStored > 8) &&
                response.Parts.Any(q => q.GetContentType().TransferSyntax == TransferSyntaxes.JPEGBaseline)) return CreateErrorResponse(HttpStatusCode.BadRequest, "Transfer Syntax 1.2.840.10008.1.2.4.50 only supports 8 Bit Images");


            var http = new HttpResponseMessage(statusCode)
            {
                Content = RestfulRequest.ToHttpContent(response),
                Headers =
                {
                    { "Access-Control-Allow-Origin", "*"},
                    { "Access-Control-Max-Age", "86400"},
                    { "Access-Control-Allow-Methods", "GET" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            };
            return http;
        }

        /// <summary>
        /// Inserts a tag and value into a dataset.
        /// </summary>
        /// <param name="dataSet"></param>
        /// <param name="keywords"></param>
        /// <param name="value"></param>
        internal static void SetNestedValue(DicomDataSet dataSet, List<Keyword> keywords, string value)
        {
            var current = dataSet;

            if (keywords == null) return;
            if (!keywords.Any()) return;

            // Every keyword except the last is a sequence step; a missing sequence is created
            // holding one empty item, and only the first item is ever followed.
            foreach (var k in keywords.Take(keywords.Count - 1))
            {
                if (!current[k].ExistsWithValue)
                {
                    current.Add(k, "SQ", new DicomDataSetCollection { new DicomDataSet() });
                }

                // If an existing element at a step is not a sequence, the cast gives null and
                // indexing it throws.
                current = (current[k].Value as DicomDataSetCollection)[0];
            }

            // A value that is already present is never overwritten.
            if (current[keywords.Last()].ExistsWithValue) return;

            current.Add(keywords.Last(), value);
        }

        /// <summary>
        /// Builds the absolute URI of the current request
        /// </summary>
        /// <returns></returns>
        internal string GetAbsoluteUri()
        {
            return string.Concat(
                Request.Scheme,
                "://",
                Request.Host.ToUriComponent(),
                Request.PathBase.ToUriComponent(),
                Request.Path.ToUriComponent(),
                Request.QueryString.ToUriComponent());
        }
    }
}
