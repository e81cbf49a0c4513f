using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// STOW-RS client: stores data sets at {Destination}/studies as multipart/related
    /// application/dicom, one part per data set.
    /// </summary>
    public class StowWebClient : DicomWebClient, IStowWebClient
    {
        public StowWebClient(string Destination) : base(Destination)
        {
        }

        /// <summary>
        /// Stores the data sets written in TransferSyntax and returns the HTTP response; its status
        /// is 200 when all were stored, 202 when some were, and its body is the service's answer.
        /// </summary>
        public HttpResponseMessage Store(DicomDataSetCollection DataSets, string TransferSyntax)
        {
            return Post(DataSets.Select(ds => Encode(ds, TransferSyntax)), client => AddAcceptHeaders(client, RestfulResponse.XMLResponseMultiPart));
        }

        /// <summary>
        /// Stores the data sets and returns the service's answer (the referenced and failed SOP
        /// sequences), asked for in Encoding.
        /// </summary>
        public DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, string TransferSyntax)
        {
            Post(DataSets.Select(ds => Encode(ds, TransferSyntax)), client =>
            {
                if (Encoding == DicomDataEncoding.Xml)
                    AddXmlHeaders(client, RestfulResponse.XMLResponseMultiPart, new System.Collections.Generic.List<string> { TransferSyntax });
                else
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(ContentTypes.DicomJson.MainType, JsonResponseWeight));
            });
            return new RestfulResponse(Result.Content).Results.FirstOrDefault();
        }

        private static byte[] Encode(DicomDataSet dataSet, string transferSyntax)
        {
            var stream = new MemoryStream();
            dataSet.Write(stream, transferSyntax);
            return stream.ToArray();
        }

        /// <summary>
        /// Posts the encoded data sets, each as one application/dicom part.
        /// </summary>
        internal HttpResponseMessage Post(System.Collections.Generic.IEnumerable<byte[]> parts, System.Action<HttpClient> addAcceptHeaders)
        {
            var content = new MultipartContent("related");
            content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("type", "\"" + ContentTypes.MultipartDicom.SubType + "\""));
            foreach (var part in parts)
            {
                var partContent = new ByteArrayContent(part);
                partContent.Headers.ContentType = new MediaTypeHeaderValue(ContentTypes.MultipartDicom.SubType);
                content.Add(partContent);
            }
            using (var client = CreateClient())
            {
                addAcceptHeaders(client);
                Result = client.PostAsync(Destination.TrimEnd('/') + "/studies", content).Result;
                return Result;
            }
        }
    }
}
