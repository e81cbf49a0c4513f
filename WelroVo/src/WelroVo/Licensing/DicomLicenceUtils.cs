/*
 * Finds, caches and checks the installed licences, and decides when to show reminders about
 * licence type and expiry. FindAllLicences gathers licences from the signed, concurrent and
 * standard sources and caches them under lockObj for up to two hours. ValidateLicence rejects a
 * missing, expired or under-privileged current licence. Now and then it also checks that the
 * current licence's token is still among the installed ones. When the current licence's hash
 * changes, NagChecks runs; it records the time of each check per licence type in a checksummed
 * file under DataDirectory. DataDirectory is found once, on first use, by probing for write access
 * to the common data folder and then the per-user one.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace WelroVo.Licensing
{
    /// <summary>
    /// <para>
    /// Licence utilities
    /// </para>
    /// </summary>
    internal static class DicomLicenceUtils
    {
        #region Constants
        /// <summary>
        /// Custom date format used both to write and to parse the per-type last-check files, so
        /// text SaveLastRun writes can be read back by GetLastRun.
        /// </summary>
        private const string FORMAT = "ssyyyymmddHHMM";
        /// <summary>
        /// Appended to the last-check text before hashing, so the stored checksum depends on both
        /// the text and this value.
        /// </summary>
        private const string RANDOM_SEED = "RANDOM_SEED_PLACEHOLDER";
        #endregion

        #region Fields
        /// <summary>
        /// Hash of CurrentLicence after its last successful validation; starts at 0, so the first
        /// validation normally runs NagChecks.
        /// </summary>
        private static int _lastCheckedLicenceHash = 0;
        /// <summary>
        /// Licences cached by FindAllLicences; read and replaced only under lockObj.
        /// </summary>
        private static List<DicomLicence> _cachedLicences = new List<DicomLicence>();
        /// <summary>
        /// Starts as DateTime.MinValue, so the cache is stale until FindAllLicences first fills it.
        /// </summary>
        private static DateTime _cacheTimeStamp;
        private static readonly object lockObj = new object();

        /// <summary>
        /// These folder names are joined as a two-level suffix under a system data folder by
        /// DataDirectoryParentSuffix.
        /// </summary>
        private const string VALRETIX_DIR = "Contoso Imaging Ltd";
        private const string WELROVO_DIR = "WelroVo.Core";
        private const string LICENCE_FILE = "Licence.txt";
        private const string DUMMY_FILE = "dummy.txt";

        /// <summary>
        /// Five groups of four word characters joined by hyphens, e.g. "AB12-CD34-EF56-GH78-IJ90";
        /// four groups or a five-character group fail.
        /// </summary>
        private static readonly Regex ActivatedLicTokenRegex = new Regex(@"^[\d\w]{4}(-[\d\w]{4}){4}$");
        #endregion

        #region Internal Methods
        /// <summary>
        /// <para>
        /// Generates a new <see cref="DicomLicence"/> using information from ac online <see cref="Licensing.LicenceActivator"/>
        /// </para>
        /// </summary>
        /// <param name="error">
        /// <para>
        /// Error message on failure; otherwise <see cref="string.Empty"/>
        /// </para>
        /// </param>
        /// <param name="activationInfo">
        /// <para>
        /// A <see cref="LicenceActivationInfo"/> giving the licence information returned from an online licence activation
        /// </para>
        /// </param>
        /// <returns>
        /// <para>
        /// A new <see cref="DicomLicence"/> on success; otherwise <see langword="null"/>
        /// </para>
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// <para>
        /// <paramref name="activationInfo"/> denotes an unsupported licence
        /// </para>
        /// </exception>
        internal static DicomLicence NewOnlineLicence(out string error, LicenceActivationInfo activationInfo)
        {
            // Picks the LicenceInfo subclass that matches the activation's source type and hands
            // the work to its Activate, which fills error.
            LicenceInfoBase licInfo;
            switch (activationInfo.SourceType)
            {
                case LicenceSourceType.STANDARD:
                    licInfo = new LicenceInfoStandard(activationInfo);
                    break;

                case LicenceSourceType.SIGNED:
                    licInfo = new LicenceInfoSigned(activationInfo);
                    break;

                case LicenceSourceType.CONCURRENT:
                    licInfo = new LicenceInfoConcurrent(activationInfo);
                    break;

                default:
                    throw new NotSupportedException($"Unsupported licence type: {activationInfo.SourceType}");
            }

            return licInfo.Activate(out error);
        }

        /// <summary>
        /// <para>
        /// Returns all installed WelroVo.Core licences
        /// </para>
        /// </summary>
        /// <returns>
        /// <para>An array of <see cref="DicomLicence"/>s</para>
        /// </returns>
        internal static DicomLicence[] FindAllLicences()
        {
            // Shares lockObj with ClearCachedLicences so a refresh and a clear cannot interleave.
            lock (lockObj)
            {
                // Returns the cache only if it is under two hours old, non-empty and holds at
                // least one unexpired licence. About one call in a hundred (a roll of 37 out of
                // 0..99) forces a refresh anyway.
                if (CacheTimeStamp.AddHours(2) >= DateTime.Now && CachedLicences.Any() && CachedLicences.Any(x => x.Expiry > DateTime.Now) && new Random().Next(100) != 37)
                {
                    return CachedLicences.ToArray();
                }

                var licences = new List<DicomLicence>();
                // Licences supplied through DicomLicence.OnLicenceRetrieve take precedence. When
                // there are any, they are returned as they are, without being cached or having
                // expiry timers started.
                licences.AddRange(DicomLicence.OnLicenceRetrieve());

                if (licences.Any())
                {
                    return licences.ToArray();
                }

                // Gathered in the order signed, concurrent, standard; duplicates are removed by
                // Distinct below.
                licences.AddRange(LicenceInfoSigned.FindLicences());
                licences.AddRange(LicenceInfoConcurrent.FindLicences());
                licences.AddRange(LicenceInfoStandard.FindLicences());

                // Stops the old entries' expiry timers and flags LicencesChanged before the new
                // set replaces them.
                ClearCachedLicences();

                // Starts one expiry warning timer per distinct licence, matching the distinct set
                // stored next.
                foreach (DicomLicence licence in licences.Distinct().ToList())
                {
                    licence.LicenceInfo.StartExpiryWarningTimer();
                }

                // A new list is assigned rather than refilled, so arrays returned earlier are
                // unaffected.
                CachedLicences = licences.Distinct().ToList();
                _cacheTimeStamp = DateTime.Now;

                return CachedLicences.ToArray();
            }
        }

        /// <summary>
        /// <para>
        /// Clears cached licences
        /// </para>
        /// </summary>
        internal static void ClearCachedLicences()
        {
            // Timers are stopped over a ToList snapshot, and the same list instance is then
            // cleared in place.
            lock (lockObj)
            {
                if (CachedLicences != null && CachedLicences.Any())
                {
                    foreach (DicomLicence licence in CachedLicences.ToList())
                    {
                        licence.LicenceInfo.StopExpiryWarningTimer();
                    }

                    CachedLicences.Clear();
                }

                //Provide hint to consumer that the collection is dirty ...
                DicomLicence.LicencesChanged = true;
            }
        }
        #endregion

        #region Internals
        /// <summary>
        /// Plain wrappers over the static fields above; they add no checks.
        /// </summary>
        private static int LastCheckedLicenceHash
        {
            get
            {
                return _lastCheckedLicenceHash;
            }
            set
            {
                _lastCheckedLicenceHash = value;
            }
        }

        private static List<DicomLicence> CachedLicences
        {
            get
            {
                return _cachedLicences;
            }
            set
            {
                _cachedLicences = value;
            }
        }

        private static DateTime CacheTimeStamp
        {
            get
            {
                return _cacheTimeStamp;
            }
            set
            {
                _cacheTimeStamp = value;
            }
        }
        #endregion

        #region Validation
        /// <summary>
        /// <para>
        /// Checks <see cref="LicenceInfoBase.Expiry"/> and other metrics against <see cref="DateTime.Now"/> to
        /// evaluate validity of <see cref="DicomLicence.CurrentLicence"/>
        /// </para>
        /// </summary>
        /// <param name="requiredFunctions">
        /// <para>
        /// A selection of <see cref="LicencedFunctions"/> for which a licence is required e.g. Core
        /// </para>
        /// </param>
        /// <exception cref="DicomException">
        /// <para>
        /// Thrown when no current licence is active, when the current licence has expired or lacks
        /// <paramref name="requiredFunctions"/>, or when a licence inconsistency is detected
        /// </para>
        /// </exception>
        internal static void ValidateLicence(LicencedFunctions requiredFunctions)
        {
            // Error code 599 is used for every licence failure raised in this class.
            if (DicomLicence.CurrentLicence == null)
            {
                CLogger.LogLicenceInfo("CurrentLicence is", "NULL");
                throw new DicomException(599, $"CurrentLicence is NULL. Operation requires licence with '{requiredFunctions}' functions");
            }

            DateTime utcNow = DateTime.Now;
            LicenceInfoBase licenceInfo = DicomLicence.CurrentLicence.LicenceInfo;

            // Runs the consistency check on roughly one call in a hundred (a roll of 1 out of
            // 0..99). If the current licence has a non-blank token that matches no installed
            // licence, the mismatch is logged and TamperAlert throws.
            if (new Random().Next(100) == 1)
            {
                List<DicomLicence> installedLicences = DicomLicence.InstalledLicences.ToList();
                var currentLicToken = DicomLicence.CurrentLicence.Token;

                if (!string.IsNullOrWhiteSpace(currentLicToken) &&
                    !installedLicences.Any(x => !string.IsNullOrEmpty(x.Token) && x.Token.Equals(currentLicToken)))
                {
                    CLogger.LogLicenceInfo($"-- Extra check for CurrentLicence --{Environment.NewLine}CurrentLicence: {DicomLicence.CurrentLicence}{Environment.NewLine}" +
                                                                            $"InstalledLicences: {Environment.NewLine}{new string('-', 30)}{Environment.NewLine}" +
                                                                            $"{string.Join(Environment.NewLine, DicomLicence.InstalledLicences.Select(x => x.ToString()))}" +
                                                                            $"{Environment.NewLine}{new string('-', 30)}{Environment.NewLine}" +
                                                                            $"  No matching licence :(", "");

                    TamperAlert();
                }
            }

            // Checked against local time; equal times pass.
            if (licenceInfo.Expiry < utcNow)
            {
                CLogger.LogLicenceInfo("Licence Expired", $"Expiry: {licenceInfo.Expiry} and current: {utcNow}");
                throw new DicomException(599, "Licence Expired");
            }

            //Functions
            if ((licenceInfo.Functions & requiredFunctions) != requiredFunctions)
            {
                CLogger.LogLicenceInfo($"{requiredFunctions} functionality missing", $"{licenceInfo.Functions} are available");
                throw new DicomException(599, $"{requiredFunctions} functionality not Licenced");
            }

            // NagChecks runs only when the current licence differs by hash from the last one that
            // passed here. If NagChecks throws, the hash is not stored below, so the next call
            // runs it again.
            var currentHash = DicomLicence.CurrentLicence.GetHashCode();
            if (!currentHash.Equals(LastCheckedLicenceHash))
            {
                //Nudge here
                NagChecks(licenceInfo);
            }

            LastCheckedLicenceHash = DicomLicence.CurrentLicence.GetHashCode();
        }

        /// <summary>
        /// <para>
        /// Thows a <see cref="DicomException"/> having error code 599 and
        /// resets <see cref="DicomLicence.CurrentLicence"/> by calling <see cref="DicomLicence.InvalidateCurrentLicence"/>
        /// </para>
        /// </summary>
        internal static void TamperAlert()
        {
            // Never returns normally: it invalidates CurrentLicence and then always throws.
            CLogger.Log(null, LogLevel.ERROR, "Licence inconsistency detected, resetting current Licence");
            DicomLicence.InvalidateCurrentLicence();
            throw new DicomException(599, "Licence inconsistency detected");
        }

        private static void AlertUser(string reminderMsg)
        {
            // Logs the message and also writes it to standard output as a formatted title, so
            // console hosts see it.
            CLogger.Log(null, LogLevel.LOG, reminderMsg);
            Console.WriteLine(Utils.FormatStdOutTitle(reminderMsg, ""));
        }

        /// <summary>
        /// <para>
        /// Issues reminders for demo, trial, developer and soon to expire licences
        /// </para>
        /// </summary>
        /// <param name="currentLicenceInfo">The licence information of the current licence</param>
        private static void NagChecks(LicenceInfoBase currentLicenceInfo)
        {
            var scaledDownSourceType = currentLicenceInfo.Source;
            CreateTempLicenceInfo(DicomLicence.CurrentLicence.LicenceInfo, new LicenceActivationInfo(LicenceActivationMethod.INTERNAL_VALIDATION, scaledDownSourceType));

            string reminderMsg = null;

            LicenceTypes licenceType = currentLicenceInfo.Type;
            LicencedFunctions licFunctions = currentLicenceInfo.Functions;
            // Whole days to expiry, truncated toward zero: 5.9 days away gives 5.
            int dayDiff = (int)(currentLicenceInfo.Expiry - DateTime.Now).TotalDays;

            // Only the Core and Net bits are looked at. Neither bit, or Core alone, passes; Net
            // alone or Core with Net throws.
            LicencedFunctions productFunctions = licFunctions & (LicencedFunctions.Core | LicencedFunctions.Net);
            if (productFunctions != 0 && productFunctions != LicencedFunctions.Core)
            {
                throw new DicomException(599, "This licence is not for WelroVoCore");
            }

            // DateTime.MinValue when the file is missing, unreadable or fails its checksum. The
            // "last run more than N days ago" tests below then hold, so a Trial or Developer
            // reminder is shown.
            DateTime lastRun = GetLastRun(licenceType);
            CLogger.Log(null, LogLevel.LOG, $"Last {licenceType} licence check: {lastRun}");

            // user defines the registry key "ShowNagEveryTime" = 1 to show the nag
            bool regSettingShowNag = (DicomGlobal.GetRegWord("ShowNagEveryTime") > 0);

            switch (licenceType)
            {
                // Demo licences are reminded only inside the expiry warning window, however
                // recently the last reminder was.
                case LicenceTypes.Demo:
                    if (dayDiff < DicomLicence.ExpiryWarningDays)
                    {
                        reminderMsg = "This copy of WelroVoCore is provided free for demonstration and testing purposes" +
                            $"{Environment.NewLine}You have {dayDiff} days remaining{Environment.NewLine}To arrange a full licence, please contact " +
                            $"Contoso Imaging (accounts@contosoimaging.example) or your distributor.";
                    }
                    break;

                case LicenceTypes.Trial:
                    if (dayDiff < DicomLicence.ExpiryWarningDays || DateTime.Now > lastRun.AddDays(2) || regSettingShowNag)
                    {
                        reminderMsg = "This copy of WelroVoCore is Licenced for evaluation purposes only" +
                            $"{Environment.NewLine}You have {dayDiff} days remaining{Environment.NewLine}To arrange a full licence, " +
                            $"please contact Contoso Imaging (accounts@contosoimaging.example) or your distributor.";
                    }
                    break;

                case LicenceTypes.Developer:
                    if (dayDiff < DicomLicence.ExpiryWarningDays || DateTime.Now > lastRun.AddDays(10) || regSettingShowNag)
                    {
                        reminderMsg = "This copy of WelroVoCore is Licenced for development and demonstration purposes only" +
                            $"{Environment.NewLine}It is not for use in a clinical or other production environment!" +
                            $"{Environment.NewLine}If this message appears in such a clinical environment, please contact Contoso Imaging " +
                            $"(accounts@contosoimaging.example) or your distributor.";
                    }
                    break;

                // Other licence types need both conditions: being inside the warning window and
                // more than one day since the last check.
                default:
                    if (dayDiff < DicomLicence.ExpiryWarningDays && DateTime.Now > lastRun.AddDays(1))
                    {
                        reminderMsg = $"Please note, your WelroVoCore licence will expire in {dayDiff} days" +
                            $"{Environment.NewLine}You may wish to acquire and install a new Licence, please contact Contoso Imaging " +
                            $"(accounts@contosoimaging.example) or your distributor.";
                    }
                    break;
            }

            if (!string.IsNullOrWhiteSpace(reminderMsg))
            {
                CLogger.Log(null, LogLevel.LOG, reminderMsg);
                AlertUser(reminderMsg);
            }

            // The check time is saved whether or not a reminder was shown, so the day counts above
            // measure from the last check.
            SaveLastRun(licenceType);
        }

        /// <summary>
        /// Builds a new info of the activation's source type and carries over what the earlier info
        /// holds. Standard takes the activated token; signed takes the signed exe path (only when
        /// the earlier info is signed) and the licence file path; concurrent takes the concurrent
        /// token only when the earlier info is concurrent.
        /// </summary>
        internal static LicenceInfoBase CreateTempLicenceInfo(LicenceInfoBase activatedLicenceInfo, LicenceActivationInfo activationInfo)
        {
            LicenceInfoBase retVal;

            switch (activationInfo.SourceType)
            {
                case LicenceSourceType.STANDARD:
                    retVal = new LicenceInfoStandard(activationInfo, activatedLicenceInfo.ActivatedLicenceToken, null);
                    break;

                case LicenceSourceType.SIGNED:
                    retVal = new LicenceInfoSigned(activationInfo, (activatedLicenceInfo is LicenceInfoSigned siginfo) ? siginfo.SignedExePath : null, activatedLicenceInfo.LicenceFilepath);
                    break;

                case LicenceSourceType.CONCURRENT:
                    retVal = new LicenceInfoConcurrent(activationInfo, (activatedLicenceInfo is LicenceInfoConcurrent concurrentInfo) ? concurrentInfo.ConcurrentLicenceToken : null);
                    break;

                default:
                    throw new NotSupportedException($"Unsupported licence type: {activationInfo.SourceType}");
            }

            return retVal;
        }

        private static DateTime GetLastRun(LicenceTypes type)
        {
            try
            {
                // One file per licence type, e.g. "Trial_LastCheck", with a sibling ".checksum"
                // file.
                string path = Path.Combine(DataDirectory, $"{type}_LastCheck");
                if (File.Exists(path))
                {
                    lock (typeof(DicomLicenceUtils))
                    {
                        string content = File.ReadAllText(path);
                        DateTime lastRun = DateTime.ParseExact(content, FORMAT, DateTimeFormatInfo.InvariantInfo);

                        path = Path.Combine(DataDirectory, $"{type}_LastCheck.checksum");
                        byte[] checksum = File.ReadAllBytes(path);
                        // The time is trusted only if the stored bytes equal a fresh hash of the
                        // text plus RANDOM_SEED. A missing checksum file throws and is caught
                        // below, so the result is MinValue.
                        byte[] hash = Utils.GenerateHash($"{content}&{RANDOM_SEED}");

                        if (checksum.SequenceEqual(hash))
                        {
                            return lastRun;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Log(null, LogLevel.ERROR, "*** GetLastRun *** " + ex.Message);
            }

            // Reached on a missing file, a failed parse, a mismatched checksum or any exception;
            // callers read it as "never checked".
            return DateTime.MinValue;
        }

        private static void SaveLastRun(LicenceTypes type)
        {
            try
            {
                lock (typeof(DicomLicenceUtils))
                {
                    string path = Path.Combine(DataDirectory, $"{type}_LastCheck");

                    // Written with the current culture but holds only digits, so GetLastRun's
                    // invariant-culture parse reads it back.
                    File.WriteAllText(path, DateTime.Now.ToString(FORMAT));

                    if (File.Exists(path))
                    {
                        // The checksum is computed from the text read back from disk, which is
                        // exactly what GetLastRun will hash. Failures are only logged, so a
                        // reminder check never fails because of this file.
                        string content = File.ReadAllText(path);
                        path = Path.Combine(DataDirectory, $"{type}_LastCheck.checksum");
                        File.WriteAllBytes(path, Utils.GenerateHash($"{content}&{RANDOM_SEED}"));
                    }
                }
            }
            catch (Exception ex)
            {
                CLogger.Log(null, LogLevel.ERROR, "*** SaveLastRun *** " + ex.Message);
            }
        }
        #endregion

        #region Paths
        private static string DataDirectoryParentSuffix => Path.Combine(VALRETIX_DIR, WELROVO_DIR);

        /// <summary>
        /// Depends on DataDirectory, so its first use may trigger the write-access probe.
        /// </summary>
        internal static string LicenceFilepath => Path.Combine(DataDirectory, LICENCE_FILE);

        internal static string CommonLicenceFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DataDirectoryParentSuffix, LICENCE_FILE);

        internal static string LocalLicenceFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DataDirectoryParentSuffix, LICENCE_FILE);

        private static string _accessibleDirectory;
        internal static string DataDirectory
        {
            get
            {
                // Resolved once and then reused. The common data folder is tried first and the
                // per-user folder only after UnauthorizedAccessException. An exception from that
                // second probe leaves this property uncaught, and any other failure becomes a
                // DicomException.
                while (string.IsNullOrWhiteSpace(_accessibleDirectory))
                {
                    try
                    {
                        _accessibleDirectory = TestFilepathReadWriteAccess(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        CLogger.LogLicenceInfo($"UnauthorizedAccessException when accessing '{_accessibleDirectory}'", ex.Message);
                        _accessibleDirectory = TestFilepathReadWriteAccess(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    }
                    catch (Exception ex)
                    {
                        CLogger.LogLicenceInfo("Failed to find permissible path on disk", ex.Message);
                        throw new DicomException(599, $"Failed to find permissible path on system");
                    }
                }

                return _accessibleDirectory;
            }
        }

        private static string TestFilepathReadWriteAccess(string systemFolder)
        {
            // CreateDirectory creates any missing parent folders and does nothing if the folder
            // already exists.
            string directory = Path.Combine(systemFolder, DataDirectoryParentSuffix);
            Directory.CreateDirectory(directory);

            // The probe file name is the current millisecond (0 to 999) followed by the dummy file
            // name, e.g. "417_dummy.txt".
            string path = Path.Combine(directory, $"{DateTime.Now.Millisecond}_{DUMMY_FILE}");

            // Writing, reading and deleting the file proves the folder can be written and read.
            // Any exception goes back to DataDirectory, and the probe file stays on disk if one of
            // these steps fails.
            File.WriteAllText(path, $"{DateTime.Now.ToString(CultureInfo.InvariantCulture)}");
            File.ReadAllText(path);
            File.Delete(path);

            return directory;
        }

        internal static string IpList()
        {
            string ipList;
            IPAddress[] ip = new IPAddress[0];

            try
            {
                // Lookup errors are swallowed and the empty array stays in place.
                ip = Dns.GetHostAddresses(Dns.GetHostName());
            }
            catch
            { }

            // The host's addresses joined with ", ", or "localhost" when none were found.
            ipList = ip.Any() ? string.Join(", ", ip.Select(x => x.ToString())) : "localhost";
            return ipList;
        }

        internal static bool ValidLicTokenFormat(string activatedLicenceToken)
        {
            // A null token makes Regex.Match throw ArgumentNullException rather than return false.
            return ActivatedLicTokenRegex.Match(activatedLicenceToken).Success;
        }

        #endregion
    }
}
