using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using WelroVo.UIDs;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Specialised list of ContentType objects
    /// </summary>
    internal class ContentTypeList : List<ContentType>
    {
        /// <summary>
        /// Object constructor
        /// </summary>
        public ContentTypeList()
        {
        }

        /// <summary>
        /// Object constructor
        /// </summary>
        /// <param name="Content">
        /// ContentType object to add to the list
        /// </param>

        public ContentTypeList(ContentType Content)
        {
            Add(Content);
        }

        /// <summary>
        /// Object constructor
        /// </summary>
        /// <param name="Content">
        /// ContentType object list
        /// </param>

        public ContentTypeList(IEnumerable<ContentType> Content)
        {
            AddRange(Content);
        }

        /// <summary>
        /// Return a ContentTypeList that matches the content of a given dataset
        /// </summary>
        /// <param name="d">
        /// The dataset to use as a reference for the ContentTypeList
        /// </param>
        /// <returns>
        /// A CotentTypeList object listing content types that are compatible with the given dataset
        /// </returns>

        public ContentTypeList CompatibleContentTypeList(DicomDataSet d)
        {
            // Keeps every transfer syntax except the two JPEG ones, and keeps those only when
            // BitsStored fits: at most 8 bits for 1.2.840.10008.1.2.4.50 and at most 12 for
            // 1.2.840.10008.1.2.4.51. A 12-bit image keeps .51 but drops .50. The result is a new
            // list and this one is left unchanged.
            return new ContentTypeList(
                this.Where(s =>
                    (s.TransferSyntax == "1.2.840.10008.1.2.4.50" && d.BitsStored <= 8) ||
                    (s.TransferSyntax == "1.2.840.10008.1.2.4.51" && d.BitsStored <= 12) ||
                    (s.TransferSyntax != "1.2.840.10008.1.2.4.50" && s.TransferSyntax != "1.2.840.10008.1.2.4.51")
                    ));
        }

        /// <summary>
        /// Add this content type list to a http client object
        /// </summary>
        /// <param name="client">
        /// http client object to be updated
        /// </param>

        public void AddToHeaders(HttpClient client)
        {
            // Each entry is appended to the client's default Accept header, so calling this twice
            // on one client lists every type twice. If ToMediaType does not return a
            // MediaTypeWithQualityHeaderValue, the cast yields null.
            foreach (ContentType c in this)
                client.DefaultRequestHeaders.Accept.Add(c.ToMediaType(true, true) as MediaTypeWithQualityHeaderValue);
        }

        /// <summary>
        /// Create  standard content type list for QIDO-RS responses
        /// </summary>
        /// <returns>
        /// Corresponding ContentTypeList object
        /// </returns>

        public static ContentTypeList QidoResponseTypes()
        {
            // Only JSON and XML are offered here. The JSON entries are built from MainType as
            // single-part, and the XML entries from SubType as multipart.
            return new ContentTypeList
            {
                new ContentType(ContentTypes.JsonSinglePart.MainType, TransferSyntaxes.ImplicitVRLittleEndian, Multi:false),
                new ContentType(ContentTypes.JsonSinglePart.MainType, TransferSyntaxes.ExplicitVRLittleEndian, Multi:false),
                new ContentType(ContentTypes.DicomXML.SubType, TransferSyntaxes.ImplicitVRLittleEndian, Multi:true),
                new ContentType(ContentTypes.DicomXML.SubType, TransferSyntaxes.ExplicitVRLittleEndian, Multi:true)
            };
        }

        /// <summary>
        /// Create standard content type list for STOW-RS response
        /// </summary>
        /// <returns>
        /// Corresponding ContentTypeList object
        /// </returns>

        public static ContentTypeList StowResponseTypes()
        {
            // Same as the QIDO list, plus native DICOM as single-part for both little-endian
            // syntaxes.
            return new ContentTypeList
            {
                new ContentType(ContentTypes.JsonSinglePart.MainType, TransferSyntaxes.ImplicitVRLittleEndian, Multi:false),
                new ContentType(ContentTypes.JsonSinglePart.MainType, TransferSyntaxes.ExplicitVRLittleEndian, Multi:false),
                new ContentType(ContentTypes.DicomXML.SubType, TransferSyntaxes.ImplicitVRLittleEndian, Multi:true),
                new ContentType(ContentTypes.DicomXML.SubType, TransferSyntaxes.ExplicitVRLittleEndian, Multi:true),
                new ContentType(ContentTypes.NativeDicom.SubType, TransferSyntaxes.ImplicitVRLittleEndian, Multi:false),
                new ContentType(ContentTypes.NativeDicom.SubType, TransferSyntaxes.ExplicitVRLittleEndian, Multi:false)
            };
        }

        /// <summary>
        /// Create a list of content types based on request type and transfer syntaxes
        /// </summary>
        /// <param name="TransferSyntaxList">
        /// Transfer syntax list
        /// </param>
        /// <returns>
        /// ContentTypeList
        /// </returns>

        public static ContentTypeList WadoResponseTypes(IEnumerable<string> TransferSyntaxList)
        {
            ContentTypeList list = new ContentTypeList();
            ContentType[] types = new ContentType[] { ContentTypes.NativeDicom, ContentTypes.JsonSinglePart, ContentTypes.JsonMultiPart, ContentTypes.DicomXML, ContentTypes.OctetStream };

            // The outer loop runs over the media types and the inner loop over the syntaxes, so
            // entries are grouped by media type in the order of the types array. With 2 syntaxes
            // the list holds 5 × 2 = 10 entries.
            for(int t = 0; t < types.Length; t++)
            {
                var s = types[t];
                foreach(string x in TransferSyntaxList)
                {
                    string SubType;
                    float Weight = 1f;

                    // A type without a SubType uses its MainType and is marked single-part. A type
                    // with a SubType uses the SubType and is marked multipart.
                    if (string.IsNullOrEmpty(s.SubType))
                    {
                        SubType = s.MainType;
                    }
                    else
                    {
                        SubType = s.SubType;

                        // Octet-stream paired with Explicit VR Little Endian gets weight 1.1 and
                        // every other entry gets 1. This puts it first once the list is ordered by
                        // weight.
                        if (s.SubType == "application/octet-stream" && x == TransferSyntaxes.ExplicitVRLittleEndian)
                            Weight = 1.1f;
                    }

                    list.Add(new ContentType(SubType, x, Weight, !string.IsNullOrEmpty(s.SubType)));
                }
            }

            return list;
        }

        /// <summary>
        /// Create a list of content types based on request type and transfer syntaxes
        /// </summary>
        /// <param name="TransferSyntaxList">
        /// Transfer syntax list
        /// </param>
        /// <returns>
        /// ContentTypeList
        /// </returns>

        public static ContentTypeList WadoMetaDataResponseTypes(IEnumerable<string> TransferSyntaxList)
        {
            ContentTypeList list = new ContentTypeList();

            // Each syntax gives three entries in a fixed order: single-part JSON, multipart JSON
            // and XML.
            foreach (string x in TransferSyntaxList)
            {
                list.Add(new ContentType(ContentTypes.JsonSinglePart.MainType, x, Multi: false));
                list.Add(new ContentType(ContentTypes.JsonMultiPart.SubType, x));
                list.Add(new ContentType(ContentTypes.DicomXML.SubType, x, Multi: true));
            }

            return list;
        }

        /// <summary>
        /// Keeps only the entries that match at least one entry of filter, and copies each one with
        /// its AdjustedWeight as its Weight. An empty filter gives an empty result.
        /// </summary>
        internal IEnumerable<ContentType> RankBy(IEnumerable<ContentType> filter)
        {
            List<ContentType> list = new List<ContentType>();

            foreach(ContentType c in this)
            {
                if (filter.Where(x => x.Matches(c)).Any())
                    list.Add(new ContentType(c.Type, c.TransferSyntax, Multi:c.Multi){Weight = c.AdjustedWeight});
            }

            // OrderByDescending is a stable sort, so entries with equal weight keep their list
            // order. The sort is deferred and runs each time the result is enumerated.
            return list.OrderByDescending(x => x.Weight);
        }
    }
}
