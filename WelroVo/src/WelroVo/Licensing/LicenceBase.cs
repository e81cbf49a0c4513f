/*
 * Holds the state shared by the library's licence kinds and handles their traffic with the licence
 * servers: ids, expiry, function flags, session, token and last error, with loading and clean-up
 * left to derived classes. CallLicenceServer sends one named request to the servers listed in the
 * session, trying them in order. A usable answer becomes a LicenceRecord, ConcurrentLicence or
 * SignedLicence; otherwise this instance comes back with Error set. Validate and Release drive one
 * static timer, shared by every instance, that raises the licence-expired event shortly before
 * Expiry. Remove hands a concurrent licence back to its server before the overridable clean-up
 * steps run.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using WelroVo.Enums;
using ServiceReference;
using Timer = System.Timers.Timer;

namespace WelroVo
{
    internal abstract  class LicenceBase
    {
        protected static readonly DateTime BaseDate = new DateTime(2007, START_OF_ID2, 1);

        protected static readonly BigInteger E = 3;

        #region Machine ID

        private const int MACHINE_ID_LENGTH_HEX_CHARS = 8;
        /// <summary>
        /// Two hex characters make one byte, so the 8-character machine id is 4 bytes.
        /// </summary>
        private const int MACHINE_ID_LENGTH_BYTES = MACHINE_ID_LENGTH_HEX_CHARS / 2;

        #endregion Machine ID

        #region Licencing

        protected static readonly Encoding Utf = Encoding.UTF8;
        /// <summary>
        /// Code page 1252 (Windows Western) is used to write the signed licence file produced by
        /// the SignHashBytes call.
        /// </summary>
        protected static readonly Encoding LicenceEncoding = Encoding.GetEncoding(1252);

        protected static readonly BigInteger CommonMod =
                new BigInteger(new byte[] { 0x00 /* licence modulus placeholder */ });

        /// <summary>
        /// Selects the top two bits of a 16-bit function word, which Type shifts down by
        /// LICENCE_TYPE_SHIFT into a value from 0 to 3.
        /// </summary>
        private const int LICENCE_TYPE_MASK = 0xc000;
        private const int LICENCE_DIAGNOSTIC_MODE_MASK = 0x0800;
        private const int LICENCE_TYPE_SHIFT = 14;

        protected const int START_OF_FUNCTIONS = 4;
        protected const int LICENCED_FUNCTIONS_MASK = 0x3fff;

        protected const int START_OF_EXPIRY = 6;
        protected const int START_OF_ID1 = 8;
        protected const int START_OF_ID2 = 10;

        #endregion Licencing

        #region Members

        private int licenceKeyId;
        private int licenceId;
        private DateTime expiry;
        private LicencedFunctions functions;
        private Licence session;
        /// <summary>
        /// Sent as the single entry of the list in the RemoveLicense request.
        /// </summary>
        private string token;
        private string licenceFilePath;
        /// <summary>
        /// Set by CallLicenceServer whenever a call fails or a server rejects the request, so
        /// callers read it when they get this instance back.
        /// </summary>
        private string error;

        /// <summary>
        /// Each read builds a new client, so setting Endpoint.Address on one client leaves the
        /// others alone, and each retry starts from a fresh client.
        /// </summary>
        private static LicenseServiceSoapClient LicenceServerWebService => new LicenseServiceSoapClient(LicenseServiceSoapClient.EndpointConfiguration.LicenseServiceSoap);

        /// <summary>
        /// Static, so all licence instances share one expiry warning; a Validate on any instance
        /// replaces the timer another instance scheduled.
        /// </summary>
        private static Timer WarningTimer { get; set; }

        #endregion Members

        #region Expiry

        /// <summary>
        /// Returns true or throws DicomException 599, never false. The logged message adds a note
        /// when no machine ids could be read at all.
        /// </summary>
        protected bool IsMachineIdInTokenValid(string machineIdFromToken)
        {
            var machineIds = MachineIdProvider.LoadMachineIds();
            if (machineIds.Contains(machineIdFromToken)) return true;

            DicomLogger.LogLicenceMessage(
                $"MachineID [{machineIdFromToken}] from licence token doesn't match!{(!machineIds.Any() ? " No MachineIDs were obtained for this system." : String.Empty)}",
                "");
            throw new DicomException(599, "Invalid MachineId");
        }

        protected internal void Validate()
        {
            // DateTime.Now is local time, so Expiry is compared as a local time.
            var timeTillExpiry = Expiry - DateTime.Now;
            // Nothing is scheduled for a licence that has already expired. Nothing is scheduled
            // either when expiry is int.MaxValue milliseconds (about 24.8 days) or more away,
            // because a System.Timers.Timer interval must fit in an int.
            if (timeTillExpiry.Ticks <= 0 ||
                timeTillExpiry.TotalMilliseconds >= int.MaxValue)
            {
                return;
            }

            double twoThirdOfTime;

            // If expiry is 20 minutes away, 1,200,000 - 300,000 = 900,000 ms and the warning fires
            // 5 minutes early. If it is 4 minutes away, the warning fires after 120,000 ms,
            // halfway there.
            if (timeTillExpiry.TotalMilliseconds <= 5 * 60 * 1000)
                twoThirdOfTime = timeTillExpiry.TotalMilliseconds/2;
            else
                twoThirdOfTime = timeTillExpiry.TotalMilliseconds - 5 * 60 * 1000;

            // Stops the earlier timer so that only the latest schedule can raise the event.
            WarningTimer?.Stop();

            WarningTimer = new Timer(twoThirdOfTime)
            {
                Enabled = true,
                AutoReset = false
            };
            // With AutoReset false the handler runs once, on a thread-pool thread rather than the
            // caller's thread.
            WarningTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
            {
                DicomLicence.RaiseLicenceExpired(null);
            };
            WarningTimer.Start();
        }

        /// <summary>
        /// Setting the static to null makes repeated calls harmless, and a later Validate starts a
        /// new timer.
        /// </summary>
        protected internal void Release()
        {
            if (WarningTimer == null) return;

            WarningTimer.Stop();
            WarningTimer.Enabled = false;
            WarningTimer.Dispose();
            WarningTimer = null;
        }

        #endregion Expiry

        #region Web Service Call

        /// <summary>
        /// Failures never throw to the caller; they return this instance with Error set. Remove
        /// calls return null. Successful fetches return a new licence object.
        /// </summary>
        internal LicenceBase CallLicenceServer(LicenceServerWebCall licenceServerWebCall, LicenceBase licenceInfo)
        {
            var webServiceResult = string.Empty;
            var resultLicenceInfo = default(LicenceBase);
            var fileSigningWebServiceError = default(Exception);
            ConcurrentLicence resultLicInfo = null;
            LicenseServiceSoapClient licensingWebService = null;
            byte[] resultBytes = { };
            var ramWebServiceError = default(Exception);
            SignedLicence signedExe = null;
            var execAssembly = Assembly.GetEntryAssembly();
            var fileName = string.Empty;
            byte[] id = { };
            var signingResult = string.Empty;
            LicenseServiceSoapClient service = null;
            // Session.Details lists the server addresses, and count indexes into it. Only one
            // switch case runs, so each call starts at the first server.
            var activationDetails = licenceInfo.Session;
            var count = 0;

            try
            {
                switch (licenceServerWebCall)
                {
                    case LicenceServerWebCall.RemoveLicense:
                        fileSigningWebServiceError = null;
                        // An exception from a server is logged and kept, and the next attempt uses
                        // the next address. A Details list shorter than LicenceServerCount throws
                        // on the index, and that is caught here like a network failure.
                        do
                        {
                            try
                            {
                                var currentLicServer = activationDetails.Details.ToList()[count];
                                var remoWebService = LicenceServerWebService;
                                remoWebService.Endpoint.Address = new System.ServiceModel.EndpointAddress(currentLicServer);

                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call to", remoWebService.Endpoint.Address.ToString());
                                // Result blocks until the async call finishes, so a failed call
                                // surfaces here as an exception.
                                webServiceResult = remoWebService.RemoveLicenseAsync(new ArrayOfString { licenceInfo.Token }, activationDetails.FirstName, activationDetails.LastName, DicomGlobal.FileVersion).Result.Body.RemoveLicenseResult;
                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' response", webServiceResult);
                            }
                            catch (Exception ex)
                            {
                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call exception occured", ex.Message);

                                fileSigningWebServiceError = ex;
                            }

                            count++;
                        } while (count < DicomLicence.LicenceServerCount && fileSigningWebServiceError != null);

                        // Removal produces no licence, so the method returns null instead of this.
                        resultLicenceInfo = null;
                        break;

                    case LicenceServerWebCall.RemoveRAMLicense:
                        ramWebServiceError = null;
                        do
                        {
                            try
                            {
                                var currentLicServer = activationDetails.Details.ToList()[count];

                                var remoWebService = LicenceServerWebService;
                                remoWebService.Endpoint.Address = new System.ServiceModel.EndpointAddress(currentLicServer);

                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call to", remoWebService.Endpoint.Address.ToString());
                                // RAM licences are released by machine id, not by token.
                                webServiceResult = remoWebService.RemoveRAMLicenseAsync(DicomLicence.MachineId).Result.Body.RemoveRAMLicenseResult;
                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' response", webServiceResult);
                            }
                            catch (Exception ex)
                            {
                                DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call exception occured", ex.Message);

                                ramWebServiceError = ex;
                            }

                            count++;
                        } while (count < DicomLicence.LicenceServerCount && ramWebServiceError != null);

                        resultLicenceInfo = null;
                        break;
                    case LicenceServerWebCall.GetLicense2:
                        // An invalid product code or machine id throws before any server is
                        // contacted, and the outer catch turns that into Error.
                        VerifyMandatoryWebRequestParameters(activationDetails.ProductCode);
                        var address = LicenceServerWebService.Endpoint.Address;
                        do
                        {
                            // This loop has no inner try. A network or index failure ends it
                            // through the outer catch instead of moving on to the next server.
                            var currentLicServer = activationDetails.Details.ToList()[count];
                            licensingWebService = LicenceServerWebService;
                            licensingWebService.Endpoint.Address = new System.ServiceModel.EndpointAddress(currentLicServer);
                            DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call to", licensingWebService.Endpoint.Address.ToString());
                            webServiceResult = licensingWebService.GetLicense2Async(
                                                                    DicomLicence.MachineId,
                                                                    DicomGlobal.FileVersion,
                                                                    activationDetails.GetSystemInfo(),
                                                                    activationDetails.ProductCode,
                                                                    activationDetails.FirstName,
                                                                    activationDetails.LastName,
                                                                    activationDetails.SourceType.ToString()).Result.Body.GetLicense2Result;
                            // The loop stops at the first response that passes IsValidLicenceKey,
                            // or when LicenceServerCount servers have been tried.
                            count++;
                        } while (count < DicomLicence.LicenceServerCount && !LicenceManager.IsValidLicenceKey(webServiceResult));

                        if (LicenceManager.IsValidLicenceKey(webServiceResult))
                        {
                            resultLicenceInfo = new LicenceRecord(activationDetails, webServiceResult, (string)null);
                            break;
                        }

                        // A response that is not a valid key is kept as the error text, and it
                        // comes from the last server tried.
                        Error = webServiceResult;
                        resultLicenceInfo = this;
                        break;
                    case LicenceServerWebCall.RamLicense2:
                        VerifyMandatoryWebRequestParameters(activationDetails.ProductCode);
                        resultLicInfo = null;

                        do
                        {
                            var currentLicServer = activationDetails.Details.ToList()[count];
                            licensingWebService = LicenceServerWebService;
                            licensingWebService.Endpoint.Address = new System.ServiceModel.EndpointAddress(currentLicServer);
                            DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call to", licensingWebService.Endpoint.Address.ToString());
                            var body = licensingWebService.RamLicense2Async(activationDetails.ProductCode, DicomLicence.MachineId, DateTime.Now.Ticks, activationDetails.FirstName + ", " + activationDetails.LastName).Result.Body;
                            resultBytes = body.RamLicense2Result;

                            // Inside a do-while, continue jumps to the loop condition, so this
                            // count++ is what moves on to the next server or ends the loop.
                            if (!String.IsNullOrWhiteSpace(body.error))
                            {
                                Error = body.error;
                                count++;
                                continue;
                            }

                            // An all-zero byte payload counts as no licence, and the next server
                            // is asked.
                            if ((resultBytes != null) && (resultBytes.All(x => x == 0)))
                            {
                                count++;
                                continue;
                            }

                            resultLicInfo = new ConcurrentLicence(activationDetails, resultBytes);
                        } while (resultLicInfo == null && count < DicomLicence.LicenceServerCount);

                        // If no server gave a usable licence, this instance is returned, with
                        // the last error a server named kept in Error.
                        resultLicenceInfo = resultLicInfo ?? this;
                        break;

                    case LicenceServerWebCall.SignHashBytes:
                        signedExe = null;
                        execAssembly = Assembly.GetEntryAssembly();
                        // When Location is null or blank, the path is taken from the name of the
                        // first file in the assembly's file list.
                        fileName = execAssembly?.Location;
                        if (string.IsNullOrWhiteSpace(fileName))
                        {
                            fileName = new Uri(execAssembly.GetFiles()[0].Name).LocalPath;
                        }

                        if (!File.Exists(fileName))
                        {
                            Error = "Cannot locate assembly to sign";
                            resultLicenceInfo = this;
                            break;
                        }

                        // The SHA-1 hash covers every byte of the executable file, so the server
                        // signs this exact file content.
                        id = new SHA1Managed().ComputeHash(File.ReadAllBytes(fileName));

                        resultLicenceInfo = this;
                        do
                        {
                            var currentLicServer = activationDetails.Details.ToList()[count];
                            service = LicenceServerWebService;
                            service.Endpoint.Address = new System.ServiceModel.EndpointAddress(currentLicServer);
                            DicomLogger.LogLicenceMessage($"'{licenceServerWebCall}' web-call to", service.Endpoint.Address.ToString());
                            var a = activationDetails;
                            var fs = service;
                            // A session with no issue date sends DateTime.MaxValue as the expiry.
                            var expiry = a.IssueDate.Equals(default(DateTime)) ? DateTime.MaxValue : a.IssueDate;

                            signingResult = fs.SignHashBytesAsync(id, a.ProductCode, a.FirstName, a.LastName, expiry).Result.Body.SignHashBytesResult;

                            // A blank response or one shorter than 300 characters is rejected, and
                            // the next server is tried.
                            if (string.IsNullOrWhiteSpace(signingResult) || signingResult.Length < 300)
                            {
                                Error = "Invalid Web call response with incorrect length";
                                DicomLogger.LogLicenceMessage($"Invalid '{licenceServerWebCall}' web call response received", signingResult);
                                count++;
                                continue;
                            }

                            // An executable at C:\app\tool.exe gets its licence written to
                            // C:\app\tool.exe.lic, replacing any existing file.
                            var signingResultFile = fileName + ".lic";
                            File.WriteAllText(signingResultFile, signingResult, LicenceEncoding);

                            signedExe = new SignedLicence(activationDetails, fileName, signingResultFile);
                            resultLicenceInfo = signedExe;
                            // This break leaves only the do-while; the switch break below then
                            // ends the case.
                            break;
                        } while (count < DicomLicence.LicenceServerCount);

                        break;
                    case LicenceServerWebCall.LicenseDiagnostic:
                    case LicenceServerWebCall.OfflineActivation:
                    case LicenceServerWebCall.RamLicense:
                    case LicenceServerWebCall.SignExecutable:
                    // The throw happens inside the try, so the catch below turns it into Error and
                    // the caller gets this instance back.
                    default:
                        throw new NotSupportedException($"'{licenceServerWebCall}' web service call not supported");
                }
            }
            catch (Exception ex)
            {
                // Every exception from any case ends up here. Error gets the message followed by
                // the stack trace, so callers see failures only through Error.
                DicomLogger.LogLicenceMessage($"Exception with web call '{licenceServerWebCall}'", ex.Message);

                Error = ex.Message;
                Error += Environment.NewLine + ex.StackTrace;

                return this;
            }

            return resultLicenceInfo;
        }

        private static void VerifyMandatoryWebRequestParameters(string licenceKey)
        {
            // Product codes must be non-blank and shorter than 20 characters: 19 characters pass,
            // 20 are rejected.
            if (string.IsNullOrWhiteSpace(licenceKey) || licenceKey.Length >= 20)
            {
                throw new DicomException(599, "Licence key used is invalid");
            }

            // The machine id must have exactly MACHINE_ID_LENGTH_HEX_CHARS (8) characters.
            if (string.IsNullOrWhiteSpace(DicomLicence.MachineId) || DicomLicence.MachineId.Length != MACHINE_ID_LENGTH_HEX_CHARS)
            {
                throw new DicomException(599, "Current MachineId is invalid");
            }
        }

        #endregion Web Service Call

        #region Properties
        internal int LicenceKeyId
        {
            get => licenceKeyId;
            set => licenceKeyId = value;
        }

        internal int LicenceId
        {
            get => licenceId;
            set => licenceId = value;
        }

        internal DateTime Expiry
        {
            get => expiry;
            set => expiry = value;
        }

        internal LicencedFunctions Functions
        {
            get => functions;
            set => functions = value;
        }

        /// <summary>
        /// For Functions 0x4001: 0x4001 &amp; 0xC000 = 0x4000, and shifting right by 14 gives type
        /// 1.
        /// </summary>
        internal LicenceTypes Type => (LicenceTypes)((((int)Functions & LICENCE_TYPE_MASK)) >> LICENCE_TYPE_SHIFT);

        /// <summary>
        /// For Functions 0x0801 the masked value is 0x0800, which is above zero, so diagnostic mode
        /// is on.
        /// </summary>
        internal bool LicenceDiagnosticMode => ((int)Functions & LICENCE_DIAGNOSTIC_MODE_MASK) > 0;

        /// <summary>
        /// Reads through Session, so a licence without a session throws a NullReferenceException
        /// here.
        /// </summary>
        internal LicenceSourceType Source => Session.SourceType;

        internal Licence Session
        {
            get => session;
            set => session = value;
        }

        internal string Token
        {
            get => token;
            set => token = value;
        }

        internal string LicenceFilePath
        {
            get => licenceFilePath;
            set => licenceFilePath = value;
        }

        internal string Error
        {
            get => error;
            set => error = value;
        }
        #endregion Properties

        #region Activate/Deactivate
        /// <summary>
        /// Derived classes build the runtime licence from their own source and report failure
        /// through the out parameter.
        /// </summary>
        internal abstract DicomLicence LoadLicence(out string error);

        /// <summary>
        /// Removes this licence: a concurrent licence is returned to the server first, then the
        /// source-specific clean-up runs (signed: licence file, concurrent: in-memory list).
        /// </summary>
        internal virtual void Remove()
        {
            // The server call's result is ignored, and its failures are logged and absorbed into
            // Error, so the clean-up steps below still run.
            if (Source == LicenceSourceType.CONCURRENT)
                CallLicenceServer(LicenceServerWebCall.RemoveRAMLicense, this);
            RemoveLicenceFile();
            ReleaseLicence();
        }

        /// <summary>
        /// The base version does nothing; only licence kinds that keep a file override it.
        /// </summary>
        internal virtual void RemoveLicenceFile() { }

        internal virtual void ReleaseLicence() { }

        /// <summary>
        /// The version carried in a licence token must have this library's major version.
        /// </summary>
        internal bool IsSupportedVersion(string version) =>
            Version.TryParse(version.Trim('\0', ' '), out var v) && Version.TryParse(DicomGlobal.FileVersion, out var mine) && v.Major == mine.Major;
        #endregion Activate/Deactivate
    }
}
