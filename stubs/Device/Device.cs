// Device stand-in: a plain stand-in for a networked audio device, which is not rebuilt here. It
// lets the tool's code run: it listens on 127.0.0.1 only and answers the OCP and OCA calls of an
// image update from its own state, over the stand-in transport of stubs/Protocols/Transport.cs.
//
//   dotnet run --project stubs/Device -- <port> [folder]
//
// A verified image is written into the folder when its update ends.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using ProtocolStandIns;

namespace DeviceStandIn
{
    public sealed class Device : IDisposable
    {
        // The classes and objects, and their methods, as the stand-in proxies address them.
        private const UInt32 OCP_DEVICE_MANAGER = 0x01;
        private const UInt16 OCP_GET_STATE = 1;
        private const UInt32 OCP_ARNI_FIRMWARE_MANAGER = 0x0301;
        private const UInt16 OCP_BEGIN_UPDATE = 1;
        private const UInt16 OCP_ADD_IMAGE_DATA = 2;
        private const UInt16 OCP_VERIFY_IMAGE = 3;
        private const UInt16 OCP_END_UPDATE = 4;
        private const UInt32 OCA_DEVICE_MANAGER = 1;
        private const UInt16 OCA_GET_STATE = 0x030D;
        private const UInt32 OCA_FIRMWARE_MANAGER = 3;
        private const UInt16 OCA_BEGIN_UPDATE = 0x0303;
        private const UInt16 OCA_ADD_IMAGE_DATA = 0x0304;
        private const UInt16 OCA_VERIFY_IMAGE = 0x0305;
        private const UInt16 OCA_END_UPDATE = 0x0306;
        private const string OCP_IMAGE_NAME = "arni-image.bin";

        private readonly TcpListener m_listener;
        private readonly string m_folder;
        private readonly TextWriter m_log;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private readonly object m_lock = new object();

        private OcaDeviceState m_state = OcaDeviceState.Operational;
        /// <summary>
        /// The connection whose update is pending, or null when none is.
        /// </summary>
        private TcpClient m_updater;
        private string m_imageName;
        private MemoryStream m_image;
        private bool m_verified;

        /// <summary>
        /// Starts listening; port 0 takes a free port.
        /// </summary>
        public Device(int port, string folder, TextWriter log)
        {
            m_folder = folder;
            m_log = TextWriter.Synchronized(log);
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public static int Main(string[] args)
        {
            if (1 > args.Length)
            {
                Console.WriteLine("usage: Device <port> [folder]");
                return 2;
            }

            string folder = 1 < args.Length ? args[1] : ".";
            Device device = new Device(int.Parse(args[0]), folder, Console.Out);
            Console.WriteLine("Device stand-in listening on 127.0.0.1:{0}; images go to {1}", device.Port, Path.GetFullPath(folder));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Stops listening and drops every connection.
        /// </summary>
        public void Dispose()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (TcpClient client in m_clients)
                    client.Dispose();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    lock (m_clients)
                    {
                        m_clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            // Dispose stops the listener, maybe before this thread has begun to accept.
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            EndPoint peer = client.Client.RemoteEndPoint;
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] hello = FrameConnection.ReadFrame(stream) ?? throw new EndOfStreamException();
                bool oca = 1 == hello[0];
                m_log.WriteLine("{0} connection from {1}: {2}, PSK identity '{3}'", oca ? "OCA" : "OCP", peer,
                    1 == hello[1] ? "secure" : "insecure", Encoding.UTF8.GetString(hello, 2, hello.Length - 2));

                byte[] command;
                while (null != (command = FrameConnection.ReadFrame(stream)))
                {
                    byte[] values;
                    OcaStatus status = Execute(client, oca, BinaryPrimitives.ReadUInt32BigEndian(command.AsSpan(4)),
                        BinaryPrimitives.ReadUInt16BigEndian(command.AsSpan(8)), command.AsSpan(10), out values);

                    byte[] response = new byte[6 + values.Length];
                    Array.Copy(command, response, 4);
                    BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4), (UInt16)status);
                    values.CopyTo(response, 6);
                    FrameConnection.WriteFrame(stream, response);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }

            client.Dispose();
            lock (m_lock)
            {
                if (client == m_updater)
                {
                    m_log.WriteLine("update abandoned: discarded {0} bytes", m_image.Length);
                    EndUpdate();
                }
            }
            m_log.WriteLine("connection from {0} closed", peer);
        }

