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
    internal delegate void FrameReader();

    #region Private Declarations

    private enum ElementHandler
    {
      Pending,
      Loading,
      Complete,
    }

    #endregion

    #region Histogram Counting

    private sealed partial class PixelBuffer
    {
      internal void CountBytes(int index)
      {
        ushort value = (ushort)(((Bytes2[index] & Size2) - Region.Row) / Region.Frame);

        if (value < Region.Slice)
          Region.Indices[value]++;
      }

      internal void CountWords(int index)
      {
        // The short cast reads a masked 0xFFFF as -1, which gives a negative bin that is dropped.
        int value = (short)(Words[index] & Region.Count2) - Region.Row;

        // Interlocked keeps the counts exact when several threads count into the same bin.
        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountShifted(int index)
      {
        // The short cast sign-extends the word, so after the shift and mask the arithmetic right
        // shift keeps the stored field's sign. Values below Row give negative bins and are
        // skipped.
        int value = (((((short)Words[index] << Region.Stride) & Region.Count2) >> Region.Offset) - Region.Row) / Region.Frame;

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountMasked(int index)
      {
        int value = Words[index] & Region.Count2;

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }

      internal void CountUnsigned(int index)
      {
        // The uint cast makes the right shift logical, so no sign bit is spread. The long keeps
        // the Row subtraction from overflowing.
        int value = (int)(((long)((uint)((Words[index] << Region.Stride) & Region.Count2) >> Region.Offset) - Region.Row) / Region.Frame);

        if (value >= 0 && value < Region.Indices.Length)
          Interlocked.Increment(ref Region.Indices[value]);
      }
    }

    #endregion

    #region Frame Timing

    private sealed class CineFrameData
    {
      public DicomAttribute FrameTimeAttribute;
      public DicomAttribute AlternateFrameTimeAttribute;

      internal float ParseFrameRate(int frame)
      {
        // The frame time is in milliseconds, so 40 gives 25 frames per second. A value of 0 gives
        // infinity.
        return 1000f / int.Parse(FrameTimeAttribute.String);
      }

      internal float ParseAlternateFrameRate(int frame)
      {
        return 1000f / int.Parse(AlternateFrameTimeAttribute.String);
      }
    }

    private sealed class FrameTimeData
    {
      public DicomAttribute ValueAttribute;

      internal float ReadValue(int frame)
      {
        return DicomMediaUtilities.ParseSingle(ValueAttribute.String);
      }
    }

    #endregion

    #region Bulk Data

    private sealed class BulkDataMerger
    {
      public DicomDataSet Owner;
      public Func<Uri, string, HttpContent> Fetcher;
      public bool UseSingleFrame;

      internal void LoadBulkData(SequencePath path)
      {
        DicomAttribute attribute = path.TargetAttribute;

        if (attribute.BulkDataUri == null) return;

        var state = new FrameFetchState();
        state.Loader = this;
        state.TransferSyntaxes = new List<string>();

        if (attribute.KeywordCode == Keyword.PixelData && DicomMediaUtilities.IsCustomTransferSyntax(Owner.OriginalTS))
        {
          state.FrameCount = Owner.FrameCount;

          // A non-null reply for the base URI means the whole value arrives as one item, so only
          // one frame is fetched.
          if (Fetcher(new Uri(attribute.BulkDataUri), null) != null)
            state.FrameCount = 1;

          state.FrameData = new byte[state.FrameCount][];
          Parallel.For(0, state.FrameCount, state.LoadFrame);

          // All frames are imported under one syntax, so a mix of syntaxes cannot be accepted.
          if (state.TransferSyntaxes.Count > 1)
            throw new DicomException(999, "Inconsistent transfer syntaxes");

          // If no frame names a syntax, the dataset's original one is used.
          Owner.ImportPixelData(state.FrameData, state.TransferSyntaxes.FirstOrDefault() ?? Owner.OriginalTS);
        }
        else
        {
          Owner.ResolveBulkData(attribute, Fetcher, UseSingleFrame);
        }

        // Clearing the URI stops the data being fetched again.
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
        // Frame numbers in the URI start at 1.
        HttpContent content = Loader.Fetcher(Loader.Owner.BuildFrameUri(FrameCount, index + 1), DicomMediaUtilities.GetMimeType(Loader.Owner.OriginalTS));

        if (content == null)
        {
          if (Loader.UseSingleFrame)
            throw new DicomException(999, "Missing data");

          return;
        }

        FrameData[index] = content.ReadAsByteArrayAsync().Result;

        string transferSyntax = DicomMediaUtilities.GetMediaTypeParameter(content.Headers.ContentType, "transfer-syntax");

        if (transferSyntax == null) return;

        // Frames load in parallel, so the shared list needs a lock.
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
