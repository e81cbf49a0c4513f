/*
 * Draws overlay bitmaps into a rendered frame buffer and exports the image's pixel data to byte
 * arrays, streams or files. AddOverlay walks the destination buffer by row and column steps, maps
 * each output position back to an image coordinate through the row and column location tables, and
 * writes a fixed colour wherever the overlay bit is set. The string-format Export overloads all go
 * through InternalExport. InternalExport normalises the format name and tries, in order, a direct
 * copy of already-compressed video, a registered exporter, a registered compressor fed an 8-bit
 * rendered copy, and finally GDI bitmap saving. The GDI overloads share GetEncoderInfo, which
 * picks an encoder by format GUID.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Internal.DicomCodecs;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Overlay bits come either embedded in 16-bit pixel words (ispixels true: wdata, bit
        /// number offset) or packed one bit per pixel (bdata). The destination index starts at
        /// adjustedOffset and moves MapRowStep per output row and MapColStep per output column.
        /// </summary>
        private void AddOverlay(DrawType OutputType, byte[] dcDest, int adjustedOffset, Point[] rowlocation, Point[] collocation, int xn, int yn, int MapRowStep, int MapColStep, byte[] bdata, ushort[] wdata, int monoval, Color colourval, bool ispixels, int offset, int OverlayWidth, int OverlayHeight, int group, DicomDataSet pmsg)
        {
            int x1, y1, x2, y2, q, l;
            byte R1, G1, B1, R2, B2;
            Point loc;
            Size im;
            int offx, offy;
            int y, x;
            short[] pms;

            x1 = 0;
            y1 = 0;
            // The overlay origin element holds 1-based row then column, converted here to 0-based
            // offsets; for example {10,20} gives x1=19, y1=9. If it is absent, has fewer than two
            // values or is not short[], the origin stays at 0,0.
            if (pmsg[group, 0x0050].Exists && pmsg[group, 0x0050].VM >= 2 && pmsg[group, 0x0050].Value is short[])
            {
                pms = pmsg[group, 0x0050].Value as short[];
                x1 = pms[1] - 1;  // these are offsets
                y1 = pms[0] - 1;
            }

            // x2 and y2 are exclusive bounds, so an overlay 64 wide at x1=19 covers x positions 19
            // to 82.
            x2 = x1 + OverlayWidth;
            y2 = y1 + OverlayHeight;
            R1 = 0;
            G1 = 0;
            B1 = 0;
            // For MONO16 output the value is split into a high byte (R2) and a low byte (B2),
            // later written low byte first; for example monoval 0x1234 gives B2=0x34, R2=0x12.
            R2 = (byte)(monoval >> 8);
            B2 = (byte)(monoval & 255);

            switch (OutputType)
            {
                case DrawType.BGR:
                case DrawType.RGB:
                    R1 = colourval.R;
                    G1 = colourval.G;
                    B1 = colourval.B;
                    // BGR buffers store blue first, so red and blue are swapped once here rather
                    // than in every pixel write.
                    if (OutputType == DrawType.BGR)
                    {
                        byte swap = R1;
                        R1 = B1;
                        B1 = swap;
                    }
                    break;
            }

            if (ispixels)
            {
                // Embedded overlay bits share the image's pixel grid, so the row stride is clamped
                // to the image's Size.Width.
                OverlayWidth = Math.Min(OverlayWidth, Size.Width);
                for (y = 0; y < yn; y++)
                {
                    l = adjustedOffset + (MapRowStep * y);
                    for (x = 0; x < xn; x++)
                    {
                        // The column table is taken relative to its first entry and the row table
                        // supplies the row start; for example collocation[0]=(5,0),
                        // collocation[x]=(8,0), rowlocation[y]=(5,3) gives loc=(8,3).
                        loc = collocation[x] + new Size(rowlocation[y]) - new Size(collocation[0]);
                        if ((loc.X >= x1) && (loc.X < x2) && (loc.Y >= y1) && (loc.Y < y2))
                        {
                            // The index runs across overlay rows of OverlayWidth; posp is checked
                            // against wdata.Length so positions beyond the data are skipped rather
                            // than throwing.
                            int posp = (loc.Y - y1) * OverlayWidth + loc.X - x1;
                            // The word is shifted right by offset so that bit 0 holds the overlay
                            // bit for this pixel.
                            if (posp < wdata.Length && (wdata[posp] >> offset & 1) > 0)
                            {
                                switch (OutputType)
                                {
                                    case DrawType.PALETTE8:
                                    case DrawType.MONO8:
                                        dcDest[l] = (byte)monoval;
                                        break;
                                    case DrawType.BGR:
                                    case DrawType.RGB:
                                        dcDest[l] = R1;
                                        dcDest[l + 1] = G1;
                                        dcDest[l + 2] = B1;
                                        break;
                                    case DrawType.MONO16:
                                        dcDest[l] = B2;
                                        dcDest[l + 1] = R2;
                                        break;
                                }
                            }
                        }
                        // The destination index advances whether or not a pixel was written, which
                        // keeps it in step with x.
                        l = l + MapColStep;
                    }
                }
            }
            else
            {
                for (y = 0; y < yn; y++)
                {
                    q = adjustedOffset + (MapRowStep * y);
                    // The row's displacement from the first column location is computed once per
                    // row instead of per pixel.
                    im = new Size(rowlocation[y]) - new Size(collocation[0]);
                    offx = im.Width;
                    offy = im.Height;
                    for (x = 0; x < xn; x++)
                    {
                        Point posn = collocation[x];
                        int xpos = posn.X + offx;
                        int ypos = posn.Y + offy;
                        if ((xpos >= x1) && (xpos < x2) && (ypos >= y1) && (ypos < y2))
                        {
                            int yp = (ypos - y1) * OverlayWidth + xpos - x1;
                            // In packed data, pixel yp lives in byte yp/8 at bit index yp&7 via
                            // the Bits mask table; for example yp=13 reads byte 1 with Bits[5].
                            if (yp / 8 < bdata.Length && (bdata[yp / 8] & Bits[yp & 7]) > 0)
                            {
                                switch (OutputType)
                                {
                                    case DrawType.PALETTE8:
                                    case DrawType.MONO8:
                                        dcDest[q] = (byte)monoval;
                                        break;
                                    case DrawType.BGR:
                                    case DrawType.RGB:
                                        dcDest[q] = R1;
                                        dcDest[q + 1] = G1;
                                        dcDest[q + 2] = B1;
                                        break;
                                    case DrawType.MONO16:
                                        dcDest[q] = B2;
                                        dcDest[q + 1] = R2;
                                        break;
                                }
                            }
                        }
                        q = q + MapColStep;
                    }
                }
            }
        }

        /// <summary>Exports the pixel data in a specified image format</summary>
        /// <param name="Format">The image format in which to export the data</param>
        /// <param name="Quality">The image quality (applicable to lossy compression only)</param>
        public byte[] Export(string Format, object Quality)
        {
            // The stream export is buffered in memory and returned as a byte array; the stream is
            // disposed on return.
            using (MemoryStream ms = new MemoryStream())
            {
                InternalExport(Format, Quality, ms);
                return ms.ToArray();
            }
        }

        /// <summary>Exports the pixel data to a specified stream</summary>
        /// <param name="Stream">The stream into which to export the data</param>
        /// <param name="Format">The image format in which to export the data</param>
        public void Export(Stream Stream, string Format, object Quality)
        {
            InternalExport(Format, Quality, Stream);
        }

        /// <summary>Exports the pixel data to a file using the GDI export subsystem</summary>
        /// <param name="Filename">The path of the file to create</param>
        /// <param name="Format">The image format in which to export the data</param>
        /// <param name="Quality">If <paramref name="Format"/> specifies a lossy compression scheme, it is the image quality</param>
        public void Export(string Filename, ImageFormat Format, int Quality)
        {
            // The quality is passed as a long because the GDI quality encoder parameter takes that
            // type.
            EncoderParameters pms = new EncoderParameters();
            pms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
            this.Bitmap().Save(Filename, GetEncoderInfo(Format), pms);
        }

        /// <summary>Exports the pixel data to a stream using the GDI export subsystem</summary>
        /// <param name="Stream">The stream into which to export the data</param>
        /// <param name="Format">The image format in which to export the data</param>
        /// <param name="Quality">If <paramref name="Format"/> specifies a lossy compression scheme, it is the image quality</param>
        public void Export(Stream Stream, ImageFormat Format, int Quality)
        {
            EncoderParameters pms = new EncoderParameters();
            pms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Quality);
            this.Bitmap().Save(Stream, GetEncoderInfo(Format), pms);
        }

        public void Export(string FileName, string Format = null, object Quality = null)
        {
            // With no format given, the file extension such as ".jpg" is used; InternalExport
            // strips the leading dot.
            if (String.IsNullOrEmpty(Format))
            {
                Format = Path.GetExtension(FileName);
            }

            // FileMode.Create overwrites any existing file with the same name.
            using (FileStream fs = new FileStream(FileName, FileMode.Create))
            {
                InternalExport(Format, Quality, fs);
            }
        }

        private void InternalExport(string Format, object Quality, Stream s)
        {
            Codecs.IExporter vpc = null;
            Codecs.ICompressor compressor = null;

            // Case and leading dots are normalised so that ".mp4", "mp4" and "MP4" all match, then
            // the short video names are mapped to full codec format strings.
            Format = Format.ToUpper().TrimStart('.');
            if (Format == "MPG" || Format == "MPEG")
            {
                Format = "VIDEO/MPEG/MPEG2VIDEO";
            }
            if (Format == "MP4")
            {
                Format = "VIDEO/MP4/MPEG4";
            }
            if (Format == "AVI")
            {
                Format = "VIDEO/AVI/MPEG4";
            }

            // When the source transfer syntax already matches the requested video format, frame
            // 1's compressed stream is copied straight out with no decode or re-encode.
            if ((Format == "VIDEO/MPEG/MPEG2VIDEO" && Utils.IsMPG2_TS(DataSet.OriginalTS)) || (Format == "VIDEO/MP4/MPEG4" && Utils.IsMPG4_TS(DataSet.OriginalTS) && DataSet.Pixels is CPixelDataCompressed))
            {
                Utils.CopyStream((DataSet.Pixels as CPixelDataCompressed).CompressedStream(1, DataSet), s);
                return;
            }

            // A registered exporter receives the whole data set and owns the output completely.
            vpc = CodecGlobal.GetExportObject(Format, false);
            if (vpc != null)
            {
                CompressionArguments pms = new CompressionArguments((DicomDataSet)this, null, null, s, Format, Quality, new WriteBehaviours());
                vpc.Export(pms);
                return;
            }

            compressor = CodecGlobal.GetCompressObject(CodecOperation.Export, Format, false);
            // Video formats have no GDI fallback, so a missing compressor is an error here.
            if (Utils.IsVideoFormat(Format) && compressor == null) throw new DicomException(999, "Video export failed, ensure codec is present");

            if (compressor != null)
            {
                int ftp;
                // ftp is 3 when colour output is needed and 1 otherwise, and it is passed to
                // PrinterImage.
                if (NeedsColour(true))
                {
                    ftp = 3;
                }
                else
                {
                    ftp = 1;
                }

                // The compressor gets an 8-bit rendered copy of the current Frame covering the
                // full display size, not the raw stored pixels.
                DicomImage di = this.PrinterImage(8, ftp, true, 1f, new Rectangle(new Point(0, 0), DisplaySize(Matrix(true)))
                                                  , true, Frame, 0);
                byte[] data = di.DataSet.Pixels.UncompressedAddressByte(1, di.DataSet, null, true).ByteArray;
                CompressionArguments pms = new CompressionArguments((DicomDataSet)di, null, data, s, Format, Quality, new WriteBehaviours());
                compressor.Compress(pms);
                return;
            }

            // An int quality routes through the GDI overload with an encoder quality parameter;
            // any other quality value, including null, uses the format's default settings.
            if (Quality is int)
            {
                int q = (int)Quality;
                Export(s, Utils.ImageFormatFromFormat(Format), q);
                return;
            }
            else
            {
                this.Bitmap().Save(s, Utils.ImageFormatFromFormat(Format));
            }
        }

        private static ImageCodecInfo GetEncoderInfo(ImageFormat format)
        {
            // The encoder is matched by format GUID; FirstOrDefault yields null when no installed
            // encoder matches.
            return ImageCodecInfo.GetImageEncoders().FirstOrDefault(sa => sa.FormatID == format.Guid);
        }
    }
}
