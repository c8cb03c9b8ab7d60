using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Ixdalin.CAP.OCP;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.Omneo.DataTypes;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp;
using Ixdalin.Omneo.Helpers;
using Ixdalin.Omneo.HostInterface.Interfaces;
using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    /// <summary>
    /// A component upload interface for those of OKP devices
    /// </summary>
    public abstract class OKPUploader : Ixdalin.Omneo.Helpers.BaseClass, IFirmwareImageUploader, IFirmwareUploadManagerUser
    {
        #region Constants

        /// <summary>
        /// The name of the file in the log file
        /// </summary>
        private const string OBJECT_NAME = "OKPUploader";

        /// <summary>
        /// The max number of bytes that can be sent in one packet
        /// </summary>
        private const uint MAX_NUMBER_OF_BYTES_PER_PACKET = 1024;

        /// <summary>
        /// The part of the progress that is reported for sending data to the device
        /// </summary>
        private const double DATA_TRANSPORT_PROGRESS_PART = 80;

        /// <summary>
        /// Time out for the initial connect
        /// </summary>
        private const int INITIAL_CONNECT_TIME_OUT = 120000;
        // 2 minutes

        /// <summary>
        /// Time out for reconnect
        /// </summary>
        private const int WAIT_RECONNECT_TIME_OUT = 40000;
        // 40 seconds

        /// <summary>
        /// Time out for waiting for the updating state
        /// </summary>
        private const int WAIT_UPDATING_TIME_OUT = 10000;
        // 10 seconds

        /// <summary>
        /// Time out for waiting for the received status
        /// </summary>
        private const int WAIT_RECEIVED_TIME_OUT = 20000;
        // 20 seconds

        /// <summary>
        /// Time out for adding image data
        /// </summary>
        private const int ADD_DATA_TIME_OUT = 600000;
        // 10 minutes

        /// <summary>
        /// Time out for waiting for the state to go to operational
        /// </summary>
        private const int WAIT_OPERATIONAL_TIME_OUT = 60000;
        // 1 minute

        private enum UploadState
        {
            /// <summary>
            /// On a full success the states run in the order listed, with two departures: Starting
            /// goes straight to StartComponentUpdate when the device is already in its bootloader,
            /// and SendingData and WaitForStatusReceived alternate once per packet until every byte
            /// is acknowledged. Most failures jump to Ending, or straight to Finished when the
            /// handler does not close a session; a failed verification still passes through
            /// WaitForStateOperational.
            /// </summary>
            Idle,
            CheckParameters,
            Connecting,
            Starting,
            WaitingForReconnect,
            StartComponentUpdate,
            WaitingForStateUpdating,
            SendingData,
            WaitForStatusReceived,
            VerifyingData,
            WaitForStateOperational,
            Ending,
            Finished
        }

        /// <summary>
        /// Indicated whether the link should be made using IPv6
        /// </summary>
        private bool m_useIpV6;

        /// <summary>
        /// The host or IP address where the image should be uploaded
        /// </summary>
        private string m_hostOrIpAddress;

        /// <summary>
        /// The port on which the upload should take place
        /// </summary>
        private int m_port;

        /// <summary>
        /// The local IP address on which to open the communication 
        /// </summary>
        private IPAddress m_localIPAddress;

        /// <summary>
        /// Secure mode indication
        /// </summary>
        private bool m_secure;

        /// <summary>
        /// The data
        /// </summary>
        private byte[] m_data;

        /// <summary>
        /// The current crc
        /// </summary>
        private uint m_crc;

        /// <summary>
        /// The session ID
        /// </summary>
        private SessionID m_ocpSessionID;

        /// <summary>
        /// OCA counterpart of m_ocpSessionID; the registration type decides which of the two a run
        /// uses. End and OnOcaConnectionLost set it back to OcaSessionID.Invalid after
        /// disconnecting, and Dispose only disconnects it when it differs from that value.
        /// </summary>
        private OcaSessionID m_ocaSessionID;

        /// <summary>
        /// The firmware manager proxy
        /// </summary>
        private OKPFirmwareManagerProxy m_ocpFirmwareManagerProxy;

        /// <summary>
        /// Firmware manager proxy on the OCA session, created in Start and again on each poll of
        /// WaitforOperational; End and Dispose release it.
        /// </summary>
        private OKPOCAFirmwareManagerProxy m_ocaFirmwareManagerProxy;

        private OcaDeviceManagerProxy m_ocaDeviceManagerProxy;

        /// <summary>
        /// The registration type
        /// </summary>
        private string m_registrationType;

        /// <summary>
        /// The packet number
        /// </summary>
        private uint m_packetNumber;

        /// <summary>
        /// The number of bytes to send
        /// </summary>
        private uint m_bytesToSend;

        /// <summary>
        /// No of bytes sent
        /// </summary>
        private int m_bytesSent;

        /// <summary>
        /// Set by any step that gives up, including VerifyData, which sets it without leaving the
        /// normal path; Finish turns it into the Failed or Updated status.
        /// </summary>
        private bool m_bFailed;

        /// <summary>
        /// Set when Start finds the device already in bootloader mode, and cleared again in Finish.
        /// </summary>
        private bool m_bStartedUpInBootloader;

        private int m_waitForReconfirmSent = 0;

        // State handling
        private UploadState m_uploadState = UploadState.Idle;
        /// <summary>
        /// Each time stamp here is DateTime.MinValue until the state that uses it first runs and
        /// stores DateTime.Now; that state then compares the elapsed milliseconds with its time
        /// out. Of the windows the states measure, only the acknowledgement window is restarted,
        /// after each acknowledged packet, so the others cover all calls of their state in a run.
        /// </summary>
        private DateTime m_startInitialConnectTime = DateTime.MinValue;
        private DateTime m_startDisconnectTime = DateTime.MinValue;
        private DateTime m_startReconnectTime = DateTime.MinValue;
        private DateTime m_startWaitReconnectTime = DateTime.MinValue;
        private DateTime m_startWaitUpdatingTime = DateTime.MinValue;
        private DateTime m_startWaitReceivedTime = DateTime.MinValue;
        private DateTime m_startAddImageDataCommandTime = DateTime.MinValue;
        private DateTime m_startOperationalTime = DateTime.MinValue;
        /// <summary>
        /// Start of the fixed 3-second pause that the OCA branch of Start waits before asking the
        /// device to begin the image update.
        /// </summary>
        private DateTime m_DelayTime = DateTime.MinValue;

        /// <summary>
        /// Read from the manager in Idle and passed with m_registrationType to GetServiceBrowser on
        /// every connect attempt.
        /// </summary>
        private string m_domainName;

        /// <summary>
        /// Optional. When it is null at the first step no registration type is read and no
        /// discovery events arrive, so m_registrationType stays null and Connect ends the run on an
        /// unknown registration type.
        /// </summary>
        private IFirmwareUploadManager m_firmwareUploadManager;

        #endregion

        #region Properties overriden by derived classes

        /// <summary>
        /// Gets / sets component type
        /// </summary>
        public abstract OcpComponent ComponentType { get; set; }

        #endregion

        /// <summary>
        /// An event to be used by derived classes to indicate upload status change
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// An event to be used by derived classes to indicate upload progress
        /// </summary>
        public event EventHandler<ProgressEventArgs> UploadProgress;

        /// <summary>
        /// Gets the maximum number of concurrent uploads
        /// </summary>
        public int MaximumConcurrentUploads
        {
            // Reports Int32.MaxValue as the limit.
            get
            {
                // Like the other properties, SetData and ExecuteUploadStep, this throws
                // ObjectDisposedException once the object has been disposed;
                // SetFirmwareUploadManager is the only public method without that check.
                if (!Disposed)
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
        /// Gets / sets whether to use IPv6
        /// </summary>
        public bool UseIpV6
        {
            get
            {
                if (!Disposed)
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
                if (!Disposed)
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
        /// Gets / sets the host or IP address where the image should be uploaded
        /// </summary>
        public string HostOrIpAddress
        {
            get
            {
                if (!Disposed)
                {
                    return m_hostOrIpAddress;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // The host string is the key used to ask the manager for registration type, domain and
            // port, and it is matched, ignoring case, against the host names and addresses of
            // discovered devices.
            set
            {
                if (!Disposed)
                {
                    m_hostOrIpAddress = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets / sets the port on which the upload should take place
        /// </summary>
        public int Port
        {
            get
            {
                if (!Disposed)
                {
                    return m_port;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // Connect and OnDeviceDiscovered also rewrite the port while a run is going on. It is
            // cast to ushort for every connect, so values above 65535 would wrap.
            set
            {
                if (!Disposed)
                {
                    m_port = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Gets / sets the local IP address on which to open the communication 
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get
            {
                if (!Disposed)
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
                if (!Disposed)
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
        /// Gets or sets secure mode
        /// </summary>
        public bool Secure
        {
            get
            {
                if (!Disposed)
                {
                    return m_secure;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }

            // Secure is passed to both the OCP and the OCA connect calls, and it makes
            // OnDeviceDiscovered replace a reported port of 9470 with 9471.
            set
            {
                if (!Disposed)
                {
                    m_secure = value;
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
        }

        /// <summary>
        /// Must be called before the first ExecuteUploadStep, since Idle reads the registration
        /// type and domain from the manager and subscribes to its DeviceDiscovered event only then.
        /// </summary>
        public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
        {
            m_firmwareUploadManager = firmwareUploadManager;
        }

        /// <summary>
        /// Creates a new uploader
        /// </summary>
        public OKPUploader()
        {
        }

        /// <summary>
        /// Sets the data
        /// </summary>
        /// <param name="data">
        /// The data
        /// </param>
        /// <param name="crc">
        /// The crc
        /// </param>
        public void SetData(byte[] data, int crc)
        {
            // The array reference is stored as given; CheckParameters later rejects a null or
            // empty array, and SendData reads its length and chunks from it.
            if (!Disposed)
            {
                m_data = data;
                // In the default unchecked context a negative int keeps its bit pattern, for
                // example -1 becomes 4294967295, and that value is what VerifyData sends.
                m_crc = (uint)crc;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// Handle one upload step. This method should be called until the method returns false - indicating that it is done.
        /// </summary>
        /// <returns>Whether to be called again</returns>
        public bool ExecuteUploadStep()
        {
            if (!Disposed)
            {
                // Every state except Finished asks to be called again. Handlers that wait either
                // sleep or simply return, so the caller's loop decides how fast the device is
                // polled in the states that do not sleep.
                bool a_returnValue = true;
                // Exactly one handler runs per call, so a transition made during this call takes
                // effect on the next call.
                switch (m_uploadState)
                {
                    case UploadState.Idle:
                        // The connection-lost handlers and the discovery handler are subscribed
                        // here, at the start of the run, and the Finished state or Dispose removes
                        // them.
                        OcpCommandHandlerController.Instance.ConnectionLost += OnOcpConnectionLost;
                        OcaCommandHandlerController.Instance.ConnectionLost += OnOcaConnectionLost;
                        m_waitForReconfirmSent = 0;
                        // The registration type read here picks the OCP or OCA branch in the later
                        // handlers, and the DeviceDiscovered subscription lets OnDeviceDiscovered
                        // update it and the port while the run goes on.
                        if (null != m_firmwareUploadManager)
                        {
                            m_registrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);
                            m_domainName = m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress);
                            m_firmwareUploadManager.DeviceDiscovered += OnDeviceDiscovered;
                        }
                        // Idle does no network work; the data check happens on the next call.
                        m_uploadState = UploadState.CheckParameters;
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
                        // Unsubscribing before Finish means no connection-lost or discovery event
                        // changes the fields while the result is reported.
                        OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
                        OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
                        if (null != m_firmwareUploadManager)
                        {
                            m_firmwareUploadManager.DeviceDiscovered -= OnDeviceDiscovered;
                        }
                        Finish();
                        // The state stays Finished after false is returned, so any further call
                        // repeats this block, including the final status report.
                        a_returnValue = false;
                        break;
                }
                return a_returnValue;
            }
            else
            {
                throw new ObjectDisposedException(OBJECT_NAME);
            }
        }

        /// <summary>
        /// Release allocated resources
        /// </summary>
        /// <param name="disposing">
        /// Indicates from where the dispose is called. Managed and unmanaged resources can be disposed if disposing==true. Only unmanaged resources can be disposed if disposing==false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // The Disposed check makes a second Dispose do nothing here, and the finally block
            // runs the base Dispose even if a disconnect or a proxy Dispose throws.
            try
            {
                // Release managed resources
                if (!Disposed)
                {
                    // Only on explicit disposal are events unsubscribed, open sessions
                    // disconnected and proxies disposed; otherwise only the proxy references below
                    // are dropped.
                    if (disposing)
                    {
                        OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
                        OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
                        if (null != m_firmwareUploadManager)
                        {
                            m_firmwareUploadManager.DeviceDiscovered -= OnDeviceDiscovered;
                        }
                        // A session that End or a connection-lost handler has already closed holds
                        // INVALID here, so it is not disconnected a second time.
                        if (SessionID.INVALID != m_ocpSessionID)
                        {
                            OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                        }
                        if (OcaSessionID.Invalid != m_ocaSessionID)
                        {
                            OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                        }
                        if (null != m_ocpFirmwareManagerProxy)
                        {
                            m_ocpFirmwareManagerProxy.Dispose();
                        }
                        if (null != m_ocaDeviceManagerProxy)
                        {
                            m_ocaDeviceManagerProxy.Dispose();
                        }
                        if (null != m_ocaFirmwareManagerProxy)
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
                // Always call the base class version of dispose
                base.Dispose(disposing); //Must always call all base disposes
            }
        }

        protected bool StartedUpInBootloader
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Check if upload can start
        /// </summary>
        private void CheckParameters()
        {
            bool a_parametersValid = true;
            // Null and zero-length data both fail the run; nothing else about the data or the CRC
            // is checked here.
            if (null == m_data || 0 == m_data.Length)
            {
                OcfHostInterface.LogWarning("No data to be sent to {0}:{1} for component {2}", HostOrIpAddress, Port, ComponentType);
                a_parametersValid = false;
            }
            if (a_parametersValid)
            {
                // Uploading is reported before any connection attempt, so listeners see it even
                // when the connect later times out.
                NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                m_uploadState = UploadState.Connecting;
            }
            else
            {
                // Going straight to Finished skips End, which would have no session to close yet.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Connect
        /// </summary>
        private void Connect()
        {
            // The connect window starts on the first call of this state and is never reset, so the
            // 2-minute limit covers all retries together.
            if (DateTime.MinValue == m_startInitialConnectTime)
            {
                m_startInitialConnectTime = DateTime.Now;
            }

            DateTime a_now = DateTime.Now;
            // Example: first call at t = 0; each call up to t = 120000 ms tries again, and a
            // failed attempt leaves the state at Connecting, so the next step simply retries with
            // no pause of its own.
            if ((a_now - m_startInitialConnectTime).TotalMilliseconds <= INITIAL_CONNECT_TIME_OUT)
            {
                OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}",
                    (Secure == true) ? " secure" : "n insecure",
                    HostOrIpAddress,
                    Port);

                // Both OCP registration types share the OCP session code. The comparisons ignore
                // case, and a null m_registrationType matches none of the branches.
                if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                    "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {
                    IServiceBrowser a_ocpDeviceBrowser = null;

                    if (m_firmwareUploadManager != null)
                    {
                        a_ocpDeviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as IServiceBrowser;
                    }
                    // The browser may be null when there is no manager or the manager's object is
                    // not an IServiceBrowser, because the as cast yields null then.
                    m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (ushort)Port, Secure, false, a_ocpDeviceBrowser);

                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        OcfHostInterface.LogInfo("Connected to {0}:{1}", HostOrIpAddress, Port);
                        m_uploadState = UploadState.Starting;
                    }
                }
                else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {
                    // Reset first, so if Connect throws the field holds Invalid instead of an id
                    // from an earlier attempt.
                    m_ocaSessionID = OcaSessionID.Invalid;
                    OmneoServiceBrowser a_ocaDeviceBrowser = null;
                    // The host's default PSK identity is used when no manager is set; otherwise
                    // the manager's identity replaces it.
                    string a_pskIdentity = OmneoHostInterface.DefaultPskIdentity;
                    if (null != m_firmwareUploadManager)
                    {
                        a_ocaDeviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as OmneoServiceBrowser;
                        a_pskIdentity = m_firmwareUploadManager.PskIdentity;
                    }
                    else
                    {
                        OcfHostInterface.LogWarning("Firmware manager == NULL");
                    }
                    // The host string goes in twice, as the address and as a second string
                    // parameter, alongside TCP, the browser, Secure and the PSK identity; the
                    // browser is null when the manager's object is not an OmneoServiceBrowser.
                    OcaConnectParameters a_connectParameters = new Oca.Ocp1.Ocp1ConnectParameters(new OcaString(HostOrIpAddress), new OcaUint16((ushort)Port), Oca.HostInterface.Interfaces.SocketNetworkProtocolType.Tcp, a_ocaDeviceBrowser, new OcaString(HostOrIpAddress), new OcaBoolean(Secure), new OcaString(a_pskIdentity));
                    // The session is opened through the network that FWUT_OCA_NETWORK_ONO
                    // identifies.
                    m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, a_connectParameters);

                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        OcfHostInterface.LogInfo("Connected to {0}:{1} secure {2} (session = {3})", HostOrIpAddress, Port, Secure, m_ocaSessionID);
                        m_uploadState = UploadState.Starting;
                    }
                    else if (m_firmwareUploadManager != null)
                    {
                        // After a failed OCA attempt the manager's current port for the host is
                        // compared with Port, and a different port is adopted so the next retry
                        // uses it. Example: Port 5000 and the manager reports 5001, so Port
                        // becomes 5001 before the next call.
                        ushort a_devicePort = m_firmwareUploadManager.GetDevicePort(m_hostOrIpAddress);
                        if (a_devicePort != Port)
                        {
                            OcfHostInterface.LogInfo("Device {0} detected a port change from port {1} to port {2}", HostOrIpAddress, Port, a_devicePort);
                            Port = a_devicePort;
                        }
                    }
                }
                else
                {
                    // An unknown registration type ends the run without retrying, straight to
                    // Finished because this handler opened no session.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Unknown registration type {0} during Connect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                }
            }
            else
            {
                // The window has run out; the run ends at Finished and skips End, since no attempt
                // produced a session.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Could not connect to upload {0} on {1}:{2}", (OmneoComponent)ComponentType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// Start the OKP image update mechanism (this will pass the device to the boot loader)
        /// </summary>
        private void Start()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // These asserts run only in debug builds; they state that Start runs after a
                // successful connect and before any packet is sent.
                Debug.Assert(null == m_ocpFirmwareManagerProxy);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);
                Debug.Assert(0 == m_packetNumber);
                Debug.Assert(0 == m_bytesSent);

                OcfHostInterface.LogError("StartOKPImageUpdate  {0} ---------- ", HostOrIpAddress);

                // Transit to OKP
                m_ocpFirmwareManagerProxy = new OKPFirmwareManagerProxy(m_ocpSessionID);
                // The returned mode is the device's mode when asked: application mode means it is
                // switching to its bootloader, bootloader mode means the update can begin on this
                // session.
                OKPFirmwareManagerProxy.OKP_DEVICE_MODE a_currentOKPImageUpdateMode = m_ocpFirmwareManagerProxy.StartOKPImageUpdate();
                // If the device reports neither mode, the upload fails.
                if (OKPFirmwareManagerProxy.OKP_DEVICE_MODE.OKP_APPLICATION_MODE == a_currentOKPImageUpdateMode)
                {
                    // Is transiting now
                    // Go to waiting state
                    m_ocpFirmwareManagerProxy.Dispose();
                    // Dropped because WaitForReconnect builds a new proxy on a new OCP session;
                    // the old session id stays in m_ocpSessionID until that reconnect overwrites
                    // it.
                    m_ocpFirmwareManagerProxy = null;
                    OcfHostInterface.LogInfo("Waiting for reconnect");
                    m_uploadState = UploadState.WaitingForReconnect;
                }
                else if (OKPFirmwareManagerProxy.OKP_DEVICE_MODE.OKP_BOOTLOADER_MODE == a_currentOKPImageUpdateMode)
                {
                    // Transition succeeded
                    OcfHostInterface.LogInfo("Device already in bootloader mode, continue uploading");
                    // Here the proxy on the current session is kept, since StartingComponentUpdate
                    // uses it directly.
                    m_uploadState = UploadState.StartComponentUpdate;
                    m_bStartedUpInBootloader = true;
                    // Only the OKP_LOGIC component gets a second Uploading report here, in
                    // addition to the one from CheckParameters.
                    if (OcpComponent.OKP_LOGIC == ComponentType)
                    {
                        NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                    }
                }
                else
                {
                    m_bFailed = true;
                    // Ending rather than Finished, so End sends EndOKPImageData, disposes the
                    // proxy and disconnects the session.
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed Device mode {3}", ComponentType, HostOrIpAddress, Port, a_currentOKPImageUpdateMode);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null == m_ocaFirmwareManagerProxy);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);
                Debug.Assert(0 == m_packetNumber);
                Debug.Assert(0 == m_bytesSent);

                // m_DelayTime is set on the first call and never reset. Each call before 3000 ms
                // have passed returns at once without sleeping. Example: first call at t = 0, a
                // call at t = 2999 returns, a call at t = 3000 goes on.
                if (DateTime.MinValue == m_DelayTime)
                {
                    m_DelayTime = DateTime.Now;
                }

                DateTime a_now = DateTime.Now;
                double a_tDelayTime = (a_now - m_DelayTime).TotalMilliseconds;
                if (a_tDelayTime < 3000) return;
                // Transit to OKP
                m_ocaFirmwareManagerProxy = new OKPOCAFirmwareManagerProxy(m_ocaSessionID);
                // The OCA proxy reports an OkpDeviceMode with the same three outcomes as the OCP
                // branch above, handled the same way.
                OkpDeviceMode a_currentOKPImageUpdateMode = m_ocaFirmwareManagerProxy.StartOKPImageUpdate();
                OcfHostInterface.LogError("StartOKPImageUpdate  {0} mode {1}, begin uploading", HostOrIpAddress, a_currentOKPImageUpdateMode);
                if (OkpDeviceMode.OKP_APPLICATION_MODE == a_currentOKPImageUpdateMode)
                {
                    // Is transiting now
                    // Go to waiting state
                    m_ocaFirmwareManagerProxy.Dispose();
                    m_ocaFirmwareManagerProxy = null;
                    OcfHostInterface.LogInfo("Waiting for reconnect");
                    m_uploadState = UploadState.WaitingForReconnect;
                }
                else if (OkpDeviceMode.OKP_BOOTLOADER_MODE == a_currentOKPImageUpdateMode)
                {
                    // Transition succeeded
                    OcfHostInterface.LogInfo("Device already in bootloader mode, continue uploading");
                    m_uploadState = UploadState.StartComponentUpdate;
                    m_bStartedUpInBootloader = true;
                    if (OcpComponent.OKP_LOGIC == ComponentType)
                    {
                        NotifyUploadStatus(FirmwareUploadStatus.Uploading);
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed Device mode {3}", ComponentType, HostOrIpAddress, Port, a_currentOKPImageUpdateMode);
                }
            }
            else
            {
                // Going to Finished skips End, so a session that is still open here is only closed
                // later by Dispose.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed", ComponentType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// Wait for reconnect
        /// This method does not check the result of the connect as it could be the old session. 
        /// This method will attempt to see if a new method could be started
        /// </summary>
        private void WaitForReconnect()
        {
            // The reconnect window starts on the first call of this state and is never reset.
            if (DateTime.MinValue == m_startWaitReconnectTime)
            {
                m_startWaitReconnectTime = DateTime.Now;
            }

            DateTime a_now = DateTime.Now;
            // Example: at 30000 ms elapsed the call only sleeps, at 50000 ms it tries to
            // reconnect, and past 160000 ms, the sum of 40000 and 120000, the run fails.
            double a_timeElapsed = (a_now - m_startWaitReconnectTime).TotalMilliseconds;
            // No reconnect is tried until 40 seconds have passed since this wait began; until then
            // each call only sleeps for 500 ms. When the device is not back within the connect
            // time out after that, the upload fails.
            if (a_timeElapsed > WAIT_RECONNECT_TIME_OUT + INITIAL_CONNECT_TIME_OUT)
            {
                m_bFailed = true;
                m_uploadState = UploadState.Ending;
                OcfHostInterface.LogError("Could not reconnect to upload {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);
            }
            else if (a_timeElapsed > WAIT_RECONNECT_TIME_OUT)
            {
                if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                    "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {

                    IServiceBrowser a_ocpDeviceBrowser = null;
                    if (m_firmwareUploadManager != null)
                    {
                        a_ocpDeviceBrowser = m_firmwareUploadManager.GetServiceBrowser(m_registrationType, m_domainName) as IServiceBrowser;
                    }
                    // Any valid id is taken as the device being back; an invalid one leaves the
                    // state unchanged, so the next call tries again.
                    m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(HostOrIpAddress, (ushort)Port, Secure, false, a_ocpDeviceBrowser);
                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        // A fresh proxy is built on the new session, because Start disposed the
                        // old one before entering this state.
                        m_ocpFirmwareManagerProxy = new OKPFirmwareManagerProxy(m_ocpSessionID);
                        m_uploadState = UploadState.StartComponentUpdate;
                    }
                }
                else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                         FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
                {
                    // For OCA, this branch never leaves WaitingForReconnect. Only
                    // OnDeviceDiscovered, by changing m_registrationType, can send the next call
                    // down a different branch, until the time out above fails the upload.
                    OcfHostInterface.LogInfo("Wait for the registration type to change to bootloader (current {0}) during WaitForReconnect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                    // Give some time to browse
                    Thread.Sleep(500);
                }
                else
                {
                    // A registration type matching neither protocol ends the run at Finished,
                    // skipping End.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Unexpected registration type {0} during WaitForReconnect on {1}:{2}", m_registrationType, HostOrIpAddress, Port);
                }
            }
            else
            {
                // Give some time to browse
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Execute Begin OKP Component Update 
        /// </summary>
        private void StartingComponentUpdate()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocpFirmwareManagerProxy);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // Execute the OKP Image Update
                var result = m_ocpFirmwareManagerProxy.BeginOKPComponentUpdate(ComponentType);
                // Any other status leaves the state at StartComponentUpdate, so the next step
                // sends BeginOKPComponentUpdate again; this state has no time out of its own.
                if (result == OcpStatus.OCP_OK)
                {
                    OcfHostInterface.LogInfo("BeginOKPComponentUpdate sent successfully for {0}", ComponentType);
                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocaFirmwareManagerProxy);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                // Execute the OKP Image Update
                var result = m_ocaFirmwareManagerProxy.BeginOKPImageUpdate((OcaComponent)ComponentType);
                // ComponentType is cast to OcaComponent for the OCA call; as in the OCP branch,
                // only OcaStatus.OK moves on, and any other status repeats the command on the next
                // step.
                if (result == OcaStatus.OK)
                {
                    OcfHostInterface.LogInfo("BeginOKPComponentUpdate sent successfully for {0}", ComponentType);
                    m_uploadState = UploadState.WaitingForStateUpdating;
                }
            }
            else
            {
                // Reached only when the registration type matches neither protocol; no command is
                // sent and the run ends at Finished.
                OcfHostInterface.LogInfo("BeginOKPComponentUpdate sent failed for {0}", ComponentType);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Wait for state to go to updating
        /// </summary>
        private void WaitForStateUpdating()
        {
            if ("_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocpFirmwareManagerProxy);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // Start time is set once, so the 10-second window covers all polls of this state;
                // with the 500 ms sleep per poll, at most about 20 polls fit in it.
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                DateTime a_now = DateTime.Now;
                // Once the 10-second window has passed, the upload fails.
                if ((a_now - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
                {
                    // Only STATUS_UPDATING moves on to sending; any other state is polled again
                    // after the 500 ms sleep.
                    OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState a_state = m_ocpFirmwareManagerProxy.GetState();
                    if (OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState.STATUS_UPDATING == a_state)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);
                        m_uploadState = UploadState.SendingData;
                    }
                    else
                    {
                        Thread.Sleep(500); // Wait for 500ms and look again
                    }
                }
                else
                {
                    OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, 10);
                    m_bFailed = true;
                    // Ending sends EndOKPImageData on the proxy that StartingComponentUpdate used,
                    // then closes the session.
                    m_uploadState = UploadState.Ending;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocaFirmwareManagerProxy);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                if (DateTime.MinValue == m_startWaitUpdatingTime)
                {
                    m_startWaitUpdatingTime = DateTime.Now;
                }

                DateTime a_now = DateTime.Now;
                if ((a_now - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT)
                {
                    // The OCA proxy reports Updating where the OCP branch gets STATUS_UPDATING.
                    OKPOCAFirmwareManagerState a_state = m_ocaFirmwareManagerProxy.GetState();
                    // If the device does not reach the updating state within 10 seconds, the
                    // upload fails.
                    if (OKPOCAFirmwareManagerState.Updating == a_state)
                    {
                        OcfHostInterface.LogInfo("STATUS_UPDATING received from {0}:{1}", HostOrIpAddress, Port);
                        m_uploadState = UploadState.SendingData;
                    }
                    else
                    {
                        Thread.Sleep(500); // Wait for 500ms and look again
                    }
                }
                else
                {
                    OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, 10);
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                }
            }
            else
            {
                // A registration type matching neither protocol fails the run and goes to
                // Finished, skipping End.
                OcfHostInterface.LogWarning("Device on {0}:{1} not in updating state", HostOrIpAddress, Port, 10);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Sending the data
        /// </summary>
        private void SendData()
        {
            // Each call sends one packet and hands over to WaitForStatusReceived; m_bytesSent only
            // grows there, after the device acknowledges, so an unacknowledged packet is never
            // counted as sent.
            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocpFirmwareManagerProxy);
                Debug.Assert(SessionID.INVALID != m_ocpSessionID);

                // Check if the session ID is still valid
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
                {
                    //
                    // Calculate the number of bytes to send
                    //
                    m_bytesToSend = (uint)(m_data.Length - m_bytesSent);
                    // Example for a 2500-byte image: the packets carry 1024, 1024 and 452 bytes,
                    // numbered 1, 2 and 3, because m_packetNumber starts at 0 and is incremented
                    // before each send.
                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    // Create the buffer from the fileand then send to the device
                    byte[] a_dataBuffer = new Byte[m_bytesToSend];
                    // The chunk is copied from offset m_bytesSent, so consecutive packets follow
                    // one another without gap or overlap.
                    Array.Copy(m_data, m_bytesSent, a_dataBuffer, 0, m_bytesToSend);

                    // Send the packet
                    m_packetNumber++;
                    // A false result ends the run through Ending; packets are never resent.
                    bool a_sendResult = m_ocpFirmwareManagerProxy.AddOKPImageData(m_packetNumber, a_dataBuffer);

                    // Check result
                    if (false == a_sendResult)
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchrously send out packet {0} for {1} to {2}:{3}", m_packetNumber, ComponentType, HostOrIpAddress, Port);
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                    else
                    {
                        // The SessionID can be invalid in case there was a disconnect after calling
                        // or before AddOKPImageDataAsync. If this happened, the further processing
                        // will abort in the WaitForAck method.
                        m_uploadState = UploadState.WaitForStatusReceived;
                    }
                }
                else
                {
                    // A session that OnOcpConnectionLost has already cleared is caught here before
                    // anything is sent.
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Connection lost while sending {0} to {1}:{2}", ComponentType, HostOrIpAddress, Port);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocaFirmwareManagerProxy);
                Debug.Assert(OcaSessionID.Invalid != m_ocaSessionID);

                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID))
                {
                    // Same chunking as the OCP branch: the remainder, capped at 1024 bytes.
                    m_bytesToSend = (uint)(m_data.Length - m_bytesSent);
                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    byte[] a_dataBuffer = new Byte[m_bytesToSend];
                    Array.Copy(m_data, m_bytesSent, a_dataBuffer, 0, m_bytesToSend);

                    m_packetNumber++;
                    // The OCA call wraps the chunk in an OcaBlob and reports an OcaStatus;
                    // anything but OK ends the run.
                    OcaStatus a_sendResult = m_ocaFirmwareManagerProxy.AddOKPImageData(m_packetNumber, new OcaBlob(a_dataBuffer));

                    if (OcaStatus.OK != a_sendResult)
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchronously send out packet {0} for {1} to {2}:{3} status {4}", m_packetNumber, ComponentType, HostOrIpAddress, Port, a_sendResult);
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
                // Reached when the registration type matches neither protocol; the run fails and
                // still goes through End.
                m_bFailed = true;
                m_uploadState = UploadState.Ending;
                OcfHostInterface.LogError("Time out sending packet {0} for {1} to {2}:{3}", m_packetNumber, ComponentType, HostOrIpAddress, Port);
                m_startAddImageDataCommandTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Wait for status received
        /// </summary>
        private void WaitForStatusReceived()
        {
            // The OCP and OCA registration types wait for the acknowledgement here.
            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // The window starts when the first poll for the current packet runs.
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime a_now = DateTime.Now;
                // The 20-second window is restarted after each acknowledged packet. If the session
                // drops or the window runs out, the upload fails and End closes the session.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID) && (a_now - m_startWaitReceivedTime).TotalMilliseconds <= WAIT_RECEIVED_TIME_OUT)
                {
                    // Any state other than STATUS_RECEIVED leaves everything as it is, and the
                    // next step polls again at once, without a sleep.
                    OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState a_state = m_ocpFirmwareManagerProxy.GetState();
                    if (OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState.STATUS_RECEIVED == a_state)
                    {
                        // Only now is the packet counted. Example with 2500 bytes: after the third
                        // acknowledgement m_bytesSent is 1024 + 1024 + 452 = 2500, equal to the
                        // length, so verification follows.
                        m_bytesSent += (int)m_bytesToSend;
                        // ProgressCalculator gets 0 and DATA_TRANSPORT_PROGRESS_PART as its first
                        // two arguments and the bytes sent and the total as the last two; the
                        // final 100 is reported only by Finish.
                        NotifyUploadProgress(ProgressCalculator.CalculateProgress(0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));
                        // m_bytesSent cannot pass the length, because every chunk is capped at the
                        // remaining bytes, so this equality ends the loop.
                        if (m_bytesSent == m_data.Length)
                        {
                            m_uploadState = UploadState.VerifyingData;
                        }
                        else
                        {
                            m_uploadState = UploadState.SendingData;
                            // Resetting the start time gives the next packet its own 20-second
                            // window.
                            m_startWaitReceivedTime = DateTime.MinValue;
                        }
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
                // Same per-packet window as the OCP branch.
                if (DateTime.MinValue == m_startWaitReceivedTime)
                {
                    m_startWaitReceivedTime = DateTime.Now;
                }

                DateTime a_now = DateTime.Now;
                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID) && (a_now - m_startWaitReceivedTime).TotalMilliseconds <= WAIT_RECEIVED_TIME_OUT)
                {
                    // OKPOCAFirmwareManagerState.Received plays the role of STATUS_RECEIVED in the
                    // OCP branch.
                    OKPOCAFirmwareManagerState a_state = m_ocaFirmwareManagerProxy.GetState();
                    if (OKPOCAFirmwareManagerState.Received == a_state)
                    {
                        m_bytesSent += (int)m_bytesToSend;
                        NotifyUploadProgress(ProgressCalculator.CalculateProgress(0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));
                        if (m_bytesSent == m_data.Length)
                        {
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
                    // A lost OCA session or an expired window fails the run, and End closes what
                    // is still open.
                    m_bFailed = true;
                    m_uploadState = UploadState.Ending;
                    OcfHostInterface.LogError("Failed to receive ack for packet {0} ", m_packetNumber);
                }
            }
        }

        /// <summary>
        /// Verifying the data
        /// </summary>
        private void VerifyData()
        {
            // For registration types other than the OCP and OCA ones the state is not changed, so
            // ExecuteUploadStep keeps calling this method.
            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocpFirmwareManagerProxy);
                Debug.Assert(m_bytesSent == m_data.Length);

                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);
                // No CRC is computed here: the value given to SetData is sent and the device's
                // status decides the result.
                OcpStatus result = m_ocpFirmwareManagerProxy.VerifyOKPImage(m_crc);
                if (OcpStatus.OCP_OK != result)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}", ComponentType, ComponentType, HostOrIpAddress, Port, result);
                }

                // Go to next state regardless of the result
                m_uploadState = UploadState.WaitForStateOperational;
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                     FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Assert(null != m_ocaFirmwareManagerProxy);
                Debug.Assert(m_bytesSent == m_data.Length);

                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", ComponentType, HostOrIpAddress, Port);
                // For OCA the same CRC value is wrapped as an OmneoCrc over an OcaUint32.
                OcaStatus result = m_ocaFirmwareManagerProxy.VerifyOKPImage(new OmneoCrc(new OcaUint32(m_crc)));
                if (OcaStatus.OK != result)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} for {1} to {2}:{3} failed. Result = {4}", ComponentType, ComponentType, HostOrIpAddress, Port, result);
                }

                m_uploadState = UploadState.WaitForStateOperational;
            }
        }

        /// <summary>
        /// Waiting for the component to go to operational state
        /// </summary>
        private void WaitforOperational()
        {
            // a_now is read before the start time is set, so on the first call the elapsed time is
            // a tiny negative value, which is inside the window.
            DateTime a_now = DateTime.Now;
            if (DateTime.MinValue == m_startOperationalTime)
            {
                m_startOperationalTime = DateTime.Now;
            }

            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Once the one-minute window has passed, the upload fails.
                if ((a_now - m_startOperationalTime).TotalMilliseconds <= WAIT_OPERATIONAL_TIME_OUT)
                {
                    // If a connection-lost handler has cleared the session, the call does nothing;
                    // nothing reconnects in this state, so the wait then ends only by the
                    // one-minute time out.
                    if (SessionID.INVALID != m_ocpSessionID)
                    {
                        // A new proxy is created on every poll; the one it replaces is disposed.
                        m_ocpFirmwareManagerProxy?.Dispose();
                        m_ocpFirmwareManagerProxy = new OKPFirmwareManagerProxy(m_ocpSessionID);
                        OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState a_firmwareManagerState = m_ocpFirmwareManagerProxy.GetState();
                        if (OKPFirmwareManagerProxy.OcpOKPFirmwareManagerState.STATUS_OPERATIONAL == a_firmwareManagerState)
                        {
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            // With a 3-second sleep per poll, about 20 polls fit into the
                            // 60-second window.
                            Thread.Sleep(3000); // Wait for 3 seconds and look again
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
                if ((a_now - m_startOperationalTime).TotalMilliseconds <= WAIT_OPERATIONAL_TIME_OUT)
                {
                    // Same as the OCP branch: a cleared session makes the call do nothing until
                    // the window runs out.
                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        // As in the OCP branch, the previous proxy is disposed before a new one is
                        // made on the same session.
                        m_ocaFirmwareManagerProxy?.Dispose();
                        m_ocaFirmwareManagerProxy = new OKPOCAFirmwareManagerProxy(m_ocaSessionID);
                        var a_firmwareManagerState = m_ocaFirmwareManagerProxy.GetState();
                        if (OKPOCAFirmwareManagerState.Operational == a_firmwareManagerState)
                        {
                            m_uploadState = UploadState.Ending;
                        }
                        else
                        {
                            Thread.Sleep(3000); // Wait for 3 seconds and look again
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
            else
            {
                // A registration type matching neither protocol fails the run and goes to
                // Finished, skipping End.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
                OcfHostInterface.LogError("Device did not start properly {0} on {1}:{2}", ComponentType, HostOrIpAddress, Port);
            }
        }

        /// <summary>
        /// End uploading
        /// </summary>
        private void End()
        {
            if ("_ocp-updt._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase) ||
                "_ocp._tcp.".Equals(m_registrationType, StringComparison.OrdinalIgnoreCase))
            {
                if (null != m_ocpFirmwareManagerProxy)
                {
                    // EndOKPImageData is sent on every path into Ending that still has a proxy,
                    // failed runs included.
                    m_ocpFirmwareManagerProxy.EndOKPImageData();
                    m_ocpFirmwareManagerProxy.Dispose();
                    m_ocpFirmwareManagerProxy = null;
                }

                // The id is set to INVALID after disconnecting, so Dispose and the connection-lost
                // handler skip it later.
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
                    // Same closing order as OCP: end the image data, dispose the proxy, then
                    // disconnect the session.
                    m_ocaFirmwareManagerProxy.EndOKPImageData();
                    m_ocaFirmwareManagerProxy.Dispose();
                    m_ocaFirmwareManagerProxy = null;
                }

                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                    m_ocaSessionID = OcaSessionID.Invalid;
                }
            }
            // Ending always leads to Finished, even for a registration type matching neither
            // branch, in which case nothing is closed here.
            m_uploadState = UploadState.Finished;
        }

        /// <summary>
        /// Finish 
        /// </summary>
        private void Finish()
        {
            bool component_logic = false;
            // The final status depends only on m_bFailed, which any earlier failing step set.
            if (m_bFailed)
            {
                NotifyUploadStatus(FirmwareUploadStatus.Failed);
            }
            else
            {
                NotifyUploadStatus(FirmwareUploadStatus.Updated);
                // Progress 100 is reported only on success, after the Updated status.
                NotifyUploadProgress(100);
            }

            if (OcpComponent.OKP_LOGIC == ComponentType)
            {
                component_logic = true;
            }

            // The bootloader flag is cleared at the end of every run, whatever the outcome.
            m_bStartedUpInBootloader = false;
            if (component_logic && OcpComponent.OKP_DUALCOL_PROGFILE == ComponentType)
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

        /// <summary>
        /// Notifies the upload status to interested parties
        /// </summary>
        /// <param name="status">
        /// The new status
        /// </param>
        private void NotifyUploadStatus(FirmwareUploadStatus status)
        {
            // Handlers run synchronously inside the current ExecuteUploadStep call, so a slow
            // handler delays the next step.
            if (null != UploadStatus)
            {
                // Each report carries the component, host, current port and status; the port may
                // differ from the one the run began with if Connect or discovery changed it.
                UploadStatus(this, new UploadEventArgs(ComponentType, HostOrIpAddress, Port, status));
            }
        }

        /// <summary>
        /// Notifies the upload progress to interested parties
        /// </summary>
        /// <param name="progress">The current progress</param>
        private void NotifyUploadProgress(double progress)
        {
            if (null != UploadProgress)
            {
                // Progress reports carry the same identifying fields as status reports.
                UploadProgress(this, new ProgressEventArgs(ComponentType, HostOrIpAddress, Port, progress));
            }
        }

        /// <summary>
        /// Device found in the network
        /// </summary>
        /// <param name="sender">
        /// The object that sent the event
        /// </param>
        /// <param name="e">
        /// The event data
        /// </param>
        private void OnDeviceDiscovered(object sender, DiscoveredDeviceEventArgs e)
        {
            // Only additions for this uploader's device count: the event's host name or IP address
            // must equal HostOrIpAddress, ignoring case. Events after disposal are ignored.
            if (!Disposed && e.Added && (e.HostName.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase) || e.HostIpAddress.Equals(HostOrIpAddress, StringComparison.OrdinalIgnoreCase)))
            {
                ushort a_newPort = e.Port;
                // When Secure is set, a reported port of 9470 is taken as 9471; any other port is
                // used as reported.
                if (9470 == a_newPort && m_secure)
                {
                    a_newPort = 9471;
                }
                // The new port is used by the next connect attempt in Connect or WaitForReconnect
                // and by later status reports.
                if (a_newPort != Port)
                {
                    OcfHostInterface.LogInfo("Port changed for {0} ({1}) from {2} to {3}", e.HostIpAddress, HostOrIpAddress, Port, a_newPort);
                    Port = a_newPort;
                }

                // A new registration type switches the branch of every later handler; a value
                // matching neither protocol makes most handlers end the run.
                if (m_registrationType != e.RegistrationType)
                {
                    OcfHostInterface.LogInfo("Registration type changed from {0} to {1} for {2} ({3}) {4}:{5}", m_registrationType, e.RegistrationType, e.HostIpAddress, HostOrIpAddress, e.HostName, e.Port);
                    m_registrationType = e.RegistrationType;
                }
            }
        }

        /// <summary>
        /// OCA connection lost
        /// </summary>
        /// <param name="sender">
        /// The object that sent the event
        /// </param>
        /// <param name="e">
        /// The event data (is of type <see cref="Oca.Ocf.ConnectionLostEventArgs"/>)
        /// </param>
        private void OnOcaConnectionLost(object sender, Oca.Ocf.ConnectionLostEventArgs e)
        {
            // Only this uploader's own session is handled; losses of other sessions on the shared
            // controller are ignored.
            if (this.m_ocaSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCA connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, this.m_ocaSessionID);
                // Setting the id to Invalid after disconnecting keeps End and Dispose from
                // disconnecting it again and makes WaitforOperational stop polling.
                OcaCommandHandlerController.Instance.Disconnect(this.m_ocaSessionID);
                this.m_ocaSessionID = OcaSessionID.Invalid;
            }
        }

        /// <summary>
        /// OCP connection lost
        /// </summary>
        /// <param name="sender">
        /// The object that sent the event
        /// </param>
        /// <param name="e">
        /// The event data (is of type <see cref="Ixdalin.CAP.OCP.ConnectionLostEventArgs"/>)
        /// </param>
        private void OnOcpConnectionLost(object sender, Ixdalin.CAP.OCP.ConnectionLostEventArgs e)
        {
            if (this.m_ocpSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCP connection lost for {0}:{1} (session = {2})", HostOrIpAddress, Port, this.m_ocpSessionID);
                // Setting the id to INVALID after disconnecting keeps End and Dispose from
                // disconnecting it again and makes WaitforOperational stop polling.
                OcpCommandHandlerController.Instance.Disconnect(this.m_ocpSessionID);
                this.m_ocpSessionID = SessionID.INVALID;
            }
        }
    }
}
