/*
 * Helpers for a DICOM library. PixelsFromImage copies one or more frames of a System.Drawing image
 * into a flat byte buffer of tightly packed rows. Other helpers turn values into DICOM date and
 * time text, parse numbers with either decimal separator, manage waits and thread pool minimums,
 * and filter DNS results by address family. Keyword values are split into group and element, and
 * transfer syntax strings are classified. GetMessageCounter shares the static MessageID counter
 * across threads.
 */
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using WelroVo.UIDs;

namespace WelroVo
{
    static partial class Utils
    {
        /// <summary>
        /// Destination needs frames × height × row bytes, where row bytes is width × bytes for one
        /// plane or width × 3 × bytes for three. For example, a 100×50 8-bit RGB image with 2
        /// frames needs 300 × 50 × 2 = 30000 bytes.
        /// </summary>
        internal static void PixelsFromImage(Image Image, byte[] Destination, int planes, int frames, int bytes, Size size)
        {
            int width;
            PixelFormat format;
            bool imageIsCopy;
            Bitmap image;
            int Index;
            FrameDimension dimension;
            int FrameLength;
            int f;
            BitmapData data;
            IntPtr Source;
            Color[] entries;
            int y;
            // The image must match the expected size exactly, or a DicomException with SizesDiffer
            // is thrown.
            if (Image.Height != size.Height) { throw new DicomException(DicomError.SizesDiffer); }
            if (Image.Width != size.Width) { throw new DicomException(DicomError.SizesDiffer); }

            if (planes == 1)
            {
                // This counts packed row bytes only, without stride padding; a 100-pixel 16-bit
                // grey image gives 200.
                width = Image.Width * bytes;
                if (bytes == 1)
                {
                    format = PixelFormat.Format8bppIndexed;
                }
                else
                {
                    format = PixelFormat.Format16bppGrayScale;
                }
            }
            else
            {
                width = Image.Width * 3 * bytes;
                format = bytes == 1 ? PixelFormat.Format24bppRgb : PixelFormat.Format48bppRgb;
            }
            imageIsCopy = false;
            // Any Image that is not a Bitmap is copied into a new Bitmap so LockBits can be
            // called; that copy is disposed after the loop.
            if (Image is Bitmap) { image = Image as Bitmap; }
            else
            {
                image = new Bitmap(Image);
                imageIsCopy = true;
            }
            Index = 0;
            dimension = new FrameDimension(Image.FrameDimensionsList[0]);
            FrameLength = (width * Image.Height);
            for (f = 0; f < frames; f++)
            {
                Image.SelectActiveFrame(dimension, f);
                // LockBits converts to the requested format, so each row holds exactly width bytes
                // of samples in the layout chosen above.
                data = image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, format);
                Source = data.Scan0;
                for (y = 0; y < Image.Height; y++)
                {
                    // Only width bytes are copied per row, while Source advances by Stride, which
                    // can be larger because of row padding; rows therefore end up packed with no
                    // gaps in Destination.
                    Marshal.Copy(Source, Destination, Index, width);
                    Source = new IntPtr((long)Source + data.Stride);
                    Index += width;
                }
                image.UnlockBits(data);
            }
            if (imageIsCopy) { image.Dispose(); }
            // LockBits returns 24 and 48 bpp RGB in blue, green, red order, so samples are swapped
            // in place; BGR2RGB takes the bytes per sample (1 for 8-bit, 2 for 16-bit).
            if (planes == 3) { BGR2RGB(Destination, bytes, Index); }
            else
            {
                // For 8-bit single-plane output, each copied byte is treated as a palette index
                // and replaced by that palette entry's green component. This runs only while g <
                // Index, so only the bytes written above are mapped.
                if (bytes==1)
                {
                    if (Image.Palette != null)
                    {
                        entries = Image.Palette.Entries;
                        if (entries != null)
                        {
                            if (entries.Any())
                            {
                                for (int g = 0; g < Index; g++)
                                {
                                    Destination[g] = entries[Destination[g]].G;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The result is narrowed to float, so 180 gives about 3.14159f.
        /// </summary>
        public static float DegreesToRadians(double deg)
        {
            return (float)(deg * Math.PI / 180.0);
        }
        /// <summary>
        /// The pair is written at Index and Index+1, then the caller's Index advances by 2, so
        /// repeated calls fill consecutive points.
        /// </summary>
        internal static void AddFloatPoints(float[] p, ref int Index, double a, double b)
        {
            p[Index] = (float)a;
            p[Index + 1] = (float)b;
            Index += 2;
        }
        /// <summary>
        /// Index is passed by value, so the caller's position does not move.
        /// </summary>
        internal static void AddFloatPointsNoInc(float[] p, int Index, double a, double b)
        {
            p[Index++] = (float)a;
            p[Index] = (float)b;
        }
        /// <summary>
        /// Null and empty strings give "". A DateTime is used as is, and any other value is parsed
        /// from its text. If that text cannot be parsed, if the type is not DA, TM or DT, or if any
        /// exception is thrown, the trimmed text of v is returned instead.
        /// </summary>
        internal static string Object2DicomDate(object v, CVRType type)
        {
            bool Ok;
            DateTime dt;
            if (v == null) { return ""; }
            if (v is string)
            {
                if ((string)v == "") return "";
            }
            try
            {
                if (v is DateTime)
                {
                    DateTime d = (DateTime)v;
                    Ok = true;
                    dt = d;
                }
                else
                    Ok = DateTime.TryParse(v.ToString(), out dt);
                if (!Ok) return v.ToString().Trim();


                return Date2Dicom(dt, type) ?? v.ToString().Trim();
            }
            catch
            {
                return v.ToString().Trim();
            }
        }
        /// <summary>
        /// DA yields 8 digits, TM yields six digits and a six-digit fraction, and DT yields 14
        /// digits and a six-digit fraction. Any other type returns null.
        /// </summary>
        internal static string Date2Dicom(DateTime dt, CVRType type)
        {
            switch (type)
            {
                case CVRType.DA: return dt.ToString("yyyyMMdd");
                case CVRType.TM: return dt.ToString("HHmmss.ffffff");
                case CVRType.DT: return dt.ToString("yyyyMMddHHmmss.ffffff");
            }
            return null;
        }

        internal static ushort GetMessageCounter()
        {
            // The increment is atomic, and the cast keeps only the low 16 bits, so in an unchecked
            // context a count of 65536 becomes 0.
            return (ushort)Interlocked.Increment(ref MessageID);
        }
        internal static float FloatParse(string s)
        {
            // Commas become points, so "1,5" and "1.5" both parse as 1.5 under the invariant
            // culture.
            return float.Parse(s.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
        }
        internal static double DoubleParse(string s)
        {
            return double.Parse(s.Replace(',', '.'), NumberFormatInfo.InvariantInfo);
        }
        internal static void WaitAll(EventWaitHandle[] handles)
        {
            // The handles are waited on one at a time with no timeout, so this returns only after
            // every handle has been signalled.
            for (int i = 0; i < handles.Length; i++) { handles[i].WaitOne(); }
        }
        internal static void SetMinPoolThreads(int N)
        {
            int a, b;
            ThreadPool.GetMinThreads(out a, out b);
            // Only the worker minimum is raised; it is never lowered, and the completion port
            // minimum is passed back unchanged.
            if (N > a) ThreadPool.SetMinThreads(N, b);
        }
        internal static void CopyStream(System.IO.Stream Source, System.IO.Stream Destination)
        {
            Source.CopyTo(Destination);
        }
        internal static RectangleF RectangleDivide(Rectangle a, Size sz)
        {
            // This gives coordinates as fractions of the size. For example, rectangle
            // (10,20)-(60,70) over 100×200 gives 0.1, 0.1, 0.6, 0.35.
            return System.Drawing.RectangleF.FromLTRB((float)a.Left / (float)sz.Width, (float)a.Top / (float)sz.Height, (float)a.Right / (float)sz.Width, (float)a.Bottom / (float)sz.Height);
        }
        internal static string LogID(ILogTarget a)
        {
            // A non-empty CustomLogID setting takes priority over the target, and over a null
            // target too.
            if (!string.IsNullOrEmpty( DicomGlobal.GetRegString("CustomLogID", ""))) return DicomGlobal.GetRegString("CustomLogID", "");
            if (a == null) return "-";
            return a.Label;
        }
        internal static IPAddress[] SuitableIPAddreses(string address, AddressFamily IpAddressfamily)
        {
            List<IPAddress> jj = new List<IPAddress>();
            // Addresses of other families are dropped, so the result can be an empty array.
            IPAddress[] ii = Dns.GetHostAddresses(address);  for (int i = 0; i < ii.Length; i++)
            {
                if (ii[i].AddressFamily != IpAddressfamily) continue;
                jj.Add(ii[i]);
            }          

            return jj.ToArray();
        }
        internal static void ArrayCopy(Array ua, int p, byte[] tgtBuff, int v, uint FrameLength)
        {
            Array.Copy(ua, p, tgtBuff, v, FrameLength);
        }
        internal static void ArrayCopy<T>(T[] d, long p, T[] t, int p_2, long p_3)
        {
            // The source offset p is cast to int before copying.
            Array.Copy(d, (int)p, t, p_2, p_3);
        }
        internal static ushort Group(Keyword k)
        {
            // A keyword value holds the group in its high 16 bits and the element in its low 16
            // bits; 0x00280010 gives group 0x0028 here and element 0x0010 below.
            return ((ushort)((uint)k >> 0x10));

        }
        internal static ushort Element(Keyword k)
        {
            return ((ushort)((int)k & 0xFFFF));
        }
        internal static bool IsSingleFragment(string SourceTransferSyntax)
        {
            // Non-encapsulated syntaxes, the MPEG-2 and MPEG-4 syntaxes, and the literal "IMPORT"
            // all count as a single fragment.
            if (!IsEncapsulated(SourceTransferSyntax)) return true;
            if (IsMPG2_TS(SourceTransferSyntax)) return true;
            if (IsMPG4_TS(SourceTransferSyntax)) return true;
            if (SourceTransferSyntax == "IMPORT") return true;
            return false;
        }

        internal static bool IsMPG2_TS(string TransferSyntax)
        {
            return
                (TransferSyntax == TransferSyntaxes.MPEG2 ||
                TransferSyntax == TransferSyntaxes.MPEG2_HL);
        }

        internal static bool IsMPG4_TS(string TransferSyntax)
        {
            return
                (TransferSyntax == TransferSyntaxes.MPEG4 ||
                 TransferSyntax == TransferSyntaxes.MPEG4_BD);

        }

        internal static bool IsMPEG(string TransferSyntax)
        {
            return (IsMPG2_TS(TransferSyntax) || IsMPG4_TS(TransferSyntax));
        }

        internal static bool IsUncompressed_TS(string TransferSyntax)
        {
            // Only these three syntaxes count as uncompressed.
            return
                (TransferSyntax == TransferSyntaxes.ImplicitVRLittleEndian ||
                TransferSyntax == TransferSyntaxes.ExplicitVRLittleEndian ||
                TransferSyntax == TransferSyntaxes.ExplicitVRBigEndian);
        }
    }
}
