/*
 * Holds the encapsulated fragments of a dataset's pixel data and reads them from a stream one item
 * at a time, handing the result to a validation step that may replace them. Fragments are filled
 * either by Notify, from a single byte array, or by WriteFrame, from stream items.
 * GetFragmentIndex then maps frame numbers onto those fragment lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using WelroVo;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.UIDs;
using SkiaSharp;

internal class EncapsulatedFrameWriter : FragmentCodec, IDataSetNotifier
{
    internal EncapsulatedFrameWriter(string tsuid) : base(DicomUid.FromString(tsuid))
    {
    }

    /// <summary>
    /// Drops all stored fragments and stores the sender's bytes as the new content, so a later
    /// GetFragmentIndex only sees this one buffer.
    /// </summary>
    public void Notify(object sender, string tsuid, DicomDataSet dataSet, bool useCache)
    {
        Fragments.Clear();

        AddFragmentBytes(sender as byte[]);
    }

    /// <summary>
    /// Frame 3 maps to index 2 unless the transfer syntax passes IsReservedName, in which case
    /// every frame maps to index 0; the index is returned only if that list exists and holds at
    /// least one chunk.
    /// </summary>
    internal override int GetFragmentIndex(int frameNumber)
    {
        int fragmentIndex = DicomMediaUtilities.IsReservedName(TransferSyntaxUid) ? 0 : frameNumber - 1;
        try
        {
            Monitor.Enter(this);

            if (Fragments.Count > fragmentIndex && Fragments[fragmentIndex].Count > 0)
                return fragmentIndex;
        }
        finally
        {
            Monitor.Exit(this);
        }

        // Reached when the computed list is missing or empty.
        throw new DicomException(708, frameNumber.ToString());
    }

    internal override FrameReader Clone(bool createStreams)
    {
        // The copy is shallow; with createStreams, CopyFrom and a cache reset run on the copy
        // before it is returned.
        EncapsulatedFrameWriter newObject = MemberwiseClone() as EncapsulatedFrameWriter;
        if (createStreams)
        {
            CopyFrom(newObject);
            FrameReader.ResetFrameCache(newObject);
        }
        return newObject;
    }

    internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint elementD)
    {
        uint offsetTableLength = 0;
        uint bytesRead = ReadFragmentOffsets(stream, phase, dataSet, ref offsetTableLength);

        // Any phase other than Unset only measures the encoded size and reads no items.
        if (phase != ProcessPhase.Unset)
        {
            bytesRead += CalculateEncodedLength(stream, phase, dataSet);
            return bytesRead;
        }

        ushort element = 0xE000;
        // Reads items while each tag's element is 0xE000; the first other element ends the loop,
        // and so does running out of data.
        while (element == 0xE000 && stream.HasMoreData())
        {
            uint length = 0;
            // The start position of the item tag is recorded so the chunk is stored against where
            // its item began.
            long position = stream.Position;
            bytesRead += stream.ReadTagWithLength(phase, ref element, ref length);
            if (element != 0xE000)
                break;

            byte[] data = DicomMediaUtilities.CreateByteArray(length);
            int offset = 0;
            bytesRead += stream.TransferValue(phase, data, ref offset, length, WorkflowState.Idle, 0u);

            // JPEG data stored with swapped byte order starts with D8 FF instead of FF D8
            if (length >= 2 && data[0] != 0xFF && data[1] == 0xFF && TransferSyntaxUid == TransferSyntaxes.JPEGBaseline)
            {
                // Swaps each byte pair; with an odd length the last byte is left as it is.
                for (int i = 0; i + 1 < data.Length; i += 2)
                    DicomMediaUtilities.Swap(ref data[i], ref data[i + 1]);
            }

            AddFragmentAt(new EmbeddedChunk(data), position);
        }

        DicomGlobal.RaiseValidateFragments(this, dataSet);

        return bytesRead;
    }

    /// <summary>
    /// Passes the callback copies of the fragment streams and offset table, and adopts its values
    /// only when it sets Modified.
    /// </summary>
    internal void ValidateFragments(Action<ValidateFragmentsArgs> validateFragments, DicomDataSet dataSet)
    {
        List<List<Stream>> totalFragmentList = new List<List<Stream>>();

        foreach (List<EmbeddedChunk> item in Fragments)
            totalFragmentList.Add(new List<Stream>(item.Select(p => p.BaseStream())));

        ValidateFragmentsArgs vfa = new ValidateFragmentsArgs {
            Fragments = totalFragmentList
        };
        if (BasicOffsetTable != null)
            vfa.BasicOffsetTable = BasicOffsetTable.Clone() as uint[];

        vfa.DataSet = dataSet;
        validateFragments(vfa);
        if (vfa.Modified)
        {
            BasicOffsetTable = vfa.BasicOffsetTable;
            Fragments.Clear();
            foreach (List<Stream> fragmentList in vfa.Fragments)
            {
                List<EmbeddedChunk> dataFragment = new List<EmbeddedChunk>();
                Fragments.Add(dataFragment);
                foreach (Stream stream in fragmentList)
                    dataFragment.Add(new EmbeddedChunk(stream, 0, stream.Length));
            }
        }
    }
}
