/*
 * Turns licence tokens, whether stored on disk or issued by the licence server, into DicomLicence
 * objects and keeps the on-disk licence file in step with them. A token is decoded with ModPow
 * against E and CommonMod. Its first four bytes are checked against the current machine, and later
 * bytes give the functions, expiry and ids. The data file holds three-line records (token, key,
 * activation method): StoreOnDisk appends them, ReadStoredLicencesOnDisk parses them and
 * DeleteStandardLicenceFromDisk rewrites the file without a given token. MachineInfo hashes
 * hardware identifiers into eight-hex-character ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using WelroVo.Enums;
using WelroVo.Licensing;

namespace WelroVo
{
    /// <summary>
    /// A licence decoded from one token. The constructors fill the LicenceBase fields, and the
    /// static members read, write and remove the disk records behind it.
    /// </summary>
    internal class LicenceRecord : LicenceBase
    {
        /// <summary>
        /// Keeps only the activation details, leaving Token, Expiry, Functions and both ids
        /// unassigned.
        /// </summary>
        internal LicenceRecord(Licence activationDetails)
        {            
            Session = activationDetails;
        }

        internal LicenceRecord(Licence activationDetails,
            string activatedLicenceToken, string error)
        {
            // The format is checked first, so a malformed token fails with code 599 before any
            // BigInteger arithmetic runs.
            if (!LicenceManager.IsValidLicenceKey(activatedLicenceToken))
            {
                DicomLogger.LogLicenceMessage("Invalid licence token format", activatedLicenceToken);

                throw new DicomException(599, "Invalid licence token");
            }            

            byte[] tokenBytes = null;
            string machineIdInToken = null;

            try
            {
                // ToByteArray gives the value least significant byte first. The fields below are
                // read from fixed offsets 0 to 11 of that array.
                tokenBytes = BigInteger.ModPow(Alpha.FromAlpha(activatedLicenceToken), E, CommonMod).ToByteArray();
                // The first four bytes become eight uppercase hex characters, so bytes 1A 2B 3C 4D
                // give "1A2B3C4D". That matches the eight-character ids from MachineInfo.
                machineIdInToken = string.Join(string.Empty, tokenBytes.Take(4).Select(x => x.ToString("X2")));
            }
            catch (Exception)
            {
                throw new DicomException(599, "Failed to extract MachineID from token");
            }                                 

            if (!IsMachineIdInTokenValid(machineIdInToken))
            {
                // A token for another machine is not an error. The object is returned with only
                // default values: no expiry, no functions and no Session.
                return;
            }

            // Bytes 6-7 hold a day count from BaseDate, with 0xFFFF meaning no expiry, so a count
            // of 30 gives BaseDate plus 30 days. These reads sit outside the try, so an array
            // shorter than 12 bytes makes the constructor throw an ArgumentException.
            ushort expiryDays = BitConverter.ToUInt16(tokenBytes, 6);

            Expiry = (expiryDays == ushort.MaxValue) ? DateTime.MaxValue : (BaseDate + new TimeSpan(expiryDays, 0, 0, 0));

            // Bytes 4-5 carry the function flags, and the mask clears any bits outside
            // LICENCED_FUNCTIONS_MASK before the cast.
            Functions = (LicencedFunctions)(BitConverter.ToUInt16(tokenBytes, 4) & LICENCED_FUNCTIONS_MASK);

            // Bytes 8-9 and 10-11 give the key id and the licence id.
            LicenceKeyId = BitConverter.ToUInt16(tokenBytes, 8);
            LicenceId = BitConverter.ToUInt16(tokenBytes, 10);

            Session = activationDetails;            

            // Token is assigned only after the machine id is accepted.
            // DeleteStandardLicenceFromDisk matches records by this value.
            Token = activatedLicenceToken;
            Error = error;

            DicomLogger.LogLicenceMessage($"{Source} licence available [{Expiry}] ({Functions})", "");
        }

        internal override DicomLicence LoadLicence(out string error)
        {
            // The GetLicense2 result supplies both the token and any error. The error is passed
            // out even though Install then returns null because of it.
            var licenceInfo = CallLicenceServer(LicenceServerWebCall.GetLicense2, this);
            error = licenceInfo.Error;

            return Install(licenceInfo);
        }

        internal override void Remove()
        {
            // The server result is not checked, so the local record is deleted once the call
            // returns.
            CallLicenceServer(LicenceServerWebCall.RemoveLicense, this);
            DeleteStandardLicenceFromDisk(this);
        }

        #region static methods

        internal static IEnumerable<DicomLicence> GetLicences()
        {
            // Records from the common file come before those from the local file, and a missing or
            // unreadable file adds nothing.
            return ReadStoredLicencesOnDisk(LicenceManager.GetCommonLicenceFilePath()).Concat(ReadStoredLicencesOnDisk(LicenceManager.GetLocalLicenceFilePath()));
        }

        internal static DicomLicence Install(LicenceBase newLicenceInfo)
        {            
            if (string.IsNullOrWhiteSpace(newLicenceInfo.Token) || !string.IsNullOrEmpty(newLicenceInfo.Error))
            {
                // If Error then nothing to save/cache        
                return null;
            }

            // When RaiseLicenceStore returns false, this method appends the record to the data
            // file itself. When it returns true, the disk write is skipped.
            if (!DicomLicence.RaiseLicenceStore(newLicenceInfo))
            {
                try
                {
                    StoreOnDisk(newLicenceInfo);
                }
                catch (Exception ex)
                {
                    DicomLogger.LogLicenceMessage("Failed to save licence on disk", ex.Message);
                    // The underlying exception is only logged, so callers see code 599 with a
                    // fixed message.
                    throw new DicomException(599, "Failed to save licence on system");
                }
            }
                                   
            return new DicomLicence(newLicenceInfo);        
        }

        // Return all standard licences in disk
        static IEnumerable<DicomLicence> ReadStoredLicencesOnDisk(string filepath)
        {           
            // Records parsed before a read failure stay in the list, because the outer catch still
            // falls through to return it.
            var standardLicences = new List<DicomLicence>();

            try
            {
                if (File.Exists(filepath))
                {
                    using (StreamReader reader = new StreamReader(filepath))
                    {
                        while (!reader.EndOfStream)
                        {
                            string token = reader.ReadLine();
                            string licenceKeyHash = reader.ReadLine();                            
                            string activationMethodStr = reader.ReadLine();

                            // Each of the three recognised activation strings maps to
                            // ONLINE_ACTIVATION. Any other text, or a missing third line at the
                            // end of the file, gives INTERNAL_VALIDATION.
                            var activationMethod = LicenceActivationMethod.INTERNAL_VALIDATION;
                            if (activationMethodStr!= null && (activationMethodStr.Equals(LicenceActivationMethod.ONLINE_ACTIVATION.ToString()) ||
                                activationMethodStr.Equals(LicenceActivationMethod.ONLINE_REACTIVATION.ToString()) ||
                                activationMethodStr.Equals(LicenceActivationMethod.OFFLINE_ACTIVATION.ToString())))
                                { activationMethod = LicenceActivationMethod.ONLINE_ACTIVATION; }

                            DicomLogger.LogLicenceMessage($"Licence from disk [{filepath}]", $"{licenceKeyHash} / {token}");
                            
                            var activationInfo = new Licence(activationMethod, licenceKeyHash);

                            // A record whose constructor throws is logged and skipped, so the
                            // remaining records are still read. A token for another machine does
                            // not throw, so it is still added with default fields.
                            try { standardLicences.Add(new DicomLicence(new LicenceRecord(activationInfo, token, null))); }
                            catch (Exception ex) { DicomLogger.LogLicenceMessage("Failed to initialize licence from disk", ex.Message); }                           
                        }
                    }
                }
            }            
            catch { DicomLogger.LogLicenceMessage("Failed to read licence from disk", filepath); }

            return standardLicences;
        }

        static void StoreOnDisk(LicenceBase activatedLicenceInfo)
        {                               
            // The second argument opens the file in append mode, so each call adds one three-line
            // record after the existing ones and creates the file if it is absent.
            using (StreamWriter writer = new StreamWriter(LicenceManager.GetDataLicenceFilePath(), true))
            {
                writer.WriteLine(activatedLicenceInfo.Token);
                writer.WriteLine(activatedLicenceInfo.Session.LicenceKey);
                writer.WriteLine(activatedLicenceInfo.Session.ActivationMethod);
            }
        }
        
        /// <summary>
        /// Copies every record whose token differs into a .tmp file and then replaces the data file
        /// with it, so all records carrying the same token are dropped. Any exception, including a
        /// missing data file, is only logged.
        /// </summary>
        static void DeleteStandardLicenceFromDisk(LicenceRecord licenceInfoStandard)
        {
            try
            {
                string tmpFilepath = LicenceManager.GetDataLicenceFilePath() + ".tmp";
                
                using (StreamReader reader = new StreamReader(LicenceManager.GetDataLicenceFilePath()))
                {
                    using (StreamWriter writer = new StreamWriter(tmpFilepath, false))
                    {
                        // Records are read three lines at a time, in the same layout StoreOnDisk
                        // writes.
                        while (reader.Peek() >= 0)
                        {
                            string token = reader.ReadLine();
                            string licenceKeyHash = reader.ReadLine();
                            string activationMethod = reader.ReadLine();

                            if (token != licenceInfoStandard.Token)
                            {
                                writer.WriteLine(token);
                                writer.WriteLine(licenceKeyHash);
                                writer.WriteLine(activationMethod);
                            }
                        }
                    }
                }

                // File.Move does not overwrite an existing file, so the old data file has to be
                // deleted first.
                File.Delete(LicenceManager.GetDataLicenceFilePath());
                File.Move(tmpFilepath, LicenceManager.GetDataLicenceFilePath());
            }
            catch (Exception ex)
            {
                DicomLogger.LogLicenceMessage("Failed to delete licence from disk", ex.Message);                
            }
        }

        #endregion static methods
    }


    /// <summary>
    /// Holds raw hardware identifiers and turns each available one into an eight-character hex
    /// machine id.
    /// </summary>
    internal sealed class MachineInfo
    {
        const int MACHINEID_LEN = 8;

        string _processorId;
        string _motherboardId;
        string _hardDiskId;
        string _macAddress;
        string _systemId;
        
        // machine ids in decreasing order of importance to ensuring consistency
        internal MachineInfo(string processorId, string motherboardId, string hardDiskId, string macAddress, string systemId)
        {            
            _processorId = processorId;
            _motherboardId = motherboardId;
            _hardDiskId = hardDiskId;
            _macAddress = macAddress;
            _systemId = systemId;
        }
        
        // returns list empty if none of the ids are available
        internal List<string> GetHashList()
        {
            // Ids are added in the order motherboard, hard disk, processor, MAC address, system
            // id. The hard disk id is included only when the UseHDSerial registry word, which
            // defaults to 1, is above zero. Missing identifiers are skipped, so the list can hold
            // fewer than five ids.
            var ids = new List<string>();

            CheckAndGenerate(_motherboardId, "MotherBoard", ids);                                  
            
            if (DicomGlobal.GetRegWord("UseHDSerial", 1) > 0)
            {
                CheckAndGenerate(_hardDiskId, "HardDisk", ids);
            }

            CheckAndGenerate(_processorId, "Processor", ids);
            
            CheckAndGenerate(_macAddress, "MACAddress", ids);
            CheckAndGenerate(_systemId, "SystemMachineID", ids);

            return ids;
        }
               
        // if required ids are not available, id list will contain none
        void CheckAndGenerate(string identifier, string identifierName, ICollection<string> ids)
        {
            // Null, empty or whitespace identifiers add nothing to the list and are only logged.
            if (string.IsNullOrWhiteSpace(identifier))
            {
                DicomLogger.LogLicenceMessage($"{identifierName} identifier not found", "");
                return;                                          
            }
            
            string machineId = EncryptId(identifier);
            
            ids.Add(machineId);
            
            DicomLogger.LogLicenceMessage($"MachineID based on {identifierName}", machineId);
        }

        static string EncryptId(string x)
        {                                    
            const int MacLen = 8;

            string lic = "";

            // Encoding.ASCII turns each non-ASCII character into '?', so identifiers that differ
            // only in such characters give the same hash.
            byte[] sha256 = new SHA256CryptoServiceProvider().ComputeHash(System.Text.Encoding.ASCII.GetBytes(x));

            // Takes the high nibble of the digest bytes at index (i*13) mod 32, which are 13, 26,
            // 7, 20, 1, 14, 27 and 8. A byte of 0xA7 contributes "A", so the result is eight
            // uppercase hex digits.
            for (int i = 1; i <= MacLen; i++)
            {
                int m = (sha256[(i * 13) % sha256.Length] >> 4); 

                lic += m.ToString("X1");
            }

            return lic;
        }                
    }
}
