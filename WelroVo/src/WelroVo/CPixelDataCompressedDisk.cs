using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using WelroVo.InternalCodecs;
using WelroVo.InternalCodecs.JPEG.JPEG_Lossless;
using WelroVo.Internal.JPEG2000;
using WelroVo.IO;
using WelroVo.Internal;

namespace WelroVo
{
	/// <summary>
	/// Compressed pixel data whose fragments are read on demand
	/// from the stream it was originally read from.
	/// </summary>
	internal class CPixelDataCompressedDisk: CPixelDataCompressed
	{
		//PixelData element data read from original file.
		protected CRefCountedStream DelayedStream=null;
		/// <summary>
		/// Index of the next frame whose fragments have not been read yet; frames below it are
		/// already in FragmentsByFrame.
		/// </summary>
		private Int32 lastframeread;
		/// <summary>
		/// Stream position where reading resumes, so each ReadFragments call continues from the
		/// previous one instead of rescanning.
		/// </summary>
		private Int64 lastpos;
		private Int64 MappedStartOffset;

		internal CPixelDataCompressedDisk(string TS) : base(TS) 
		{
		}


		//-----------------------------------------------------
		/// <summary>
		/// Set a stream to read fragments from
		/// </summary>
		/// <param name="s">stream to read from</param> 
		/// <param name="StartOffset">start of data stream in file</param>
		/// <param name="FrameOffset">not used</param>
		//-----------------------------------------------------
		internal void SetDelayedStream(Stream s, Int64 StartOffset,Int64 FrameOffset)
		{
			DelayedStream = new CRefCountedStream(s);
			// Basic offset table entries are relative to this position, so MaxRead adds it back to
			// get an absolute stream position.
			MappedStartOffset = StartOffset;
			lastpos = MappedStartOffset;
		}


		//-----------------------------------------------------
		/// <summary>
		/// Deep clone for delayed stream for thread safety.
		/// The streams are cloned since the caller
		/// may have disposed of the stream.
		/// </summary>
		/// <param name="deep">yes for deep clone.</param> 
		//-----------------------------------------------------
		internal override CPixelData Clone(bool deep)
		{
			CPixelDataCompressedDisk pd = MemberwiseClone() as CPixelDataCompressedDisk;
			if (!deep)
				return pd;

			DeepCloneCompressed(pd);
			if (DelayedStream != null && pd != null)
			{
				// A memberwise copy would share the stream with the source, so disposing one
				// object would close it for both.
				pd.DelayedStream = DelayedStream.Copy();
			}
			ClearCacheForClone(pd);
			return pd;
		}


		//         as we hold a stream to the original we can delay copying until actual read in most circumstances
		//         ie. a file to file transfer
		internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len)
		{
			bool q;
			//quick read means the source is seekable and fragments can be read later on demand
			if (a.IsSeekable() && a.Depth <= 0)
				q = DicomGlobal.GetRegWord("DisableQuickRead", 0) == 0;
			else
				q = false;

			uint botlen = 0;
			uint totallen = ExchangeBOT(a, d, parent, ref botlen);
			// Without an offset table the frame boundaries are unknown, so every fragment has to
			// be read now.
			if (botlen == 0)
				q = false;

			if (d != Direction.Read)
			{
				totallen += WriteFragments(a, d, parent);
				return totallen;
			}

			CAssociationFile af = null;
			if (a.IsSeekable())
			{
				af = a as CAssociationFile;
				Stream ps = parent.OurFileStream;
				if (ps == null)
					ps = af.StreamCopy();
				// The parent's file stream is preferred; a stream copy is taken only when the
				// dataset has none.
				SetDelayedStream(ps, af.totalin, 0);

				if (q)
				{
					MappedStartOffset = af.totalin;
					if (botlen > 4)
					{
						// The first fragment's length sits 4 bytes after its item tag.
						uint firstfraglen = BitConverter.ToUInt32(Utils.BytesAt(DelayedStream, MappedStartOffset + 4, 4), 0);
						//offset table does not fit the first fragment, so read all fragments now
						if (BasicOffsetTableRead[1] < firstfraglen)
						{
							BasicOffsetTableRead = null;
							q = false;
						}
					}
					if (q)
					{
						// Quick read returns 0 and reads no fragments here; they are read later by
						// ReadFragments.
						af.MarkFinished();
						return 0;
					}
				}
			}

			bool finished = false;
			while (!finished && a.MoreMessage() && af != null)
			{
				long pos = af.totalin;
				Fragment f = new Fragment(DelayedStream, ref pos, ref finished);
				if (!finished)
					AddFragmentToFrame(f, af.totalin - MappedStartOffset);
				af.totalin = pos;
				af.Seek(af.totalin, d);
			}
			return totallen;
		}


		//returns the index of the requested frame, reading its fragments from the delayed stream if needed
		internal override int ReadFragments(int Frame1)
		{
			int FrameIndex = Frame1 - 1;
			if (Utils.IsSingleFragment(SourceTransferSyntax))
				FrameIndex = 0;

			CPixelDataCompressedDisk This = this;
			bool MonitorEntered = false;
			try
			{
				System.Threading.Monitor.Enter(This,ref MonitorEntered);

				// A frame that already has fragments is returned at once, so repeated calls never
				// read the stream again.
				if (FragmentsByFrame.Count > FrameIndex && FragmentsByFrame[FrameIndex].Count > 0)
					return FrameIndex;

				if (BasicOffsetTableRead == null)
					throw new DicomException(708, Frame1.ToString());

				if (FrameIndex < 0 || BasicOffsetTableRead.Length <= FrameIndex)
					throw new DicomException(708, Frame1.ToString());

				int FrameRead = lastframeread;
				long pos = lastpos;

				// Frames are read in order from lastframeread, so asking for frame 5 also loads
				// frames 1 to 4.
				for (; FrameRead < FrameIndex + 1; FrameRead++)
				{
					bool finished = false;
					List<Fragment> l = new List<Fragment>();
					long MaxRead;
					// The last frame has no following offset, so it is read until the sequence
					// delimiter.
					if (BasicOffsetTableRead != null && BasicOffsetTableRead.Length > FrameRead + 1)
						MaxRead = BasicOffsetTableRead[FrameRead + 1] + MappedStartOffset;
					else
						MaxRead = long.MaxValue;

					while (!finished && pos < MaxRead)
					{
						Fragment f = new Fragment(DelayedStream, ref pos, ref finished);
						if (!finished)
							l.Add(f);
					}
					FragmentsByFrame.Add(l);
				}

				lastpos = pos;
				// Frame1 is the 1-based number, so it equals FrameIndex + 1, the next unread
				// index.
				lastframeread = Frame1;
			}
			finally 
			{  
				if (MonitorEntered) System.Threading.Monitor.Exit(This);
			}
			return FrameIndex;
		}



		private void DisposeManaged()
		{
			CPixelDataCompressedDisk This = this;
			bool MonitorEntered = false;
			try
			{
				// Takes the same lock as ReadFragments, so the stream is not closed while a frame
				// is being read.
				System.Threading.Monitor.Enter(This,ref MonitorEntered);
				if (DelayedStream != null)
				{
					DelayedStream.Close();
					DelayedStream=null;
				}
			}
			finally 
			{  
				if (MonitorEntered) System.Threading.Monitor.Exit(This);
			}
			return;
		}
		// Implementing IDisposable pattern
		protected override void Dispose(bool disposing)
		{
			if (disposing) DisposeManaged();
			base.Dispose (disposing);
		}
		// Implement IDisposable.
		public void Dispose()
		{
			Dispose(true);
		}
		
	}
}
