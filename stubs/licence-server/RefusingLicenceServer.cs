// Stand-in for the vendor's SOAP 1.1 licence server (LicenseService.asmx) that
// DicomLicence.LicenceServer points at. It listens on loopback only and refuses every
// operation: GetLicense2 gets a text that is not a token, RamLicense2 an error, SignHashBytes
// an empty (too short) signature, RemoveLicense/RemoveRAMLicense "Not found", anything else a
// SOAP fault. It never issues a licence, token or signature.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace LicenceServerStub
{
    public sealed class RefusingLicenceServer : IDisposable
    {
        const string Ns = "http://licensing.vendor.example/";

        readonly HttpListener listener = new HttpListener();

        /// <summary>The URL to give DicomLicence.LicenceServer (with LicenceServerCount = 1).</summary>
        public string Url { get; }

        /// <summary>Number of SOAP requests answered.</summary>
        public int Requests => requests;
        int requests;

        /// <summary>Body element name of the last request (the operation).</summary>
        public string LastOperation { get; private set; }

        public RefusingLicenceServer(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}/LicenseService.asmx";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch { return; }
                try { Answer(context); }
                catch { }
            }
        }

        void Answer(HttpListenerContext context)
        {
            string request;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                request = reader.ReadToEnd();
            // The operation is the first element inside the SOAP Body.
            var match = Regex.Match(request, @"<(?:\w+:)?Body[^>]*>\s*<(?:\w+:)?(\w+)");
            string operation = match.Success ? match.Groups[1].Value : "";
            LastOperation = operation;
            Interlocked.Increment(ref requests);

            string body = operation switch
            {
                "GetLicense2" => Element("GetLicense2Response", "<GetLicense2Result>Licence key not recognised</GetLicense2Result>"),
                "RamLicense2" => Element("RamLicense2Response", "<error>No concurrent licence available</error>"),
                "SignHashBytes" => Element("SignHashBytesResponse", "<SignHashBytesResult></SignHashBytesResult>"),
                "RemoveLicense" => Element("RemoveLicenseResponse", "<RemoveLicenseResult>Not found</RemoveLicenseResult>"),
                "RemoveRAMLicense" => Element("RemoveRAMLicenseResponse", "<RemoveRAMLicenseResult>Not found</RemoveRAMLicenseResult>"),
                _ => null
            };
            context.Response.StatusCode = body == null ? 500 : 200;
            body ??= "<s:Fault><faultcode>s:Server</faultcode><faultstring>" + SecurityElement.Escape("refused: " + operation) + "</faultstring></s:Fault>";
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Element(string name, string content) => $"<{name} xmlns=\"{Ns}\">{content}</{name}>";

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }

        /// <summary>Run on its own: dotnet run --project stubs/licence-server [port]</summary>
        public static void Main(string[] args)
        {
            using var server = new RefusingLicenceServer(args.Length > 0 ? int.Parse(args[0]) : 18080);
            Console.WriteLine("Refusing licence server stand-in at " + server.Url + " (Ctrl+C to stop)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
