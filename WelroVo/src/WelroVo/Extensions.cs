/*
 * Adds culture-independent number formatting, little-endian integer reads from a stream, and a
 * disposable wrapper that holds a data set's writer lock for the span of a using block.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
namespace WelroVo
{
    internal static class Extensions
    {
        /// <summary>
        /// Formats with the invariant culture, so the decimal separator is '.'. A format string the
        /// runtime rejects falls back to the default invariant form; for example, 1.5f with "F2"
        /// gives "1.50".
        /// </summary>
        static public string ToInvariantString(this float f, string format)
        {
            string rc = null;
            try
            {
                if (!string.IsNullOrEmpty(format))
                    rc = f.ToString(format, NumberFormatInfo.InvariantInfo);
                else
                    rc = f.ToString(NumberFormatInfo.InvariantInfo);
            }
            catch
            {
                rc = f.ToString(NumberFormatInfo.InvariantInfo);
            }
            return rc;
        }

        /// <summary>
        /// Follows the same fallback rules as the float overload, for doubles.
        /// </summary>
        static public string ToInvariantString(this double d, string format)
        {
            string rc = null;
            try
            {
                if (!string.IsNullOrEmpty(format))
                    rc = d.ToString(format, NumberFormatInfo.InvariantInfo);
                else
                    rc = d.ToString(NumberFormatInfo.InvariantInfo);
            }
            catch
            {
                rc = d.ToString(NumberFormatInfo.InvariantInfo);
            }
            return rc;
        }



        public static ushort ReadUshort(this Stream stream)
        {
            var low = (byte)stream.ReadByte();
            var high = (byte)stream.ReadByte();

            // Bytes arrive least significant first, so 0x34 followed by 0x12 gives 0x1234.
            return (ushort)(low | (high << 8));
        }

        public static uint ReadUint(this Stream stream)
        {
            var b1 = (byte)stream.ReadByte();
            var b2 = (byte)stream.ReadByte();
            var b3 = (byte)stream.ReadByte();
            var b4 = (byte)stream.ReadByte();

            // Little-endian like ReadUshort: the bytes 01 02 03 04 give 0x04030201.
            return ((uint)b1 | ((uint)b2 << 8) | ((uint)b3 << 16) | ((uint)b4 << 24));
        }
    }


    /// <summary>
    /// Takes the writer lock on construction, waiting without a timeout, and releases it on
    /// Dispose, so it belongs in a using block. ReaderWriterLock ties the lock to the acquiring
    /// thread, so Dispose must run on that same thread.
    /// </summary>
    internal class WriterLock : IDisposable
    {
        private readonly System.Threading.ReaderWriterLock m_lock;

        internal WriterLock(DicomDataSet ds)
        {
            m_lock = ds.attributeLock;
            m_lock.AcquireWriterLock(-1);
        }
        
        public void Dispose()
        {
            m_lock.ReleaseWriterLock();
        }
    }
}
