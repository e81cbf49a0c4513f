/*
 * Produces encapsulated, compressed pixel data on the fly from another pixel data object,
 * recompressing each frame to the output transfer syntax when the dataset is written or its length
 * is measured. Transfer emits the Basic Offset Table, the fragments and the 0xE0DD end marker,
 * placing the table according to the association's BotMode: before the fragments, or back-filled
 * after them by seeking. CompressAllFragments compresses frames in batches on a background thread
 * while the calling thread consumes finished fragments in frame order through a shared dictionary
 * and an event. GetCompressedData turns one uncompressed frame into a compressed stream, and
 * uncompressed reads are forwarded to the source.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.IO;

namespace WelroVo
{
    internal class CPixelDataCompressedDerived : Internal.CPixelDataCompressed, CPixelData.IPixelDataDerived
    {
        /// <summary>
        /// Written by the batch thread and read by the consumer loop; a null value marks a frame
        /// whose compression failed. It is recreated on every multi-frame pass.
        /// </summary>
        private ConcurrentDictionary<Int32, Fragment> _sharedCompressedFragments;

        public CPixelData.DerivationInfo Derivation { get { return info; } }
        private CPixelData.DerivationInfo info = new CPixelData.DerivationInfo();
        internal CPixelDataCompressedDerived(CPixelData src, DicomDataSet parent, string SourceTS, string outputTS)
            : base(outputTS)
        {
            info.source = src;
            info.sourceparent = (DicomDataSet)parent;
            this.m_SourceTransferSyntax = SourceTS;
            // Bits the output syntax can hold; frames are masked only when this is not 0xFFFFFFFF.
            info.Mask = Utils.BitsSupported(outputTS);
        }

        internal override CPixelData Clone(bool deep)
        {
            throw new DicomException(109);
        }

        /// <summary>
        /// Clears unsupported bits in place, so it must only see a cloned array; for example, mask
        /// 0x0FFF turns ushort 0xF123 into 0x0123. Other element types pass through unmasked.
        /// </summary>
        private void MaskArray(Array m)
        {
            switch (m)
            {
                case byte[] a: for (int i = 0; i < a.Length; i++) a[i] &= (byte)info.Mask; break;
                case ushort[] b: for (int i = 0; i < b.Length; i++) b[i] &= (ushort)info.Mask; break;
                case uint[] c: for (int i = 0; i < c.Length; i++) c[i] &= info.Mask; break;
            }
        }


        internal override CVRType VR => CVRType.OB;
        internal override int ReadFragments(int Frame1) => Frame1 - 1;

        /// <summary>
        /// Returns the byte count of everything exchanged, so the GETLEN direction yields a length
        /// without output.
        /// </summary>
        internal override uint Transfer(CAssociationBase a, WelroVo.Enums.Direction d, DicomDataSet parent, uint len)
        {
            uint wl = 0;
            Fragment[] CachedFragments = new Fragment[parent.FrameCount];
            uint[] BasicOffsetTableWrite = null;
            uint BotLength = 0;
            uint BotOffset = 0;
            BasicOffsetTableHandling BotMode = a.BotMode();

            // One 4-byte offset per frame; with Ignore the table stays null and BotLength stays 0.
            if (BotMode != BasicOffsetTableHandling.Ignore)
            {
                BotLength = (uint)(parent.FrameCount * 4);
                BasicOffsetTableWrite = new uint[(int)(BotLength / 4)];
            }

            // A first pass that keeps the fragments so their offsets are known before the table is
            // written.
            if (BotMode == BasicOffsetTableHandling.CompressAndCache || BotMode == BasicOffsetTableHandling.CompressTwice)
                CompressAllFragments(a, parent, CachedFragments, BasicOffsetTableWrite, false);

            if (BotMode == BasicOffsetTableHandling.Seek)
            {
                if (d != Direction.GETLEN)
                {
                    CAssociationStore store = a as CAssociationStore;
                    BotOffset = (uint)store.BookMark(d);
                    // Skips (FrameCount + 2) * 4 bytes, that is the 8-byte item header plus the
                    // offsets; 3 frames reserve 20 bytes.
                    store.Seek(BotOffset + ((parent.FrameCount + 2) * 4), d); // leave room for the bot
                }
            }
            else
                wl += WriteBOT(a, d, BasicOffsetTableWrite, BotLength);

            // Also runs when only measuring at depth, because the compressed sizes make up the
            // returned length.
            if (a.Depth > 0 || d == Direction.WRITE)
                wl += (uint)CompressAllFragments(a, parent, CachedFragments, BasicOffsetTableWrite, d == Direction.WRITE);

            // The offsets are now filled, so the table is written into the reserved gap and the
            // position is restored after the fragments.
            if (BotMode == BasicOffsetTableHandling.Seek)
            {
                long bmFrameOffsetTable = (uint)a.BookMark(d);
                (a as CAssociationStore).Seek(BotOffset, d);
                wl += WriteBOT(a, d, BasicOffsetTableWrite, BotLength);
                (a as CAssociationStore).Seek(bmFrameOffsetTable, d);
            }

            wl += a.ExchangeEndMarkerConst(d, 0xE0DD);
            return wl;
        }



        /// <summary>
        /// Returns the summed fragment sizes including their 8-byte item headers, and fills
        /// BasicOffsetTableWrite unless BotMode is Ignore. Fragments are kept in CachedFragments
        /// between passes only in the two cache modes while no data is written.
        /// </summary>
        private long CompressAllFragments(CAssociationBase a, DicomDataSet parent, Fragment[] CachedFragments, UInt32[] BasicOffsetTableWrite, Boolean WriteData)
        {
            int FrameCount = 0;
            string outputTS = a.trans.outputTS;

            if (Utils.IsSingleFragment(outputTS))
                FrameCount = 1;
            else
                FrameCount = parent.FrameCount;

            ICompressor compr = a.trans.compressor;

            Object quality = compr?.Quality(outputTS, a.qmap, parent);

            // Offsets are stored as uint, so total size is capped; the default 4096 MB gives
            // 4294967296 bytes.
            long limit = DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
            long dCache = 0;

            Thread trf = null;
            ManualResetEvent waitEvent = null;
            Fragment f = null;
            int i;

            // Syntaxes that hold everything in one fragment compress frame 0 synchronously
            // instead.
            if (FrameCount != 1)
            {
                waitEvent = new ManualResetEvent(false);

                _sharedCompressedFragments = new ConcurrentDictionary<Int32, Fragment>(DicomGlobal.ThreadCount, FrameCount);

                Thread t = new Thread(() =>
                {
                    Int32 bndStart = 0;

                    // Each batch runs at most ThreadCount tasks; with 10 frames and 4 threads the
                    // batches are 4, 4 and 2.
                    while(bndStart < FrameCount) // i.e. continue while there is more
                    {
                        Int32 taskCount = Math.Min(DicomGlobal.ThreadCount, FrameCount - bndStart);
                        var tasks = new Task[taskCount];
                        waitEvent.Reset();

                        for (Int32 tk = 0; tk < taskCount; tk++) // queue up the tasks
                        {
                            Int32 currentFrame = bndStart + tk;

                            if (CachedFragments[currentFrame] != null)
                                return;

                            try
                            {
                                tasks[tk] = Task.Run(() =>
                                {
                                    try
                                    {
                                        Stream ms = GetCompressedData(a.trans, currentFrame, quality, parent, true);
                                        _sharedCompressedFragments.TryAdd(currentFrame, new Fragment(ms, 0, ms.Length));
                                    }
                                    catch (Exception tex)
                                    {
                                        CLogger.Log((Internal.ILoggable)null, LogLevel.ERROR, $"Error compressing fragment #{currentFrame}\t{tex.Message}");
                                        // Storing null still completes the consumer's lookup,
                                        // which then reports the failure by throwing.
                                        _sharedCompressedFragments.TryAdd(currentFrame, null);
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                CLogger.Log((Internal.ILoggable)null, LogLevel.ERROR, $"Error compressing fragment #{currentFrame}\t{ex.Message}");
                                throw;
                            }
                        }

                        Task.WaitAll(tasks); // we wait to finish these, then go on.

                        bndStart += taskCount;
                        // Wakes the consumer; it is reset at the start of the next batch before
                        // any task is queued.
                        waitEvent.Set();
                    }
                });

                t.Start();
                trf = t;
            }
            else
            {
                Stream single = GetCompressedData(a.trans, 0, quality, parent, false);
                CachedFragments[0] = new Fragment(single, 0, single.Length);
            }

            for (i = 0; i < FrameCount; i++)
            {
                if (CachedFragments[i] == null)
                {
                    if (_sharedCompressedFragments != null)
                    {
                        // Re-checks after each signal, since a whole batch finishes before the
                        // event is set.
                        while (!_sharedCompressedFragments.TryGetValue(i, out f))
                            waitEvent?.WaitOne();
                    }

                    if (f == null)
                        throw new Exception(string.Format("Failed to compress fragment #{0}", i + 1));

                    CachedFragments[i] = f;
                }

                if (WriteData)
                    WriteFragment(a, Direction.WRITE, CachedFragments[i]);

                if (a.BotMode() != BasicOffsetTableHandling.Ignore)
                {
                    // Each frame's offset is the running total; fragments of 100 and 50 bytes give
                    // offsets 0 and 108 and a total of 166.
                    BasicOffsetTableWrite[i] = (uint)dCache;
                    dCache += CachedFragments[i].Length + 8;
                    if (dCache >= limit)
                        throw new DicomException(561, limit);
                }

                // Streams are released unless this is a caching pass whose fragments must survive
                // for the writing pass.
                if (WriteData || (a.BotMode() != BasicOffsetTableHandling.CompressAndCache && a.BotMode() != BasicOffsetTableHandling.CompressTwice))
                {
                    CachedFragments[i].Stream.Close();
                    CachedFragments[i] = null;
                }

                // Frees the source's cached uncompressed frame once it has been consumed, bounding
                // memory.
                ClearSourceFrameCache(parent, i);
            }

            // Waits for the batch thread so no task outlives the call.
            if (trf != null)
                trf.Join();

            return dCache;
        }

        /// <summary>
        /// frame0 is zero-based, while the uncompressed and compressed stream accessors take
        /// 1-based frame numbers.
        /// </summary>
        internal virtual System.IO.Stream GetCompressedData(CTranscodingInfo trans, int frame0, Object quality, DicomDataSet parent, Boolean cache)
        {
            Array m = null;
            byte[] m2 = null;
            System.IO.Stream ms = null;
            DicomDataSet source;
            int psize, i;

            // Same syntax on both sides with no conversion: the source's existing compressed frame
            // is reused without recompressing.
            if (trans.inputTS == trans.outputTS && info.source is Internal.CPixelDataCompressed w && !trans.bConversionNeeded)
                return w.CompressedStream(frame0 + 1, info.sourceparent);

            if (Utils.IsMPEG(trans.outputTS))
                source = info.sourceparent;
            else
                source = parent;

            // Planar pixels (all of plane 1, then plane 2, then plane 3) are interleaved; for a
            // 2x2 image psize is 4 and R0R1R2R3G0... becomes R0G0B0R1G1B1...
            if (parent.Planes > 1 && parent.PlanarConfig == 1 && trans.compressor.NeedsPlanarConfigTransform)
            {
                m2 = UncompressedAddressByte(frame0 + 1, source, null, true).ByteArray;
                System.Drawing.Size v = parent.Size;
                psize = v.Width * v.Height;
                byte[] interleaved = Utils.NewByte(psize * 3);
                for (i = 0; i < psize; i++)
                {
                    interleaved[i * 3] = m2[i];
                    interleaved[i * 3 + 1] = m2[psize + i];
                    interleaved[i * 3 + 2] = m2[psize * 2 + i];
                }
                m = interleaved;
            }
            else
            {
                using (PixelContent content = UncompressedAddressAsDefined(frame0 + 1, source, null, cache))
                {
                    // Cloned so that masking cannot alter the source's cached frame.
                    m = content.Data.Clone() as Array;
                }
            }

            if (info.Mask != 0xFFFFFFFF)
                MaskArray(m);

            if (trans.BCompressedFrameStream != null)
                ms = trans.BCompressedFrameStream(frame0 + 1);
            else
                ms = new MemoryStream(m.Length / 3);

            using (var input = new DicomImage(source))
            {
                var assoc = trans.assoc;

                var behave = assoc != null
                    ? assoc.WriteBehaviour
                    : new WriteBehaviours();

                var args = new CompressionArguments(input, parent, m, ms, trans.outputTS, quality, behave);
                trans.compressor.Compress(args);
            }

            if (ms.CanSeek)
            {
                // Pads an odd-length result with one zero byte so every fragment has even length,
                // then rewinds for the reader.
                if ((ms.Length & 1) > 0)
                {
                    ms.Seek(0, SeekOrigin.End);
                    ms.WriteByte(0);
                }
                ms.Position = 0;
            }

            return ms;
        }


        /// <summary>
        /// Item size follows the source's BitsAllocated: 1 byte up to 8 bits, otherwise 2.
        /// </summary>
        internal override uint ItemLen(DicomDataSet parent)
        {
            if (info.sourceparent.BitsAllocated <= 8)
                return 1;
            else
                return 2;
        }


        internal override void ClearCacheFrame(int i, DicomDataSet parent)
        {
            info.source.ClearCacheFrame(i, parent);
        }

        /// <summary>
        /// Reports undefined length, as encapsulated pixel data is delimited by the end marker
        /// instead.
        /// </summary>
        internal override uint Length(DicomDataSet parent, string TransferSyntax) => 0xffffffff;

        internal override string UncompressedPI(DicomDataSet parent)
        {
            return info.UncompressedPI(parent);
        }

        internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, Internal.PixelRequest request, bool Cache)
        {
            // Modified data is rebuilt from the derivation info; otherwise the source reads the
            // frame with its own parent dataset.
            if (info.Modified)
                return MakeModifiedUncompressed(frame, parent, request, info);
            else
                return info.source.UncompressedAddressNative(frame, (DicomDataSet)info.sourceparent, request, Cache);
        }
    }
}
