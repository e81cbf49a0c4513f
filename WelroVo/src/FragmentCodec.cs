using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;

/// <summary>
/// Base of the encapsulated (compressed) pixel stores: the basic offset table and, per frame, the
/// list of its fragments. A frame is read by handing its fragments to the decompressor of the
/// transfer syntax.
/// </summary>
internal abstract class FragmentCodec : FrameReader
{
  internal List<List<EmbeddedChunk>> Fragments = new List<List<EmbeddedChunk>>();
  internal uint[] BasicOffsetTable;
  /// <summary>
  /// Set by a decoder that found the data badly encoded, so a write re-encodes it.
  /// </summary>
  internal bool NeedsRebuild;
  private long firstFragmentPosition = -1;

  protected FragmentCodec( DicomUid transferSyntax )
  {
    transferSyntaxUid = DicomUid.ToUidString( transferSyntax );
    ValueRepresentation = CVRType.OB;
  }

  internal abstract int GetFragmentIndex( int frameNumber );

  /// <summary>
  /// Writes (or counts) the offset table, every fragment and the sequence delimiter.
  /// </summary>
  internal override uint WriteFrame( DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length )
  {
    uint offsetTableLength = 0;
    uint total = ReadFragmentOffsets( stream, phase, dataSet, ref offsetTableLength );
    return total + CalculateEncodedLength( stream, phase, dataSet );
  }

  /// <summary>
  /// Adds a whole frame held in one fragment.
  /// </summary>
  internal void AddFragmentBytes( byte[] data )
  {
    lock ( this )
      Fragments.Add( new List<EmbeddedChunk> { new EmbeddedChunk( data ) } );
  }

  /// <summary>
  /// Adds a fragment read at the given position. With an offset table the fragment joins the frame
  /// whose offset is the last one at or before it; without one each fragment is a frame, except for
  /// the syntaxes that hold a single stream (video), whose fragments all belong to frame 1.
  /// </summary>
  internal void AddFragmentAt( EmbeddedChunk chunk, long position )
  {
    lock ( this )
    {
      if ( firstFragmentPosition < 0 )
        firstFragmentPosition = position;
      long offset = position - firstFragmentPosition;
      int frame = Fragments.Count;
      if ( DicomMediaUtilities.IsReservedName( TransferSyntaxUid ) )
        frame = 0;
      else if ( BasicOffsetTable != null && BasicOffsetTable.Length > 0 )
      {
        frame = 0;
        while ( frame + 1 < BasicOffsetTable.Length && BasicOffsetTable[frame + 1] <= offset )
          frame++;
      }
      while ( Fragments.Count <= frame )
        Fragments.Add( new List<EmbeddedChunk>() );
      Fragments[frame].Add( chunk );
    }
  }

  /// <summary>
  /// The compressed data of one frame as one stream, positioned at its start.
  /// </summary>
  internal virtual Stream GetFragmentStream( int frameNumber, DicomDataSet dataSet )
  {
    List<EmbeddedChunk> chunks;
    lock ( this )
    {
      // A single frame may be spread over several fragments when no offset table told them apart.
      if ( dataSet != null && dataSet.FrameCount == 1 && Fragments.Count > 1 )
      {
        chunks = new List<EmbeddedChunk>();
        Fragments.ForEach( chunks.AddRange );
      }
      else
        chunks = Fragments[GetFragmentIndex( frameNumber )];
    }
    // A copy is handed out: decoders close the stream they are given.
    List<Stream> streams = chunks.ConvertAll( chunk => chunk.BaseStream() );
    return ConcatStreams( streams.ToArray() );
  }

  private static void ToPlanar( System.Array data )
  {
    System.Array interleaved = (System.Array) data.Clone();
    int plane = data.Length / 3;
    for ( int i = 0; i < plane; i++ )
      for ( int p = 0; p < 3; p++ )
        data.SetValue( interleaved.GetValue( i * 3 + p ), p * plane + i );
  }

  internal static Stream ConcatStreams( params Stream[] streams )
  {
    MemoryStream result = new MemoryStream();
    foreach ( Stream stream in streams )
    {
      stream.Position = 0L;
      stream.CopyTo( result );
    }
    result.Position = 0L;
    return result;
  }

  internal override DecodedFrame ReadFrame( int frameNumber, DicomDataSet dataSet, PixelRequest request, bool cache )
  {
    if ( TryGetFrame( frameNumber, out DecodedFrame cached, request, dataSet ) )
      return cached;
    IDecompressor decompressor = dataSet.GetDecompressor( TransferSyntaxUid, frameNumber, true );
    Stream source = GetFragmentStream( frameNumber, dataSet );
    source.Position = 0L;
    FrameBuffer buffer = CreateFrameBuffer( dataSet, request );
    DecompressionArguments args = new DecompressionArguments( dataSet, source, buffer.Data, TransferSyntaxUid, request, frameNumber, dataSet.FrameCount );
    lock ( decompressor.LockObject() )
      decompressor.Decompress( args );
    // Codecs that work on interleaved colour (their compressors are given planar data
    // interleaved) decode interleaved, so a frame declared planar is put back plane by plane.
    if ( dataSet.Planes == 3 && dataSet.PlanarConfig == 1 && decompressor.NeedsPlanarConfigTransform )
      ToPlanar( buffer.Data );
    DecodedFrame frame = new DecodedFrame( buffer, dataSet, request );
    CacheFrame( frame, frameNumber, dataSet.FrameCount, dataSet, request, cache );
    return frame;
  }

