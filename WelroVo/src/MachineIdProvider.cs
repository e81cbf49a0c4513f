/*
 * Builds a cached list of machine identifiers. GetHardwareInfo gathers hardware values per
 * platform by running wmic on Windows and bash commands on Linux and Mac, and MachineInfo turns
 * them into hashes. LoadMachineIds keeps the list in static fields and refreshes it on a timer.
 * Outside Docker, each refresh also starts a background task that snapshots the list to a
 * timestamped text file and a checksum file under the licence data directory. Command failures are
 * logged and turn into null values rather than exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Enums;

internal static class MachineIdProvider
{
    //Machine ID folder name
    private const string FOLDER_NAME = "MachineIDs";
    private const string FileDateTimeFormat = "ddMMMMyyyy_HHmmss";
    /// <summary>
    /// Computed once, when the type is first used, from LicenceManager.GetDataDirectory().
    /// </summary>
    private static readonly string FolderPath = Path.Combine(LicenceManager.GetDataDirectory(), FOLDER_NAME);

    private static List<string> _machineIds = null;
    /// <summary>
    /// Starts at DateTime.MinValue, so the age check alone forces the first load.
    /// </summary>
    private static DateTime _lastUpdate;

    /// <summary>
    /// Generate Unique Machine ID
    /// </summary>
    internal static List<string> LoadMachineIds()
    {
        // A refresh happens if the cache is more than an hour old, if no list is cached yet, or on
        // a one-in-a-hundred draw, since Next(100) returns 0 to 99. For example, with a last
        // update at 09:00 and a call at 10:30, 10:00 is before 10:30, so the list is refreshed.
        if (LastUpdate.AddHours(1) < DateTime.Now || MachineIds == null || new Random().Next(100) == 37)
        {
            var machineIdList = GetHardwareInfo().GetHashList();
            // An empty result leaves any earlier cached list in place but returns the empty list
            // instead.
            if (machineIdList.Any())
            {
                MachineIds = new List<string>(machineIdList);

                LastUpdate = DateTime.Now;
                if (!DicomGlobal.RunningInDocker)
                {
#pragma warning disable CA2000 // Dispose objects before losing scope
                    // The task is not awaited, so callers get the cached list at once. Exceptions
                    // inside the task are caught and only logged.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            Directory.CreateDirectory(FolderPath);
                            lock (MachineIds)
                            {
                                // The format uses the full month name, so file names do not sort
                                // by time. The newest file is therefore chosen below by
                                // LastWriteTime.
                                var fileTimeStamp = DateTime.Now.ToString(FileDateTimeFormat);
                                var machineIdPath = Path.Combine(FolderPath, fileTimeStamp + ".txt");
                                var hashPath = Path.Combine(FolderPath, "MachineIds.checksum");

                                var latestFilePath = Directory
                                    .GetFiles(FolderPath, "*.txt")
                                    .OrderBy(filePath => new FileInfo(filePath).LastWriteTime)
                                    .LastOrDefault();

                                // Nothing is written when the newest snapshot holds exactly the
                                // current IDs and the stored checksum equals a fresh hash of every
                                // .txt file. Otherwise a new snapshot is added.
                                if (latestFilePath != null && File.Exists(hashPath) && MachineIdsHash().SequenceEqual(File.ReadAllBytes(hashPath)) && MachineIds.SequenceEqual(File.ReadLines(latestFilePath)))
                                    return;

                                File.WriteAllLines(machineIdPath, MachineIds);
                                // The hash is taken after the new snapshot is written, so the
                                // checksum covers it too.
                                File.WriteAllBytes(hashPath, MachineIdsHash());
                            }
                        }
                        catch (Exception e)
                        {
                            DicomLogger.LogMessage(null, LogLevel.ERROR, e.Message);
                        }
                    });
#pragma warning restore CA2000 // Dispose objects before losing scope
                }
            }

            else
            {
                Console.WriteLine("\t No MachineID generated, consider Concurrent or Signed licensing mechanism!  Contact Support@vendor.example for assistance");
                DicomLogger.LogMessage(null, LogLevel.LOG, "No MachineID generated, consider Concurrent or Signed licensing mechanism");
                return machineIdList;
            }
        }

        return MachineIds;
    }

    /// <summary>
    /// Joins the text of all .txt files, in the order Directory.GetFiles returns them, and hashes
    /// the result with SHA-256.
    /// </summary>
    private static byte[] MachineIdsHash()
    {
        var files = Directory.GetFiles(FolderPath, "*.txt");
        var combinedContents = string.Join("", files.Select(File.ReadAllText));
        return DicomMediaUtilities.ComputeSha256Hash(combinedContents);
    }

    private static List<string> MachineIds
    {
        get { return _machineIds; }
        set { _machineIds = value; }
    }
    private static DateTime LastUpdate
    {
        get { return _lastUpdate; }
        set { _lastUpdate = value; }
    }


    /// <summary>
    /// Collect the hardware information for each OS
    /// </summary>
    private static MachineInfo GetHardwareInfo()
    {
        // A value stays null unless the current platform's branch sets it, and MachineInfo
        // receives the nulls as they are.
        string cpuSerialNumber = null,
            motherboardSerialNumber = null,
            systemDrive = null,
            networkMacAddress = null,
            machineId = null;


        switch (DicomGlobal.platform)
        {
            case WorkingPlatform.Windows:
                // The output has its newlines removed, then everything after the keyword up to the
                // end is taken. For example, "ProcessorId\r\nABC123  \r\n" becomes
                // "ProcessorIdABC123  ", which matches "ABC123  " and is trimmed to "ABC123".
                cpuSerialNumber = ManagementDataIHelper(" CPU GET ProcessorId", "ProcessorId", "$");
                motherboardSerialNumber = ManagementDataIHelper(" BASEBOARD GET SerialNumber", "SerialNumber", "$");
                systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                if (string.IsNullOrWhiteSpace(systemDrive))
                    systemDrive = ManagementDataIHelper(" OS GET SystemDrive", "SystemDrive", "$");
                // These three queries walk from the logical drive to its partition to its physical
                // disk. Each result feeds the next DeviceID, and the last one leaves systemDrive
                // holding the disk serial number rather than a drive letter.
                var physicalDrive = ManagementDataIHelper($" LOGICALDISK where (DeviceID='{systemDrive}') assoc /assocclass:Win32_LogicalDiskToPartition", " Win32_DiskPartition.DeviceID=", "\"  ");
                var driveId = ManagementDataIHelper($" PARTITION where (DeviceID='{physicalDrive}') assoc /assocclass:Win32_DiskDriveToDiskPartition", " Win32_DiskDrive.DeviceID=", "\"  ");
                systemDrive = ManagementDataIHelper($" DISKDRIVE where (DeviceID='{driveId}') GET SerialNumber", "SerialNumber", "$");

                var requestWmicNetworkInterfaces = " path Win32_NetworkAdapter where (NOT PNPDeviceID like 'ROOT%' AND PhysicalAdapter=True AND NOT MACAddress Is NULL AND NetEnabled=True) get MACAddress";
                const string backupWmicNetworkInterfaces = " path Win32_NetworkAdapter where (NOT PNPDeviceID like 'ROOT%' AND PhysicalAdapter=True AND NOT MACAddress Is NULL) get MACAddress";

                // The first query looks only at enabled physical adapters. The fallback drops the
                // NetEnabled filter.
                networkMacAddress = ManagementDataIHelper(requestWmicNetworkInterfaces, "MACAddress");
                if (string.IsNullOrWhiteSpace(networkMacAddress))
                    networkMacAddress = ManagementDataIHelper(backupWmicNetworkInterfaces, "MACAddress");
                break;
            case WorkingPlatform.Linux:
                if (DicomGlobal.RunningInDocker)
                {
                    // In Docker, the HOSTNAME variable becomes the only identifier, and no
                    // hardware is queried.
                    machineId = Environment.GetEnvironmentVariable("HOSTNAME");
                }
                else
                {
                    cpuSerialNumber = BashDataHelper("/usr/sbin/dmidecode", " -t processor | grep -e ID | sed 's/.*: //' | head -n 1");
                    motherboardSerialNumber = BashDataHelper("/usr/sbin/dmidecode", " -t baseboard | grep -e ID | sed 's/.*: //'");
                    if (string.IsNullOrWhiteSpace(motherboardSerialNumber))
                        motherboardSerialNumber = BashDataHelper("/usr/sbin/dmidecode", " -t baseboard | grep -e Description | sed 's/.*: //'");
                    machineId = BashDataHelper("/usr/bin/cat", " /etc/machine-id");
                }

                // If ifconfig is at neither path, the MAC address stays null.
                if (!new[] { "/usr/sbin/ifconfig", "/sbin/ifconfig" }.Any(File.Exists))
                {
                    DicomLogger.LogLicenceMessage("Net tools command to get Mac address not found", "");
                    break;
                }

                // Because grep -o prints every MAC-shaped string on its own line, several
                // addresses can come back as one newline-separated string.
                networkMacAddress = BashDataHelper("ifconfig", " | grep -o -E '([[:xdigit:]]{2}:){5}[[:xdigit:]]{2}'");
                break;
            case WorkingPlatform.Mac:
                Trace.WriteLine("Obtaining Mac SystemInfo");
                machineId = BashDataHelper("/usr/sbin/ioreg", " ioreg -l | grep IOPlatformSerialNumber");
                break;
        }

        return new MachineInfo(cpuSerialNumber, motherboardSerialNumber, systemDrive,
            networkMacAddress, machineId);
    }
    /// <summary>
    /// For access information on Windows WMI
    /// </summary>
    private static string ManagementDataIHelper(string arguments, string keyword, string strvalueDefault = "$") {

        string result = null, matchInParts = null;

        try {

            // ReadToEnd blocks until the process closes its output, and the using statement
            // disposes the process afterwards.
            using var process = Process.Start(new ProcessStartInfo("wmic", arguments)
            {
                RedirectStandardOutput = true
            });

                // A null process leaves the result null, so the method returns null.
                result = process?.StandardOutput.ReadToEnd();


                if(!string.IsNullOrWhiteSpace(result))
                {
                    var match = Regex.Match(result.Replace(Environment.NewLine, string.Empty), "(?<=" + keyword + ").+" + strvalueDefault);
                    if (match.Success)
                        matchInParts = ExtractResultField(match.Groups[0].Value);
                }


        }
        catch (Exception e)
        {
            DicomLogger.LogLicenceMessage("Failed to Run WmicCommand", e.Message);
            return null;
        }

        return matchInParts;
    }

    /// <summary>
    /// Method for accessing BashCommand information on other operating systems
    /// </summary>
    private static string BashDataHelper(string bashCommand, string arguments)
    {
        string result = null,  matchInParts;

        try
        {
            // Outside Docker, the command is prefixed with sudo. For example, it becomes -c "sudo
            // /usr/bin/cat  /etc/machine-id".
            var bashArguments = $"-c \"{(DicomGlobal.RunningInDocker ? "" : "sudo")} {bashCommand} {arguments}\"";
            using var proc = Process.Start(new ProcessStartInfo($"/bin/bash", bashArguments)
            {
                RedirectStandardOutput = true
            });


                result = proc?.StandardOutput.ReadToEnd();

                matchInParts = ExtractResultField(result);

                // Whitespace-only output is reported as null, the same as a failure.
                return string.IsNullOrWhiteSpace(matchInParts) ? null : matchInParts;

        }
        catch (Exception e)
        {
            DicomLogger.LogLicenceMessage("Failed to Run BashCommand", e.Message);
        }
        return null;


    }


    /// <summary>
    /// For removing commands from output
    /// </summary>
    private static string ExtractResultField(string line)
    {
        if (line == null) return null;

        char[] garb ={'\r', '\n', ' ', '"', '\'', '`'};
        // Trim strips these characters only from the two ends, so quotes or newlines inside the
        // value remain.
        return line.Trim(garb);

    }


}