        private OcaStatus Execute(TcpClient client, bool oca, UInt32 target, UInt16 method, ReadOnlySpan<byte> parameters, out byte[] values)
        {
            values = new byte[0];
            lock (m_lock)
            {
                try
                {
                    switch ((oca, target, method))
                    {
                        case (false, OCP_DEVICE_MANAGER, OCP_GET_STATE):
                        case (true, OCA_DEVICE_MANAGER, OCA_GET_STATE):
                            values = new byte[2];
                            BinaryPrimitives.WriteUInt16BigEndian(values, (UInt16)m_state);
                            return OcaStatus.OK;
                        case (false, OCP_ARNI_FIRMWARE_MANAGER, OCP_BEGIN_UPDATE):
                            return Begin(client, OCP_IMAGE_NAME);
                        case (true, OCA_FIRMWARE_MANAGER, OCA_BEGIN_UPDATE):
                            return Begin(client, "component-" + BinaryPrimitives.ReadUInt16BigEndian(parameters) + ".bin");
                        case (false, OCP_ARNI_FIRMWARE_MANAGER, OCP_ADD_IMAGE_DATA):
                            // One leading byte, then as over OCA: id, length and data.
                            return Add(parameters.Slice(1));
                        case (true, OCA_FIRMWARE_MANAGER, OCA_ADD_IMAGE_DATA):
                            return Add(parameters);
                        case (false, OCP_ARNI_FIRMWARE_MANAGER, OCP_VERIFY_IMAGE):
                            // One leading byte, then the CRC.
                            return Verify(BinaryPrimitives.ReadUInt32BigEndian(parameters.Slice(1)));
                        case (true, OCA_FIRMWARE_MANAGER, OCA_VERIFY_IMAGE):
                            // A blob: its length, then the CRC.
                            return Verify(BinaryPrimitives.ReadUInt32BigEndian(parameters.Slice(2)));
                        case (false, OCP_ARNI_FIRMWARE_MANAGER, OCP_END_UPDATE):
                        case (true, OCA_FIRMWARE_MANAGER, OCA_END_UPDATE):
                            return End();
                        default:
                            return OcaStatus.BadMethod;
                    }
                }
                catch (ArgumentOutOfRangeException)
                {
                    return OcaStatus.BadFormat;
                }
            }
        }

        private OcaStatus Begin(TcpClient client, string imageName)
        {
            if (null != m_updater)
            {
                m_log.WriteLine("begin update of {0} refused: an update is pending", imageName);
                return OcaStatus.InvalidRequest;
            }

            m_updater = client;
            m_imageName = imageName;
            m_image = new MemoryStream();
            m_verified = false;
            m_state = OcaDeviceState.Updating;
            m_log.WriteLine("begin update of {0}", imageName);
            return OcaStatus.OK;
        }

        private OcaStatus Add(ReadOnlySpan<byte> parameters)
        {
            if (null == m_updater)
                return OcaStatus.InvalidRequest;

            UInt32 id = BinaryPrimitives.ReadUInt32BigEndian(parameters);
            UInt16 length = BinaryPrimitives.ReadUInt16BigEndian(parameters.Slice(4));
            m_image.Write(parameters.Slice(6, length));
            m_verified = false;
            m_log.WriteLine("received {0} bytes in packet {1}, {2} in all", length, id, m_image.Length);
            return OcaStatus.OK;
        }

        private OcaStatus Verify(UInt32 crc)
        {
            if (null == m_updater)
                return OcaStatus.InvalidRequest;

            UInt32 received = Crc32.HashToUInt32(m_image.ToArray());
            m_verified = crc == received;
            m_log.WriteLine("verify: CRC sent {0:X8}, of the bytes received {1:X8}: {2}", crc, received,
                m_verified ? "ok" : "mismatch");
            return m_verified ? OcaStatus.OK : OcaStatus.ProcessingFailed;
        }

        private OcaStatus End()
        {
            if (null == m_updater)
                return OcaStatus.InvalidRequest;

            if (m_verified)
            {
                string path = Path.Combine(m_folder, m_imageName);
                File.WriteAllBytes(path, m_image.ToArray());
                m_log.WriteLine("end update: wrote {0} ({1} bytes)", path, m_image.Length);
            }
            else
            {
                m_log.WriteLine("end update: discarded the unverified image ({0} bytes)", m_image.Length);
            }
            EndUpdate();
            return OcaStatus.OK;
        }

        private void EndUpdate()
        {
            m_updater = null;
            m_image = null;
            m_state = OcaDeviceState.Operational;
        }
    }
}
