// Stand-in for the maker's client stack (its transport), shared by the OCP and OCA stand-ins and by
// the device stand-in. The link is plain TCP: the secure flag and the PSK identity are passed along
// but nothing is encrypted. A frame is a four-byte big-endian length followed by that many bytes.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Ixdalin.Stubs
{
    public static class FrameLink
    {
        public static void Write(Stream stream, Byte[] payload)
        {
            Byte[] frame = new Byte[4 + payload.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
            payload.CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Reads one frame; null when the peer closed the connection.
        /// </summary>
        public static Byte[] Read(Stream stream)
        {
            Byte[] length = ReadExactly(stream, 4);
            return length == null ? null : ReadExactly(stream, BinaryPrimitives.ReadInt32BigEndian(length));
        }

        private static Byte[] ReadExactly(Stream stream, Int32 count)
        {
            Byte[] data = new Byte[count];
            Int32 read = 0;
            while (read < count)
            {
                Int32 got = stream.Read(data, read, count - read);
                if (got == 0)
                {
                    return null;
                }
                read += got;
            }
            return data;
        }
    }

    /// <summary>
    /// The open sessions of one stack: one TCP connection each, numbered from 1.
    /// </summary>
    public sealed class SessionTable
    {
        private readonly ConcurrentDictionary<Int32, TcpClient> m_sessions = new ConcurrentDictionary<Int32, TcpClient>();
        private Int32 m_lastID;

        /// <summary>
        /// Raised with the session's number when a call finds its connection closed.
        /// </summary>
        public event Action<Int32> Lost;

        /// <summary>
        /// Connects to host:port (the host resolved by DNS); 0 when the connection is refused.
        /// </summary>
        public Int32 Open(String host, Int32 port)
        {
            TcpClient client = new TcpClient();
            try
            {
                client.NoDelay = true;
                client.Connect(host, port);
            }
            catch (SocketException)
            {
                client.Dispose();
                return 0;
            }
            Int32 id = Interlocked.Increment(ref m_lastID);
            m_sessions[id] = client;
            return id;
        }

        public void Close(Int32 id)
        {
            TcpClient client;
            if (m_sessions.TryRemove(id, out client))
            {
                client.Dispose();
            }
        }

        public Boolean IsOpen(Int32 id)
        {
            return m_sessions.ContainsKey(id);
        }

        /// <summary>
        /// Sends one frame and, when a response is wanted, reads the device's frame back. Null when
        /// the session is not open or its connection failed; a failed connection raises Lost.
        /// </summary>
        public Byte[] Exchange(Int32 id, Byte[] request, Boolean responseWanted)
        {
            TcpClient client;
            if (!m_sessions.TryGetValue(id, out client))
            {
                return null;
            }
            Byte[] response = null;
            try
            {
                FrameLink.Write(client.GetStream(), request);
                response = responseWanted ? FrameLink.Read(client.GetStream()) : new Byte[0];
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
            {
            }
            if (response == null)
            {
                Lost?.Invoke(id);
            }
            return response;
        }
    }
}
