/*
 * Implements WADO-style DICOMweb retrieval over HTTP. Each public method builds a URL from
 * Destination and the study, series and instance UIDs through GetURI, then opens its own
 * HttpClient. It sets TLS 1.2 and the certificate callback for https targets, adds a client
 * certificate when CertFile is set, copies ExtraHeaders, chooses Accept headers and issues a
 * blocking GET. The response is stored in Result and parsed by RestfulResponse. TransferSyntaxes
 * is the one piece of state shared across calls; it sets the Accept headers for native and
 * metadata retrieval and filters them for bulk data.
 */
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

namespace WelroVo.DicomWeb
{
    public class WadoWebClient : DicomWebClient, IWadoWebClient
    {
        /// <summary>
        /// Starts with only Explicit VR Little Endian; list order sets Accept priority in
        /// AppendTransferSyntaxToContenetType.
        /// </summary>
        private List<string> transferSyntaxes = new List<string> { WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian };

        public WadoWebClient(string Destination) : base(Destination)
        {
        }

        /// <summary>
        /// The setter replaces the list itself, so a caller's list is read by later requests.
        /// </summary>
        public List<string> TransferSyntaxes { get => transferSyntaxes; set => transferSyntaxes = value; }

        /// <summary>
        /// Only the three UIDs are taken from the data set, so no frames, beam number or UPS root
        /// are requested.
        /// </summary>
        public IEnumerable<DicomDataSet> RetrieveNative(DicomDataSet RetrieveDataSet) =>
            RetrieveNative(RetrieveDataSet.StudyUID, RetrieveDataSet.SeriesUID, RetrieveDataSet.InstanceUID);

        public IEnumerable<DicomDataSet> RetrieveNative(string StudyUID, string SeriesUID = null, string InstanceUID = null,
                int[] Frames = null, QueryRoot Root = QueryRoot.None, string SOPClassUID = null, int? BeamNumber = null)
        {
            string URI;

            if (Root == QueryRoot.None)
                URI = GetURI(StudyUID, SeriesUID, InstanceUID, Frames, BeamNumber);
            else
            {
                // Any root other than None takes the ups path: StudyUID, SeriesUID, Frames and
                // BeamNumber are ignored, and only InstanceUID and the optional SOPClassUID form
                // the path.
                URI = $"{Destination.TrimEnd('/')}/ups/{InstanceUID}";

                if (!string.IsNullOrWhiteSpace(SOPClassUID))
                    URI += "/" + SOPClassUID;
            }

            var messageHandler = default(HttpClientHandler);

            // Unlike the other methods, this tests the built URI rather than Destination; both
            // start with Destination, so the result is the same.
            if (URI.StartsWith("https"))
            {
                messageHandler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12, ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    // A client certificate is loaded only when CertFile is non-empty, and manual
                    // options make the handler send just this one.
                    messageHandler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    messageHandler.CheckCertificateRevocationList = false;
                    messageHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            // A null handler means plain http, so the default HttpClient is used; a new client is
            // made and disposed on every call.
            using (var client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler))
            {
                if (ExtraHeaders.Any())
                    foreach (var header in ExtraHeaders)
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // Sends one multipart DICOM Accept entry per entry in TransferSyntaxes, ranked by
                // list order.
                AppendTransferSyntaxToContenetType().AddAcceptHeaders(client);

                // The response is kept in Result so callers can inspect status and headers after
                // the call returns.
                Result = client.GetAsync(URI).Result;
                // 204 No Content returns an empty collection rather than parsing an empty body.
                if (Result.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return new DicomDataSetCollection();

                return new RestfulResponse(Result.Content).Results;
            }
        }

        public DicomDataSetCollection RetrieveMetaData(string StudyUID, string SeriesUID = null, string InstanceUID = null)
        {
            var URI = GetURI(StudyUID, SeriesUID, InstanceUID);

            var messageHandler = default(HttpClientHandler);

            if (Destination.StartsWith("https"))
            {
                messageHandler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12, ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    messageHandler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    messageHandler.CheckCertificateRevocationList = false;
                    messageHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }

            using (var client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler))
            {
                if (ExtraHeaders.Any())
                    foreach (var header in ExtraHeaders)
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // Metadata is requested as multipart XML with the configured transfer syntaxes
                // rather than as DICOM parts.
                AddXmlHeaders(client, RestfulResponse.XMLResponseMultiPart, TransferSyntaxes);

                // "/metadata" is appended after GetURI; if Frames were passed it would follow the
                // frames segment, but this method passes none.
                Result = client.GetAsync(URI + "/metadata").Result;
                if (Result.StatusCode == System.Net.HttpStatusCode.NoContent)
                    return new DicomDataSetCollection();

                return new RestfulResponse(Result.Content).Results;
            }
        }

