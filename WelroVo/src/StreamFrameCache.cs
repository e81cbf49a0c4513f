/*
 * Serves frames from streams that a factory opens per frame number. With the PixelData cache flag
 * set, each stream is read into memory once and kept in a dictionary keyed by frame number;
 * without it, every read opens, copies and closes a fresh stream. ReadFrame copies a frame's bytes
 * into a DecodedFrame and hands it to CacheFrame. Clearing the cache closes and drops every kept
 * stream, so later reads go back to the factory.
 */
using System.Collections.Generic;
using System.IO;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;

internal class StreamFrameCache : CacheFrameSourceBase
{
    internal System.Func<int, Stream> StreamFactory;
    internal CacheTypes CacheType;
    internal Dictionary<int, Stream> Streams;

    internal StreamFrameCache(string FilePath, System.Func<int, Stream> Opener, CacheTypes CacheType)
    {
        StreamFactory = Opener;
        this.CacheType = CacheType;
        // Frame 1 is opened at construction and kept as returned, possibly not seekable, until its
        // first read.
        if (CacheType.HasFlag(CacheTypes.PixelData)) Streams = new Dictionary<int, Stream> { { 1, StreamFactory(1) } };
    }

    #region Private Methods

    private Stream GetFrameStream(int FrameNumber)
    {
        // A cached stream is rewound; a non-seekable one is first replaced by an in-memory copy.
        if (Streams != null && Streams.ContainsKey(FrameNumber))
        {
            var cached = Streams[FrameNumber];
            if (!cached.CanSeek)
            {
                var copy = new MemoryStream();
                cached.CopyTo(copy);
                cached.Close();
                Streams[FrameNumber] = copy;
                cached = copy;
            }
            cached.Position = 0;
            return cached;
        }

        var s = StreamFactory(FrameNumber);
        // Its contents are copied into memory and the stream is closed; the copy is stored only
        // when caching.
        var ms = new MemoryStream();
        s.CopyTo(ms);
        s.Close();
        ms.Position = 0;

        if (CacheType.HasFlag(CacheTypes.PixelData))
        {
            if (Streams == null) Streams = new Dictionary<int, Stream>();
            Streams.Add(FrameNumber, ms);
        }

        return ms;
    }

    #endregion

    #region Internal Methods

    internal override DecodedFrame ReadFrame(int FrameNumber, DicomDataSet DataSet, PixelRequest options, bool IsCached)
    {
        Utils.CheckFrame(FrameNumber, DataSet);
        var ms = new MemoryStream();
        // The bytes are copied out again, so the DecodedFrame never shares the cached stream's
        // buffer.
        GetFrameStream(FrameNumber).CopyTo(ms);
        var p = new DecodedFrame(ms.ToArray(), DataSet);
        CacheFrame(p, FrameNumber, DataSet.FrameCount, DataSet, options, IsCached);
        return p;
    }

    internal override long GetFrameSize(DicomDataSet DataSet)
    {
        if (Streams == null)
            return 0;
        // Counts kept streams, one per cached frame, not bytes.
        return Streams.Count;
    }

    internal override void ClearFrameCache(DicomDataSet CallingDataset)
    {
        // Locking on the data set serialises the clear with other code that locks the same object.
        lock (CallingDataset)
        {
            base.ClearFrameCache(CallingDataset);
            if (Streams == null)
                return;

            foreach (var f in Streams)
                f.Value.Close();
            Streams = null;
        }
    }

    internal override FrameReader Clone(bool CopyData)
    {
        // Both copies share one factory; the copy fetches and caches its own streams.
        var clone = MemberwiseClone() as StreamFrameCache;
        clone.Streams = null;
        return clone;
    }

    #endregion
}
