/*
 * Collects small helpers of the partial DicomMediaUtilities class: hex hashing and a text banner,
 * a conversion that turns a vendor-private pixel sequence into JPEG-LS frames inside a
 * DicomDataSet, a four-word shift-and-xor pseudo-random generator, and two array reuse schemes.
 * The Hologic conversion merges the sequence's fragments into one buffer, reads the image size and
 * frame offsets from fixed positions in it, then wraps each frame in a built header and end marker
 * before importing them as pixel data. Pooling goes through the shared ArrayPool, while
 * WeakArrayCache keeps a static, lock-guarded list of weak references to large arrays so they can
 * be handed out again until the garbage collector reclaims them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using WelroVo;
using WelroVo.Enums;
using WelroVo.UIDs;

internal static partial class DicomMediaUtilities
{

    #region Strings

    /// <summary>
    /// Characters outside ASCII are encoded as '?' before hashing, so strings that differ only in
    /// such characters give the same result.
    /// </summary>
    public static string HashStringToHex(string value) =>
        HashBytesToHex(Encoding.ASCII.GetBytes(value));

    /// <summary>
    /// Each hash byte becomes two uppercase hex digits; SelectMany flattens those strings into
    /// characters and Join concatenates them, so the output is twice as long as the hash.
    /// </summary>
    public static string HashBytesToHex(byte[] value) =>
        String.Join(String.Empty,
            hashProvider.ComputeHash(value).SelectMany(v => v.ToString("X2")));

    public static string FormatBanner(string text, string indent = "")
    {
        int maxWidth = 50;
        int start = 0;
        // Centres text in a 50-wide field: a 10-character text gets (50-10)/2 = 20 leading spaces,
        // while text of 50 or more characters gets none and runs past the star lines.
        if (text.Length < maxWidth)
            start = (maxWidth - text.Length) / 2;

        // The indent follows the final newline, so whatever is written next starts indented.
        return
            Environment.NewLine + new String('*', maxWidth) + Environment.NewLine +
            new String(' ', start) + text + Environment.NewLine +
            new String('*', maxWidth) + Environment.NewLine +
            indent;
    }
    #endregion

    #region Hologic

    // converts the private pixel data chunks held in a sequence into
    // standard JPEG-LS frames

    internal static void ConvertHologicPixelFrames(UInt16 pixelTag, DicomDataSet dataset)
    {
        // Registers (7E01,1012) as OB with multiplicity 1-n, the element later read from each
        // sequence item as raw bytes.
        DicomGlobal.AddDictionaryElement(0x7e01, 0x1012, "OB",
            "1-n", "hologic pixel");

        // Forcing SQ lets the value be read as a collection of item datasets; if it is not one,
        // hpc is null and the method returns with only this VR changed.
        dataset[0x7e01, pixelTag].VR = "SQ";
        DicomDataSetCollection hpc = dataset[0x7e01, pixelTag].Value as DicomDataSetCollection;

        // A missing (7E01,0010) value makes this false through the null-conditional chain, which
        // skips the conversion.
        bool isHologic = dataset[0x7e01, 0x10].Value?.ToString().Contains("HOLOGIC") ?? false;

        if (hpc == null)
            return;

        if (!isHologic)
            return;

        dataset.Remove(Keyword.PixelData);

        // The 25-byte header is a template: its precision, height, width and near bytes are
        // overwritten below, and the same array is copied into every frame.
        byte[] header = new byte[] {
            0xFF, 0xD8,                                     // Start Of Image
            0xFF, 0xF7,                                     // SOF 55 High-Performance Jpeg Start Of Frame (5,1,2)
            0x00, 11,                                       // Length
            0x08,                                           // Data precision
            0x00, 0x04,                                     // Height
            0x00, 0x04,                                     // Width
            0x01,                                           // Components in frame = 1
            0x01, 0x11, 0,                                  // C1
            0xFF, 0xDA,                                     // Start of JPEG coding parameters (5,1,2)
            0x00, 0x08,                                     // Length
            0x01,                                           // n
            0x01, 0x00,                                     // C1

            0x00,                                           // near
            0x00,                                           // ignored
            0x00,                                           // ignored
            };

        byte[] eoi = new byte[3]
            { 0xFF, 0xD9, 0x00 };

        byte[] pixeldata = new byte[0];

        // merge fragments

        for (int i = 0; i < hpc.Count; i++)
        {
            int length = pixeldata.Length;

            // Each item's bytes are appended in item order by resizing pixeldata and copying onto
            // its end.
            var pdataset = hpc[i][0x7e01, 0x1012].RawData as byte[];

            Array.Resize(ref pixeldata, length + pdataset.Length);
            Array.Copy(pdataset, 0,
                pixeldata, length, pdataset.Length);
        }

        // image description held in the merged data

        if (pixeldata.Length < 1024)
            throw new System.IO.InvalidDataException("Hologic pixel data is too short");

        // Frame count, columns, rows and the near value are read with BitConverter at fixed
        // offsets near the start of the merged buffer.
        short frames = BitConverter.ToInt16(pixeldata, 20);
        int columns = BitConverter.ToInt32(pixeldata, 24);
        int rows = BitConverter.ToInt32(pixeldata, 28);
        int near = BitConverter.ToInt32(pixeldata, 36);

        // Header fields are big-endian, so bytes are swapped: rows stored as 0C 00 at offsets 28
        // and 29 give header[7]=00 and header[8]=0C, height 12. Only the low 16 bits of rows and
        // columns, and the low byte of near, reach the header.
        header[6] = pixeldata[32];
        header[7] = pixeldata[29];
        header[8] = pixeldata[28];
        header[9] = pixeldata[25];
        header[10] = pixeldata[24];
        header[22] = pixeldata[36];

        // frame offsets are held in the last 1024 bytes

        var jpegSegments = new List<byte[]>();

        // Frame i reads its start at table offset i*4 and its end at i*4+4, so the count must keep
        // every read inside the 1024-byte table.
        if (frames < 0 || (long)frames * 4 + 8 > 1024)
            throw new System.IO.InvalidDataException("Invalid Hologic frame count");

        for (int frame = 0; frame < frames; frame++)
        {
            int offsetPosition = pixeldata.Length - 1024 + frame * 4;
            int start = BitConverter.ToInt32(pixeldata, offsetPosition);
            int end = BitConverter.ToInt32(pixeldata, offsetPosition + 4);

            if (start < 0 || end < start || end > pixeldata.Length)
                throw new System.IO.InvalidDataException("Invalid Hologic frame offset");

            int length = end - start;

            // Segments are rounded up to even length: with length 100, 25+100+3 = 128 and all
            // three of FF D9 00 are copied; with 101, 129 masks to 128 and only FF D9 fit.
            byte[] segment = new byte[(header.Length + length + 3) & 0x7FFFFFFE];
            Array.Copy(header, segment, header.Length);
            Array.Copy(pixeldata, start, segment, header.Length, length);
            Array.Copy(eoi, 0, segment, header.Length + length, segment.Length - (header.Length + length));
            jpegSegments.Add(segment);
        }

        // Frames, rows and columns come from the merged buffer, recorded before the private
        // sequence is removed.
        dataset.Add(Keyword.NumberOfFrames, frames);
        dataset.Add(Keyword.Rows, rows);
        dataset.Add(Keyword.Columns, columns);

        dataset.Remove(0x7e01, pixelTag);

        // A near value of zero selects lossless JPEG-LS, any other value lossy.
        dataset.ImportPixelData(jpegSegments, near == 0 ? TransferSyntaxes.JPEGLSLossless : TransferSyntaxes.JPEGLSLossy);
    }

    #endregion Hologic

    #region Random numbers

    /// <summary>
    /// Each call shifts the four state words down one place and mixes the oldest into the newest
    /// with shifts and XORs; the fixed seeds make every new instance produce the same sequence.
    /// </summary>
    internal class XorShiftRandom
    {
        private uint stateA = 27765142u;
        private uint stateB = 1971625u;
        private uint stateC = 176524u;
        private uint stateD = 15122907u;

        public uint NextRandom()
        {
            uint t;
            t = stateA ^ (stateA << 11);
            stateA = stateB;
            stateB = stateC;
            stateC = stateD;
            stateD = stateD ^ (stateD >> 19) ^ t ^ (t >> 8);
            return stateD;
        }
    }
    #endregion

    #region Arrays

    // concrete implementations of the generic rent
    internal static byte[] RentByteArray(uint count)
    {
        return RentArray<byte>(count);
    }

    internal static int[] RentIntArray(int count)
    {
        return RentArray<int>(count);
    }

    public static short[] RentShortArray(int count)
    {
        return RentArray<short>(count);
    }

    static T[] RentArray<T>(uint count)
    {
        // Counts above int.MaxValue become negative in this cast, which ArrayPool rejects with an
        // exception.
        return RentArray<T>((int)count);
    }

    internal static T[] RentArray<T>(int count)
    {
        // The pool can return an array longer than count and holding earlier contents, so callers
        // must track the length they asked for.
        return System.Buffers.ArrayPool<T>.Shared.Rent(count);
    }

    internal static void ReturnArray<T>(T[] value)
    {
        // Contents are not cleared, so data stays visible to the next renter; the caller must not
        // touch the array after this call.
        System.Buffers.ArrayPool<T>.Shared.Return(value, false);
    }

    internal class ErrorHolder
    {
        public Exception Error;
    }

    internal class ByteArrayWrapper : CacheableItem
    {
        internal byte[] Data;

        public ByteArrayWrapper(byte[] value) { this.Data = value; }
        /// <summary>
        /// Reports the wrapped array's length, which is its byte count since the element type is
        /// byte.
        /// </summary>
        public override int SizeInBytes => Data.Length;

    }

    /// <summary>
    /// Creates arrays of any size but keeps hold of them if they are large when being
    /// freed. This allows us to reuse them when doing lots of image processing
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class WeakArrayCache<T>
    {
        /// <summary>
        /// One list per element type T, shared by all callers and guarded by syncLock.
        /// </summary>
        static readonly List<WeakArrayCache<T>> entries = new List<WeakArrayCache<T>>();
        static readonly object syncLock = new object();

        // weak reference to the actual array
        WeakReference weakTarget;

        /// <summary>
        /// A collected array reports 0, which fails every length range Acquire can test.
        /// </summary>
        int GetTargetLength()
        {
            T[] target = weakTarget.Target as T[];
            if (target != null)
                return target.Length;
            else
                return 0;
        }

        public static void Register(T[] value)
        {
            // Lengths are element counts; arrays under 1024 elements are ignored, and an array
            // already present, compared by reference, is not added twice.
            if (value.Length < 1024)
                return;

            lock (syncLock)
            {
                bool found = false;

                foreach (WeakArrayCache<T> entry in entries)
                    if (entry.weakTarget.Target == value)
                    {
                        found = true;
                        break;
                    }

                if (!found)
                {
                    entries.Add(new WeakArrayCache<T>() { weakTarget = new WeakReference(value) });
                }
            }
        }

        public static T[] Acquire(long numbytes)
        {
            long minSize = numbytes;

            if (entries.Count == 0)
                return null;

            // Accepts lengths from numbytes up to but not including twice it, for 3000 that is
            // 3000 to 5999, and the shortest match wins. The chosen entry is removed, so the array
            // must be registered again to be offered later; null means nothing suitable was held.
            long maxSize = minSize * 2;

            lock (syncLock)
            {
                var nextarrays = from v in entries
                                 where v.GetTargetLength() >= minSize && v.GetTargetLength() < maxSize
                                 orderby v.GetTargetLength()
                                 select v;

                if (nextarrays.Any())
                {
                    WeakArrayCache<T> nextarray = nextarrays.First();
                    entries.Remove(nextarray);

                    return nextarray.weakTarget.Target as T[];
                }
                else
                    return null;
            }
        }
    }
    #endregion

}
