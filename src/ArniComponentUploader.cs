/*
 * Drives a firmware image upload to one networked device as a state machine that a caller advances
 * by calling ExecuteUploadStep over and over. Each step asks the upload manager for the device's
 * registration type and follows either an OCP path or an OCA path through the same sequence:
 * connect, begin the image update, poll until the device reports the wanted state, send the image
 * in packets of at most 1024 bytes, verify it against the CRC, end the update and disconnect.
 * Replies to asynchronous commands arrive on event handlers that add response handles to a shared
 * locked list, and the step methods poll that list under the same lock. A failure flag set in any
 * step sends the machine to Ending or straight to Finished, where the status and progress events
 * report the outcome. A derived class supplies only the component type.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

using Ixdalin.CAP.OCP;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Dalrenex.Helpers;

using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;
using Oca.Ocp1;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent
{
    /// <summary>
    /// A derived class only has to supply ComponentType. That value is passed to the OCA
    /// begin-update call and appears in every log line and event argument.
    /// </summary>
    public abstract class ArniComponentUploader : BaseClass
    {
        #region Fields and Properties

        /// <summary>
        /// Object name given to every ObjectDisposedException thrown by the guarded members below.
        /// </summary>
        private const string OBJECT_NAME = "ArniComponentUploader";
        /// <summary>
        /// Upper bound on one packet's payload. SendData copies the smaller of this and the bytes
        /// still unsent, so a 2500-byte image goes out as 1024, 1024 and then 452 bytes.
        /// </summary>
        private const uint MAX_NUMBER_OF_BYTES_PER_PACKET = 1024;
        /// <summary>
        /// Share of the 0–100 progress scale given to data transfer. The OCP end phase reports
        /// progress that starts from this value and covers the remaining 20 points.
        /// </summary>
        private const double DATA_TRANSPORT_PROGRESS_PART = 80.0;
        /// <summary>
        /// Milliseconds allowed, counted from the first WaitForStateUpdating call, for the device
        /// to reach the state that allows sending.
        /// </summary>
        private const int WAIT_UPDATING_TIME_OUT = 30000;
        /// <summary>
        /// Milliseconds allowed for the reply to the end-of-update command. The error message
        /// rounds this up to whole seconds: (180000 + 999) / 1000 = 180.
        /// </summary>
        private const int UPLOAD_END_TIME_OUT = 180000;
        /// <summary>
        /// Milliseconds allowed for each packet's reply, counted from the moment that packet was
        /// sent.
        /// </summary>
        private const int ADD_DATA_TIME_OUT = 15000;

        /// <summary>
        /// DateTime.MinValue means the wait has not started yet. The first WaitForStateUpdating
        /// call stamps the time, and nothing shown resets it, so the 30 s limit covers the whole
        /// wait rather than each poll.
        /// </summary>
        private DateTime m_startWaitUpdatingTime = DateTime.MinValue;
        /// <summary>
        /// DateTime.MinValue means no packet is outstanding, so the next SendData call sends a new
        /// packet. SendData sets it back to MinValue after each packet succeeds, fails or times
        /// out.
        /// </summary>
        private DateTime m_startAddImageDataCommandTime = DateTime.MinValue;
        /// <summary>
        /// Response handles recorded by the two ResponseReceived handlers and searched by SendData
        /// and End. Both sides lock on this list object. The list is cleared whenever the awaited
        /// handle is found, which also drops any stale handles from other commands.
        /// </summary>
        private List<UInt32> m_receivedResponses = new List<UInt32>();
        /// <summary>
        /// DateTime.MinValue until End sends the end-of-update command. It keeps that command from
        /// being sent more than once across repeated End calls, and it is the base for the 180 s
        /// timeout.
        /// </summary>
        private DateTime m_startEndUploadTime = DateTime.MinValue;

        private bool m_useIpV6 = false;
        /// <summary>
        /// Used as the connect target and as the key for asking the upload manager for the
        /// registration type and domain name.
        /// </summary>
        private string m_hostOrIpAddress = null;
        /// <summary>
        /// Cast to UInt16 when connecting, so only values from 0 to 65535 are meaningful.
        /// </summary>
        private int m_port = 0;
        private IPAddress m_localIPAddress = null;
        private bool m_secure = false;

        /// <summary>
        /// Image bytes set by SetData. The array reference is stored, not copied, so the caller
        /// must not change the array while the upload runs.
        /// </summary>
        private byte[] m_data = null;
        /// <summary>
        /// CRC that VerifyData sends to the device. SetData converts it from int, so in the default
        /// unchecked context -1 is stored as 0xFFFFFFFF.
        /// </summary>
        private UInt32 m_crc;
        /// <summary>
        /// Step that the next ExecuteUploadStep call carries out. A new instance starts at Idle.
        /// </summary>
        private UploadState m_uploadState = UploadState.Idle;

        /// <summary>
        /// Only one of the two session ids is used in an upload, chosen by the registration type.
        /// INVALID means not connected, or reset by OnOcpConnectionLost.
        /// </summary>
        private CAP.OCP.Data.SessionID m_ocpSessionID = CAP.OCP.Data.SessionID.INVALID;
        private OcaSessionID m_ocaSessionID = OcaSessionID.Invalid;
        /// <summary>
        /// Created in Start on the open session and disposed in End, or in Dispose if they still
        /// exist.
        /// </summary>
        private OcpDeviceManagerProxy m_ocpDeviceManagerProxy = null;
        private ArniDeviceFirmwareManagerProxy m_ocpFirmwareManagerProxy = null;
        private OcaDeviceManagerProxy m_ocaDeviceManagerProxy = null;
        private OcaFirmwareManagerProxy m_ocaFirmwareManagerProxy = null;

        /// <summary>
        /// Handles of the outstanding asynchronous command. They are looked up in
        /// m_receivedResponses to detect that command's reply.
        /// </summary>
        private UInt32 m_ocpCommandHandle;
        private OcaUint32 m_ocaCommandHandle;
        /// <summary>
        /// Incremented before each send, so the first packet carries number 1.
        /// </summary>
        private UInt32 m_packetNumber;
        /// <summary>
        /// Size of the outstanding packet. It is added to m_bytesSent only after the device
        /// confirms the packet.
        /// </summary>
        private UInt32 m_bytesToSend;
        /// <summary>
        /// Offset of the first byte not yet confirmed by the device.
        /// </summary>
        private int m_bytesSent;

        /// <summary>
        /// Source of the registration type, service browser, domain name and PSK identity. If it is
        /// null when CheckParameters runs, the upload fails.
        /// </summary>
        private IFirmwareUploadManager m_firmwareUploadManager = null;

        /// <summary>
        /// Set by any failing step, and Finish reports Failed when it is set. Nothing shown clears
        /// it, so an instance carries out one upload.
        /// </summary>
        private bool m_bFailed = false;

        /// <summary>
        /// Which next step should be carried out.
        /// </summary>
        private enum UploadState
        {
            /// <summary>
            /// In this state the next step only subscribes the connection-lost handlers.
            /// </summary>
            Idle,
            CheckParameters,
            Connecting,
            Starting,
            WaitingForStateUpdating,
            SendingData,
            /// <summary>
            /// Verifying and the data-sending failures lead to Ending, so the device connection is
            /// still closed in an orderly way.
            /// </summary>
            VerifyingData,
            /// <summary>
            /// May take several calls, because End polls for the end-of-update reply.
            /// </summary>
            Ending,
            /// <summary>
            /// Terminal state. Every further ExecuteUploadStep call returns false.
            /// </summary>
            Finished,
        }

        /// <summary>
        /// The component which is to be uploaded.
        /// </summary>
        public abstract OcpComponent ComponentType { get; }

        /// <summary>
        /// The maximum number of concurrent upload operations allowed.
        /// </summary>
        public int MaximumConcurrentUploads
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                // No concurrency limit comes from this class itself.
                return Int32.MaxValue;
            }
        }

        /// <summary>
        /// Indicates whether the IPv6 address type is to be used for listening.
        /// </summary>
        public bool UseIpV6
        {
            get
            {
                // Every property accessor, like most members here, checks Disposed first and
                // throws ObjectDisposedException once the object is disposed.
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                return m_useIpV6;
            }
            set
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                m_useIpV6 = value;
            }
        }

        /// <summary>
        /// The IP or host name of the device with wich the connection shall be opened.
        /// </summary>
        public string HostOrIpAddress
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                return m_hostOrIpAddress;
            }
            set
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                m_hostOrIpAddress = value;
            }
        }

        /// <summary>
        /// The port, on the target device, on which the device will receive incoming connection
        /// </summary>
        public int Port
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                return m_port;
            }
            set
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                m_port = value;
            }
        }

        /// <summary>
        /// Indicator for secure connection.
        /// </summary>
        public bool Secure
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                return m_secure;
            }
            set
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                m_secure = value;
            }
        }

        /// <summary>
        /// The local IP address which is to be used for connecting. If IP.Any, the operating system decides which IP address to use.
        /// </summary>
        public IPAddress LocalIPAddress
        {
            get
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                return m_localIPAddress;
            }
            set
            {
                if (Disposed)
                    throw new ObjectDisposedException(OBJECT_NAME);

                m_localIPAddress = value;
            }
        }

        /// <summary>
        /// The event to which interested parties may subscribe to get informed about the upload status.
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadStatus;

        /// <summary>
        /// The event to which interested parties may subscribe to get informed about the progress of an upload operation.
        /// </summary>
        public event EventHandler<ProgressEventArgs> UploadProgress;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// All state comes from the field initializers. Before the first step, the caller sets the
        /// connection properties and calls SetData and SetFirmwareUploadManager.
        /// </summary>
        protected ArniComponentUploader()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the data of the new firmware and its CRC.
        /// </summary>
        /// <param name="data">The data to be sent to the device</param>
        /// <param name="crc">The CRC of the data</param>
        public void SetData(byte[] data, int crc)
        {
            if (Disposed)
                throw new ObjectDisposedException(OBJECT_NAME);

            // Null or an empty array is accepted here. It is rejected later, in the
            // CheckParameters step.
            m_data = data;
            // Reinterprets the int's bits as an unsigned value, which is what the verify calls
            // expect.
            m_crc = (UInt32)crc;
        }

        /// <summary>
        /// Executes the next upload step.
        /// </summary>
        /// <returns>True, if the next step shall be called immediately by the calling thread, false if the dispatcher of the main thread shall call ExecuteStep in the next iteration.</returns>
        public bool ExecuteUploadStep()
        {
            if (Disposed)
                throw new ObjectDisposedException(OBJECT_NAME);

            // True by default, so the caller calls again at once. The waiting states also return
            // true when nothing changed, so an immediate caller keeps polling until the state
            // changes or a timeout fires.
            bool bExecuteImmediatelyAgain = true;

            switch (m_uploadState)
            {
                case UploadState.Idle:
                    // Subscribed on the first step so that a lost session resets the stored
                    // session id, which the polling steps then notice. Finished removes the
                    // subscriptions again.
                    OcpCommandHandlerController.Instance.ConnectionLost += OnOcpConnectionLost;
                    OcaCommandHandlerController.Instance.ConnectionLost += OnOcaConnectionLost;
                    // Idle does only the subscription. The parameters are checked on the next
                    // call.
                    m_uploadState = UploadState.CheckParameters;
                    break;

                case UploadState.CheckParameters:
                    CheckParameters();
                    break;

                case UploadState.Connecting:
                    this.Connect();
                    break;

                case UploadState.Starting:
                    this.Start();
                    break;

                case UploadState.WaitingForStateUpdating:
                    this.WaitForStateUpdating();
                    break;

                case UploadState.SendingData:
                    this.SendData();
                    break;

                case UploadState.VerifyingData:
                    this.VerifyData();
                    break;

                case UploadState.Ending:
                    this.End();
                    break;

                case UploadState.Finished:
                    // Unsubscribes before reporting, so no connection-lost callbacks reach this
                    // instance after the outcome is known.
                    OcpCommandHandlerController.Instance.ConnectionLost -= OnOcpConnectionLost;
                    OcaCommandHandlerController.Instance.ConnectionLost -= OnOcaConnectionLost;
                    this.Finish();
                    // False only here, which tells the caller the upload is over.
                    bExecuteImmediatelyAgain = false;
                    break;
            }

            return bExecuteImmediatelyAgain;
        }

        /// <summary>
        /// Must be called before the CheckParameters step runs. A null manager makes the upload
        /// fail there.
        /// </summary>
        public void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager)
        {
            m_firmwareUploadManager = firmwareUploadManager;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Disposes any proxies still held, for example when an upload is dropped before End ran.
        /// End disposes and nulls them itself, so after a normal run these fields are already null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (disposing)
                    {
                        if (null != m_ocpDeviceManagerProxy)
                        {
                            m_ocpDeviceManagerProxy.Dispose();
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
                    // The fields are nulled even when disposing is false, without calling Dispose
                    // on the proxies.
                    m_ocpDeviceManagerProxy = null;
                    m_ocpFirmwareManagerProxy = null;
                    m_ocaDeviceManagerProxy = null;
                    m_ocaFirmwareManagerProxy = null;
                }
            }
            finally
            {
                // Runs in finally so the base disposal happens even if a proxy's Dispose throws.
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Private Methods / Functions

        /// <summary>
        /// Checks whether all the necessary parameters are available.
        /// </summary>
        private void CheckParameters()
        {
            // Both checks run even if the first one fails, so every missing input gets its own
            // warning.
            bool ok = true;

            // An empty array counts as missing data, the same as null.
            if (null == m_data || 0 == m_data.Length)
            {
                OcfHostInterface.LogWarning("No data to be sent to {0}:{1} for component {2}",
                    HostOrIpAddress, Port, (DataTypes.OmneoComponent)ComponentType);
                ok = false;
            }

            if (null == m_firmwareUploadManager)
            {
                OcfHostInterface.LogWarning("No firmware upload manager available.");
                ok = false;
            }

            if (ok)
            {
                // Running is raised only here, once the parameters pass. Failing here reports only
                // Failed, from Finish.
                this.NotifyUploadStatus(FirmwareUploadStatus.Running);
                m_uploadState = UploadState.Connecting;
            }
            else
            {
                // Nothing is open yet, so the machine skips Ending and goes straight to Finished.
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Checks the registration type of the device and starts the connection.
        /// </summary>
        private void Connect()
        {
            // Every step asks for the registration type again and branches on it the same way. The
            // manager must give the same answer for this host for the whole upload, or a step
            // takes the other branch or fails as unknown.
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(this.HostOrIpAddress);

            // Compared case-insensitively against the OCP service type. The OCA branch accepts
            // either of two registration types.
            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // The format inserts " secure" or "n insecure" after "a", which gives "a secure"
                // or "an insecure".
                OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}",
                    Secure ? " secure" : "n insecure", HostOrIpAddress, Port);

                // OCP connect with no service browser. An INVALID result means the connection
                // failed.
                m_ocpSessionID = OcpCommandHandlerController.Instance.Connect(
                    HostOrIpAddress, (UInt16)Port, Secure, false, (IServiceBrowser)null);

                if (CAP.OCP.Data.SessionID.INVALID != m_ocpSessionID)
                {
                    OcfHostInterface.LogInfo("Connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocpSessionID);
                    m_uploadState = UploadState.Starting;
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}",
                    Secure ? " secure" : "n insecure", HostOrIpAddress, Port);

                // Builds the OCA connect parameters: host, port as UInt16, TCP, the service
                // browser the manager returns for this registration type and the host's domain
                // name, the host again, the secure flag and the PSK identity. The as-cast yields
                // null if the browser is not an Ocp1ServiceBrowser.
                OcaConnectParameters ocaConnectionParameters = new Ocp1ConnectParameters(new OcaString(HostOrIpAddress), (OcaUint16)((UInt16)Port), SocketNetworkProtocolType.TcpIp, m_firmwareUploadManager.GetServiceBrowser(deviceRegistrationType, m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress)) as Ocp1ServiceBrowser, new OcaString(HostOrIpAddress), Secure, new OcaString(m_firmwareUploadManager.PskIdentity));
                // Connects on the fixed network identifier from FirmwareUploadManagerHelpers. An
                // invalid id means failure.
                m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, ocaConnectionParameters);

                if (OcaSessionID.Invalid != m_ocaSessionID)
                {
                    OcfHostInterface.LogInfo("Connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                    m_uploadState = UploadState.Starting;
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                }
            }
            else
            {
                // No connection was made for an unknown type, so the machine goes to Finished with
                // nothing to clean up.
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Starts the selected upload.
        /// </summary>
        private void Start()
        {
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(this.HostOrIpAddress);

            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Reads the session id once, because OnOcpConnectionLost may reset the field. The
                // check and both proxies then use the same value.
                CAP.OCP.Data.SessionID sessionID = m_ocpSessionID;

                if (CAP.OCP.Data.SessionID.INVALID != sessionID)
                {
                    // Both proxies are bound to this session. End disposes them in the order
                    // firmware proxy first, then device proxy.
                    m_ocpDeviceManagerProxy = new OcpDeviceManagerProxy(sessionID, false);
                    m_ocpFirmwareManagerProxy = new ArniDeviceFirmwareManagerProxy(sessionID);

                    OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);

                    // Synchronous call. Only ST_OK moves on to waiting for the device state.
                    OcpStatus answer = m_ocpFirmwareManagerProxy.BeginARNIImageUpdate();

                    if (OcpStatus.ST_OK == answer)
                    {
                        m_uploadState = UploadState.WaitingForStateUpdating;
                    }
                    else
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Finished;
                        OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed (rc = {3})",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed (No connection available)",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Reads the OCA session id once, for the same reason as on the OCP path.
                OcaSessionID sessionID = m_ocaSessionID;

                if (OcaSessionID.Invalid != sessionID)
                {
                    m_ocaDeviceManagerProxy = new OcaDeviceManagerProxy(sessionID);
                    m_ocaFirmwareManagerProxy = new OcaFirmwareManagerProxy(sessionID);

                    OcfHostInterface.LogInfo("Starting {0} upload to {1}:{2}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);

                    // The OCA begin call names the component by casting ComponentType, while the
                    // OCP begin call takes no component.
                    OcaStatus answer = m_ocaFirmwareManagerProxy.BeginActiveImageUpdate((OcaComponent)ComponentType);

                    if (OcaStatus.OK == answer)
                    {
                        m_uploadState = UploadState.WaitingForStateUpdating;
                    }
                    else
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Finished;
                        OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed (rc = {3})",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Starting upload {0} on {1}:{2} failed (No connection available)",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Waits for the device state to become updating.
        /// </summary>
        private void WaitForStateUpdating()
        {
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);

            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Stamped only on the first call. Later calls measure elapsed time from this
                // moment.
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                    m_startWaitUpdatingTime = DateTime.Now;

                DateTime dtNow = DateTime.Now;
                // Fails if the session was reset by the connection-lost handler or if more than 30
                // 000 ms have passed. Otherwise it polls the state once per call. For example,
                // with no suitable state, a call at 31 s after the first fails.
                if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID) &&
                    ((dtNow - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT))
                {
                    OcpDeviceState deviceState;
                    OcpStatus answer = m_ocpDeviceManagerProxy.GetState(out deviceState);

                    // Moves on only when the read succeeds, bit 0x10 is set and bit 0x04 is clear.
                    // A state of 0x10 passes, 0x14 does not. A failed read or an unsuitable state
                    // leaves the step unchanged, so the next call polls again until the timeout.
                    if ((OcpStatus.ST_OK == answer) && (0x10 == (((int)deviceState) & 0x10)) && (0x04 != (((int)deviceState) & 0x04)))
                    {
                        OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, deviceState);
                        m_uploadState = UploadState.SendingData;
                    }
                }
                else
                {
                    // A timeout or lost session goes straight to Finished, so End's proxy disposal
                    // and disconnect do not run on this path.
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Device not in updating state to upload {0} on {1}:{2}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.MinValue == m_startWaitUpdatingTime)
                    m_startWaitUpdatingTime = DateTime.Now;

                DateTime dtNow = DateTime.Now;
                if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID) &&
                    ((dtNow - m_startWaitUpdatingTime).TotalMilliseconds <= WAIT_UPDATING_TIME_OUT))
                {
                    OcaDeviceState deviceState;
                    OcaStatus answer = m_ocaDeviceManagerProxy.GetState(out deviceState);

                    // Same bit test as on the OCP path, applied to the OCA device state.
                    if ((OcaStatus.OK == answer) && (0x10 == (((int)deviceState) & 0x10)) && (0x04 != (((int)deviceState) & 0x04)))
                    {
                        OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, deviceState);
                        m_uploadState = UploadState.SendingData;
                    }
                }
                else
                {
                    m_bFailed = true;
                    m_uploadState = UploadState.Finished;
                    OcfHostInterface.LogError("Device not in updating state to upload {0} on {1}:{2}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                }
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Sends out the data of the new firmware to the device.
        /// </summary>
        private void SendData()
        {
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);

            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // MinValue means no packet is outstanding, so this block sends the next one. Calls
                // made while a reply is awaited skip to the response check below.
                if (DateTime.MinValue == m_startAddImageDataCommandTime)
                {
                    // Subscribed only while this packet's reply is awaited. Every exit from the
                    // packet below unsubscribes again.
                    OcpCommandHandlerController.Instance.ResponseReceived += OnOcpResponseReceived;
                    m_startAddImageDataCommandTime = DateTime.Now;

                    // Bytes still unsent, clipped to the packet limit. With a 2500-byte image
                    // after two confirmed packets this is 2500 - 2048 = 452.
                    m_bytesToSend = (UInt32)(m_data.Length - m_bytesSent);

                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    byte[] dataPacket = new byte[m_bytesToSend];

                    // Copies the slice starting at the first unconfirmed byte.
                    Array.Copy(m_data, m_bytesSent, dataPacket, 0, m_bytesToSend);

                    ++m_packetNumber;

                    // False means the command could not be issued asynchronously. On success the
                    // out parameter holds the handle that the reply must carry.
                    if (!m_ocpFirmwareManagerProxy.BeginAddARNIImageData(m_packetNumber, dataPacket, out m_ocpCommandHandle))
                    {
                        m_bFailed = true;
                        // Send failures go to Ending, not Finished. End still issues the end
                        // command once and then, seeing the failure flag, disposes the proxies and
                        // disconnects.
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchronously send out packet {0} for {1} to {2}:{3}",
                            m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                        OcpCommandHandlerController.Instance.ResponseReceived -= OnOcpResponseReceived;
                        // Reset together with the unsubscribe, so the state is back to no packet
                        // outstanding.
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                }

                // Skips the wait when the send above has just failed, since no reply is coming.
                if (!m_bFailed)
                {
                    DateTime dtNow = DateTime.Now;
                    // The session must still be valid, and no more than 15 000 ms may have passed
                    // since this packet was sent.
                    if (OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID) &&
                        ((dtNow - m_startAddImageDataCommandTime).TotalMilliseconds <= ADD_DATA_TIME_OUT))
                    {
                        // The lock is held only for the lookup and the clear. Both branches
                        // release it before any proxy call.
                        Monitor.Enter(m_receivedResponses);
                        if (m_receivedResponses.Contains(m_ocpCommandHandle))
                        {
                            // Clearing also discards handles from unrelated responses that arrived
                            // while waiting.
                            m_receivedResponses.Clear();
                            Monitor.Exit(m_receivedResponses);

                            // Collects the device's result for this packet's handle.
                            OcpStatus answer = m_ocpFirmwareManagerProxy.EndAddARNIImageData(m_ocpCommandHandle);
                            if (OcpStatus.ST_OK == answer)
                            {
                                // The offset advances only after the device accepted the packet,
                                // so a failed packet is never counted.
                                m_bytesSent += (int)m_bytesToSend;
                                // Reports transfer progress from bytes confirmed against the
                                // total, within the first 80 points of the scale.
                                this.NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));
                                // When the last byte is confirmed, the machine moves to
                                // verification. Otherwise it stays in SendingData, and the reset
                                // below makes the next call send the next packet.
                                if (m_bytesSent == m_data.Length)
                                {
                                    m_uploadState = UploadState.VerifyingData;
                                }
                            }
                            else
                            {
                                m_bFailed = true;
                                m_uploadState = UploadState.Ending;
                                OcfHostInterface.LogError("Could not send packet {0} for {1} to {2}:{3}. Result = {4}",
                                    m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                            }
                            // Unsubscribes and resets after every completed reply, successful or
                            // not.
                            OcpCommandHandlerController.Instance.ResponseReceived -= OnOcpResponseReceived;
                            m_startAddImageDataCommandTime = DateTime.MinValue;
                        }
                        else
                        {
                            // No reply yet. The step is unchanged, so the next call checks again.
                            Monitor.Exit(m_receivedResponses);
                        }
                    }
                    else
                    {
                        // The session was lost or 15 s passed without a reply.
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Time out sending packet {0} for {1} to {2}:{3}",
                            m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                        OcpCommandHandlerController.Instance.ResponseReceived -= OnOcpResponseReceived;
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                if (DateTime.MinValue == m_startAddImageDataCommandTime)
                {
                    // The OCA path listens on the firmware proxy's own event instead of a
                    // controller-wide one.
                    m_ocaFirmwareManagerProxy.ResponseReceived += OnOcaResponseReceived;
                    m_startAddImageDataCommandTime = DateTime.Now;

                    m_bytesToSend = (UInt32)(m_data.Length - m_bytesSent);

                    if (MAX_NUMBER_OF_BYTES_PER_PACKET < m_bytesToSend)
                    {
                        m_bytesToSend = MAX_NUMBER_OF_BYTES_PER_PACKET;
                    }

                    byte[] dataPacket = new byte[m_bytesToSend];

                    Array.Copy(m_data, m_bytesSent, dataPacket, 0, m_bytesToSend);

                    ++m_packetNumber;

                    // Same packet logic as on the OCP path. The payload is wrapped in an OcaBlob
                    // and IntPtr.Zero is passed as the final argument.
                    if (!m_ocaFirmwareManagerProxy.BeginAddImageData((OcaUint32)m_packetNumber, new OcaBlob(dataPacket), out m_ocaCommandHandle, IntPtr.Zero))
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Could not asynchronously send out packet {0} for {1} to {2}:{3}",
                            m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                        m_ocaFirmwareManagerProxy.ResponseReceived -= OnOcaResponseReceived;
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                }

                if (!m_bFailed)
                {
                    DateTime dtNow = DateTime.Now;
                    if (OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID) &&
                        ((dtNow - m_startAddImageDataCommandTime).TotalMilliseconds <= ADD_DATA_TIME_OUT))
                    {
                        Monitor.Enter(m_receivedResponses);
                        // The OCA handle is cast to UInt32 so it can be found in the list shared
                        // with the OCP path.
                        if (m_receivedResponses.Contains((UInt32)m_ocaCommandHandle))
                        {
                            m_receivedResponses.Clear();
                            Monitor.Exit(m_receivedResponses);

                            OcaStatus answer = m_ocaFirmwareManagerProxy.EndAddImageData(m_ocaCommandHandle);
                            if (OcaStatus.OK == answer)
                            {
                                m_bytesSent += (int)m_bytesToSend;
                                this.NotifyUploadProgress(ProgressCalculator.CalculateProgress(0.0, DATA_TRANSPORT_PROGRESS_PART, m_bytesSent, m_data.Length));
                                if (m_bytesSent == m_data.Length)
                                {
                                    m_uploadState = UploadState.VerifyingData;
                                }
                            }
                            else
                            {
                                m_bFailed = true;
                                m_uploadState = UploadState.Ending;
                                OcfHostInterface.LogError("Could not send packet {0} for {1} to {2}:{3}. Result = {4}",
                                    m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                            }
                            // Unsubscribes from the proxy and resets, so the next call starts a
                            // new packet.
                            m_ocaFirmwareManagerProxy.ResponseReceived -= OnOcaResponseReceived;
                            m_startAddImageDataCommandTime = DateTime.MinValue;
                        }
                        else
                        {
                            Monitor.Exit(m_receivedResponses);
                        }
                    }
                    else
                    {
                        m_bFailed = true;
                        m_uploadState = UploadState.Ending;
                        OcfHostInterface.LogError("Time out sending packet {0} for {1} to {2}:{3}",
                            m_packetNumber, (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                        m_ocaFirmwareManagerProxy.ResponseReceived -= OnOcaResponseReceived;
                        m_startAddImageDataCommandTime = DateTime.MinValue;
                    }
                }
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Verifies whether the data sent to the device was correctly received by it.
        /// </summary>
        private void VerifyData()
        {
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);

            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // Synchronous verify against the stored CRC. Both success and failure go to
                // Ending, and failure only sets the flag, so the device is still asked to end the
                // update.
                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                OcpStatus answer = m_ocpFirmwareManagerProxy.VerifyARNIImage(m_crc);

                if (OcpStatus.ST_OK != answer)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} on {1}:{2} failed. Result = {3}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                }

                m_uploadState = UploadState.Ending;
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                OcfHostInterface.LogInfo("Verifying {0} image on {1}:{2}", (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                // The OCA call takes the CRC wrapped in an OmneoCrc.
                DataTypes.OmneoCrc crc = new DataTypes.OmneoCrc((OcaUint32)m_crc);
                OcaStatus answer = m_ocaFirmwareManagerProxy.VerifyImage(crc);

                if (OcaStatus.OK != answer)
                {
                    m_bFailed = true;
                    OcfHostInterface.LogError("Verification of {0} on {1}:{2} failed. Result = {3}",
                        (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                }

                m_uploadState = UploadState.Ending;
            }
            else
            {
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }
        }

        /// <summary>
        /// Ends the upload and disconnects from the device.
        /// </summary>
        private void End()
        {
            string deviceRegistrationType = m_firmwareUploadManager.GetDeviceRegistrationType(HostOrIpAddress);

            if ("_ocp._tcp.".Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                // The end command is sent only on the first End call, and only while the firmware
                // proxy exists. It is sent even if an earlier step already failed. If the proxy is
                // null the start time stays at MinValue, so the elapsed time below is enormous and
                // the first call times out.
                if (null != m_ocpFirmwareManagerProxy && DateTime.MinValue == m_startEndUploadTime)
                {
                    // Unsubscribed again in the cleanup block below.
                    OcpCommandHandlerController.Instance.ResponseReceived += OnOcpResponseReceived;
                    m_startEndUploadTime = DateTime.Now;

                    OcfHostInterface.LogInfo("Ending upload on {0}:{1}", HostOrIpAddress, Port);

                    if (!m_ocpFirmwareManagerProxy.BeginEndARNIImageUpdate(out m_ocpCommandHandle))
                    {
                        m_bFailed = true;
                        OcfHostInterface.LogError("Command for ending upload of {0} to {1}:{2} failed.",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                    }
                }

                // Set once the end reply arrives. Together with m_bFailed it decides whether the
                // cleanup below runs now.
                bool bIsDone = false;

                if (!m_bFailed)
                {
                    // Elapsed time since the end command was sent.
                    double dDiffTime = (DateTime.Now - m_startEndUploadTime).TotalMilliseconds;
                    if (dDiffTime <= UPLOAD_END_TIME_OUT)
                    {
                        // Keeps the progress moving between 80 and 100 while the device works,
                        // using elapsed time against the 180 s limit.
                        this.NotifyUploadProgress(ProgressCalculator.CalculateAsymptoticProgress(
                            DATA_TRANSPORT_PROGRESS_PART, 100.0 - DATA_TRANSPORT_PROGRESS_PART, dDiffTime, UPLOAD_END_TIME_OUT));

                        Monitor.Enter(m_receivedResponses);
                        // The end command's reply has arrived, so the update is complete apart
                        // from its result.
                        if (m_receivedResponses.Contains(m_ocpCommandHandle))
                        {
                            m_receivedResponses.Clear();
                            Monitor.Exit(m_receivedResponses);
                            bIsDone = true;

                            // Collects the result. A non-OK result fails the upload, but the
                            // cleanup still runs because bIsDone is already true.
                            OcpStatus answer = m_ocpFirmwareManagerProxy.EndEndARNIImageUpdate(m_ocpCommandHandle);
                            if (OcpStatus.ST_OK != answer)
                            {
                                m_bFailed = true;
                                OcfHostInterface.LogError("Ending upload of {0} to {1}:{2} failed. Result = {3}",
                                    (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                            }
                        }
                        else
                        {
                            Monitor.Exit(m_receivedResponses);
                            // No reply yet. If OnOcpConnectionLost has reset the session, the
                            // upload fails. Otherwise the next call waits again.
                            if (!OcpCommandHandlerController.Instance.IsSessionIDValid(m_ocpSessionID))
                            {
                                m_bFailed = true;
                                OcfHostInterface.LogError("Ending upload of {0} to {1}:{2} failed. Connection was closed by the device.",
                                    (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                            }
                        }
                    }
                    else
                    {
                        m_bFailed = true;
                        // Reports the limit in whole seconds, rounded up.
                        OcfHostInterface.LogError("Did not receive response for upload end of {0} on {1}:{2} after {3} seconds.",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, (UPLOAD_END_TIME_OUT + 999) / 1000);
                    }

                }

                // Cleans up only after a failure or a completed end. Otherwise the machine stays
                // in Ending and the next call polls again.
                if (m_bFailed || bIsDone)
                {
                    // Tears down in order: response subscription, firmware proxy, device proxy,
                    // then the session.
                    OcpCommandHandlerController.Instance.ResponseReceived -= OnOcpResponseReceived;
                    if (null != m_ocpFirmwareManagerProxy)
                    {
                        m_ocpFirmwareManagerProxy.Dispose();
                        m_ocpFirmwareManagerProxy = null;
                    }
                    if (null != m_ocpDeviceManagerProxy)
                    {
                        m_ocpDeviceManagerProxy.Dispose();
                        m_ocpDeviceManagerProxy = null;
                    }

                    if (CAP.OCP.Data.SessionID.INVALID != m_ocpSessionID)
                    {
                        OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                        OcfHostInterface.LogInfo("Disconnected from {0}:{1} (session = {2})",
                            HostOrIpAddress, Port, m_ocpSessionID);
                        // Marks the session as gone, so nothing later uses or disconnects it
                        // again.
                        m_ocpSessionID = CAP.OCP.Data.SessionID.INVALID;
                    }

                    m_uploadState = UploadState.Finished;
                }
            }
            else if (FirmwareUploadManagerHelpers.REG_TYPE_OCA.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase)
                || FirmwareUploadManagerHelpers.REG_TYPE_OCA_SEC.Equals(deviceRegistrationType, StringComparison.OrdinalIgnoreCase))
            {
                if (null != m_ocaFirmwareManagerProxy && DateTime.MinValue == m_startEndUploadTime)
                {
                    // The OCA path subscribes on the firmware proxy itself. The cleanup below
                    // unsubscribes before disposing that proxy.
                    m_ocaFirmwareManagerProxy.ResponseReceived += OnOcaResponseReceived;
                    m_startEndUploadTime = DateTime.Now;

                    OcfHostInterface.LogInfo("Ending upload on {0}:{1}", HostOrIpAddress, Port);

                    if (!m_ocaFirmwareManagerProxy.BeginEndActiveImageUpdate(out m_ocaCommandHandle, IntPtr.Zero))
                    {
                        m_bFailed = true;
                        OcfHostInterface.LogError("Command for ending upload of {0} to {1}:{2} failed.",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port);
                    }
                }

                bool bIsDone = false;

                if (!m_bFailed)
                {
                    // Same 180 s limit as on the OCP path, but no progress is reported while
                    // waiting here.
                    if ((DateTime.Now - m_startEndUploadTime).TotalMilliseconds <= UPLOAD_END_TIME_OUT)
                    {
                        Monitor.Enter(m_receivedResponses);
                        if (m_receivedResponses.Contains((UInt32)m_ocaCommandHandle))
                        {
                            m_receivedResponses.Clear();
                            Monitor.Exit(m_receivedResponses);
                            bIsDone = true;

                            OcaStatus answer = m_ocaFirmwareManagerProxy.EndEndActiveImageUpdate(m_ocaCommandHandle);
                            if (OcaStatus.OK != answer)
                            {
                                m_bFailed = true;
                                OcfHostInterface.LogError("Ending upload of {0} to {1}:{2} failed. Result = {3}",
                                    (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, answer);
                            }
                        }
                        else
                        {
                            // No reply yet. The OCA path also accepts the device's own state as
                            // evidence that the update has ended, reconnecting if the session was
                            // lost.
                            Monitor.Exit(m_receivedResponses);

                            // The session is invalid or no longer known to the controller. It
                            // reconnects with the same parameters as Connect, after disposing the
                            // device proxy bound to the old session.
                            if ((OcaSessionID.Invalid == m_ocaSessionID) || (false == OcaCommandHandlerController.Instance.IsSessionIDValid(m_ocaSessionID)))
                            {
                                OcfHostInterface.LogInfo("Trying to make a{0} connection to {1}:{2}", Secure ? " secure" : "n insecure", HostOrIpAddress, Port);
                                if (null != m_ocaDeviceManagerProxy)
                                {
                                    m_ocaDeviceManagerProxy.Dispose();
                                    m_ocaDeviceManagerProxy = null;
                                }

                                OcaConnectParameters ocaConnectionParameters = new Ocp1ConnectParameters(new OcaString(HostOrIpAddress), (OcaUint16)((UInt16)Port), SocketNetworkProtocolType.TcpIp, m_firmwareUploadManager.GetServiceBrowser(deviceRegistrationType, m_firmwareUploadManager.GetDeviceDomainName(HostOrIpAddress)) as Ocp1ServiceBrowser, new OcaString(HostOrIpAddress), Secure, new OcaString(m_firmwareUploadManager.PskIdentity));
                                m_ocaSessionID = OcaCommandHandlerController.Instance.Connect(FirmwareUploadManagerHelpers.FWUT_OCA_NETWORK_ONO, ocaConnectionParameters);

                                if (OcaSessionID.Invalid != m_ocaSessionID)
                                {
                                    OcfHostInterface.LogInfo("Re-connected to {0}:{1} (session = {2})", HostOrIpAddress, Port, m_ocaSessionID);
                                    // Only the device proxy is recreated on the new session. The
                                    // firmware proxy stays as it was.
                                    m_ocaDeviceManagerProxy = new OcaDeviceManagerProxy(m_ocaSessionID);
                                }
                            }

                            // If reconnecting failed, nothing more happens on this call. The next
                            // call retries until the 180 s limit.
                            if (OcaSessionID.Invalid != m_ocaSessionID)
                            {
                                OcaDeviceState deviceState;
                                OcaStatus answer = m_ocaDeviceManagerProxy.GetState(out deviceState);

                                // The reverse of the wait test: bit 0x10 and bit 0x04 must both be
                                // clear. A state of 0x00 passes, 0x10 or 0x04 do not. A pass
                                // counts as done without the end reply.
                                if ((OcaStatus.OK == answer) && (0x10 != (((int)deviceState) & 0x10)) && (0x04 != (((int)deviceState) & 0x04)))
                                {
                                    OcfHostInterface.LogInfo("Device state on {0}:{1} now {2}", HostOrIpAddress, Port, deviceState);
                                    bIsDone = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        m_bFailed = true;
                        OcfHostInterface.LogError("Did not receive response for upload end of {0} on {1}:{2} after {3} seconds.",
                            (DataTypes.OmneoComponent)ComponentType, HostOrIpAddress, Port, (UPLOAD_END_TIME_OUT + 999) / 1000);
                    }

                }

                if (m_bFailed || bIsDone)
                {
                    // Unsubscribes from the proxy's event before disposing the proxy, then
                    // disposes the device proxy and closes the session.
                    if (null != m_ocaFirmwareManagerProxy)
                    {
                        m_ocaFirmwareManagerProxy.ResponseReceived -= OnOcaResponseReceived;
                        m_ocaFirmwareManagerProxy.Dispose();
                        m_ocaFirmwareManagerProxy = null;
                    }
                    if (null != m_ocaDeviceManagerProxy)
                    {
                        m_ocaDeviceManagerProxy.Dispose();
                        m_ocaDeviceManagerProxy = null;
                    }

                    if (OcaSessionID.Invalid != m_ocaSessionID)
                    {
                        OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                        OcfHostInterface.LogInfo("Disconnected from {0}:{1} (session = {2})",
                            HostOrIpAddress, Port, m_ocaSessionID);
                        m_ocaSessionID = OcaSessionID.Invalid;
                    }

                    m_uploadState = UploadState.Finished;
                }
            }
            else
            {
                // Unknown type: nothing to end, so the machine goes to Finished.
                OcfHostInterface.LogError("Unknown registration type {0} on {1}:{2}", deviceRegistrationType, HostOrIpAddress, Port);
                m_bFailed = true;
                m_uploadState = UploadState.Finished;
            }

        }

        /// <summary>
        /// Informs all required parties that the upload has ended.
        /// </summary>
        private void Finish()
        {
            // Outcome rests only on the failure flag. Every failing step sets it before reaching
            // Finished.
            if (m_bFailed)
            {
                this.NotifyUploadStatus(FirmwareUploadStatus.Failed);
            }
            else
            {
                this.NotifyUploadStatus(FirmwareUploadStatus.Succeeded);
                // Progress is forced to 100 only on success. A failed upload keeps its last
                // reported progress.
                this.NotifyUploadProgress(100.0);
            }
        }

        /// <summary>
        /// Informs all interested parties of the upload status.
        /// </summary>
        /// <param name="status">The upload status.</param>
        private void NotifyUploadStatus(FirmwareUploadStatus status)
        {
            // Raised on the thread that runs the step. With no subscriber, nothing is raised.
            if (null != UploadStatus)
            {
                // Event arguments carry component, host and port, so one handler can serve several
                // uploaders.
                UploadStatus(this, new UploadEventArgs(this.ComponentType, this.HostOrIpAddress, this.Port, status));
            }
        }

        /// <summary>
        /// Informs all the interested parties of the upload progress.
        /// </summary>
        /// <param name="progress">The current progress: 0-100.</param>
        private void NotifyUploadProgress(double progress)
        {
            // Same pattern as NotifyUploadStatus, carrying a progress value.
            if (null != UploadProgress)
            {
                UploadProgress(this, new ProgressEventArgs(this.ComponentType, this.HostOrIpAddress, this.Port, progress));
            }
        }

        /// <summary>
        /// Locks the same list that SendData and End lock with Monitor, so additions never
        /// interleave with their lookups.
        /// </summary>
        private void OnOcpResponseReceived(object sender, Ixdalin.CAP.OCP.ResponseReceivedEventArgs e)
        {
            lock (m_receivedResponses)
            {
                // Every handle this event reports is recorded, not just this uploader's. The step
                // methods search only for their own handle and clear the rest when it is found.
                m_receivedResponses.Add(e.Handle);
            }
        }

        private void OnOcaResponseReceived(object sender, Oca.Occ.Proxies.ResponseReceivedEventArgs e)
        {
            lock (m_receivedResponses)
            {
                // Cast to UInt32 so OCA handles share the list with OCP handles.
                m_receivedResponses.Add((UInt32)e.Handle);
            }
        }

        /// <summary>
        /// Ignores lost connections that belong to other sessions.
        /// </summary>
        private void OnOcaConnectionLost(object sender, Oca.Ocf.ConnectionLostEventArgs e)
        {
            if (m_ocaSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCA connection lost for {0}:{1} (session = {2})",
                    HostOrIpAddress, Port, m_ocaSessionID);

                // Disconnects and invalidates the session id. WaitForStateUpdating and SendData
                // then fail on their next call, and the OCA End path reconnects.
                OcaCommandHandlerController.Instance.Disconnect(m_ocaSessionID);
                m_ocaSessionID = OcaSessionID.Invalid;
            }
        }

        private void OnOcpConnectionLost(object sender, Ixdalin.CAP.OCP.ConnectionLostEventArgs e)
        {
            // Ignores lost connections that belong to other sessions.
            if (m_ocpSessionID == e.SessionID)
            {
                OcfHostInterface.LogInfo("OCP connection lost for {0}:{1} (session = {2})",
                    HostOrIpAddress, Port, m_ocpSessionID);

                OcpCommandHandlerController.Instance.Disconnect(m_ocpSessionID);
                // The OCP End path fails on its next poll once this id is INVALID, logging that
                // the device closed the connection.
                m_ocpSessionID = CAP.OCP.Data.SessionID.INVALID;
            }
        }

        #endregion
    }
}
