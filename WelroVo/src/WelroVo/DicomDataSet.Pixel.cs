/*
 * Supports the pixel side of the data set with three groups of helpers: histogram binning of
 * stored pixel samples, per-frame timing read from rate or time attributes, and merging of bulk
 * data referenced by URI. BulkDataMerger.Merge decides per attribute whether to resolve it whole
 * or, for encapsulated pixel data, to fetch each frame in parallel through FrameFetchState.
 * FrameFetchState gives each frame its own array slot and guards the shared transfer-syntax list
 * with a lock. Merge clears the attribute's URI only after the data has been imported or resolved.
 */
#pragma warning disable 1591

using WelroVo.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WelroVo
{
  public partial class DicomDataSet
  {
    #region Private Declarations

    private enum ElementHandler
    {
      Spacing,
      Ratio,
      Coordinates,
    }

    private sealed class FrameFunctionCache
    {
      internal static readonly FrameFunctionCache Instance = new FrameFunctionCache();
      internal static Func<int, float> FloatSelector;
      internal static Func<float, float> FloatScaler;

      internal float ToFloat(int frame) => frame;

      // Frame times are in milliseconds; display times are in seconds.
      internal float Scale(float time) => time / 1000f;

      internal Keyword GetKeyword(DicomAttribute attribute) => attribute.KeywordCode;

      internal long GetStreamLength(KeyValuePair<int, System.IO.Stream> item) => item.Value.Length;

      // Frame streams not yet opened count as zero.
      internal long GetStreamSize(KeyValuePair<int, System.IO.Stream> item) => item.Value == null ? 0 : item.Value.Length;

      // A directory record keeps only the content items that modify the document's concept.
      internal bool HasConceptModifier(DicomDataSet item) => item[Keyword.RelationshipType].String == "HAS CONCEPT MOD";
    }

    private sealed class ErrorMatcher
    {
      public DicomException Error;

      /// <summary>
      /// Error must be assigned before this is used as a predicate.
      /// </summary>
      internal bool MatchesCode(int code) => Error.Code == code;
    }

    private sealed class FilterState
    {
      public bool IncludeAll;
      public DicomDataSet Source;

      // Matches the overlay groups (60xx) and, unless IncludeAll preserves them, the private
      // attributes.
      internal bool IsOverlayElement(DicomAttribute attribute)
      {
        // For example, group 0x6002 masks to 0x6000 and matches, while 0x7FE0 masks to 0x7F00 and
        // does not.
        return (attribute.Group & 0xFF00) == 0x6000 || (!IncludeAll && attribute.IsPrivate);
      }
    }

    #endregion

    #region Histogram Counting

    private sealed class BitPlaneInfo
    {
      // Frame is the bin width (step), Row the first value, Plane the last value and Slice the
      // number of bins; Offset, Stride and Count2 place the stored bits.
      public int Frame;
      public int Row;
      public int Plane;
      public int Slice;
      public int[] Indices;
      public int Offset;
      public int Stride;
      public int Count2;

      /// <summary>
      /// True when the listener's Start, Length and Step equal the first value, last value and bin
      /// width held here.
      /// </summary>
      internal bool Matches(ChangeListener listener)
      {
        return listener.Start == Row && listener.Length == Plane && listener.Step == Frame;
      }
    }

    private sealed partial class PixelBuffer
    {
      public BitPlaneInfo Region;
      public byte[] Bytes2;
      public ushort[] Words;
      public int Size2;
      public int RowLength;

      // Each call counts one row of samples; the last row may be short.
      private void CountRow(int row, int length, Action<int> count)
      {
        // For example, with RowLength 512 and length 1000, row 1 counts indices 512 to 999.
        int end = Math.Min(length, (row + 1) * RowLength);
        for (int index = row * RowLength; index < end; index++)
          count(index);
      }

      internal void CopyBytes(int row) => CountRow(row, Bytes2.Length, CountBytes);

      internal void CopySignedWordsDirect(int row) => CountRow(row, Words.Length, CountWords);

      internal void CopySignedWords(int row) => CountRow(row, Words.Length, CountShifted);

      internal void CopyWordsDirect(int row) => CountRow(row, Words.Length, CountMasked);

      internal void CopyWords(int row) => CountRow(row, Words.Length, CountUnsigned);

      internal void CountBytes(int index)
      {
        // A negative difference wraps to a large ushort, so the Slice test drops it. For example,
        // Size2 0xFF, Row 100 and Frame 10 put byte 200 into bin 10, while byte 50 gives -5, which
        // wraps to 65531.
        ushort value = (ushort)(((Bytes2[index] & Size2) - Region.Row) / Region.Frame);

        if (value < Region.Slice)
          Region.Indices[value]++;
      }

      internal void CountWords(int index)
      {
        // The masked word is read as a signed 16-bit value and offset by Row, with no division by
        // Frame, so each value gets its own bin. Interlocked keeps the count correct if several
        // rows are counted at once.
        int value = (short)(Words[index] & Region.Count2) - Region.Row;

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountShifted(int index)
      {
        // For example, word 0x0123 with Stride 4, Count2 0xFFF0, Offset 4, Row 0 and Frame 1 gives
        // 0x1230, then 0x123, so bin 291.
        int value = (((((short)Words[index] << Region.Stride) & Region.Count2) >> Region.Offset) - Region.Row) / Region.Frame;

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountMasked(int index)
      {
        // The masked value is the bin index itself; Row and Frame are not applied.
        int value = Words[index] & Region.Count2;

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountUnsigned(int index)
      {
        // The cast to uint makes the right shift logical, and the long subtraction keeps a large
        // sample minus Row from overflowing before the division by Frame.
        int value = (int)(((long)((uint)((Words[index] << Region.Stride) & Region.Count2) >> Region.Offset) - Region.Row) / Region.Frame);

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }
    }

    #endregion

    #region Frame Timing

    private sealed class CineFrameData
    {
      public DicomAttribute FrameRate;
      public DicomAttribute CineRate;

      internal float FromFrameRate(int frame)
      {
        // The frame argument is ignored; a rate of 25 gives 40 ms per frame. int.Parse throws on a
        // non-integer string.
        return 1000f / int.Parse(FrameRate.String);
      }

      internal float FromCineRate(int frame)
      {
        return 1000f / int.Parse(CineRate.String);
      }
    }

    private sealed class FrameTimeData
    {
      public DicomAttribute FrameTime;

      internal float FromFrameTime(int frame)
      {
        // The frame argument is ignored and the stored time is returned as parsed.
        return DicomMediaUtilities.ParseSingle(FrameTime.String);
      }
    }

    #endregion

    #region Bulk Data

    private sealed class BulkDataMerger
    {
      public DicomDataSet DataSet;
      public Func<Uri, string, HttpContent> GetData;
      public bool RequireBulkData;

      internal void Merge(SequencePath path)
      {
        DicomAttribute attribute = path.TargetAttribute;

        // Attributes whose data is already inline are left untouched.
        if (attribute.BulkDataUri == null) return;

        var state = new FrameFetchState();
        state.Loader = this;
        state.TransferSyntaxes = new List<string>();

        if (attribute.KeywordCode == Keyword.PixelData && DicomMediaUtilities.IsEncapsulated(DataSet.OriginalTS))
        {
          state.FrameCount = DataSet.FrameCount;

          // If the plain URI returns content, only one frame is fetched; the content of this probe
          // is not kept.
          if (GetData(new Uri(attribute.BulkDataUri), null) != null)
            state.FrameCount = 1;

          state.FrameData = new byte[state.FrameCount][];
          // Each LoadFrame call writes only its own slot of FrameData, so the array needs no lock.
          Parallel.For(0, state.FrameCount, state.LoadFrame);

          // Frames that reported no transfer syntax do not take part in this check.
          if (state.TransferSyntaxes.Count > 1)
            throw new DicomException(999, "Inconsistent transfer syntaxes");

          // With no reported syntax the original one is used; frames that were missing and not
          // required stay null.
          DataSet.ImportPixelData(state.FrameData, state.TransferSyntaxes.FirstOrDefault() ?? DataSet.OriginalTS);
        }
        else
        {
          DataSet.ResolveBulkData(attribute, GetData, RequireBulkData);
        }

        // Reached only when nothing threw, so a failed merge keeps its URI.
        attribute.BulkDataUri = null;
      }
    }

    private sealed class FrameFetchState
    {
      public List<string> TransferSyntaxes;
      public int FrameCount;
      public byte[][] FrameData;
      public BulkDataMerger Loader;

      internal void LoadFrame(int index)
      {
        // Frame numbers passed on are one-based, so index 0 asks for frame 1.
        HttpContent content = Loader.GetData(Loader.DataSet.BuildFrameUri(FrameCount, index + 1), DicomMediaUtilities.GetMimeType(Loader.DataSet.OriginalTS));

        if (content == null)
        {
          if (Loader.RequireBulkData)
            throw new DicomException(999, "Missing data");

          return;
        }

        // Result blocks this worker until the whole body has been read.
        FrameData[index] = content.ReadAsByteArrayAsync().Result;

        string transferSyntax = DicomMediaUtilities.GetMediaTypeParameter(content.Headers.ContentType, "transfer-syntax");

        if (transferSyntax == null) return;

        // Several frames can run this at once, so the list is locked around the check and the add
        // to keep entries unique.
        lock (TransferSyntaxes)
        {
          if (!TransferSyntaxes.Contains(transferSyntax))
            TransferSyntaxes.Add(transferSyntax);
        }
      }
    }

    #endregion
  }
}
