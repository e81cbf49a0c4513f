using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using WelroVo.Enums;
using WelroVo.EventArguments;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// A DicomServer whose received commands are handled behind their licence checks.
/// </summary>
internal class UncheckedServer : DicomServer
{
    internal override void HandleCommand(DicomAssociation association, AssociationEvent incoming) => HandleCommandBehindCheck(association, incoming);
}

/// <summary>
/// A listener whose set-up of the first connection it accepts throws.
/// </summary>
internal sealed class FailFirstListener : ServerListener
{
    int accepted;

    public FailFirstListener(int port, DicomServer server) : base(new IPEndPoint(IPAddress.Loopback, port), server, null) { }

    public override void OnAccept(SocketConnection connection)
    {
        if (Interlocked.Increment(ref accepted) == 1)
            throw new IOException("set-up failed");
        base.OnAccept(connection);
    }
}

/// <summary>
/// Hands each connection made to a free loopback port to a server's Accept(Socket, Stream).
/// </summary>
internal sealed class Acceptor : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly int Port;

    public Acceptor(DicomServer server)
    {
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    server.Accept(socket, new NetworkStream(socket, true));
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => listener.Stop();
}

public class NetworkServerTests
{
    static readonly DicomDataSet[] Held = { Peer.MakeImage("SRV1"), Peer.MakeImage("SRV2") };

    /// <summary>A server behind its command checks whose handlers record what they are given.</summary>
    static (UncheckedServer, ConcurrentQueue<object>) RecordingServer()
    {
        var server = new UncheckedServer();
        var events = new ConcurrentQueue<object>();
        server.AssociationRequest += (s, e) =>
        {
            if (e.Association.CallingAET == "INTRUDER")
                e.Reject(1, 1, 3);
        };
        server.AssociationClosed += (s, e) => events.Enqueue(e);
        server.VerifyReceived += (s, e) => { events.Enqueue(e); e.Status = 0; };
        server.InstanceReceived += (s, e) => { events.Enqueue(e.Instance); e.Status = 0xB000; };
        server.QueryReceived += (s, e) =>
        {
            events.Enqueue(e);
            if (e.Operation == DicomOperation.C_FIND)
            {
                foreach (var held in Held.Where(h => h.PatientID == e.Request.PatientID || e.Request.PatientID == ""))
                    e.SendResponse(new DicomDataSet { { Keyword.QueryRetrieveLevel, "STUDY" }, { Keyword.PatientID, held.PatientID }, { Keyword.StudyInstanceUID, held.StudyUID } }, 0xFF00);
            }
            else
            {
                if (e.Operation == DicomOperation.C_MOVE)
                {
                    e.InstanceAssociation = new UncheckedAssociation();
                    e.InstanceAssociation.RequestedContexts.Add(Held[0].SOPClass);
                    e.InstanceAssociation.Open("127.0.0.1", int.Parse(e.Destination.Substring(4)), "SERVER", e.Destination);
                }
                e.NumberRemaining = Held.Length;
                e.SendResponse(Held, 0xFF00);
            }
            e.Status = 0;
        };
        server.NormalisedReceived += (s, e) =>
        {
            events.Enqueue(e);
            if (e.Operation == DicomOperation.N_GET)
                e.ResultDataSet.SetString(Keyword.PrinterStatus, "NORMAL");
            e.Status = 0;
        };
        server.N_Event_Report += (s, e) => { events.Enqueue(e); e.Status = 0; };
        return (server, events);
    }

    [Fact]
    public void Listen_RefusesWithoutAcceptorLicence_AndACommandMeetsItsCheck()
    {
        var server = new DicomServer();
        var e = Assert.Throws<DicomException>(() => server.Listen(Peer.FreePort()));
        Assert.Equal(599, e.Code);

        // Accept has no check; the C-ECHO it receives meets the Initiator check and fails.
        using var acceptor = new Acceptor(server);
        using var association = new UncheckedAssociation();
        association.RequestedContexts.Add((string)UIDs.SOPClasses.Verification);
        association.Open("127.0.0.1", acceptor.Port, "ME", "SERVER");
        association.Echo();
        Assert.Equal(0xCFFF, association.LastStatus);
        Assert.Equal(599, association.LastCommand.GetAttributeByKeyword(Keyword.ErrorID).GetFirstUInt16());
    }

