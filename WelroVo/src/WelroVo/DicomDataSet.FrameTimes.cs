/*
 * Builds one time value per frame from the first usable source, in this order: the recommended
 * display frame rate, the cine rate, then the attribute named by the frame increment pointer (a
 * single frame time or a frame time vector). If no source applies, the times stay as the cached
 * selector over frame indices. Every result passes through a cached scaling selector before being
 * turned into an array. A second method retargets pixel data to a transfer syntax and transcodes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomDataSet
    {
        internal float[] GetFrameTimes()
        {
            var cine = new CineFrameData();
            IEnumerable<float> times = Enumerable.Range(0, FrameCount)
                .Select(FrameFunctionCache.FloatSelector ?? (FrameFunctionCache.FloatSelector = FrameFunctionCache.Instance.ToFloat));
            cine.FrameRate = this[Keyword.RecommendedDisplayFrameRate];
            cine.CineRate = this[Keyword.CineRate];

            // A rate that parses to zero is skipped, so the cine rate or the pointer is tried
            // next.
            if (cine.FrameRate.ExistsWithValue && cine.FrameRate.String != "" && int.Parse(cine.FrameRate.String) != 0)
            {
                times = Enumerable.Range(0, FrameCount).Select(new Func<int, float>(cine.FromFrameRate));
            }
            else if (cine.CineRate.ExistsWithValue && cine.CineRate.String != "" && int.Parse(cine.CineRate.String) != 0)
            {
                times = Enumerable.Range(0, FrameCount).Select(new Func<int, float>(cine.FromCineRate));
            }
            else
            {
                DicomAttribute pointer = this[Keyword.FrameIncrementPointer];
                // At least four bytes are needed to read one group and element word pair as a tag.
                if (pointer.ExistsWithValue && pointer.DataLength >= 4u)
                {
                    uint tag = pointer.GetWordPairUInt32(0);
                    if (tag == (uint)Keyword.FrameTime)
                    {
                        var frameTime = new FrameTimeData();
                        frameTime.FrameTime = this[Keyword.FrameTime];
                        if (frameTime.FrameTime.ExistsWithValue)
                            times = Enumerable.Range(0, FrameCount).Select(new Func<int, float>(frameTime.FromFrameTime));
                    }
                    else if (tag == (uint)Keyword.FrameTimeVector)
                    {
                        DicomAttribute vector = this[Keyword.FrameTimeVector];
                        // Here the array length follows the vector's value count, not FrameCount.
                        if (vector.ExistsWithValue && vector.Count >= 2)
                        {
                            var values = vector.Value as string[];
                            if (values != null)
                                times = values.Select(new Func<string, float>(DicomMediaUtilities.ParseSingle));
                        }
                    }
                }
            }

            // Both selectors are created on first use and reused afterwards, and ToArray runs the
            // deferred query once.
            return times.Select(FrameFunctionCache.FloatScaler ?? (FrameFunctionCache.FloatScaler = FrameFunctionCache.Instance.Scale)).ToArray();
        }

        internal DicomDataSet AddPixelData2(string transferSyntax, bool force)
        {
            var transcoder = new ImageTranscoder();
            transcoder.Retarget(Pixels, transferSyntax);
            // A true force makes the transcoder run even if retargeting set no need for it, and a
            // true flag is never cleared.
            transcoder.RequiresTranscode |= force;
            return Transcode(transcoder);
        }
    }
}
