/*
 * Decodes the current frame's stored samples into an int array covering sample values First to
 * Last in steps of Step, which GetMinAndMax reads as a count per stored value, and caches each
 * result in attributes2 keyed by that range. The bit layout (shift and mask) comes from Bits
 * Stored, High Bit and Pixel Representation. The frame is converted to bytes or words according to
 * Bytes, and its rows are copied in parallel by PixelBuffer methods chosen per layout.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Linq;
using WelroVo.Internal;
using WelroVo.Enums;
using SkiaSharp;

namespace WelroVo
{
    public partial class DicomDataSet
    {
        /// <summary>
        /// Decodes the pixel samples for the given range, reusing a previously decoded array where one exists.
        /// </summary>
        /// <param name="First">The first sample index.</param>
        /// <param name="Last">The last sample index.</param>
        /// <param name="Step">The step between sample indices.</param>
        /// <returns>The decoded samples.</returns>
        internal int[] DecodePixels(int First, int Last, int Step, DicomDataSet OverlayDataSet, PixelRequest PixelRequest)
        {
            // BitPlaneInfo's fields are reused here: Frame holds Step, Row holds First and Plane
            // holds Last, and both the cache lookup and the new cache entry go by these three.
            var info = new BitPlaneInfo();
            info.Frame = Step;
            info.Row = First;
            info.Plane = Last;

            //find the already generated samples using these criteria
            var cached = attributes2.Where(info.Matches).Select(listener => listener.Values).FirstOrDefault();
            // A cache hit returns the stored array as is, without a copy, so a caller's changes
            // would show in later results.
            if (cached != null)
            {
                return cached;
            }

            var pixels = Pixels;
            // Number of entries in the range: First 0, Last 4095, Step 1 gives 4096, and a signed
            // 16-bit range of -32768 to 32767 gives 65536.
            info.Slice = (info.Plane - info.Row) / info.Frame + 1;
            info.Indices = DicomMediaUtilities.CreateInt32Array(info.Slice);
            Array.Clear(info.Indices, 0, info.Slice);

            int bytes = Bytes;
            int bitsStored = GetIntOrDefault(Keyword.BitsStored, 8);
            int highBit = GetIntOrDefault(Keyword.HighBit, 7);
            bool signed = PixelRepresentation > 0;

            // Samples that don't fit the simple layout get a shift that places the stored bits at
            // the top of 32 bits, so signed 12-bit data gives Offset 20.
            if (bitsStored > 16 || highBit != bitsStored - 1 || (signed && bitsStored != 16))
            {
                info.Offset = 32 - bitsStored;
            }
            else
            {
                info.Offset = 0;
            }

            // Shift binds looser than subtraction, so this is ((1 << bitsStored) - 1) << Offset;
            // 12 bits with Offset 0 gives 4095.
            info.Count2 = (1 << bitsStored) - 1 << info.Offset;
            // Stride is zero when High Bit is bitsStored - 1 and there is no offset; 12 bits with
            // High Bit 15 gives Offset 20 and Stride 16.
            info.Stride = info.Offset + bitsStored - highBit - 1;

            if (PixelRequest == null)
            {
                // The default request uses frame 1, or the middle frame when the AutoWindowFrame
                // setting is 1.
                PixelRequest = CreatePixelRequest(RequestType.Synchronous);
            }

            var buffer = new PixelBuffer();
            buffer.Region = info;

            if (bytes == 1)
            {
                var frame = pixels.ConvertFrame(PixelRequest.Frame, OverlayDataSet, PixelRequest, true);
                buffer.Bytes2 = frame.GetBytes();
                // Row length is the buffer length divided by the row count, rounded up; Math.Max
                // avoids dividing by zero when Height is 0.
                buffer.RowLength = (buffer.Bytes2.Length + Size.Height - 1) / Math.Max(Size.Height, 1);
                // Mask of all bits up to High Bit: High Bit 7 gives 255, and a missing High Bit
                // counts as 8 here.
                buffer.Size2 = (1 << (GetIntOrDefault(Keyword.HighBit, 8) + 1)) - 1;
                Parallel.For(0, Size.Height, buffer.CopyBytes);
            }
            else if (bytes == 2)
            {
                var frame = pixels.ConvertToBytes(PixelRequest.Frame, OverlayDataSet, PixelRequest, true);
                buffer.Words = frame.GetUShorts();
                buffer.RowLength = (buffer.Words.Length + Size.Height - 1) / Math.Max(Size.Height, 1);

                if (signed)
                {
                    // The direct copy is used only when there is no stride, no offset and Step is
                    // 1.
                    if (info.Stride == 0 && info.Offset == 0 && info.Frame == 1)
                    {
                        Parallel.For(0, Size.Height, buffer.CopySignedWordsDirect);
                    }
                    else
                    {
                        Parallel.For(0, Size.Height, buffer.CopySignedWords);
                    }
                }
                else
                {
                    // The unsigned direct copy also needs First to be 0.
                    if (info.Stride == 0 && info.Offset == 0 && info.Row == 0 && info.Frame == 1)
                    {
                        Parallel.For(0, Size.Height, buffer.CopyWordsDirect);
                    }
                    else
                    {
                        Parallel.For(0, Size.Height, buffer.CopyWords);
                    }
                }
            }

            //add to cache
            attributes2.Add(new ChangeListener
            {
                Start = info.Row,
                Length = info.Plane,
                Step = info.Frame,
                Values = info.Indices
            });

            // The returned array is the same one just stored in attributes2.
            return info.Indices;
        }
    }
}
