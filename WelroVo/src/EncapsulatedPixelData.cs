/*
 * Re-encodes a data set's frames as compressed fragments and writes them with an optional offset
 * table. WriteFrame chooses the offset-table handling and calls CompressFrames, which fills one
 * offset per fragment. It then writes the table either before the fragments or, in Seek mode, into
 * space reserved earlier and filled in afterwards. For several fragments, CompressFrames starts a
 * background thread that runs batches of tasks, and these tasks post results into
 * completedFragments. The calling loop waits on DoneEvent and takes the fragments in index order.
 * GetFrameStream either passes a source fragment through unchanged or decodes, masks and
 * compresses one frame.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal class EncapsulatedPixelData : FragmentCodec, FrameReader.IFrameContextProvider {
    /// <summary>
    /// Keyed by zero-based fragment index; a null value marks a fragment whose compression failed.
    /// Recreated on each multi-fragment CompressFrames call.
    /// </summary>
    private ConcurrentDictionary<int, EmbeddedChunk> completedFragments;
    private FrameReader.FrameContext context = new FrameReader.FrameContext();

    public FrameReader.FrameContext GetContext() {
        return context;
    }

    internal EncapsulatedPixelData(FrameReader reader, DicomDataSet dataSet, string transferSyntaxUid, string targetSyntax) : base(DicomUid.FromString(targetSyntax)) {
        context.Reader = reader;
        context.DataSet = dataSet;
        TransferSyntaxUid = transferSyntaxUid;
        // Padding is later ANDed into every decoded sample by ApplyMask unless it equals
        // uint.MaxValue.
        context.Padding = DicomMediaUtilities.GetFragmentSizeLimit(targetSyntax);
    }

    internal override FrameReader Clone(bool deep) {
        throw new DicomException(109);
    }

    /// <summary>
    /// Each element is ANDed with Padding cut to the element's width, so Padding 0x0FFF turns
    /// ushort 0xFFFF into 0x0FFF. Arrays of other types and null are left as they are.
    /// </summary>
    private void ApplyMask(Array pixels) {
        switch(pixels) {
          case null:
          break;
          case byte[] bytes:
          for(var i = 0 ; i < bytes.Length ; i++) {
              bytes[i] &= (byte) context.Padding;
          }

          return;
          case ushort[] words:
          for(var i = 0 ; i < words.Length ; i++) {
              words[i] &= (ushort) context.Padding;
          }

          return;
          case uint[] dwords:
          for(var i = 0 ; i < dwords.Length ; i++) {
              dwords[i] &= context.Padding;
          }

          return;
        }
    }

    internal override CVRType ValueRepresentation {
        get {
            return CVRType.OB;
        }
    }

    /// <summary>
    /// Frame numbers are one-based and fragment indices zero-based, so frame 1 maps to fragment 0.
    /// </summary>
    internal override int GetFragmentIndex(int frame) {
        return frame - 1;
    }

    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint valueLength) {
        var written = 0U;
        var fragments = new EmbeddedChunk[dataSet.FrameCount];
        uint[] offsets = null;
        var offsetTableLength = 0U;
        var tableStart = 0U;
        var mode = stream.GetOffsetTableMode();
        // The table holds four bytes per frame; 10 frames give a 40-byte table with 10 offsets.
        if(mode != BasicOffsetTableHandling.Omit) {
            offsetTableLength = (uint) (dataSet.FrameCount * 4);
            offsets = new uint[(int) (offsetTableLength / 4)];
        }

        // These modes compress every frame up front without writing, so the offsets are known
        // before the table is written. The fragments stay in the array, and the later pass reuses
        // them because only null slots are compressed.
        if(mode == BasicOffsetTableHandling.CompressAndCache || mode == BasicOffsetTableHandling.CompressTwice) {
            CompressFrames(stream, dataSet, fragments, offsets, false);
        }

        // Seek mode records where the table starts and moves the end past (FrameCount + 2) * 4
        // bytes to reserve its space, for example 48 bytes for 10 frames.
        if(mode == BasicOffsetTableHandling.Seek) {
            if(phase != ProcessPhase.Active) {
                var reader = stream as DicomReaderBase;
                tableStart = (uint) reader.GetEncodedLength(phase);
                reader.SetEndPosition(tableStart + (dataSet.FrameCount + 2) * 4, phase);
            }
        } else {
            written += WriteOffsetEntries(stream, phase, offsets, offsetTableLength);
        }

        // Frames are written only in the Pending phase; in other phases with a positive stage they
        // are compressed only to count their size.
        if(stream.Stage() > 0 || phase == ProcessPhase.Pending) {
            written += (uint) CompressFrames(stream, dataSet, fragments, offsets, phase == ProcessPhase.Pending);
        }

        // Returns to the reserved table position, writes the now-filled offsets, then restores the
        // end position.
        if(mode == BasicOffsetTableHandling.Seek) {
            long end = (uint) stream.GetEncodedLength(phase);
            (stream as DicomReaderBase).SetEndPosition(tableStart, phase);
            written += WriteOffsetEntries(stream, phase, offsets, offsetTableLength);
            (stream as DicomReaderBase).SetEndPosition(end, phase);
        }

        written += stream.ReadUInt16Value(phase, 0xE0DD);
        return written;
    }

    private long CompressFrames(DicomStreamBase stream, DicomDataSet dataSet, EmbeddedChunk[] fragments, uint[] offsets, bool writeFrames) {
        var job = new CompressionJob();
        job.Fragments = fragments;
        job.Owner = this;
        job.Source = stream;
        job.DataSet = dataSet;
        var sourceSyntax = job.Source.Counter.SourceSyntax;
        if(DicomMediaUtilities.IsReservedName(sourceSyntax)) {
            job.FragmentCount = 1;
        } else {
            job.FragmentCount = job.DataSet.FrameCount;
        }

        var codec = job.Source.Counter.Compressor;
        object quality;
        if(codec == null) {
            quality = null;
        } else {
            quality = codec.Quality(sourceSyntax, job.Source.ExtraValues, job.DataSet);
        }

        job.Quality = quality;
        // The default of 4096 MB is 4096 * 1048576 = 2^32 bytes, the first value a uint offset
        // entry cannot hold.
        var limitBytes = (long) DicomGlobal.GetRegWord("BOT_LIMIT_MB", 4096) * 1048576L;
        var offset = 0L;
        Thread thread = null;
        job.DoneEvent = null;
        EmbeddedChunk chunk = null;
        // A reserved source syntax gives one fragment, compressed on this thread with concurrent
        // set to false.
        if(job.FragmentCount == 1) {
            var single = GetFrameStream(job.Source.Counter, 0, job.Quality, job.DataSet, false);
            job.Fragments[0] = new EmbeddedChunk(single, 0L, single.Length);
        } else {
            job.DoneEvent = new ManualResetEvent(initialState: false);
            // The dictionary and the event are created before the thread starts, because the
            // workers write into both.
            completedFragments = new ConcurrentDictionary<int, EmbeddedChunk>(DicomGlobal.ThreadCount, job.FragmentCount);
            thread = new Thread(job.Run);
            thread.Start();
        }

        for(var i = 0 ; i < job.FragmentCount ; i++) {
            if(job.Fragments[i] == null) {
                // If the fragment is not there yet, this waits for the end of the next batch and
                // checks again. With a single fragment, slot 0 is already filled, so no waiting
                // happens.
                if(completedFragments != null && !completedFragments.TryGetValue(i, out chunk)) {
                    while(!completedFragments.TryGetValue(i, out chunk)) {
                        job.DoneEvent?.WaitOne();
                    }
                }

                // A null here comes from a failed worker; the message uses the one-based fragment
                // number.
                if(chunk == null) {
                    throw new Exception($"Failed to compress fragment #{i + 1}");
                }

                job.Fragments[i] = chunk;
            }

            if(writeFrames) {
                FrameReader.WriteFrameSize(job.Source, ProcessPhase.Pending, job.Fragments[i]);
            }

            if(job.Source.GetOffsetTableMode() != BasicOffsetTableHandling.Omit) {
                offsets[i] = (uint) offset;
                // Each fragment takes its length rounded up to even plus 8 bytes. Lengths of 101
                // and 200 give offsets 0 and 110 and a total of 318.
                offset += job.Fragments[i].Length() + (job.Fragments[i].Length() & 1L) + 8L;
                if(offset >= limitBytes) {
                    throw new DicomException(561, limitBytes);
                }
            }

            // The stream is closed unless it must survive for the second pass of the caching
            // modes.
            if(writeFrames || (job.Source.GetOffsetTableMode() != BasicOffsetTableHandling.CompressAndCache && job.Source.GetOffsetTableMode() != BasicOffsetTableHandling.CompressTwice)) {
                job.Fragments[i].BaseStream().Close();
                job.Fragments[i] = null;
            }

            ClearFrameSlot(job.DataSet, i);
        }

        // Waits for the background thread so that no task is still running when the method
        // returns.
        thread?.Join();
        return offset;
    }

    /// <summary>
    /// State shared by the background thread, its worker tasks and the consuming loop in
    /// CompressFrames.
    /// </summary>
    private sealed class CompressionJob {
        public int FragmentCount;
        public ManualResetEvent DoneEvent;
        public EmbeddedChunk[] Fragments;
        public EncapsulatedPixelData Owner;
        public DicomStreamBase Source;
        public object Quality;
        public DicomDataSet DataSet;

        /// <summary>
        /// Runs in batches of at most ThreadCount tasks; with 4 threads and 10 fragments the
        /// batches are 4, 4 and 2. DoneEvent is reset before each batch and set once the whole
        /// batch is done.
        /// </summary>
        internal void Run() {
            var count = 0;
            while(count < FragmentCount) {
                var batch = Math.Min(DicomGlobal.ThreadCount, FragmentCount - count);
                var tasks = new Task[batch];
                DoneEvent.Reset();
                for(var i = 0 ; i < batch ; i++) {
                    var worker = new FragmentWorker();
                    worker.Job = this;
                    worker.Index = count + i;
                    // Meeting a filled slot ends the whole job; the consuming loop skips filled
                    // slots, so it never waits for them.
                    if(Fragments[worker.Index] != null) {
                        return;
                    }

                    try {
                        tasks[i] = Task.Run(worker.Compress);
                    } catch(Exception thisException) {
                        DicomLogger.LogMessage((ILogTarget) null, LogLevel.ERROR, string.Format("Error compressing fragment #{0}\t{1}", worker.Index, thisException.Message));
                        throw;
                    }
                }

                Task.WaitAll(tasks);
                count += batch;
                DoneEvent.Set();
            }
        }
    }

    private sealed class FragmentWorker {
        public int Index;
        public CompressionJob Job;

        /// <summary>
        /// Failures are logged and recorded as null rather than thrown, so Task.WaitAll completes
        /// and CompressFrames reports the error.
        /// </summary>
        internal void Compress() {
            try {
                var s = Job.Owner.GetFrameStream(Job.Source.Counter, Index, Job.Quality, Job.DataSet, true);
                Job.Owner.completedFragments.TryAdd(Index, new EmbeddedChunk(s, 0L, s.Length));
            } catch(Exception thisException) {
                DicomLogger.LogMessage((ILogTarget) null, LogLevel.ERROR, string.Format("Error compressing fragment #{0}\t{1}", Index, thisException.Message));
                Job.Owner.completedFragments.TryAdd(Index, null);
            }
        }
    }

    internal virtual Stream GetFrameStream(ImageTranscoder transcoder, int frameIndex, object quality, DicomDataSet dataSet, bool concurrent) {
        Array pixels = null;
        DecodedFrame frame = null;
        DicomDataSet dicomDataSet;
        // When the source and target syntax match and no transcode is needed, the source fragment
        // for the one-based frame is returned without decoding.
        if(transcoder.TargetSyntax == transcoder.SourceSyntax && context.Reader is FragmentCodec && !transcoder.RequiresTranscode) {
            var actualTransferSyntax = context.Reader as FragmentCodec;
            if(actualTransferSyntax == null) {
                return null;
            }

            return actualTransferSyntax.GetFragmentStream(frameIndex + 1, context.DataSet);
        }

        // Video source syntaxes are decoded from the context's data set rather than from the one
        // passed in.
        if(DicomMediaUtilities.IsVideoTransferSyntax(transcoder.SourceSyntax)) {
            dicomDataSet = context.DataSet;
        } else {
            dicomDataSet = dataSet;
        }

        // Planar data becomes interleaved triples. For 2x2 pixels, pixelCount is 4, and output j
        // takes bytes j, 4 + j and 8 + j, giving R0 G0 B0 R1 and so on.
        if(dataSet.Planes > 1 && dataSet.PlanarConfig == 1 && transcoder.Compressor.NeedsPlanarConfigTransform) {
            var pixelData = ConvertFrame(frameIndex + 1, dicomDataSet, null, true).GetBytes();
            var imgSize = dataSet.Size;
            var width = imgSize.Width;
            imgSize = dataSet.Size;
            var pixelCount = width * imgSize.Height;
            var interleaved = DicomMediaUtilities.CreateByteArray(pixelCount * 3);
            for(var j = 0 ; j < pixelCount ; j++) {
                interleaved[j * 3] = pixelData[j];
                interleaved[j * 3 + 1] = pixelData[pixelCount + j];
                interleaved[j * 3 + 2] = pixelData[pixelCount * 2 + j];
            }

            pixels = interleaved;
        } else {
            frame = DispatchFrame(frameIndex + 1, dicomDataSet, (PixelRequest) null, concurrent);
            pixels = frame.GetArray();
        }

        if(context.Padding != uint.MaxValue) {
            ApplyMask(pixels);
        }

        Stream stream;
        if(transcoder.FrameStreamProvider != null) {
            stream = transcoder.FrameStreamProvider(frameIndex + 1);
        } else {
            // The initial capacity is a third of the sample count.
            stream = new MemoryStream(pixels.Length / 3);
        }

        using(var renderer = new ImageRenderer(dicomDataSet)) {
            WriteBehaviours writeBehaviours;
            if(transcoder.Context != null) {
                writeBehaviours = transcoder.Context.WriteOptions();
            } else {
                writeBehaviours = new WriteBehaviours();
            }

            var data = new CompressionArguments(ImageRenderer.ExtractDataSet(renderer), dataSet, pixels, stream, transcoder.SourceSyntax, quality, writeBehaviours);
            transcoder.Compressor.Compress(data);
        }

        // An uncached frame's array goes back to the pool shared by all threads only once the
        // compressor has read it.
        frame?.Dispose();

        // Seekable streams are rewound so the caller reads the fragment from its start.
        if(stream.CanSeek) {
            stream.Position = 0L;
        }

        return stream;
    }

    /// <summary>
    /// Returns 1 when at most 8 bits are allocated, otherwise 2.
    /// </summary>
    internal override uint GetFragmentCount(DicomDataSet dataSet) {
        if(context.DataSet.BitsAllocated <= 8) {
            return 1U;
        }

        return 2U;
    }

    internal override void ReleaseFrame(int frame, DicomDataSet dataSet) {
        context.Reader.ReleaseFrame(frame, dataSet);
    }

    internal override uint ComputeFrameLength(DicomDataSet dataSet, string transferSyntax) {
        // Returns 0xFFFFFFFF, the value DICOM uses for an undefined length, whatever the input.
        return uint.MaxValue;
    }

    internal override string GetPhotometricInterpretation(DicomDataSet dataSet) {
        return context.GetInterpretation(dataSet);
    }

    /// <summary>
    /// Forced interpretation decodes through ReadPixelFrame with this context. Otherwise it
    /// delegates to the wrapped reader using the context's data set, not the one passed in.
    /// </summary>
    internal override DecodedFrame ReadFrame(int frame, DicomDataSet dataSet, PixelRequest request, bool cache) {
        if(context.ForceInterpretation) {
            return ReadPixelFrame(frame, dataSet, request, context);
        }

        return context.Reader.ReadFrame(frame, context.DataSet, request, cache);
    }
}
