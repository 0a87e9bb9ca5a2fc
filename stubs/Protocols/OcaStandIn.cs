// Stand-in for the OCA library (Oca.*), which can't be had. It holds only the members that the
// tool calls and does their work over the stand-in transport in Transport.cs. There is no TLS, as
// .NET has no TLS with pre-shared keys: the secure flag and the PSK identity only travel to the
// device in the connection's first frame.
using System;
using System.Buffers.Binary;

using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies;
using Oca.Ocf;
using Oca.Ocp1;
using ProtocolStandIns;

namespace Oca.HostInterface.Interfaces
{
    public enum OcaSessionID
    {
        Invalid = 0,
    }

    /// <summary>
    /// How to reach a device; each protocol has its own kind.
    /// </summary>
    public abstract class OcaConnectParameters
    {
    }
}

namespace Oca.Occ.DataTypes
{
    public class OcaString
    {
        public OcaString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public struct OcaUint16
    {
        public OcaUint16(UInt16 value)
        {
            Value = value;
        }

        public UInt16 Value { get; }

        public static implicit operator OcaUint16(UInt16 value)
        {
            return new OcaUint16(value);
        }
    }

    public struct OcaUint32
    {
        public OcaUint32(UInt32 value)
        {
            Value = value;
        }

        public UInt32 Value { get; }

        public static implicit operator OcaUint32(UInt32 value)
        {
            return new OcaUint32(value);
        }

        public static explicit operator UInt32(OcaUint32 value)
        {
            return value.Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }
    }

    public class OcaBlob
    {
        public OcaBlob(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}

namespace Oca.Occ.DataTypes.Framework
{
    public enum OcaStatus : ushort
    {
        OK = 0,
        BadFormat = 4,
        InvalidRequest = 9,
        ProcessingFailed = 10,
        BadMethod = 11,
        Timeout = 13,
    }
}

namespace Oca.Occ.DataTypes.Management
{
    /// <summary>
    /// A component of the device by number, as the manufacturer numbers them.
    /// </summary>
    public enum OcaComponent : ushort
    {
    }

    [Flags]
    public enum OcaDeviceState : ushort
    {
        Operational = 0x01,
        Error = 0x04,
        Updating = 0x10,
    }
}

namespace Oca.Ocp1
{
    public enum SocketNetworkProtocolType
    {
        TcpIp,
    }

    /// <summary>
    /// A browser for devices registered over DNS-SD. The stand-in browses nothing.
    /// </summary>
    public class Ocp1ServiceBrowser
    {
    }

    /// <summary>
    /// An OCP.1 connection over TCP/IP to a known host and port; the service browser and name are
    /// not needed for it.
    /// </summary>
    public class Ocp1ConnectParameters : OcaConnectParameters
    {
        public Ocp1ConnectParameters(OcaString hostOrIpAddress, OcaUint16 port, SocketNetworkProtocolType protocolType,
            Ocp1ServiceBrowser serviceBrowser, OcaString serviceName, bool secure, OcaString pskIdentity)
        {
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Secure = secure;
            PskIdentity = pskIdentity;
        }

        public OcaString HostOrIpAddress { get; }

        public OcaUint16 Port { get; }

        public bool Secure { get; }

        public OcaString PskIdentity { get; }
    }
}

namespace Oca.Ocf
{
    public sealed class OcaCommandHandlerController
    {
        private const byte PROTOCOL = 1;

        private OcaCommandHandlerController()
        {
            Sessions.ConnectionLost += id =>
                ConnectionLost?.Invoke(this, new ConnectionLostEventArgs((OcaSessionID)id));
        }

        public static OcaCommandHandlerController Instance { get; } = new OcaCommandHandlerController();

        internal SessionTable Sessions { get; } = new SessionTable();

        /// <summary>
        /// Raised when the device drops a session's connection; Disconnect raises nothing.
        /// </summary>
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Connects to the device. The network object number names the host's own network object,
        /// which the stand-in does not keep.
        /// </summary>
        public OcaSessionID Connect(OcaUint32 networkObjectNumber, OcaConnectParameters connectParameters)
        {
            Ocp1ConnectParameters parameters = connectParameters as Ocp1ConnectParameters;
            if (null == parameters)
                return OcaSessionID.Invalid;

            return (OcaSessionID)Sessions.Open(PROTOCOL, parameters.HostOrIpAddress.Value, parameters.Port.Value,
                parameters.Secure, parameters.PskIdentity?.Value, false);
        }

        public void Disconnect(OcaSessionID sessionID)
        {
            Sessions.Close((int)sessionID);
        }

        public bool IsSessionIDValid(OcaSessionID sessionID)
        {
            return Sessions.IsOpen((int)sessionID);
        }
    }

    public class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; }
    }

    /// <summary>
    /// The host's log, written to the console.
    /// </summary>
    public static class OcfHostInterface
    {
        public static void LogInfo(string format, params object[] args)
        {
            Console.WriteLine("INFO: " + format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Console.WriteLine("WARNING: " + format, args);
        }

        public static void LogError(string format, params object[] args)
        {
            Console.WriteLine("ERROR: " + format, args);
        }
    }
}

namespace Oca.Occ.Proxies
{
    public class ResponseReceivedEventArgs : EventArgs
    {
        public ResponseReceivedEventArgs(OcaUint32 handle)
        {
            Handle = handle;
        }

