/*
 * Runs a console test of DICOMweb clients against a local server. It loads one data set from
 * "1.dcm". Then, after a key press before each step, it queries for studies with that data set's
 * patient ID, stores the data set, and retrieves it back by its study, series and instance UIDs.
 * The three clients share one base URL and one certificate callback. Query and retrieve results
 * are printed through Utils.Dump.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using System;

namespace TestClient2
{
    class Program
    {

        /// <summary>
        /// Base address for all three clients; each one appends its own path ("/Qido", "/Stow" or
        /// "/Wado") to it.
        /// </summary>
        const string serverURL = "https://localhost:9090";
        const string asyncServerURL = "https://localhost:9091";

        static void Main()
        {
            ILogger logger = LoggerFactory.Create(config =>
            {
                config.AddConsole();
            }).CreateLogger<Program>();

            // This one data set drives every step: it supplies the patient ID for the query, the
            // object to store and the UIDs to retrieve.
            var ds = new WelroVo.DicomDataSet("1.dcm");

            Console.WriteLine("Press any key to start Qido");
            Console.ReadKey();
            Qido(ds);

            // Library logging is routed to the console logger only from here on, so the Qido step
            // above runs before it is set up.
            WelroVo.DicomGlobal.LogToLogger(logger, WelroVo.Enums.LogLevels.Everything);

            Console.WriteLine("Press any key to start Stow");
            Console.ReadKey();
            Stow(ds);

            Console.WriteLine("Press any key to start Wado");
            Console.ReadKey();
            Wado(ds);
            Console.WriteLine(" ============= END OF TEST ============= ");
            Console.ReadKey();
        }

        static void Stow(WelroVo.DicomDataSet ds)
        {
            var stow = new WelroVo.DicomWeb.StowWebClient(serverURL + "/Stow");
            stow.ServerCertificateCustomValidationCallback = ValidateWindowsCertificate;
            var dataSets = new WelroVo.DicomDataSetCollection() { ds };
            // The collection is sent in explicit VR little endian, and only the HTTP status of the
            // response is printed.
            var response = stow.Store(dataSets, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            Console.WriteLine($"STOW response - {response.StatusCode}");
        }

        /// <summary>
        /// Returns true when the TLS handshake reports no policy errors. Otherwise it returns true
        /// only when the request URI is a loopback address, so a certificate error on localhost
        /// still connects while the same error on any other host fails; a null message or URI gives
        /// false.
        /// </summary>
        public static bool ValidateWindowsCertificate(System.Net.Http.HttpRequestMessage msg, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                return true;
            return msg?.RequestUri != null && msg.RequestUri.IsLoopback;
        }

        private static void Qido(WelroVo.DicomDataSet ds)
        {
            var qido = new WelroVo.DicomWeb.QidoWebClient(serverURL + "/Qido");
            qido.ServerCertificateCustomValidationCallback = ValidateWindowsCertificate;
            var query = new WelroVo.DicomQuery()
            {
                Level = WelroVo.Enums.QueryLevel.INSTANCE,
                Root = WelroVo.Enums.QueryRoot.Study
            };

            var queryDs = query.QueryDataSet();
            // The query is filtered on the loaded data set's patient ID.
            queryDs.Add(WelroVo.Enums.Keyword.PatientID, ds.PatientID);

            var results = qido.Query(queryDs, WelroVo.Enums.QueryRoot.Study, WelroVo.Enums.QueryLevel.STUDY);
            Utils.Dump("QIDO", results);
        }

        private static void Wado(WelroVo.DicomDataSet ds)
        {
            var studyUID = ds.StudyUID;
            var seriesUID = ds.SeriesUID;
            var instanceUID = ds.InstanceUID;
            var wado = new WelroVo.DicomWeb.WadoWebClient(serverURL + "/Wado");
            wado.ServerCertificateCustomValidationCallback = ValidateWindowsCertificate;
            var results = wado.RetrieveNative(studyUID, seriesUID, instanceUID);
            Utils.Dump("WADO Retrieve Native", results);
            results = wado.RetrieveMetaData(studyUID, seriesUID, instanceUID);
            Utils.Dump("WADO Retrieve MetaData", results);

            // Rendered results come back keyed by their content, and only each key's media type is
            // printed, not the image itself.
            var bitmaps = wado.RetrieveRendered(studyUID, seriesUID, instanceUID);
            System.Console.WriteLine("=============WADO Retrieve Rendered=============");
            System.Console.WriteLine($"Returned {bitmaps.Count} results:");
            foreach (var bitmap in bitmaps)
                System.Console.WriteLine("    MediaType=" + bitmap.Key.ContentType.MediaType);
        }
    }
}
