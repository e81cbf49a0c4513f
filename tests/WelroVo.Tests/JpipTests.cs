using System.Diagnostics;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// JPIP: pixel data referenced by URL (.94) and fetched from the loopback stand-in
/// server in stubs/jpip-server (python3), which serves a codestream from opj_compress -SOP.
/// </summary>
public class JpipTests
{
    /// <summary>A file under stubs/, found from this source file's place in the checkout.</summary>
    static string Stub(string path, [System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "stubs", path);

    /// <summary>The stand-in serving the pixels as UID.j2k (opj_compress -SOP); its base URL comes out.</summary>
    static Process Serve(Array pixels, string uid, out string url)
    {
        string source = Jpeg2000Tests.Netpbm(pixels, 45, 33, 3, 8), j2k = Path.Combine(Path.GetDirectoryName(source)!, uid + ".j2k");
        Jpeg2000Tests.Run("opj_compress", $"-i {source} -o {j2k} -SOP -r 20,1 -n 4");
        var server = Process.Start(new ProcessStartInfo("python3", $"{Stub("jpip-server/jpip_server.py")} 0 {j2k}") { RedirectStandardOutput = true })!;
        url = $"http://127.0.0.1:{server.StandardOutput.ReadLine()}/";
        return server;
    }

    [Fact]
    public void JpipReferenced_HoldsTheUrlAndItsFrameDecodesThroughTheServer()
    {
        const string uid = "1.2.826.0.1.3680043.2.1143.4.94";
        var ds = Jpeg2000Tests.Image(45, 33, 3, 8, out Array pixels, uid);
        using var server = Serve(pixels, uid, out string url);
        try
        {
            Jpip.JpipUriBase = url;
            var back = Jpeg2000Tests.WriteAndRead(ds, TransferSyntaxes.JPIPReferenced, null);

            Assert.Equal(Jpip.JpipUriBase + uid, back[Keyword.PixelDataProviderURL].Value?.ToString());
            Assert.False(back[Keyword.PixelData].Exists);
            Assert.Equal(pixels, Jpeg2000Tests.Frame(back));
        }
        finally
        {
            server.Kill();
        }
    }

    /// <summary>A provider URL that holds a query (target=UID) gets the request joined with "&".</summary>
    [Fact]
    public void JpipReferenced_ProviderUrlWithAQuery_DecodesThroughTheServer()
    {
        const string uid = "1.2.826.0.1.3680043.2.1143.4.95";
        var ds = Jpeg2000Tests.Image(45, 33, 3, 8, out Array pixels, uid);
        using var server = Serve(pixels, uid, out string url);
        try
        {
            Jpip.JpipUriBase = url;
            var back = Jpeg2000Tests.WriteAndRead(ds, TransferSyntaxes.JPIPReferenced, null);
            back.Add(Keyword.PixelDataProviderURL, url + "jpip?target=" + uid);
            Assert.Equal(pixels, Jpeg2000Tests.Frame(back));
        }
        finally
        {
            server.Kill();
        }
    }

    /// <summary>Data that a download brings while a decode runs is decoded next, so the frame gets all of it.</summary>
    [Fact]
    public void JpipReferenced_DataDownloadedDuringADecode_IsDecodedNext()
    {
        const string uid = "1.2.826.0.1.3680043.2.1143.4.97";
        var ds = Jpeg2000Tests.Image(45, 33, 3, 8, out Array pixels, uid);
        using var server = Serve(pixels, uid, out string url);
        try
        {
            Jpip.JpipUriBase = url;
            var back = Jpeg2000Tests.WriteAndRead(ds, TransferSyntaxes.JPIPReferenced, null);
            var jpp = (WelroVo.InternalCodecs.JPEG2000.JppDecompressor)back.GetDecompressor(back.OriginalTS, 1, true);
            var half = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 0.5f, RequestType.Display, 1, 3);
            var full = new WelroVo.Internal.PixelRequest(WelroVo.Internal.PixelRequest.FullArea, 1f, RequestType.Synchronous, 1, 3);
            // The first download stops at the stand-in's first 1024 bytes; the rest comes while they decode.
            jpp.Process(new WelroVo.InternalCodecs.JPEG2000.ExplicitQueueItem(back, half, 0, true, false, 1));
            back.OnUpdate += () => jpp.Process(new WelroVo.InternalCodecs.JPEG2000.ExplicitQueueItem(back, full, 0, true, false, 1));
            Assert.True(jpp.Process(new WelroVo.InternalCodecs.JPEG2000.ExplicitQueueItem(back, half, 0, false, true, 1)));
            Assert.Equal(pixels, Jpeg2000Tests.Frame(back));
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public void JppStreamImport_DecodesToTheServedPixels()
    {
        const string uid = "1.2.826.0.1.3680043.2.1143.4.96";
        Jpeg2000Tests.Image(45, 33, 3, 8, out Array pixels, uid);
        using var server = Serve(pixels, uid, out string url);
        try
        {
            string jpp = Path.Combine(Path.GetTempPath(), uid + ".jpp");
            File.WriteAllBytes(jpp, new HttpClient().GetByteArrayAsync(url + uid + "?type=jpp-stream").Result);
            var ds = new DicomDataSet();
            ds.Import(jpp);
            Assert.Equal(pixels, Jpeg2000Tests.Frame(ds));
        }
        finally
        {
            server.Kill();
        }
    }
}
