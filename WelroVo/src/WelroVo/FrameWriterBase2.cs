/*
 * Keeps uncompressed pixel data in a stream and reads frames only when asked. That stream is
 * either the one being parsed or a file opened by SetPixelFile. WriteFrame in the Unset phase
 * records the stream and start position, then skips the value. ReadFrame first checks the cache,
 * then reads at start plus (frame - 1) times the frame stride. It reads bytes, shorts or ints
 * according to BitsAllocated, expands 4:2:2 byte data and caches the result. Release closes the
 * stream.
 */
using System;
using System.IO;
using WelroVo;
using WelroVo.Internal;

/// <summary>
/// Uncompressed pixel data left in the stream it was read from; frames are read from there when
/// asked for.
/// </summary>
internal class FrameWriterBase2 : FrameWriterBase
{
	protected ByteStream DelayedStream;

	/// <summary>
	/// Zero means unset; the first ReadFrame replaces it with NativeFrameLength, so frames are then
	/// taken as back to back.
	/// </summary>
	private long MappedFrameOffset = 0;
	private long MappedStartOffset = 0;

	internal override FrameReader Clone(bool deep)
	{
		FrameWriterBase2 c = this.MemberwiseClone() as FrameWriterBase2;

		if (deep)
		{
			// The copy holds its own reference, so disposing one does not close the other's stream.
			if (DelayedStream != null)
				c.DelayedStream = DelayedStream.Copy();

			ResetFrameCache(c);
		}

		return c;
	}

	internal override long GetFrameSize(DicomDataSet Parent)
	{
		// Counts whole frames after the start offset, for example (1000 - 100) / 300 = 3.
		return (DelayedStream.Length - MappedStartOffset) / Parent.NativeFrameLength;
	}

	internal override DecodedFrame ReadFrame(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
	{
		Array o;

		Utils.CheckFrame(frame, parent);

		if (TryGetFrame(frame, out DecodedFrame pc, request, parent))
			return pc;

		if (MappedFrameOffset == 0)
			MappedFrameOffset = parent.NativeFrameLength;

		if (parent.BitsAllocated <= 8)
			o = Utils.BytesAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength);
		else if (parent.BitsAllocated <= 16)
			o = Utils.ShortsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength / 2, 0);
		else
			o = Utils.IntsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength / 4, 0);

		if (parent.ShouldBe422 == true)
		{
			// Only 8-bit data can be expanded; 16- or 32-bit arrays throw error 707 with the
			// photometric interpretation.
			if (o is byte[])
				o = Expand422(o as byte[], parent);
			else
				throw new DicomException(707, parent.EffectivePhotometricInterpretation);
		}

		pc = new DecodedFrame(o, parent);
		CacheFrame(pc, frame, parent.FrameCount, parent, request, Cache);

		return pc;
	}

	internal override uint WriteFrame(DicomStreamBase a, ProcessPhase d, DicomDataSet parent, uint len)
	{
		// An odd length is rounded up, 7 to 8, so the skip and the returned length stay even.
		if ((len & 1) > 0)
			len++;

		if (d == ProcessPhase.Unset)
		{
			// The value is not read now: the stream is kept and the reader moves past the value.
			StreamPixelData s = a as StreamPixelData;
			if (s != null)
			{
				SetDelayedStream(s.OpenStream(), s.Position, 0);
				s.Position += len;
				s.SetEndPosition(s.Position, d);
			}
			return len;
		}
		if (d == ProcessPhase.Pending || d == ProcessPhase.Finished)
			return TransferFrames(a, d, parent);
		return len;
	}

	internal void SetPixelFile(string Filename, long InitialOffset, long FrameOffset, string TransferSyntax)
	{
		SetDelayedStream(new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read), InitialOffset, FrameOffset);
	}

	internal void SetDelayedStream(Stream s, long StartOffset, long FrameOffset)
	{
		DelayedStream = new ByteStream(s);
		MappedStartOffset = StartOffset;
		MappedFrameOffset = FrameOffset;
	}

	protected override void Release(bool disposing)
	{
		if (disposing)
			lock (this)
			{
				DelayedStream?.Close();
				DelayedStream = null;
			}

		base.Release(disposing);
	}
}
