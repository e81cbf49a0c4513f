/*
 * Builds and filters ordered lists of DICOM content types, each pairing a media type with a
 * transfer syntax, a multipart flag and an optional weight. The static factories build a list from
 * the types a caller supports or from fixed defaults. ForDataSet then drops the JPEG syntaxes that
 * cannot carry the dataset's bit depth. A list can either be written into an HttpClient's Accept
 * headers or matched against what the other side accepts. SelectAcceptable returns the matching
 * entries ranked by weight.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using WelroVo.DicomWeb;
using WelroVo.UIDs;

namespace WelroVo
{
    internal class ContentTypeList : List<ContentType>
    {
        public ContentTypeList()
        {
        }

        public ContentTypeList(ContentType contentType)
        {
            Add(contentType);
        }

        public ContentTypeList(IEnumerable<ContentType> contentTypes)
        {
            AddRange(contentTypes);
        }

        /// <summary>
        /// Returns a new list and leaves this one unchanged, keeping order. JPEGBaseline survives
        /// only up to 8 bits stored, JPEGExtended only up to 12, and every other syntax is kept.
        /// For example, with BitsStored 12 baseline is dropped and extended kept; with 16 both are
        /// dropped.
        /// </summary>
        public ContentTypeList ForDataSet(DicomDataSet dataSet)
        {
            return new ContentTypeList(this.Where(contentType =>
            {
                if (contentType.TransferSyntax == TransferSyntaxes.JPEGBaseline && dataSet.BitsStored > 8)
                {
                    return false;
                }
                if (contentType.TransferSyntax == TransferSyntaxes.JPEGExtended)
                {
                    return dataSet.BitsStored <= 12;
                }
                return true;
            }));
        }

        /// <summary>
        /// Headers go on DefaultRequestHeaders, so they apply to every later request made through
        /// this client, in list order. Calling this twice adds each entry twice.
        /// </summary>
        public void AddAcceptHeaders(HttpClient client)
        {
            foreach (ContentType item in this)
            {
                client.DefaultRequestHeaders.Accept.Add(item.ToMediaType(true, true) as MediaTypeWithQualityHeaderValue);
            }
        }

        /// <summary>
        /// Two single-part JSON and two multipart XML entries over the implicit and explicit
        /// little-endian syntaxes, all unweighted.
        /// </summary>
        public static ContentTypeList CreateDefault()
        {
            return new ContentTypeList
            {
                new ContentType(ContentTypes.DicomJson.MainType, TransferSyntaxes.ImplicitVRLittleEndian, null, false),
                new ContentType(ContentTypes.DicomJson.MainType, TransferSyntaxes.ExplicitVRLittleEndian, null, false),
                new ContentType(ContentTypes.MultipartDicomXml.SubType, TransferSyntaxes.ImplicitVRLittleEndian, null, true),
                new ContentType(ContentTypes.MultipartDicomXml.SubType, TransferSyntaxes.ExplicitVRLittleEndian, null, true)
            };
        }

        /// <summary>
        /// Holds the same four entries as CreateDefault.
        /// </summary>
        public static ContentTypeList CreateFallback()
        {
            return new ContentTypeList
            {
                new ContentType(ContentTypes.DicomJson.MainType, TransferSyntaxes.ImplicitVRLittleEndian, null, false),
                new ContentType(ContentTypes.DicomJson.MainType, TransferSyntaxes.ExplicitVRLittleEndian, null, false),
                new ContentType(ContentTypes.MultipartDicomXml.SubType, TransferSyntaxes.ImplicitVRLittleEndian, null, true),
                new ContentType(ContentTypes.MultipartDicomXml.SubType, TransferSyntaxes.ExplicitVRLittleEndian, null, true)
            };
        }

        /// <summary>
        /// Produces five entries per syntax, grouped by base type. For example, two syntaxes give
        /// ten entries, and transferSyntaxes is enumerated once for each base type.
        /// </summary>
        public static ContentTypeList ParseContentTypes(IEnumerable<string> transferSyntaxes)
        {
            ContentTypeList list = new ContentTypeList();
            ContentType[] array = new ContentType[5]
            {
                ContentTypes.MultipartDicom,
                ContentTypes.DicomJson,
                ContentTypes.MultipartDicomJson,
                ContentTypes.MultipartDicomXml,
                ContentTypes.MultipartOctetStream
            };
            foreach (ContentType contentType in array)
            {
                foreach (string transferSyntax in transferSyntaxes)
                {
                    // A base with a SubType yields a multipart entry named by that SubType;
                    // otherwise the MainType is used and the entry is single-part.
                    string type = string.IsNullOrEmpty(contentType.SubType) ? contentType.MainType : contentType.SubType;
                    float weight = 1f;
                    if (!string.IsNullOrEmpty(contentType.SubType)
                        && contentType.SubType.Equals("application/octet-stream")
                        && transferSyntax.Equals(TransferSyntaxes.ExplicitVRLittleEndian))
                    {
                        // Only the octet-stream subtype paired with explicit little-endian is
                        // lifted above the default 1, so it ranks first after sorting.
                        weight = 1.1f;
                    }
                    list.Add(new ContentType(type, transferSyntax, weight, !string.IsNullOrEmpty(contentType.SubType)));
                }
            }
            return list;
        }

        /// <summary>
        /// Each syntax gets three unweighted entries, for single-part JSON, multipart JSON and
        /// multipart XML.
        /// </summary>
        public static ContentTypeList FromTransferSyntaxes(IEnumerable<string> transferSyntaxes)
        {
            ContentTypeList list = new ContentTypeList();
            foreach (string transferSyntax in transferSyntaxes)
            {
                list.Add(new ContentType(ContentTypes.DicomJson.MainType, transferSyntax, null, false));
                list.Add(new ContentType(ContentTypes.MultipartDicomJson.SubType, transferSyntax, null, true));
                list.Add(new ContentType(ContentTypes.MultipartDicomXml.SubType, transferSyntax, null, true));
            }
            return list;
        }

        /// <summary>
        /// Keeps only the entries that match at least one accepted candidate, and copies each with
        /// Weight set to its AdjustedWeight. Because OrderByDescending is a stable sort, entries
        /// with equal weights stay in list order.
        /// </summary>
        internal IEnumerable<ContentType> SelectAcceptable(IEnumerable<ContentType> accepted)
        {
            List<ContentType> list = new List<ContentType>();
            foreach (ContentType item in this)
            {
                if (!accepted.Where(candidate => candidate.Matches(item)).Any())
                {
                    continue;
                }
                list.Add(new ContentType(item.Type, item.TransferSyntax, null, item.Multi)
                {
                    Weight = item.AdjustedWeight
                });
            }
            return list.OrderByDescending(contentType => contentType.Weight);
        }
    }
}
