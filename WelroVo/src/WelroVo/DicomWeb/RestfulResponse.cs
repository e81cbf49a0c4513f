/*
 * Turns a DICOMweb HTTP reply into parsed DICOM data sets plus a table of bulk-data parts keyed by
 * their Content-Location URI. The reply can arrive as an HttpContent or as an ASP.NET Core
 * MultipartReader. Each part or section is routed by media type: DICOM binary, JSON and XML go
 * into Results, and other parts that carry a location go into BulkData. After construction,
 * ResolveInternalUris hands GetBulkData to each data set so its bulk-data references can be filled
 * from that table. Reads block on their async calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Validation;
using Microsoft.AspNetCore.WebUtilities;

namespace WelroVo.DicomWeb
{
    public class RestfulResponse
    {
        public static readonly bool XMLResponseMultiPart = true;
        Dictionary<Uri, HttpContent> bulkData = new Dictionary<Uri, HttpContent>();
        DicomDataSetCollection results = new DicomDataSetCollection();
        public Dictionary<Uri, HttpContent> BulkData { get { return bulkData; } set { bulkData = value; } }
        public DicomDataSetCollection Results { get { return results; } set { results = value; } }
        /// <summary>
        /// Multipart content is parsed part by part; a non-multipart body is parsed as a single
        /// part.
        /// </summary>
        public RestfulResponse(HttpContent content)
        {
            ForEachPart(content, part =>
            {
                ParseIndividualContent(part);
            });
        }

        /// <summary>
        /// Reads sections one at a time, blocking on each read, until the reader returns null at
        /// the end of the body.
        /// </summary>
        public RestfulResponse(MultipartReader reader, int maxBodySize)
        {
            var section = reader.ReadNextSectionAsync().Result;
            while (section != null)
            {
                ParseSection(section, maxBodySize);
                section = reader.ReadNextSectionAsync().Result;
            }
        }

        /// <summary>
        /// Returns the raw bytes of each part keyed by that part's header object, so two parts with
        /// equal header values are still separate entries.
        /// </summary>
        internal static Dictionary<HttpContentHeaders, byte[]> ReadHeaderBytes(HttpContent content)
        {
            var headers = new Dictionary<HttpContentHeaders, byte[]>();
            ForEachPart(content, part =>
            {
                var bytes = part.ReadAsByteArrayAsync().Result;
                headers.Add(part.Headers, bytes);
            });
            return headers;
        }

        internal void ParseSection(MultipartSection section, int maxBodySize)
        {
            var contentType = GetContentType(section.ContentType);
            switch (contentType.Type)
            {
                case "application/dicom":
                    // maxBodySize is only the starting capacity, not a limit: the MemoryStream
                    // grows past it if the section is larger.
                    var mls = new MemoryStream(maxBodySize);
                    try
                    {
                        section.Body.CopyToAsync(mls).Wait();
                        mls.Position = 0;
                        Results.Add(new DicomDataSet(mls.ToArray()));
                    }
                    finally { mls?.Dispose(); }
                    break;
                case "application/dicom+json":
                    var ms = new MemoryStream(maxBodySize);
                    try
                    {
                        section.Body.CopyToAsync(ms).Wait();
                        ms.Position = 0;
                        Results.ReadJson(ms, contentType.TransferSyntax);
                    }
                    finally { ms?.Dispose(); }
                    break;
                case "application/dicom+xml":
                    ms = new MemoryStream(maxBodySize);
                    try
                    {
                        section.Body.CopyToAsync(ms).Wait();
                        ms.Position = 0;
                        // Unlike ParseIndividualContent, XML sections are read here with
                        // validation turned off.
                        var dds = new DicomDataSet { ValidationOptions = ValidationOptions.None };
                        dds.ReadXml(ms, contentType.TransferSyntax);
                        Results.Add(dds);
                    }
                    finally { ms?.Dispose(); }
                    break;
                default:
                    // Sections of any other type are kept only when they carry a Content-Location;
                    // the rest are dropped.
                    if (section.Headers.ContainsKey("Content-Location"))
                    {
                        // The buffer is not disposed here because the StreamContent stored in
                        // BulkData reads from it later.
                        var ms1 = new MemoryStream(maxBodySize);
                        section.Body.CopyToAsync(ms1).Wait();
                        ms1.Position = 0;
                        var sc1 = new StreamContent(ms1);
                        // When GetContentType found no image/ or application/ type, as for
                        // text/plain, the media type is taken from the raw header up to its first
                        // semicolon.
                        var mtHeader = new MediaTypeHeaderValue(contentType.Type != "" ? contentType.Type : section.ContentType.Split(';')[0].Trim());
                        // The transfer-syntax parameter is added even when it is empty.
                        mtHeader.Parameters.Add(new NameValueHeaderValue("transfer-syntax", contentType.TransferSyntax));
                        sc1.Headers.ContentType = mtHeader;
                        // Dictionary.Add throws if two sections share a Content-Location.
                        BulkData.Add(new Uri(section.Headers["Content-Location"].ToString()), sc1);
                    }
                    break;
            }
        }

        /// <summary>
        /// Scans the semicolon-separated parts: application/dicom+json; transfer-syntax="x" yields
        /// type application/dicom+json and transfer syntax x, the +1 skipping the equals sign. A
        /// later matching part overwrites an earlier one. The quality factor and certified flag are
        /// always returned as 1 and false.
        /// </summary>
        static ContentType GetContentType(string mimeType)
        {
            float qualityFactor = 1;
            var type = "";
            var transferSyntax = "";
            bool isDefaultCertified = false;
            var ctParts = mimeType.Trim().Split(';');
            for (int i = 0; i < ctParts.Length; i++)
            {
                var ctPart = ctParts[i].Trim();
                if (ctPart.StartsWith("transfer-syntax"))
                    transferSyntax = ctPart.Substring("transfer-syntax".Length + 1).Replace("\"", "");
                else if (ctPart.StartsWith("image/"))
                    type = ctPart;
                else if (ctPart.StartsWith("application/"))
                    type = ctPart;
            }
            return new ContentType(type, transferSyntax, qualityFactor, isDefaultCertified);
        }

        internal static void ForEachPart(HttpContent content, Action<HttpContent> parse)
        {
            if (content.IsMimeMultipartContent())
            {
                MultipartMemoryStreamProvider provider = null;
                // The whole multipart body is read on a dedicated long-running task, and the
                // caller blocks until every part is buffered in memory.
                Task.Factory.StartNew(()=>{ provider = content.ReadAsMultipartAsync().Result; return provider; }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Wait();
                var enm = provider.Contents.GetEnumerator();
                try
                {
                    while (true)
                    {
                        // Returning here still runs the finally block that disposes the
                        // enumerator.
                        if (!enm.MoveNext())
                            return;
                        var part = enm.Current;
                        parse(part);
                    }
                }
                finally { enm.Dispose(); }
            }
            else
                parse(content);
        }

        void ParseIndividualContent(HttpContent content)
        {
            var contentType = new ContentType(content.Headers.ContentType);
            // text/plain is parsed as JSON here, whereas ParseSection keeps text parts only as
            // bulk data.
            switch (contentType.Type)
            {
                case "application/dicom": Results.Add(new DicomDataSet(content.ReadAsStreamAsync().Result)); break;
                case "text/plain":
                case "application/dicom+json": Results.ReadJson(content.ReadAsStreamAsync().Result, contentType.TransferSyntax); break;
                case "application/dicom+xml":
                    var dds = new DicomDataSet();
                    dds.ReadXml(content.ReadAsStreamAsync().Result, contentType.TransferSyntax);
                    Results.Add(dds);
                    break;
                default:
                    if (content.Headers.ContentLocation != null)
                        BulkData.Add(content.Headers.ContentLocation, content);
                    break;
            }
        }

        /// <summary>
        /// Call after construction; each data set pulls its bulk data through GetBulkData, and
        /// RequireAllData is passed on unchanged.
        /// </summary>
        public void ResolveInternalUris(bool RequireAllData)
        {
            foreach (var ds in Results)
                ds.MergeBulkData(GetBulkData, RequireAllData);
        }

        /// <summary>
        /// The lookup uses only the URI; an unknown URI yields null rather than throwing.
        /// </summary>
        HttpContent GetBulkData(Uri uri, string fileName)
        {
            if (BulkData.ContainsKey(uri))
                return BulkData[uri];
            else
                return null;
        }
    }
}
