// Stand-in for a DSS or OKP device: its firmware manager, served over the stub stack's TCP frames
// (see stubs/ClientStack/Transport.cs), as far as the uploaders' proxies call it. No real device is
// driven; the image is kept in memory.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.Stubs;
using Oca.Occ.DataTypes;

namespace DeviceStandIn
{
    public sealed class FirmwareDevice
    {
        private const Byte BOOTLOADER_MODE = 0;
        private const Byte APPLICATION_MODE = 1;
        private const Byte ERROR_MODE = 2;
        private const Byte STATE_UPDATING = 0x40;
        private const Byte STATE_RECEIVED = 0x44;
        private const Byte STATE_OPERATIONAL = 0x45;

        private readonly Object m_lock = new Object();
        private readonly String m_kind;
        private readonly String m_startProtocol;
        private readonly Byte m_startMode;
        private readonly Int32 m_announcePort;
        private readonly List<TcpClient> m_connections = new List<TcpClient>();
        private readonly MemoryStream m_image = new MemoryStream();
        private TcpListener m_listener;
        private String m_protocol;
        private Byte m_mode;
        private Byte m_state = STATE_OPERATIONAL;
        private UInt32 m_packets;
        private Boolean m_stopped;

        /// <param name="kind">dss or okp</param>
        /// <param name="protocol">ocp or oca, as the device starts</param>
        /// <param name="mode">application, bootloader or error: what StartImageUpdate reports</param>
        /// <param name="port">the TCP port; 0 takes a free one</param>
        /// <param name="announcePort">the UDP port of 127.0.0.1 that hears each service start; 0 for none</param>
        public FirmwareDevice(String kind, String protocol, String mode, Int32 port, Int32 announcePort)
        {
            m_kind = kind;
            m_protocol = m_startProtocol = protocol;
            m_mode = m_startMode = mode == "bootloader" ? BOOTLOADER_MODE : mode == "application" ? APPLICATION_MODE : ERROR_MODE;
            Port = port;
            m_announcePort = announcePort;
        }

        public Int32 Port { get; private set; }

        /// <summary>
        /// The component of the last BeginComponentUpdate.
        /// </summary>
        public UInt16 Component { get; private set; }

        /// <summary>
        /// True when the last VerifyImage matched the bytes received.
        /// </summary>
        public Boolean Verified { get; private set; }

        public Byte[] Image
        {
            get
            {
                lock (m_lock)
                {
                    return m_image.ToArray();
                }
            }
        }

        public void Start()
        {
            m_listener = new TcpListener(IPAddress.Loopback, Port);
            m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start(m_listener);
            Console.WriteLine("Device ({0}) listening on port {1}, {2}, mode {3}", m_kind, Port, m_protocol, m_mode);
            Announce();
        }

        /// <summary>
        /// Closes the listener and every connection.
        /// </summary>
        public void Stop()
        {
            lock (m_lock)
            {
                m_stopped = true;
                CloseAll();
            }
        }

        private void Accept(Object listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = ((TcpListener)listener).AcceptTcpClient();
                    client.NoDelay = true;
                    lock (m_lock)
                    {
                        m_connections.Add(client);
                    }
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
            }
        }

