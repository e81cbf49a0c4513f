/*
 * Verifies a signed concurrent licence token and keeps the licences obtained from the licence
 * server in one list shared by all instances. The two-argument constructor unmasks the token,
 * checks its RSA signature over SHA-1, then reads product, version, functions and expiry from the
 * signed data. LoadLicence adds server results to the shared list, and ReleaseLicence removes the
 * entry whose token matches this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using WelroVo;
using WelroVo.Enums;

internal class ConcurrentLicence : LicenceBase
{
    /// <summary>
    /// Static, so it is shared by every instance; a licence is added only when Contains finds no
    /// equal entry.
    /// </summary>
    static readonly List<DicomLicence> CurrentLicences;
    readonly byte[] _signedToken;

    static ConcurrentLicence()
    {
        CurrentLicences = new List<DicomLicence>();
    }

    internal ConcurrentLicence(Licence licenceInfo)
    {
        this.Session = licenceInfo;
    }

    internal ConcurrentLicence(Licence licenceInfo, byte[] licenceToken)
    {
        DicomLogger.LogLicenceMessage("Verifying concurrent licence token", "");
        var token = (byte[])licenceToken.Clone();

        // Runs backwards so that each byte is XORed with bytes 10 and 17 earlier, which are not
        // yet changed; the first 128 bytes, the signature, stay as they are.
        for (var i = token.Length - 1; i >= 128; i--)
        {
            token[i] ^= (byte)(token[i - 10] ^ token[i - 17]);
        }

        var signature = token.Take(128).ToArray();
        var data = token.Skip(128).ToArray();
        var result = Rsa().VerifyData(data, sha, signature);
        DicomLogger.LogLicenceMessage("Concurrent licence verification", result ? "Successful" : "Failure");
        if (!result)
            throw new DicomException(599, "Signed licence verification failed");

        // The signed data holds 12 bytes of product, 8 of version, 4 of function flags, 8 of date
        // ticks and 8 of added ticks, followed by the licence name.
        var index = 0;
        var product = Utf.GetString(data, index, 12);
        index += 12;
        if (!product.Equals("WelroVo")) throw new DicomException(599, "Unknown concurrent licence token received");
        var version = Utf.GetString(data, index, 8);
        index += 8;

        // An unsupported version leaves Session, Functions and both tokens unset, without
        // throwing.
        if (this.IsSupportedVersion(version))
        {
            this.Functions = (LicencedFunctions)BitConverter.ToInt32(data, index);
            index += 4;
            var expiryDate = new DateTime(BitConverter.ToInt64(data, index));
            index += 8;
            this.Expiry = expiryDate + new TimeSpan(BitConverter.ToInt64(data, index));
            index += 8;
            if (DateTime.Now > this.Expiry)
                throw new DicomException(599, $"Concurrent licence has already expired. {this.Expiry}");
            var licenceName = Utf.GetString(data, index, data.Length - index);
            this.Session = licenceInfo;
            // ReleaseLicence matches on this hex hash of the signed data.
            base.Token = DicomMediaUtilities.HashBytesToHex(data);
            this._signedToken = licenceToken;
            DicomLogger.LogLicenceMessage($"{this.Source} licence available [{this.Expiry}] ({this.Functions}) for", licenceName);
        }
    }

    internal override DicomLicence LoadLicence(out string failedToken)
    {
        var retVal = this.CallLicenceServer(LicenceServerWebCall.RamLicense2, this);
        failedToken = retVal.Error;
        // A blank token or any error text gives null, while failedToken still carries the server's
        // error.
        if (string.IsNullOrWhiteSpace(retVal.Token))
            return null;
        if (!string.IsNullOrEmpty(retVal.Error))
            return null;
        var concurrent = new DicomLicence(retVal);
        if (!CurrentLicences.Contains(concurrent)) CurrentLicences.Add(concurrent);
        return concurrent;
    }

    internal override void ReleaseLicence()
    {
        var licence = CurrentLicences.FirstOrDefault(l => this.LicenceMatches(l));
        if (licence == null) return;
        CurrentLicences.Remove(licence);
        DicomLogger.LogLicenceMessage("Concurrent licence removed", base.Token);
    }

    internal static IEnumerable<DicomLicence> GetLicences()
    {
        return CurrentLicences;
    }

    static SHA1CryptoServiceProvider sha => new SHA1CryptoServiceProvider();

    static RSACryptoServiceProvider Rsa()
    {
        var keyBytes = new byte[] { /* licence server RSA public key blob */ };
        var rsa = new RSACryptoServiceProvider();
        rsa.ImportCspBlob(keyBytes);
        return rsa;
    }

    /// <summary>
    /// Returns the masked token as it was received, not the unmasked copy.
    /// </summary>
    internal byte[] Token
    {
        get { return this._signedToken; }
    }

    bool LicenceMatches(DicomLicence l) => l.LicenceInfo.Token.Equals(base.Token);
}
