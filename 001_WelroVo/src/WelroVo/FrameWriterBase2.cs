using System;
using System.IO;
using WelroVo.IO;
using WelroVo.Internal;

namespace WelroVo
{
	internal class CPixelDataUncompressedDisk : CPixelDataUncompressed
	{
		protected CRefCountedStream DelayedStream;

		private long MappedFrameOffset = 0;
		private long MappedStartOffset = 0;

		internal override CPixelData Clone(bool deep)
		{
			CPixelDataUncompressedDisk c = this.MemberwiseClone() as CPixelDataUncompressedDisk;

			if (deep)
			{
				if (DelayedStream != null)
					c.DelayedStream = DelayedStream.Copy();

				CPixelData.ClearCacheForClone(c);
			}

			return c;
		}




		internal void SetPixelFile(string Filename, long InitialOffset, long FrameOffset, string TransferSyntax)
		{
			SetDelayedStream(new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read), InitialOffset, FrameOffset);
		}

		internal override long ActualFrameCount(DicomDataSet Parent)
		{
			// Counts only whole frames after the start offset; a trailing partial frame is
			// ignored.
			return (DelayedStream.Length - MappedStartOffset) / Parent.NativeFrameLength;
		}

		internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache)
		{
			PixelContent pc;
			Array o;

			Utils.CheckFrame(frame, parent);

			if (Cached(frame, out pc, request, parent))
				return pc;

			// A zero frame offset means frames are packed back to back at the native frame length.
			if (MappedFrameOffset == 0)
				MappedFrameOffset = parent.NativeFrameLength;


			// Frames are one-based, so frame 1 starts at MappedStartOffset.
			if (parent.BitsAllocated <= 8)
				o = Utils.BytesAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength);
			else if (parent.BitsAllocated <= 16)
				o = Utils.ShortsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength / 2, 0);
			else
				o = Utils.IntsAt(DelayedStream, MappedStartOffset + (frame - 1) * MappedFrameOffset, parent.NativeFrameLength / 4, 0);


			if (parent.ShouldBe422 == true)
			{
				// Only 8-bit samples can be expanded from 4:2:2.
				if (o is byte[])
					o = Expand422(o as byte[], parent);
				else
					throw new DicomException(707, parent.EffectivePhotometricInterpretation);
			}

			pc = new PixelContent(o, parent);
			CacheResult(pc, frame, parent.FrameCount, parent, request, Cache);

			return pc;
		}


		internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len)
		{
			uint ret = 0;
			uint totalin = 0;

			// Element lengths are padded to even, matching the write-side rounding.
			if ((len & 1) > 0)
				len++;

			if (d == Direction.READ)
			{
				CAssociationStore s = a as CAssociationStore;
				if (s != null)
				{
					Stream str = parent.OurFileStream;
					// When there is no file stream behind the data set, a copy of the association
					// stream is used, so the pixels can be read after the message moves on.
					if (str == null)
						str = s.StreamCopy();

					SetDelayedStream(str, s.totalin, 0);
					totalin = len;
					s.totalin += totalin;

					// The pixel bytes are skipped, not read; only the next 16-byte header is
					// loaded if more of the message follows.
					if (s.MoreMessage())
					{
						s.Seek(MappedStartOffset + totalin, d);
						s.ReadBlock(DataType.DATA, 16);
					}
					ret += totalin;
				}
			}
			else if (d == Direction.WRITE || d == Direction.MOCKWRITE)
				ret += WriteUncompressed(a, d, parent);
			else
				ret += len;

			return ret;
		}

		internal void SetDelayedStream(Stream s, long StartOffset, long FrameOffset)
		{
			DelayedStream = new CRefCountedStream(s);
			MappedStartOffset = StartOffset;
			MappedFrameOffset = FrameOffset;
		}

		private void DisposeManaged()
		{
			// The lock makes sure that concurrent disposals close the stream only once.
			lock (this)
			{
				if (DelayedStream != null)
				{
					DelayedStream.Close();
					DelayedStream = null;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				DisposeManaged();

			base.Dispose(disposing);
		}

		public new void Dispose()
		{
			Dispose(true);
		}
	}
}
