/*
 * Supplies compressed pixel data one frame at a time through a caller-given delegate. When
 * compressed-data caching is requested, frame 1 is fetched at construction, checked against the
 * transfer syntax and kept, and later frames are cached when first requested. Frames are returned
 * padded to even length, and clearing caches closes the cached streams and stops further caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo.IO;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Internal.DicomCodecs;

namespace WelroVo
{
	class CPixelDataCompressedOnDemand : CPixelDataCompressed
	{
		//Cached frame streams - the 1st frame is used to make sure we have
		//the correct extension for the pixel data.
		internal Dictionary<int,Stream> streamCache;
		//Delegate defined to retrieve a individual frame.
		internal Func<int,Stream> getStream;

		internal CPixelDataCompressedOnDemand(String TS, Func<int,Stream> getData, CacheTypes cacheMode) :
			base(TS)
		{
			getStream = getData;
			if (cacheMode.HasFlag(CacheTypes.CompressedData))
			{
				streamCache=new Dictionary<int, Stream> {{1, getStream(1)}};
			}
			// The start check only runs when caching fetched frame 1; without caching no frame is
			// read here.
			if (streamCache!=null && (!CodecGlobal.CheckStart(streamCache[1],TS)))
				throw new DicomException(709,TS);
		}

		internal override Stream CompressedStream(int Frame1,DicomDataSet parent)
		{
			Stream frame;
			// A cached stream that has been closed, so CanRead is false, is fetched again and
			// replaces the old entry.
			if (streamCache!=null && streamCache.ContainsKey(Frame1) && streamCache[Frame1]!=null && streamCache[Frame1].CanRead)
				frame=streamCache[Frame1];
			else
			{
				frame=getStream(Frame1);
				if (streamCache!=null)
				{
					//cache so only called once
					streamCache.Remove(Frame1);
					streamCache.Add(Frame1,frame);
				}
			}

			// Odd-length frames get one zero byte appended, so 1001 bytes are returned as 1002.
			if (frame.Length%2!=1)
				return frame;
			var combStream=new CombinedStream();
			combStream.Add(frame);
			combStream.Add(new MemoryStream(new byte[1]));
			return combStream;
		}

		internal override void ClearCaches(DicomDataSet parent)
		{
			lock (parent)
			{
				base.ClearCaches(parent);
				if (streamCache != null)
				{
					foreach (var s in streamCache)
					{
						s.Value.Close();
					}
					streamCache = null;
				}
			}
		}

		internal override int ReadFragments(int Frame1)
		{
			return Frame1-1;
		}

		internal override CPixelData Clone(bool deep)
		{
			// The copy is shallow whatever deep says, so it shares the cache dictionary and
			// delegate.
			return MemberwiseClone() as CPixelDataCompressedOnDemand;
		}
	}
}
