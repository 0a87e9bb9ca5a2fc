// Stand-in transport, shared by the stand-ins for the OCP control library and the OCA library,
// which can't be had. It is not either library's wire format.
//
// Every frame is a 4-byte length in network byte order followed by that many bytes of body.
// - The first frame a client sends is its hello: protocol (1 byte: 0 OCP, 1 OCA), secure flag
//   (1 byte) and the PSK identity in UTF-8 (the rest). There is no TLS here, as .NET has no TLS
//   with pre-shared keys: the secure flag and the identity only travel to the device in this frame.
// - Every later client frame is a command: handle (4 bytes), target (4 bytes: an OCP class ID or
//   an OCA object number), method (2 bytes), then the method's parameters.
// - The device answers each command with a response: the command's handle (4 bytes), status
//   (2 bytes), then the returned values.
// All numbers are in network byte order.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ProtocolStandIns
{
    /// <summary>
    /// One client connection to a device: sends commands and collects their responses on a reader
    /// thread.
    /// </summary>
    public sealed class FrameConnection : IDisposable
    {
        private const int RESPONSE_TIME_OUT = 10000;

        /// <summary>
        /// Handles are unique across all connections, so that replies on one session are never
        /// taken for those of another.
        /// </summary>
        private static int s_lastHandle;

        private readonly TcpClient m_client;
        private readonly NetworkStream m_stream;
        private readonly Dictionary<UInt32, byte[]> m_responses = new Dictionary<UInt32, byte[]>();
        private readonly Dictionary<UInt32, Action<UInt32>> m_callbacks = new Dictionary<UInt32, Action<UInt32>>();
        private bool m_open = true;

        /// <summary>
        /// Raised on the reader thread when the device closes the connection.
        /// </summary>
        public event Action Closed;

        private FrameConnection(TcpClient client)
        {
            m_client = client;
            m_stream = client.GetStream();
        }

        /// <summary>
        /// Connects and sends the hello frame. Returns null when no connection can be made.
        /// </summary>
        public static FrameConnection Open(byte protocol, string host, int port, bool secure, string pskIdentity, bool useIpV6)
        {
            TcpClient client = useIpV6 ? new TcpClient(AddressFamily.InterNetworkV6) : new TcpClient();
            try
            {
                client.Connect(host, port);
                FrameConnection connection = new FrameConnection(client);
                byte[] identity = Encoding.UTF8.GetBytes(pskIdentity ?? string.Empty);
                byte[] hello = new byte[2 + identity.Length];
                hello[0] = protocol;
                hello[1] = (byte)(secure ? 1 : 0);
                identity.CopyTo(hello, 2);
                WriteFrame(connection.m_stream, hello);
                return connection;
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                client.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Starts the reader thread.
        /// </summary>
        public void StartReceiving()
        {
            new Thread(Receive) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends a command. Returns its handle, or 0 if it could not be sent. When responded is
        /// given, it is called with the handle once the response has arrived.
        /// </summary>
        public UInt32 Send(UInt32 target, UInt16 method, byte[] parameters, Action<UInt32> responded)
        {
            UInt32 handle = (UInt32)Interlocked.Increment(ref s_lastHandle);
            byte[] body = new byte[10 + parameters.Length];
            BinaryPrimitives.WriteUInt32BigEndian(body, handle);
            BinaryPrimitives.WriteUInt32BigEndian(body.AsSpan(4), target);
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(8), method);
            parameters.CopyTo(body, 10);

            lock (m_responses)
            {
                if (null != responded)
                    m_callbacks[handle] = responded;
            }

            try
            {
                lock (m_stream)
                {
                    WriteFrame(m_stream, body);
                }
                return handle;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                lock (m_responses)
                {
                    m_callbacks.Remove(handle);
                }
                return 0;
            }
        }

        /// <summary>
        /// Waits for the response to a command. Returns false if none came before the connection
        /// closed or the time-out passed.
        /// </summary>
        public bool Wait(UInt32 handle, out UInt16 status, out byte[] values)
        {
            DateTime end = DateTime.Now.AddMilliseconds(RESPONSE_TIME_OUT);
            byte[] body;
            lock (m_responses)
            {
                while (!m_responses.Remove(handle, out body))
                {
                    TimeSpan left = end - DateTime.Now;
                    if (!m_open || TimeSpan.Zero >= left)
                    {
                        status = 0;
                        values = null;
                        return false;
                    }
                    Monitor.Wait(m_responses, left);
                }
            }
            status = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(4));
            values = body[6..];
            return true;
        }

        /// <summary>
        /// Closes the connection without raising Closed.
        /// </summary>
        public void Dispose()
        {
            lock (m_responses)
            {
                m_open = false;
                Monitor.PulseAll(m_responses);
            }
            m_client.Dispose();
        }

        public static byte[] ReadFrame(Stream stream)
        {
            byte[] length = new byte[4];
            if (4 > stream.ReadAtLeast(length, 4, false))
                return null;

            byte[] body = new byte[BinaryPrimitives.ReadUInt32BigEndian(length)];
            stream.ReadExactly(body);
            return body;
        }

        public static void WriteFrame(Stream stream, byte[] body)
        {
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame, (UInt32)body.Length);
            body.CopyTo(frame, 4);
            stream.Write(frame);
        }

        private void Receive()
        {
            try
            {
                byte[] body;
                while (null != (body = ReadFrame(m_stream)))
                {
                    UInt32 handle = BinaryPrimitives.ReadUInt32BigEndian(body);
                    Action<UInt32> responded;
                    lock (m_responses)
                    {
                        m_responses[handle] = body;
                        m_callbacks.Remove(handle, out responded);
                        Monitor.PulseAll(m_responses);
                    }
                    responded?.Invoke(handle);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }

            bool lost;
            lock (m_responses)
            {
                lost = m_open;
                m_open = false;
                Monitor.PulseAll(m_responses);
            }
            if (lost)
                Closed?.Invoke();
        }
    }

    /// <summary>
    /// The open connections of one protocol's command handler controller, by session number.
    /// Session number 0 stands for no session.
    /// </summary>
    public sealed class SessionTable
    {
        private readonly Dictionary<int, FrameConnection> m_connections = new Dictionary<int, FrameConnection>();
        private int m_lastID;
        /// <summary>
        /// Held while a session is closed and while its loss is told, so the two never overlap.
        /// </summary>
        private readonly object m_closing = new object();

        /// <summary>
        /// Raised when the device drops a session's connection; not raised by Close.
        /// </summary>
        public event Action<int> ConnectionLost;

        public int Open(byte protocol, string host, int port, bool secure, string pskIdentity, bool useIpV6)
        {
            FrameConnection connection = FrameConnection.Open(protocol, host, port, secure, pskIdentity, useIpV6);
            if (null == connection)
                return 0;

            int id = Interlocked.Increment(ref m_lastID);
            lock (m_connections)
            {
                m_connections[id] = connection;
            }
            connection.Closed += () =>
            {
                lock (m_closing)
                {
                    if (null != Remove(id))
                        ConnectionLost?.Invoke(id);
                }
            };
            connection.StartReceiving();
            return id;
        }

        public bool IsOpen(int id)
        {
            return null != Get(id);
        }

        /// <summary>
        /// Sends a command on a session. Returns its handle, or 0 if it could not be sent.
        /// </summary>
        public UInt32 Send(int id, UInt32 target, UInt16 method, byte[] parameters, Action<UInt32> responded)
        {
            FrameConnection connection = Get(id);
            return null == connection ? 0 : connection.Send(target, method, parameters, responded);
        }

        /// <summary>
        /// Waits for the response to a command sent on a session. Returns false if there is none.
        /// </summary>
        public bool Wait(int id, UInt32 handle, out UInt16 status, out byte[] values)
        {
            FrameConnection connection = Get(id);
            status = 0;
            values = null;
            return null != connection && 0 != handle && connection.Wait(handle, out status, out values);
        }

        private FrameConnection Get(int id)
        {
            lock (m_connections)
            {
                FrameConnection connection;
                return m_connections.TryGetValue(id, out connection) ? connection : null;
            }
        }

        /// <summary>
        /// Closes a session; once this returns, no handler of its loss is still running.
        /// </summary>
        public void Close(int id)
        {
            lock (m_closing)
            {
                Remove(id)?.Dispose();
            }
        }

        private FrameConnection Remove(int id)
        {
            lock (m_connections)
            {
                FrameConnection connection;
                return m_connections.Remove(id, out connection) ? connection : null;
            }
        }
    }
}
