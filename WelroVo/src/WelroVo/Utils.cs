/*
 * Helpers shared across the library for stream reading, drawing geometry, assembly probing and
 * small numeric conversions. The stream readers lock on the stream itself, so callers sharing one
 * stream never interleave a position change and a read. Array readers fill their results in chunks
 * of at most 64 KiB through a rented buffer, swapping byte order per chunk when the item length
 * asks for it. Drawing helpers turn ContentAlignment flags into fractional offsets and rebuild
 * matrices for child positions. Lock objects kept here let other code serialize font, dictionary,
 * cache and GDI work.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.Internal;
using Serilog;

namespace WelroVo
{
    #pragma warning disable 618

    internal static partial class Utils
    {
        /// <summary>
        /// Tolerance used by Differ, so floats within 0.001 of each other count as equal.
        /// </summary>
        const float epsilon = 0.001f;

        public const int ERR_OFFSET = 1000;

        public const int AssumeFrame1 = 1;

        static readonly object m_GdiLock = new object();

        #pragma warning disable 465
        internal static object GdiLock
        {
            get
            {
                // When GDI locking is off, a fresh object is returned each time, so a lock on it
                // never blocks another caller.
                if (DicomGlobal.LockGdiOperations)
                    return m_GdiLock;

                return new object();
            }
        }

        public static Encoding ASCII { get; } = Encoding.ASCII;

        internal readonly static object CacheReduceLock = new object();

        readonly static SHA256CryptoServiceProvider Sha256Crypto = new SHA256CryptoServiceProvider();

        #pragma warning restore 465

        /// <summary>
        /// Miter joins can stick out up to MiterLimit times half the width, e.g. limit 10 and width
        /// 4 give 20; other joins use the width itself.
        /// </summary>
        internal static float MitreSafetyMargin(this Pen pen) => pen.LineJoin == LineJoin.Miter || pen.LineJoin == LineJoin.MiterClipped
            ? pen.MiterLimit * pen.SafeWidth() / 2
            : pen.SafeWidth();

        /// <summary>
        /// Scales the rectangle by the alignment fractions, e.g. (10,20,100,50) with MiddleRight
        /// gives (110,45).
        /// </summary>
        internal static PointF AlignedPoint(this RectangleF Rect, ContentAlignment contentAlignment) =>
            new PointF(
                Rect.X + Rect.Width * FromAlignment(contentAlignment).Width,
                Rect.Y + Rect.Height * FromAlignment(contentAlignment).Height);

        internal static bool IsCalculatedIdentity(this Matrix m)
        {
            // Elements are m11, m12, m21, m22, dx, dy; the check uses exact equality, so tiny
            // rounding leftovers count as non-identity.
            var f = m.Elements;
            return f[0] == 1
                   && f[1] == 0
                   && f[2] == 0
                   && f[3] == 1
                   && f[4] == 0
                   && f[5] == 0;
        }

        static int MessageID;

        internal static Assembly LoadDynamicAssembly(string RegLocation, string assemblyNameWithoutExt, string keywordInName, bool FailIfMissing)
        {
            var loc = DicomGlobal.GetRegString(RegLocation, DicomGlobal.AssemblyDirectory);

            var assemblyName = assemblyNameWithoutExt;
            string[] exts;

            // Pointer size picks the 64-bit or 32-bit name variants to probe.
            if (IntPtr.Size == 8)
            {
                // The empty entry comes first, so the plain assembly name is always tried before
                // any platform-tagged variant.
                exts = new[] { ""
                             , "x64"
                             , "_x64"
                             , ".x64"
                             , keywordInName
                             , keywordInName + "64"
                             , keywordInName + ".64"
                             , keywordInName + "_x64"
                             };
            }
            else
            {
                exts = new[] { ""
                             , "x86"
                             , "_x86"
                             , ".x86"
                             , keywordInName
                             , keywordInName + "32"
                             , keywordInName + ".32"
                             , keywordInName + "_x86"
                             };
            }

            // For each variant the prefixed name is checked before the suffixed one, and the first
            // file found is loaded.
            for (int i = 0; i < exts.Length; i++)
            {
                var assembly = exts[i];
                var desired = Path.Combine(loc, assembly + assemblyName + ".dll");
                var alternative = Path.Combine(loc, assemblyName + assembly + ".dll");
                if (File.Exists(desired))
                {
                    DicomLogger.LogMessage(null, LogLevel.DEBUG, $"Loading assembly - {desired}");
                    return Assembly.LoadFrom(desired);
                }
                if (File.Exists(alternative))
                {
                    DicomLogger.LogMessage(null, LogLevel.DEBUG, $"Loading assembly - {alternative}");
                    return Assembly.LoadFrom(alternative);
                }
            }

            // Running out of candidates throws only when the caller demands the assembly;
            // otherwise null is returned.
            if (FailIfMissing)
                throw new DicomException(999, "Missing assembly - " + assemblyName);

            return null;
        }

        internal static byte[] BytesAt(this Stream stream, long pos, uint len)
        {
            var data = NewByte(len);
            // Locking the stream keeps the seek and the read together when several threads share
            // it.
            lock (stream)
            {
                stream.Position = pos;
                // A short read throws error 504 rather than returning partly filled data.
                if (stream.Read(data, 0, (int)len) != len)
                    throw new DicomException(504);
            }
            return data;
        }

        /// <summary>
        /// len counts ushort items, not bytes; itemLen is passed on for the byte-order swap.
        /// </summary>
        internal static ushort[] ShortsAt(this Stream stream, long pos, uint len, uint itemLen)
        {
            int cLen;

            var data = NewUshort(len);

            var idx = 0;

            lock (stream)
            {
                stream.Position = pos;
                var rem = len * 2;
                // At least 64 KiB is rented, enough for the largest chunk the loop reads.
                var buf = RentByteArray(Math.Max(64 * 1024, len * 2));

                while (rem > 0)
                {
                    // Reads at most 65536 bytes per pass, e.g. len 40000 means 80000 bytes read as
                    // 65536 then 14464.
                    cLen = Math.Min((int)rem, 65536);
                    if (stream.Read(buf, 0, cLen) != cLen)
                        throw new DicomException(504);
                    if (itemLen > AssumeFrame1)
                        DicomStreamBase.convertEndianness(buf, (uint)cLen, itemLen);
                    // BlockCopy offsets are in bytes, so idx advances by byte count, not item
                    // count.
                    Buffer.BlockCopy(buf, 0, data, idx, cLen);
                    idx += cLen;
                    rem -= (uint)cLen;
                }

                ReturnArray(buf);
            }

            return data;
        }

        internal static bool Differ(float v1, float v2) => Math.Abs(v1 - v2) > epsilon;

        /// <summary>
        /// Same chunked read as ShortsAt, but each item is four bytes, so len items take len*4
        /// bytes.
        /// </summary>
        internal static uint[] IntsAt(this Stream stream, long pos, uint len, uint itemLen)
        {
            int cLen;

            var data = NewUint(len);

            var idx = 0;

            lock (stream)
            {
                stream.Position = pos;
                var rem = len * 4;
                var buf = RentByteArray(Math.Max(64 * 1024, len * 2));

                while (rem > 0)
                {
                    cLen = Math.Min((int)rem, 65536);
                    if (stream.Read(buf, 0, cLen) != cLen)
                        throw new DicomException(504);
                    if (itemLen > 1)
                        DicomStreamBase.convertEndianness(buf, (uint)cLen, itemLen);
                    Buffer.BlockCopy(buf, 0, data, idx, cLen);
                    idx += cLen;
                    rem -= (uint)cLen;
                }

                ReturnArray(buf);
            }

            return data;
        }


        internal static Stream CopyFileStream(Stream Fil)
        {
            // A file-backed stream gets its own read-only handle on the same path, so its position
            // is independent; any other stream is returned unchanged.
            if (Fil is FileStream fs && fs != null && !string.IsNullOrEmpty(fs.Name) && File.Exists(fs.Name))
                return new FileStream(fs.Name, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
            return Fil;
        }

        /// <summary>
        /// Maps an address family to its wildcard listening address; families other than IPv4 and
        /// IPv6 throw error 553.
        /// </summary>
        internal static IPAddress IpAllAddress(AddressFamily Family)
        {
            if (Family == AddressFamily.InterNetwork)
                return IPAddress.Any;
            else if (Family == AddressFamily.InterNetworkV6)
                return IPAddress.IPv6Any;
            throw new DicomException(553);
        }

        /// <summary>
        /// This function returns the position of the most significant bit set 
        /// in the integer.
        /// </summary>
        /// <param name="x">The value to calculate the MSB for.</param>
        public static int Log2(int x)
        {
            // Counts right shifts until x drops to 1, giving floor(log2 x), e.g. 12 to 6 to 3 to 1
            // gives 3; zero, one and negatives give 0.
            byte position = 0;
            while (x > 1)
            {
                position++;
                x >>= 1;
            }
            return position;
        }

        public static int Log2(long x)
        {
            byte position = 0;
            while (x > 1)
            {
                position++;
                x >>= 1;
            }
            return position;
        }

        public static int Log2(uint x)
        {
            byte position = 0;
            while (x > 1)
            {
                position++;
                x >>= 1;
            }
            return position;
        }

        /// <summary>
        /// Zoom to zooom-reduce level.
        /// </summary>
        public static int ZoomToLevel(float Zoom)
        {
            // Zoom of 1 or more is level 0; below that each halving adds a level, e.g. 0.3 gives
            // 1/0.3 truncated to 3, so level 1, and 0.25 gives 4, so level 2.
            while (Zoom >= 1)
                return 0;

            return Log2((int)(1 / Zoom));
        }

        /// <summary>
        /// Euclidean length of the size as a vector, e.g. 3 by 4 gives 5.
        /// </summary>
        internal static float Length(this SizeF sz) =>
            (float)Math.Sqrt(sz.Width * sz.Width + sz.Height * sz.Height);

        internal static SizeF FromAlignment(ContentAlignment alignment)
        {
            var x = 0f;
            // 546 is TopCenter, MiddleCenter and BottomCenter combined (2+32+512); 1092 is the
            // three Right values (4+64+1024).
            if ((((int)alignment) & 546) > 0)  // +Center values
                x = 0.5f;
            if ((((int)alignment) & 1092) > 0) // +Right values
                x = 1f;

            var y = 0f;
            // 112 is the three Middle values (16+32+64) and 1792 the three Bottom values
            // (256+512+1024), e.g. BottomCenter gives (0.5, 1).
            if ((((int)alignment) & 112) > 0)  // +Middle values
                y = 0.5f;
            if ((((int)alignment) & 1792) > 0) // +Bottom values
                y = 1f;

            return new SizeF(x, y);
        }

        internal static readonly object LastFontLock = new object();
        internal static readonly object DictionaryEditLock = new object();

        /// <summary>
        /// Matches hexadecimal literals with a 0x prefix and an optional u suffix.
        /// </summary>
        static readonly Regex LicTokenRegex = new Regex(@"(0x[0-9a-fA-F]+u?)", RegexOptions.Compiled | RegexOptions.Singleline);

        internal static Matrix[] ChildMatrices(Matrix[] Matrices, PointF Point)
        {
            var childMatrices = new Matrix[Matrices.Length];

            for (var i = 0; i < Matrices.Length; i++)
            {
                // Cloning leaves the caller's matrices untouched.
                childMatrices[i] = Matrices[i].Clone();
                // Appending the negated offset clears the translation while keeping scale,
                // rotation and shear; the second translation then sets the offset to Point, e.g.
                // offset (5,7) becomes (Point.X, Point.Y).
                childMatrices[i].Translate(
                    -childMatrices[i].OffsetX,
                    -childMatrices[i].OffsetY,
                    MatrixOrder.Append);
                childMatrices[i].Translate(Point.X, Point.Y, MatrixOrder.Append);
            }
            return childMatrices;
        }

    }

    #pragma warning restore 618
}
