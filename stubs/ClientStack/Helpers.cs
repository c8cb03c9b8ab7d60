// Stand-in for the maker's client stack (helper classes): written from what the uploaders call.
using System;
using System.Buffers.Binary;

namespace Ixdalin.Omneo.Helpers
{
    /// <summary>
    /// Base of the stack's disposable classes: Dispose() runs Dispose(true) once.
    /// </summary>
    public abstract class BaseClass : IDisposable
    {
        protected Boolean Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// Writes values in network byte order (big-endian) into the buffer it is given.
    /// </summary>
    public sealed class NetworkBinaryWriter : IDisposable
    {
        private readonly Byte[] m_buffer;
        private Int32 m_position;

        public NetworkBinaryWriter(Byte[] buffer)
        {
            m_buffer = buffer;
        }

        public void Write(Byte value)
        {
            m_buffer[m_position++] = value;
        }

        public void Write(UInt16 value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(m_buffer.AsSpan(m_position), value);
            m_position += 2;
        }

        public void Write(UInt32 value)
        {
            BinaryPrimitives.WriteUInt32BigEndian(m_buffer.AsSpan(m_position), value);
            m_position += 4;
        }

        public void Write(Byte[] data, Int32 offset, Int32 count)
        {
            Array.Copy(data, offset, m_buffer, m_position, count);
            m_position += count;
        }

        /// <summary>
        /// The buffer keeps what was written.
        /// </summary>
        public void Close()
        {
        }

        public void Dispose()
        {
            Close();
        }
    }

    public static class ProgressCalculator
    {
        /// <summary>
        /// Maps done of total onto the range that starts at start and is part wide.
        /// </summary>
        public static Double CalculateProgress(Double start, Double part, Int32 done, Int32 total)
        {
            return start + part * done / total;
        }
    }
}
