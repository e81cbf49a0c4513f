using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// The data dictionary (generated from dcmtk's dicom.dic) and the value rules that reading and
/// writing rest on: padding, multi-valued strings, binary VRs, byte order and deflate, checked
/// against dcmtk's dump2dcm and dcmdump.
/// </summary>
public class DictionaryAndStreamTests
{
    [Theory]
    [InlineData(0x0010, 0x0010, "PN", "1", "PatientName")]
    [InlineData(0x0008, 0x0008, "CS", "2-n", "ImageType")]
    [InlineData(0x6002, 0x0010, "US", "1", "OverlayRows")] // repeating group, stored at 6000
    [InlineData(0x0029, 0x0010, "LO", "1", "Private Creator")] // no entry: a private creator slot
    public void Dictionary_GivesVrVmAndDescription(int group, int element, string vr, string vm, string description)
    {
        Assert.Equal(vr, CDataDict.FindVR((ushort)group, (ushort)element, null).ToString());
        Assert.Equal(vm, CDataDict.FindVM((ushort)group, (ushort)element, null));
        Assert.Equal(description, CDataDict.FindDescription((ushort)group, (ushort)element, null));
    }

    [Fact]
    public void EitherVrs_AreWrittenAsTheDataSetResolvesThem()
    {
        var ds = new DicomDataSet();
        ds.Add(Keyword.PixelRepresentation, 1);
        ds.Add(Keyword.SmallestImagePixelValue, -5); // US or SS: SS when pixels are signed
        ds.Add(0x6000, 0x3000, new byte[] { 1, 2, 3, 4 }); // OB or OW: OW outside the pixel data
        string file = Path.Combine(Directory.CreateTempSubdirectory("coreB").FullName, "either.dcm");
        using (var stream = File.Create(file))
            ds.WriteToStreamInternal(stream, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);

        string dump = DataSetLines(file);
        Assert.Contains("(0028,0106) SS -5", dump);
        Assert.Contains("(6000,3000) OW 0201\\0403", dump);
    }

    [Fact]
    public void DateText_IsFormattedOnlyForDateVrs()
    {
        Assert.Equal("20240131", DicomMediaUtilities.FormatValue(new DateTime(2024, 1, 31), CVRType.DA));
        // Text that parses as a date keeps its own text under another VR.
        Assert.Equal("2024-01-31", DicomMediaUtilities.FormatValue("2024-01-31", CVRType.LO));
        Assert.Equal("2024-01-31", Utils.Object2DicomDate("2024-01-31", CVRType.LO));
    }

    // Odd-length text and UID (padded), a multi-valued string, US values and 16-bit pixels.
    const string Dump = @"(0008,0008) CS [ORIGINAL\PRIMARY]
(0008,0018) UI [1.2.3]
(0010,0020) LO [ODD]
(0018,1310) US 0\256\256\0
(0028,0002) US 1
(0028,0010) US 1
(0028,0011) US 2
(0028,0100) US 16
(0028,0106) US 7
(7fe0,0010) OW 0001\0203
";

    static string DataSetLines(string file) =>
        DataSetTests.Run("dcmdump", file).Split("# Dicom-Data-Set")[1].Split('\n', 3)[2];

    [Theory]
    [InlineData("--write-xfer-big", TransferSyntaxes.ExplicitVRBigEndian)]
    [InlineData("--write-xfer-deflated", TransferSyntaxes.DeflatedExplicitVRLittleEndian)]
    [InlineData("--write-xfer-implicit", TransferSyntaxes.ImplicitVRLittleEndian)]
    public void ReadAndWrite_BigEndianDeflatedImplicit_MatchDcmtk(string xferOption, string syntax)
    {
        string dcmtkFile = DataSetTests.MakeFile(xferOption, Dump);

        var read = new DicomDataSet();
        read.ReadInternal(new MemoryStream(File.ReadAllBytes(dcmtkFile)), null);
        Assert.Equal("ODD", read[Keyword.PatientID].String);
        Assert.Equal("1.2.3", read[Keyword.SOPInstanceUID].String);
        Assert.Equal(2, read[Keyword.ImageType].VM);
        Assert.Equal(7, Convert.ToInt32(read[Keyword.SmallestImagePixelValue].Value));
        Assert.Equal(new ushort[] { 0x0001, 0x0203 }, ((Array)read[Keyword.PixelData].Value).Cast<ushort>());

        var built = new DicomDataSet();
        built.Add(Keyword.ImageType, @"ORIGINAL\PRIMARY");
        built.Add(Keyword.SOPInstanceUID, "1.2.3");
        built.Add(Keyword.PatientID, "ODD");
        built.Add(Keyword.AcquisitionMatrix, new ushort[] { 0, 256, 256, 0 });
        built.Add(Keyword.SamplesPerPixel, 1);
        built.Add(Keyword.Rows, 1);
        built.Add(Keyword.Columns, 2);
        built.Add(Keyword.BitsAllocated, 16);
        built.Add(Keyword.SmallestImagePixelValue, 7);
        built.Add(Keyword.PixelData, new ushort[] { 0x0001, 0x0203 });
        string written = Path.Combine(Path.GetDirectoryName(dcmtkFile), "ours.dcm");
        using (var stream = File.Create(written))
            built.WriteToStreamInternal(stream, true, syntax, null, null, null);

        Assert.Equal(DataSetLines(dcmtkFile), DataSetLines(written));
    }

    [Fact]
    public void DeflateLayerStream_ReadsAndWritesAtTheGivenOffset_AndCountsAShortRead()
    {
        var source = new StreamPixelData(new MemoryStream(new byte[] { 1, 2, 3, 4, 5 }), false, ProcessPhase.Unset, false);
        byte[] buffer = { 9, 9, 9, 9, 9, 9, 9, 9, 9, 9 };
        Assert.Equal(5, new TranscodingStream(source, ProcessPhase.Unset).Read(buffer, 3, 7));
        Assert.Equal(new byte[] { 9, 9, 9, 1, 2, 3, 4, 5, 9, 9 }, buffer);

        var output = new MemoryStream();
        var target = new StreamPixelData(output, false, ProcessPhase.Pending, false);
        var writer = new TranscodingStream(target, ProcessPhase.Pending);
        writer.Write(new byte[] { 1, 2, 3, 4, 5 }, 2, 3);
        writer.Flush();
        Assert.Equal(new byte[] { 3, 4, 5 }, output.ToArray());
    }
}
