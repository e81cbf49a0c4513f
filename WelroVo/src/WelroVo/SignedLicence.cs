/*
 * Finds, verifies and decodes signed licence files kept beside assemblies. FindSignedLicences
 * gathers candidate assembly names from the entry assembly and the call stack, and
 * TryLocateLicenceFile maps each name to a .lic path. The verifying constructor reads the file as
 * header text, a separator line, one hex data line and four hex signature lines. It checks an RSA
 * signature over the assembly's hash, the header and the data bytes, then unmasks the data bytes
 * to get the expiry and the function flags. LoadLicence instead asks the licence server and wraps
 * the answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WelroVo.Enums;

namespace WelroVo
{
  internal class SignedLicence : LicenceBase
  {
    /// <summary>
    /// Assembly path the licence was checked against; only the verifying constructor sets it.
    /// </summary>
    private readonly string filePath;

    internal string FilePath => this.filePath;

    /// <summary>
    /// Wraps a session without reading or verifying any file.
    /// </summary>
    internal SignedLicence(Licence licence)
    {
      this.Session = licence;
    }

    internal SignedLicence(
      Licence licence,
      string assemblyPath,
      string licencePath)
    {
      DicomLogger.LogLicenceMessage("Verifying signed licence file", licencePath);
      // The SHA-1 of the assembly's bytes comes first in the signed message, so a licence matches
      // only this exact assembly file.
      IEnumerable<byte> signedData = SignedLicence.CreateHash().ComputeHash(File.ReadAllBytes(assemblyPath));
      using (TextReader textReader = new StreamReader(licencePath, LicenceBase.LicenceEncoding))
      {
        StringBuilder stringBuilder = new StringBuilder();
        string path;
        // Header lines are stored with CRLF endings, whatever the file used, up to and including
        // the first line that starts with four dashes; reaching the end of the file first throws.
        while (true)
        {
          path = textReader.ReadLine();
          if (path == null)
          {
            DicomLogger.LogLicenceMessage("Truncated or tampered signed licence!", "");
            throw new DicomException(599, "Truncated or tampered signed licence");
          }
          stringBuilder.Append(path + "\r\n");
          if (path.StartsWith("----"))
            break;
        }
        byte[] bytes1 = new byte[32];
        // This line should hold 64 hex digits; a blank line leaves all bytes zero, which is
        // rejected below, and a shorter line makes Substring throw.
        string licenceData = textReader.ReadLine();
        for (int index = 0; index < 32; ++index)
        {
          if (!string.IsNullOrWhiteSpace(licenceData))
            bytes1[index] = byte.Parse(licenceData.Substring(index * 2, 2), NumberStyles.AllowHexSpecifier);
        }
        if (bytes1.All(b => b == 0))
        {
          DicomLogger.LogLicenceMessage("Empty signed licence data", "");
          throw new DicomException(599, "Invalid signed licence data read");
        }
        // The signed message is the assembly hash, then the header text in the licence encoding,
        // then the 32 raw data bytes, in that order.
        signedData = signedData.Concat(LicenceBase.LicenceEncoding.GetBytes(stringBuilder.ToString())).Concat(bytes1);
        byte[] bytes2 = new byte[128];
        // Four lines of 64 hex digits give 128 signature bytes; a missing line leaves its 32 bytes
        // zero, so the check fails instead of throwing.
        for (int index1 = 0; index1 < 4; ++index1)
        {
          path = textReader.ReadLine();
          for (int index2 = 0; index2 < 32; ++index2)
          {
            if (path != null)
              bytes2[index1 * 32 + index2] = byte.Parse(path.Substring(index2 * 2, 2), NumberStyles.AllowHexSpecifier);
          }
        }
        // flag is true when the signature does not verify.
        bool flag = !SignedLicence.CreateVerifier().VerifyData(signedData.ToArray(), SignedLicence.CreateHash(), bytes2);
        DicomLogger.LogLicenceMessage("Signed licence verification for '" + licencePath + "'", flag ? "Failure" : "Successful");
        if (flag)
          throw new DicomException(599, "Signed licence verification failed");
        // Unmasking happens only after verification. The first 30 bytes are XORed in place with
        // one of the last two bytes, chosen by index parity, and with a value computed from the
        // index. Index 0 uses byte 30 and index 1 uses byte 31; the last two bytes stay unchanged.
        for (int index = 0; index < bytes1.Length - 2; ++index)
          bytes1[index] ^= (byte) (bytes1[bytes1.Length - 2 + index % 2] ^ index * 23 % 241 ^ 135);
        // Bytes 16 to 19 count days from a fixed base date; 65535 or more means the licence never
        // expires.
        int days = BitConverter.ToInt32(bytes1, 16);
        DateTime expiry = days >= ushort.MaxValue ? DateTime.MaxValue : new DateTime(2007, 10, 1).AddDays(days);
        this.Expiry = expiry;
        // Bytes 12 to 15 hold the licensed function flags.
        this.Functions = (LicencedFunctions) BitConverter.ToInt32(bytes1, 12);
        this.Session = licence;
        // Token keeps the data line as read, still in hex and still masked.
        this.Token = licenceData;
        this.filePath = assemblyPath;
        this.LicenceFilePath = licencePath;
        DicomLogger.LogLicenceMessage(string.Format("{0} licence available [{1}] ({2})", this.Source, this.Expiry, this.Functions), "");
      }
    }

    internal override DicomLicence LoadLicence(out string message)
    {
      // Sends this licence to the server via the SignHashBytes call. An empty token or any error
      // text gives null, with the error passed out in message.
      LicenceBase response = this.CallLicenceServer(LicenceServerWebCall.SignHashBytes, this);
      message = response.Error;
      if (string.IsNullOrWhiteSpace(response.Token) || !string.IsNullOrEmpty(response.Error))
        return null;
      return new DicomLicence(response);
    }

    internal override void RemoveLicenceFile()
    {
      // Removes only the licence file; the assembly is left in place.
      if (File.Exists(this.LicenceFilePath))
      {
        File.Delete(this.LicenceFilePath);
        DicomLogger.LogLicenceMessage("Signed licence file deleted", this.LicenceFilePath);
      }
    }

    internal static IEnumerable<DicomLicence> FindSignedLicences()
    {
      List<DicomLicence> licences = new List<DicomLicence>();
      try
      {
        // Candidates from the entry assembly are its manifest file name and its location, each
        // also tried with .exe and .dll extensions.
        List<string> possibleLicFilesList = new List<string>();
        Assembly entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly != null && !entryAssembly.IsDynamic)
          possibleLicFilesList.AddRange(new string[6]
          {
            entryAssembly.GetFiles()[0].Name,
            entryAssembly.Location,
            entryAssembly.GetFiles()[0].Name.Replace(Path.GetExtension(entryAssembly.GetFiles()[0].Name), ".exe"),
            entryAssembly.Location.Replace(Path.GetExtension(entryAssembly.Location), ".exe"),
            entryAssembly.GetFiles()[0].Name.Replace(Path.GetExtension(entryAssembly.GetFiles()[0].Name), ".dll"),
            entryAssembly.Location.Replace(Path.GetExtension(entryAssembly.Location), ".dll")
          });
        // Every non-dynamic assembly on the current call stack adds its file name and local path;
        // a failing frame is only logged.
        StackTrace stackTrace = new StackTrace();
        StackFrame[] frames = stackTrace != null ? stackTrace.GetFrames() : null;
        foreach (StackFrame stackFrame in frames)
        {
          try
          {
            MethodBase method = stackFrame.GetMethod();
            if (method != null && !method.Module.Assembly.IsDynamic)
              possibleLicFilesList.AddRange(new string[2]
              {
                method.Module.Assembly.GetFiles()[0].Name,
                new Uri(method.Module.Assembly.Location).LocalPath
              });
          }
          catch (Exception ex)
          {
            DicomLogger.LogMessage(null, LogLevel.DEBUG, "Error getting stack frames for checking signed licence - " + ex.Message);
          }
        }
        // Distinct drops repeated names. The constructor call at 155 is outside the inner try, so
        // a verification failure there reaches the outer catch and ends the search.
        using (IEnumerator<string> enumerator = possibleLicFilesList.Distinct().GetEnumerator())
        {
          while (enumerator.MoveNext())
          {
            string fileName = enumerator.Current;
            if (string.IsNullOrWhiteSpace(fileName))
              continue;
            string assemblyPath;
            string licencePath;
            if (SignedLicence.TryLocateLicenceFile(fileName, out assemblyPath, out licencePath))
            {
              SignedLicence signedLicence = new SignedLicence(new Licence(LicenceActivationMethod.SIGNED_ACTIVATION, LicenceSourceType.SIGNED), assemblyPath, licencePath);
              try
              {
                licences.Add(new DicomLicence(signedLicence));
              }
              catch (Exception ex)
              {
                DicomLogger.LogLicenceMessage("Failed to initialize signed licence", ex.Message);
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        DicomLogger.LogLicenceMessage("Failed to load signed licence", ex.Message);
      }
      // Licences found before any failure are still returned.
      return licences.Distinct();
    }

    private static bool TryLocateLicenceFile(string fileName, out string assemblyPath, out string licencePath)
    {
      DicomLogger.LogLicenceMessage("Locating signed licence based on filename", fileName);
      string path1 = string.Empty;
      string str = string.Empty;
      assemblyPath = string.Empty;
      licencePath = string.Empty;
      string name = Path.GetFileName(fileName);
      // Case-sensitive match on the file name only; any reserved word skips the candidate.
      if (name.Contains("welrovo") || name.Contains("msvb") || name.Contains("explorer") || name.Contains("user32"))
      {
        DicomLogger.LogLicenceMessage("Reserved keywords found in signed licence filepath", "");
        return false;
      }
      // Only a file URI yields paths; otherwise both stay empty and neither File.Exists check
      // succeeds.
      Uri uri = new Uri(fileName);
      if (uri.IsFile)
      {
        assemblyPath = uri.LocalPath;
        // Two forms are tried, full name first. For app.exe these are app.exe.lic, then app.lic;
        // with prefix X they are app.exe.X.lic, then app.X.lic.
        if (string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix))
          path1 = assemblyPath + ".lic";
        else
          path1 = assemblyPath + "." + DicomGlobal.SigningLicensePrefix + ".lic";
        string directoryName = Path.GetDirectoryName(assemblyPath);
        if (directoryName == null)
          directoryName = string.Empty;
        str = Path.Combine(directoryName, string.IsNullOrEmpty(DicomGlobal.SigningLicensePrefix) ? Path.GetFileNameWithoutExtension(assemblyPath) + ".lic" : Path.GetFileNameWithoutExtension(assemblyPath) + "." + DicomGlobal.SigningLicensePrefix + ".lic");
      }
      if (File.Exists(path1))
      {
        licencePath = path1;
        return true;
      }
      if (File.Exists(str))
      {
        licencePath = str;
        return true;
      }
      DicomLogger.LogLicenceMessage("No matching signed licence found", "");
      return false;
    }

    /// <summary>
    /// The same algorithm hashes the assembly and serves as the signature's hash in VerifyData.
    /// </summary>
    private static SHA1CryptoServiceProvider CreateHash() => new SHA1CryptoServiceProvider();

    /// <summary>
    /// Builds the verifier by importing the CSP key blob held in the array; signatures are checked
    /// against that key.
    /// </summary>
    private static RSACryptoServiceProvider CreateVerifier()
    {
      byte[] numArray = new byte[148];
      RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider();
      cryptoServiceProvider.ImportCspBlob(numArray);
      return cryptoServiceProvider;
    }
  }
}
