using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// What the DICOMweb clients share: the service address, extra request headers, TLS settings,
    /// the weights of the JSON and XML answers they accept and the last HTTP response.
    /// </summary>
    public abstract class DicomWebClient
    {
        private readonly string destination;
        private readonly Dictionary<string, string> extraHeaders = new Dictionary<string, string>();

        protected DicomWebClient(string Destination)
        {
            destination = Destination;
        }

        /// <summary>
        /// The base URL of the service, e.g. https://localhost:9090/Qido.
        /// </summary>
        public string Destination => destination;

        /// <summary>
        /// Headers added to every request, by name.
        /// </summary>
        public Dictionary<string, string> ExtraHeaders => extraHeaders;

        /// <summary>
        /// Checks the server certificate of https requests.
        /// </summary>
        public Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> ServerCertificateCustomValidationCallback { get; set; }

        /// <summary>
        /// A client certificate file (PFX) sent on https requests, with its password.
        /// </summary>
        public string CertFile { get; set; }

        public string CertPassword { get; set; }

        public float JsonResponseWeight { get; set; } = 1.0f;

        public float XmlResponseWeight { get; set; } = 0.9f;

        /// <summary>
        /// The HTTP response of the last call.
        /// </summary>
        public HttpResponseMessage Result { get; protected set; }

        /// <summary>
        /// A client for one call: TLS 1.2 with the certificate settings for https, and the extra
        /// headers.
        /// </summary>
        internal HttpClient CreateClient()
        {
            HttpClient client;
            if (Destination.StartsWith("https"))
            {
                var handler = new HttpClientHandler { SslProtocols = System.Security.Authentication.SslProtocols.Tls12, ServerCertificateCustomValidationCallback = ServerCertificateCustomValidationCallback };
                if (!string.IsNullOrEmpty(CertFile))
                {
                    handler.ClientCertificates.Add(new X509Certificate2(CertFile, CertPassword));
                    handler.CheckCertificateRevocationList = false;
                    handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                }
                client = new HttpClient(handler);
            }
            else
                client = new HttpClient();
            foreach (var header in ExtraHeaders)
                client.DefaultRequestHeaders.Add(header.Key, header.Value);
            return client;
        }

        /// <summary>
        /// Accepts DICOM JSON and DICOM XML (multipart when xmlMultiPart is set) with their weights.
        /// </summary>
        protected void AddAcceptHeaders(HttpClient client, bool xmlMultiPart)
        {
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/dicom+json", JsonResponseWeight));
            new ContentTypeList(new ContentType(ContentTypes.MultipartDicomXml.SubType, null, XmlResponseWeight, xmlMultiPart)).AddAcceptHeaders(client);
        }

        /// <summary>
        /// Accepts multipart native DICOM in each of the transfer syntaxes.
        /// </summary>
        protected void AddAcceptHeaders(List<string> transferSyntaxes, HttpClient client)
        {
            new ContentTypeList(transferSyntaxes.Select(ts => new ContentType(ContentTypes.MultipartDicom.SubType, ts, null, true))).AddAcceptHeaders(client);
        }

        /// <summary>
        /// Accepts DICOM XML, multipart when multiPart is set, with bulk data in each of the
        /// transfer syntaxes.
        /// </summary>
        protected void AddXmlHeaders(HttpClient client, bool multiPart, List<string> transferSyntaxes)
        {
            new ContentTypeList(transferSyntaxes.Select(ts => new ContentType(ContentTypes.MultipartDicomXml.SubType, ts, XmlResponseWeight, multiPart))).AddAcceptHeaders(client);
        }

        /// <summary>
        /// The media type of a body sent in the given encoding: multipart DICOM JSON, DICOM XML or
        /// native DICOM (the server reads request bodies as multipart).
        /// </summary>
        protected ContentType ReturnContentTypeForEncoding(DicomDataEncoding Encoding, string TransferSyntax)
        {
            switch (Encoding)
            {
                case DicomDataEncoding.Json: return new ContentType(ContentTypes.MultipartDicomJson.SubType, TransferSyntax, null, true);
                case DicomDataEncoding.Xml: return new ContentType(ContentTypes.MultipartDicomXml.SubType, TransferSyntax, null, true);
                default: return new ContentType(ContentTypes.MultipartDicom.SubType, TransferSyntax, null, true);
            }
        }

        /// <summary>
        /// Adds "?parameter" to an empty query and "&amp;parameter" after that.
        /// </summary>
        protected static void AppendSearchParameter(ref string query, string parameter)
        {
            query += (string.IsNullOrEmpty(query) ? "?" : "&") + parameter;
        }

        /// <summary>
        /// One search parameter for an attribute: its keyword (or eight hex digits when useNames is
        /// off), dotted through the sequences above it, "=" and its values separated by '\'.
        /// An empty attribute gives "Keyword=", which asks for it to be returned.
        /// </summary>
        internal static string Encode(SequencePath path, bool useNames)
        {
            var name = string.Join(".", path.ParentAttributes.Select(a => useNames && !string.IsNullOrEmpty(a.Keyword) ? a.Keyword : string.Format("{0:X4}{1:X4}", a.Group, a.Element)));
            // An attribute without data (RawData empty) is a return key, whatever its Value reads as
            // (an empty US attribute reads as 0).
            var value = path.TargetAttribute.RawData?.Length > 0 ? path.TargetAttribute.Value : null;
            // DA, TM and DT read as .NET dates, so they are sent in their DICOM text form.
            var text = value != null && new[] { "DA", "TM", "DT" }.Contains(path.TargetAttribute.VR) ? path.TargetAttribute.String
                : value is Array array && !(value is string) ? string.Join("\\", array.Cast<object>()) : value?.ToString() ?? "";
            return name + "=" + text;
        }
    }
}
