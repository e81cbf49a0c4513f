/*
 * Indexes encapsulated pixel data fragments held in a seekable source stream. WriteFrame opens a
 * ByteStream over the source. It then either stops early, relying on the basic offset table (quick
 * read), or scans every item and records its offset relative to the start position.
 * GetFragmentIndex later parses a requested frame's fragments on demand into Fragments. It uses
 * the offset table, or it resumes from lastFrame and lastPosition for frames beyond it. Both that
 * method and CloseStream lock the instance, so closing does not race a parse.
 */
using System;
using System.Collections.Generic;
using WelroVo;

internal class ReadStreamElement : FragmentCodec
{
	protected ByteStream Stream;
	private int lastFrame;
	private long lastPosition;
	private long startPosition;

	internal ReadStreamElement(string name) : base(DicomUid.FromString(name))
	{
	}

	internal void Initialize(System.IO.Stream source, long start, long end)
	{
		Stream = new ByteStream(source);
		startPosition = start;
		// Resetting lastPosition makes resumed scans begin at the first item.
		lastPosition = startPosition;
	}

	internal override FrameReader Clone(bool deep)
	{
		// A shallow clone shares the same Stream, while a deep clone gets its own copy and a
		// cleared frame cache.
		ReadStreamElement clone = MemberwiseClone() as ReadStreamElement;
		if (!deep)
			return clone;

		CopyFrom(clone);
		if (Stream != null && clone != null)
			clone.Stream = Stream.Copy();
		FrameReader.ResetFrameCache(clone);
		return clone;
	}

	internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length)
	{
		// Quick read needs a seekable source at stage zero or below and the registry switch left
		// at 0.
		bool quickRead = stream.CanSeekBot() && stream.Stage() <= 0 && DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
		uint offsetTableLength = 0;
		uint result = ReadFragmentOffsets(stream, phase, dataSet, ref offsetTableLength);
		// With no offset table there is nothing to jump by, so the items must be scanned.
		if (offsetTableLength == 0)
			quickRead = false;

		if (phase != ProcessPhase.Unset)
			return result + CalculateEncodedLength(stream, phase, dataSet);

		StreamPixelData pixelData = null;
		if (stream.CanSeekBot())
		{
			pixelData = stream as StreamPixelData;
			Initialize(pixelData.OpenStream(), pixelData.Position, 0L);

			#region Quick Read
			if (quickRead)
			{
				startPosition = pixelData.Position;
				if (offsetTableLength > 4)
				{
					uint firstItemLength = BitConverter.ToUInt32(DicomMediaUtilities.ReadBytes((System.IO.Stream)Stream, startPosition + 4L, 4u), 0);
					// The table is checked against the first item's length, read four bytes past
					// the start. If entry 1 is 100 but that item claims 200 bytes, the table is
					// discarded and the data is scanned.
					if (BasicOffsetTable[1] < firstItemLength)
					{
						BasicOffsetTable = null;
						quickRead = false;
					}
				}

				if (quickRead)
				{
					// The quick path returns 0 rather than the offset-table result, leaving
					// fragment parsing to GetFragmentIndex.
					pixelData.MarkAsFinished();
					return 0;
				}
			}
			#endregion
		}

		bool finished = false;
		while (!finished && stream.HasMoreData() && pixelData != null)
		{
			long position = pixelData.Position;
			EmbeddedChunk chunk = new EmbeddedChunk((System.IO.Stream)Stream, ref position, ref finished);
			if (!finished)
				AddFragmentAt(chunk, pixelData.Position - startPosition);
			pixelData.Position = position;
			pixelData.SetEndPosition(pixelData.Position, phase);
		}

		return result;
	}

	internal override int GetFragmentIndex(int index)
	{
		// Frame indexes are 1-based, and a reserved transfer syntax sends every frame to slot 0.
		int frame = index - 1;
		if (DicomMediaUtilities.IsReservedName(TransferSyntaxUid))
			frame = 0;

		lock (this)
		{
			if (Fragments.Count > frame && Fragments[frame].Count > 0)
				return frame;

			if (BasicOffsetTable == null)
				throw new DicomException(708, index.ToString());

			int current;
			long position;
			// A frame inside the table starts at its own offset. Otherwise parsing resumes where
			// the previous call stopped.
			if (BasicOffsetTable.Length > frame)
			{
				current = frame;
				position = BasicOffsetTable[frame] + startPosition;
			}
			else
			{
				current = lastFrame;
				position = lastPosition;
			}

			for (; current < frame + 1; current++)
			{
				bool finished = false;
				List<EmbeddedChunk> chunks = new List<EmbeddedChunk>();
				// A frame ends at the next table offset or at the item delimiter, whichever comes
				// first.
				long end = BasicOffsetTable != null && BasicOffsetTable.Length > current + 1 ? BasicOffsetTable[current + 1] + startPosition : long.MaxValue;

				while (!finished && position < end)
				{
					EmbeddedChunk chunk = new EmbeddedChunk((System.IO.Stream)Stream, ref position, ref finished);
					if (!finished)
						chunks.Add(chunk);
				}

				// Frames may be asked for in any order, so each list goes to its own frame's slot.
				while (Fragments.Count <= current)
					Fragments.Add(new List<EmbeddedChunk>());
				Fragments[current] = chunks;
			}

			lastPosition = position;
			lastFrame = index;
			return frame;
		}
	}

	private void CloseStream()
	{
		lock (this)
		{
			if (Stream != null)
			{
				Stream.Close();
				Stream = null;
			}
		}
	}

	protected override void Release(bool disposing)
	{
		if (disposing)
			CloseStream();
		base.Release(disposing);
	}

	public void Close()
	{
		Release(true);
	}
}
