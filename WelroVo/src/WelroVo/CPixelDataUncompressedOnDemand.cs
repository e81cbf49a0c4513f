using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using WelroVo.IO;
using WelroVo.Internal;

namespace WelroVo {
	/// <summary>
	/// Fetches each frame from a caller-supplied stream only when it is requested.
	/// </summary>
	internal class CPixelDataUncompressedOnDemand: CPixelDataUncompressedMemory {
		internal Func<int, Stream> getStream;
		internal CacheTypes cacheTypes;
		internal Dictionary<int, Stream> streamCache;

		internal CPixelDataUncompressedOnDemand(string TS, Func<int, Stream> getData, CacheTypes cacheMode) {
			getStream = getData;
			cacheTypes = cacheMode;
			// With pixel caching on, frame 1 is fetched straight away and kept open.
			if(cacheMode.HasFlag(CacheTypes.PixelData))
				streamCache = new Dictionary<int, Stream> { { 1, getStream(1) } };
		}

		private Stream GetFrameAndCache(int frame) {
			Stream rs;
		    // A cached stream is rewound; a non-seekable one is first replaced by an in-memory copy.
		    if (streamCache != null && streamCache.ContainsKey(frame)) {
			    if (!streamCache[frame].CanSeek) {
				    MemoryStream copy = new MemoryStream();
				    streamCache[frame].CopyTo(copy);
				    streamCache[frame].Close();
				    streamCache[frame] = copy;
			    }
			    streamCache[frame].Position = 0;
			    return streamCache[frame];
		    }
		    rs = getStream(frame);
		    // The frame is copied into memory and the fetched stream closed; the copy is cached
		    // when caching and returned from position zero.
		    MemoryStream ms = new MemoryStream();
		    rs.CopyTo(ms);
		    rs.Close();
		    ms.Position = 0;
		    if (cacheTypes.HasFlag(CacheTypes.PixelData)) {
			    if (streamCache == null)
				    streamCache = new Dictionary<int, Stream>();
			    streamCache.Add(frame, ms);
		    }
		    return ms;
	    }

		internal override PixelContent UncompressedAddressNative(int frame, DicomDataSet parent, PixelRequest request, bool Cache) {
			Utils.CheckFrame(frame, parent);
			MemoryStream ms = new MemoryStream();
			GetFrameAndCache(frame).CopyTo(ms);
			PixelContent rv = new PixelContent(ms.ToArray(), parent);
			CacheResult(rv, frame, parent.FrameCount, parent, request, Cache);
			return rv;
		}

		/// <summary>
		/// Counts only frames with cached streams, so it is zero when caching is off.
		/// </summary>
		internal override long ActualFrameCount(DicomDataSet Parent) => streamCache?.Count ?? 0;

		internal override void ClearCaches(DicomDataSet parent) {
			// Locks on the dataset so closing cached streams cannot interleave with other work
			// locked on it.
			lock(parent) {
				base.ClearCaches(parent);
				if (streamCache != null) {
					foreach (KeyValuePair<int, Stream> s in streamCache)
						s.Value.Close();
					streamCache = null;
				}
			}
		}

		internal override CPixelData Clone(bool deep) {
			// Both copies share one delegate; the copy fetches and caches its own streams.
			CPixelDataUncompressedOnDemand clone = MemberwiseClone() as CPixelDataUncompressedOnDemand;
			clone.streamCache = null;
			return clone;
		}
	}
}
