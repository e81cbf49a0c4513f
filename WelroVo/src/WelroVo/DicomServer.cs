/*
 * Accepts DICOM network connections and turns each received DIMSE command into a user event, then
 * sends back the resulting response. Listen resolves an address and creates a ServerListener,
 * stored under an "address:port" key so that Unlisten can find it again. Accept instead runs an
 * externally opened socket as an IncomingAssociation on its own thread. Incoming commands enter
 * HandleCommand, which checks the licence the command needs and then calls
 * HandleCommandBehindCheck. That method records per-command state on the association, raises the
 * matching event through an M_Create_* helper and sends the response. Any failure is answered by
 * SendFailureResponse, built on BuildResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.IO;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Validation;

namespace WelroVo
{
    /// <summary>
    /// Represents a listening DICOM Server, which allows applications to act as DICOM Service Class Providers
    /// </summary>
    public class DicomServer : IDisposable
    {
        /// <summary>
        /// Associations counted by AssociationCount and walked by AbortAssociations, which locks on
        /// this list object itself while iterating.
        /// </summary>
        internal List<AssociationBase> associations = new List<AssociationBase>();
        /// <summary>
        /// Listener table keyed by M_DescForAddressAndPort: the resolved address text, a colon,
        /// then the port in decimal. Both Listen and Unlisten must resolve the address the same
        /// way, or the keys will not match. Because entries are added with Dictionary.Add, a second
        /// listen on the same resolved address and port throws ArgumentException.
        /// </summary>
        private readonly Dictionary<string, ServerListener> m_Listeners = new Dictionary<string, ServerListener>();        //"address:port" as Key to a listener
        /// <summary>
        /// Starting status for every command. HandleCommandBehindCheck copies it into
        /// acceptedStatus, and each args constructor receives that copy.
        /// </summary>
        internal UInt16 defaultStatus = 0xc000;
        /// <summary>
        /// Instantiated with Activator.CreateInstance for each C-MOVE that has a QueryReceived
        /// handler. Any type set here therefore needs a public parameterless constructor.
        /// </summary>
        internal Type newAssociationType = typeof(WelroVo.DicomAssociation);
        internal const int ProtocolVersion = 1;
        private bool m_AllowExtendedNegotiation;
        private object m_Tag;
        /// <summary>
        /// Backing delegates for the public events below. The custom add and remove accessors swap
        /// them with Interlocked.CompareExchange, and the Raise and M_Create methods read them to
        /// invoke the handlers.
        /// </summary>
        private event WelroVo.Delegates.N_Event_ReportHandler N_Event_ReportEvent;
        private event WelroVo.Delegates.VerifyReceivedHandler VerifyReceivedEvent;
        private event WelroVo.Delegates.ErrorReceivedHandler ErrorReceivedEvent;
        private event WelroVo.Delegates.InstanceReceivedHandler InstanceReceivedEvent;
        private event WelroVo.Delegates.AssociationRequestHandler AssociationRequestEvent;
        private event WelroVo.Delegates.AssociationClosedHandler AssociationClosedEvent;
        private event WelroVo.Delegates.QueryReceivedHandler QueryReceivedEvent;

        private event WelroVo.Delegates.NormalisedReceivedHandler NormalisedReceivedEvent;

        private event WelroVo.Delegates.InfoMessageHandler InfoMessageEvent;

        private event WelroVo.Delegates.ReceivingPixelDataHandler ReceivingPixelDataEvent;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public DicomServer()
        {
            // Written out explicitly, although false is already the field's default value.
            this.AllowExtendedNegotiation = false;
        }

        /// <summary>
        /// Defaults to false.  If true, DICOM Association Extended Negotiation values will be accepted.  Normally it
        /// is safer to leave this value set to its default.
        /// </summary>	
        public bool AllowExtendedNegotiation
        {
            get
            {
                return this.m_AllowExtendedNegotiation;
            }
            set
            {
                this.m_AllowExtendedNegotiation = value;
            }
        }

        /// <summary>
        /// Used by application to tag an object to the server which can then be recalled by other event handlers.
        /// </summary>	
        public object Tag
        {
            get
            {
                return this.m_Tag;
            }
            set
            {
                this.m_Tag = value;
            }
        }

        /// <summary>
        /// The Number of currently active Associations belonging to this server
        /// </summary>	
        public int AssociationCount
        {
            get
            {
                return this.associations.Count;
            }
        }

        /// <summary>
        /// Defaults to 0xC000.  This property can be set at the application level to tell the component 
        /// what status to use initially for received operations.
        /// </summary>
        public int DefaultStatus
        {
            get
            {
                return this.defaultStatus;
            }
            set
            {
                // Only the low 16 bits are kept unless the build turns on overflow checking. For
                // example, 0x1C000 is stored as 0xC000 and -1 as 0xFFFF, so the getter can return
                // a different value from the one that was set.
                this.defaultStatus = (UInt16)value;
            }
        }

        /// <summary>
        /// The System.Type used whenever this Server needs to create a new Association for an 
        /// Application requested C-Move operation.  User code may need to create its own derived 
        /// child of the DicomAssociation.  If so, this property should be set to the System.Type of the 
        /// child.
        /// </summary>
        public Type NewAssociationType
        {
            get
            {
                return this.newAssociationType;
            }
            set
            {
                // IsSubclassOf is true only for strictly derived types. DicomAssociation itself is
                // rejected here even though it is the field's initial value, and a null value
                // throws before this check is reached.
                if (!value.IsSubclassOf(typeof(WelroVo.DicomAssociation)))
                {
                    throw new DicomException(DicomError.AssociationTypeException);
                }

                this.newAssociationType = value;
            }
        }

        /// <summary>
        /// Disposes the objects resources
        /// </summary>
        public virtual void Dispose()
        {
            // Virtual, so that derived servers can add their own cleanup; an override should still
            // call this base method so that listeners and associations are released.
            this.ReleaseResources();
        }

        /// <summary>
        /// Stops all listeners first, then aborts the associations. It is shared by Dispose and can
        /// be called internally without disposing the object.
        /// </summary>
        internal void ReleaseResources()
        {
            this.UnlistenAll();
            this.AbortAssociations();
        }

        /// <summary>
        /// Stop listening on all ports and IP Addresses
        /// </summary>
        public void UnlistenAll()
        {
            // Unlisten takes the same lock, so removals from the table do not interleave with this
            // loop.
            lock (this.m_Listeners)
            {
                {
                    var withBlock = this;
                    // Each listener is disposed before the table is cleared, so none is dropped
                    // while still open.
                    foreach (var listener in withBlock.m_Listeners.Values)
                        listener.M_ObjectDispose();
                    DicomLogger.LogMessage(null, WelroVo.Enums.LogLevel.DETAILED, "Stopping listening on all Ports");
                    withBlock.m_Listeners.Clear();
                }
            }
        }

        /// <summary>
        /// Abort all open Associations
        /// </summary>
        public void AbortAssociations()
        {
            // Only IncomingAssociation instances are acted on; any other association in the list
            // is skipped. A failure on one association is logged and the loop moves on to the next
            // one, so a single bad connection does not stop the rest from being aborted.
            lock (this.associations)
            {
                foreach (AssociationBase association in this.associations)
                {
                    try
                    {
                        // The worker is stopped before WritePadding(0, 0) is called on the
                        // association.
                        if (association is IncomingAssociation)
                        {
                            (association as IncomingAssociation).StopIncomingWorker();
                            association.WritePadding(0, 0);
                        }
                    }
                    catch (Exception e)
                    {
                        DicomLogger.LogExceptionChain(null, e, "Error aborting Association: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Event fired by server when an N_Event_Report request dataset is received.
        /// </summary>
        public event WelroVo.Delegates.N_Event_ReportHandler N_Event_Report
        {
            // Raised by RaiseNEventReport. This accessor and the matching ones below are
            // thread-safe without a lock.
            add
            {
                // Lock-free add: combine the handler with the delegate as last read, then publish
                // it only if the field still holds that same delegate. If another thread changed
                // the field in between, CompareExchange returns that thread's value and the loop
                // retries from it. Delegate.Combine with a null current value simply yields the
                // new handler.
                var existingHandler = this.N_Event_ReportEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.N_Event_ReportHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.N_Event_ReportEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                // Delegate.Remove takes off the last occurrence of the handler. If the handler is
                // not subscribed, it returns the same delegate, so the exchange succeeds without
                // any change. Removing the only handler leaves the field null, which every raise
                // site checks before invoking.
                var existingHandler = this.N_Event_ReportEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.N_Event_ReportHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.N_Event_ReportEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server user code when a Verification request is received.
        /// </summary>
        public event WelroVo.Delegates.VerifyReceivedHandler VerifyReceived
        {
            // Raised from M_Create_C_ECHO for each C-ECHO. The handler's args become the response.
            add
            {
                var existingHandler = this.VerifyReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.VerifyReceivedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.VerifyReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.VerifyReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.VerifyReceivedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.VerifyReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server when an Association error is encountered
        /// </summary>
        public event WelroVo.Delegates.ErrorReceivedHandler ErrorReceived
        {
            // Raised by RaiseErrorReceived, which logs and swallows any exception thrown by a
            // handler.
            add
            {
                var existingHandler = this.ErrorReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.ErrorReceivedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.ErrorReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.ErrorReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.ErrorReceivedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.ErrorReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server user code when a Store request is received.
        /// </summary>
        public event WelroVo.Delegates.InstanceReceivedHandler InstanceReceived
        {
            // Raised from M_Create_C_STORE. By that point the Move Originator Message ID from the
            // request has already been stored on the association.
            add
            {
                var existingHandler = this.InstanceReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.InstanceReceivedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.InstanceReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.InstanceReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.InstanceReceivedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.InstanceReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server user code when a Association request is received.
        /// </summary>
        public event WelroVo.Delegates.AssociationRequestHandler AssociationRequest
        {
            // Raised by RaiseAssociationRequest, which returns the args so that its caller can
            // read what the handlers set.
            add
            {
                var existingHandler = this.AssociationRequestEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.AssociationRequestHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.AssociationRequestEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.AssociationRequestEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.AssociationRequestHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.AssociationRequestEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server when one of its associations is closed.
        /// </summary>
        public event WelroVo.Delegates.AssociationClosedHandler AssociationClosed
        {
            // Raised by RaiseAssociationClosed. Exceptions thrown by handlers propagate to its
            // caller.
            add
            {
                var existingHandler = this.AssociationClosedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.AssociationClosedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.AssociationClosedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.AssociationClosedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.AssociationClosedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.AssociationClosedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server user code when a Query request is received.
        /// </summary>
        public event WelroVo.Delegates.QueryReceivedHandler QueryReceived
        {
            // Whether any handler is attached decides whether M_Create_Query links the args to the
            // association and creates a C-MOVE sub-association at all.
            add
            {
                var existingHandler = this.QueryReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.QueryReceivedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.QueryReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.QueryReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.QueryReceivedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.QueryReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server when a Normalised request dataset is received.
        /// </summary>
        public event WelroVo.Delegates.NormalisedReceivedHandler NormalisedReceived
        {
            // Raised from M_Create_Normalised for N-SET, N-GET, N-ACTION, N-CREATE and N-DELETE.
            add
            {
                var existingHandler = this.NormalisedReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.NormalisedReceivedHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.NormalisedReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.NormalisedReceivedEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.NormalisedReceivedHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.NormalisedReceivedEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// Event fired by server code to inform users of misc. operations in the DICOM code base.
        /// </summary>
        public event WelroVo.Delegates.InfoMessageHandler InfoMessage
        {
            // Raised by RaiseInfoMessage, including once for every failure response built by
            // SendFailureResponse.
            add
            {
                var existingHandler = this.InfoMessageEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.InfoMessageHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.InfoMessageEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.InfoMessageEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.InfoMessageHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.InfoMessageEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }

        /// <summary>
        /// A null address contributes an empty string to the concatenation, so port 104 with a null
        /// address gives the key ":104".
        /// </summary>
        private string M_DescForAddressAndPort(int APort, IPAddress AAddress)
        {
            return AAddress?.ToString() + ":" + APort.ToString();
        }

        /// <summary>
        /// Allows the server to listen on all available network connections.
        /// </summary>
        /// <param name="Port">The TCP port to listen on</param>
        public void Listen(int Port)
        {
            // Goes through Listen(Port, string), then M_Listen, to the four-argument overload with
            // the default address family and no TLS acceptor. The empty address means no host name
            // is resolved.
            this.Listen(Port, "");
        }

        /// <summary>
        /// Allows the server to listen on all available network connections.
        /// </summary>
        /// <param name="Port">The TCP port to listen on</param>
        /// <param name="AcceptTls">If supplied, the routine to use to accept an SSL stream</param>
        public void Listen(int Port, WelroVo.Delegates.TlsAcceptor AcceptTls)
        {
            // The empty address string skips host resolution, so the listener uses the any-address
            // of the default family.
            this.Listen(Port, "", DicomGlobal.DefaultIpAddressFamily, AcceptTls);
        }

        /// <summary>
        /// Allows the server to listen on all available network connections.
        /// </summary>
        /// <param name="Port">The TCP port to listen on</param>
        /// <param name="IpAddressFamily">The Address Family to listen on</param>
        /// <param name="AcceptTls">If supplied, the routine to use to accept an SSL stream</param>
        public void Listen(int Port, AddressFamily IpAddressFamily, WelroVo.Delegates.TlsAcceptor AcceptTls)
        {
            this.Listen(Port, "", IpAddressFamily, AcceptTls);
        }

        /// <summary>
        /// Allows the server to listen on all available network connections.
        /// </summary>
        /// <param name="Port">The TCP port to listen on</param>
        /// <param name="Address">The address to listen to within the Host</param>
        public void Listen(int Port, string Address)
        {
            // The path through M_Listen still passes through the public four-argument overload, so
            // the acceptor licence check applies.
            this.M_Listen(Port, Address);
        }

        /// <summary>
        /// Allows the server to listen on all available network connections.
        /// </summary>
        /// <param name="Port">The TCP port to listen on</param>
        /// <param name="Address">The address to listen to within the Host</param>
        /// <param name="IpAddressFamily">The Address Family to listen on</param>
        /// <param name="AcceptTls">If supplied, the routine to use to accept an SSL stream</param>
        public void Listen(int Port, string Address, AddressFamily IpAddressFamily, WelroVo.Delegates.TlsAcceptor AcceptTls)
        {
            // The acceptor licence check runs before any address resolution or listener creation.
            LicenceChecks.CheckAcceptorLicence();
            ListenBehindCheck(Port, Address, IpAddressFamily, AcceptTls);
        }

        /// <summary>
        /// Does the actual listen work without the licence check, so internal callers can open
        /// listeners directly.
        /// </summary>
        internal void ListenBehindCheck(int Port, string Address, AddressFamily IpAddressFamily, WelroVo.Delegates.TlsAcceptor AcceptTls)
        {
#pragma warning disable CS0618
            int z2;
            IPAddress[] addresses = new IPAddress[1];
            IPAddress address;
            ServerListener listener;

            // The listener binds to this any-address unless the host lookup below finds a better
            // match.
            address = DicomMediaUtilities.GetAnyAddress(IpAddressFamily);

            // IPAddress does not overload ==, so this is a reference comparison with the static
            // IPAddress.Any instance. The Address argument is resolved only when GetAnyAddress
            // returned that very instance; otherwise the argument is ignored.
            if (!(string.IsNullOrEmpty(Address)) && address == IPAddress.Any)
            {
                addresses = Dns.GetHostAddresses(Address);

                // Takes the first resolved address of the requested family. For example,
                // "localhost" asked for InterNetwork picks its first IPv4 result. If nothing
                // matches, the any-address is kept.
                for (z2 = 0; z2 < addresses.Length; z2++)
                {
                    if (addresses[z2].AddressFamily != IpAddressFamily)
                        continue;
                    address = addresses[z2];
                    break;
                }
            }

            // The key stored below uses the address as resolved here, not the string the caller
            // passed in.
            listener = new ServerListener(new IPEndPoint(address, Port), this, AcceptTls);
            DicomLogger.LogFormattedInt(null, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Successful listen request - Port {0:D}", Port);
            this.m_Listeners.Add(this.M_DescForAddressAndPort(Port, address), listener);
#pragma warning restore CS0618
        }

        /// <summary>
        /// Opens a plain listener for the default family, with no TLS acceptor.
        /// </summary>
        private void M_Listen(int APort, string AAddress)
        {
            this.Listen(APort, AAddress, WelroVo.DicomGlobal.DefaultIpAddressFamily, null);
        }

        /// <summary>
        /// Allows the server to stop listening on a particular port.
        /// </summary>
        /// <param name="Port">The TCP port on which we are currently listening.</param>
        public void Unlisten(int Port)
        {
            // Matches only a listener keyed with the any-address of the default family.
            this.Unlisten(Port, "");
        }

        /// <summary>
        /// Allows the server to stop listening on a particular port.
        /// </summary>
        /// <param name="Port">The TCP port on which we are currently listening.</param>
        /// <param name="Address">The address we are listening to within the Host</param>
        public void Unlisten(int Port, string Address)
        {
            IPAddress address;
            string index;

            // The address is chosen as Listen chooses it for the default family, so the key built
            // here matches the one stored there.
            address = DicomMediaUtilities.GetAnyAddress(WelroVo.DicomGlobal.DefaultIpAddressFamily);
            // Resolution always uses DefaultIpAddressFamily, whatever family the listener was
            // opened with. A listener started for another family is found here only if its key
            // happens to match; UnlistenAll removes every listener regardless.
            if (!(string.IsNullOrEmpty(Address)) && address == IPAddress.Any)
            {
                foreach (IPAddress candidate in Dns.GetHostAddresses(Address))
                {
                    if (candidate.AddressFamily != WelroVo.DicomGlobal.DefaultIpAddressFamily)
                        continue;
                    address = candidate;
                    break;
                }
            }

            // Must match the key that ListenBehindCheck stored, or nothing is removed.
            index = this.M_DescForAddressAndPort(Port, address);
            // This message is logged even when no listener matches the key.
            DicomLogger.LogFormattedInt(null, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Stopping listening on Port {0:D}", Port);

            lock (this.m_Listeners)
            {
                ServerListener listener;
                // An unknown key leaves listener null, so the call does nothing and does not
                // throw.
                this.m_Listeners.TryGetValue(index, out listener);
                if (listener != null)
                {
                    // The listener is disposed before its entry is removed, inside the lock.
                    listener.M_ObjectDispose();
                    this.m_Listeners.Remove(index);
                }
            }
        }

        /// <summary>
        /// Allows the server to accept an Association request external to its own Listening mechanism.
        /// For example, this would allow external code to write its own connection routine 
        /// and then pass the TCP connection into the object for handling.
        /// </summary>
        /// <param name="Socket">The Open Socket</param>
        /// <param name="Stream">The NetworkStream used for data transfer</param>		
        public void Accept(Socket Socket, Stream Stream)
        {
            // Unlike Listen, this path makes no licence check of its own.
            DicomLogger.LogEntry(null, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "New TCP Connection accepted from user code");
            // The stream-wrapping delegate returns the stream unchanged, so the caller's Stream is
            // used as given and the name and option arguments are ignored.
            IncomingAssociation newAssociation = new IncomingAssociation(new SocketConnection(Socket, Stream), this, delegate (Stream stream, string name, int option)
            {
                return stream;
            });
            // Each accepted connection gets its own thread running the association's
            // ControllingFunction. A new Thread is a foreground thread unless IsBackground is set.
            Thread newAssociationThread = new Thread(newAssociation.ControllingFunction);

            // Assigned before Start, so the field is already set when the worker begins running.
            newAssociation.WorkerThread = newAssociationThread;
            DicomMediaUtilities.SetThreadName(newAssociationThread, "Incoming Association Thread");
            newAssociationThread.Start();
        }

        /// <summary>
        /// Checks the licence the command needs (C-ECHO and C-STORE: Initiator, C-FIND/MOVE/GET:
        /// CompositeSCP, N-services: NormalisedSCP); a failed check is answered with a failure
        /// response, otherwise the command is handled.
        /// </summary>
        internal virtual void HandleCommand(WelroVo.DicomAssociation AAssociation, AssociationEvent APDU)
        {
            // Virtual, so derived servers can change which check applies. Commands not listed in
            // the switch, such as C-CANCEL or N-EVENT-REPORT, pass without any check. An exception
            // raised while reading the command field is answered the same way as a failed check.
            try
            {
                switch ((Enums.DicomOperation)APDU.DataSetCommand.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16())
                {
                    case Enums.DicomOperation.C_ECHO:
                    case Enums.DicomOperation.C_STORE:
                        LicenceChecks.CheckInitiatorLicence();
                        break;
                    case Enums.DicomOperation.C_FIND:
                    case Enums.DicomOperation.C_MOVE:
                    case Enums.DicomOperation.C_GET:
                        LicenceChecks.CheckCompositeScpLicence();
                        break;
                    case Enums.DicomOperation.N_SET:
                    case Enums.DicomOperation.N_GET:
                    case Enums.DicomOperation.N_ACTION:
                    case Enums.DicomOperation.N_CREATE:
                    case Enums.DicomOperation.N_DELETE:
                        LicenceChecks.CheckNormalisedScpLicence();
                        break;
                }
            }
            catch (Exception e)
            {
                // The return keeps a command that failed its check from being processed; only the
                // failure response goes back.
                SendFailureResponse(AAssociation, APDU, e);
                return;
            }
            // Reached only when the check did not throw.
            HandleCommandBehindCheck(AAssociation, APDU);
        }

        internal void HandleCommandBehindCheck(WelroVo.DicomAssociation AAssociation, AssociationEvent APDU)
        {
            string affectedSOPClassUID;
            UInt16 command;
            WelroVo.DicomDataSet commandSet;
            WelroVo.EventArguments.OperationBaseArgs opArgs;
            WelroVo.Enums.QueryRoot root;
            WelroVo.Enums.QueryLevel level;
            WelroVo.Enums.RetrieveType retrieveType;
            List<string> patientQRclasses;
            List<string> studyQRclasses;
            List<string> patientStudyQRclasses;
            List<string> retrieveClasses;
            UInt16 acceptedStatus;

            commandSet = APDU.DataSetCommand;
            command = commandSet.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
            // Per-command association state is reset before anything in this method can fail.
            AAssociation.m_Destroying = false;
            AAssociation.scu = APDU;

            // When the command says no dataset follows, the current dataset is set to null. A
            // handler therefore never sees the dataset left over from an earlier command.
            if (commandSet.DataSetPresent)
                AAssociation.SetCurrentDataSet(commandSet.parentDataSet);
            else
                AAssociation.SetCurrentDataSet(null);

            AAssociation.messageId = commandSet.GetAttributeByKeyword(Keyword.MessageID).GetFirstUInt16();
            DicomLogger.LogFormattedString(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Command = {0:X}", ((Enums.DicomOperation)command).ToString());
            // Requests that carry only a Requested SOP Class UID, such as the N-services other
            // than N-CREATE, fall back to that value.
            affectedSOPClassUID = commandSet.GetAttributeByKeyword(Keyword.AffectedSOPClassUID).String;
            if (affectedSOPClassUID == "")
                affectedSOPClassUID = commandSet.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;
            DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "SOP Class = " + affectedSOPClassUID);
            // Only the query path can change this local, because it is passed to M_Create_Query by
            // ref. Every other helper receives a copy.
            acceptedStatus = this.defaultStatus;

            // Check for an Initial C-Cancel Request
            if (command != (UInt16)Enums.DicomOperation.C_CANCEL)
            {
                // Any command other than C-CANCEL clears the continuation flag.
                AAssociation.m_ContinuationRequired = false;
            }
            else
            {
                DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Initial C-CANCEL received");
                // A C-CANCEL arriving here only sets the flag and returns; no event is raised and
                // no response is sent.
                AAssociation.m_ContinuationRequired = true;
                return;
            }

            try
            {
                switch (command)
                {
                    case (UInt16)Enums.DicomOperation.C_ECHO:		// We handle C-ECHO commands here.
                        DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.LOG, "Verification request Received");

                        // The returned args carry whatever status the VerifyReceived handlers set.
                        opArgs = this.M_Create_C_ECHO(AAssociation, APDU, acceptedStatus);
                        break;

                    case (UInt16)Enums.DicomOperation.C_FIND:
                    case (UInt16)Enums.DicomOperation.C_MOVE:
                    case (UInt16)Enums.DicomOperation.C_GET:

                        #region 'Query

                        // An unrecognised SOP class keeps root None and level NONE, but still
                        // reaches M_Create_Query and the QueryReceived handlers.
                        root = WelroVo.Enums.QueryRoot.None;
                        level = WelroVo.Enums.QueryLevel.NONE;
                        retrieveType = WelroVo.Enums.RetrieveType.Full;

                        // These lists are rebuilt for every query request.
                        patientQRclasses = new List<string> { UIDs.SOPClasses.PatientRootQR_FIND.Value, UIDs.SOPClasses.PatientRootQR_GET.Value, UIDs.SOPClasses.PatientRootQR_MOVE.Value };

                        studyQRclasses = new List<string> { UIDs.SOPClasses.StudyRootQR_FIND.Value, UIDs.SOPClasses.StudyRootQR_GET.Value, UIDs.SOPClasses.StudyRootQR_MOVE.Value };

                        patientStudyQRclasses = new List<string> { UIDs.SOPClasses.PatientStudyOnlyQR_FIND.Value, UIDs.SOPClasses.PatientStudyOnlyQR_GET.Value, UIDs.SOPClasses.PatientStudyOnlyQR_MOVE.Value };

                        retrieveClasses = new List<string> { UIDs.SOPClasses.CompositeInstanceRootRetrieve_GET.Value, UIDs.SOPClasses.CompositeInstanceRootRetrieve_MOVE.Value };

                        // The tests run in order and the first match wins.
                        if (affectedSOPClassUID == UIDs.SOPClasses.ModalityWorklistQRFIND.Value)
                            root = WelroVo.Enums.QueryRoot.ModalityWorklist;
                        else if (patientQRclasses.Contains(affectedSOPClassUID))
                            root = WelroVo.Enums.QueryRoot.Patient;
                        else if (studyQRclasses.Contains(affectedSOPClassUID))
                            root = WelroVo.Enums.QueryRoot.Study;
                        else if (patientStudyQRclasses.Contains(affectedSOPClassUID))
                            root = WelroVo.Enums.QueryRoot.PatientStudyOnly;
                        else if (affectedSOPClassUID == UIDs.SOPClasses.UnifiedProcedureStepPull.Value)
                            root = WelroVo.Enums.QueryRoot.UnifiedProcedureStep;
                        else if (affectedSOPClassUID == UIDs.SOPClasses.GeneralPurposeWorklistQRFIND.Value)
                            root = WelroVo.Enums.QueryRoot.GeneralPurposeWorklist;
                        else if (affectedSOPClassUID == UIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET.Value || retrieveClasses.Contains(affectedSOPClassUID))
                        {
                            // Only the without-bulk-data GET class switches to NoBulkData; the
                            // other retrieve classes keep Full.
                            root = WelroVo.Enums.QueryRoot.CompositeInstance;
                            if (affectedSOPClassUID == UIDs.SOPClasses.CompositeInstanceRootRetrieveWithoutBulkData_GET.Value)
                                retrieveType = RetrieveType.NoBulkData;
                        }

                        // Worklist queries carry no Query/Retrieve level
                        if (root != WelroVo.Enums.QueryRoot.ModalityWorklist && root != WelroVo.Enums.QueryRoot.GeneralPurposeWorklist && root != WelroVo.Enums.QueryRoot.UnifiedProcedureStep)
                        {
                            try
                            {
                                // Any exception here is logged, and the level stays NONE. One
                                // example is a level string that is not a QueryLevel name.
                                if (commandSet.parentDataSet[Keyword.QueryRetrieveLevel].Exists)
                                {
                                    string lvl = commandSet.parentDataSet[Keyword.QueryRetrieveLevel].String;
                                    // Strings of four characters or fewer, including empty, are
                                    // not parsed and leave the level at NONE. "STUDY" (5) and
                                    // "PATIENT" (7) are parsed.
                                    if (lvl.Length > 4)
                                    {
                                        level = (WelroVo.Enums.QueryLevel)Enum.Parse(typeof(WelroVo.Enums.QueryLevel), lvl);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                WelroVo.DicomGlobal.Log("Error in OnCommand - " + e.Message);
                            }
                        }

                        DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Q/R request received");
                        // acceptedStatus comes back updated with the handler's status when a
                        // QueryReceived handler is attached.
                        opArgs = this.M_Create_Query(AAssociation, root, level, (Enums.DicomOperation)command, retrieveType, APDU, ref acceptedStatus);

                        #endregion

                        break;

                    case (UInt16)Enums.DicomOperation.C_STORE:

                        // Stored on the association before the InstanceReceived event is raised,
                        // so handlers can tie this store to the C-MOVE that caused it.
                        UInt16 originatorID = commandSet.GetAttributeByKeyword(Keyword.MoveOriginatorMessageID).GetFirstUInt16();
                        AAssociation.SetMoveOriginatorMessageID(originatorID);
                        DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.DETAILED, "Store request received");
                        opArgs = this.M_Create_C_STORE(AAssociation, APDU, acceptedStatus);
                        break;

                    case (UInt16)Enums.DicomOperation.N_EVENT_REPORT:

                        DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.LOG, "N-Event-Report received");
                        // The args come from the internal association rather than from a helper in
                        // this class.
                        opArgs = AAssociation.InternalAssociation.CreateEventArgs(APDU, AAssociation, this);

                        break;

                    case (UInt16)Enums.DicomOperation.N_SET:
                    case (UInt16)Enums.DicomOperation.N_GET:
                    case (UInt16)Enums.DicomOperation.N_ACTION:
                    case (UInt16)Enums.DicomOperation.N_CREATE:
                    case (UInt16)Enums.DicomOperation.N_DELETE:

                        // The SOP class is recorded on the association before the
                        // NormalisedReceived handlers run.
                        AAssociation.dicomSOPClass = DicomUid.FromString(affectedSOPClassUID);
                        DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.LOG, "Normalised request received");
                        opArgs = this.M_Create_Normalised(AAssociation, (Enums.DicomOperation)command, APDU, acceptedStatus);

                        break;

                    default:

                        // Other commands raise no event; they are answered with base args that
                        // carry the starting status.
                        opArgs = new OperationBaseArgs(AAssociation, (Enums.DicomOperation)command, APDU, acceptedStatus);
                        break;
                }

                // One response per command, built from the args after the handlers have run. It is
                // skipped if anything above throws.
                AAssociation.M_SendResponse(opArgs);
            }
            catch (Exception e)
            {
                // Exceptions from user handlers, or from sending the response, become a failure
                // response instead of propagating.
                SendFailureResponse(AAssociation, APDU, e);
            }
        }

        /// <summary>
        /// Builds the failure response from the request's own identifiers and includes the
        /// exception message as ErrorComment.
        /// </summary>
        private void SendFailureResponse(WelroVo.DicomAssociation AAssociation, AssociationEvent APDU, Exception e)
        {
            WelroVo.DicomDataSet commandSet = APDU.DataSetCommand, returnSet;
            {
                DicomLogger.LogEntry(AAssociation.InternalAssociation, ProcessPhase.Unset, WelroVo.Enums.LogLevel.ERROR, "Uncaught Error from User Code in event: " + e.Message);
                UInt16 returnValue = 0xCFFF;
                returnSet = BuildResponse(commandSet); // Create a dataset to return useful decoded data.
                returnSet.Add(Keyword.CommandDataSetType, 0x101); // DataSetType = none
                returnSet.Add(Keyword.Status, returnValue);  // Failed
                returnSet.SetString(Keyword.ErrorComment, e.Message);

                // Only a DicomException adds an ErrorID. Its code is truncated to 16 bits.
                if (e is DicomException)
                    returnSet.Add(Keyword.ErrorID, (UInt16)(e as DicomException).Code);

                // When the association is not ready to send, nothing is sent and the failure is
                // only flagged on the received event.
                if (AAssociation.InternalAssociation.IsReadyToSend())
                {
                    AAssociation.InternalAssociation.GetValueLength(returnSet, ProcessPhase.Pending);
                }
                else
                {
                    APDU.ResponseFailed = true;
                }

                // Raised whether or not a response could go out. RaiseInfoMessage swallows handler
                // exceptions, so this line cannot start a second failure.
                this.RaiseInfoMessage(1, e.Message, AAssociation);
            }
        }

        /// <summary>
        /// Static and without side effects: it copies identifying fields from a request command set
        /// into a new response set. SendFailureResponse uses it.
        /// </summary>
        internal static DicomDataSet BuildResponse(DicomDataSet ACommandSet)
        {
            DicomDataSet returnSet;
            UInt16 command;
            DicomAttribute affectedSOPClassUID;
            string sopClassUID = "";
            string sopInstanceUID = "";
            DicomAttribute affectedSOPInstanceUID;
            DicomAttribute requestedSOPInstanceUID;

            returnSet = new DicomDataSet(ValidationOptions.None);

            command = ACommandSet.GetAttributeByKeyword(Keyword.CommandField).GetFirstUInt16();
            affectedSOPClassUID = ACommandSet.GetAttributeByKeyword(Keyword.AffectedSOPClassUID);

            // The Affected SOP Class UID wins when it has a value. The SOP class field is always
            // written, even when both sources are empty.
            if (!(affectedSOPClassUID.ExistsWithValue))
            {
                sopClassUID = ACommandSet.GetAttributeByKeyword(Keyword.RequestedSOPClassUID).String;
            }
            else
            {
                sopClassUID = affectedSOPClassUID.String;
            }

            returnSet.SetString(Keyword.AffectedSOPClassUID, sopClassUID);
            // The response command field is the request's plus 0x8000; for example, 0x0001 becomes
            // 0x8001. A value already at 0x8000 or above wraps when cast, so 0x8001 gives 0x0001.
            returnSet.Add(Keyword.CommandField, (UInt16)(command + 0x8000));
            returnSet.Add(Keyword.MessageIDBeingRespondedTo, ACommandSet.GetAttributeByKeyword(Keyword.MessageID).GetFirstUInt16());
            sopInstanceUID = "";
            affectedSOPInstanceUID = ACommandSet.GetAttributeByKeyword(Keyword.AffectedSOPInstanceUID);
            requestedSOPInstanceUID = ACommandSet.GetAttributeByKeyword(Keyword.RequestedSOPInstanceUID);

            // Affected SOP Instance UID first, then Requested. The field is added only when one of
            // them has a value.
            if (!(affectedSOPInstanceUID.ExistsWithValue))
            {
                if (requestedSOPInstanceUID.ExistsWithValue)
                {
                    sopInstanceUID = requestedSOPInstanceUID.String;
                }
            }
            else
            {
                sopInstanceUID = affectedSOPInstanceUID.String;
            }

            if (sopInstanceUID != "")
                returnSet.SetString(Keyword.AffectedSOPInstanceUID, sopInstanceUID);

            // N-ACTION responses echo the Action Type ID from the request.
            if (command == (UInt16)Enums.DicomOperation.N_ACTION)
                returnSet.Add(Keyword.ActionTypeID, ACommandSet.GetAttributeByKeyword(Keyword.ActionTypeID).GetFirstUInt16());

            return returnSet;
        }

        /// <summary>
        /// Responds to a verification request.
        /// </summary>
        private OperationBaseArgs M_Create_C_ECHO(WelroVo.DicomAssociation AAssociation, AssociationEvent APDU, UInt16 AStatus)
        {
            // The handler changes the status on these args, and HandleCommandBehindCheck sends
            // them as the response.
            WelroVo.EventArguments.VerifyReceivedArgs args = new WelroVo.EventArguments.VerifyReceivedArgs(AAssociation, APDU, AStatus);

            // Copied to a local so that a concurrent removal of the last handler, which nulls the
            // field, cannot happen between the null check and the call.
            WelroVo.Delegates.VerifyReceivedHandler temp = this.VerifyReceivedEvent;
            if (temp != null)
            {
                temp(this, args);
            }

            return args;
        }

        /// <summary>
        /// Returns the args after the handlers have run, so the caller can read what they set. With
        /// no handlers attached, the args come back as constructed.
        /// </summary>
        internal WelroVo.EventArguments.ReceivingPixelDataArgs RaiseReceivingPixelData(WelroVo.DicomAssociation AAssociation, WelroVo.DicomDataSet AInstance)
        {
            WelroVo.Delegates.ReceivingPixelDataHandler ev = this.ReceivingPixelDataEvent;
            var args = new ReceivingPixelDataArgs(AAssociation, AInstance);
            ev?.Invoke(this, args);
            return args;
        }

        /// <summary>
        /// Responds to store operation with supplied status
        /// </summary>
        /// <returns>A EventArguments.InstanceReceivedArgs object for notification to the user app</returns>
        private OperationBaseArgs M_Create_C_STORE(WelroVo.DicomAssociation AAssociation, AssociationEvent APDU, UInt16 AStatus)
        {
            // The status passed in is the server's starting status. The handlers set the final
            // status on these args.
            WelroVo.EventArguments.InstanceReceivedArgs args = new WelroVo.EventArguments.InstanceReceivedArgs(AAssociation, APDU, AStatus);

            WelroVo.Delegates.InstanceReceivedHandler temp = this.InstanceReceivedEvent;

            if (temp != null)
            {
                temp(this, args);
            }

            return args;
        }

        private OperationBaseArgs M_Create_Query(WelroVo.DicomAssociation AAssociation, WelroVo.Enums.QueryRoot ARoot, WelroVo.Enums.QueryLevel ALevel, WelroVo.Enums.DicomOperation AOperation, WelroVo.Enums.RetrieveType ARetrieveType, AssociationEvent APDUReceived, ref UInt16 AStatus)
        {
            // With no QueryReceived handler attached, these args are returned with the starting
            // status and are never linked to the association.
            WelroVo.EventArguments.QueryReceivedArgs queryArgs = new WelroVo.EventArguments.QueryReceivedArgs(AAssociation, ARoot, ALevel, AOperation, ARetrieveType, APDUReceived, AStatus);

            if (this.QueryReceivedEvent != null)
            {
                // Lets code that holds the association reach the query being handled.
                queryArgs.RequestAssociation.RequestingQuery = queryArgs;

                if (AOperation == Enums.DicomOperation.C_MOVE)
                {
                    // Create an Image Storage Association as it will be required for the C-MOVE sub-operations
                    queryArgs.InstanceAssociation = (DicomAssociation)Activator.CreateInstance(this.newAssociationType);
                    queryArgs.InstanceAssociation.RequestingQuery = queryArgs;
                }

                this.QueryReceivedEvent(this, queryArgs);
                // The handler's status flows back to HandleCommandBehindCheck through the ref
                // parameter.
                AStatus = (UInt16)queryArgs.Status;

                // The sub-association is closed here if the handlers left it open, so it does not
                // outlive the C-MOVE request.
                if ((AOperation == Enums.DicomOperation.C_MOVE) && (queryArgs.InstanceAssociation.IsOpen))
                {
                    queryArgs.InstanceAssociation.Close(); // Close the Image association once the user code has finished with it
                }
            }

            return queryArgs;
        }

        private OperationBaseArgs M_Create_Normalised(WelroVo.DicomAssociation AAssociation, Enums.DicomOperation AOperation, AssociationEvent APDUReceived, UInt16 AStatus)
        {
            // The status in these args is the server's starting status until a handler changes it.
            WelroVo.EventArguments.NormalisedReceivedArgs normalisedArgs = new WelroVo.EventArguments.NormalisedReceivedArgs(AAssociation, AStatus, AOperation, APDUReceived);
            WelroVo.Delegates.NormalisedReceivedHandler temp;

            temp = this.NormalisedReceivedEvent;

            if (temp != null)
            {
                temp(this, normalisedArgs);
            }

            return normalisedArgs;
        }

        /// <summary>
        /// Unlike RaiseInfoMessage and RaiseErrorReceived, exceptions thrown by handlers propagate
        /// to the caller.
        /// </summary>
        internal void RaiseNEventReport(WelroVo.EventArguments.N_Event_ReportArgs AArgs)
        {
            this.N_Event_ReportEvent?.Invoke(this, AArgs);
        }

        /// <summary>
        /// Returns the args so the caller can act on what the handlers decided.
        /// </summary>
        internal WelroVo.EventArguments.AssociationRequestArgs RaiseAssociationRequest(WelroVo.DicomAssociation AAssociation)
        {
            var args = new WelroVo.EventArguments.AssociationRequestArgs(AAssociation);
            this.AssociationRequestEvent?.Invoke(this, args);
            return args;
        }

        internal void RaiseAssociationClosed(WelroVo.DicomAssociation AAssociation)
        {
            WelroVo.EventArguments.AssociationClosedArgs args = new WelroVo.EventArguments.AssociationClosedArgs(AAssociation);
            this.AssociationClosedEvent?.Invoke(this, args);
        }

        /// <summary>
        /// Handler exceptions are logged rather than rethrown, so error paths can report through
        /// this method safely.
        /// </summary>
        internal void RaiseInfoMessage(int AIdentifier, string AMessage, WelroVo.DicomAssociation AAssociation)
        {
            try
            {
                if (this.InfoMessageEvent != null)
                {
                    WelroVo.EventArguments.InfoMessageArgs args = new WelroVo.EventArguments.InfoMessageArgs(AIdentifier, AMessage, AAssociation);
                    this.InfoMessageEvent(this, args);
                }
            }
            catch (Exception e)
            {
                DicomLogger.LogMessage(null, WelroVo.Enums.LogLevel.ERROR, "Error in OnInfoMessage Event - " + e.Message);
            }
        }

        /// <summary>
        /// The args are built only when a handler is attached. Any exception a handler throws is
        /// logged and not rethrown.
        /// </summary>
        internal void RaiseErrorReceived(Exception AError, WelroVo.DicomAssociation AAssociation)
        {
            WelroVo.EventArguments.ErrorReceivedArgs args;
            try
            {
                if (this.ErrorReceivedEvent != null)
                {
                    args = new WelroVo.EventArguments.ErrorReceivedArgs(AError, AAssociation);
                    this.ErrorReceivedEvent(this, args);
                }
            }
            catch (Exception e)
            {
                DicomLogger.LogMessage(null, WelroVo.Enums.LogLevel.ERROR, "Error in OnErrorReceived Event - " + e.Message);
            }
        }

        /// <summary>
        /// Event fired by server when pixel data is about to be received on one of its associations.
        /// </summary>
        public event WelroVo.Delegates.ReceivingPixelDataHandler ReceivingPixelData
        {
            // Raised by RaiseReceivingPixelData before pixel data is read, using the same
            // lock-free accessors as the other events.
            add
            {
                var existingHandler = this.ReceivingPixelDataEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.ReceivingPixelDataHandler)Delegate.Combine(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.ReceivingPixelDataEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
            remove
            {
                var existingHandler = this.ReceivingPixelDataEvent;
                while (true)
                {
                    var newHandler = (WelroVo.Delegates.ReceivingPixelDataHandler)Delegate.Remove(existingHandler, value);
                    var readHandler = Interlocked.CompareExchange(ref this.ReceivingPixelDataEvent, newHandler, existingHandler);
                    if (object.ReferenceEquals(readHandler, existingHandler))
                        return;
                    existingHandler = readHandler;
                }
            }
        }
    }
}
