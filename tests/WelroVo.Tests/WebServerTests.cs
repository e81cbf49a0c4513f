/*
 * Starts the library's DicomWebServer in process and tests its HTTP side with plain HttpClient
 * requests and curl. WebFixture's static constructor picks a free loopback port and makes a
 * self-signed localhost certificate as a pfx. It then wires the server's QIDO, STOW, WADO and
 * worklist events to a shared in-memory store, starts the host and polls until the port accepts
 * connections. The handlers keep the last request in static fields that tests read after their
 * call returns. That is why the tests of the DicomWeb collection must run one at a time.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelroVo.DicomWeb;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which both test classes need because
/// they read and clear the same static fields.
/// </summary>
[CollectionDefinition("DicomWeb")]
public class DicomWebCollection
{
}

/// <summary>
/// The library's DICOMweb server built as Listen builds it (behind its Acceptor check) on a free
/// loopback port, https with a certificate made here, answering from an in-memory store.
/// DicomWebServer.GetCurrent() serves the live server made last in the process, so there is one.
/// </summary>
internal static class WebFixture
{
    /// <summary>
    /// Static field initializers run in order before the static constructor, so Server, Stored and
    /// Image all exist when the constructor wires the handlers and adds Image.
    /// </summary>
    public static readonly DicomWebServer Server = new DicomWebServer();
    public static readonly string BaseUri;
    /// <summary>
    /// The whole store: STOW adds to it, QIDO filters it by PatientID and WADO by InstanceUID.
    /// </summary>
    public static readonly List<DicomDataSet> Stored = new List<DicomDataSet>();
    public static readonly DicomDataSet Image = MakeImage("WEB-1");
    public static QidoEventArgs LastQido;
    public static string LastQidoUrl, LastQidoAccept;
    public static StowEventArgs LastStow;
    /// <summary>
    /// Every worklist event in arrival order; the Create entries are also the work items that
    /// Search and Retreive return.
    /// </summary>
    public static readonly List<WorklistEventArgs> Worklist = new List<WorklistEventArgs>();

    static WebFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The certificate is valid from a day before now to a week after, with localhost as its
        // DNS name, matching the host in BaseUri.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7));
        // The pfx file name carries the port, so fixtures in different test processes do not
        // overwrite each other's certificate.
        string pfx = Path.Combine(Path.GetTempPath(), $"welrovo-web-{port}.pfx");
        File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "test"));

        Stored.Add(Image);
        Server.QidoReceived += e =>
        {
            LastQido = e;
            LastQidoUrl = e.Request.Path + e.Request.QueryString;
            LastQidoAccept = e.Request.Headers["Accept"].ToString();
            var query = e.QueryDataSet();
            // Results are the stored data sets whose PatientID equals the query's, so
            // PatientID=NONE gives an empty collection.
            e.Results = new DicomDataSetCollection { Stored.Where(ds => ds.PatientID == query.PatientID) };
        };
        Server.StowReceived += e =>
        {
            LastStow = e;
            foreach (DicomDataSet ds in e.DataSets)
            {
                Stored.Add(ds);
                // Each received data set is stored and marked successful; the server builds the
                // reference returned to the client.
                e.SetSuccess(ds);
            }
        };
        // An empty list comes back as 204 No Content in the tests below.
        Server.WadoReceived += e => e.ReturnData(Stored.Where(ds => ds.InstanceUID == e.InstanceUID).ToList(), false);
        Server.WorklistReceived += e =>
        {
            Worklist.Add(e);
            // Search and Retreive both answer with the work item of every Create recorded so far;
            // every operation is marked successful.
            if (e.Operation == WorkItemOperation.Search || e.Operation == WorkItemOperation.Retreive)
                e.Results = new DicomDataSetCollection { Worklist.Where(w => w.Operation == WorkItemOperation.Create).Select(w => w.WorkItem) };
            e.SetSuccess();
        };

        BaseUri = $"https://localhost:{port}";
        Server.StartHost(BaseUri, pfx, "test");
        // Polls up to 100 times, 100 ms apart, until a TCP connection to the port succeeds; if it
        // never does, the loop just ends and tests fail on their first request.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>An 8-bit 16x16 gradient with a 3000-byte ICC profile (above the 2000-byte bulk threshold).</summary>
    public static DicomDataSet MakeImage(string patientId)
    {
        var ds = new DicomDataSet
        {
            { Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7" },
            { Keyword.PatientID, patientId },
            { Keyword.PatientName, "Doe^Jane" },
            { Keyword.Modality, "OT" },
            { Keyword.SamplesPerPixel, 1 },
            { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            { Keyword.Rows, 16 },
            { Keyword.Columns, 16 },
            { Keyword.BitsAllocated, 8 },
            { Keyword.BitsStored, 8 },
            { Keyword.HighBit, 7 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.ICCProfile, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray() },
            { Keyword.PixelData, Enumerable.Range(0, 256).Select(i => (byte)i).ToArray() },
        };
        // New UIDs on each call, so an image stored through STOW is never taken for
        // WebFixture.Image, even with the same pixel values.
        ds.StudyUID = DicomGlobal.NewUID();
        ds.SeriesUID = DicomGlobal.NewUID();
        ds.InstanceUID = DicomGlobal.NewUID();
        return ds;
    }

    /// <summary>
    /// Returns true for any request to a loopback address, whatever the policy errors; requests to
    /// other hosts are refused.
    /// </summary>
    public static bool AcceptLoopback(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        => message.RequestUri.IsLoopback;

    /// <summary>
    /// Each string is parsed as one Accept entry, so parameters such as type= stay with their media
    /// type.
    /// </summary>
    public static HttpClient Client(params string[] accept)
    {
        var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = AcceptLoopback });
        foreach (var type in accept)
            client.DefaultRequestHeaders.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(type));
        return client;
    }

    /// <summary>A multipart/related body of DICOM XML parts, one per data set.</summary>
    public static MultipartContent XmlParts(params DicomDataSet[] dataSets)
    {
        var content = new MultipartContent("related");
        // The multipart content type gets a quoted type parameter, and every part is marked
        // application/dicom+xml.
        content.Headers.ContentType.Parameters.Add(new NameValueHeaderValue("type", "\"application/dicom+xml\""));
        foreach (var ds in dataSets)
        {
            var xml = new MemoryStream();
            ds.WriteXml(xml);
            var part = new ByteArrayContent(xml.ToArray());
            part.Headers.ContentType = new MediaTypeHeaderValue("application/dicom+xml");
            content.Add(part);
        }
        return content;
    }
}

[Collection("DicomWeb")]
public class WebServerTests
{
    static readonly string Base = WebFixture.BaseUri;

    [Fact]
    public void Listen_RefusesWithoutAcceptorLicence()
    {
        // Neither the address nor the pfx exists, yet the test expects code 599.
        var ex = Assert.Throws<DicomException>(() => WebFixture.Server.Listen("https://localhost:1", "none.pfx", "none"));
        Assert.Equal(599, ex.Code);
    }

    [Fact]
    public void Stow_PostReachesStowReceivedAndReturnsTheReferences()
    {
        var ds = WebFixture.MakeImage("WEB-STOW");
        using var client = WebFixture.Client("application/dicom+json");

        var response = client.PostAsync(Base + "/Stow/studies", WebFixture.XmlParts(ds)).Result;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(ds.InstanceUID, WebFixture.LastStow.DataSets.Single().InstanceUID);
        var answer = new DicomDataSetCollection();
        answer.ReadJson(response.Content.ReadAsStreamAsync().Result);
        // The first reply data set's ReferencedSOPSequence holds one reference whose RetrieveURL
        // is built on the base URI with a lowercase wado path.
        var reference = ((DicomDataSetCollection)answer[0][Keyword.ReferencedSOPSequence].Value)[0];
        Assert.Equal($"{Base}/wado/studies/{ds.StudyUID}/series/{ds.SeriesUID}/instances/{ds.InstanceUID}", reference[Keyword.RetrieveURL].Value.ToString());
    }

    [Fact]
    public void Qido_CurlSearchReachesQidoReceivedAndGetsJsonAndXml()
    {
        // Runs curl with -s and -k so the self-signed certificate is not verified; extra arguments
        // follow the URL, such as writing only the status code.
        string Curl(string accept, string query = "PatientID=WEB-1", params string[] more)
        {
            var info = new ProcessStartInfo("curl") { RedirectStandardOutput = true };
            foreach (var argument in new[] { "-sk", "-H", "Accept: " + accept, Base + "/Qido/studies?" + query }.Concat(more))
                info.ArgumentList.Add(argument);
            var curl = Process.Start(info);
            string output = curl.StandardOutput.ReadToEnd();
            curl.WaitForExit();
            return output;
        }

        // The JSON is keyed by tag, so 00100020 holds the PatientID sent in the query.
        var json = Newtonsoft.Json.Linq.JArray.Parse(Curl("application/dicom+json"));
        Assert.Equal("WEB-1", (string)json[0]["00100020"]["Value"][0]);
        Assert.Equal(QueryLevel.STUDY, WebFixture.LastQido.Level);
        Assert.Equal("WEB-1", WebFixture.LastQido.QueryDataSet().PatientID);

        Assert.Contains("NativeDicomModel", Curl("multipart/related; type=\"application/dicom+xml\""));
        // No match: 204 with no content headers, which HTTP/2 (curl's default on https) accepts.
        Assert.Equal("204", Curl("application/dicom+json", "PatientID=NONE", "-o", "/dev/null", "-w", "%{http_code}"));
    }

    [Fact]
    public void Wado_MetadataBulkRenderedAndThumbnail()
    {
        var image = WebFixture.Image;
        string instance = $"{Base}/Wado/studies/{image.StudyUID}/series/{image.SeriesUID}/instances/{image.InstanceUID}";

        using (var client = WebFixture.Client("multipart/related; type=\"application/dicom+xml\""))
        {
            // With an XML Accept, both the 3000-byte ICC profile and Pixel Data come back as bulk
            // data URIs of the form /bulk/study/series/instance/tag.
            var response = client.GetAsync(instance + "/metadata").Result;
            var metadata = new RestfulResponse(response.Content).Results.Single();
            Assert.Equal($"{Base}/bulk/{image.StudyUID}/{image.SeriesUID}/{image.InstanceUID}/00282000", metadata[Keyword.ICCProfile].BulkDataUri);
            Assert.Equal($"{Base}/bulk/{image.StudyUID}/{image.SeriesUID}/{image.InstanceUID}/7FE00010", metadata[Keyword.PixelData].BulkDataUri);
        }

        using (var client = WebFixture.Client("multipart/related; type=\"application/octet-stream\""))
        {
            // Fetching the profile's URI gives one part holding exactly the 3000 bytes MakeImage
            // put in.
            var response = client.GetAsync($"{Base}/bulk/{image.StudyUID}/{image.SeriesUID}/{image.InstanceUID}/00282000").Result;
            var part = RestfulResponse.ReadHeaderBytes(response.Content).Single();
            Assert.Equal(Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray(), part.Value);
        }

        using (var client = WebFixture.Client("*/*"))
        {
            // Both resources answer with a JPEG part, checked by its first two bytes.
            foreach (var resource in new[] { "/rendered", "/thumbnail" })
            {
                var response = client.GetAsync(instance + resource).Result;
                var part = RestfulResponse.ReadHeaderBytes(response.Content).Single();
                Assert.Equal("image/jpeg", part.Key.ContentType.MediaType);
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, part.Value.Take(2).ToArray());
            }
        }

        // Asking for PNG or GIF alone gives that image type directly in the response.
        using (var client = WebFixture.Client("image/png"))
            Assert.Equal("image/png", client.GetAsync(instance + "/rendered").Result.Content.Headers.ContentType.MediaType);
        using (var client = WebFixture.Client("image/gif"))
            Assert.Equal("GIF8", System.Text.Encoding.ASCII.GetString(client.GetByteArrayAsync(instance + "/rendered").Result, 0, 4));
    }

    [Fact]
    public void Wado_RenderedOfAnUnknownInstanceIsNoContent()
    {
        using var client = WebFixture.Client("*/*");
        // WADO finds no stored instance with this UID, so the rendered request gets 204.
        var response = client.GetAsync($"{Base}/Wado/studies/1.2/series/1.2.3/instances/1.2.3.999/rendered").Result;
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public void Requests_ReachTheServerMadeLast_AndTheFixtureOnceThatOneIsCollected()
    {
        var image = WebFixture.Image;
        string metadata = $"{Base}/Wado/studies/{image.StudyUID}/series/{image.SeriesUID}/instances/{image.InstanceUID}/metadata";
        HttpStatusCode Ask()
        {
            using var client = WebFixture.Client("multipart/related; type=\"application/dicom+xml\"");
            return client.GetAsync(metadata).Result.StatusCode;
        }

        // A second server that holds nothing answers while it lives.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        HttpStatusCode AskThroughASecondServer()
        {
            var second = new DicomWebServer();
            second.WadoReceived += e => e.ReturnData(new List<DicomDataSet>(), false);
            return Ask();
        }

        // While the second server is alive, requests reach it and it returns nothing, giving 204.
        Assert.Equal(HttpStatusCode.NoContent, AskThroughASecondServer());
        // Collecting twice around the finalizers lets the second server be collected; after that
        // the fixture's Server answers again, giving 200.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.Equal(HttpStatusCode.OK, Ask());
    }

    [Fact]
    public void Ups_CreateChangeStateSearchRetrieveAndCancel()
    {
        string uid = DicomGlobal.NewUID(), transaction = DicomGlobal.NewUID();
        var workItems = new WorkItemWebClient(Base + "/workitems") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };
        var item = new DicomDataSet { { Keyword.PatientID, "UPS-1" }, { Keyword.ProcedureStepState, "SCHEDULED" } };
        item.InstanceUID = uid;
        // Clearing first makes the five calls below fill Worklist positions 0 to 4 in call order.
        WebFixture.Worklist.Clear();

        Assert.Equal(HttpStatusCode.OK, workItems.Create(item, DicomDataEncoding.Json).StatusCode);
        // ChangeState is given only the new state and the transaction UID, and the server's event
        // records that transaction.
        Assert.Equal(HttpStatusCode.OK, workItems.ChangeState(UPSState.INPROGRESS, transaction).StatusCode);
        // Single holds because only this test's Create is in the list after clearing.
        Assert.Equal(uid, workItems.Query(new DicomDataSet { { Keyword.PatientID, "UPS-1" } }).Single().InstanceUID);
        Assert.Equal(uid, workItems.Retrieve(uid).InstanceUID);
        Assert.Equal(HttpStatusCode.OK, workItems.RequestCancel(uid, new DicomDataSet { { Keyword.ReasonForCancellation, "test" } }).StatusCode);

        Assert.Equal(new[] { WorkItemOperation.Create, WorkItemOperation.ChangeState, WorkItemOperation.Search, WorkItemOperation.Retreive, WorkItemOperation.RequestCancellation },
            WebFixture.Worklist.Select(e => e.Operation));
        Assert.Equal(uid, WebFixture.Worklist[0].WorkItem.InstanceUID);
        Assert.Equal(transaction, WebFixture.Worklist[1].TransactionUID);
        Assert.Equal("UPS-1", WebFixture.Worklist[2].QueryDataSet().PatientID);
        // The cancellation request names the work item, and its event carries the same UID as
        // WorkItemUID.
        Assert.Equal(uid, WebFixture.Worklist[4].WorkItemUID);
    }
}
