using System;
using System.Buffers.Binary;

namespace Ixdalin.Dalrenex.Helpers
{
    /// <summary>
    /// Base of the disposable classes: Dispose from code or, failing that, from the finalizer.
    /// </summary>
    public abstract class BaseClass : IDisposable
    {
        ~BaseClass()
        {
            Dispose(false);
        }

        /// <summary>
        /// True once the object has been disposed.
        /// </summary>
        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the object; disposing is false when called from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Disposed = true;
        }
    }

    /// <summary>
    /// Writes values into the byte array it is given, in network byte order.
    /// </summary>
    public sealed class NetworkBinaryWriter : IDisposable
    {
        private readonly byte[] m_buffer;
        private int m_position;

        public NetworkBinaryWriter(byte[] buffer)
        {
            m_buffer = buffer;
        }

        public void Write(byte value)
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

        public void Write(byte[] buffer, int index, int count)
        {
            Array.Copy(buffer, index, m_buffer, m_position, count);
            m_position += count;
        }

        public void Dispose()
        {
        }
    }

    public static class ProgressCalculator
    {
        /// <summary>
        /// The progress after done of total: start plus that share of range.
        /// </summary>
        public static double CalculateProgress(double start, double range, double done, double total)
        {
            return start + range * done / total;
        }

        /// <summary>
        /// A progress that rises with the elapsed time toward start plus range without reaching it:
        /// at the time-out it has covered 1 - 1/e of the range.
        /// </summary>
        public static double CalculateAsymptoticProgress(double start, double range, double elapsed, double timeOut)
        {
            return start + range * (1.0 - Math.Exp(-elapsed / timeOut));
        }
    }
}
