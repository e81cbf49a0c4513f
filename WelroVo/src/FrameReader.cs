/*
 * Reads, converts, caches and writes the frames of a dataset's pixel data. Subclasses supply
 * single-frame reading, encoded sizes and element writing. The shared code here widens or narrows
 * each frame to the sample width that BitsAllocated calls for, optionally applies gain, offset and
 * padding handling, and keeps results in a per-level cache indexed by frame number minus one.
 * TransferFrames decodes frames on parallel tasks but writes them strictly in frame order. Static
 * factories choose the concrete reader from the stream, the element length and dataset settings,
 * and cache access is guarded by locking on the reader instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;

internal abstract class FrameReader : IDisposable
{
  /// <summary>
  /// Memoized result of GetPhotometricInterpretation; once set it is returned as is and nothing
  /// here resets it.
  /// </summary>
  private string photometricInterpretation;
  internal bool IsCached;
  protected string transferSyntaxUid;
  /// <summary>
  /// One ItemCache per request level, each sized to the frame count and indexed by frame number
  /// minus one; null until CacheFrame first stores a frame, and replaced only while holding the
  /// lock on this reader.
  /// </summary>
  protected ItemCache<DecodedFrame>[] FrameCache;
  private CVRType valueRepresentation = CVRType.Unspecified;
  /// <summary>
  /// Streams owned by this reader; Dispose closes every entry and empties the list.
  /// </summary>
  internal List<Stream> PendingStreams = new List<Stream>();

  protected FrameReader()
  {
  }

  /// <summary>
  /// Frame numbers are 1-based: every caller in this class passes a zero-based index plus one.
  /// </summary>
  internal abstract DecodedFrame ReadFrame( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache );

  internal abstract FrameReader Clone( bool deep );

  internal abstract uint GetFragmentCount( DicomDataSet dataSet );

  internal abstract uint ComputeFrameLength( DicomDataSet dataSet, string transferSyntax );

  internal abstract uint WriteFrame( DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length );

  internal abstract FrameReader WithFrames( IEnumerable<uint> frames, DicomDataSet dataSet );

  internal abstract long GetFrameSize( DicomDataSet dataSet );

  internal virtual CVRType ValueRepresentation
  {
    get { return valueRepresentation; }
    set { valueRepresentation = value; }
  }

  internal virtual string TransferSyntaxUid
  {
    get { return transferSyntaxUid; }
    set { transferSyntaxUid = value; }
  }

  /// <summary>
  /// Zero until this reader has a cache; after that, the total from the static
  /// CacheBase.GetTotalSize for DecodedFrame caches.
  /// </summary>
  internal long GetCachedSize()
  {
    if ( FrameCache != null )
      return CacheBase<DecodedFrame>.GetTotalSize();
    return 0;
  }

  /// <summary>
  /// Pending streams are closed before the Release hook runs, so overrides of Release no longer see
  /// them open.
  /// </summary>
  public void Dispose()
  {
    if ( PendingStreams != null )
    {
      PendingStreams.ForEach( delegate( Stream stream ) { stream.Close(); } );
      PendingStreams.Clear();
    }
    Release( true );
    GC.SuppressFinalize( this );
  }

  /// <summary>
  /// Chooses the output sample type from BitsAllocated: up to 8 gives bytes through ConvertFrame, 9
  /// to 16 gives ushorts through ConvertToBytes, and anything wider gives uints through
  /// ConvertToUShorts. For example, 12 bits allocated yields a ushort frame.
  /// </summary>
  internal virtual DecodedFrame DispatchFrame( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    int bitsAllocated = dataSet.BitsAllocated;
    if ( bitsAllocated <= 8 )
      return ConvertFrame( frameNumber, dataSet, request, cache );
    if ( bitsAllocated <= 16 )
      return ConvertToBytes( frameNumber, dataSet, request, cache );
    return ConvertToUShorts( frameNumber, dataSet, request, cache );
  }

  /// <summary>
  /// Writes an element header followed by its 32-bit length and returns the sum of what each
  /// TransferValue call reports.
  /// </summary>
  protected static uint WriteRun( DicomStreamBase stream, uint length )
  {
    uint total = 0;
    int index = 0;
    // The group and element are always written, as 16-bit words swapped for big endian (the
    // IsExplicitVr flag). Explicit VR streams (the IsEncapsulated flag) add the VR and two reserved
    // zero bytes. The 32-bit length is always written last.
    ushort[] header = new ushort[] { 32736, 16, 0 };
    // Both iterations pass the same index by reference, so the two calls can step through the
    // header words in turn.
    for ( int i = 0; i < 2; i++ )
      total += stream.TransferValue( ProcessPhase.Pending, header, ref index, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u );
    if ( stream.IsEncapsulated )
    {
      int vrIndex = 0;
      ushort[] vr = new ushort[] { 20290 };
      total += stream.TransferValue( ProcessPhase.Pending, vr, ref vrIndex, 2u, WorkflowState.Idle, 2u );
      total += stream.TransferValue( ProcessPhase.Pending, header, ref index, 2u, WorkflowState.Idle, 0u );
    }
    // Reset because the length is written from a new one-element array.
    index = 0;
    total += stream.TransferValue( ProcessPhase.Pending, new uint[] { length }, ref index, 4u, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u );
    return total;
  }

  /// <summary>
  /// An index beyond the decompressor array is ignored. When this reader wraps another through
  /// IFrameContextProvider, the same slot is then cleared on the inner reader, so the whole chain
  /// is cleared.
  /// </summary>
  protected void ClearFrameSlot( DicomDataSet dataSet, int index )
  {
    if ( dataSet.decompressors != null && dataSet.decompressors.Length > index )
      dataSet.decompressors[index] = null;
    IFrameContextProvider provider = this as IFrameContextProvider;
    if ( provider != null )
      provider.GetContext().Reader.ClearFrameSlot( provider.GetContext().DataSet, index );
  }

  /// <summary>
  /// Takes one of three paths. A draw mode renders the context dataset into a byte buffer. Unit
  /// gain with zero offset passes straight through to the inner reader with caching on. Otherwise
  /// every sample becomes value * Gain + Scale, with padding handling when PixelPaddingValue is
  /// present.
  /// </summary>
  protected DecodedFrame ReadPixelFrame( int frameNumber, DicomDataSet dataSet, PixelRequest request, FrameContext context )
  {
    if ( context.DrawMode != default( DrawType ) )
    {
      PixelBuffer<byte> rendered = new PixelBuffer<byte>( dataSet.ExpandedFrameLength );
      using ( ImageRenderer renderer = new ImageRenderer( context.DataSet ) )
      {
        Rectangle bounds = new Rectangle( new Point( 0, 0 ), renderer.GetImageSize() );
        renderer.RenderPixels( rendered.Data, (ushort[]) null, bounds, context.DrawMode, new Matrix(), bounds, dataSet.Size.Width * dataSet.Planes, 3, 8, (IList<Color>) null, false, ImageRenderer.PixelBufferKind.Fourth, frameNumber, true, false, false );
      }
      return new DecodedFrame( rendered, dataSet );
    }

    // This exact check runs before tiny offsets are snapped to zero, so Gain 1 with Scale 1e-7
    // still takes the per-sample path below.
    if ( context.Gain == 1f && context.Scale == 0f )
      return context.Reader.ReadFrame( frameNumber, context.DataSet, request, true );

    DicomAttribute padding = context.DataSet[Keyword.PixelPaddingValue];
    DicomAttribute paddingLimit = context.DataSet[Keyword.PixelPaddingRangeLimit];
    if ( Math.Abs( context.Scale ) < 1e-06 )
      context.Scale = 0f;

    if ( padding.Exists )
    {
      if ( context.DataSet.BitsAllocated > 8 )
      {
        ushort[] source = context.Reader.ConvertToBytes( frameNumber, dataSet, request, true ).GetUShorts();
        PixelBuffer<ushort> result = new PixelBuffer<ushort>( source.Length );
        // The loop count comes from the dataset's expanded frame length, not from the length of
        // the source array.
        uint count = dataSet.ExpandedFrameLength / 2u;
        if ( context.DataSet.PixelRepresentation > 0 )
        {
          short low = padding.GetFirstInt16();
          // Without a range limit, high equals low, so only the exact padding value is replaced.
          // With padding 100 and limit 200, every sample from 100 to 200 is replaced.
          short high = paddingLimit.ExistsWithValue ? paddingLimit.GetFirstInt16() : low;
          // Signed data: MONOCHROME1 pads with 2^BitsStored - 1, which is 4095 for 12 bits stored;
          // any other interpretation pads with -(2^(BitsStored-1)), which is -2048 for 12 bits,
          // stored as the ushort 63488.
          ushort paddingOutput = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
            ? (ushort) ( Math.Pow( 2d, context.DataSet.BitsStored ) - 1d )
            : (ushort) (short) ( Math.Pow( 2d, context.DataSet.BitsStored - 1 ) * -1d );
          for ( uint index = 0; index < count; index++ )
          {
            // Each word is reinterpreted as signed before the range test, so 0xFFFF compares as
            // -1.
            short value = (short) source[index];
            if ( value < low || value > high )
              result.Data[index] = (ushort) ( value * context.Gain + context.Scale );
            else
              result.Data[index] = paddingOutput;
          }
        }
        else
        {
          ushort low = padding.GetFirstUInt16();
          ushort high = paddingLimit.ExistsWithValue ? paddingLimit.GetFirstUInt16() : low;
          // Unsigned data pads with 2^BitsStored - 1 for MONOCHROME1 and with 0 otherwise.
          ushort paddingOutput = dataSet.EffectivePhotometricInterpretation == "MONOCHROME1"
            ? (ushort) ( Math.Pow( 2d, context.DataSet.BitsStored ) - 1d )
            : (ushort) 0;
          for ( uint index = 0; index < count; index++ )
          {
            ushort value = source[index];
            if ( value < low || value > high )
              result.Data[index] = (ushort) ( value * context.Gain + context.Scale );
            else
              result.Data[index] = paddingOutput;
          }
        }
        return new DecodedFrame( result, dataSet );
      }

      // For 8-bit data the padding attributes are not consulted; every byte is scaled. For
      // example, 100 with Gain 2 and Scale 10 becomes 210.
      PixelBuffer<byte> bytes = new PixelBuffer<byte>( dataSet.ExpandedFrameLength );
      byte[] byteSource = context.Reader.ConvertFrame( frameNumber, dataSet, request, true ).GetBytes();
      for ( int index = 0; index < dataSet.ExpandedFrameLength; index++ )
        bytes.Data[index] = (byte) ( byteSource[index] * context.Gain + context.Scale );
      return new DecodedFrame( bytes, dataSet );
    }

    if ( context.DataSet.BitsAllocated > 8 )
    {
      ushort[] source = context.Reader.ConvertToBytes( frameNumber, dataSet, request, true ).GetUShorts();
      PixelBuffer<ushort> result = new PixelBuffer<ushort>( source.Length );
      uint count = dataSet.ExpandedFrameLength / 2u;
      // Signed words are reinterpreted before scaling, so 0xFFFF counts as -1 and becomes -2 with
      // Gain 2 and Scale 0.
      if ( context.DataSet.PixelRepresentation > 0 )
      {
        for ( uint index = 0; index < count; index++ )
          result.Data[index] = (ushort) ( (short) source[index] * context.Gain + context.Scale );
      }
      else
      {
        for ( uint index = 0; index < count; index++ )
          result.Data[index] = (ushort) ( source[index] * context.Gain + context.Scale );
      }
      return new DecodedFrame( result, dataSet );
    }

    PixelBuffer<byte> scaled = new PixelBuffer<byte>( dataSet.ExpandedFrameLength );
    byte[] pixels = context.Reader.ConvertFrame( frameNumber, dataSet, request, true ).GetBytes();
    for ( int index = 0; index < dataSet.ExpandedFrameLength; index++ )
      scaled.Data[index] = (byte) ( pixels[index] * context.Gain + context.Scale );
    return new DecodedFrame( scaled, dataSet );
  }

  /// <summary>
  /// Used as the final TransferValue argument in the odd-byte writes of TransferFrames: 1 for OB
  /// and 2 for any other value, including Unspecified.
  /// </summary>
  internal uint GetOffsetSize()
  {
    if ( ValueRepresentation == CVRType.OB )
      return 1;
    return 2;
  }

  /// <summary>
  /// The length is in bytes and is divided down to the element count, truncating. For example, 1000
  /// bytes at 16 bits gives 500 ushorts, and 1002 bytes at 32 bits gives 250 uints. A zero length
  /// is logged and raised as a DicomException.
  /// </summary>
  protected FrameBuffer CreateFrameBuffer( DicomDataSet dataSet, PixelRequest request )
  {
    uint length = request == null ? dataSet.ExpandedFrameLength : dataSet.GetFrameLength( request );
    if ( length == 0u )
    {
      DicomLogger.LogMessage( null, LogLevel.ERROR, "Frame Length is 0" );
      throw new DicomException( 741 );
    }
    if ( dataSet.BitsAllocated <= 8 )
      return new FrameBuffer()
      {
        ByteBuffer = new PixelBuffer<byte>( length )
      };
    if ( dataSet.BitsAllocated <= 16 )
      return new FrameBuffer()
      {
        UShortBuffer = new PixelBuffer<ushort>( length / 2u )
      };
    return new FrameBuffer()
    {
      UIntBuffer = new PixelBuffer<uint>( length / 4u )
    };
  }

  /// <summary>
  /// Runs the per-frame media conversion helper, reads the frame, narrows ushort or uint data to
  /// bytes and disposes the wide frame, then caches the narrowed result so later lookups find the
  /// converted form.
  /// </summary>
  internal DecodedFrame ConvertFrame( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    DicomMediaUtilities.ConvertHologicPixelFrames( (ushort) frameNumber, dataSet );
    DecodedFrame frame = ReadFrame( frameNumber, dataSet, request, cache );
    DecodedFrame result;
    if ( frame.GetArray() is ushort[] )
    {
      result = new DecodedFrame( DicomMediaUtilities.UShortsToByteBuffer( frame.GetArray() as ushort[] ), dataSet );
      frame.Dispose();
    }
    else if ( frame.GetArray() is uint[] )
    {
      result = new DecodedFrame( DicomMediaUtilities.UIntsToByteBuffer( frame.GetArray() as uint[] ), dataSet );
      frame.Dispose();
    }
    else
      result = frame;
    CacheFrame( result, frameNumber, dataSet.FrameCount, dataSet, request, cache );
    return result;
  }

  internal DecodedFrame ConvertToBytes( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    DicomMediaUtilities.ConvertHologicPixelFrames( (ushort) frameNumber, dataSet );
    DecodedFrame frame = ReadFrame( frameNumber, dataSet, request, cache );
    if ( frame.GetArray() is byte[] )
      frame = new DecodedFrame( DicomMediaUtilities.BytesToUShorts( frame.GetArray() as byte[] ), dataSet );
    // The checks run in sequence; after a byte frame is widened above, the array is already ushort
    // and this branch does not fire.
    if ( frame.GetArray() is uint[] )
      frame = new DecodedFrame( DicomMediaUtilities.UIntsToUShortBuffer( frame.GetArray() as uint[] ), dataSet );
    CacheFrame( frame, frameNumber, dataSet.FrameCount, dataSet, request, cache );
    return frame;
  }

  internal DecodedFrame ConvertToUShorts( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    DicomMediaUtilities.ConvertHologicPixelFrames( (ushort) frameNumber, dataSet );
    DecodedFrame frame = ReadFrame( frameNumber, dataSet, request, cache );
    if ( frame.GetArray() is byte[] )
      frame = new DecodedFrame( DicomMediaUtilities.BytesToUInts( frame.GetArray() as byte[] ), dataSet );
    if ( frame.GetArray() is ushort[] )
      frame = new DecodedFrame( DicomMediaUtilities.UShortsToUInts( frame.GetArray() as ushort[] ), dataSet );
    CacheFrame( frame, frameNumber, dataSet.FrameCount, dataSet, request, cache );
    return frame;
  }

  /// <summary>
  /// Writes the even-padded length, then the chunk bytes from its start, then one zero byte when
  /// the length is odd. For example, a 1001-byte chunk writes a length of 1002, then 1001 bytes,
  /// then a zero. In any phase other than Pending the bytes are only counted, not copied.
  /// </summary>
  protected static uint WriteFrameSize( DicomStreamBase stream, ProcessPhase phase, EmbeddedChunk chunk )
  {
    uint total = 0;
    uint padding = (uint) ( chunk.Length() % 2L );
    uint length = (uint) chunk.Length();
    uint paddedLength = length + padding;
    int index = 0;
    total += stream.ReadUInt32Value( phase, ref paddedLength );
    // Rewinds the chunk so the copy starts at its first byte whatever its stream was left at.
    chunk.BaseStream().Position = 0L;
    if ( phase != ProcessPhase.Pending )
      total += length;
    else
      total += stream.ReadFromStream( phase, chunk.BaseStream(), length, WorkflowState.Idle );
    if ( padding > 0U )
      total += stream.TransferValue( phase, new byte[1], ref index, 1U, WorkflowState.Idle, 1U );
    return total;
  }

  /// <summary>
  /// In the Active phase this only returns the computed length. Otherwise it creates one unstarted
  /// task per frame and starts at most threadCount of them. Each time frame i is consumed, task i +
  /// threadCount is started, so decoding stays a bounded distance ahead of the strictly ordered
  /// writes.
  /// </summary>
  protected virtual uint TransferFrames( DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet )
  {
    uint frameLength = dataSet.NativeFrameLength;
    int frameCount = dataSet.FrameCount;
    int framesDone = 0;
    PixelBuffer<byte> packedBuffer = null;
    uint totalLength = ComputeFrameLength( dataSet, stream.TransferSyntax );
    if ( phase == ProcessPhase.Active )
      return totalLength;

    uint written = 0;
    bool is422 = dataSet.ShouldBe422;
    DicomLogger.LogEntry( stream, ProcessPhase.Pending, LogLevel.DEBUG, "Frame Length = " + frameLength.ToString() );
    Size size = dataSet.Size;
    // When every dimension is odd under explicit VR, consecutive odd-length frames share a byte.
    // An odd-numbered frame of 9 bytes writes 8 and keeps its last byte in carry; the next frame
    // writes that carry plus its own 9 bytes, 10 in all, so the pair totals an even 18.
    bool shiftOddBytes = size.Width % 2 > 0 && size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.Bytes % 2 > 0 && stream.IsExplicitVr;
    byte carry = 0;
    bool paddingWritten = false;
    // Syntaxes matched by IsReservedName are decoded on a single thread.
    int threadCount = Math.Min( frameCount, DicomGlobal.ThreadCount );
    if ( DicomMediaUtilities.IsReservedName( dataSet.OriginalTS ) )
      threadCount = 1;

    Task<DecodedFrame>[] tasks = new Task<DecodedFrame>[frameCount];
    for ( int i = 0; i < frameCount; i++ )
    {
      // Each closure captures its own copy of the loop variable so it reads the right frame.
      int index = i;
      tasks[index] = new Task<DecodedFrame>( () =>
      {
        // Outside the Pending and Finished phases a task produces no frame.
        if ( phase != ProcessPhase.Pending && phase != ProcessPhase.Finished )
          return null;
        // 4:2:2 output converts the frame to bytes and repacks it to the native frame length with
        // PackBytes.
        if ( is422 )
        {
          using ( DecodedFrame source = ConvertFrame( index + 1, dataSet, null, true ) )
            return PackBytes( frameLength, source, dataSet );
        }
        // Byte-aligned depths are read directly at full area, without caching.
        if ( ( dataSet.BitsAllocated & 7 ) == 0 )
        {
          PixelRequest request = new PixelRequest( PixelRequest.FullArea, 1f, RequestType.Synchronous, index + 1, dataSet.Planes );
          return ReadFrame( index + 1, dataSet, request, false );
        }
        // Other depths are packed by PackBits into one shared buffer; only the task that completes
        // the final frame returns that buffer, and every other task returns an empty frame.
        using ( DecodedFrame source = ConvertFrame( index + 1, dataSet, null, true ) )
          return PackBits( index + 1, totalLength, source, dataSet, ref framesDone, ref packedBuffer );
      } );
    }

    TaskScheduler scheduler = DicomGlobal.GetTaskScheduler( threadCount );
    for ( int i = 0; i < threadCount; i++ )
      tasks[i].Start( scheduler );

    for ( int i = 0; i < frameCount; i++ )
    {
      DicomLogger.LogEntry( stream, ProcessPhase.Pending, LogLevel.DEBUG, string.Format( "Starting to Transfer Frame {0}", i + 1 ) );
      tasks[i].Wait();
      using ( DecodedFrame frame = tasks[i].Result )
      {
        Array pixels = frame.GetArray();
        // Replaced by the frame's actual byte length, which also drives the final padding check
        // after the loop.
        frameLength = (uint) frame.GetByteLength();
        // The next task starts only once this result has been taken, which keeps at most
        // threadCount frames in flight.
        if ( i + threadCount < frameCount )
          tasks[i + threadCount].Start( scheduler );
        int index = 0;
        if ( !shiftOddBytes )
        {
          written += stream.TransferValue( phase, pixels, ref index, frameLength, WorkflowState.Idle, stream.IsExplicitVr ? ( dataSet.BitsAllocated <= 8 ? 1u : 2u ) : 0u );
        }
        else if ( frameLength % 2u > 0u && ( i + 1 ) % 2 == 1 )
        {
          // An odd-numbered, odd-length frame holds back its last byte in carry for the next
          // frame.
          byte[] head = DicomMediaUtilities.CreateByteArray( (long) ( frameLength - 1u ) );
          DicomMediaUtilities.CopyBytes( pixels, 0, head, 0, frameLength - 1u );
          carry = (byte) pixels.GetValue( (int) frameLength - 1 );
          written += stream.TransferValue( phase, head, ref index, frameLength - 1u, WorkflowState.Idle, GetOffsetSize() );
          // If this is the last frame, the held byte is written with a zero after it so the total
          // stays even.
          if ( i == frameCount - 1 )
          {
            int tailIndex = 0;
            byte[] tail = new byte[] { carry, 0 };
            written += stream.TransferValue( phase, tail, ref tailIndex, 2u, WorkflowState.Idle, GetOffsetSize() );
            paddingWritten = true;
          }
        }
        else
        {
          // Here the carried byte is prepended, so the frame goes out one byte longer.
          byte[] shifted = DicomMediaUtilities.CreateByteArray( (long) ( frameLength + 1u ) );
          shifted[0] = carry;
          DicomMediaUtilities.CopyBytes( pixels, 0, shifted, 1, frameLength );
          written += stream.TransferValue( phase, shifted, ref index, frameLength + 1u, WorkflowState.Idle, GetOffsetSize() );
        }
        // Disposing and dropping the task releases its reference to the decoded frame before later
        // frames are decoded.
        tasks[i].Dispose();
        tasks[i] = null;
      }
      // Drops this frame's decompressor, through any wrapped readers too, once it has been
      // written.
      ClearFrameSlot( dataSet, i );
    }

    // A pad byte is added only when both the last frame length and the frame count are odd; three
    // 9-byte frames total 27 bytes and gain one pad byte.
    if ( !paddingWritten && ( (long) frameLength & frameCount & 1L ) > 0L )
    {
      byte pad = 0;
      written += stream.ReadByteValue( phase, ref pad, WorkflowState.Idle );
    }
    return written;
  }

  /// <summary>
  /// Each 6-byte source group becomes 4 bytes taken from source offsets 0, 3, 1 and 2; the group's
  /// last two bytes are dropped. Source bytes 10 to 15 become 10, 13, 11, 12, and a length of 8
  /// consumes 12 source bytes.
  /// </summary>
  internal static DecodedFrame PackBytes( uint length, DecodedFrame source, DicomDataSet dataSet )
  {
    byte[] sourceBytes = source.GetBytes();
    PixelBuffer<byte> buffer = new PixelBuffer<byte>( length );
    byte[] data = buffer.Data;
    int sourceIndex = 0;
    int targetIndex = 0;
    uint group = 0;
    while ( group < length / 4U )
    {
      data[targetIndex++] = sourceBytes[sourceIndex];
      data[targetIndex++] = sourceBytes[sourceIndex + 3];
      data[targetIndex++] = sourceBytes[sourceIndex + 1];
      data[targetIndex++] = sourceBytes[sourceIndex + 2];
      sourceIndex += 6;
      ++group;
    }
    return new DecodedFrame( buffer, dataSet );
  }

  /// <summary>
  /// Packs every pixel's masked bit into a buffer shared by all frames; the first caller allocates
  /// it at totalLength, and the lock serializes every write into it.
  /// </summary>
  internal DecodedFrame PackBits( int frameNumber, uint totalLength, DecodedFrame source, DicomDataSet dataSet, ref int framesDone, ref PixelBuffer<byte> buffer )
  {
    byte[] sourceBytes = source.GetBytes();
    lock ( this )
    {
      if ( buffer == null )
        buffer = new PixelBuffer<byte>( totalLength );
      byte[] data = buffer.Data;
      // Subtraction binds tighter than the shift, so this is 1 << (BitsAllocated - 1), which is 1
      // for 1-bit data.
      byte mask = (byte) ( 1 << dataSet.BitsAllocated - 1 );
      int bitsAllocated = dataSet.BitsAllocated;
      Size size = dataSet.Size;
      int width = size.Width;
      size = dataSet.Size;
      int pixelCount = width * size.Height;
      int bitOffset = ( frameNumber - 1 ) * pixelCount * bitsAllocated;
      for ( int index = 0; index < pixelCount; ++index )
      {
        // With 1 bit allocated and a 4x4 frame, frame 2 starts at bit 16, and pixel 3 lands in
        // byte 19/8 = 2 at shift 19 - 16 = 3.
        int byteIndex = ( bitOffset + index ) * bitsAllocated / 8;
        int shift = bitOffset + index - byteIndex * 8;
        data[byteIndex] |= (byte) ( ( sourceBytes[index] & mask ) << shift );
      }
    }
    // The atomic counter ensures that exactly one caller, the one finishing the last frame,
    // returns the filled buffer.
    if ( Interlocked.Increment( ref framesDone ) != dataSet.FrameCount )
      return new DecodedFrame( new byte[0], dataSet );
    return new DecodedFrame( buffer, dataSet );
  }

  /// <summary>
  /// Drops every cached level at once; the dataSet argument is not used.
  /// </summary>
  internal virtual void ClearFrameCache( DicomDataSet dataSet )
  {
    lock ( this )
      FrameCache = null;
  }

  /// <summary>
  /// frameIndex is the zero-based slot that CacheFrame uses, and it is cleared at every level.
  /// </summary>
  internal virtual void ReleaseFrame( int frameIndex, DicomDataSet dataSet )
  {
    lock ( this )
    {
      if ( FrameCache == null )
        return;
      foreach ( ItemCache<DecodedFrame> cache in FrameCache )
      {
        if ( cache != null )
          cache.Set( frameIndex, null );
      }
    }
  }

  /// <summary>
  /// Asks the frame-1 decompressor for encapsulated syntaxes and falls back to the dataset's
  /// effective value when that yields null or empty. Because the result is memoized, a later change
  /// to TransferSyntaxUid does not alter it.
  /// </summary>
  internal virtual string GetPhotometricInterpretation( DicomDataSet dataSet )
  {
    if ( photometricInterpretation != null )
      return photometricInterpretation;
    if ( Utils.IsEncapsulated( TransferSyntaxUid ) )
    {
      IDecompressor decompressor = dataSet.GetDecompressor( TransferSyntaxUid, 1, false );
      if ( decompressor != null )
        photometricInterpretation = decompressor.DecompressedPhotometricInterpretation( dataSet );
    }
    if ( string.IsNullOrEmpty( photometricInterpretation ) )
      photometricInterpretation = dataSet.EffectivePhotometricInterpretation;
    return photometricInterpretation;
  }

  protected virtual void Release( bool disposing )
  {
  }

  /// <summary>
  /// Nothing is stored for a DecompressingFrameSource, when the dataset's cache mode lacks
  /// PixelData, or when cache is false. The level comes from the frame's own request and is 0
  /// without one.
  /// </summary>
  internal virtual void CacheFrame( DecodedFrame frame, int frameNumber, int frameCount, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    if ( this is DecompressingFrameSource )
      return;
    if ( ( dataSet.CacheMode & CacheTypes.PixelData ) == 0 )
      return;
    if ( !cache )
      return;
    int level = frame.Request != null ? frame.Request.Level : 0;
    // Any exception inside is swallowed, so a caching failure leaves the frame returned to the
    // caller but uncached.
    try
    {
      lock ( this )
      {
        // Grows the level array as needed. With one level cached and a frame at level 2, the array
        // is resized to 3 and levels 1 and 2 get new caches sized to frameCount.
        if ( FrameCache == null || level >= FrameCache.Length )
        {
          int start = 0;
          int length = level + 1;
          if ( FrameCache == null )
          {
            FrameCache = new ItemCache<DecodedFrame>[length];
          }
          else
          {
            start = FrameCache.Length;
            length = Math.Max( length, FrameCache.Length );
            Array.Resize<ItemCache<DecodedFrame>>( ref FrameCache, length );
          }
          for ( int index = start; index < length; index++ )
            FrameCache[index] = new ItemCache<DecodedFrame>( frameCount );
        }
        if ( level < FrameCache.Length )
        {
          FrameCache[level].Set( frameNumber - 1, frame );
          frame.IsCached = true;
        }
      }
    }
    catch ( Exception )
    {
    }
  }

  /// <summary>
  /// A hit requires the cached frame's area to contain the requested area, after the request is
  /// clipped to the full area and shrunk by 0.0001 on each side to absorb float rounding. A request
  /// for 0 to 0.5 becomes 0.0001 to 0.4999, which a full-area cached frame contains.
  /// </summary>
  internal virtual bool TryGetFrame( int frameNumber, out DecodedFrame frame, PixelRequest request, DicomDataSet dataSet )
  {
    lock ( this )
    {
      int level = request != null ? request.Level : 0;
      if ( FrameCache != null && FrameCache.Length > level && FrameCache[level] != null && FrameCache[level].Get( frameNumber - 1 ) != null )
      {
        frame = FrameCache[level].Get( frameNumber - 1 );
        RectangleF area = request != null ? request.Area : PixelRequest.FullArea;
        area.Intersect( PixelRequest.FullArea );
        area.Inflate( new SizeF( -0.0001f, -0.0001f ) );
        RectangleF cachedArea = frame.Request != null ? frame.Request.Area : PixelRequest.FullArea;
        if ( !cachedArea.Contains( area ) )
          frame = null;
        return frame != null;
      }
      frame = null;
      return false;
    }
  }

  /// <summary>
  /// Reads all frames in parallel with caching; each zero-based slot holds the array of frame slot
  /// + 1, so the results stay in frame order.
  /// </summary>
  internal virtual Array ReadAllFrames( DicomDataSet dataSet )
  {
    int frameCount = dataSet.FrameCount;
    Array[] frames = new Array[frameCount];
    Parallel.For( 0, frameCount, index =>
    {
      DicomMediaUtilities.ConvertHologicPixelFrames( (ushort) ( index + 1 ), dataSet );
      frames[index] = ReadFrame( index + 1, dataSet, null, true ).GetArray();
    } );
    return frames;
  }

  /// <summary>
  /// Reads every frame at full area with caching on, and disposes each frame when the dataset does
  /// not cache pixel data. Video syntaxes run one frame at a time, and a frame count of 0 takes the
  /// parallel branch with an empty range.
  /// </summary>
  internal virtual void PreloadFrames( DicomDataSet dataSet )
  {
    if ( dataSet.FrameCount != 1 )
    {
      int frameCount = dataSet.FrameCount;
      ParallelOptions parallelOptions = new ParallelOptions();
      parallelOptions.MaxDegreeOfParallelism = DicomMediaUtilities.IsVideoTransferSyntax( dataSet.OriginalTS ) ? 1 : Math.Min( DicomGlobal.ThreadCount, dataSet.FrameCount );
      Parallel.For( 1, frameCount + 1, parallelOptions, frameNumber =>
      {
        PixelRequest request = new PixelRequest( PixelRequest.FullArea, 1f, RequestType.Synchronous, frameNumber, dataSet.Planes );
        DecodedFrame loaded = ReadFrame( frameNumber, dataSet, request, true );
        if ( !dataSet.CacheMode.HasFlag( CacheTypes.PixelData ) && loaded != null )
          loaded.Dispose();
      } );
      return;
    }
    PixelRequest pixelRequest = new PixelRequest( PixelRequest.FullArea, 1f, RequestType.Synchronous, 1, dataSet.Planes );
    DecodedFrame frame = ReadFrame( 1, dataSet, pixelRequest, true );
    if ( dataSet.CacheMode.HasFlag( CacheTypes.PixelData ) )
      return;
    if ( frame != null )
      frame.Dispose();
  }

  /// <summary>
  /// Locks on the given reader, matching the instance locks its own methods take.
  /// </summary>
  protected static void ResetFrameCache( FrameReader reader )
  {
    lock ( reader )
      reader.FrameCache = null;
  }

  /// <summary>
  /// Checks run in a fixed order and the first match wins, so reordering them changes which reader
  /// is built.
  /// </summary>
  internal static FrameReader Create( DicomStreamBase stream, uint length, DicomDataSet dataSet )
  {
    if ( dataSet.OutputStream != null )
    {
      if ( !Utils.IsEncapsulated( dataSet.OriginalTS ) )
        return new FrameStreamWriter( dataSet.OutputStream );
      return new UncompressedFrameReader( dataSet.OutputStream, dataSet.OriginalTS );
    }

    // When the length equals one third of the native total and Planes is 3, the dataset is marked
    // MONOCHROME2. For example, 2 frames of 300 bytes give 600 / 3 = 200, so a length of 200
    // matches.
    if ( length == (uint) ( dataSet.FrameCount * (long) dataSet.NativeFrameLength ) / 3u
      && ( dataSet.GetIntOrDefault( Keyword.SamplesPerPixel, 1 ) & 15 ) == 1
      && dataSet.Planes == 3 )
      dataSet.Add( Keyword.PhotometricInterpretation, "MONOCHROME2" );

    // A stored length shorter than the native total, at a later stream stage, yields a JPEG
    // baseline element unless the FailOnBadIcons registry word is nonzero.
    if ( length < (uint) ( dataSet.FrameCount * (long) dataSet.NativeFrameLength )
      && stream.Stage() > 0
      && DicomGlobal.GetRegWord( "FailOnBadIcons", 0 ) == 0 )
      return new PixelDataElement( TransferSyntaxes.JPEGBaseline );

    // Treated as undefined for implicit VR streams or the all-ones length, but a later stage with
    // a known length covering every native frame overrides that.
    bool undefinedLength = stream.IsImplicitVr || length == uint.MaxValue;
    if ( stream.Stage() > 0 && length != uint.MaxValue && (long) length >= (long) dataSet.NativeFrameLength * dataSet.FrameCount )
      undefinedLength = false;

    if ( dataSet.HasSupportedBitDepth() && !undefinedLength )
      return new RawPixelDataCodec();

    if ( undefinedLength )
    {
      if ( stream.CanSeekBot() && !DicomGlobal.ValidateFragmentsSet )
        return new ReadStreamElement( stream.TransferSyntax );
      if ( !stream.CanSeekBot() || stream is IncomingAssociation || stream is OutgoingAssociation || !dataSet.DelayedPixelData || stream.Stage() != 0 )
        return new EncapsulatedFrameWriter( stream.TransferSyntax );
      return new CompressedFrameReader( DicomUid.FromString( stream.TransferSyntax ) );
    }

    if ( DicomGlobal.GetRegWord( "UseSinglePixelDataArray", 0 ) > 0 || DicomGlobal.UsePixelCache )
      return new ArrayFrameSource();

    Size size = dataSet.Size;
    // Odd width, height and planes with a bit depth not a multiple of 16 under explicit VR also
    // select the array source.
    if ( size.Width % 2 > 0 && size.Height % 2 > 0 && dataSet.Planes % 2 > 0 && dataSet.BitsAllocated % 16 != 0 && stream.IsExplicitVr )
      return new ArrayFrameSource();

    if ( stream.CanSeekBot() && !stream.IsExplicitVr )
      return new FrameWriterBase2();

    if ( !stream.CanSeekBot() || stream is IncomingAssociation || stream is OutgoingAssociation || !dataSet.DelayedPixelData || stream.Stage() != 0 )
      return new CacheFrameSourceBase();
    return new DelayedFrameSource();
  }

  /// <summary>
  /// Picks the array or cache-based writer from the registry word, then passes it the source and
  /// syntax through Notify before returning it.
  /// </summary>
  internal static FrameReader CreateFromSource( object source, string transferSyntax, DicomDataSet dataSet, bool delayed )
  {
    PixelDataWriter writer;
    if ( DicomGlobal.GetRegWord( "UseSinglePixelDataArray", 0 ) > 0 )
      writer = new ArrayFrameSource();
    else
      writer = new CacheFrameSourceBase();
    writer.Notify( source, transferSyntax, dataSet, false );
    return writer;
  }

  internal virtual void ResetState()
  {
  }

  /// <summary>
  /// A non-encapsulated target wraps the source for decompression; an encapsulated target wraps it
  /// for re-encoding.
  /// </summary>
  internal static FrameReader Wrap( FrameReader source, DicomDataSet dataSet, string sourceSyntax, string targetSyntax )
  {
    if ( !Utils.IsEncapsulated( targetSyntax ) )
      return new DecompressedFrameReader( source, dataSet, sourceSyntax );
    return new EncapsulatedPixelData( source, dataSet, sourceSyntax, targetSyntax );
  }

  /// <summary>
  /// Settings that ReadPixelFrame consumes: the defaults Gain 1 and Scale 0 mean pass-through, and
  /// Reader with DataSet name the inner reader and its dataset.
  /// </summary>
  internal class FrameContext
  {
    public DrawType DrawMode;
    public bool ForceInterpretation;
    public uint Padding = uint.MaxValue;
    public float Gain = 1f;
    public float Scale;
    public FrameReader Reader;
    public DicomDataSet DataSet;

    internal string GetInterpretation( DicomDataSet dataSet )
    {
      // When forced, the draw mode's name is returned in place of the inner reader's
      // interpretation.
      if ( ForceInterpretation )
        return DrawMode.ToString();
      else
        return Reader.GetPhotometricInterpretation( DataSet );
    }
  }

  /// <summary>
  /// Implemented by readers that wrap another reader; ClearFrameSlot uses it to reach the inner
  /// reader.
  /// </summary>
  internal interface IFrameContextProvider
  {
    FrameContext GetContext();
  }
}