        public Dictionary<HttpContentHeaders, byte[]> RetrieveRendered(string StudyUID, string SeriesUID = null, string InstanceUID = null, IEnumerable<int> Frames = null)
        {
            var URI = GetURI(StudyUID, SeriesUID, InstanceUID, Frames);

            var messageHandler = default(HttpClientHandler);

            if (Destination.StartsWith("https"))
            {
                messageHandler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12, ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    messageHandler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    messageHandler.CheckCertificateRevocationList = false;
                    messageHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
            else
                messageHandler = null;

            using (var client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler))
            {
                if (ExtraHeaders.Any())
                    foreach (var header in ExtraHeaders)
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // Rendered output accepts any media type and has no 204 check, so the server's
                // format and status pass straight to ReadHeaderBytes.
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

                Result = client.GetAsync(URI + "/rendered").Result;

                // Each part's bytes are keyed by its content headers, so callers read the media
                // type from the key.
                return RestfulResponse.ReadHeaderBytes(Result.Content);
            }
        }

        public void AppendBulkData(DicomDataSetCollection DataSets)
        {
            // Exactly one distinct study UID is required; an empty collection gives zero and
            // throws as well.
            var StudyUID = DataSets.Select(ds => ds.StudyUID).Distinct();
            if (StudyUID.Count() != 1)
                throw new DicomException(999, "AppendBulkData is only suitable for instances within a single study");

            var seriesUID = DataSets.Select(ds => ds.SeriesUID).Distinct();
            var sopUID = DataSets.Select(ds => ds.InstanceUID).Distinct();

            // Series and instance are added only when every data set shares one; for example two
            // instances in one series give a series-level URI.
            var URI = GetURI(StudyUID.First(),
                 seriesUID.Count() == 1 ? seriesUID.First() : null,
                 sopUID.Count() == 1 ? sopUID.First() : null);

            var messageHandler = default(HttpClientHandler);

            if (Destination.StartsWith("https"))
            {
                messageHandler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12, ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };

                if (!string.IsNullOrEmpty(CertFile))
                {
                    messageHandler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    messageHandler.CheckCertificateRevocationList = false;
                    messageHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
            }
            else
                messageHandler = null;

            using (var client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler))
            {
                if (ExtraHeaders.Any())
                    foreach (var header in ExtraHeaders)
                        client.DefaultRequestHeaders.Add(header.Key, header.Value);

                // Only visible content types whose transfer syntax is configured, or that have
                // none, are offered in Accept.
                new ContentTypeList(TransferSyntaxLister.VisibleContentTypes()
                        .Where(t => TransferSyntaxes.Contains(t.TransferSyntax) || string.IsNullOrEmpty(t.TransferSyntax)))
                    .AddAcceptHeaders(client);

                Result = client.GetAsync(URI.ToString()).Result;

                // 204 No Content carries no parts, so every URI is one the server did not return.
                var response = Result.StatusCode == System.Net.HttpStatusCode.NoContent ? null : new RestfulResponse(Result.Content);

                // Every data set is merged, even after 204, so its bulk data URIs resolve to null.
                foreach (DicomDataSet dataSet in DataSets)
                    dataSet.MergeBulkData((uri, t) =>
                        {
                            // The lookup is by exact URI string; the second lambda argument is not
                            // used.
                            return response != null && response.BulkData.ContainsKey(uri)
                                    ? response.BulkData[uri]
                                    : null;
                        }, true);
            }
        }

        /// <summary>
        /// Priority falls by 0.05 per position: index 0 gets 1.0, index 1 gets 0.95 and index 2
        /// gets 0.9, so positions past 20 would get zero or negative values.
        /// </summary>
        private ContentTypeList AppendTransferSyntaxToContenetType() {
            ContentTypeList media = new ContentTypeList();

            for (int i = 0; i < TransferSyntaxes.Count; i++)
            {
                media.Add(new ContentType(ContentTypes.MultipartDicom.SubType, TransferSyntaxes[i], 1 - (i / 20.0f), true));
            }

            return media;
        }

        /// <summary>
        /// Segments are added only for non-blank values, so a blank SeriesUID skips straight to
        /// instances.
        /// </summary>
        private string GetURI(string StudyUID, string SeriesUID = null, string SOPInstanceUID = null,
                            IEnumerable<int> Frames = null, int? BeamNumber = null )
        {
            var URI = Destination;
            if (!URI.EndsWith("/"))
                URI += "/";

            if (!string.IsNullOrWhiteSpace(StudyUID))
                URI += "studies/" + StudyUID;

            if (!string.IsNullOrWhiteSpace(SeriesUID))
                URI += "/series/" + SeriesUID;

            if (!string.IsNullOrWhiteSpace(SOPInstanceUID))
            {
                URI += "/instances/" + SOPInstanceUID;

                // BeamNumber is appended only under an instance segment, as
                // "/instances/{uid}/{beam}"; without an instance it is dropped.
                if (BeamNumber != null)
                    URI += string.Format("/{0}", BeamNumber);
            }

            // Frames are appended whenever given, even without an instance, and an empty sequence
            // leaves "/frames/" with no numbers.
            if (Frames != null)
                URI += "/frames/" + string.Join(",", Frames.Select(f => f.ToString()));

            return URI;
        }
    }
}