        private void Serve(Object connection)
        {
            TcpClient client = (TcpClient)connection;
            try
            {
                Stream stream = client.GetStream();
                Byte[] request;
                while ((request = FrameLink.Read(stream)) != null)
                {
                    Boolean reboot = false;
                    Byte[] answer;
                    lock (m_lock)
                    {
                        answer = Answer(request, ref reboot);
                    }
                    if (answer != null)
                    {
                        FrameLink.Write(stream, answer);
                    }
                    if (reboot)
                    {
                        Reboot();
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
            }
            client.Dispose();
        }

        /// <summary>
        /// Both protocols put the method's arguments at byte 5: OCP after class ID, method, flag and
        /// the request's leading count; OCA after level, index and parameter count. Both answer a
        /// status, a count of returned values (0 or 1) and the value. Null: no answer wanted.
        /// </summary>
        private Byte[] Answer(Byte[] request, ref Boolean reboot)
        {
            Boolean ocp = m_protocol == "ocp";
            Int32 method = ocp ? request[2] : BinaryPrimitives.ReadUInt16BigEndian(request.AsSpan(2));
            ReadOnlySpan<Byte> arguments = request.AsSpan(5);
            Byte failed = ocp ? (Byte)OcpStatus.OCP_ERROR : (Byte)OcaStatus.ProcessingFailed;
            Int32 beginMethod = !ocp && m_kind == "dss" ? 80 : 71;
            Byte? value = null;
            Boolean ok = true;
            Console.WriteLine("{0} method {1}, {2} argument bytes", m_protocol.ToUpperInvariant(), method, arguments.Length);
            if (method == 70)
            {
                value = m_mode;
                reboot = m_mode == APPLICATION_MODE && (m_kind == "okp" || ocp);
            }
            else if (method == beginMethod)
            {
                Component = BinaryPrimitives.ReadUInt16BigEndian(arguments);
                m_image.SetLength(0);
                m_packets = 0;
                Verified = false;
                m_state = STATE_UPDATING;
            }
            else if (method == 72)
            {
                UInt32 packet = BinaryPrimitives.ReadUInt32BigEndian(arguments);
                Int32 length = BinaryPrimitives.ReadUInt16BigEndian(arguments.Slice(4));
                ok = packet == m_packets + 1 && length == arguments.Length - 6;
                if (ok)
                {
                    m_image.Write(arguments.Slice(6));
                    m_packets = packet;
                    m_state = STATE_RECEIVED;
                }
            }
            else if (method == 73)
            {
                UInt32 crc = BinaryPrimitives.ReadUInt32BigEndian(ocp ? arguments : arguments.Slice(2));
                ok = Verified = crc == Crc32.HashToUInt32(m_image.ToArray());
                m_state = STATE_OPERATIONAL;
            }
            else if (method == 74)
            {
                Console.WriteLine("Summary: component 0x{0:X4}, {1} bytes, {2} packets, CRC-32 0x{3:X8}, {4}", Component, m_image.Length, m_packets, Crc32.HashToUInt32(m_image.ToArray()), Verified ? "verified" : "not verified");
                reboot = m_protocol != m_startProtocol || m_mode != m_startMode;
            }
            else if (method == 75)
            {
                value = m_state;
            }
            else
            {
                ok = false;
            }
            if (ocp && request[3] == 1)
            {
                return null;
            }
            return value.HasValue ? new Byte[] { ok ? (Byte)0 : failed, 1, value.Value } : new Byte[] { ok ? (Byte)0 : failed, 0 };
        }

        /// <summary>
        /// Closes every connection and the listener; about a second later the device listens again
        /// on the same port: in its bootloader over OCP when it ran what it was started with,
        /// otherwise in the mode and protocol it was started in.
        /// </summary>
        private void Reboot()
        {
            lock (m_lock)
            {
                Boolean asStarted = m_mode == m_startMode && m_protocol == m_startProtocol;
                m_mode = asStarted ? BOOTLOADER_MODE : m_startMode;
                m_protocol = asStarted ? "ocp" : m_startProtocol;
                m_state = STATE_OPERATIONAL;
                CloseAll();
            }
            Console.WriteLine("Device rebooting");
            Thread.Sleep(1000);
            lock (m_lock)
            {
                if (!m_stopped)
                {
                    Start();
                }
            }
        }

        private void CloseAll()
        {
            m_listener.Stop();
            foreach (TcpClient connection in m_connections)
            {
                connection.Dispose();
            }
            m_connections.Clear();
        }

        /// <summary>
        /// Sends "registration-type host-name ip port" to the announce port, as the device's DNS-SD
        /// announcement would.
        /// </summary>
        private void Announce()
        {
            if (m_announcePort == 0)
            {
                return;
            }
            String registrationType = m_protocol == "oca" ? "_oca._tcp." : m_mode == BOOTLOADER_MODE ? "_ocp-updt._tcp." : "_ocp._tcp.";
            Byte[] datagram = Encoding.ASCII.GetBytes(String.Format("{0} localhost 127.0.0.1 {1}", registrationType, Port));
            using (UdpClient udp = new UdpClient())
            {
                udp.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, m_announcePort));
            }
        }
    }
}
