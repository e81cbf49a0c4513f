/*
 * Exercises the DICOMweb client classes. Requests go either to the shared https server in
 * WebFixture, whose handlers record the last request and answer from an in-memory list, or to a
 * Responder. A Responder accepts one HTTP request on a fresh loopback port, records its path,
 * content type, Accept header and body, and replies with prepared content. Where a client call
 * throws DicomException 599, the test writes or posts the same bytes another way and checks what
 * arrived. The DicomWeb collection keeps these tests from running alongside WebServerTests, since
 * both read the fixture's static fields.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using WelroVo.DicomWeb;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// The QIDO, STOW and WADO clients against the library's own server (WebFixture), or against a
/// one-request loopback responder where the server side would meet a licence check first.
/// </summary>
[Collection("DicomWeb")]
public class WebClientTests
{
    /// <summary>
    /// Reading WebFixture.BaseUri runs the fixture's static constructor first, so the server is
    /// started and its port answers before any test here sends a request.
    /// </summary>
    static readonly string Base = WebFixture.BaseUri;

    /// <summary>Answers one request on http://127.0.0.1 with the given body and keeps what it was sent.</summary>
    sealed class Responder : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Task task;
        public readonly string Url;
        /// <summary>
        /// These are written on the listener's task before the reply is sent, so once a client call
        /// has returned they are filled in.
        /// </summary>
        public string Path, ContentType, Accept;
        public byte[] Body;

        public Responder(HttpContent reply)
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so that
            // HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Only one GetContextAsync is awaited, so only the first request to Url is answered.
            task = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                Path = context.Request.Url.PathAndQuery;
                ContentType = context.Request.ContentType;
                Accept = context.Request.Headers["Accept"];
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                Body = body.ToArray();
                // The reply's content type is copied whole, parameters included, so a multipart
                // reply keeps the boundary the client needs to split it; a reply without a content
                // type set would throw here.
                context.Response.ContentType = reply.Headers.ContentType.ToString();
                var bytes = await reply.ReadAsByteArrayAsync();
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
        }

        public void Dispose()
        {
            // Waits at most five seconds for the request to be handled, so a test whose call never
            // reached the responder still gets to stop the listener.
            task.Wait(5000);
            listener.Stop();
        }
    }

    /// <summary>
    /// Builds one body part; a location becomes its Content-Location header, which the bulk data
    /// test sets to the same URI as the element's BulkDataUri.
    /// </summary>
    static HttpContent Part(string mediaType, byte[] data, string location = null)
    {
        var part = new ByteArrayContent(data);
        part.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        if (location != null)
            part.Headers.ContentLocation = new Uri(location);
        return part;
    }

    [Fact]
    public void Qido_QueryBuildsTheSearchAndParsesJson()
    {
        // IncludeAll shows up as includefield=all at the end of the search URL.
        var qido = new QidoWebClient(Base + "/Qido") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback, IncludeAll = true };
        // A key with a null value goes out as an empty parameter (StudyDate=), while
        // QueryRetrieveLevel does not appear in the URL; the URL is compared whole, so the
        // parameter order is checked as well.
        var query = new DicomDataSet { { Keyword.QueryRetrieveLevel, "STUDY" }, { Keyword.PatientID, "WEB-1" }, { Keyword.StudyDate, null } };

        var results = qido.Query(query, QueryRoot.Study, QueryLevel.STUDY);

        Assert.Equal(WebFixture.Image.StudyUID, results.Single().StudyUID);
        Assert.Equal("/Qido/studies?StudyDate=&PatientID=WEB-1&includefield=all", WebFixture.LastQidoUrl);
        Assert.Contains("application/dicom+json", WebFixture.LastQidoAccept);
        Assert.Contains("type=\"application/dicom+xml\"", WebFixture.LastQidoAccept);
    }

    [Fact]
    public void Stow_StoreMeetsTheWriteCheck_BehindItPostsMultipartDicom()
    {
        var ds = WebFixture.MakeImage("STOW-1");
        var stow = new StowWebClient(Base + "/Stow") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };
        // Store throws 599, so the request body it would post is made by hand below.
        var refused = Assert.Throws<DicomException>(() => stow.Store(new DicomDataSetCollection { ds }, UIDs.TransferSyntaxes.ImplicitVRLittleEndian));
        Assert.Equal(599, refused.Code);

        // Behind the check: the part Store writes (Write = WriteToStream, Part 10), posted as Store posts it.
        var written = new MemoryStream();
        ds.WriteToStreamInternal(written, true, UIDs.TransferSyntaxes.ImplicitVRLittleEndian, null, null, null);
        var answer = new StringContent("[]");
        answer.Headers.ContentType = new MediaTypeHeaderValue("application/dicom+json");
        using var responder = new Responder(answer);

        // Post sends the already encoded bytes as parts; the responder's empty JSON array is the
        // whole answer.
        var response = new StowWebClient(responder.Url + "/Stow").Post(new[] { written.ToArray() }, _ => { });

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("/Stow/studies", responder.Path);
        Assert.StartsWith("multipart/related", responder.ContentType);
        Assert.Contains("type=\"application/dicom\"", responder.ContentType);
        // Wrapping the recorded body with the recorded content type lets ReadHeaderBytes find the
        // boundary and split out the single part.
        var body = new ByteArrayContent(responder.Body);
        body.Headers.ContentType = MediaTypeHeaderValue.Parse(responder.ContentType);
        var part = RestfulResponse.ReadHeaderBytes(body).Single();
        Assert.Equal("application/dicom", part.Key.ContentType.ToString());
        var back = new DicomDataSet();
        back.ReadInternal(new MemoryStream(part.Value), null);
        Assert.Equal(ds.InstanceUID, back.InstanceUID);
        // The part is read back to show the instance and its implicit VR transfer syntax came
        // through unchanged.
        Assert.Equal(UIDs.TransferSyntaxes.ImplicitVRLittleEndian, back.OriginalTS);
    }

    [Fact]
    public void Wado_MetadataRenderedNativeAndAppendBulkData()
    {
        var image = WebFixture.Image;
        var wado = new WadoWebClient(Base + "/Wado") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };

        // The returned metadata carries Pixel Data as a URI under /bulk, ending in the element's
        // tag, instead of its bytes.
        var metadata = wado.RetrieveMetaData(image.StudyUID, image.SeriesUID, image.InstanceUID).Single();
        Assert.Equal(image.InstanceUID, metadata.InstanceUID);
        Assert.EndsWith($"/bulk/{image.StudyUID}/{image.SeriesUID}/{image.InstanceUID}/7FE00010", metadata[Keyword.PixelData].BulkDataUri);

        var rendered = wado.RetrieveRendered(image.StudyUID, image.SeriesUID, image.InstanceUID);
        Assert.Equal("image/jpeg", rendered.Keys.Single().ContentType.MediaType);

        var native = new MultipartContent("related") { Part("application/dicom", new byte[300]) };
        using (var responder = new Responder(native))
        {
            // RetrieveNative throws even though the responder answered, so the recorded path and
            // Accept header are checked after the throw.
            var refused = Assert.Throws<DicomException>(() => new WadoWebClient(responder.Url + "/Wado").RetrieveNative("1.2", "1.2.3", "1.2.3.4"));
            Assert.Equal(599, refused.Code);
            Assert.Equal("/Wado/studies/1.2/series/1.2.3/instances/1.2.3.4", responder.Path);
            Assert.Contains("type=\"application/dicom\"", responder.Accept);
            Assert.Contains("transfer-syntax=\"1.2.840.10008.1.2.1\"", responder.Accept);
        }

        // AppendBulkData fetches each BulkDataUri and fills the element, after which the bytes
        // equal the stored image's and the ICC profile's URI is cleared.
        wado.AppendBulkData(new DicomDataSetCollection { metadata });
        Assert.Equal(image[Keyword.PixelData].ByteArrayData, metadata[Keyword.PixelData].ByteArrayData);
        Assert.Equal(image[Keyword.ICCProfile].ByteArrayData, metadata[Keyword.ICCProfile].ByteArrayData);
        Assert.Null(metadata[Keyword.ICCProfile].BulkDataUri);

        // An unknown instance is answered 204: its bulk data is missing, as the merge reports.
        var unknown = new DicomDataSet { { Keyword.StudyInstanceUID, image.StudyUID }, { Keyword.SeriesInstanceUID, image.SeriesUID }, { Keyword.SOPInstanceUID, "1.2.3.999" }, { Keyword.ICCProfile, new byte[] { 0 } } };
        unknown[Keyword.ICCProfile].BulkDataUri = Base + "/bulk/1.2.3.999";
        Assert.Equal(0x2CA, Assert.Throws<DicomException>(() => wado.AppendBulkData(new DicomDataSetCollection { unknown })).Code);
    }

    [Fact]
    public void Qido_PersonNameAndDateKeysReachTheServerAsDicomText()
    {
        var qido = new QidoWebClient(Base + "/Qido") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };
        var query = new DicomDataSet { { Keyword.PatientID, "WEB-1" }, { Keyword.PatientName, "Doe^Jane" }, { Keyword.StudyDate, "20240202" } };

        qido.Query(query, QueryRoot.Study, QueryLevel.STUDY);

        Assert.Contains("StudyDate=20240202&", WebFixture.LastQidoUrl);
        // The name is checked in the data set the server builds back from the URL, so the test
        // does not depend on how the URL escapes it.
        Assert.Equal("Doe^Jane", WebFixture.LastQido.QueryDataSet()[Keyword.PatientName].String);
    }

    [Fact]
    public void Clients_NoContentGivesEmptyResults()
    {
        var wado = new WadoWebClient(Base + "/Wado") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };
        var workItems = new WorkItemWebClient(Base + "/workitems") { ServerCertificateCustomValidationCallback = WebFixture.AcceptLoopback };
        // The worklist handler answers Search and Retrieve from recorded Create events, so
        // clearing the list leaves those with nothing; WADO finds no instance with a new UID.
        WebFixture.Worklist.Clear();

        Assert.Empty(wado.RetrieveMetaData(DicomGlobal.NewUID()));
        Assert.Empty(wado.RetrieveNative(DicomGlobal.NewUID()));
        Assert.Empty(workItems.Query(new DicomDataSet { { Keyword.PatientID, "UPS-NONE" } }));
        Assert.Null(workItems.Retrieve(DicomGlobal.NewUID()));
    }

    [Fact]
    public void WorkItems_SubscribeSendsTheFilterAsGiven()
    {
        var answer = new StringContent("");
        answer.Headers.ContentType = new MediaTypeHeaderValue("application/dicom+json");
        using var responder = new Responder(answer);
        var workItems = new WorkItemWebClient(responder.Url + "/workitems");

        // The filter data set becomes filter=PatientID=P1 with no escaping, and the deletion lock
        // flag is written as False.
        workItems.Subscribe(SubscribeTargetResource.FilteredWorklist, false, "AE1", null, new DicomDataSet { { Keyword.PatientID, "P1" } });

        Assert.Equal("/workitems/1.2.840.10008.5.1.4.34.5.1/subscribers/AE1?deletionlock=False&filter=PatientID=P1", responder.Path);
    }

    [Fact]
    public void DataSet_GetAllURIBulkDataKeepsThePartContent()
    {
        byte[] profile = { 7, 7, 7, 7 };
        // The content is created before the responder but filled after, because the part's
        // location needs the responder's Url; the responder reads the content only when the
        // request arrives.
        var bulk = new MultipartContent("related");
        using var responder = new Responder(bulk);
        string uri = responder.Url + "/bulk/1.2/1.2.3/1.2.3.4/00282000";
        bulk.Add(Part("application/octet-stream", profile, uri));
        // The two zero bytes must be replaced by the four fetched profile bytes.
        var ds = new DicomDataSet { { Keyword.ICCProfile, new byte[] { 0, 0 } } };
        ds[Keyword.ICCProfile].BulkDataUri = uri;

        ds.GetAllURIBulkData();

        Assert.Equal(profile, ds[Keyword.ICCProfile].ByteArrayData);
    }

    [Fact]
    public void TestClient2_StartsAndStopsAtTheReadCheck()
    {
        string dir = Directory.CreateTempSubdirectory("testclient2-").FullName;
        // 1.dcm is written into the directory the project will run in, from the dump kept beside
        // TestClient2.csproj.
        Process.Start("dump2dcm", new[] { "--write-file", "--write-xfer-little", Path.Combine(Repo(), "TestClient2", "1.dump"), Path.Combine(dir, "1.dcm") }).WaitForExit();
        Assert.True(File.Exists(Path.Combine(dir, "1.dcm")));

        string project = Path.Combine(Repo(), "TestClient2", "TestClient2.csproj");
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardError = true, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (var argument in new[] { "run", "--project", project })
            info.ArgumentList.Add(argument);
        var run = Process.Start(info);
        // Standard error is read asynchronously while standard output is read to its end, so
        // neither pipe can fill and stall the child.
        string errors = run.StandardError.ReadToEndAsync().Result + run.StandardOutput.ReadToEnd();
        run.WaitForExit();

        Assert.Contains("DICOM error 599", errors);
        Assert.Contains("'Read'", errors);
    }

    /// <summary>
    /// CallerFilePath gives this source file's path; two directories up from tests/WelroVo.Tests is
    /// the repository root.
    /// </summary>
    static string Repo([System.Runtime.CompilerServices.CallerFilePath] string file = null)
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
}
