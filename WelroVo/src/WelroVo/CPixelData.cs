/*
 * Pixel data storage base: derived classes return each frame at its native sample width through
 * UncompressedAddressNative, and this class builds everything else on that call. It widens or
 * narrows frames to byte, ushort or uint arrays and keeps them in a cache indexed by resolution
 * level and zero-based frame, guarded by lock(this). It rescales or re-renders frames for derived
 * data and streams uncompressed frames over an association, preparing them on parallel tasks but
 * sending them in frame order. When a data set is read, ChoosePixelType picks the concrete storage
 * class. Dispose closes every stream in SourceStreams before calling the derived Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.IO;
using WelroVo.UIDs;

namespace WelroVo
{
    // stores PixelData either as delegate or actual MemoryStream
    internal abstract class CPixelData : IDisposable
    {
        internal bool IsbadIcon;
        /// <summary>
        /// Backing field returned by SourceTransferSyntax; nothing in this class assigns it.
        /// </summary>
        protected string m_SourceTransferSyntax;
        CVRType m_VR = CVRType.None;

        /// <summary>
        /// First index is the resolution level, second the zero-based frame; stays null until
        /// CacheResult first stores a frame, and goes back to null through ClearCaches or
        /// ClearCacheForClone.
        /// </summary>
        protected CacheArray<PixelContent>[] uncompressedCacheMultiByte;

        /// <summary>
        /// Filled by the first UncompressedPI call and then returned as is; nothing in this class
        /// resets it.
        /// </summary>
        private string CachedUncompressedPI;
        /// <summary>
        /// Each stream in this list is closed and the list emptied by Dispose.
        /// </summary>
        internal List<Stream> SourceStreams = new();

        internal virtual CVRType VR
        {
            get => m_VR;
            set => m_VR = value;
        }

        internal virtual string SourceTransferSyntax => m_SourceTransferSyntax;

        /// <summary>
        /// Reads the type-level total of CacheBase&lt;PixelContent&gt;, not a count for this
        /// instance alone; it is 0 only when this instance has no cache array.
        /// </summary>
        internal long CacheMultiByteSize => uncompressedCacheMultiByte == null ? 0 : CacheBase <PixelContent>.Total;

        #region IDisposable Members
        // Implement IDisposable.
        // Do not make this method virtual.
        // A derived class should not be able to override this method.
        public void Dispose()
        {
            // The streams are closed before Dispose(true) runs, so derived cleanup sees them
            // already closed.
            if(SourceStreams != null)
            {
                SourceStreams.ForEach(fs => fs.Close());
                SourceStreams.Clear();
            }


            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        #endregion
        /// <summary>
        /// Picks the widest element type the samples need: 1 to 8 bits allocated gives bytes, 9 to
        /// 16 gives ushorts, anything larger gives uints; for example, 12 bits allocated returns
        /// ushorts.
        /// </summary>
        internal virtual PixelContent UncompressedAddressAsDefined(int Frame1, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            int bits = parent.BitsAllocated;

            if(bits <= 8)
                return this.UncompressedAddressByte(Frame1, parent, request, Cache);
            if(bits <= 16)
                return this.UncompressedAddressUshort(Frame1, parent, request, Cache);
            return this.UncompressedAddressUint(Frame1, parent, request, Cache);
        }
        /// <summary>
        /// Writes the Pixel Data element header and returns the number of bytes the association
        /// reports for it; len is written as the element length.
        /// </summary>
        protected static uint WritePixelHeader(CAssociationBase aa, uint len)  // need len for first frame if rawframes 
        {
            uint ReturnLength = 0;
            // j is shared by both loops, so each Exchange call takes the next ushort of data:
            // group, element, then VR and the reserved word.
            int j = 0;
            ushort[] data =
            {
                    0x7FE0, 0x0010, // pixel data tag
                    (ushort)CVRType.OB, 0 // VR and reserved bytes, only written if explicit
                };

            for(int i = 0; i < 2; i++)
            {
                ReturnLength += aa.Exchange(Direction.WRITE, data, ref j, 2, DataType.DATA, aa.IsBigEndian ? 2u : 0u);
            }

            // VR and reserved bytes go out only for explicit VR; implicit headers are just tag
            // plus length.
            if(aa.IsExplicit)
            {
                for(int i = 0; i < 2; i++)
                {
                    ReturnLength += aa.Exchange(Direction.WRITE, data, ref j, 2, DataType.DATA, 2);
                }
            }

            // j is reset because the length goes out from a new one-element array.
            j = 0;
            return ReturnLength + aa.Exchange(Direction.WRITE, new []{len}, ref j, 4, DataType.DATA, aa.IsBigEndian ? 4u : 0u);
            // for rawframes after first
        }
        /// <summary>
        /// Drops the decompressor kept for this zero-based frame and, for derived data, repeats the
        /// same clearing on the source data, down the whole chain of derivations.
        /// </summary>
        protected void ClearSourceFrameCache(DicomDataSet parent,int frame0)
        {
            if(parent.m_DecompressorObjects != null && parent.m_DecompressorObjects.Length > frame0) parent.m_DecompressorObjects[frame0] = null;

            if(this is IPixelDataDerived DerivedObject)
            {
                DerivedObject.Derivation.source.ClearSourceFrameCache(DerivedObject.Derivation.sourceparent, frame0);
            }
        }
        /// <summary>
        /// Three paths: with a derived draw type the source is rendered into an 8-bit buffer; with
        /// scale 1 and offset 0 the source frame is returned as is; otherwise each sample becomes
        /// sample * scale + offset.
        /// </summary>
        protected PixelContent MakeModifiedUncompressed(int Frame1, DicomDataSet parent, PixelRequest request, DerivationInfo info)
        {
            if(info.DerivedTypeRequired != 0)
            {
                // The 8-bit output buffer holds ExpandedFrameLength bytes for the whole frame.
                Reusable<byte> r8 = new Reusable<byte>(parent.ExpandedFrameLength);
                DicomImage im = new DicomImage(info.sourceparent);

                try
                {
                    Rectangle r1 = new Rectangle(new Point(0, 0), im.Size);
                    // Source and target rectangles are both the full image, the matrix is
                    // identity, and the row stride is width times planes, so the image is drawn
                    // pixel for pixel.
                    im.Render(r8.Data, null, r1, info.DerivedTypeRequired, new Matrix(),
                              r1, parent.Size.Width * parent.Planes, 3, 8, null, false, DicomImage.RenderUsage.DICOM, Frame1, true, false, false); // force No scaling!!
                }
                finally
                {
                    im?.Dispose();
                }
                return new PixelContent(r8, parent);
            }

            if(info.scale == 1 && info.offset == 0) // Output equals original
            {
                // The source frame is fetched with caching on, so later calls can hit the cache.
                return info.source.UncompressedAddressNative(Frame1, info.sourceparent, request, true);
            }

            DicomAttribute PixelPaddingValue = info.sourceparent[Keyword.PixelPaddingValue];
            DicomAttribute PixelPaddingRangeLimit = info.sourceparent[Keyword.PixelPaddingRangeLimit];

            // Offsets within 1e-6 of zero are snapped to exactly 0.
            if(Math.Abs(info.offset) < 1e-6) info.offset = 0;

            // Padding is honoured only for samples wider than 8 bits; samples inside
            // [PixelPaddingValue, PixelPaddingRangeLimit] get the fill value, all others are
            // rescaled, and a missing range limit makes the range the single padding value.
            if(PixelPaddingValue.Exists && info.sourceparent.BitsAllocated > 8)
            {
                ushort[] d16 = info.source.UncompressedAddressUshort(Frame1, parent, request, true).UShortArray;
                Reusable<ushort> r16 = new Reusable<ushort>(d16.Length);
                // Number of ushort samples in the expanded frame: half its byte length.
                uint len = parent.ExpandedFrameLength / 2;
                bool mono1 = parent.EffectivePhotometricInterpretation == "MONOCHROME1";
                ushort unfilledValue;

                if(info.sourceparent.PixelRepresentation > 0) // signed data
                {
                    short low = PixelPaddingValue.ToShort();
                    short high = PixelPaddingRangeLimit.ExistsWithValue ? PixelPaddingRangeLimit.ToShort() : low;
                    // For MONOCHROME1 the fill is the highest stored value, for example 4095 at 12
                    // bits stored; otherwise it is minus 2^(BitsStored-1), the lowest signed value.
                    unfilledValue = mono1 ? (ushort)(Math.Pow(2, info.sourceparent.BitsStored) - 1) : (ushort)(short)(Math.Pow(2, info.sourceparent.BitsStored - 1) * -1);

                    for(uint i16 = 0; i16 < len; i16++)
                    {
                        // The stored bits are read as signed, so 0xF830 compares as -2000 against
                        // the padding range.
                        short w16 = (short)d16[i16];
                        // Example: with padding value -2000 and no range limit, a pixel of -2000
                        // becomes the fill value, while a pixel of 100 with scale 2 and offset 10
                        // becomes 210.
                        r16.Data[i16] = (w16 < low || w16 > high) ? (ushort)(w16 * info.scale + info.offset) : unfilledValue;
                    }
                }
                else
                {
                    // Unsigned samples compare directly; here the fill is 0, or 2^BitsStored - 1
                    // for MONOCHROME1, such as 4095 at 12 bits stored.
                    ushort low = PixelPaddingValue.ToUshort();
                    ushort high = PixelPaddingRangeLimit.ExistsWithValue ? PixelPaddingRangeLimit.ToUshort() : low;
                    unfilledValue = mono1 ? (ushort)(Math.Pow(2, info.sourceparent.BitsStored) - 1) : (ushort)0;

                    for(uint i16 = 0; i16 < len; i16++)
                    {
                        ushort pval = d16[i16];
                        r16.Data[i16] = (pval < low || pval > high) ? (ushort)(pval * info.scale + info.offset) : unfilledValue;
                    }
                }
                return new PixelContent(r16, parent);
            }

            // Byte samples have no padding handling; each is rescaled and cast back to a byte, for
            // example 100 * 0.5 + 3 gives 53.
            if(info.sourceparent.BitsAllocated <= 8)
            {
                Reusable<byte> r8 = new Reusable<byte>(parent.ExpandedFrameLength);
                byte[] d8 = info.source.UncompressedAddressByte(Frame1, parent, request, true).ByteArray;
                for (int i = 0; i < parent.ExpandedFrameLength; i++)
                {
                    r8.Data[i] = (byte)(d8[i] * info.scale + info.offset);
                }
                return new PixelContent(r8, parent);
            }

            // Wider samples without padding: the same linear rescale over half of
            // ExpandedFrameLength samples.
            ushort[] sd = info.source.UncompressedAddressUshort(Frame1, parent, request, true).UShortArray;
            Reusable<ushort> r16to = new Reusable<ushort>(sd.Length);
            uint iw = parent.ExpandedFrameLength / 2;

            // For signed data the stored ushort is first read as a short, so 0xFFFF scales as -1
            // and not as 65535.
            if(info.sourceparent.PixelRepresentation > 0)
            {
                for (uint i = 0; i < iw; i++)
                {
                    r16to.Data[i] = (ushort)((short)sd[i] * info.scale + info.offset);
                }
            }
            else
            {
                for (uint i = 0; i < iw; i++)
                {
                    r16to.Data[i] = (ushort)(sd[i] * info.scale + info.offset);
                }
            }
            return new PixelContent(r16to, parent);
        }


        /// <summary>
        /// Unit passed to Exchange for the odd-length carry path: 1 for OB data, 2 for all other
        /// VRs.
        /// </summary>
        internal uint SwapLen()
        {
            if(VR == CVRType.OB) return 1;
            return 2;
        }

        /// <summary>
        /// Allocates an empty frame buffer whose element type follows BitsAllocated; a request
        /// gives the scaled length, no request the full expanded length, and both are in bytes.
        /// </summary>
        protected ReusableGeneric NewNativeFrame(DicomDataSet parent, PixelRequest request) // could return on request for smaller region
        {
            uint Len;
            if(request != null)
            {
                Len = parent.ScaledFrameLength(request);
            }
            else
            {
                Len = parent.ExpandedFrameLength;
            }

            // A zero length is logged and raised as DicomException 741 before any buffer is made.
            if (Len == 0)
            {
                CLogger.Log(null, LogLevel.ERROR, "Frame Length is 0");
                throw new DicomException(741);
            }

            if(parent.BitsAllocated <= 8)
                return new ReusableGeneric { databyte = new Reusable<byte>(Len) };
            // Byte length is divided by the element size, so a 512x512 16-bit frame of 524288
            // bytes gets 262144 ushorts.
            if(parent.BitsAllocated <= 16)
                return new ReusableGeneric { datashort = new Reusable<ushort>(Len / 2) };
            return new ReusableGeneric { datauint = new Reusable<uint>(Len / 4) };
        }
        /// <summary>
        /// Returns the frame as bytes: ushort and uint frames are converted to new byte buffers and
        /// the native frame is disposed, byte frames pass through; the result goes to CacheResult,
        /// which stores it only if caching is on.
        /// </summary>
        internal PixelContent UncompressedAddressByte(int Frame1, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            PixelContent result;
            Utils.CheckFrame(Frame1, parent);
            PixelContent nativeframe = this.UncompressedAddressNative(Frame1, parent, request, Cache);
            switch(nativeframe.Data)
            {
                case uint[] D:
                    result = new PixelContent(Utils.ConvertUintArrayToByteArrayReusable(D), parent);
                    nativeframe.Dispose();
                    break;
                case ushort[] D:
                    result = new PixelContent(Utils.ConvertUshortArrayToByteArrayReusable(D), parent);
                    nativeframe.Dispose();
                    break;
                default:
                    result = nativeframe;
                    break;
            }

            CacheResult(result, Frame1, parent.FrameCount, parent, request, Cache);
            return result;
        }

        /// <summary>
        /// Returns the frame as ushorts: byte and uint frames are converted, ushort frames pass
        /// through; the result is then offered to the cache.
        /// </summary>
        internal PixelContent UncompressedAddressUshort(int Frame1, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            Utils.CheckFrame(Frame1, parent);
            PixelContent nativeframe = this.UncompressedAddressNative(Frame1, parent, request, Cache);

            switch(nativeframe.Data)
            {
                case byte[] D:
                    nativeframe = new PixelContent(Utils.ConvertByteArrayToUshortArrayReusable(D), parent);
                    break;
                case uint[] D:
                    nativeframe = new PixelContent(Utils.ConvertUintArrayToUshortArrayReusable(D), parent);
                    break;
                default:
                    break;

            }
            CacheResult(nativeframe, Frame1, parent.FrameCount, parent, request, Cache);

            return nativeframe;
        }

        /// <summary>
        /// Returns the frame as uints: byte and ushort frames are converted, uint frames pass
        /// through; the result is then offered to the cache.
        /// </summary>
        internal PixelContent UncompressedAddressUint(int Frame1, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            Utils.CheckFrame(Frame1, parent);
            PixelContent nativeframe = this.UncompressedAddressNative(Frame1, parent, request, Cache);

            switch(nativeframe.Data)
            {
                case byte[] D:
                    nativeframe = new PixelContent(Utils.ConvertByteArrayToUintArrayReusable(D), parent);
                    break;

                case ushort[] D:
                    nativeframe = new PixelContent(Utils.ConvertUshortArrayToUintArrayReusable(D), parent);
                    break;
                default:
                    break;

            }
            CacheResult(nativeframe, Frame1, parent.FrameCount, parent, request, Cache);

            return nativeframe;
        }

        /// <summary>
        /// Each derived class returns one frame at its stored sample width; the frame number is
        /// one-based, as Utils.CheckFrame is given in the methods above.
        /// </summary>
        internal abstract PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache);
        internal abstract CPixelData Clone(bool deep);
        internal abstract uint ItemLen(DicomDataSet parent);
        internal abstract uint Length(DicomDataSet parent, string TransferSyntax);
        internal abstract uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len);
        internal abstract CPixelData SubSet(IEnumerable<uint> Frames, DicomDataSet newParent);
        internal abstract long ActualFrameCount(DicomDataSet Parent);

        /// <summary>
        /// Writes one encapsulated fragment: the item start marker with the length rounded up to
        /// even, the fragment bytes, then one zero byte if the length was odd; for example, 1001
        /// bytes gives a marker of 1002, 1001 data bytes and 1 pad byte.
        /// </summary>
        protected static uint WriteFragment(CAssociationBase a, Direction d, Fragment fragment)
        {
            uint TransferLen = 0;
            uint extra = (uint)(fragment.Length % 2);
            uint Len = (uint)(fragment.Length);
            uint oddlength = Len + extra;

            int filler = 0;

            TransferLen += a.ExchangeStartMarkerConst(d, ref oddlength);
            // The stream is rewound so the whole fragment is sent even if it was read before.
            fragment.Stream.Position = 0;
            if(d == Direction.WRITE)
            {
                TransferLen += a.WriteStream(d, fragment.Stream, Len, DataType.DATA);
            }
            else
            {
                // In any direction other than WRITE the data bytes are only counted, not moved.
                TransferLen += Len;
            }

            if(extra > 0)
            {
                TransferLen += a.Exchange(d, new byte[1], ref filler, 1, DataType.DATA, 1);
            }
            return TransferLen;
        }

        /// <summary>
        /// Streams all frames without encapsulation and returns the byte count; GETLEN returns
        /// Length() at once without preparing any frame.
        /// </summary>
        protected virtual uint WriteUncompressed(CAssociationBase a, Direction d, DicomDataSet parent)
        {
            byte Pad;
            uint TransferLen;
            bool oddBytes;
            byte carry = 0;
            bool padSent = false;

            int Numframes;           // no of frames in this image
            int threads;
            Task<PixelContent>[] af;

            TaskScheduler scheduler;

            TransferState state = new TransferState
            {
                d = d,
                parent = parent,
                FrameLength = parent.NativeFrameLength,
                FramesDone = 0,
                PackedBits = null,
                TotalLength = Length(parent, a.CurrentTransferSyntax)
            };
            Numframes = parent.FrameCount;

            if (d == Direction.GETLEN)
            {
                return state.TotalLength;
            }

            TransferLen = 0;
            state.Is422 = parent.ShouldBe422;
            CLogger.Log(a, Direction.WRITE, LogLevel.DEBUG, "Frame Length = " + state.FrameLength);

            Size S = parent.Size;

            // odd sized single byte big endian data has to be shifted by one byte between frames
            oddBytes = S.Width % 2 > 0 && S.Height % 2 > 0 && parent.Planes % 2 > 0 && parent.Bytes % 2 > 0 && a.IsBigEndian;

            // At most one preparing task per frame; transfer syntaxes that use a single fragment
            // force a single thread.
            threads = Math.Min(Numframes, DicomGlobal.ThreadCount);
            if(Utils.IsSingleFragment(parent.OriginalTS)) threads = 1;

            af = new Task<PixelContent>[Numframes];

            for(int i = 0; i < Numframes; i++)
            {
                // The loop variable is copied so each task's lambda captures its own frame index
                // and not the shared counter.
                int frame0 = i;

                af[frame0] = new Task<PixelContent>(() => PrepareFrame(state, frame0));
            }

            scheduler = DicomGlobal.ManagedScheduler(threads);

            // Only the first threads tasks start here; the others start one by one in the loop
            // below.
            for(int i = 0; i < threads; i++)
            {
                af[i].Start(scheduler); // preload
            }

            for(int i = 0; i < Numframes; i++)
            {
                CLogger.Log(a, Direction.WRITE, LogLevel.DEBUG, $"Starting to Transfer Frame {i + 1}");
                // Frames are sent strictly in order, whatever order the tasks finish in.
                af[i].Wait();

                using(PixelContent result = af[i].Result)
                {
                    Array data = result.Data;
                    // The length is taken from the prepared frame, which may differ from
                    // NativeFrameLength, as with the empty results of bit packing.
                    state.FrameLength = (uint)result.SizeInBytes;

                    // Starting the task threads places ahead keeps the window fixed; with 10
                    // frames and 4 threads, frames 0 to 3 start first and frame 4 starts once
                    // frame 0 is taken.
                    if(i + threads < Numframes) af[i + threads].Start(scheduler);

                    int index = 0;
                    if(!oddBytes)
                    {
                        // In the normal case the whole frame goes out, swapped by ItemLen units on
                        // big endian.
                        TransferLen += a.Exchange(d, data, ref index, state.FrameLength, DataType.DATA, a.IsBigEndian ? ItemLen(parent) : 0);
                    }
                    else if(state.FrameLength % 2 > 0 && (i + 1) % 2 == 1)
                    {
                        // hold back the last byte, to be sent with the next frame
                        byte[] first = Utils.NewByte(state.FrameLength - 1);
                        // Odd-numbered frames (first, third, ...) send all but their last byte and
                        // keep it in carry; with 9-byte frames, frame 1 sends 8 bytes.
                        Utils.ArrayCopy(data, 0, first, 0, state.FrameLength - 1);
                        carry = (byte)data.GetValue((int)state.FrameLength - 1);
                        TransferLen += a.Exchange(d, first, ref index, state.FrameLength - 1, DataType.DATA, SwapLen());

                        // If the carried byte belongs to the final frame it goes out at once with
                        // a zero pad byte, and padSent stops a second pad below.
                        if(i == Numframes - 1)
                        {
                            int padIndex = 0;
                            byte[] last = { carry, 0 };
                            TransferLen += a.Exchange(d, last, ref padIndex, 2, DataType.DATA, SwapLen());
                            padSent = true;
                        }
                    }
                    else
                    {
                        // The next frame is sent with the carried byte in front, so frame 2 of 9
                        // bytes sends 10 bytes and the output stays aligned to 2-byte units.
                        byte[] joined = Utils.NewByte(state.FrameLength + 1);
                        joined[0] = carry;
                        Utils.ArrayCopy(data, 0, joined, 1, state.FrameLength);
                        TransferLen += a.Exchange(d, joined, ref index, state.FrameLength + 1, DataType.DATA, SwapLen());
                    }

                    af[i].Dispose();
                    // Clearing the slot lets the finished frame's data be collected while later
                    // frames are still being sent.
                    af[i] = null; // and this allows previous data to be Garbage collected
                }
                // Once the frame is sent, its decompressor is dropped here and in any source data.
                ClearSourceFrameCache(parent, i);
            }

            // Pads when both the last frame length and the frame count are odd: 3 frames of 9
            // bytes make 27 bytes, so one zero byte follows.
            if(!padSent && (state.FrameLength & Numframes & 1) > 0)  // odd total length - then add a single byte as pad
            {
                Pad = 0;
                TransferLen += a.ExchangeByte(d, ref Pad, DataType.DATA);
            }
            return TransferLen;
        }

        /// <summary>
        /// Runs on a worker task and returns null for directions other than WRITE and MOCKWRITE;
        /// the frame number passed on is frame0 + 1.
        /// </summary>
        private PixelContent PrepareFrame(TransferState state, int frame0)
        {
            if(state.d != Direction.WRITE && state.d != Direction.MOCKWRITE) return null;

            // For 4:2:2 output the full byte frame is fetched and repacked down to FrameLength
            // bytes.
            if(state.Is422)
            {
                using PixelContent full = UncompressedAddressByte(frame0 + 1, state.parent, null, true);
                return Compress422(state.FrameLength, full, state.parent);
            }

            // Whole-byte sample sizes are sent at native width; Cache is false, so a write does
            // not fill the pixel cache.
            if((state.parent.BitsAllocated & 7) == 0)
            {
                PixelRequest request = new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, frame0 + 1, state.parent.Planes);
                return UncompressedAddressNative(frame0 + 1, state.parent, request, false);
            }

            using PixelContent bits = UncompressedAddressByte(frame0 + 1, state.parent, null, true);
            return CompressToBitsAllocated(frame0 + 1, state.TotalLength, bits, state.parent, ref state.FramesDone, ref state.PackedBits);
        }


        /// <summary>
        /// Every 6 source bytes become 4 output bytes taken from positions 0, 3, 1 and 2, so a b c
        /// d e f becomes a d b c; FrameLength / 4 groups are written.
        /// </summary>
        internal static PixelContent Compress422(uint FrameLength, PixelContent pc, DicomDataSet parent)
        {
            byte[] src = pc.ByteArray;

            Reusable<byte> result = new Reusable<byte>(FrameLength);

            byte[] dest = result.Data;
            int i = 0;
            int j = 0;
            uint ii;

            for(ii = 0u; ii < FrameLength / 4; ii++)
            {
                dest[j++] = src[i];
                dest[j++] = src[i + 3];
                dest[j++] = src[i + 1];
                dest[j++] = src[i + 2];

                i += 6;
            }
            return new PixelContent(result, parent);
        }

        /// <summary>
        /// Packs the top allocated bit of each byte sample into PackedBits, which is shared by
        /// every frame of one transfer and sized to TotalLength.
        /// </summary>
        internal PixelContent CompressToBitsAllocated(int frame1, uint TotalLength, PixelContent pc, DicomDataSet parent, ref int FramesDone, ref Reusable<byte> PackedBits)
        {
            byte[] result;
            byte[] src = pc.ByteArray;

            CPixelData cp = this;
            bool got = false;

            try
            {
                // Only the first caller allocates the buffer; the others wait on the lock and then
                // see it.
                Monitor.Enter(cp, ref got);

                if(PackedBits == null) PackedBits = new Reusable<byte>(TotalLength);
            }
            finally
            {
                if(got) Monitor.Exit(cp);
            }
            result = PackedBits.Data;

            // Picks bit BitsAllocated - 1 of each sample, which is bit 0 when one bit is
            // allocated.
            byte mask = (byte)(1 << (parent.BitsAllocated - 1));

            int d = parent.BitsAllocated;

            int nboy = parent.Size.Width * parent.Size.Height;

            int Start = (frame1 - 1) * nboy * d;

            lock(cp)
            {
                for(int i = 0; i < nboy; i++)
                {
                    // With one bit allocated, pixel 10 of frame 1 lands in byte 1 at bit 2; for
                    // frame 2 of an 8x8 image Start is 64, so its pixel 0 lands in byte 8 at bit
                    // 0.
                    int x = ((Start + i) * d) / 8;
                    int start = (Start + i) - x * 8;
                    // Bits are ORed in under the lock because frames on other tasks write into the
                    // same bytes.
                    result[x] |= (byte)((src[i] & mask) << start);
                }
            }
            // The call that brings FramesDone up to FrameCount returns the whole packed buffer;
            // every earlier call returns an empty frame, so the packed bits go out exactly once.
            if(Interlocked.Increment(ref FramesDone) != parent.FrameCount)
            {
                return new PixelContent(Array.Empty<byte>(), parent); // send 0 length if more frames to come
            }

            return new PixelContent(PackedBits, parent);
        }

        /// <summary>
        /// Drops every cached frame at every level at once.
        /// </summary>
        internal virtual void ClearCaches(DicomDataSet parent)
        {
            lock(this)
            {
                uncompressedCacheMultiByte = null;
            }
        }

        /// <summary>
        /// i is used as it stands as the slot index in every level; CacheResult stores frame N at
        /// slot N - 1.
        /// </summary>
        internal virtual void ClearCacheFrame(int i, DicomDataSet parent)
        {
            lock(this)
            {
                if(uncompressedCacheMultiByte != null)
                {
                    foreach(CacheArray<PixelContent> pca in uncompressedCacheMultiByte)
                    {
                        if(pca == null) continue;
                        pca[i] = null;
                    }
                }
            }
        }

        // until we receive all the frames the Photometric Interpretation of the pixel data may change
        internal virtual string UncompressedPI(DicomDataSet parent)
        {
            // Once set, the cached value is returned without checking the data set again.
            if(CachedUncompressedPI != null) return CachedUncompressedPI;
            IDecompressor dp = null;

            if(Utils.IsEncapsulated(SourceTransferSyntax))
            {
                // For encapsulated syntaxes the decompressor for frame 1 reports the
                // interpretation after decompression.
                dp = parent.DecompressorObject(SourceTransferSyntax, 1, false);
                if(dp != null) CachedUncompressedPI = dp.DecompressedPhotometricInterpretation(parent);
            }
            // A null or empty answer falls back to the data set's effective interpretation.
            if(string.IsNullOrEmpty(CachedUncompressedPI)) CachedUncompressedPI = parent.EffectivePhotometricInterpretation;
            return CachedUncompressedPI;
        }

        // derived classes release their resources here
        protected virtual void Dispose(bool disposing) // Dispose
        {
        }

        /// <summary>
        /// Stores a frame in the cache at its resolution level; progressive data is never cached,
        /// and nothing is stored unless the data set's cache mode includes PixelData and Cache is
        /// true.
        /// </summary>
        internal virtual void CacheResult(PixelContent result, int frame, int frames, DicomDataSet parent, PixelRequest request, bool Cache)
        {
            int i;

            if(this is CPixelDataProgressive) return;
            if((parent.CacheMode & CacheTypes.PixelData) == 0 || !Cache) return;

            // A result without resolution info is cached at level 0.
            int level = result.resolution == null ? 0 : result.resolution.Level; // single resolution caching

            try
            {
                lock(this)
                {
                    // The level array grows to level + 1 and never shrinks; from length 1, storing
                    // level 2 resizes to 3 and gives levels 1 and 2 new per-frame arrays sized to
                    // frames.
                    if(uncompressedCacheMultiByte == null || level >= uncompressedCacheMultiByte.Length)
                    {
                        int Csize;
                        int size = level + 1;
                        if(uncompressedCacheMultiByte == null)
                        {
                            Csize = 0;
                            uncompressedCacheMultiByte = new CacheArray<PixelContent>[size];
                        }
                        else
                        {
                            Csize = uncompressedCacheMultiByte.Length;
                            size = Math.Max(size, uncompressedCacheMultiByte.Length);
                            Array.Resize(ref uncompressedCacheMultiByte, size);
                        }
                        for(i = Csize; i < size; i++)
                        {
                            uncompressedCacheMultiByte[i] = new CacheArray<PixelContent>(frames);
                        }
                    }

                    if(level < uncompressedCacheMultiByte.Length)
                    {
                        // frame is one-based, so frame 1 lands in slot 0.
                        uncompressedCacheMultiByte[level][frame - 1] = result;
                        result.Cached = true;
                    }
                }
            }
            catch(Exception){}
        }

        /// <summary>
        /// A null request looks at level 0, otherwise the request's level; a hit needs a stored
        /// frame whose area covers the requested area.
        /// </summary>
        internal virtual bool Cached(int Frame1, out PixelContent result, PixelRequest request, DicomDataSet parent)
        {
            int size;

            RectangleF rf;
            lock(this)
            {
                if(uncompressedCacheMultiByte != null)
                {

                    if(request == null)
                    {
                        size = 0;               // get best available
                    }
                    else
                    {
                        size = request.Level;   // cache level
                    }

                    if(uncompressedCacheMultiByte.Length > size && uncompressedCacheMultiByte[size] != null && uncompressedCacheMultiByte[size][Frame1 - 1] != null)
                    {
                        result = uncompressedCacheMultiByte[size][Frame1 - 1];
                        RectangleF R;
                        if(request == null)
                        {
                            R = PixelRequest.FullArea;
                        }
                        else
                        {
                            R = request.Area;
                        }

                        RectangleF R1 = R;

                        // The requested area is clipped to the full area and shrunk by 0.0001, so
                        // edges that match only up to float rounding still count as covered.
                        R1.Intersect(PixelRequest.FullArea);
                        R1.Inflate(new SizeF(-0.0001F, -0.0001F));
                        // A cached frame without resolution info counts as covering the full area.
                        rf = result.resolution == null ? PixelRequest.FullArea : result.resolution.Area;

                        if(rf.Contains(R1))
                        {
                            return true;
                        }
                    }
                }
            }
            result = null;
            return false;
        }
        /// <summary>
        /// Decodes all frames in parallel and returns an array with one native-width array per
        /// frame, at zero-based positions.
        /// </summary>
        internal virtual System.Array FullPixelData(DicomDataSet parent)
        {
            int framecount = parent.FrameCount;
            System.Array[] results = new System.Array[framecount];

            Parallel.For(0, framecount, i =>
            {
                Utils.CheckFrame(i + 1, parent);
                results[i] = UncompressedAddressNative(i + 1, parent, null, true).Data;
            });

            return results;
        }

        /// <summary>
        /// Decodes every frame at full area so they enter the cache; when the cache mode lacks
        /// PixelData each frame is disposed right after decoding.
        /// </summary>
        internal virtual void DecompressAll(DicomDataSet parent)
        {
            PixelContent nextFrame;

            if(parent.FrameCount == 1)
            {
                PixelRequest pr = new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, 1, parent.Planes);
                nextFrame = UncompressedAddressNative(1, parent, pr, true);
                if(!parent.CacheMode.HasFlag(CacheTypes.PixelData)) nextFrame?.Dispose();
                return;
            }

            int start = 1;
            int end = parent.FrameCount;

            ParallelOptions options = new ParallelOptions();
            // Data whose original syntax is MPEG is decoded on one thread, since Utils.IsMPEG
            // forces a parallelism of 1; other data uses up to ThreadCount threads, capped at the
            // frame count.
            options.MaxDegreeOfParallelism = Utils.IsMPEG(parent.OriginalTS) ? 1 : Math.Min(DicomGlobal.ThreadCount, parent.FrameCount);
            // The upper bound is exclusive, so frames 1 through FrameCount are all decoded.
            Parallel.For(start, end + 1, options, frame1 =>
            {
                PixelRequest pr = new PixelRequest(PixelRequest.FullArea, 1f, RequestType.Synchronous, frame1, parent.Planes);

                PixelContent frame = UncompressedAddressNative(frame1, parent, pr, true);
                if(!parent.CacheMode.HasFlag(CacheTypes.PixelData)) frame?.Dispose();
            });
        }

        /// <summary>
        /// Drops the cache of a freshly cloned object so it does not share cached frames with the
        /// original.
        /// </summary>
        protected static void ClearCacheForClone(CPixelData NewObject)
        {
            lock(NewObject)
            {
                NewObject.uncompressedCacheMultiByte = null;
            }
        }

        // called by CDicomDataSetreader to choose the correct Pixel Data type
        internal static CPixelData ChoosePixelType(CAssociationBase a, uint len, DicomDataSet parent)
        {
            bool encapsulated;
            Size S;

            // A receive-to-disk stream takes priority over every other test; the original transfer
            // syntax decides between compressed and uncompressed disk storage.
            if(parent.ReceiveToDiskStream != null)
            {
                if(Utils.IsEncapsulated(parent.OriginalTS))
                    return new CPixelDataCompressedReceiveToDisk(parent.ReceiveToDiskStream, parent.OriginalTS);
                return new CPixelDataUncompressedReceiveToDisk(parent.ReceiveToDiskStream);
            }

            // a third of the expected length with a single sample per pixel: treat as monochrome
            if(len == (uint)(parent.FrameCount * (long)parent.NativeFrameLength) / 3
               && (parent.GetValueWithDefault(Keyword.SamplesPerPixel, 1) & 15) == 1
               && parent.Planes == 3)
            {
                // Example: a 256x256 image with 3 planes of 8 bits expects 196608 bytes, so a
                // length of 65536 with one sample per pixel is rewritten as MONOCHROME2.
                parent.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            }

            // short icon inside a sequence holds compressed data despite the transfer syntax
            if(len < (uint)(parent.FrameCount * (long)parent.NativeFrameLength)
               && a.Depth > 0
               && DicomGlobal.GetRegWord("FailOnBadIcons", 0) == 0)
            {
                // A nonzero FailOnBadIcons setting skips this and lets the normal choice below
                // run.
                return new CPixelDataCompressedGEIcon((string)TransferSyntaxes.JPEGBaseline);
            }

            // A length of uint.MaxValue (undefined length) also counts as encapsulated.
            encapsulated = a.IsEncapsulated || len == uint.MaxValue;
            // Inside a sequence, a defined length that covers all native frames means the data is
            // uncompressed, whatever the association reports.
            if(a.Depth > 0 && len != uint.MaxValue && len >= (long)parent.NativeFrameLength * parent.FrameCount)
            {
                encapsulated = false;
            }

            if(parent.IsNonStandardPixelData() && !encapsulated)
            {
                return new CPixelDataUncompressedMemoryGeneric();
            }

            if(encapsulated)
            {
                // Seekable sources are read lazily from disk unless fragment validation is set or
                // the data set forces memory.
                if(a.IsSeekable() && !DicomGlobal.ValidateFragmentsSet && !parent.forceCompressedMememoryPixel)
                    return new CPixelDataCompressedDisk(a.CurrentTransferSyntax);

                // Delayed reading into seekable memory applies only to top-level data from sources
                // that are not sockets.
                if(a.IsSeekable() && !(a is CAssociationSocketIn) && !(a is CAssociationSocketOut) && parent.DelayedPixelData && a.Depth == 0)
                    return new CPixelDataCompressedSeekableMemory((UIDString)a.CurrentTransferSyntax);

                return new WelroVo.Internal.CPixelDataCompressedMemory(a.CurrentTransferSyntax);
            }

            // Either global switch forces one flat array for all frames.
            if(DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0 || DicomGlobal.UsePixelCache)
            {
                return new CPixelDataUncompressedMemorySingleArray();
            }

            S = parent.Size;
            // Odd width, height and planes with BitsAllocated not a multiple of 16 on big endian
            // also use a single flat array.
            if(S.Width % 2 > 0 && S.Height % 2 > 0 && parent.Planes % 2 > 0 && parent.BitsAllocated % 16 != 0 && a.IsBigEndian)
            {
                return new CPixelDataUncompressedMemorySingleArray();
            }

            // Seekable little endian data is read from disk.
            if(a.IsSeekable() && !a.IsBigEndian)
            {
                return new CPixelDataUncompressedDisk();
            }

            if(a.IsSeekable() && !(a is CAssociationSocketIn) && !(a is CAssociationSocketOut) && parent.DelayedPixelData && a.Depth == 0)
            {
                return new CPixelDataUncompressedSeekableMemory(a);
            }

            return new CPixelDataUncompressedMemory();
        }
        /// <summary>
        /// Wraps caller-supplied pixel data in memory storage; the UseSinglePixelDataArray setting
        /// selects the single-array class, and SetData is always called with false.
        /// </summary>
        internal static CPixelData MakeUncompressed(object d, string TS, DicomDataSet parent,bool ForceCopy)
        {
            switch(d)
            {
                case var _ when DicomGlobal.GetRegWord("UseSinglePixelDataArray", 0) > 0:
                    CPixelDataUncompressedMemorySingleArray cflatc = new CPixelDataUncompressedMemorySingleArray();
                    cflatc.SetData(d, TS, parent, false);
                    return cflatc;

                default:
                    CPixelDataUncompressedMemory cmac = new CPixelDataUncompressedMemory();
                    cmac.SetData(d, TS, parent, false);
                    return cmac;
            }
        }
        internal virtual void ChangeFileToReadMode()
        {
        }
        /// <summary>
        /// An encapsulated output syntax gives compressed derived storage; any other gives
        /// uncompressed derived storage.
        /// </summary>
        internal static CPixelData MakeDerived(CPixelData cPixelData, DicomDataSet dicomDataSet, string InputTS, string OutputTS)
        {

            if(Utils.IsEncapsulated(OutputTS))
            {
                return new CPixelDataCompressedDerived(cPixelData, dicomDataSet, InputTS, OutputTS);
            }
            else
            {
                return new CPixelDataUncompressedDerived(cPixelData, dicomDataSet, InputTS);
            }
        }

        /// <summary>
        /// One instance is shared by all PrepareFrame tasks of a single WriteUncompressed call;
        /// FramesDone and PackedBits are passed by ref so every frame packs into the same buffer
        /// and counter.
        /// </summary>
        private sealed class TransferState
        {
            public Direction d;
            public bool Is422;
            public DicomDataSet parent;
            public uint FrameLength;
            public uint TotalLength;
            public int FramesDone;
            public Reusable<byte> PackedBits;
        }

        internal interface IPixelDataDerived
        {
            DerivationInfo Derivation { get;  }
        }
        /// <summary>
        /// Describes how derived pixel data comes from its source: render with a draw type, or
        /// rescale with scale and offset.
        /// </summary>
        internal class DerivationInfo
        {
            public DrawType DerivedTypeRequired;
            public bool Modified;
            public float offset;
            public CPixelData source;
            public DicomDataSet sourceparent;
            public uint Mask = 0xffffffff;
            public float scale = 1f;

            /// <summary>
            /// Modified data reports the draw type's name; otherwise the question goes to the
            /// source data with its own data set.
            /// </summary>
            internal string UncompressedPI(DicomDataSet parent)
            {
                if(Modified)
                {
                    return DerivedTypeRequired.ToString();
                }

                return source.UncompressedPI(sourceparent);
            }
        }

    }

}
