/*
 * Uploads a firmware image to a DSS device through a state machine that speaks either OCP or OCA,
 * chosen by the device's registration type. The caller sets up the target, calls SetData, then
 * calls ExecuteUploadStep until it returns false. Each call runs one handler for the current
 * UploadState, which acts once and picks the next state. Data moves in packets of at most 1024
 * bytes, each acknowledged before the next, and is then CRC-verified before the device must report
 * operational. Timeouts run from DateTime fields that stay at MinValue until first use, and
 * connection-lost and discovery events can change the session, port or registration type between
 * steps.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Ixdalin.CAP.OCP;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.Omneo.DataTypes;
using Ixdalin.Omneo.HostInterface.Interfaces;
using Ixdalin.Omneo.Helpers;
using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;
using Oca.Ocp1;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS
{
    /// <summary>
    /// Subclasses supply only ComponentType, and the whole upload sequence lives here. All progress
    /// of an upload is held in the fields below rather than on a call stack, so the caller can
    /// interleave the steps with other work, such as updating a user interface.
    /// </summary>
    public abstract class DSSUploader : BaseClass
    {
        /// <summary>
        /// Passed as the object name of each ObjectDisposedException thrown by this class.
        /// </summary>
        private const String OBJECT_NAME = "DSSUploader";
        /// <summary>
        /// Upper bound for one AddDSSImageData packet, and the last packet carries the remainder. A
        /// 2500-byte image goes out as 1024, 1024 and 452 bytes in packets 1, 2 and 3.
        /// </summary>
        private const UInt32 MAX_NUMBER_OF_BYTES_PER_PACKET = 1024u;
        /// <summary>
        /// Percentage reached when all bytes have been acknowledged. The packet phase reports
        /// progress up to this value, and Finish jumps to 100 only on success, so nothing is
        /// reported between 80 and 100 during verification and the operational wait.
        /// </summary>
        private const Double DATA_TRANSPORT_PROGRESS_PART = 80.0;
        /// <summary>
        /// A single window for all first-connect attempts in Connect, measured from the first
        /// attempt. WaitForReconnect also adds it after its own fixed wait.
        /// </summary>
        private const Int32 INITIAL_CONNECT_TIME_OUT = 120000; // 2 minutes
        /// <summary>
        /// WaitForReconnect only sleeps until this much time has passed since it was entered, and
        /// only then starts reconnecting. The reconnect gives up after 40000 + 120000 = 160000 ms.
        /// </summary>
        private const Int32 WAIT_RECONNECT_TIME_OUT = 40000; // 40 seconds
        /// <summary>
        /// A single window, started on the first WaitForStateUpdating call, in which the device
        /// must report its updating state. At 500 ms per unsuccessful poll this allows about 20
        /// polls.
        /// </summary>
        private const Int32 WAIT_UPDATING_TIME_OUT = 10000; // 10 seconds
        /// <summary>
        /// Per-packet wait for the device to report that it received the packet. The timer restarts
        /// for each new packet, so a 100-packet image may take up to 100 × 20 s in total without
        /// failing.
        /// </summary>
        private const Int32 WAIT_RECEIVED_TIME_OUT = 20000; // 20 seconds
        /// <summary>
        /// Declared but never read. m_startAddImageDataCommandTime is only ever reset.
        /// </summary>
        private const Int32 ADD_DATA_TIME_OUT = 600000; // 600 seconds
        /// <summary>
        /// Window for the device to report operational after verification. With a 3 s sleep per
        /// unsuccessful poll this allows roughly 100 polls.
        /// </summary>
        private const Int32 WAIT_OPERATIONAL_TIME_OUT = 300000; // 300 seconds

        #region Data Members

        private Boolean m_useIpV6;
        private String m_hostOrIpAddress;
        private Int32 m_port;
        private IPAddress m_localIPAddress;
        private Boolean m_secure;
        /// <summary>
        /// Image bytes as given to SetData. The array reference itself is kept, so changes to the
        /// caller's array before or during the upload change what is sent.
        /// </summary>
        private Byte[] m_data;
        /// <summary>
        /// Expected CRC of the whole image, sent once in VerifyData. SetData stores the signed
        /// argument reinterpreted as unsigned, so in the default unchecked context -1 becomes
        /// 4294967295.
        /// </summary>
        private UInt32 m_crc;

        /// <summary>
        /// Current step of the upload. Only ExecuteUploadStep dispatches on it, and each step
        /// handler sets the value the next call will act on.
        /// </summary>
        private UploadState m_uploadState = UploadState.Idle;
        /// <summary>
        /// Start of the shared connect window. Like the other timestamps below, DateTime.MinValue
        /// means not yet started: each step sets its own timestamp on first entry and compares
        /// later calls against it.
        /// </summary>
        private DateTime m_startInitialConnectTime = DateTime.MinValue;
        private DateTime m_startDisconnectTime = DateTime.MinValue;
        private DateTime m_startReconnectTime = DateTime.MinValue;
        private DateTime m_startWaitReconnectTime = DateTime.MinValue;
        private DateTime m_startWaitUpdatingTime = DateTime.MinValue;
        /// <summary>
        /// The only timestamp reset during an upload. It goes back to MinValue after each
        /// acknowledged packet that is not the last, so every packet gets its own
        /// WAIT_RECEIVED_TIME_OUT.
        /// </summary>
        private DateTime m_startWaitReceivedTime = DateTime.MinValue;
        private DateTime m_startAddImageDataCommandTime = DateTime.MinValue;
        /// <summary>
        /// Set on the first WaitforOperational call and never reset.
        /// </summary>
        private DateTime m_startOperationalTime = DateTime.MinValue;

        /// <summary>
        /// Session on the OCP stack, or SessionID.INVALID when there is none. OnOcpConnectionLost
        /// and End put it back to INVALID.
        /// </summary>
        private SessionID m_ocpSessionID;
        /// <summary>
        /// Session on the OCA stack, or OcaSessionID.Invalid when there is none.
        /// OnOcaConnectionLost and End clear it the same way.
        /// </summary>
        private OcaSessionID m_ocaSessionID;
        /// <summary>
        /// Created in Start or after a reconnect, replaced on every operational poll, and disposed
        /// in End or Dispose.
        /// </summary>
        private DSSFirmwareManagerProxy m_ocpFirmwareManagerProxy;
        private DSSOCAFirmwareManagerProxy m_ocaFirmwareManagerProxy;
        private OcaDeviceManagerProxy m_ocaDeviceManagerProxy;
        /// <summary>
        /// Decides on every step which protocol branch runs: the two OCP strings tested in the
        /// steps, the two OCA constants, or anything else, which fails the upload. It stays null
        /// when no manager was set, and Connect then treats it as unknown. OnDeviceDiscovered may
        /// replace it between any two steps.
        /// </summary>
        private String m_registrationType;
        /// <summary>
        /// Number of the packet last sent. It is incremented just before each send, so the first
        /// packet is 1 and the value equals the count of packets sent so far.
        /// </summary>
        private UInt32 m_packetNumber;
        /// <summary>
        /// Size of the packet currently awaiting acknowledgement. It is added to m_bytesSent only
        /// once the device reports the packet received.
        /// </summary>
        private UInt32 m_bytesToSend;
        /// <summary>
        /// Offset in m_data of the next packet. After the last acknowledgement it equals
        /// m_data.Length exactly.
        /// </summary>
        private Int32 m_bytesSent;
        /// <summary>
        /// Set on any failure and never cleared in this class. Finish turns it into the Failed
        /// status.
        /// </summary>
        private Boolean m_bFailed;
        private Boolean m_bStartedUpInBootloader;
        private Int32 m_waitForReconfirmSent;
        /// <summary>
        /// Passed with the registration type to get a service browser for each connect attempt.
        /// </summary>
        private String m_domainName;

        #endregion

        #region Events
        /// <summary>
        /// Event that provides status notifications about the upload progress.
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// Event that provides notifications about the upload progress.
        /// </summary>
        public event EventHandler<ProgressEventArgs> UploadProgress;

        #endregion

        #region Properties
        /// <summary>
        /// Gets the number of concurrent uploads that is supported for this DSS (DSS1 only support 1 concurrent upload).
        /// </summary>
        public Int32 MaximumConcurrentUploads
        {
            get
            {
                // Like the other concrete properties here, this getter throws
                // ObjectDisposedException once the instance has been disposed. Otherwise it
                // returns Int32.MaxValue, so nothing in this class limits how many uploads run at
                // once.
                if (Disposed == false)
                {
                    return Int32.MaxValue;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether IPv6 must be used for post upload connect. If false using IPv4 will be tried.
        /// </summary>
        public Boolean UseIpV6
        {
            get
            {
                if (Disposed == false)
                {
                    return m_useIpV6;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (Disposed == false)
                {
                    m_useIpV6 = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the host or ip address of the DSS to upload the software to.
        /// </summary>
        public String HostOrIpAddress
        {
            get
            {
                if (Disposed == false)
                {
                    return m_hostOrIpAddress;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (Disposed == false)
                {
                    // Must be set before the first ExecuteUploadStep. The Idle step looks up the
                    // registration type and domain by this value, and OnDeviceDiscovered matches
                    // it case-insensitively against a discovered host name or IP address.
                    m_hostOrIpAddress = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the TCP port to connect to.
        /// </summary>
        public Int32 Port
        {
            get
            {
                if (Disposed == false)
                {
                    return m_port;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (Disposed == false)
                {
                    // Set by the caller before the upload, and possibly again during it by Connect
                    // and OnDeviceDiscovered when the device is found on another port. It is
                    // narrowed to UInt16 at every connect.
                    m_port = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the local IP address to use if there are more network adapters or interfaces available.
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get
            {
                if (Disposed == false)
                {
                    return m_localIPAddress;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (Disposed == false)
                {
                    m_localIPAddress = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the communication to the DSS must be secure.
        /// </summary>
        public Boolean Secure
        {
            get
            {
                if (Disposed == false)
                {
                    return m_secure;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            set
            {
                if (Disposed == false)
                {
                    // Passed to both protocol stacks at connect time. OnDeviceDiscovered also uses
                    // it to map a discovered port of 9470 to 9471.
                    m_secure = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets or sets the component type to upload software to.
        /// </summary>
        public abstract OcpComponent ComponentType { get; set; }

        #endregion
        /// <summary>
        /// Optional. When it is null, no registration type is looked up and no discovery events
        /// arrive, so Connect fails the upload on the unknown registration type.
        /// </summary>
        private IFirmwareUploadManager m_firmwareUploadManager;
        /// <summary>
        /// Does not check Disposed. Call it before the first step: Idle subscribes to the manager
        /// held at that moment, while Finished and Dispose unsubscribe from whatever manager is
        /// held by then.
        /// </summary>
        public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
        {
            m_firmwareUploadManager = firmwareUploadManager;
        }

        /// <summary>
        /// Does nothing. The target comes through the properties, the image through SetData and the
        /// optional manager through SetFirmwareUploadManager, all before the first
        /// ExecuteUploadStep.
        /// </summary>
        public DSSUploader()
        {
        }

        /// <summary>
        /// Stores the image and its whole-image CRC for the upload. Null or empty data is accepted
        /// here and fails the upload later in CheckParameters.
        /// </summary>
        public void SetData(Byte[] data, Int32 crc)
        {
            if (Disposed == false)
            {
                m_data = data;
                m_crc = (UInt32)crc;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// Triggers the next upload step.
        /// Can be used to do some intermediate tasks or update the user intreface.
        /// </summary>
        /// <returns>True if there are more steps to perform, otherwise false.</returns>
        public Boolean ExecuteUploadStep()
        {
            if (Disposed == false)
            {
                Boolean bMoreStepsToPerform = true;

                // Exactly one case runs per call. Several handlers sleep inside the call (500 ms
                // or 3 s) while waiting on the device, and the network calls block, so a single
                // call can take seconds. Every case but Finished returns true, including calls
                // that only waited.
                switch (m_uploadState)
                {
                    case UploadState.Idle:
                        {
                            // The controllers are shared singletons whose ConnectionLost events
                            // fire for every session, so the handlers compare session IDs.
                            // Removing the handlers later with new delegates works because
                            // delegates to the same method on the same instance compare equal.
                            OcpCommandHandlerController.Instance.ConnectionLost += new EventHandler<Ixdalin.CAP.OCP.ConnectionLostEventArgs>(OnOcpConnectionLost);
                            OcaCommandHandlerController.Instance.ConnectionLost += new EventHandler<Oca.Ocf.ConnectionLostEventArgs>(OnOcaConnectionLost);

                            m_waitForReconfirmSent = 0;

                            if (m_firmwareUploadManager != null)
                            {
                                // The registration type picks OCP or OCA for every later step, and
                                // the domain name is needed to look up the service browser when
                                // connecting.
                                m_registrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
                                m_domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);
                                m_firmwareUploadManager.DeviceDiscovered += new EventHandler<DiscoveredDeviceEventArgs>(OnDeviceDiscovered);
                                OcfHostInterface.LogInfo("Device Resgistration type is  ----- {0}", m_registrationType);
                            }

                            // Idle runs only once. From here on, the steps follow the transitions
                            // each handler sets.
                            m_uploadState = UploadState.CheckParameters;
                        }
                        break;

                    case UploadState.CheckParameters:
                        CheckParameters();
                        break;

                    case UploadState.Connecting:
                        Connect();
                        break;

                    case UploadState.Starting:
                        Start();
                        break;

                    case UploadState.WaitingForReconnect:
                        WaitForReconnect();
                        break;

                    case UploadState.StartComponentUpdate:
                        StartingComponentUpdate();
                        break;

                    case UploadState.WaitingForStateUpdating:
                        WaitForStateUpdating();
                        break;

                    case UploadState.SendingData:
                        SendData();
                        break;

                    case UploadState.VerifyingData:
                        VerifyData();
                        break;
                    case UploadState.WaitForStateOperational:
                        WaitforOperational();
                        break;

                    case UploadState.WaitForStatusReceived:
                        WaitForStatusReceived();
                        break;

                    case UploadState.Ending:
                        End();
                        break;

                    case UploadState.Finished:
                        // Handlers are detached before Finish, so no discovery or connection-lost
                        // event can alter fields after the result is reported. A call made after
                        // the method has returned false lands here again and raises the final
                        // status a second time.
                        OcpCommandHandlerController.Instance.ConnectionLost -= new EventHandler<Ixdalin.CAP.OCP.ConnectionLostEventArgs>(OnOcpConnectionLost);
                        OcaCommandHandlerController.Instance.ConnectionLost -= new EventHandler<Oca.Ocf.ConnectionLostEventArgs>(OnOcaConnectionLost);
                        if (m_firmwareUploadManager != null)
                        {
                            m_firmwareUploadManager.DeviceDiscovered -= new EventHandler<DiscoveredDeviceEventArgs>(OnDeviceDiscovered);
                        }

                        Finish();
                        bMoreStepsToPerform = false;
                        break;
                }

                return bMoreStepsToPerform;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// Detaches the event handlers and disposes the proxies that are still held. Open sessions
        /// are closed in End, not here.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            // The try/finally makes base.Dispose run even if disposing one of the proxies throws.
            try
            {
                if (Disposed == false)
                {
                    // Proxies are disposed only when called through Dispose. On the finalizer path
                    // they are not touched, and only the references are dropped below.
                    if (disposing)
                    {
                        OcpCommandHandlerController.Instance.ConnectionLost -= new EventHandler<Ixdalin.CAP.OCP.ConnectionLostEventArgs>(OnOcpConnectionLost);
                        OcaCommandHandlerController.Instance.ConnectionLost -= new EventHandler<Oca.Ocf.ConnectionLostEventArgs>(OnOcaConnectionLost);
                        if (m_firmwareUploadManager != null)
                        {
                            m_firmwareUploadManager.DeviceDiscovered -= new EventHandler<DiscoveredDeviceEventArgs>(OnDeviceDiscovered);
                        }

                        if (m_ocpFirmwareManagerProxy != null)
                        {
                            m_ocpFirmwareManagerProxy.Dispose();
                        }

                        if (m_ocaDeviceManagerProxy != null)
                        {
                            m_ocaDeviceManagerProxy.Dispose();
                        }

                        if (m_ocaFirmwareManagerProxy != null)
                        {
                            m_ocaFirmwareManagerProxy.Dispose();
                        }
                    }

                    m_ocpFirmwareManagerProxy = null;
                    m_ocaDeviceManagerProxy = null;
                    m_ocaFirmwareManagerProxy = null;
                }
            }
            finally
            {
                // Call base class implementation.
                base.Dispose(disposing);
            }
        }

        protected Boolean StartedUpInBootloader { get { return m_bStartedUpInBootloader; } }
        #region Upload steps
        private void CheckParameters()
        {
            // The only check is that there is image data. Host, port and registration type are
            // tested only when Connect uses them.
            Boolean bParametersOk = true;

            if ((m_data == null) || (m_data.Length == 0))
            {
                OcfHostInterface.LogWarning("No data to be sent to {0}:{1} for component {2}", HostOrIpAddress, Port, ComponentType);
                bParametersOk = false;
            }

            if (bParametersOk)
            {
                // Uploading is reported before any connection exists, and Start may report it
                // again.
                NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                m_uploadState = UploadState.Connecting;
            }
            else
            {
                m_bFailed = true;
                // Goes straight to Finished, skipping End, because no session has been opened yet.
                m_uploadState = UploadState.Finished;
            }
        }

        private void Connect()
        {
            {
                // The window starts on the first Connect call and is never reset, so every retry
                // shares one 120 s window. A failed attempt leaves the state at Connecting and
                // returns without sleeping, so the next call retries immediately.
                if (DateTime.MinValue == m_startInitialConnectTime)
                {
                    m_startInitialConnectTime = DateTime.Now;
                }

                DateTime dt = DateTime.Now;

                if ((dt - m_startInitialConnectTime).TotalMilliseconds <= INITIAL_CONNECT_TIME_OUT)
                {
                    OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}", Secure ? " secure" : "n insecure", HostOrIpAddress, Port);

                    if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                         "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                    {
                        IServiceBrowser ocpServiceBrowser = null;
                        m_ocpSessionID = SessionID.INVALID;

                        if (m_firmwareUploadManager != null)
                        {
                            ocpServiceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as IServiceBrowser;
                        }

                        // On failure this returns SessionID.INVALID, which leaves the state
                        // unchanged for another try.
                        m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (UInt16)Port, Secure, false, ocpServiceBrowser);

                        if (SessionID.INVALID != m_ocpSessionID)
                        {
                            OcfHostInterface.LogInfo("Connected to {0}:{1} with session ID {2}", HostOrIpAddress, Port, m_ocpSessionID);
                            m_uploadState = UploadState.Starting;
                        }
                    }

                    else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                    {
                        m_ocaSessionID = OcaSessionID.Invalid;
                        OmneoServiceBrowser ocp1ServiceBrowser = null;
                        // The host interface's default PSK identity is used unless a manager
                        // supplies its own.
                        String localPskIdentity = OmneoHostInterface.DefaultPskIdentity;

                        if (m_firmwareUploadManager != null)
                        {
                            ocp1ServiceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as OmneoServiceBrowser;
                            localPskIdentity = m_firmwareUploadManager.PskIdentity;
                        }
                        else
                        {
                            OcfHostInterface.LogWarning("Firmware manager == NULL");
                        }

                        // HostOrIpAddress fills two of the parameters, alongside the port, TCP,
                        // the browser, the secure flag and the PSK identity.
                        Oca.Ocf.OcaConnectParameters connectParameters = new Oca.Ocp1.Ocp1ConnectParameters(new OcaString(HostOrIpAddress), new OcaUint16((UInt16)Port), Oca.HostInterface.Interfaces.SocketNetworkProtocolType.Tcp, ocp1ServiceBrowser, new OcaString(HostOrIpAddress), new OcaBoolean(Secure), new OcaString(localPskIdentity));

                        m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, connectParameters);

                        if (OcaSessionID.Invalid != m_ocaSessionID)
                        {
                            OcfHostInterface.LogInfo("Connected to {0}:{1} secure {2} (session = {3})", HostOrIpAddress, Port, Secure, m_ocaSessionID);
                            m_uploadState = UploadState.Starting;
                        }
                        else if (m_firmwareUploadManager != null)
                        {
                            // After a failed OCA connect, the manager's current port for this host
                            // is adopted, so the next retry goes to it. For example, if Port is
                            // 5000 and the manager reports 5001, the next attempt uses 5001.
                            UInt16 newport = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);
                            if (newport != Port)
                            {
                                OcfHostInterface.LogInfo("Device {0} detected a port change from port {1} to port {2}", HostOrIpAddress, Port, newport);
                                Port = newport;
                            }
                        }
                    }
                    else
                    {
                        // An unknown or missing registration type fails at once and goes to
                        // Finished, since no session exists to close.
                        m_bFailed = true;
                        m_uploadState = UploadState.Finished;
                        OcfHostInterface.LogError("Unknown registration type {0} during Connect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                    }
                }
                else
                {
                    // Reached on the first call after the 120 s window has passed, whichever
                    // protocol was being tried.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Could not connect to upload {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
            }
        }

        private void Start()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // These asserts, checked only in debug builds, record that Start runs once per
                // upload, on a fresh connection, before any packet has been sent.
                Debug.Assert(m_ocpFirmwareManagerProxy == null);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);
                Debug.Assert(m_packetNumber == 0);
                Debug.Assert(m_bytesSent == 0);

                m_ocpFirmwareManagerProxy = new DSSFirmwareManagerProxy(m_ocpSessionID);

                // The returned device mode decides whether a reconnect is needed before the
                // component update.
                DSSFirmwareManagerProxy.DSS_DEVICE_MODE dssMode = m_ocpFirmwareManagerProxy.StartDSSImageUpdate();

                if (DSSFirmwareManagerProxy.DSS_DEVICE_MODE.DSS_APPLICATION_MODE == dssMode)
                {
                    // In application mode the OCP proxy is dropped, and WaitForReconnect creates a
                    // new session and proxy before the component update starts. The old session ID
                    // stays in m_ocpSessionID until a reconnect attempt overwrites it or a
                    // connection-lost event clears it.
                    m_ocpFirmwareManagerProxy.Dispose();
                    m_ocpFirmwareManagerProxy = null;
                    OcfHostInterface.LogInfo("Waiting for reconnect");

                    m_uploadState = UploadState.WaitingForReconnect;
                }
                else if (DSSFirmwareManagerProxy.DSS_DEVICE_MODE.DSS_BOOTLOADER_MODE == dssMode)
                {
                    OcfHostInterface.LogInfo("Device already in bootloader mode, continue uploading");
                    m_uploadState = UploadState.StartComponentUpdate;
                    NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                    // Cleared in every branch that continues, so StartedUpInBootloader is never
                    // true.
                    m_bStartedUpInBootloader = false;
                }
                else
                {
                    // Any other mode fails the upload through Ending, so End still closes the open
                    // session.
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed Device mode {3}", ComponentType, HostOrIpAddress, Port, dssMode);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocaFirmwareManagerProxy == null);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);
                Debug.Assert(m_packetNumber == 0);
                Debug.Assert(m_bytesSent == 0);
                m_ocaFirmwareManagerProxy = new DSSOCAFirmwareManagerProxy(m_ocaSessionID);

                // Unlike OCP, both application and bootloader mode continue on the same OCA
                // session without a reconnect.
                DSSDeviceMode dssMode = m_ocaFirmwareManagerProxy.StartDSSImageUpdate();

                if (DSSDeviceMode.DSS_APPLICATION_MODE == dssMode)
                {
                    OcfHostInterface.LogInfo("Device is in application mode, continue uploading");
                    m_bStartedUpInBootloader = false;
                    m_uploadState = UploadState.StartComponentUpdate;
                    NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                }
                else if (DSSDeviceMode.DSS_BOOTLOADER_MODE == dssMode)
                {
                    OcfHostInterface.LogInfo("Device already in bootloader mode, continue uploading");
                    m_uploadState = UploadState.StartComponentUpdate;
                    NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                    m_bStartedUpInBootloader = false;
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed Device mode {3}", ComponentType, HostOrIpAddress, Port, dssMode);
                }
            }
            else
            {
                // An unknown type goes straight to Finished, and End is skipped.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed", ComponentType, HostOrIpAddress, Port);

            }
        }

        /// <summary>
        /// Sleeps in 500 ms steps until WAIT_RECONNECT_TIME_OUT has passed, and only then tries to
        /// connect. A failed OCP reconnect retries on every later step, and the upload fails once
        /// INITIAL_CONNECT_TIME_OUT more has passed without the device coming back.
        /// </summary>
        private void WaitForReconnect()
        {
            if (DateTime.MinValue == m_startWaitReconnectTime)
            {
                m_startWaitReconnectTime = DateTime.Now;
            }

            DateTime dt = DateTime.Now;
            Double dWaitingTime = (dt - m_startWaitReconnectTime).TotalMilliseconds;

            // Example: for a wait entered at t = 0, the step only sleeps until 40 s, tries to
            // reconnect from 40 s on, and fails on the first call after 160 s. The failure test
            // comes first, so it wins once both limits have passed.
            if (dWaitingTime > WAIT_RECONNECT_TIME_OUT + INITIAL_CONNECT_TIME_OUT)
            {
                m_bFailed = true;
                m_uploadState = UploadState.Ending;
                OcfHostInterface.LogError("Could not reconnect to upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);
            }
            else if (dWaitingTime > WAIT_RECONNECT_TIME_OUT)
            {
                if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                    "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {
                    IServiceBrowser ocpServiceBrowser = null;

                    if (m_firmwareUploadManager != null)
                    {
                        ocpServiceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as IServiceBrowser;
                    }

                    // A new session is requested on each call. On failure the state stays
                    // WaitingForReconnect, and the call returns without sleeping.
                    m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (UInt16)Port, Secure, false, ocpServiceBrowser);
                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        m_ocpFirmwareManagerProxy = new DSSFirmwareManagerProxy(m_ocpSessionID);
                        OcfHostInterface.LogInfo("Re-Connected to {0}:{1}", HostOrIpAddress, Port);
                        // Goes straight to StartComponentUpdate. Start is not repeated, so
                        // StartDSSImageUpdate is sent only on the first connection.
                        m_uploadState = UploadState.StartComponentUpdate;
                    }
                }
                else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {
                    // The OCA types only log and sleep here. The step stays in this state until
                    // OnDeviceDiscovered changes m_registrationType to an OCP type, or the
                    // reconnect window above runs out.
                    OcfHostInterface.LogInfo("Wait for the registration type to change to bootloader (current {0}) during WaitForReconnect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                    Thread.Sleep(500); //  Wait for half a second
                }
                else
                {
                    // An unknown type fails without calling End.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Unexpected registration type {0} during WaitForReconnect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                }
            }
            else
            {
                Thread.Sleep(500); //  Wait for half a second
            }
        }

        private void StartingComponentUpdate()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocpFirmwareManagerProxy != null);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // The whole image length is announced before any data is sent.
                UInt32 imageSize = (UInt32)m_data.Length;

                OcpStatus ocpStatus = m_ocpFirmwareManagerProxy.BeginDSSComponentUpdate(ComponentType, imageSize);

                // A non-OK status leaves the state at StartComponentUpdate, so the command is sent
                // again on the next call. This method has no timeout of its own.
                if (OcpStatus.OCP_OK == ocpStatus)
                {
                    OcfHostInterface.LogInfo("BeginDSSComponentUpdate sent successfully for {0}  of  imageSize = {1}", ComponentType, imageSize);
                    m_uploadState = UploadState.WaitingForStateUpdating;
                }

            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocaFirmwareManagerProxy != null);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                UInt32 imageSize = (UInt32)m_data.Length;
                // ComponentType is cast to the OCA component enumeration, which maps by numeric
                // value.
                OcaStatus ocaStatus = m_ocaFirmwareManagerProxy.BeginDSSImageUpdate((OcaComponent)ComponentType, imageSize);

                if (OcaStatus.OK == ocaStatus)
                {
                    OcfHostInterface.LogInfo("BeginDSSComponentUpdate sent successfully for {0}  imageSize = {1}", ComponentType, imageSize);
                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
            }
            else
            {
                // An unknown type goes to Finished without calling End.
                OcfHostInterface.LogInfo("BeginDSSComponentUpdate sent failed for {0}", ComponentType);

                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Polls every 500 ms until the device reports Updating. The upload fails when it does not
        /// within WAIT_UPDATING_TIME_OUT.
        /// </summary>
        private void WaitForStateUpdating()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocpFirmwareManagerProxy != null);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // The timer is set once and never reset, because this state is entered only once
                // per upload.
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                DateTime dt = DateTime.Now;

                if ((dt - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
                {
                    DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState dssState = m_ocpFirmwareManagerProxy.GetState();

                    if (DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState.STATUS_UPDATING == dssState)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);
                        // The device is ready for data. m_packetNumber is still 0, so the first
                        // packet will be number 1.
                        m_uploadState = UploadState.SendingData;

                    }
                    else
                    {
                        Thread.Sleep(500); //  Wait for half a second
                    }
                }
                else
                {
                    OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, WAIT_UPDATING_TIME_OUT / 1000);
                    m_bFailed = true;
                    // Fails through Ending, so End closes the transfer and the session.
                    m_uploadState = UploadState.Ending;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocaFirmwareManagerProxy != null);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                DateTime dt = DateTime.Now;

                if ((dt - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
                {
                    DSSOCAFirmwareManagerState dssState = m_ocaFirmwareManagerProxy.GetState();

                    if (DSSOCAFirmwareManagerState.Updating == dssState)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);
                        m_uploadState = UploadState.SendingData;

                    }
                    else
                    {
                        Thread.Sleep(500); //  Wait for half a second
                    }
                }
                else
                {
                    OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, WAIT_UPDATING_TIME_OUT / 1000);
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else
            {
                OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, WAIT_UPDATING_TIME_OUT / 1000);
                m_bFailed = true;
                // An unknown type goes to Finished without calling End.
                m_uploadState = UploadState.Finished;
            }
        }

        private void SendData()
        {
            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocpFirmwareManagerProxy != null);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // If the session has been lost, nothing is sent and the upload fails.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
                {
                    // This is the remaining byte count, capped at the packet size. Example: a
                    // 2500-byte image with 2048 bytes sent gives 452, which is below 1024, so the
                    // last packet carries 452 bytes.
                    m_bytesToSend = (UInt32)(m_data.Length - m_bytesSent);

                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    Byte[] bytesToSend = new Byte[m_bytesToSend];

                    // Copies the packet out of the image starting at the offset already
                    // acknowledged. m_bytesSent is not advanced here, only after the device
                    // confirms receipt.
                    Array.Copy(m_data, m_bytesSent, bytesToSend, 0, m_bytesToSend);

                    // Incremented before sending, so packet numbers run 1, 2, 3 and so on.
                    m_packetNumber++;

                    // A false result fails the upload. A true result moves on to
                    // WaitForStatusReceived, which waits for the device to confirm the packet.
                    Boolean bSentASync = m_ocpFirmwareManagerProxy.AddDSSImageData(m_packetNumber, bytesToSend);

                    if (false == bSentASync)
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchrously send out packet {0} for {1} to {2}:{3}", m_packetNumber, ComponentType, HostOrIpAddress, Port);
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                    else
                    {
                        m_uploadState = UploadState.WaitForStatusReceived;
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Connection lost while sending {0} to {1}:{2}", ComponentType, HostOrIpAddress, Port);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocaFirmwareManagerProxy != null);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                // Chunks the data the same way as the OCP branch. The OCA proxy returns a status,
                // and the bytes are wrapped in an OcaBlob.
                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID))
                {
                    m_bytesToSend = (UInt32)(m_data.Length - m_bytesSent);

                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    Byte[] bytesToSend = new Byte[m_bytesToSend];

                    Array.Copy(m_data, m_bytesSent, bytesToSend, 0, m_bytesToSend);

                    m_packetNumber++;

                    OcaStatus ocaStatus = m_ocaFirmwareManagerProxy.AddDSSImageData(m_packetNumber, new OcaBlob(bytesToSend));

                    if (OcaStatus.OK != ocaStatus)
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchronously send out packet {0} for {1} to {2}:{3} status {4}", m_packetNumber, ComponentType, HostOrIpAddress, Port, ocaStatus);
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                    else
                    {
                        m_uploadState = UploadState.WaitForStatusReceived;
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Connection lost while sending {0} to {1}:{2}", ComponentType, HostOrIpAddress, Port);
                }
            }
            else
            {
                // An unrecognized registration type also fails here, but through Ending.
                m_bFailed = true;
                m_uploadState = UploadState.Ending;
                OcfHostInterface.LogError("Time out sending packet {0} for {1} to {2}:{3}", m_packetNumber, ComponentType, HostOrIpAddress, Port);
                m_startAddImageDataCommandTime = DateTime.MinValue;
            }
        }

        private void WaitForStatusReceived()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // The timer starts on the first poll for each packet and is reset only when moving
                // on to the next packet.
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime dt = DateTime.Now;

                // Fails when the session is no longer valid, for example after
                // OnOcpConnectionLost, or when 20 s passed without a received status. Both
                // failures go to Ending.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID) && ((dt - m_startWaitReceivedTime).TotalMilliseconds <= WAIT_RECEIVED_TIME_OUT))
                {
                    DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState dssState = m_ocpFirmwareManagerProxy.GetState();

                    if (DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState.STATUS_RECEIVED == dssState)
                    {
                        // Only now is the packet counted as delivered.
                        m_bytesSent += (Int32)m_bytesToSend;

                        // Maps the bytes sent onto 0..80. For example, 512 of 1024 bytes gives 40.
                        NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));
                        
                        // Exact equality is enough because no packet is larger than the remaining
                        // byte count, so m_bytesSent lands exactly on the length.
                        if (m_bytesSent == m_data.Length)
                        {

                            m_uploadState = UploadState.VerifyingData;
                        }
                        else
                        {
                            m_uploadState = UploadState.SendingData;
                            // Clearing the timer gives the next packet its own 20 s window.
                            m_startWaitReceivedTime = DateTime.MinValue;
                        }
                    }
                    else
                    {
                        Thread.Sleep(500); //  Wait for half a second
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Failed to receive ack for packet {0} ", m_packetNumber);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime dt = DateTime.Now;

                // Makes the same checks as the OCP branch. When the state is not yet Received,
                // this branch returns without sleeping, so the next call polls again at once.
                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID) && ((dt - m_startWaitReceivedTime).TotalMilliseconds <= WAIT_RECEIVED_TIME_OUT))
                {
                    DSSOCAFirmwareManagerState dssState = m_ocaFirmwareManagerProxy.GetState();

                    if (DSSOCAFirmwareManagerState.Received == dssState)
                    {
                        m_bytesSent += (Int32)m_bytesToSend;

                        NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));

                        if (m_bytesSent == m_data.Length)
                        {
                            OcfHostInterface.LogInfo("Changing state to Verify total bytes sent = {0}  Total Packets ={1}", m_bytesSent, m_packetNumber);
                            m_uploadState = UploadState.VerifyingData;
                        }
                        else
                        {
                            m_uploadState = UploadState.SendingData;
                            m_startWaitReceivedTime = DateTime.MinValue;
                        }
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Failed to receive ack for packet {0} moving to state Ending ", m_packetNumber);
                }
            }
        }


        /// <summary>
        /// Sends the expected CRC of the whole image. The device compares it. A mismatch or any
        /// non-OK status fails the upload, and End still closes the transfer and the session.
        /// </summary>
        private void VerifyData()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocpFirmwareManagerProxy != null);
                // In debug builds only, asserts that every byte was acknowledged before the CRC is
                // checked.
                Debug.Assert(m_bytesSent == m_data.Length);

                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

                // The CRC goes out as the unsigned value stored by SetData.
                OcpStatus ocpStatus = m_ocpFirmwareManagerProxy.VerifyDSSImage(m_crc);

                if (OcpStatus.OCP_OK != ocpStatus)
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}", ComponentType, ComponentType, HostOrIpAddress, Port, ocpStatus);
                }
                else
                {
                    m_uploadState = UploadState.WaitForStateOperational;
                    OcfHostInterface.LogInfo("Changing State to Operational ");
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(m_ocaFirmwareManagerProxy != null);
                Debug.Assert(m_bytesSent == m_data.Length);

                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);

                // For OCA, the CRC is wrapped in OcaUint32 and OmneoCrc before sending.
                OmneoCrc omCrc = new OmneoCrc(new OcaUint32(m_crc));
                OcaStatus ocaStatus = m_ocaFirmwareManagerProxy.VerifyDSSImage(omCrc);

                if (OcaStatus.OK != ocaStatus)
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}", ComponentType, ComponentType, HostOrIpAddress, Port, ocaStatus);
                }
                else
                {
                    m_uploadState = UploadState.WaitForStateOperational;
                }
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                // An unknown type goes to Finished without calling End.
                m_uploadState = UploadState.Finished;
            }
        }

        private void WaitforOperational()
        {
            // dt is read before the timer may be set, so on the first call the elapsed time is
            // zero or slightly negative and the check passes.
            DateTime dt = DateTime.Now;

            if (DateTime.MinValue == m_startOperationalTime)
            {
                m_startOperationalTime = DateTime.Now;
            }

            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                if ((dt - m_startOperationalTime).TotalMilliseconds <= WAIT_OPERATIONAL_TIME_OUT)
                {
                    // If a connection-lost event cleared the session, this call does nothing and
                    // does not sleep. No reconnect is attempted here, so the step repeats until
                    // the 300 s window runs out and the upload fails.
                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        // A new proxy is created on every poll and the previous one is disposed.
                        m_ocpFirmwareManagerProxy?.Dispose();
                        m_ocpFirmwareManagerProxy = new DSSFirmwareManagerProxy(m_ocpSessionID);
                        DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState dssState = m_ocpFirmwareManagerProxy.GetState();
                        if (DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState.STATUS_OPERATIONAL == dssState)
                        {
                            // The device is operational again, so End can close the transfer and
                            // the session.
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            Thread.Sleep(3000); //  Wait for 3s: About 5s required for resetting Mx1605
                        }
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Device did not start properly {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Follows the same rules as the OCP branch, using the OCA session and proxy.
                if ((dt - m_startOperationalTime).TotalMilliseconds <= WAIT_OPERATIONAL_TIME_OUT)
                {
                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        m_ocaFirmwareManagerProxy?.Dispose();
                        m_ocaFirmwareManagerProxy = new DSSOCAFirmwareManagerProxy(m_ocaSessionID);
                        DSSOCAFirmwareManagerState dssState = m_ocaFirmwareManagerProxy.GetState();
                        if (DSSOCAFirmwareManagerState.Operational == dssState)
                        {
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            Thread.Sleep(3000); //  Wait for 3s: About 5s required for resetting Mx1605
                        }
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Device did not start properly {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);
                }
            }
        }
        /// <summary>
        /// Closes the image transfer and the session for the active protocol. It runs after success
        /// and after any failure once a session was opened. For an unknown type it only moves to
        /// Finished.
        /// </summary>
        private void End()
        {
            // Only the branch for the current registration type runs, so a proxy held for the
            // other protocol is left for Dispose.
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {

                if (null != m_ocpFirmwareManagerProxy)
                {
                    // EndDSSImageData is sent before the proxy is disposed and before the session
                    // is closed, so it goes out on the still-open session.
                    m_ocpFirmwareManagerProxy.EndDSSImageData();
                    m_ocpFirmwareManagerProxy.Dispose();
                    m_ocpFirmwareManagerProxy = null;
                }

                // Marking the ID invalid after disconnecting keeps the connection-lost handler
                // from matching this session again and keeps this branch from disconnecting twice.
                if (SessionID.INVALID != m_ocpSessionID)
                {
                    OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                    m_ocpSessionID = SessionID.INVALID;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                       FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {

                if (null != m_ocaFirmwareManagerProxy)
                {
                    m_ocaFirmwareManagerProxy.EndDSSImageData();
                    m_ocaFirmwareManagerProxy.Dispose();
                    m_ocaFirmwareManagerProxy = null;
                }

                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                    m_ocaSessionID = OcaSessionID.Invalid;
                }
            }
            // Reached whichever branch ran, including none.
            m_uploadState = UploadState.Finished;
        }


        private void Finish()
        {
            Boolean bNotifyAgain = false;

            // m_bFailed alone decides the reported result. Progress goes to 100 only on success,
            // and on failure it stays where the packet phase stopped.
            if (m_bFailed)
            {
                NotifyUploadStatus(FirmwareUploadStatus.Failed);
            }
            else
            {
                NotifyUploadStatus(FirmwareUploadStatus.Updated);

                NotifyUploadProgress(100.0);
            }

            if (ComponentType == OcpComponent.APPLICATION_DSP)
            {
                bNotifyAgain = true;
            }
  
            m_bStartedUpInBootloader = false;

            // The status is reported a second time only for APPLICATION_DSP when its numeric value
            // is that of the DSS client component.
            if (bNotifyAgain && ((Int32)ComponentType == (Int32)ExtendedOcpComponent.DSSClient))
            {
                if (m_bFailed)
                {
                    NotifyUploadStatus(FirmwareUploadStatus.Failed);
                }
                else
                {
                    NotifyUploadStatus(FirmwareUploadStatus.Updated);
                }
            }
        }

        #endregion

        #region Event handling

        private void NotifyUploadStatus(FirmwareUploadStatus status)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null reference. Handlers run synchronously on the thread
            // that called ExecuteUploadStep.
            EventHandler<UploadEventArgs> ev = UploadStatus;

            if (ev != null)
            {
                ev(this, new UploadEventArgs(ComponentType, HostOrIpAddress, Port, status));
            }
        }

        private void NotifyUploadProgress(Double progress)
        {
            // Uses the same local-copy pattern as NotifyUploadStatus.
            EventHandler<ProgressEventArgs> ev = UploadProgress;

            if (ev != null)
            {
                ev(this, new ProgressEventArgs(ComponentType, HostOrIpAddress, Port, progress));
            }
        }

        private void OnDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
        {
            // Events are ignored once disposed, because writing Port through its property would
            // throw.
            if (Disposed == false)
            {
                // Only additions are handled, and removals do not affect the upload.
                if (e.Added)
                {
                    // The configured host is compared with both the discovered host name and its
                    // IP address, ignoring case, so either form of HostOrIpAddress matches.
                    if (e.HostName.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase) || e.HostIpAddress.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase))
                    {
                        UInt16 discoveredPort = e.Port;

                        // With Secure set, a discovered port of 9470 is replaced by 9471 before
                        // comparing. For example, an event with port 9470 on a secure upload whose
                        // Port is already 9471 changes nothing.
                        if (9470 == discoveredPort && m_secure)
                        {
                            discoveredPort = 9471;
                        }

                        if (discoveredPort != Port)
                        {
                            OcfHostInterface.LogInfo("Port changed for {0} ({1}) from {2} to {3}", e.HostIpAddress, HostOrIpAddress, Port, discoveredPort);
                            Port = discoveredPort;
                        }

                        if (m_registrationType != e.RegistrationType)
                        {
                            OcfHostInterface.LogInfo("Registration type changed from {0} to {1} for {2} ({3}) {4}:{5}", m_registrationType, e.RegistrationType, e.HostIpAddress, HostOrIpAddress, e.HostName, e.Port);
                            // The change applies from the next step on, and can move the upload
                            // from one protocol's branches to the other's while any session of the
                            // previous protocol stays as it is.
                            m_registrationType = e.RegistrationType;
                        }
                    }
                }
            }
        }

        private void OnOcaConnectionLost(object sender, Oca.Ocf.ConnectionLostEventArgs e)
        {
            // Events for other sessions on the same singleton controller are ignored.
            if (m_ocaSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCA connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);

                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID); // In case no reconnect event is raised, close invalid session

                // With the ID invalid, WaitforOperational stops polling and End skips the
                // disconnect. SendData and WaitForStatusReceived instead ask the controller
                // whether the ID is still valid.
                m_ocaSessionID = OcaSessionID.Invalid;
            }
        }
        private void OnOcpConnectionLost(object sender, Ixdalin.CAP.OCP.ConnectionLostEventArgs e)
        {
            // Works like OnOcaConnectionLost, for the OCP session.
            if (m_ocpSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCP connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocpSessionID);

                OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID); // In case no reconnect event is raised, close invalid session

                m_ocpSessionID = SessionID.INVALID;
            }
        }
        #endregion
        #region Upload states

        /// <summary>
        /// Steps in the order a successful upload passes through them, with SendingData and
        /// WaitForStatusReceived alternating once per packet. After connecting, a failure on a
        /// recognized registration type goes to Ending so End can close the session. An
        /// unrecognized type goes straight to Finished in every step except SendData, which also
        /// uses Ending.
        /// </summary>
        private enum UploadState
        {
            /// <summary>
            /// Subscribes the event handlers and reads the registration type, then moves on.
            /// </summary>
            Idle,
            CheckParameters,
            Connecting,
            Starting,
            /// <summary>
            /// Entered only from the OCP branch of Start, when the device reports application mode.
            /// </summary>
            WaitingForReconnect,
            StartComponentUpdate,
            WaitingForStateUpdating,
            SendingData,
            WaitForStatusReceived,
            VerifyingData,
            WaitForStateOperational,
            /// <summary>
            /// Leads to Finished within the same call, since End sets it in every case.
            /// </summary>
            Ending,
            Finished,
        }

        #endregion
    }
}
