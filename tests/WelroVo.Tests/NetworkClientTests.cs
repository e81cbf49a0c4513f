/*
 * Runs the library's DICOM network operations against dcmtk tools started as local processes:
 * echo, storage, find, move and get against storescp and dcmqrscp, and printing against dcmprscp.
 * Peer starts a tool on a loopback port, waits until that port accepts connections, exposes a
 * directory the tool can write into and kills the process on Dispose. Its static helpers build a
 * small 16 by 16 8-bit image, extract pixels and read stored files back. All tests but the first
 * use UncheckedAssociation to reach the network code without an Initiator licence, while the first
 * shows that the ordinary path throws 599.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// An association opened as Open opens it, but connected behind Open's Initiator licence check.
/// </summary>
internal class UncheckedAssociation : DicomAssociation
{
    internal override void Connect(OutgoingAssociation outgoing, string node, int port, string callingAE, string calledAE)
        => outgoing.ConnectBehindCheck(node, port, null, null, calledAE, callingAE, DicomUid.FromString(""), AddressFamily.InterNetwork, CreateDicomTlsStream);
}

/// <summary>
/// Debian dcmtk tools as DICOM peers on free loopback ports.
/// </summary>
internal sealed class Peer : IDisposable
{
    /// <summary>
    /// The tool's process is kept so that Dispose can kill it.
    /// </summary>
    readonly Process process;
    public readonly int Port;
    /// <summary>
    /// Dir is created before the tool starts, so the arguments callback can pass it on the command
    /// line.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("welrovo-net-").FullName;

    /// <summary>
    /// A port of 0 means a free port is picked. The constructor then polls up to 100 times, 50 ms
    /// apart (5 seconds), and returns after that whether or not the port opened.
    /// </summary>
    public Peer(string tool, Func<int, string, string> arguments, int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        process = Start(tool, arguments(Port, Dir));
        for (int i = 0; i < 100 && !Listening(Port); i++)
            Thread.Sleep(50);
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the operating system choose a free port, which is read back and
        // then released for the tool to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static bool Listening(int port)
    {
        // Any completed TCP connect counts as listening; the probe client is disposed at once.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Both output streams are redirected; Run reads them, while long-running peers leave them
    /// unread.
    /// </summary>
    static Process Start(string tool, string arguments)
        => Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true });

    /// <summary>Runs a dcmtk tool to its end; returns its exit code and its output.</summary>
    public static (int, string) Run(string tool, string arguments)
    {
        var process = Start(tool, arguments);
        // stderr is read asynchronously while stdout is read to its end, so neither pipe can fill
        // and block the tool. The two outputs are joined stdout first.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    public string[] Files(string pattern = "*") => Directory.GetFiles(Dir, pattern);

    public void Dispose()
    {
        // WaitForExit after Kill makes sure the process has ended before Dispose returns.
        process.Kill();
        process.WaitForExit();
    }

    /// <summary>
    /// Each pixel byte is i plus the length of the patient ID, so images for IDs of different
    /// lengths differ. For STORE1 (6 characters), pixel 0 is 6 and pixel 255 wraps to 5. A new
    /// study UID is made unless one is passed, so several images can share a study; series and
    /// instance UIDs are always new.
    /// </summary>
    public static DicomDataSet MakeImage(string patientId, string studyUid = null)
    {
        var ds = new DicomDataSet
        {
            { Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7" },
            { Keyword.PatientID, patientId },
            { Keyword.PatientName, "Doe^" + patientId },
            { Keyword.Modality, "OT" },
            { Keyword.SamplesPerPixel, 1 },
            { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            { Keyword.Rows, 16 },
            { Keyword.Columns, 16 },
            { Keyword.BitsAllocated, 8 },
            { Keyword.BitsStored, 8 },
            { Keyword.HighBit, 7 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, Enumerable.Range(0, 256).Select(i => (byte)(i + patientId.Length)).ToArray() },
        };
        ds.StudyUID = studyUid ?? DicomGlobal.NewUID();
        ds.SeriesUID = DicomGlobal.NewUID();
        ds.InstanceUID = DicomGlobal.NewUID();
        return ds;
    }

    /// <summary>
    /// The pixel value is taken as an Array and each element is cast to byte, so pixels compare as
    /// byte sequences.
    /// </summary>
    public static byte[] Pixels(DicomDataSet ds) => ((Array)ds[Keyword.PixelData].Value).Cast<byte>().ToArray();

    public static DicomDataSet ReadFile(string file)
    {
        var ds = new DicomDataSet();
        ds.ReadInternal(new MemoryStream(File.ReadAllBytes(file)), null);
        return ds;
    }

    /// <summary>dcmqrscp holding its database in Dir, AE QRSCP; MOVEDEST is a storescp on moveDestinationPort.</summary>
    public static Peer QueryRetrieve(int moveDestinationPort)
    {
        // The config gives dcmqrscp its port and a 16 KB PDU limit, maps MOVEDEST to the given
        // port on loopback, and defines one AE, QRSCP, that stores in dir with read-write access
        // for any caller. dir is separate from the Peer's own Dir, so Files on this Peer does not
        // list the archive.
        int port = FreePort();
        string dir = Directory.CreateTempSubdirectory("welrovo-qr-").FullName;
        File.WriteAllText(Path.Combine(dir, "qr.cfg"), $"""
            NetworkTCPPort = {port}
            MaxPDUSize = 16384
            MaxAssociations = 16
            HostTable BEGIN
            movedest = (MOVEDEST, 127.0.0.1, {moveDestinationPort})
            HostTable END
            VendorTable BEGIN
            VendorTable END
            AETable BEGIN
            QRSCP {dir} RW (200, 1024mb) ANY
            AETable END
            """);
        // The lambda ignores the Peer's port and directory because both live in the config. The
        // port is still passed so the wait loop polls the right one.
        return new Peer("dcmqrscp", (p, d) => $"-c {Path.Combine(dir, "qr.cfg")}", port);
    }
}

public class NetworkClientTests
{
    /// <summary>
    /// This is the SOP class UID of every image MakeImage builds, requested as a presentation
    /// context before storing them.
    /// </summary>
    const string SecondaryCapture = "1.2.840.10008.5.1.4.1.1.7";

    [Fact]
    public void Open_RefusesWithoutInitiatorLicence()
    {
        // Echo on DicomGlobal goes through the ordinary Open, so the licence check throws 599
        // rather than a connection error on port 1.
        var e = Assert.Throws<DicomException>(() => DicomGlobal.Echo("127.0.0.1", 1, "ME", "STORESCP"));
        Assert.Equal(599, e.Code);
    }

    [Fact]
    public void Echo_StorescpAnswersSuccess_AndAWrongCalledAeIsRejected()
    {
        using (var storescp = new Peer("storescp", (p, d) => $"-aet STORESCP {p}"))
        using (var association = new UncheckedAssociation())
        {
            // Verification must be among the requested contexts before Open, since contexts are
            // proposed when the association is set up.
            association.RequestedContexts.Add((string)UIDs.SOPClasses.Verification);
            association.Open("127.0.0.1", storescp.Port, "ME", "STORESCP");
            association.Echo();
            Assert.Equal(0, association.LastStatus);
        }

        // dcmqrscp accepts only QRSCP as the called AE title, so NOTQRSCP is rejected. Open then
        // throws code 49 with the rejection reason in its message. The move port of 1 is never
        // used here.
        using var qrscp = Peer.QueryRetrieve(1);
        using var refused = new UncheckedAssociation();
        var e = Assert.Throws<DicomException>(() => refused.Open("127.0.0.1", qrscp.Port, "ME", "NOTQRSCP"));
        Assert.Equal(49, e.Code);
        Assert.Contains("called-AE-title-not-recognized", e.Message);
    }

    [Fact]
    public void SendInstances_StorescpWritesTheSameAttributesAndPixels()
    {
        var sent = new DicomDataSetCollection { Peer.MakeImage("STORE1"), Peer.MakeImage("STORE2") };
        // -od makes storescp write each received object into the Peer's Dir.
        using var storescp = new Peer("storescp", (p, d) => $"-aet STORESCP -od {d} {p}");
        using (var association = new UncheckedAssociation())
        {
            association.RequestedContexts.Add(SecondaryCapture);
            association.Open("127.0.0.1", storescp.Port, "ME", "STORESCP");
            association.SendInstances(sent);
            association.Close();
            // ReturnedCommands holds the responses to the two instances sent, and both statuses
            // must be 0, success.
            Assert.Equal(new[] { 0, 0 }, association.ReturnedCommands.Select(c => (int)c.Status));
        }

        // Stored files are sorted by patient ID so they pair with sent, which is in STORE1, STORE2
        // order.
        var stored = storescp.Files().Select(Peer.ReadFile).OrderBy(ds => ds.PatientID).ToList();
        Assert.Equal(2, stored.Count);
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(sent[i].PatientID, stored[i].PatientID);
            Assert.Equal(sent[i].InstanceUID, stored[i].InstanceUID);
            Assert.Equal(sent[i].Name, stored[i].Name);
            Assert.Equal(Peer.Pixels(sent[i]), Peer.Pixels(stored[i]));
        }
    }

    [Fact]
    public void DicomQuery_FindMoveAndGetAgainstDcmqrscp()
    {
        string study = DicomGlobal.NewUID();
        // Both images share patient QR1 and one study, so a study-level find returns one match and
        // an image-level find returns both instances.
        var images = new DicomDataSetCollection { Peer.MakeImage("QR1", study), Peer.MakeImage("QR1", study) };
        using var destination = new Peer("storescp", (p, d) => $"-aet MOVEDEST -od {d} {p}");
        using var qrscp = Peer.QueryRetrieve(destination.Port);
        using (var association = new UncheckedAssociation())
        {
            association.RequestedContexts.Add(SecondaryCapture);
            association.Open("127.0.0.1", qrscp.Port, "ME", "QRSCP");
            // The images are first stored into dcmqrscp's archive, and each later operation uses a
            // fresh association.
            association.SendInstances(images);
            association.Close();
        }
        // PatientID and StudyUID on the query narrow every find and retrieve to these two images.
        var query = new DicomQuery { Node = "127.0.0.1", Port = qrscp.Port, CallingAE = "ME", CalledAE = "QRSCP", PatientID = "QR1", StudyUID = study };

        query.Root = QueryRoot.Study;
        query.Level = QueryLevel.STUDY;
        var studies = query.Find(new UncheckedAssociation(), query.QueryDataSet());
        Assert.Equal(study, Assert.Single(studies).StudyUID);

        query.Root = QueryRoot.Patient;
        query.Level = QueryLevel.IMAGE;
        var found = query.Find(new UncheckedAssociation(), query.QueryDataSet());
        // Results are compared as sorted UID lists, so the order of the responses does not matter.
        Assert.Equal(images.Select(i => i.InstanceUID).OrderBy(u => u), found.Select(i => i.InstanceUID).OrderBy(u => u));

        query.Root = QueryRoot.Study;
        query.Level = QueryLevel.STUDY;
        // Move sends the study to the AE MOVEDEST, which dcmqrscp resolves through its host table
        // to the destination storescp, so two files must arrive there.
        query.Destination = "MOVEDEST";
        var moved = query.Move(new UncheckedAssociation(), query.RetrieveDataSet());
        Assert.Equal(0, moved.Status);
        Assert.Equal(2, destination.Files().Length);

        // Get brings the instances back over its own association instead of to a third AE. The
        // first image's pixels must match what was sent.
        var got = query.Get(new UncheckedAssociation(), query.RetrieveDataSet());
        Assert.Equal(images.Select(i => i.InstanceUID).OrderBy(u => u), got.Select(i => i.InstanceUID).OrderBy(u => u));
        Assert.Equal(Peer.Pixels(images[0]), Peer.Pixels(got.Single(i => i.InstanceUID == images[0].InstanceUID)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // rendered first, as PrintImage does by default
    public void DicomPrint_PrintsAFilmOnDcmprscp(bool raw)
    {
        using var printscp = PrintScp(out string dir);
        // The image box content as the SCP takes it: the image pixel module only.
        var image = new DicomDataSet
        {
            { Keyword.SamplesPerPixel, 1 }, { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            { Keyword.Rows, 16 }, { Keyword.Columns, 16 }, { Keyword.PixelAspectRatio, "1\\1" },
            { Keyword.BitsAllocated, 8 }, { Keyword.BitsStored, 8 }, { Keyword.HighBit, 7 }, { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, Enumerable.Range(0, 256).Select(i => (byte)i).ToArray() },
        };

        var print = new DicomPrint();
        var connection = new UncheckedAssociation();
        // LastStatus of 0 after Open, PrintImage and Close shows the SCP accepted each step, and
        // Open must have filled Printer.
        print.Open(connection, "127.0.0.1", printscp.Port, "ME", "PRINTSCP");
        Assert.Equal(0, connection.LastStatus);
        Assert.True(print.Printer.Count > 0);
        print.PrintImage(image, raw);
        Assert.Equal(0, connection.LastStatus);
        print.Close();
        Assert.Equal(0, connection.LastStatus);

        // dcmprscp stores the job in its directory as an SP_ file, and exactly one must exist.
        var job = Peer.ReadFile(Assert.Single(Directory.GetFiles(dir, "SP_*.dcm")));
        Assert.Equal("1.2.840.10008.5.1.1.27", job.SOPClass); // Stored Print Storage
    }

    [Fact]
    public void DicomPrint_FilmBoxRefusedWithInvalidValueFails()
    {
        using var printscp = PrintScp(out _);
        // Open still succeeds with this format; the mismatch only shows when the film box is
        // created inside PrintImage.
        var print = new DicomPrint { Format = "STANDARD\\9,9" }; // not a display format the SCP offers
        print.Open(new UncheckedAssociation(), "127.0.0.1", printscp.Port, "ME", "PRINTSCP");
        var error = Assert.Throws<DicomException>(() => print.PrintImage(new DicomDataSet(), true));
        Assert.Contains("Failed to Create Film Box", error.Message);
    }

    [Fact]
    public void DicomPrint_ColourCanChangeAfterClose()
    {
        using var printscp = PrintScp(out _);
        var print = new DicomPrint();
        print.Open(new UncheckedAssociation(), "127.0.0.1", printscp.Port, "ME", "PRINTSCP");
        print.Close();

        // After Close, Connection is null and Colour can still be set.
        print.Colour = true;
        Assert.Null(print.Connection);
    }

    /// <summary>dcmprscp as PRINTSCP, a 1,1 film printer storing its jobs in dir.</summary>
    static Peer PrintScp(out string dir)
    {
        // dcmprscp reads one local printer, PRINTSCP, from this config: it listens on the chosen
        // port, offers only the 1,1 display format, and spools jobs and keeps its database in dir.
        int port = Peer.FreePort();
        dir = Directory.CreateTempSubdirectory("welrovo-print-").FullName;
        File.WriteAllText(Path.Combine(dir, "print.cfg"), $"""
            [[GENERAL]]
            [PRINT]
            Directory = {dir}
            [DATABASE]
            Directory = {dir}
            [[COMMUNICATION]]
            [PRINTSCP]
            Aetitle = PRINTSCP
            Description = test print SCP
            Hostname = localhost
            Port = {port}
            Type = LOCALPRINTER
            DisplayFormat = 1,1
            FilmSizeID = 8INX10IN
            MediumType = PAPER
            MagnificationType = REPLICATE
            MaxDensity = 320
            MinDensity = 20
            MaxPDU = 16384
            """);
        string cfg = Path.Combine(dir, "print.cfg");
        // -p selects the printer entry by its section name. The port passed to Peer is the
        // config's port, so the wait loop polls the one the tool binds.
        return new Peer("dcmprscp", (p, d) => $"-c {cfg} -p PRINTSCP", port);
    }
}