  /// <summary>
  /// Gives the clone its own lists and fragment views, so changes to one do not reach the other.
  /// </summary>
  protected void CopyFrom( FragmentCodec clone )
  {
    lock ( this )
    {
      clone.Fragments = Fragments.ConvertAll( list => list.ConvertAll( chunk => chunk.Clone() ) );
      clone.BasicOffsetTable = BasicOffsetTable?.Clone() as uint[];
    }
  }

  internal override uint GetFragmentCount( DicomDataSet dataSet )
  {
    return 1u;
  }

  /// <summary>
  /// Encapsulated data is always written with undefined length.
  /// </summary>
  internal override uint ComputeFrameLength( DicomDataSet dataSet, string transferSyntax )
  {
    return uint.MaxValue;
  }

  internal override long GetFrameSize( DicomDataSet dataSet )
  {
    return System.Math.Max( Fragments.Count, BasicOffsetTable?.Length ?? 0 );
  }

  internal override FrameReader WithFrames( IEnumerable<uint> frames, DicomDataSet dataSet )
  {
    EncapsulatedFrameWriter result = new EncapsulatedFrameWriter( TransferSyntaxUid );
    foreach ( uint frame in frames )
    {
      Stream stream = GetFragmentStream( (int) frame, dataSet );
      byte[] data = new byte[stream.Length];
      stream.Position = 0L;
      stream.ReadExactly( data, 0, data.Length );
      result.AddFragmentBytes( data );
    }
    return result;
  }

  /// <summary>
  /// Reads (phase Unset) or writes the basic offset table item; offsetTableLength gives its length.
  /// When writing, the table holds one offset per frame unless the stream omits it.
  /// </summary>
  protected uint ReadFragmentOffsets( DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, ref uint offsetTableLength )
  {
    if ( phase == ProcessPhase.Unset )
    {
      uint total = stream.ReadUInt32Value( phase, ref offsetTableLength );
      uint[] table = new uint[offsetTableLength / 4];
      int offset = 0;
      total += stream.TransferValue( phase, table, ref offset, offsetTableLength, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u );
      BasicOffsetTable = table.Length > 0 ? table : null;
      return total;
    }
    LoadAllFragments( dataSet );
    uint[] offsets = null;
    if ( stream.GetOffsetTableMode() != BasicOffsetTableHandling.Omit && !DicomMediaUtilities.IsReservedName( TransferSyntaxUid ) )
    {
      offsets = new uint[Fragments.Count];
      long position = 0;
      for ( int i = 0; i < Fragments.Count; i++ )
      {
        offsets[i] = (uint) position;
        foreach ( EmbeddedChunk chunk in Fragments[i] )
          position += ( chunk.Length() + 1 & ~1L ) + 8L;
      }
    }
    offsetTableLength = offsets == null ? 0u : (uint) offsets.Length * 4u;
    return WriteOffsetEntries( stream, phase, offsets, offsetTableLength );
  }

  /// <summary>
  /// Delayed readers load the fragments of a frame when it is first asked for; a write needs them all.
  /// </summary>
  private void LoadAllFragments( DicomDataSet dataSet )
  {
    if ( DicomMediaUtilities.IsReservedName( TransferSyntaxUid ) )
      return;
    for ( int i = 0; i < dataSet.FrameCount; i++ )
      if ( i >= Fragments.Count || Fragments[i].Count == 0 )
        GetFragmentIndex( i + 1 );
  }

  protected static uint WriteOffsetEntries( DicomStreamBase stream, ProcessPhase phase, uint[] offsets, uint length )
  {
    uint total = stream.ReadUInt32Value( phase, ref length );
    if ( length > 0u )
    {
      int offset = 0;
      total += stream.TransferValue( phase, offsets, ref offset, length, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u );
    }
    return total;
  }

  /// <summary>
  /// Writes (or, in the Active phase, only counts) every fragment as an item, then the sequence
  /// delimiter.
  /// </summary>
  protected uint CalculateEncodedLength( DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet )
  {
    uint total = 0;
    LoadAllFragments( dataSet );
    for ( int i = 0; i < Fragments.Count; i++ )
    {
      foreach ( EmbeddedChunk chunk in Fragments[i] )
        total += WriteFrameSize( stream, phase, chunk );
    }
    total += stream.ReadUInt16Value( phase, 0xE0DD );
    return total;
  }
}
