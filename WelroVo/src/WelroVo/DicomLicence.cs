using WelroVo.Delegates;
using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelroVo
{
    /// <summary>
    /// DICOM Object Licence
    /// </summary>
    public sealed class DicomLicence
    {
        /// <summary>
        /// Proxy Domain
        /// </summary>
        public static string ProxyDomain
        {
            get;
            set;
        }

        /// <summary>
        /// Proxy Password
        /// </summary>
        public static string ProxyPassword
        {
            // The password can only be written from outside the class. It is read only when
            // building activation requests.
            private get;
            set;
        }

        /// <summary>
        /// Proxy Username
        /// </summary>
        public static string ProxyUsername
        {
            get;
            set;
        }

        /// <summary>
        /// How many licence server URLs should WelroVo attempt to
        /// process when attempting to make remote activation/deactivation requests
        /// </summary>
        public static int LicenceServerCount
        {
            get;
            set;
        }

        /// <summary>
        /// Default licence server address
        /// </summary>
        public static string LicenceServer
        {
            get;
            set;
        }

        /// <summary>
        /// How near to expiry your application should indicate a soon to be expired
        /// licence whilst it is still valid
        /// </summary>
        public static int ExpiryWarningDays
        {
            get;
            set;
        }

        /// <summary>
        /// The collection of all installed licences
        /// </summary>
        public static IEnumerable<DicomLicence> InstalledLicences
        {
            get
            {
                return LicenceManager.GetAllLicences();
            }
        }

        /// <summary>
        /// The first or default installed licence based upon included functionality and longest
        /// remaining expiry date
        /// </summary>
        public static DicomLicence BestLicence
        {
            get
            {
                // The ordering is by Functions first, then Expiry, both descending. A licence with
                // more functions wins even if it expires sooner, and expiry only breaks ties. The
                // result is null when no installed licence is still valid.
                return ( from licence
                         in InstalledValidLicences
                         orderby licence.LicenceInfo.Functions descending, licence.LicenceInfo.Expiry descending
                         select licence ).FirstOrDefault();
            }
        }

        /// <summary>
        /// The currently active DICOM Object licence or null
        /// </summary>
        public static DicomLicence CurrentLicence
        {
            get
            {
                // Locking on the type object serialises readers and writers of the current
                // licence. bind() takes the same lock again, which is allowed because Monitor
                // locks are re-entrant on the same thread.
                lock ( typeof( DicomLicence ) )
                {
                    // The cached licence is rebuilt when none has been chosen yet or when
                    // LicencesChanged has been set. Because of this, a cleared or null current
                    // licence causes BestLicence to be searched again on every read until a valid
                    // licence exists.
                    if ( ( _currentLicence == null ) || ( LicencesChanged ) )
                    {
                        bind();
                    }

                    return _currentLicence;
                }
            }

            set
            {
                lock ( typeof( DicomLicence ) )
                {
                    bind( value );
                }
            }
        }

        /// <summary>
        /// An identifier unique to this system
        /// </summary>
        public static string MachineId
        {
            get
            {
                // This returns the first id from LoadMachineIds, or null if there are none.
                return ( from address
                         in MachineIdProvider.LoadMachineIds()
                         select address ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Activates a package external to DICOM Object's reference assemblies against one of the available licence servers.
        /// </summary>
        /// <param name="licenceKey">A unique licence key</param>
        /// <param name="activationInfo1">First piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="activationInfo2">Second piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="result">The result of the licence activation process</param>
        /// <returns>A licenced DICOM Object licence or null</returns>
        public static DicomLicence ActivateOnLine( string licenceKey, string activationInfo1, string activationInfo2, out string result )
        {
            // Every Activate method catches all exceptions, logs them, and returns null with a
            // message in result, so callers never receive an exception from these methods.
            DicomLicence licence = null;

            try
            {
                licence = activate( out result, licenceKey, activationInfo1, activationInfo2, LicenceActivationMethod.ONLINE_ACTIVATION );
            }
            catch ( Exception e )
            {
                DicomLogger.LogExceptionChain( null, e, "Licence ActivateOnLine" );
                result = "Exception occurred during activation " + e.Message;
            }

            return licence;
        }

        /// <summary>
        /// Activates a package external to DICOM Object's reference assemblies against one of the available licence servers.
        /// </summary>
        /// <param name="licenceKey">A unique licence key</param>
        /// <param name="activationInfo1">First piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="activationInfo2">Second piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="result">The result of the licence activation process</param>
        /// <returns>A licenced DICOM Object licence or null</returns>
        public static DicomLicence ActivateConcurrent( string licenceKey, string activationInfo1, string activationInfo2, out string result )
        {
            DicomLicence licence = null;

            try
            {
                // Concurrent activation uses the online method with a CONCURRENT source type. It
                // differs from ActivateOnLine only in that source type.
                licence = activate( out result, licenceKey, activationInfo1, activationInfo2, LicenceActivationMethod.ONLINE_ACTIVATION, LicenceSourceType.CONCURRENT );
            }
            catch ( Exception e )
            {
                DicomLogger.LogExceptionChain( null, e, "Licence ActivateConcurrent" );
                result = "Exception occurred during activation " + e.Message;
            }

            return licence;
        }

        /// <summary>
        /// Activates a signed licence
        /// </summary>
        /// <param name="licenceKey">A unique licence key</param>
        /// <param name="activationInfo1">First piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="activationInfo2">Second piece of activation information obtained and stored by end-user licencing an application</param>
        /// <param name="result">The result of the licence activation process</param>
        /// <param name="expiryDate">The requested expiry date</param>
        /// <returns>A licenced DICOM Object licence or null</returns>
        public static DicomLicence ActivateSigned( string licenceKey, string activationInfo1, string activationInfo2, out string result, DateTime expiryDate = default )
        {
            DicomLicence licence = null;

            try
            {
                // Only the date part of expiryDate is passed, so any time of day is dropped. The
                // default value stays at DateTime.MinValue.
                licence = activate( out result, licenceKey, activationInfo1, activationInfo2, LicenceActivationMethod.ONLINE_ACTIVATION, LicenceSourceType.SIGNED, expiryDate.Date );
            }
            catch ( Exception e )
            {
                DicomLogger.LogExceptionChain( null, e, "Licence ActivateSigned" );
                result = "Exception occurred during activation " + e.Message;
            }

            return licence;
        }

        /// <summary>
        /// Activates a package against an available licence server using an offline token.
        /// </summary>
        /// <param name="licenceKey">A unique licence key</param>
        /// <param name="licenceToken">A unique token provided by offline server</param>
        /// <param name="result">The result of the licence activation process</param>
        /// <returns>A licenced DICOM Object licence or null</returns>
        public static DicomLicence ActivateOffLine( string licenceKey, string licenceToken, out string result )
        {
            DicomLicence licence = null;

            static bool isExpectedLicence( DicomLicence installed, string token )
            {
                // Offline licences are matched by token rather than by key, so the same token
                // cannot be installed twice. If an installed licence has a null Token, this call
                // throws, and the exception is reported through the catch below.
                return installed.LicenceInfo.Token.Equals( token );
            }

            try
            {
                var offlineLicence = new Licence( licenceKey, LicenceActivationMethod.OFFLINE_ACTIVATION );
                var existing = InstalledLicences.FirstOrDefault( installed => isExpectedLicence( installed, licenceToken ) );

                if ( existing != null )
                {
                    result = "Already activated using this offline licence token";
                    licence = existing;
                }
                else
                {
                    // A null result from Install is reported as a failure message rather than
                    // thrown.
                    licence = LicenceRecord.Install( new LicenceRecord( offlineLicence, licenceToken, null ) );
                    result = licence != null ? "Licence obtained and stored from offline token" : "No licence obtained from offline token";
                }
            }
            catch ( Exception e )
            {
                DicomLogger.LogExceptionChain( null, e, "Licence ActivateOffLine" );
                result = "Exception occurred during activation " + e.Message;
                licence = null;
            }

            return licence;
        }

        /// <summary>
        /// Deactivates all licences currently activated
        /// </summary>
        /// <param name="deactivationInfo1">First Deactivation Info Serial</param>
        /// <param name="deactivationInfo2">Second Deactivation Info Serial</param>
        public static void DeactivateAll( string deactivationInfo1, string deactivationInfo2 )
        {
            // The list is copied first because each Deactivate removes a licence and refreshes
            // state, which would otherwise change the sequence while it is being enumerated.
            foreach ( DicomLicence l in InstalledLicences.ToArray() )
            {
                l.Deactivate( deactivationInfo1, deactivationInfo2 );
            }
        }
        #region Instance Properties
        /// <summary>
        /// The type of licence provided
        /// </summary>
        public LicenceTypes Type
        {
            get
            {
                return LicenceInfo.Type;
            }
        }

        /// <summary>
        /// Date/Time stamp for Licence expiry
        /// </summary>
        public DateTime Expiry
        {
            get
            {
                return LicenceInfo.Expiry;
            }
        }

        /// <summary>
        /// The licence token (unique identifier)
        /// </summary>
        public string Token
        {
            get
            {
                return LicenceInfo.Token;
            }
        }

        /// <summary>
        /// The source type of this licence
        /// </summary>
        public string Source
        {
            get
            {
                return LicenceInfo.Source.ToString();
            }
        }
        #endregion Instance Properties
        #region Instance Methods
        /// <summary>
        /// Deactivate this licence
        /// </summary>
        /// <param name="deactivationInfo1">End-user provided first deactivation information</param>
        /// <param name="deactivationInfo2">End-user provided second deactivation information</param>
        public void Deactivate( string deactivationInfo1, string deactivationInfo2 )
        {
            try
            {
                var deactivationRequest = new Licence( deactivationInfo1, deactivationInfo2, LicenceActivationMethod.ONLINE_DEACTIVATION, FullLicenceServerNames );
                var licenceInfo = LicenceInfo;

                // Only STANDARD licences need a source-specific record built from the deactivation
                // request before removal. Other sources remove their existing record directly.
                if ( LicenceInfo.Source == LicenceSourceType.STANDARD )
                {
                    licenceInfo = LicenceManager.CreateLicenceForSource( LicenceInfo, deactivationRequest );
                }

                if ( licenceInfo != null )
                {
                    licenceInfo.Remove();
                }

                // The licence state is refreshed after every removal attempt, including when
                // licenceInfo is null, so that the installed list reflects the change.
                LicenceManager.UpdateLicenceState();
            }
            catch ( Exception e )
            {
                DicomLogger.LogExceptionChain( null, e, "Licence Deactivate" );
            }
        }
        /// <summary>
        /// Render this class as a string object
        /// </summary>
        /// <returns>A string representation of this licence</returns>
        public override string ToString()
        {
            return $"Type: {LicenceInfo.Type}{Environment.NewLine}" +
                    $"Functions: {LicenceInfo.Functions}{Environment.NewLine}" +
                    $"Expiry: {Expiry.ToShortDateString()} {Expiry.ToShortTimeString()}{Environment.NewLine}" +
                    $"Source: {Source}{Environment.NewLine}" +
                    $"Token: {Token}";
        }
        /// <summary>
        /// Return a hashcode for this DicomLicence instance
        /// </summary>
        public override int GetHashCode()
        {
            // Equality and hash code both depend only on Token, so two instances with the same
            // token are treated as the same licence in sets and lookups. A null Token makes these
            // methods throw.
            return Token.GetHashCode();
        }
        /// <summary>
        /// Indicates whether the current object is equal to another object of the same type
        /// </summary>
        /// <param name="obj">An object to compare with this object</param>
        public override bool Equals( object obj )
        {
            if ( obj is not DicomLicence licence )
            {
                return false;
            }

            return Token.Equals( licence.Token );
        }
        #endregion Instance Methods
        #region Instance Events
        /// <summary>
        /// Notifies a subscriber that a retrieval operation of users licences is required
        /// </summary>
        public static event LicenceRetrieveHandler LicenceRetrieve;
        /// <summary>
        /// Attempts to locate and process a valid licence
        /// </summary>
        /// <returns>Valid Licence</returns>
        /// <exception cref="DicomException">Fires if fewer than 88 characters are provided or if the obtained licence has unexpected values</exception>
        internal static IEnumerable<DicomLicence> ParseLicenceKey()
        {
            var s = LicenceRetrieve?.Invoke();

            if ( string.IsNullOrEmpty( s ) )
            {
                return Array.Empty<DicomLicence>();
            }
            else if ( s.Length < 88 )
            {
                throw new DicomException( 599, "User provided licence details should be 88 characters in length" );
            }

            // The user string is split by position. The first 24 characters become the record
            // token and characters 24 to 87 become the 64-character licence key. Any characters
            // beyond 88 are ignored, so an input of exactly 88 characters is used in full.
            var l = new DicomLicence( new LicenceRecord( new Licence( s[24..88] ), s[..24], null ) );

            DicomLogger.LogLicenceMessage( $"* Valid user-provided licence *{Environment.NewLine}{l}", "" );

            return new DicomLicence[] { l };
        }
        /// <summary>
        /// Notifies a subscriber that a store request for users licences has taken place
        /// </summary>
        public static event LicenceStoredHandler LicenceStore;
        /// <summary>
        /// Notify subscribers that a user licence has been stored
        /// </summary>
        /// <param name="licence">The stored licence</param>
        /// <returns>Whether a subscriber stored the licence</returns>
        internal static bool RaiseLicenceStore( LicenceBase licence )
        {
            // The stored form is the token followed by the licence key. This is the same layout
            // ParseLicenceKey splits apart again, so changing the order here would break reading
            // the licence back. The method returns false when there are no subscribers.
            return LicenceStore?.Invoke( licence.Token + licence.Session.LicenceKey ) ?? false;
        }
        /// <summary>
        /// Notifies a subscriber that the licence is about to expire
        /// </summary>
        public static event LicenceExpirationHandler LicenceExpired;
        /// <summary>
        /// Notifies subscribers that the licence has expired.
        /// </summary>
        /// <param name="state">Unused state object</param>
        internal static void RaiseLicenceExpired( object state )
        {
            LicenceExpired?.Invoke();
        }
        #endregion Instance Events
        #region Internal Properties
        /// <summary>
        /// Switch to refresh the licence list
        /// </summary>
        internal static bool LicencesChanged
        {
            get;
            set;
        }
        /// <summary>
        /// Inner object that contains the licence information for this instance
        /// </summary>
        internal LicenceBase LicenceInfo
        {
            get
            {
                return _licenceInfo;
            }
        }
        /// <summary>
        /// Get all valid installed licences
        /// </summary>
        private static IEnumerable<DicomLicence> InstalledValidLicences
        {
            get
            {
                // A licence counts as valid only while its expiry is now or later.
                // ExpiryWarningDays has no effect on this filter. ToList forces a single
                // evaluation so that the logging below and the caller see the same set.
                var l = InstalledLicences.Where( licence => licence.LicenceInfo.Expiry >= DateTime.Now ).ToList();

                l.ForEach( licence => DicomLogger.LogLicenceMessage( DicomMediaUtilities.FormatBanner( "Valid Licence", licence.ToString() ), "" ) );

                return l;
            }
        }
        #endregion Internal Properties
        #region Internal Methods
        internal DicomLicence( LicenceBase licenceInfo )
        {
            // The shared licence state is refreshed every time an instance is created, including
            // the instances created while parsing a user-supplied key.
            LicenceManager.UpdateLicenceState();

            _licenceInfo = licenceInfo;
        }

        internal static void ClearCurrentLicence()
        {
            bind( null );
        }

        private static void bind()
        {
            LicenceManager.UpdateLicenceState();

            bind( BestLicence );
        }

        private static void bind( DicomLicence licence )
        {
            lock ( typeof( DicomLicence ) )
            {
                // The reference is replaced and LicencesChanged is cleared under the same lock.
                // This prevents another thread from seeing the new licence while the change flag
                // is still set.
                _currentLicence = licence;
                LicencesChanged = false;
            }

            // Logging happens outside the lock so that the logger does not run while callers are
            // waiting on the current licence.
            DicomLogger.LogMessage( null, LogLevel.LOG, string.Format( "Current licence set to - {0}", licence ) );
        }

        private static DicomLicence activate( out string result, string licenceKey, string activationInfo1, string activationInfo2, LicenceActivationMethod method, LicenceSourceType sourceType = LicenceSourceType.STANDARD, DateTime expiryDate = default, string licenceToken = null )
        {
            DicomLicence licence = null;

            static bool isExpectedLicence( DicomLicence installed, Licence request )
            {
                // Installed licences are matched by licence key, so activating the same key twice
                // returns the existing licence instead of contacting a server. A record with no
                // session key never matches.
                return installed.LicenceInfo.Session.LicenceKey?.Equals( request.LicenceKey ) ?? false;
            }

            var request = new Licence( licenceKey, activationInfo1, activationInfo2, ProxyDomain, ProxyUsername, ProxyPassword, method, sourceType, expiryDate, licenceToken, FullLicenceServerNames );

            // This duplicate check runs before LoadLicence, so nothing is sent to the servers for
            // a key that is already installed.
            if ( ( licence = InstalledLicences.FirstOrDefault( installed => isExpectedLicence( installed, request ) ) ) != null )
            {
                result = "Already activated using this licence key";
            }
            else
            {
                licence = LicenceManager.LoadLicence( out result, request );

                // On failure, the message from LoadLicence is kept after "No licence obtained" on
                // a new line. On success it is replaced by a fixed message.
                result = licence != null ? "Licence obtained and stored" : "No licence obtained" + Environment.NewLine + result;
            }

            return licence;
        }

        private static IEnumerable<string> FullLicenceServerNames
        {
            get
            {
                // Builds LicenceServerCount URLs by replacing every "#" in LicenceServer with the
                // numbers 1 to LicenceServerCount in turn. With the defaults of 3 and
                // "...licenseserver#...", the result is licenseserver1, licenseserver2 and
                // licenseserver3. A count of zero gives an empty sequence, and a negative count
                // makes Enumerable.Range throw. The sequence is lazy, so the current LicenceServer
                // and LicenceServerCount values are read when it is enumerated.
                return Enumerable.Range( 1, LicenceServerCount ).Select( index => LicenceServer.Replace( "#", index.ToString() ) );
            }
        }
        #endregion Internal Methods
        #region Internal Variables
        static DicomLicence()
        {
            // The "#" in this default address is the placeholder that FullLicenceServerNames
            // replaces with numbers 1 to 3.
            LicenceServerCount = 3;
            LicenceServer = "http://licenseserver#.licensing.example/LicenseService.asmx";
            ExpiryWarningDays = 5;
        }

        /// <summary>
        /// Current Licence
        /// </summary>
        private static DicomLicence _currentLicence = null;
        /// <summary>
        /// Inner object that contains the licence information for this instance
        /// </summary>
        private readonly LicenceBase _licenceInfo;
        #endregion Internal Variables
    }
}
