/*
 * Exercises DicomLicence's activation routes against a local RefusingLicenceServer, checking both
 * which operation reached the server and the text returned in the out parameter. StartServer must
 * run before any online call. It forces DicomGlobal's static set-up first, then points the licence
 * client at the local server as its only entry. Offline activation and the LicenceRetrieve handler
 * need no server. Together with the last test, they show that CurrentLicence stays null when no
 * licence is obtained and that a licensed call then throws code 599.
 */
using System;
using System.IO;
using System.Linq;
using LicenceServerStub;
using WelroVo;
using Xunit;

namespace WelroVo.Tests
{
    // Licensing: every activation is refused by the stand-in in stubs/licence-server,
    // so no licence ever exists and the licence checks stay in force.
    public class LicenceTests
    {
        const string Key = "ABCD-EFGH-IJKL"; // shorter than 20 characters, so it is sent

        static RefusingLicenceServer StartServer()
        {
            // DicomGlobal's start-up applies WelroVo.Config (which also sets LicenceServer), so it
            // runs first and the stand-in's address set below is the one used.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(DicomGlobal).TypeHandle);
            var server = new RefusingLicenceServer();
            // These statics are process-wide, so every test that needs the server sets them again
            // after starting its own.
            DicomLicence.LicenceServer = server.Url;
            DicomLicence.LicenceServerCount = 1;
            return server;
        }

        [Fact]
        public void ActivateOnLine_IsRefusedByTheServer()
        {
            using var server = StartServer();
            var licence = DicomLicence.ActivateOnLine(Key, "info1", "info2", out string result);
            Assert.Null(licence);
            // LastOperation names the operation the server last received, tying each route to its
            // own call: GetLicense2 for online, RamLicense2 for concurrent and SignHashBytes for
            // signed activation.
            Assert.Equal("GetLicense2", server.LastOperation);
            Assert.StartsWith("No licence obtained", result);
            Assert.Contains("Licence key not recognised", result);
        }

        [Fact]
        public void ActivateConcurrent_IsRefusedByTheServer()
        {
            using var server = StartServer();
            var licence = DicomLicence.ActivateConcurrent(Key, "info1", "info2", out string result);
            Assert.Null(licence);
            Assert.Equal("RamLicense2", server.LastOperation);
            Assert.StartsWith("No licence obtained", result);
            Assert.Contains("No concurrent licence available", result);
            // A refused concurrent request must leave nothing in InstalledLicences.
            Assert.Empty(DicomLicence.InstalledLicences);
        }

        [Fact]
        public void ActivateSigned_TooShortSignatureGivesNoLicence()
        {
            using var server = StartServer();
            var licence = DicomLicence.ActivateSigned(Key, "info1", "info2", out string result);
            Assert.Null(licence);
            Assert.Equal("SignHashBytes", server.LastOperation);
            // The server's reply to SignHashBytes is shorter than the client expects, so the
            // length check turns it away and no licence is made.
            Assert.Contains("Invalid Web call response with incorrect length", result);
        }

        [Fact]
        public void ActivateOffLine_MadeUpTokenIsRefused()
        {
            // No server is started here. A token of the right dash-separated shape gets as far as
            // extracting the machine id and fails there, while free text fails earlier as an
            // invalid token.
            var licence = DicomLicence.ActivateOffLine(Key, "ABCD-EFGH-IJKL-MNOP-QRST", out string result);
            Assert.Null(licence);
            Assert.Contains("Failed to extract MachineID from token", result);

            licence = DicomLicence.ActivateOffLine(Key, "not a token", out result);
            Assert.Null(licence);
            Assert.Contains("Invalid licence token", result);
        }

        [Fact]
        public void NoLicenceInstalled_MachineIdAndDeactivateAll()
        {
            using var server = StartServer();
            Assert.Null(DicomLicence.CurrentLicence);
            Assert.Empty(DicomLicence.InstalledLicences);
            // MachineId is produced even with no licence, as eight uppercase hex digits.
            // DeactivateAll with nothing installed leaves CurrentLicence null instead of throwing.
            Assert.Matches("^[0-9A-F]{8}$", DicomLicence.MachineId);
            DicomLicence.DeactivateAll("info1", "info2");
            Assert.Null(DicomLicence.CurrentLicence);
        }

        [Fact]
        public void LicenceRetrieve_ShortOrUnverifiableStringGivesNoLicence()
        {
            string supplied = "short";
            // The lambda reads supplied each time it is called, so assigning the captured variable
            // changes what the next CurrentLicence read receives.
            Delegates.LicenceRetrieveHandler handler = () => supplied;
            DicomLicence.LicenceRetrieve += handler;
            try
            {
                // A retrieved string of the wrong length makes CurrentLicence throw 599. The
                // message names 88 characters, a 24-character token plus a 64-character key hash.
                var e = Assert.Throws<DicomException>(() => DicomLicence.CurrentLicence);
                Assert.Equal(599, e.Code);
                Assert.Contains("88 characters", e.Message);

                // 24-character token of the right form + 64-character key hash: the token cannot
                // be decoded, so no licence results.
                supplied = "ABCD-EFGH-IJKL-MNOP-QRST" + new string('A', 64);
                e = Assert.Throws<DicomException>(() => DicomLicence.CurrentLicence);
                Assert.Equal(599, e.Code);
                Assert.Contains("Failed to extract MachineID from token", e.Message);
            }
            finally
            {
                // The handler is removed in finally so later tests never see it. Afterwards
                // CurrentLicence reads null again instead of throwing.
                DicomLicence.LicenceRetrieve -= handler;
            }
            Assert.Null(DicomLicence.CurrentLicence);
        }

        [Fact]
        public void LicensedCall_WithoutLicence_Throws599()
        {
            // An empty stream is enough here: the licence check fails with its own 599 message,
            // not with a read error.
            var e = Assert.Throws<DicomException>(() => new DicomDataSet(new MemoryStream(new byte[0])));
            Assert.Equal(599, e.Code);
            Assert.Contains("CurrentLicence is NULL", e.Message);
        }
    }
}
