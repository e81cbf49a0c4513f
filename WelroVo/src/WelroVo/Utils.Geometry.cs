/*
 * Geometry helpers for the System.Drawing point, size and rectangle types, plus small DICOM,
 * hashing and console-formatting utilities, all as static members of the shared Utils class. The
 * rectangle transforms map corners through a caller-supplied function or a Matrix and rebuild a
 * rectangle from the results. FixHologic reads a private pixel-data sequence and rebuilds it as
 * JPEG-LS frames. It first concatenates the sequence items, then reads header fields and a
 * trailing frame index table, then wraps each frame with a fixed header and footer. Finally it
 * replaces the sequence with standard frame, row and column elements and imported pixel data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using WelroVo.Enums;
using WelroVo.UIDs;

namespace WelroVo
{
    internal static partial class Utils
    {
        public static PointF PointF_Subtract(PointF a, PointF b)
        {
            return new PointF(a.X - b.X, a.Y - b.Y);
        }

        public static PointF PointF_Subtract(PointF a, SizeF b)
        {
            return new PointF(a.X - b.Width, a.Y - b.Height);
        }

        public static PointF CenterPoint(this RectangleF a)
        {
            return new PointF((a.Left + a.Right) / 2, (a.Top + a.Bottom) / 2);
        }

        /// <summary>
        /// Flips negative sizes into positive ones while keeping the same area; for example X=10,
        /// Width=-4 gives Left 10 and Right 6, so the result starts at 6 with width 4.
        /// </summary>
        public static RectangleF NormalizeRect(RectangleF a)
        {
            var x = Math.Min(a.Left, a.Right);
            var y = Math.Min(a.Top, a.Bottom);

            return new(x, y, Math.Abs(a.Width), Math.Abs(a.Height));
        }

        public static Rectangle NormalizeRect(Rectangle a)
        {
            var x = Math.Min(a.Left, a.Right);
            var y = Math.Min(a.Top, a.Bottom);

            return new(x, y, Math.Abs(a.Width), Math.Abs(a.Height));
        }

        /// <summary>
        /// Grows every side by X or Y, so width grows by 2X; for example X=2 turns (10, y, 5, h)
        /// into (8, y, 9, h), and negative values shrink the rectangle.
        /// </summary>
        public static void InflateRect(ref RectangleF a, float X, float Y)
        {
            a.X = a.X - X;
            a.Width = a.Width + X * 2;
            a.Y = a.Y - Y;
            a.Height = a.Height + Y * 2;
        }

        /// <summary>
        /// Takes the lengths of the edges from corner 0 to 1 and from 1 to 2, and the midpoint of
        /// corners 0 and 2 as the centre, giving an axis-aligned rectangle of the transformed size;
        /// the sign of the original width and height is kept, so a flipped rectangle stays flipped.
        /// </summary>
        internal static RectangleF TransformArea(this RectangleF Orig, Func<PointF, PointF> T)
        {
            var corners = Corners(Orig).Select(T).ToArray();
            var        vecU     = System.Drawing.SizeF.Subtract(new SizeF(corners[1]), new SizeF(corners[0]));
            var        vecV     = System.Drawing.SizeF.Subtract(new SizeF(corners[2]), new SizeF(corners[1]));
            var        width    = Length(vecU) * Math.Sign(Orig.Width);
            var        height   = Length(vecV) * Math.Sign(Orig.Height);
            var        center   = new PointF((corners[0].X + corners[2].X) / 2, (corners[0].Y + corners[2].Y) / 2);

            return new(center.X - width  / 2, center.Y - height / 2, width, height);
        }

        /// <summary>
        /// Only Location and BottomRight are mapped, and FromLTRB does not reorder them, so the
        /// result can have negative width or height when the transform flips an axis.
        /// </summary>
        internal static RectangleF TransformLine(this RectangleF Orig, Func<PointF, PointF> T)
        {
            var topLeft     = T(Orig.Location);
            var bottomRight = T(BottomRight(Orig));

            return System.Drawing.RectangleF.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
        }

        /// <summary>
        /// Parameter order is both x values first, then both y values.
        /// </summary>
        public static float Distance(float x1, float x2, float y1, float y2)
        {
            return (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        }

        public static float Distance(PointF p1, PointF p2)
        {
            return Distance(p1.X, p2.X, p1.Y, p2.Y);
        }

        /// <summary>
        /// Swaps width and height about the centre; for example, centre (0,0) and left 1, top 0,
        /// right 4, bottom 2 give left -2, top -4, width 2, height 3.
        /// </summary>
        internal static RectangleF Rotate90AboutPoint(RectangleF r, PointF centre)
        {
            var top    = centre.Y + (centre.X - r.Right);
            var bottom = centre.Y + (centre.X - r.Left);
            var left   = centre.X + (centre.Y - r.Bottom);
            var right  = centre.X + (centre.Y - r.Top);

            return new(left, top, right - left, bottom - top);
        }

        internal static RectangleF RectangleF(PointF p, SizeF s)
        {
            return new(p.X, p.Y, s.Width, s.Height);
        }

        internal static RectangleF Rotate90AboutCentre(RectangleF r)
        {
            return Rotate90AboutPoint(r, CenterPoint(r));
        }

        public static Point Point(Size s)
        {
            return new(s.Width, s.Height);
        }

        public static PointF PointF(SizeF s)
        {
            return new(s.Width, s.Height);
        }

        /// <summary>
        /// Truncate drops the fraction toward zero, so 3.9 becomes 3.
        /// </summary>
        internal static Size Size(RectangleF r)
        {
            return System.Drawing.Size.Truncate(r.Size);
        }

        public static Size Size(Point p)
        {
            return new(p.X, p.Y);
        }

        public static Size Size(Rectangle r)
        {
            return new(r.Width, r.Height);
        }

        public static SizeF SizeF(PointF p)
        {
            return new(p.X, p.Y);
        }

        public static Rectangle BoundingRectangle(this Matrix m, Rectangle r)
        {
            return Rectangle.Round(BoundingRectangle(m, (RectangleF)r));
        }

        /// <summary>
        /// Returns the axis-aligned box around all four corners after the matrix maps them; the
        /// Rectangle overload rounds this box to integers.
        /// </summary>
        public static RectangleF BoundingRectangle(this Matrix m, RectangleF r)
        {
            var corners = Corners(r);

            m.EfficientTransformPoints(corners);
            return System.Drawing.RectangleF.FromLTRB(corners.Min(s => s.X), corners.Min(s => s.Y), corners.Max(s => s.X),
                corners.Max(s => s.Y));
        }

        internal static void EfficientTransformPoints(this Matrix m, PointF[] points)
        {
            if (points == null) return;

            // TransformPoints rewrites the array in place, so the caller's corners hold the mapped
            // points afterwards.
            m.TransformPoints(points);
        }

        /// <summary>
        /// The returned Pen is disposable and belongs to the caller.
        /// </summary>
        public static Pen NewPen(Color c, int w)
        {
            return new(c, w);
        }

        /// <summary>
        /// For p=(1,0), C=(0,0) and 90 degrees, x = 0 + 1·cos90 = 0 and y = 0 − 1·sin90 = −1,
        /// giving (0,−1).
        /// </summary>
        public static PointF RotateAroundPoint(this PointF p, PointF C, float Degrees)
        {
            var x = (float)(C.X + (p.X - C.X) * Math.Cos(DegreesToRadians(Degrees)) +
                            (p.Y - C.Y)         * Math.Sin(DegreesToRadians(Degrees)));
            var y = (float)(C.Y - (p.X - C.X) * Math.Sin(DegreesToRadians(Degrees)) +
                            (p.Y - C.Y)       * Math.Cos(DegreesToRadians(Degrees)));

            return new(x, y);
        }

        public static bool IsRotated(Matrix m)
        {
            // Compares the absolute values of the first two matrix elements; a 90-degree rotation
            // has cos≈0 and sin≈1, so it counts as rotated, while exactly 45 degrees does not.
            return Math.Abs(m.Elements[1]) > Math.Abs(m.Elements[0]);
        }

        internal static void CheckFrame(int Frame1, DicomDataSet parent)
        {
            // Frame numbers are 1-based, and the valid range is 1 to FrameCount inclusive.
            if (Frame1 < 1) throw new DicomException((DicomErrorSource)null, DicomError.InvalidFrameNumber);
            if (Frame1 > parent.FrameCount) throw new DicomException((DicomErrorSource)null, DicomError.InvalidFrameNumber);
        }

        /// <summary>
        /// Clamps into [0,1]; NaN fails both comparisons and is returned unchanged.
        /// </summary>
        internal static float Normalize(float opacity)
        {
            if (opacity > 1)
            {
                opacity = 1;
            }
            else if (opacity < 0)
            {
                opacity = 0;
            }

            return opacity;
        }

        public static void DebugLog(string msg)
        {
            Console.WriteLine(msg);
        }

        public static byte[] GenerateHash(string s)
        {
            // Encoding.ASCII turns characters outside ASCII into '?', so strings that differ only
            // in such characters hash the same.
            return Sha256Crypto.ComputeHash(Encoding.ASCII.GetBytes(s));
        }

        public static string GenerateHashString(string s)
        {
            return GenerateHashString(Encoding.ASCII.GetBytes(s));
        }

        public static string GenerateHashString(byte[] bytes)
        {
            // SelectMany splits each two-digit uppercase hex string into characters, and Join
            // concatenates them with no separator.
            return string.Join(string.Empty, Sha256Crypto.ComputeHash(bytes).SelectMany(b => b.ToString("X2")));
        }

        public static string FormatStdOutTitle(string title, string content = "")
        {
            var width = 50;
            var padding = 0;
            // A 10-character title gets 20 spaces of padding; titles of 50 characters or more get
            // none.
            if (title.Length < width)
                padding = (width - title.Length) / 2;

            return Environment.NewLine +
                   new string('*', width) + Environment.NewLine +
                   new string(' ', padding) + title + Environment.NewLine +
                   new string('*', width) + Environment.NewLine +
                   content;
        }

        internal static void FixHologic(ushort element, DicomDataSet image)
        {
            DicomGlobal.AddDictionaryElement(0x7E01, 0x1012, "OB", "1-n", "hologic pixel");
            // The element is retyped as a sequence before Value is read, and Value is then cast to
            // a data set collection.
            image[0x7E01, element].VR = "SQ";
            var hologicSequences = image[0x7E01, element].Value as DicomDataSetCollection;

            var creator = image[0x7E01, 0x0010].Value;
            var isHologic = creator != null && creator.ToString().Contains("HOLOGIC");

            if (hologicSequences == null) return;
            if (!isHologic) return;

            // The existing pixel data is removed before the buffer is validated, so a later
            // exception leaves the image without it.
            image.Remove(Keyword.PixelData);

            var main_header = new byte[]
            {
                0xFF, 0xD8, // SOI - start of image
                0xFF, 0xF7, // SOF55 - start of frame
                0x00, 0x0B, // Frame header length - 11 bytes
                0x08, // Sample precision
                0x00, 0x04, // Number of rows
                0x00, 0x04, // Number of columns
                0x01, // Number of components
                0x01, // Component id
                0x11, // Sampling factors
                0x00, // Quantization table
                0xFF, 0xDA, // SOS - start of scan
                0x00, 0x08, // Scan header length
                0x01, // Components in scan
                0x01, // Component id
                0x00, // Mapping table
                0x00, // Near lossless
                0x00, // Interleave mode
                0x00 // Point transform
            };

            var footer = new byte[] { 0xFF, 0xD9, 0x00 }; // EOI - End of image

            var buffer = new byte[0];
            // Each item's raw bytes are appended in sequence order, growing the buffer once per
            // item.
            for (var i = 0; i < hologicSequences.Count; i++)
            {
                var start = buffer.Length;
                var tmp = hologicSequences[i][0x7E01, 0x1012].RawData as byte[];
                Array.Resize(ref buffer, start + tmp.Length);
                Array.Copy(tmp, 0, buffer, start, tmp.Length);
            }

            // Header fields are read at offsets up to 40, and the last 1024 bytes hold the frame
            // index table.
            if (buffer.Length < 1024 + 40)
                throw new System.IO.InvalidDataException("Hologic pixel data is too short");

            var frames = BitConverter.ToInt16(buffer, 20);
            var cols = BitConverter.ToInt32(buffer, 24);
            var rows = BitConverter.ToInt32(buffer, 28);
            var nearLossless = BitConverter.ToInt32(buffer, 36);

            // The low 16 bits of rows and columns go into the header's big-endian fields at
            // indices 7–10, high byte first. The precision byte at index 6 comes from buffer[32].
            // The near-lossless byte at index 22 comes from buffer[36].
            main_header[6] = buffer[32];
            main_header[7] = buffer[29];
            main_header[8] = buffer[28];
            main_header[9] = buffer[25];
            main_header[10] = buffer[24];
            main_header[22] = buffer[36];

            var slices = new List<byte[]>();
            var        frameIndexTable = buffer.Length - 1024;
            // Frame i spans from index entry i to entry i+1, so frames+1 entries must fit; for a
            // 5000-byte buffer with 3 frames, 3976+12+4=3992 fits.
            if (frames > 0 && (long)frameIndexTable + ((long)frames * 4) + 4 > buffer.Length)
                throw new System.IO.InvalidDataException("Hologic frame count exceeds frame index table");
            for (var i = 0; i < frames; i++)
            {
                var ptr              = frameIndexTable + (i * 4);
                var frameStart       = BitConverter.ToInt32(buffer, ptr);
                var frameEnd         = BitConverter.ToInt32(buffer, ptr + 4);
                if (frameStart < 0 || frameEnd < frameStart || frameEnd > buffer.Length)
                    throw new System.IO.InvalidDataException("Hologic frame offsets are out of range");
                var slice_pixel_size = frameEnd - frameStart;
                // With the 25-byte header, a 100-byte frame gives (125+3)&~1=128 bytes: the EOI
                // marker plus one zero pad byte. A 101-byte frame also gives 128, with room for
                // the EOI only. The result is always even.
                var slice            = new byte[(main_header.Length + slice_pixel_size + 3) & 0x7FFFFFFE];
                Array.Copy(main_header, slice, main_header.Length);
                Array.Copy(buffer, frameStart, slice, main_header.Length, slice_pixel_size);
                Array.Copy(footer, 0, slice, main_header.Length + slice_pixel_size, slice.Length - (main_header.Length + slice_pixel_size));
                slices.Add(slice);
            }

            // Add cols, rows and frames
            image.Add(Keyword.NumberOfFrames, frames);
            image.Add(Keyword.Rows, rows);
            image.Add(Keyword.Columns, cols);

            // Remove hologic pixel data
            image.Remove(0x7E01, element);

            var syntax = TransferSyntaxes.JPEGLSLossy;
            // A near-lossless value of zero selects the lossless JPEG-LS syntax; any other value
            // selects the lossy one.
            if (nearLossless == 0) syntax = TransferSyntaxes.JPEGLSLossless;

            image.ImportPixelData(slices, syntax);
        }

        /// <summary>
        /// These are typed wrappers over the generic RentArray; the byte variant takes an unsigned
        /// size.
        /// </summary>
        internal static byte[] RentByteArray(uint bufferSize)
            => RentArray<byte>(bufferSize);

        internal static int[] RentIntArray(int bufferSize)
            => RentArray<int>(bufferSize);
    }
}