        public OcaUint32 Handle { get; }
    }

    /// <summary>
    /// Calls the methods of one object of the device on one session.
    /// </summary>
    public abstract class OcaProxy : IDisposable
    {
        private readonly UInt32 m_objectNumber;
        private OcaSessionID m_sessionID;

        protected OcaProxy(OcaSessionID sessionID, UInt32 objectNumber)
        {
            m_sessionID = sessionID;
            m_objectNumber = objectNumber;
        }

        /// <summary>
        /// Raised with the handle of each command sent by a Begin call once its response arrives.
        /// </summary>
        public event EventHandler<ResponseReceivedEventArgs> ResponseReceived;

        public void Dispose()
        {
            m_sessionID = OcaSessionID.Invalid;
            ResponseReceived = null;
        }

        protected OcaStatus Call(UInt16 methodID, byte[] parameters, out byte[] values)
        {
            return Receive(OcaCommandHandlerController.Instance.Sessions.Send(
                (int)m_sessionID, m_objectNumber, methodID, parameters, null), out values);
        }

        protected bool BeginCall(UInt16 methodID, byte[] parameters, out OcaUint32 handle)
        {
            UInt32 sent = OcaCommandHandlerController.Instance.Sessions.Send(
                (int)m_sessionID, m_objectNumber, methodID, parameters, OnResponseReceived);
            handle = sent;
            return 0 != sent;
        }

        protected OcaStatus Receive(OcaUint32 handle, out byte[] values)
        {
            UInt16 status;
            return OcaCommandHandlerController.Instance.Sessions.Wait((int)m_sessionID, (UInt32)handle, out status, out values)
                ? (OcaStatus)status : OcaStatus.Timeout;
        }

        /// <summary>
        /// Encodes a blob, after the given number of leading bytes, as its 2-byte length and data.
        /// </summary>
        protected static byte[] Encode(int leadingBytes, OcaBlob blob)
        {
            byte[] parameters = new byte[leadingBytes + 2 + blob.Data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(parameters.AsSpan(leadingBytes), (UInt16)blob.Data.Length);
            blob.Data.CopyTo(parameters, leadingBytes + 2);
            return parameters;
        }

        private void OnResponseReceived(UInt32 handle)
        {
            ResponseReceived?.Invoke(this, new ResponseReceivedEventArgs(handle));
        }
    }
}

namespace Oca.Occ.Proxies.Managers
{
    public class OcaDeviceManagerProxy : OcaProxy
    {
        private const UInt32 OBJECT_NUMBER = 1;
        private const UInt16 GETSTATE_METHODID = 0x030D;

        public OcaDeviceManagerProxy(OcaSessionID sessionID) : base(sessionID, OBJECT_NUMBER)
        {
        }

        public OcaStatus GetState(out OcaDeviceState state)
        {
            byte[] values;
            OcaStatus status = Call(GETSTATE_METHODID, new byte[0], out values);
            state = OcaStatus.OK == status ? (OcaDeviceState)BinaryPrimitives.ReadUInt16BigEndian(values) : 0;
            return status;
        }
    }

    /// <summary>
    /// The calls run in order: BeginActiveImageUpdate, AddImageData for each chunk, VerifyImage,
    /// then EndActiveImageUpdate.
    /// </summary>
    public class OcaFirmwareManagerProxy : OcaProxy
    {
        private const UInt32 OBJECT_NUMBER = 3;
        private const UInt16 BEGINACTIVEIMAGEUPDATE_METHODID = 0x0303;
        private const UInt16 ADDIMAGEDATA_METHODID = 0x0304;
        private const UInt16 VERIFYIMAGE_METHODID = 0x0305;
        private const UInt16 ENDACTIVEIMAGEUPDATE_METHODID = 0x0306;

        public OcaFirmwareManagerProxy(OcaSessionID sessionID) : base(sessionID, OBJECT_NUMBER)
        {
        }

        public OcaStatus BeginActiveImageUpdate(OcaComponent component)
        {
            byte[] parameters = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(parameters, (UInt16)component);
            byte[] values;
            return Call(BEGINACTIVEIMAGEUPDATE_METHODID, parameters, out values);
        }

        public bool BeginAddImageData(OcaUint32 id, OcaBlob imageData, out OcaUint32 handle, IntPtr context)
        {
            byte[] parameters = Encode(4, imageData);
            BinaryPrimitives.WriteUInt32BigEndian(parameters, (UInt32)id);
            return BeginCall(ADDIMAGEDATA_METHODID, parameters, out handle);
        }

        public OcaStatus EndAddImageData(OcaUint32 handle)
        {
            byte[] values;
            return Receive(handle, out values);
        }

        public OcaStatus VerifyImage(OcaBlob verifyData)
        {
            byte[] values;
            return Call(VERIFYIMAGE_METHODID, Encode(0, verifyData), out values);
        }

        public bool BeginEndActiveImageUpdate(out OcaUint32 handle, IntPtr context)
        {
            return BeginCall(ENDACTIVEIMAGEUPDATE_METHODID, new byte[0], out handle);
        }

        public OcaStatus EndEndActiveImageUpdate(OcaUint32 handle)
        {
            byte[] values;
            return Receive(handle, out values);
        }
    }
}
