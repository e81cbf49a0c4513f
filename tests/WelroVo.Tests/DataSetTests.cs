/*
 * Tests the core data model: adding and reading attributes by keyword, by tag and by name, deep
 * removal of private attributes, min and max over signed stored bits, and reading and writing Part
 * 10 files checked against dcmtk's dump2dcm and dcmdump. It also holds helpers the other test
 * classes call. Run starts a dcmtk tool and fails the test on a non-zero exit code. MakeFile turns
 * a dump into a file in a new temporary directory, and DcmDumpValues turns dcmdump output into a
 * map from tag to text. Reads go through ReadInternal and writes through WriteToStreamInternal;
 * the public Read and Write are only checked for the error codes they throw first.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.UIDs;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// The core data model: a data set built in memory, Read and Write of DICOM files (behind their
/// licence checks), checked against files made and read by dcmtk's dump2dcm and dcmdump.
/// </summary>
public class DataSetTests
{
    // A dcmtk dump: a sequence with one item and 2x2 16-bit pixels.
    const string Dump = @"(0008,0016) UI =SecondaryCaptureImageStorage
(0008,0018) UI [1.2.3.4.5.6]
(0008,0020) DA [20240131]
(0008,1140) SQ (Sequence with undefined length #=1)
  (fffe,e000) na (Item with undefined length #=1)
    (0008,1155) UI [1.2.3.4.5.7]
  (fffe,e00d) na (ItemDelimitationItem)
(fffe,e0dd) na (SequenceDelimitationItem)
(0010,0010) PN [Doe^John]
(0010,0020) LO [PID-42]
(0018,0050) DS [2.5]
(0020,000d) UI [1.2.3.4]
(0028,0002) US 1
(0028,0004) CS [MONOCHROME2]
(0028,0010) US 2
(0028,0011) US 2
(0028,0100) US 16
(0028,0101) US 16
(0028,0102) US 15
(0028,0103) US 0
(7fe0,0010) OW 0001\0203\fffe\1234
";

    /// <summary>
    /// Starts a tool found on the path, returns its standard output followed by its standard error,
    /// and fails the test with that text if the exit code is not 0.
    /// </summary>
    internal static string Run(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument as one item, so paths that contain spaces need no
        // quoting.
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + ": " + output);
        return output;
    }

    /// <summary>A file written by dump2dcm from the dump above, in the given syntax option.</summary>
    internal static string MakeFile(string xferOption, string dump = Dump)
    {
        // A fresh directory per call keeps parallel tests from overwriting each other's files.
        string dir = Directory.CreateTempSubdirectory("coreA").FullName;
        File.WriteAllText(Path.Combine(dir, "in.dump"), dump);
        string file = Path.Combine(dir, "out.dcm");
        Run("dump2dcm", "--write-file", xferOption, Path.Combine(dir, "in.dump"), file);
        return file;
    }

    /// <summary>The text values dcmdump shows for the top-level attributes, by "gggg,eeee".</summary>
    internal static Dictionary<string, string> DcmDumpValues(string file)
    {
        var values = new Dictionary<string, string>();
        // The regex only matches lines that start at column 0 with a bracketed value, so nested
        // items, which dcmdump indents, and unbracketed numbers such as US values are skipped;
        // "(0010,0010) PN [Doe^John]" maps "0010,0010" to "Doe^John".
        foreach (Match m in Regex.Matches(Run("dcmdump", "-Un", file), @"^\((\w{4},\w{4})\) \w\w \[([^\]]*)\]", RegexOptions.Multiline))
            values[m.Groups[1].Value] = m.Groups[2].Value;
        return values;
    }

    static DicomDataSet ReadBehindCheck(string file)
    {
        // Pixel data is read from the stream when asked for, so the stream stays open.
        var ds = new DicomDataSet();
        // No read behaviours are passed.
        ds.ReadInternal(new MemoryStream(File.ReadAllBytes(file)), null);
        return ds;
    }

    [Fact]
    public void InMemory_GetAndSetByKeywordAndTag_WithSequenceAndDictionary()
    {
        var ds = new DicomDataSet();
        ds.Add(Keyword.PatientID, "PID-42");
        // Added by group and element instead of by keyword; the next lines read it back the other
        // way round.
        ds.Add(0x0020, 0x000D, "1.2.3.4");
        ds.Add(Keyword.Rows, 512);
        ds.Add(Keyword.StudyDate, "20240131");
        ds.Add(Keyword.ReferencedImageSequence, new DicomDataSetCollection { new DicomDataSet { { Keyword.ReferencedSOPInstanceUID, "1.2.3.4.5" } } });

        Assert.Equal("PID-42", ds[0x0010, 0x0020].String);
        Assert.Equal("1.2.3.4", ds[Keyword.StudyInstanceUID].String);
        // Convert is used because the boxed type of a US value is not pinned down here.
        Assert.Equal(512, Convert.ToInt32(ds[Keyword.Rows].Value));
        // Look-up by the keyword spelled as a string.
        Assert.Equal("20240131", ds["StudyDate"].String);
        var items = Assert.IsType<DicomDataSetCollection>(ds[Keyword.ReferencedImageSequence].Value);
        Assert.Equal("1.2.3.4.5", items[0][Keyword.ReferencedSOPInstanceUID].String);
        // attr[i] is the i-th value (1-based) for FD as for the other binary VRs.
        ds.Add(Keyword.DiffusionGradientOrientation, new double[] { 0.5, -1.25, 2 });
        // Index 2 is the second value, -1.25.
        Assert.Equal(-1.25, ds[Keyword.DiffusionGradientOrientation][2]);

        // VR and description come from the dictionary built from dcmtk's dicom.dic.
        Assert.Equal("US", ds[Keyword.Rows].VR);
        Assert.Equal("DA", ds[Keyword.StudyDate].VR);
        Assert.Equal("PatientID", ds[Keyword.PatientID].Description);

        // An element added to the dictionary is found by a later lookup.
        DicomGlobal.AddDictionaryElement(0x0011, 0x1010, "LO", "1", "Test Element");
        ds.Add(0x0011, 0x1010, "value");
        Assert.Equal("LO", ds[0x0011, 0x1010].VR);
        Assert.Equal("Test Element", ds[0x0011, 0x1010].Description);
    }

    [Fact]
    public void RemovePrivateAttributes_Deep_RemovesPrivateSequences_AndCleansPublicItems()
    {
        var item = new DicomDataSet { { Keyword.ReferencedSOPInstanceUID, "1.2.3" } };
        // A private creator inside a public sequence item, which the deep removal must reach.
        item.Add(0x0029, 0x0010, "LO", "CREATOR");
        var ds = new DicomDataSet { { Keyword.PatientID, "PID-1" }, { Keyword.ReferencedImageSequence, new DicomDataSetCollection { item } } };
        ds.Add(0x0029, 0x0010, "LO", "CREATOR");
        // A private sequence whose items must be removed along with it.
        ds.Add(0x0029, 0x1010, "SQ", new DicomDataSetCollection { new DicomDataSet { { Keyword.PatientName, "Doe^Jane" } } });

        ds.RemovePrivateAttributes(true);

        // The attributes are sorted by keyword code so the check does not depend on storage order.
        Assert.Equal(new[] { Keyword.ReferencedImageSequence, Keyword.PatientID }, ds.Select(a => a.KeywordCode).OrderBy(k => (uint)k));
        Assert.Equal(new[] { Keyword.ReferencedSOPInstanceUID }, item.Select(a => a.KeywordCode));
    }

    [Fact]
    public void GetMinAndMax_ReadsSignedStoredBits_TakesCentiles_AndRescales()
    {
        var ds = new DicomDataSet
        {
            { Keyword.Rows, 2 }, { Keyword.Columns, 3 }, { Keyword.BitsAllocated, 16 }, { Keyword.BitsStored, 12 }, { Keyword.HighBit, 11 },
            { Keyword.PixelRepresentation, 1 }, { Keyword.SamplesPerPixel, 1 }, { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            // 12-bit two's complement: 0x800 is -2048, 0xFFF is -1.
            { Keyword.PixelData, new ushort[] { 0x0800, 0x0FFF, 0x0005, 0x0006, 0x0007, 0x07FF } },
        };
        ds.GetMinAndMax(out float min, out float max, 0, false, false);
        // The full signed 12-bit range: 0x800 gives -2048 and 0x7FF gives 2047.
        Assert.Equal((-2048f, 2047f), (min, max));
        // 20% of six samples drops one at each end.
        ds.GetMinAndMax(out min, out max, 20, false, false);
        // Sorted, the samples are -2048, -1, 5, 6, 7, 2047; dropping one at each end leaves -1 to
        // 7.
        Assert.Equal((-1f, 7f), (min, max));
        ds.Add(Keyword.RescaleSlope, "2");
        ds.Add(Keyword.RescaleIntercept, "-10");
        // With rescaling on, -1*2-10 = -12 and 7*2-10 = 4.
        ds.GetMinAndMax(out min, out max, 20, false, true);
        Assert.Equal((-12f, 4f), (min, max));
    }

    [Theory]
    [InlineData("--write-xfer-little", TransferSyntaxes.ExplicitVRLittleEndian)]
    [InlineData("--write-xfer-implicit", TransferSyntaxes.ImplicitVRLittleEndian)]
    public void Read_DcmtkFile_GivesTheValuesDcmdumpShows(string xferOption, string syntax)
    {
        string file = MakeFile(xferOption);
        var ds = ReadBehindCheck(file);

        Assert.Equal(syntax, ds.OriginalTS);
        var expected = DcmDumpValues(file);
        foreach (var tag in new[] { "0008,0018", "0008,0020", "0010,0010", "0010,0020", "0018,0050", "0020,000d", "0028,0004" })
        {
            var parts = tag.Split(',');
            // The hex group and element of each tag are parsed to find the same attribute.
            Assert.Equal(expected[tag], ds[Convert.ToInt32(parts[0], 16), Convert.ToInt32(parts[1], 16)].String);
        }
        Assert.Equal(2, Convert.ToInt32(ds[Keyword.Rows].Value));
        var items = Assert.IsType<DicomDataSetCollection>(ds[Keyword.ReferencedImageSequence].Value);
        Assert.Equal("1.2.3.4.5.7", items[0][Keyword.ReferencedSOPInstanceUID].String);
        // RawPixels holds one array per frame; this file has one frame.
        Assert.Equal(new ushort[] { 0x0001, 0x0203, 0xfffe, 0x1234 }, Assert.Single((Array[])ds.RawPixels));

        // The public Read stops at the licence check.
        Assert.Equal(599, Assert.Throws<DicomException>(() => new DicomDataSet().Read(file)).Code);
    }

    [Fact]
    public void Read_RawDataSetAfterDicmMarkerOnly_KeepsItsStart()
    {
        // The 150-character comment makes a value much longer than the short ones around it.
        var ds = new DicomDataSet { { Keyword.SOPInstanceUID, "1.2.3.4.5.6" }, { Keyword.PatientName, "Doe^Jane" }, { Keyword.PatientComments, new string('c', 150) } };
        var raw = new MemoryStream();
        // Only the four DICM bytes come before the data set, with no 128-byte preamble.
        raw.Write("DICM"u8);
        ds.WriteToStreamInternal(raw, false, TransferSyntaxes.ImplicitVRLittleEndian, null, null, null);
        // The stream is rewound, since writing left it at the end.
        raw.Position = 0;
        var back = new DicomDataSet();
        back.ReadInternal(raw, null);
        Assert.Equal("1.2.3.4.5.6", back[Keyword.SOPInstanceUID].String);
        Assert.Equal("Doe^Jane", back[Keyword.PatientName].String);
    }

    [Fact]
    public void Add_StreamValue_TakesTheWholeStream()
    {
        // The stream is left positioned at its end after the write, yet all four bytes are still
        // expected as the value.
        var value = new MemoryStream();
        value.Write(new byte[] { 1, 2, 3, 4 });
        var ds = new DicomDataSet { { Keyword.ICCProfile, value } };
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, (byte[])ds[Keyword.ICCProfile].Value);
    }

    [Fact]
    public void Read_TruncatedFile_GivesTheReadersError()
    {
        byte[] whole = File.ReadAllBytes(MakeFile("--write-xfer-little"));
        // Cut inside the pixel data value.
        var cut = new MemoryStream(whole, 0, whole.Length - 5);
        var ex = Assert.Throws<DicomException>(() => new DicomDataSet().ReadInternal(cut, null));
        // 58: the stream ended inside a value.
        Assert.Equal(58, ex.Code);
    }

    [Theory]
    [InlineData(TransferSyntaxes.ExplicitVRLittleEndian, "Little Endian Explicit")]
    [InlineData(TransferSyntaxes.ImplicitVRLittleEndian, "Little Endian Implicit")]
    public void Write_Part10_IsReadBackByDcmdump(string syntax, string dcmdumpName)
    {
        var ds = new DicomDataSet();
        ds.Add(Keyword.SOPClassUID, (string)SOPClasses.SecondaryCapture);
        ds.Add(Keyword.SOPInstanceUID, "1.2.3.4.5.6");
        ds.Add(Keyword.PatientName, "Doe^Jane");
        ds.Add(Keyword.PatientID, "PID-7");
        ds.Add(Keyword.StudyDate, "20240131");
        ds.Add(Keyword.ReferencedImageSequence, new DicomDataSetCollection { new DicomDataSet { { Keyword.ReferencedSOPInstanceUID, "1.2.3.4.5.8" } } });
        ds.Add(Keyword.Rows, 2);
        ds.Add(Keyword.Columns, 2);
        ds.Add(Keyword.BitsAllocated, 16);
        ds.Add(Keyword.BitsStored, 16);
        ds.Add(Keyword.HighBit, 15);
        ds.Add(Keyword.SamplesPerPixel, 1);
        ds.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
        ds.Add(Keyword.PixelData, new ushort[] { 0x0001, 0x0203, 0xfffe, 0x1234 });
        // With 16 bits allocated only native Pixel Data is OW; other OB attributes stay OB.
        ds.Add(Keyword.ICCProfile, new byte[] { 1, 2, 3, 4 });

        string file = Path.Combine(Directory.CreateTempSubdirectory("coreA").FullName, "w.dcm");
        using (var stream = File.Create(file))
            ds.WriteToStreamInternal(stream, true, syntax, null, null, null);

        string dump = Run("dcmdump", file);
        // dcmdump reports the syntax it detected by name, which confirms the file meta group.
        Assert.Contains("# Used TransferSyntax: " + dcmdumpName, dump);
        var values = DcmDumpValues(file);
        Assert.Equal("Doe^Jane", values["0010,0010"]);
        Assert.Equal("PID-7", values["0010,0020"]);
        Assert.Equal("20240131", values["0008,0020"]);
        Assert.Equal(syntax, values["0002,0010"]);
        Assert.Contains("(0008,1155) UI [1.2.3.4.5.8]", dump);
        // dcmdump shows OW words as hex separated by backslashes, so this checks both the VR and
        // the byte order.
        Assert.Contains("(7fe0,0010) OW 0001\\0203\\fffe\\1234", dump);
        Assert.Contains("(0028,2000) OB 01\\02\\03\\04", dump);
        Assert.Equal("OB", ds[Keyword.ICCProfile].VR);
        // Pixel Data with no VR of its own: OW in a native syntax, OB in an encapsulated one at 16 bits too.
        Assert.Equal("OW", DicomAttribute.InferPixelVR(ds, syntax).ToString());
        // The same 16-bit data set gets OB once the syntax is encapsulated.
        Assert.Equal("OB", DicomAttribute.InferPixelVR(ds, TransferSyntaxes.RLELossless).ToString());

        // The public Write checks the syntax first (529 for one that is no UID), then the licence (599).
        Assert.Equal(529, Assert.Throws<DicomException>(() => ds.Write(new MemoryStream(), "1..2")).Code);
        Assert.Equal(599, Assert.Throws<DicomException>(() => ds.Write(new MemoryStream(), syntax)).Code);
    }
}
