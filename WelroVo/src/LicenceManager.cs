/*
 * Finds, caches and checks the licences that gate this library's functions. LoadLicence and
 * CreateLicenceForSource pick the LicenceBase subclass that matches a source type. GetAllLicences
 * refreshes the cached licence list now and then, releasing the old entries through
 * UpdateLicenceState before swapping in the new list. EnsureFunctionLicenced checks the current
 * licence's expiry and function flags, and calls ReportLicenceStatus when that licence's hash has
 * changed. ReportLicenceStatus may print a notice, then stores a per-type check time in the folder
 * from GetDataDirectory, next to a SHA-256 checksum file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Enums;

internal static class LicenceManager
{
    /// <summary>
    /// Matches five groups of four word characters joined by hyphens, e.g.
    /// "AB12-CD34-EF56-GH78-IJ90"; \w already covers digits and also admits underscore.
    /// </summary>
    private static readonly Regex LicenceKeyPattern = new Regex("^[\\d\\w]{4}(-[\\d\\w]{4}){4}$");

    /// <summary>
    /// Filled and then reused by GetDataDirectory; until then it is null, so the first call
    /// resolves it.
    /// </summary>
    private static string LicencesFolder;

    /// <summary>
    /// Starts at 0, so the first EnsureFunctionLicenced call with a nonzero hash reports the
    /// licence status.
    /// </summary>
    private static int LastLicenceHash { get; set; }

    private static List<DicomLicence> InstalledLicences { get; set; } = new List<DicomLicence>();

    /// <summary>
    /// Defaults to DateTime.MinValue, so the two-hour test in GetAllLicences passes on the first
    /// call.
    /// </summary>
    private static DateTime ComputerLicenceStatusCheckTime { get; set; }

    /// <summary>
    /// Loads a licence for the source type named in A_1, and A_0 receives the out text from the
    /// subclass's LoadLicence; an unknown source type throws NotSupportedException.
    /// </summary>
    internal static DicomLicence LoadLicence(out string A_0, Licence A_1)
    {
        LicenceBase bt_object;
        switch (A_1.SourceType)
        {
            case LicenceSourceType.STANDARD:
                bt_object = new LicenceRecord(A_1);
                break;
            case LicenceSourceType.SIGNED:
                bt_object = new SignedLicence(A_1);
                break;
            case LicenceSourceType.CONCURRENT:
                bt_object = new ConcurrentLicence(A_1);
                break;
            default:
                throw new NotSupportedException(string.Format("Unsupported licence type: {0}", (object)A_1.SourceType));
        }

        return bt_object.LoadLicence(out A_0);
    }

    internal static IEnumerable<DicomLicence> GetAllLicences()
    {
        // Refreshes when the last check is over two hours old, when nothing is cached, or by
        // chance: Next(100) yields 0..99, so the value 37 comes up about once in 100 calls.
        if (ComputerLicenceStatusCheckTime.AddHours(2) < DateTime.Now || !InstalledLicences.Any() || new Random().Next(100) == 37)
        {
            var licences = new List<DicomLicence>();
            licences.AddRange(DicomLicence.ParseLicenceKey());
            // Licences found by ParseLicenceKey end the search at once; the cached list and the
            // check time stay as they were.
            if (licences.Any())
                return licences;

            licences.AddRange(SignedLicence.FindSignedLicences());
            licences.AddRange(ConcurrentLicence.GetLicences());
            licences.AddRange(LicenceRecord.GetLicences());
            // Releases and empties the previous cache before the new list replaces it.
            UpdateLicenceState();
            var r = InstalledLicences;
            lock (r)
            {
                // Distinct uses DicomLicence equality, so one licence found through several
                // sources is kept once.
                InstalledLicences = licences.Distinct().ToList();
                foreach (DicomLicence f in InstalledLicences)
                {
                    f.LicenceInfo.Validate();
                }

                ComputerLicenceStatusCheckTime = DateTime.Now;
            }
        }

        return InstalledLicences;
    }

    internal static void UpdateLicenceState()
    {
        // The null and empty guard lets a fresh process skip the release loop; LicencesChanged is
        // set in every case.
        if (InstalledLicences != null && InstalledLicences.Any())
        {
            foreach (DicomLicence licence in InstalledLicences)
            {
                licence.LicenceInfo.Release();
            }
        }

        InstalledLicences?.Clear();
        DicomLicence.LicencesChanged = true;
    }

    /// <summary>
    /// Checks run in order: a current licence must exist, it must not be expired, and it must hold
    /// every requested flag; each failure logs and throws DicomException 599.
    /// </summary>
    internal static void EnsureFunctionLicenced(LicencedFunctions A_0)
    {
        if (DicomLicence.CurrentLicence == null)
        {
            DicomLogger.LogLicenceMessage("CurrentLicence is", "NULL");
            throw new DicomException(599, string.Format("CurrentLicence is NULL. Operation requires licence with '{0}' functions", (object)A_0));
        }

        DateTime now = DateTime.Now;
        LicenceBase licenceInfo = DicomLicence.CurrentLicence.LicenceInfo;
        // In about one call in 100 (Next(100) == 1), a background task checks that the current
        // licence's token appears in a snapshot of the installed licences. If it does not,
        // ResetInconsistentLicence clears the licence, and the exception it throws stays inside
        // that task rather than reaching this caller.
        if (new Random().Next(100) == 1)
        {
            DicomLicence[] licences = DicomLicence.InstalledLicences.ToArray();
            Task.Run(() =>
            {
                if (!licences.Any(licence => licence.Token.Equals(DicomLicence.CurrentLicence.Token)))
                    ResetInconsistentLicence();
            });
        }

        if (licenceInfo.Expiry < now)
        {
            DicomLogger.LogLicenceMessage("Licence validity invalid", string.Format("Expiry: {0} and current: {1}", (object)licenceInfo.Expiry, (object)now));
            throw new DicomException(599, "Licence validity invalid");
        }

        // Every requested bit must be present. If A|B is requested and the licence holds only A,
        // the masked value A differs from A|B and the call throws.
        if ((licenceInfo.Functions & A_0) != A_0)
        {
            DicomLogger.LogLicenceMessage(string.Format("{0} functionality missing", (object)A_0), string.Format("{0} are available", (object)licenceInfo.Functions));
            throw new DicomException(599, string.Format("{0} functionality not Licenced", (object)A_0));
        }

        // Reports only when the licence's hash differs from the one seen on the previous
        // successful call, so repeated checks on the same licence stay quiet.
        if (!DicomLicence.CurrentLicence.GetHashCode().Equals(LastLicenceHash))
            ReportLicenceStatus(licenceInfo);

        LastLicenceHash = DicomLicence.CurrentLicence.GetHashCode();
    }

    /// <summary>
    /// Clears the current licence and then always throws, so callers never return normally from it.
    /// </summary>
    internal static void ResetInconsistentLicence()
    {
        DicomLogger.LogMessage((ILogTarget)null, LogLevel.ERROR, "Licence inconsistency detected, resetting current Licence");
        DicomLicence.ClearCurrentLicence();
        throw new DicomException(599, "Licence inconsistency detected");
    }

    /// <summary>
    /// Sends the message both to the log and to standard output, wrapped in a banner.
    /// </summary>
    private static void WriteConsoleMessage(string A_0)
    {
        DicomLogger.LogMessage((ILogTarget)null, LogLevel.LOG, A_0);
        System.Console.WriteLine(DicomMediaUtilities.FormatBanner(A_0, ""));
    }

    private static void ReportLicenceStatus(LicenceBase A_0)
    {
        LicenceSourceType licenceSourceType = A_0.Source;
        CreateLicenceForSource(DicomLicence.CurrentLicence.LicenceInfo, new Licence(LicenceActivationMethod.INTERNAL_VALIDATION, licenceSourceType));
        string consoleOutputString = null;
        LicenceTypes licenceType = A_0.Type;
        LicencedFunctions licencedFunctions = A_0.Functions;
        TimeSpan timeSpan = A_0.Expiry - DateTime.Now;
        // Whole days left, truncated toward zero: 2.9 days gives 2, and a licence past its expiry
        // gives 0 or a negative number.
        int num = (int)timeSpan.TotalDays;
        LicencedFunctions productFunctions = licencedFunctions & (LicencedFunctions.WelroVoCore | LicencedFunctions.WelroVoNET);
        // Among the two product flags, a licence may carry neither or only WelroVoCore; any
        // licence that includes the WelroVoNET bit is rejected here.
        if (productFunctions != 0 && productFunctions != LicencedFunctions.WelroVoCore)
            throw new DicomException(599, "This licence is not for WelroVoCore");

        DateTime lastCheck = GetLastCheckTime(licenceType);
        DicomLogger.LogMessage((ILogTarget)null, LogLevel.LOG, string.Format("Last {0} licence check: {1}", (object)licenceType, (object)lastCheck));
        // A positive ShowNagEveryTime setting forces the notice for Developer and Trial licences
        // only; the Demo and default branches ignore it.
        bool flag = DicomGlobal.GetRegWord("ShowNagEveryTime") > 0;

        // The types use different intervals. Developer nags every 10 days and Trial every 2 days.
        // Demo shows a notice only near expiry, and other types need both nearness to expiry and a
        // day since the last check. For example, a standard licence 5 days from expiry and last
        // checked 30 hours ago prints a notice only if ExpiryWarningDays is above 5.
        switch (licenceType)
        {
            case LicenceTypes.Developer:
                if (num < DicomLicence.ExpiryWarningDays || DateTime.Now > lastCheck + TimeSpan.FromDays(10) || flag)
                    consoleOutputString = "This copy of WelroVoCore is Licenced for development and demonstration purposes only" + Environment.NewLine + "It is not for use in a clinical or other production environment!" + Environment.NewLine + "If this message appears in such a clinical environment, please contact Example Vendor (Accounts@vendor.example) or your distributor.";
                break;
            case LicenceTypes.Trial:
                if (num < DicomLicence.ExpiryWarningDays || DateTime.Now > lastCheck + TimeSpan.FromDays(2) || flag)
                    consoleOutputString = "This copy of WelroVoCore is Licenced for evaluation purposes only" + string.Format("{0}You have {1} days remaining", (object)Environment.NewLine, (object)num) + Environment.NewLine + "To arrange a full licence, please contact Example Vendor (Accounts@vendor.example) or your distributor.";
                break;
            case LicenceTypes.Demo:
                if (num < DicomLicence.ExpiryWarningDays)
                    consoleOutputString = "This copy of WelroVoCore is provided free for demonstration and testing purposes" + string.Format("{0}You have {1} days remaining", (object)Environment.NewLine, (object)num) + Environment.NewLine + "To arrange a full licence, please contact Example Vendor (Accounts@vendor.example) or your distributor.";
                break;
            default:
                if (num < DicomLicence.ExpiryWarningDays && DateTime.Now > lastCheck + TimeSpan.FromDays(1))
                    consoleOutputString = string.Format("Please note, your {0} licence will expire in {1} days", (object)"WelroVoCore", (object)num) + Environment.NewLine + "You may wish to acquire and install a new Licence, please contact Example Vendor (Accounts@vendor.example) or your distributor.";
                break;
        }

        if (!string.IsNullOrWhiteSpace(consoleOutputString))
        {
            DicomLogger.LogMessage((ILogTarget)null, LogLevel.LOG, consoleOutputString);
            WriteConsoleMessage(consoleOutputString);
        }

        // The time is saved even when no notice was printed, so each interval counts from the last
        // report, not from the last notice.
        SaveLastCheckTime(licenceType);
    }

    /// <summary>
    /// Builds a fresh object of the type named in A_1 and carries over A_0's token or file paths.
    /// Values that only a matching subclass holds become null when A_0 is of another type.
    /// </summary>
    internal static LicenceBase CreateLicenceForSource(LicenceBase A_0, Licence A_1)
    {
        LicenceBase bt_object;
        switch (A_1.SourceType)
        {
            case LicenceSourceType.STANDARD:
                bt_object = new LicenceRecord(A_1, A_0.Token, (string)null);
                break;
            case LicenceSourceType.SIGNED:
                bt_object = new SignedLicence(A_1, A_0 is SignedLicence ? ((SignedLicence)A_0).FilePath : (string)null, A_0.LicenceFilePath);
                break;
            case LicenceSourceType.CONCURRENT:
                bt_object = new ConcurrentLicence(A_1, A_0 is ConcurrentLicence ? ((ConcurrentLicence)A_0).Token : (byte[])null);
                break;
            default:
                throw new NotSupportedException(string.Format("Unsupported licence type: {0}", (object)A_1.SourceType));
        }

        return bt_object;
    }

    /// <summary>
    /// Accepts the stored time only when the companion .checksum file holds the SHA-256 of the
    /// stored text plus a fixed suffix. A missing file, a mismatch, a parse error or an IO error
    /// all yield DateTime.MinValue, which makes every interval test in ReportLicenceStatus treat
    /// the last check as long past.
    /// </summary>
    private static DateTime GetLastCheckTime(LicenceTypes A_0)
    {
        try
        {
            string path = Path.Combine(GetDataDirectory(), string.Format("{0}_LastCheck", (object)A_0));
            if (File.Exists(path))
            {
                // Shares the type lock with SaveLastCheckTime, so a read in this process cannot
                // interleave with a write in this process.
                lock (typeof(LicenceManager))
                {
                    string s = File.ReadAllText(path);
                    // Parses with the same pattern SaveLastCheckTime writes, so the round trip
                    // matches only if both use the identical format string.
                    DateTime dateTime2 = DateTime.ParseExact(s, "ssyyyymmddHHMM", (IFormatProvider)DateTimeFormatInfo.InvariantInfo);
                    path = Path.Combine(GetDataDirectory(), string.Format("{0}_LastCheck.checksum", (object)A_0));
                    byte[] _a = File.ReadAllBytes(path);
                    byte[] b = DicomMediaUtilities.ComputeSha256Hash(s + "&CHECKSUM_SALT_PLACEHOLDER");
                    if (((IEnumerable<byte>)_a).SequenceEqual<byte>((IEnumerable<byte>)b))
                        return dateTime2;
                    else
                        return DateTime.MinValue;
                }
            }
            else
                return DateTime.MinValue;
        }
        catch (Exception ex)
        {
            DicomLogger.LogMessage((ILogTarget)null, LogLevel.ERROR, "*** GetLastRun *** " + ex.Message);
        }

        return DateTime.MinValue;
    }

    private static void SaveLastCheckTime(LicenceTypes A_0)
    {
        try
        {
            lock (typeof(LicenceManager))
            {
                string s = Path.Combine(GetDataDirectory(), string.Format("{0}_LastCheck", (object)A_0));
                File.WriteAllText(s, DateTime.Now.ToString("ssyyyymmddHHMM"));
                if (File.Exists(s))
                {
                    // The checksum is taken over the text read back from disk, so it matches
                    // exactly what GetLastCheckTime will read.
                    string text = File.ReadAllText(s);
                    s = Path.Combine(GetDataDirectory(), string.Format("{0}_LastCheck.checksum", (object)A_0));
                    File.WriteAllBytes(s, DicomMediaUtilities.ComputeSha256Hash(text + "&CHECKSUM_SALT_PLACEHOLDER"));
                }
            }
        }
        catch (Exception ex)
        {
            DicomLogger.LogMessage((ILogTarget)null, LogLevel.ERROR, "*** SaveLastRun *** " + ex.Message);
        }
    }

    private static string GetVendorFolder() => Path.Combine("Example Vendor", "WelroVo.Core");

    internal static string GetDataLicenceFilePath() => Path.Combine(GetDataDirectory(), "Licence.txt");

    internal static string GetCommonLicenceFilePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), GetVendorFolder(), "Licence.txt");

    internal static string GetLocalLicenceFilePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), GetVendorFolder(), "Licence.txt");

    /// <summary>
    /// Tries common application data first and falls back to local application data on
    /// UnauthorizedAccessException; any other failure becomes DicomException 599. An exception
    /// thrown by the fallback itself is not caught by the following catch and propagates unchanged.
    /// </summary>
    internal static string GetDataDirectory()
    {
        if (string.IsNullOrWhiteSpace(LicencesFolder))
        {
            try
            {
                LicencesFolder = EnsureWritableFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            }
            catch (UnauthorizedAccessException ex)
            {
                // LicencesFolder has not been assigned yet at this point, so the message shows the
                // value it held before.
                DicomLogger.LogLicenceMessage("UnauthorizedAccessException when accessing '" + LicencesFolder + "'", ex.Message);
                LicencesFolder = EnsureWritableFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            }
            catch (Exception ex)
            {
                DicomLogger.LogLicenceMessage("Failed to find permissible path on disk", ex.Message);
                throw new DicomException(599, "Failed to find permissible path on system");
            }
        }

        return LicencesFolder;
    }

    /// <summary>
    /// Creates the vendor subfolder and proves it writable by writing, reading back and deleting a
    /// probe file named after the current millisecond. Any IO failure propagates to
    /// GetDataDirectory, which picks the fallback or fails.
    /// </summary>
    private static string EnsureWritableFolder(string A_0)
    {
        string path = Path.Combine(A_0, GetVendorFolder());
        Directory.CreateDirectory(path);
        string s = Path.Combine(path, string.Format("{0}_{1}", (object)DateTime.Now.Millisecond, (object)"dummy.txt"));
        File.WriteAllText(s, DateTime.Now.ToString((IFormatProvider)CultureInfo.InvariantCulture));
        File.ReadAllText(s);
        File.Delete(s);
        return path;
    }

    /// <summary>
    /// Joins this host's resolved addresses with ", ". A DNS failure or an empty result gives
    /// "localhost".
    /// </summary>
    internal static string GetHostAddressList()
    {
        IPAddress[] _ada = new IPAddress[0];
        try
        {
            _ada = Dns.GetHostAddresses(Dns.GetHostName());
        }
        catch
        {
        }

        return _ada.Any() ? string.Join(", ", ((IEnumerable<IPAddress>)_ada).Select<IPAddress, string>((Func<IPAddress, string>)(A_0 => A_0.ToString()))) : "localhost";
    }

    /// <summary>
    /// Regex.Match throws ArgumentNullException for null, so callers must pass a string.
    /// </summary>
    internal static bool IsValidLicenceKey(string A_0) => LicenceKeyPattern.Match(A_0).Success;
}
