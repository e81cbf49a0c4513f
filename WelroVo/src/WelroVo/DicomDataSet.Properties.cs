/*
 * Exposes common DICOM attributes of the data set as typed properties that read through
 * GetAttributeByKeyword and write through Add or SetString. It also derives pixel geometry from
 * the image attributes. The frame-length members combine Columns, Rows, Planes and BitsAllocated.
 * BitsStored and HighBit fall back on BitsAllocated, and FrameCount keeps the parsed
 * NumberOfFrames in FrameCountCache. Send opens an association for this data set's SOP class,
 * sends it and returns the final status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;
namespace WelroVo;

public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
{
    public DateTime DateOfBirth
    {
        get
        {
            // A null value yields DateTime.MinValue; any other value is cast and so must already
            // be a DateTime.
            object value = this.GetAttributeByKeyword(Keyword.PatientBirthDate).Value;
            if (value != null)
            {
                return (DateTime)value;
            }

            return DateTime.MinValue;
        }
        set
        {
            Add(Keyword.PatientBirthDate, value);
        }
    }

    public string StudyUID
    {
        get
        {
            return this.GetAttributeByKeyword(Keyword.StudyInstanceUID).String;
        }

        set
        {
            this.SetString(Keyword.StudyInstanceUID, value);
        }
    }

    public string SeriesUID
    {
        get
        {
            return this.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String;
        }
        set
        {
            this.SetString(Keyword.SeriesInstanceUID, value);
        }
    }

    /// <summary>
    /// Stream-backed caches only have their stream dictionaries emptied, while any other pixel
    /// holder clears its own frame cache; attributes2 is cleared in every case.
    /// </summary>
    internal void ReleasePixelData()
    {
        if (Pixels != null)
        {
            if (Pixels is StreamCache streamCache)
            {
                Dictionary<int, Stream> streams = streamCache.Streams;
                if (streams != null)
                {
                    streams.Clear();
                }
            }
            else if (Pixels is StreamFrameCache streamFrameCache)
            {
                Dictionary<int, Stream> streams = streamFrameCache.Streams;
                if (streams != null)
                {
                    streams.Clear();
                }
            }
            else
            {
                Pixels.ClearFrameCache(this);
            }
        }

        attributes2.Clear();
    }

    public string StudyDescription
    {
        get
        {
            return this.GetAttributeByKeyword(Keyword.StudyDescription).String;
        }
        set
        {
            this.SetString(Keyword.StudyDescription, value);
        }
    }

    public string SeriesDescription
    {
        get
        {
            return this.GetAttributeByKeyword(Keyword.SeriesDescription).String;
        }
        set
        {
            this.SetString(Keyword.SeriesDescription, value);
        }
    }

    public string InstanceUID
    {
        get
        {
            return this.GetAttributeByKeyword(Keyword.SOPInstanceUID).String;
        }
        set
        {
            this.SetString(Keyword.SOPInstanceUID, value);
        }
    }

    public string SOPClass
    {
        get
        {
            // A data set carrying the root directory offset is reported as a media storage
            // directory, whatever SOPClassUID holds.
            if (this.GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity).Exists)
            {
                return SOPClasses.MediaStorageDirectory;
            }

            return this.GetAttributeByKeyword(Keyword.SOPClassUID).String;
        }
        set
        {
            this.SetString(Keyword.SOPClassUID, value);
        }
    }

    public void Remove(int Group, int Element)
    {
        attributes.Remove(DicomAttribute.CombineTag((ushort)Group, (ushort)Element));
    }

    public void Remove(Keyword Keyword)
    {
        // The keyword packs the group in the upper 16 bits and the element in the lower 16.
        int group = (int)Keyword >> 16;
        // Shifting left and then arithmetically right keeps the low 16 bits but sign-extends them,
        // so element 0x8000 becomes -32768; the ushort cast in Remove(int, int) turns it back into
        // 0x8000.
        int element = (int)Keyword << 16 >> 16;
        Remove(group, element);
    }

    public int Send(string Node, int Port, string CallingAE, string CalledAE)
    {
        return Send(Node, Port, CallingAE, CalledAE, null);
    }

    public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
    {
        int lastStatus = default(int);
        using (DicomAssociation dicomAssociation = new DicomAssociation())
        {
            // Offered transfer syntaxes are used only when the sequence is non-empty; otherwise
            // the context is requested for the SOP class alone.
            if (OfferedTS != null && OfferedTS.Any())
            {
                dicomAssociation.RequestedContexts.Add(SOPClass, OfferedTS);
            }
            else
            {
                dicomAssociation.RequestedContexts.Add(SOPClass);
            }

            dicomAssociation.Open(Node, Port, CallingAE, CalledAE);
            dicomAssociation.SendInstances(this);
            // The status is read inside the using block, before the association is disposed.
            lastStatus = dicomAssociation.LastStatus;
        }

        return lastStatus;
    }

    internal bool DataSetPresent
    {
        get
        {
            // In DICOM, 0x0101 (257) marks a command with no data set, so a missing attribute also
            // yields false.
            return this.GetIntOrDefault(Keyword.CommandDataSetType, 257) != 257;
        }
    }

    internal int Bytes
    {
        get
        {
            // Rounds bits up to whole bytes per sample, e.g. 12 bits gives 2.
            return (BitsAllocated + 7) / 8;
        }
    }

    internal bool ShouldBe422
    {
        get
        {
            // True for interpretations such as YBR_FULL_422.
            return EffectivePhotometricInterpretation.Contains("422");
        }
    }

    internal uint BasicExpandedFrameLengthInBits
    {
        get
        {
            // The result is in bits, not bytes.
            short columns = this.GetAttributeByKeyword(Keyword.Columns).GetFirstInt16();
            int rows = this.GetAttributeByKeyword(Keyword.Rows).GetFirstInt16();
            int planes = Planes;
            int bitsAllocated = BitsAllocated;
            return (uint)(columns * rows * planes * bitsAllocated);
        }
    }

    internal uint GetFrameLength(PixelRequest request)
    {
        // Uses the request's output size rather than the stored Columns and Rows.
        Size size = request.GetOutputSize(this);
        int planes = Planes;
        int bitsAllocated = BitsAllocated;
        return (uint)(size.Width * size.Height * planes * ((bitsAllocated + 7) / 8));
    }

    internal uint ExpandedFrameLength
    {
        get
        {
            short columns = this.GetAttributeByKeyword(Keyword.Columns).GetFirstInt16();
            int rows = this.GetAttributeByKeyword(Keyword.Rows).GetFirstInt16();
            int planes = Planes;
            int bitsAllocated = BitsAllocated;
            return (uint)(columns * rows * planes * ((bitsAllocated + 7) / 8));
        }
    }

    internal uint NativeFrameLength
    {
        get
        {
            if (ShouldBe422)
            {
                // 4:2:2 stores two samples per pixel instead of three, e.g. a 2x2, 3-plane, 8-bit
                // frame is 12 bytes expanded and 8 bytes native.
                return ExpandedFrameLength * 2 / 3;
            }

            return ExpandedFrameLength;
        }
    }

    internal int FrameCount
    {
        get
        {
            int result = 0;
            try
            {
                // A positive cache is reused, while zero or less triggers a fresh read; a missing
                // attribute gives 1 and values below 1 are clamped to 1.
                if (FrameCountCache <= 0)
                {
                    DicomAttribute dicomAttribute = this.GetAttributeByKeyword(Keyword.NumberOfFrames);
                    if (dicomAttribute.ExistsWithValue)
                    {
                        FrameCountCache = Math.Max(1, int.Parse(dicomAttribute.String));
                    }
                    else
                    {
                        FrameCountCache = 1;
                    }
                }

                result = FrameCountCache;
            }
            catch
            {
                // A parse failure returns 1 and leaves the cache unchanged, so the next call
                // parses again.
                result = 1;
            }

            return result;
        }
        set
        {
            // Single-frame data sets never gain NumberOfFrames, but going from several frames down
            // to 1 still writes "1".
            if (value > 1 || FrameCountCache > 1)
            {
                this.SetString(Keyword.NumberOfFrames, value.ToString());
            }

            FrameCountCache = value;
        }
    }

    internal int BitsAllocated
    {
        get
        {
            // The attribute is read directly instead of through the BitsStored property, which
            // itself defaults to BitsAllocated; BitsStored 12 gives 16, and a missing value gives
            // 8.
            int defaultBitsAllocated = (GetIntOrDefault(Keyword.BitsStored, 8) + 7) / 8 * 8;
            int bitsAllocated = this.GetIntOrDefault(Keyword.BitsAllocated, defaultBitsAllocated);
            // A stored setting above zero forces 24 bits down to 8 and logs a warning.
            if (bitsAllocated == 24 && DicomGlobal.GetRegWord("Treat24BitsAs8", 0) > 0)
            {
                DicomLogger.LogMessage(null, LogLevel.WARNING, "Treating 24 bit bpp as 8");
                bitsAllocated = 8;
            }

            return bitsAllocated;
        }
    }

    internal int BitsStored
    {
        get
        {
            return this.GetIntOrDefault(Keyword.BitsStored, BitsAllocated);
        }
    }

    internal int HighBit
    {
        get
        {
            // Defaults to the top bit of the allocated width, e.g. 15 for 16 bits.
            return this.GetIntOrDefault(Keyword.HighBit, BitsAllocated - 1);
        }
    }
}
