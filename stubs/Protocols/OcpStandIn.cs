// Stand-in for the OCP control library (Ixdalin.CAP.OCP), which can't be had. It holds only the
// members that the tool calls and does their work over the stand-in transport in Transport.cs.
// There is no TLS: the secure flag only travels to the device in the connection's first frame.
using System;
using System.Buffers.Binary;

using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using ProtocolStandIns;

namespace Ixdalin.CAP.OCP.Data
{
    public enum SessionID
    {
        INVALID = 0,
    }

    /// <summary>
    /// Numbered as the device stand-in answers, the same numbers as OcaStatus.
    /// </summary>
    public enum OcpStatus : ushort
    {
        ST_OK = 0,
        ST_BAD_FORMAT = 4,
        ST_INVALID_REQUEST = 9,
        ST_PROCESSING_FAILED = 10,
        ST_BAD_METHOD = 11,
        ST_TIMEOUT = 13,
    }

    public enum OcpComponent : ushort
    {
        ArniApiServer = 1,
        ArniDaemonToolsServer = 2,
    }

    [Flags]
    public enum OcpDeviceState : ushort
    {
        Operational = 0x01,
        Error = 0x04,
        Updating = 0x10,
    }

    public struct OcpClassID
    {
        public OcpClassID(UInt32 value)
        {
            Value = value;
        }

        public UInt32 Value { get; }

        /// <summary>
        /// The ID of a class derived from this one: this ID followed by the sub class number.
        /// </summary>
        public OcpClassID GetSubClassID(byte subClass)
        {
            return new OcpClassID((Value << 8) | subClass);
        }
    }

    public struct OcpMethodID
    {
        public OcpMethodID(OcpClassID classID, byte methodID)
        {
            ClassID = classID;
            MethodID = methodID;
        }

        public OcpClassID ClassID { get; }

        public byte MethodID { get; }
    }
}

namespace Ixdalin.CAP.OCP.IBonjourServices
{
    /// <summary>
    /// A browser for devices registered over DNS-SD. The stand-in browses nothing.
    /// </summary>
    public interface IServiceBrowser
    {
    }
}

namespace Ixdalin.CAP.OCP
{
    public sealed class OcpCommandHandlerController
    {
        private const byte PROTOCOL = 0;

        private OcpCommandHandlerController()
        {
            Sessions.ConnectionLost += id =>
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs((SessionID)id));
        }

        public static OcpCommandHandlerController Instance { get; } = new OcpCommandHandlerController();

        internal SessionTable Sessions { get; } = new SessionTable();

        /// <summary>
        /// Raised with the handle of each command sent by a Begin call once its response arrives.
        /// </summary>
        public event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

        /// <summary>
        /// Raised when the device drops a session's connection; Disconnect raises nothing.
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Connects to the device; the service browser is not needed for a known host.
        /// </summary>
        public SessionID Connect(string hostOrIpAddress, UInt16 port, bool secure, bool useIpV6, IServiceBrowser serviceBrowser)
        {
            return (SessionID)Sessions.Open(PROTOCOL, hostOrIpAddress, port, secure, null, useIpV6);
        }

        public void Disconnect(SessionID sessionID)
        {
            Sessions.Close((int)sessionID);
        }

        public bool IsSessionIDValid(SessionID sessionID)
        {
            return Sessions.IsOpen((int)sessionID);
        }

        internal void OnResponseReceived(UInt32 handle)
        {
            ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs(handle));
        }
    }

    public class ResponseReceivedEventArgs : EventArgs
    {
        public ResponseReceivedEventArgs(UInt32 handle)
        {
            Handle = handle;
        }

        public UInt32 Handle { get; }
    }

    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(SessionID sessionID)
        {
            SessionID = sessionID;
        }

        public SessionID SessionID { get; }
    }
}

namespace Ixdalin.CAP.OCP.Proxies
{
    /// <summary>
    /// Sends a class's commands on one session. The stand-in device sends no events, so a proxy
    /// that subscribes to them gets none.
    /// </summary>
    public abstract class OcpProxy : IDisposable
    {
        private SessionID m_sessionID;

        protected OcpProxy(SessionID sessionID, bool subscribeToEvents)
        {
            m_sessionID = sessionID;
        }

        public void Dispose()
        {
            m_sessionID = SessionID.INVALID;
        }

        protected OcpStatus SendCommandWithResponse(OcpMethodID methodID, byte[] data, out byte[] response)
        {
            UInt32 handle = OcpCommandHandlerController.Instance.Sessions.Send(
                (int)m_sessionID, methodID.ClassID.Value, methodID.MethodID, data, null);
            return EndSendCommandWithResponse(handle, out response);
        }

        /// <summary>
        /// Sends without waiting; the controller's ResponseReceived tells when the response for the
        /// handle has arrived.
        /// </summary>
        protected bool BeginSendCommandWithResponse(OcpMethodID methodID, byte[] data, IntPtr context, out UInt32 handle)
        {
            handle = OcpCommandHandlerController.Instance.Sessions.Send((int)m_sessionID, methodID.ClassID.Value,
                methodID.MethodID, data, OcpCommandHandlerController.Instance.OnResponseReceived);
            return 0 != handle;
        }

        protected OcpStatus EndSendCommandWithResponse(UInt32 handle, out byte[] response)
        {
            UInt16 status;
            return OcpCommandHandlerController.Instance.Sessions.Wait((int)m_sessionID, handle, out status, out response)
                ? (OcpStatus)status : OcpStatus.ST_TIMEOUT;
        }
    }

    public class OcpDeviceManagerProxy : OcpProxy
    {
        public static readonly OcpClassID ClassID = new OcpClassID(1);
        private const byte GETSTATE_METHODID = 1;

        public OcpDeviceManagerProxy(SessionID sessionID, bool subscribeToEvents) : base(sessionID, subscribeToEvents)
        {
        }

        public OcpStatus GetState(out OcpDeviceState state)
        {
            byte[] response;
            OcpStatus status = SendCommandWithResponse(new OcpMethodID(ClassID, GETSTATE_METHODID), new byte[0], out response);
            state = OcpStatus.ST_OK == status ? (OcpDeviceState)BinaryPrimitives.ReadUInt16BigEndian(response) : 0;
            return status;
        }
    }

    /// <summary>
    /// The firmware manager class; device-specific firmware managers derive their commands from its
    /// class ID. The stand-in device keeps no locks, so a lock asked for is not taken.
    /// </summary>
    public class OcpFirmwareManagerProxy : OcpProxy
    {
        public static readonly OcpClassID ClassID = new OcpClassID(3);

        public OcpFirmwareManagerProxy(SessionID sessionID, bool subscribeToEvents, bool lockFirmwareManager)
            : base(sessionID, subscribeToEvents)
        {
        }
    }
}