    [Fact]
    public void EchoStoreFindMoveGet_FromDcmtkToolsReachTheEvents()
    {
        var (server, events) = RecordingServer();
        using var acceptor = new Acceptor(server);
        string at = $"127.0.0.1 {acceptor.Port}";

        var (rc, output) = Peer.Run("echoscu", $"-aet ME -aec SERVER {at}");
        Assert.Equal(0, rc);
        Assert.Single(events.OfType<VerifyReceivedArgs>());

        string files = Directory.CreateTempSubdirectory("welrovo-scu-").FullName;
        for (int i = 0; i < 2; i++)
        {
            using var file = File.Create(Path.Combine(files, $"{i}.dcm"));
            Held[i].WriteToStreamInternal(file, true, UIDs.TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
        }
        (rc, output) = Peer.Run("storescu", $"-v -aet ME -aec SERVER {at} {files}/0.dcm {files}/1.dcm");
        Assert.Equal(0, rc);
        Assert.Equal(2, output.Split("Store Response (Warning: CoercionOfDataElements)").Length - 1); // 0xB000, the status the handler set
        Assert.Equal(new[] { "SRV1", "SRV2" }, events.OfType<DicomDataSet>().Select(d => d.PatientID));
        Assert.Equal(Peer.Pixels(Held[1]), Peer.Pixels(events.OfType<DicomDataSet>().Last()));

        (rc, output) = Peer.Run("findscu", $"-v -S -aet ME -aec SERVER -k QueryRetrieveLevel=STUDY -k PatientID=SRV2 -k StudyInstanceUID= {at}");
        Assert.Equal(0, rc);
        var find = events.OfType<QueryReceivedArgs>().Single();
        Assert.Equal((QueryRoot.Study, QueryLevel.STUDY, "SRV2"), (find.Root, find.Level, find.Request.PatientID));
        Assert.Contains(Held[1].StudyUID, output);
        Assert.DoesNotContain(Held[0].StudyUID, output);

        using (var destination = new Peer("storescp", (p, d) => $"-od {d} {p}"))
        {
            (rc, output) = Peer.Run("movescu", $"-S -aet ME -aec SERVER -aem DEST{destination.Port} -k QueryRetrieveLevel=STUDY -k StudyInstanceUID={Held[0].StudyUID} {at}");
            Assert.Equal(0, rc);
            Assert.Equal(2, destination.Files().Length);
        }

        string got = Directory.CreateTempSubdirectory("welrovo-get-").FullName;
        (rc, output) = Peer.Run("getscu", $"-S -aet ME -aec SERVER -od {got} -k QueryRetrieveLevel=STUDY -k StudyInstanceUID={Held[0].StudyUID} {at}");
        Assert.Equal(0, rc);
        Assert.Equal(Held.Select(h => h.InstanceUID).OrderBy(u => u), Directory.GetFiles(got).Select(f => Peer.ReadFile(f).InstanceUID).OrderBy(u => u));
        Assert.Equal(new[] { DicomOperation.C_FIND, DicomOperation.C_MOVE, DicomOperation.C_GET }, events.OfType<QueryReceivedArgs>().Select(q => q.Operation));
        for (int i = 0; i < 40 && events.OfType<AssociationClosedArgs>().Count() < 5; i++)
            Thread.Sleep(50);
        Assert.Equal(5, events.OfType<AssociationClosedArgs>().Count());
    }

    [Fact]
    public void NServicesAndEventReport_FromTheLibrarysOwnAssociation()
    {
        var (server, events) = RecordingServer();
        using var acceptor = new Acceptor(server);
        string filmSession = (string)UIDs.SOPClasses.BasicFilmSession;
        string instance = DicomGlobal.NewUID();

        using var association = new UncheckedAssociation();
        association.RequestedContexts.Add(filmSession);
        association.Open("127.0.0.1", acceptor.Port, "ME", "SERVER");
        association.NCreate(filmSession, instance, new DicomDataSet { { Keyword.NumberOfCopies, "2" } });
        Assert.Equal((0, instance), (association.LastStatus, association.LastInstanceUID));
        association.NSet(filmSession, instance, new DicomDataSet { { Keyword.NumberOfCopies, "3" } });
        association.NGet(filmSession, instance, new DicomDataSet { { Keyword.NumberOfCopies, "1" } });
        Assert.Equal("NORMAL", association.ReturnedIdentifier[Keyword.PrinterStatus].Value.ToString());
        association.NAction(filmSession, instance, 1, null);
        association.NDelete(filmSession, instance);
        Assert.Equal(0, association.LastStatus);

        var report = new DicomDataSet(Validation.ValidationOptions.None)
        {
            { Keyword.AffectedSOPClassUID, filmSession }, { Keyword.CommandField, (int)DicomOperation.N_EVENT_REPORT },
            { Keyword.MessageID, 99 }, { Keyword.CommandDataSetType, 0x0101 }, { Keyword.AffectedSOPInstanceUID, instance }, { Keyword.EventTypeID, 2 },
        };
        association.Request(report, null, filmSession);
        Assert.Equal(0, association.LastStatus);
        association.Close();

        var received = events.OfType<NormalisedReceivedArgs>().ToList();
        Assert.Equal(new[] { DicomOperation.N_CREATE, DicomOperation.N_SET, DicomOperation.N_GET, DicomOperation.N_ACTION, DicomOperation.N_DELETE }, received.Select(r => r.Operation));
        Assert.Equal("3", received[1].Request[Keyword.NumberOfCopies].Value.ToString());
        Assert.True(received[2].Command[Keyword.AttributeIdentifierList].Exists);
        Assert.Equal(2, events.OfType<N_Event_ReportArgs>().Single().EventTypeID);
    }

    [Fact]
    public void Listener_AcceptsOnAfterOneConnectionFailsToSetUp()
    {
        var (server, events) = RecordingServer();
        int port = Peer.FreePort();
        var listener = new FailFirstListener(port, server);
        try
        {
            new TcpClient("127.0.0.1", port).Dispose();
            var (rc, output) = Peer.Run("echoscu", $"-aet ME -aec SERVER 127.0.0.1 {port}");
            Assert.Equal(0, rc);
            Assert.Single(events.OfType<VerifyReceivedArgs>());
            Assert.True(listener.Valid);
        }
        finally
        {
            listener.Close();
        }
    }

    [Fact]
    public void AssociationRequest_RejectsByCallingAeTitle_OnTheListenerListenStarts()
    {
        var (server, events) = RecordingServer();
        int port = Peer.FreePort();
        server.ListenBehindCheck(port, "127.0.0.1", AddressFamily.InterNetwork, null);
        try
        {
            var (rc, output) = Peer.Run("echoscu", $"-aet INTRUDER -aec SERVER 127.0.0.1 {port}");
            Assert.NotEqual(0, rc);
            Assert.Contains("Calling AE Title Not Recognized", output);
            Assert.Empty(events);

            (rc, output) = Peer.Run("echoscu", $"-aet ME -aec SERVER 127.0.0.1 {port}");
            Assert.Equal(0, rc);
            Assert.Single(events.OfType<VerifyReceivedArgs>());
        }
        finally
        {
            server.UnlistenAll();
        }
    }
}
