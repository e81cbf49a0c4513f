/*
 * Supplies fragment streams for frames from a factory keyed by fragment number, instead of holding
 * fragment bytes itself. When the cache type includes compressed data, stream 1 is opened during
 * construction and kept in a dictionary for reuse. Clearing the cache closes and drops that
 * dictionary, and from then on each request calls the factory again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WelroVo;
using WelroVo.Internal;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Enums;

internal class StreamCache : FragmentCodec
{
    /// <summary>
    /// Called with a 1-based fragment number.
    /// </summary>
    internal Func<int, Stream> StreamFactory;
    internal Dictionary<int, Stream> Streams;

    internal StreamCache(string tsuid, Func<int, Stream> action, CacheTypes cacheType) : base(DicomUid.FromString(tsuid))
    {
        this.StreamFactory = action;
        if (cacheType.HasFlag(CacheTypes.CompressedData))
            Streams = new Dictionary<int, Stream> { { 1, this.StreamFactory(1) } };
        // Only checked when caching created stream 1; a file type that fails the check throws 709.
        if (!(Streams == null || CodecGlobal.CheckCompressedFileType(Streams[1], tsuid)))
            throw new DicomException(709, tsuid);
    }

    internal override Stream GetFragmentStream(int fragmentNumber, DicomDataSet dataSet)
    {
        Stream fragment;
        // A cached stream is reused only while it can still be read; otherwise the factory result
        // replaces the entry.
        if (Streams != null && Streams.ContainsKey(fragmentNumber) && Streams[fragmentNumber] != null && Streams[fragmentNumber].CanRead)
        {
            fragment = Streams[fragmentNumber];
        }
        else
        {
            fragment = StreamFactory(fragmentNumber);
            if (Streams != null)
            {
                Streams.Remove(fragmentNumber);
                Streams.Add(fragmentNumber, fragment);
            }
        }

        // Odd-length fragments get one zero byte appended, so a 1001-byte stream is returned as
        // 1002 bytes.
        if (fragment.Length % 2 == 1)
        {
            return ConcatStreams(fragment, new MemoryStream(new byte[1]));
        }

        return fragment;
    }

    internal override void ClearFrameCache(DicomDataSet dataSet)
    {
        try
        {
            // Locks the dataset so the base clear and the closing of the streams happen as one
            // step.
            Monitor.Enter(dataSet);
            base.ClearFrameCache(dataSet);
            if (Streams != null)
            {
                foreach (KeyValuePair<int, Stream> item in Streams)
                    item.Value.Close();
                Streams = null;
            }
        }
        finally
        {
            Monitor.Exit(dataSet);
        }
    }

    internal override int GetFragmentIndex(int frameNumber)
    {
        // Frame 1 maps to fragment index 0.
        return frameNumber - 1;
    }

    internal override FrameReader Clone(bool createStreams)
    {
        // The copy shares the factory and the same cached stream dictionary.
        return MemberwiseClone() as StreamCache;
    }
}
