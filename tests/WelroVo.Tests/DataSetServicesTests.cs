/*
 * Exercises services that work on a whole data set: validation and its options, character-set
 * decoding and conversion, building a DICOMDIR record tree that is compared with dcmtk's dcmmkdir,
 * moving overlay bits out of pixel data, and merging bulk data fetched through a callback. Most
 * tests add values with ValidationOptions.None and switch to ValidationOptions.All only before the
 * check under test. Several tests run dcmtk tools through DataSetTests.Run, so those tools have to
 * be on the path. One test changes the global DicomGlobal.ValidDateMin and puts it back in a
 * finally block, because other tests see the same setting.
 */
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using WelroVo.Enums;
using WelroVo.UIDs;
using WelroVo.Validation;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// Data-set services: validation, character sets, DICOMDIR records, overlay simplification and
/// the bulk-data merge.
/// </summary>
public class DataSetServicesTests
{
    [Fact]
    public void ValidateAll_NamesEachBadAttribute_AndOptionsSwitchRulesOff()
    {
        // The attributes are added with validation off, and the rules are applied later when
        // ValidateAll runs under ValidationOptions.All.
        var ds = new DicomDataSet { ValidationOptions = ValidationOptions.None };
        // Month 13 cannot be a valid date.
        ds.Add(Keyword.StudyDate, "20241345");
        // A UID component containing a letter.
        ds.Add(Keyword.StudyInstanceUID, "1.2.a");
        // 80 characters, more than a PatientID may hold, so this is the value the length-only
        // check still catches.
        ds.Add(Keyword.PatientID, new string('x', 80));
        // The backslash is the DICOM value separator, so this gives two person names where one is
        // expected.
        ds.Add(Keyword.PatientName, "A^B\\C^D");
        // A well-formed UID that must not appear among the errors.
        ds.Add(Keyword.SeriesInstanceUID, "1.2.3");

        ds.ValidationOptions = ValidationOptions.All;
        var errors = ds.ValidateAll();
        // A set is used because one attribute can produce more than one error.
        var named = errors.Select(e => e.Attribute.KeywordCode).ToHashSet();
        Assert.Contains(Keyword.StudyDate, named);
        Assert.Contains(Keyword.StudyInstanceUID, named);
        Assert.Contains(Keyword.PatientID, named);
        Assert.Contains(Keyword.PatientName, named);
        Assert.DoesNotContain(Keyword.SeriesInstanceUID, named);

        // Without the detailed rules only the length check is left.
        ds.ValidationOptions = new ValidationOptions { DataLength = true };
        // Distinct is needed for the same reason: PatientID could be reported more than once, yet
        // it is the only attribute the length rule flags.
        Assert.Equal(new[] { Keyword.PatientID }, ds.ValidateAll().Select(e => e.Attribute.KeywordCode).Distinct());

        // Validate throws the first error.
        ds.ValidationOptions = ValidationOptions.All;
        Assert.Throws<ValidationException>(() => ds.Validate());

        // An error in a nested item names its path from the outermost sequence to the attribute.
        var inner = new DicomDataSet { ValidationOptions = ValidationOptions.None };
        inner.Add(Keyword.ReferencedSOPInstanceUID, "1.2.a");
        var outer = new DicomDataSet { { Keyword.ReferencedImageSequence, new DicomDataSetCollection { inner } } };
        // The empty first item moves outer to item 2 of ReferencedSeriesSequence, so the path
        // shows that item numbers count from 1.
        ds = new DicomDataSet { { Keyword.ReferencedSeriesSequence, new DicomDataSetCollection { new DicomDataSet(), outer } } };
        ds.ValidationOptions = ValidationOptions.All;
        var error = Assert.Single(ds.ValidateAll());
        // Each path step pairs a sequence with the 1-based item the error sits in; the last step
        // is the bad attribute itself, with index 0.
        Assert.Equal(new[] { (Keyword.ReferencedSeriesSequence, 2), (Keyword.ReferencedImageSequence, 1), (Keyword.ReferencedSOPInstanceUID, 0) },
            error.Path.Select(l => (l.Attribute.KeywordCode, l.Index)));
    }

    [Fact]
    public void ValidateAll_DateTimeWithNegativeOffset_IsCheckedAsOneValue()
    {
        var ds = new DicomDataSet { ValidationOptions = ValidationOptions.None };
        // A valid date-time followed by a -0500 UTC offset.
        ds.Add(Keyword.AcquisitionDateTime, "20240131120000-0500");
        // The same shape, but dated 1800.
        ds.Add(Keyword.FrameReferenceDateTime, "18000131120000-0500");
        ds.ValidationOptions = ValidationOptions.All;
        var min = DicomGlobal.ValidDateMin;
        // A floor of 1900 makes only the 1800 value fail; the old value is saved first so that
        // finally can restore it.
        DicomGlobal.ValidDateMin = new DateTime(1900, 1, 1);
        try
        {
            // Only the date before the minimum is flagged, not the offset read as a year 500.
            Assert.Equal(new[] { Keyword.FrameReferenceDateTime }, ds.ValidateAll().Select(e => e.Attribute.KeywordCode));
        }
        finally
        {
            DicomGlobal.ValidDateMin = min;
        }
    }

    [Theory]
    [InlineData("ISO_IR 100", "Müller^Jürgen")]
    [InlineData("ISO_IR 192", "Müller^Jürgen")]
    [InlineData("\\ISO 2022 IR 87", "Yamada^Tarou=山田^太郎")]
    public void ChangeCharacterSet_KeepsTheText(string characterSet, string name)
    {
        var ds = new DicomDataSet { { Keyword.SpecificCharacterSet, characterSet }, { Keyword.PatientName, name } };
        // The name reads back correctly in the starting character set before any conversion.
        Assert.Equal(name, ds[Keyword.PatientName].String);

        // ISO_IR 192 is UTF-8, so the value must be re-encoded and the SpecificCharacterSet
        // updated to match.
        ds.ChangeCharacterSet("ISO_IR 192");

        Assert.Equal("ISO_IR 192", ds[Keyword.SpecificCharacterSet].String);
        Assert.Equal(name, ds[Keyword.PatientName].String);
        // Only the UTF-8 length is compared, because the stored value may carry a padding byte to
        // reach even length.
        Assert.Equal(Encoding.UTF8.GetBytes(name), ((byte[])ds[Keyword.PatientName].RawData).Take(Encoding.UTF8.GetByteCount(name)));
    }

    [Theory]
    [InlineData("ISO 2022 IR 6\\ISO 2022 IR 149", "\u001b$)C", 949, "홍길동")]
    [InlineData("ISO 2022 IR 6\\ISO 2022 IR 58", "\u001b$)A", 936, "张^小东")]
    public void DecodeBytes_G1EscapeAfterDefaultRepertoire_GivesTheText(string characterSet, string escape, int codePage, string name)
    {
        var ds = new DicomDataSet { { Keyword.SpecificCharacterSet, characterSet } };
        // The value is the escape sequence in ASCII, followed by the name encoded in the code page
        // for that set.
        byte[] value = Encoding.ASCII.GetBytes(escape).Concat(Encoding.GetEncoding(codePage).GetBytes(name)).ToArray();
        Assert.Equal(name, CharacterSetCodec.DecodeBytes(ds, CVRType.PN, value));
    }

    [Fact]
    public void Read_DecodesTextByTheFilesCharacterSet()
    {
        string dir = Directory.CreateTempSubdirectory("coreA").FullName;
        // Written in Latin-1 so the bytes in the dump are the ones ISO_IR 100 declares.
        File.WriteAllText(Path.Combine(dir, "in.dump"), "(0008,0005) CS [ISO_IR 100]\n(0010,0010) PN [Müller^Jürgen]\n", Encoding.Latin1);
        string file = Path.Combine(dir, "out.dcm");
        // dump2dcm builds a real file from the dump text, so decoding is checked on bytes produced
        // by another tool.
        DataSetTests.Run("dump2dcm", "--write-file", Path.Combine(dir, "in.dump"), file);

        var ds = new DicomDataSet();
        using (var stream = File.OpenRead(file))
            ds.ReadInternal(stream, null);
        Assert.Equal("Müller^Jürgen", ds[Keyword.PatientName].String);
    }

    /// <summary>
    /// Builds a minimal secondary capture instance with patient, study and series attributes;
    /// number varies the study-level text so the two studies differ.
    /// </summary>
    static DicomDataSet Instance(string patient, string study, string series, string instance, int number)
    {
        return new DicomDataSet
        {
            { Keyword.SOPClassUID, (string)SOPClasses.SecondaryCapture },
            { Keyword.SOPInstanceUID, instance },
            { Keyword.PatientID, patient },
            { Keyword.PatientName, "Doe^" + patient },
            { Keyword.StudyInstanceUID, study },
            { Keyword.StudyDate, "20240131" },
            { Keyword.StudyTime, "120000" },
            { Keyword.StudyID, "S" + number },
            { Keyword.AccessionNumber, "A" + number },
            { Keyword.StudyDescription, "Study " + number },
            { Keyword.SeriesInstanceUID, series },
            { Keyword.Modality, "OT" },
            { Keyword.SeriesNumber, "1" },
            { Keyword.InstanceNumber, "1" },
            { Keyword.ConversionType, "WSD" },
        };
    }

    /// <summary>
    /// Returns the Directory Record Type values (0004,1430) in the order dcmdump prints them, with
    /// padding trimmed; for example "[PATIENT ]" becomes "PATIENT".
    /// </summary>
    static string[] RecordTypes(string file) =>
        Regex.Matches(DataSetTests.Run("dcmdump", file), @"\(0004,1430\) CS \[([^\]]*)\]").Select(m => m.Groups[1].Value.Trim()).ToArray();

    [Fact]
    public void AddToDirectory_BuildsTheRecordTree_AsDcmtkDoes_AndReadsBack()
    {
        string dir = Directory.CreateTempSubdirectory("coreA").FullName;
        var images = new[]
        {
            Instance("P1", "1.2.3.1", "1.2.3.1.1", "1.2.3.1.1.1", 1),
            Instance("P1", "1.2.3.2", "1.2.3.2.1", "1.2.3.2.1.1", 2),
        };
        var directory = new DicomDataSet();
        // Each instance is written as IM1, IM2, and so on, and added to the directory under that
        // same file ID, so the records point at real files.
        for (int i = 0; i < images.Length; i++)
        {
            using (var stream = File.Create(Path.Combine(dir, "IM" + (i + 1))))
                images[i].WriteToStreamInternal(stream, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
            directory.AddToDirectory(images[i], "IM" + (i + 1), TransferSyntaxes.ExplicitVRLittleEndian);
        }
        string ours = Path.Combine(dir, "OURS");
        using (var stream = File.Create(ours))
            directory.WriteToStreamInternal(stream, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);

        // A DICOMDIR is Explicit VR Little Endian only (519, checked before the licence).
        Assert.Equal(519, Assert.Throws<DicomException>(() => directory.Write(new MemoryStream(), TransferSyntaxes.ImplicitVRLittleEndian)).Code);

        // One patient with two studies, each holding one series and one image, listed depth first.
        string[] expected = { "PATIENT", "STUDY", "SERIES", "IMAGE", "STUDY", "SERIES", "IMAGE" };
        Assert.Equal(expected, RecordTypes(ours));
        // dcmtk's own directory of the same two files has the same records in the same order.
        DataSetTests.Run("dcmmkdir", "--input-directory", dir, "--output-file", Path.Combine(dir, "DICOMDIR"), "IM1", "IM2");
        Assert.Equal(expected, RecordTypes(Path.Combine(dir, "DICOMDIR")));

        // The records are linked back into a tree by their offsets when read.
        var back = new DicomDataSet();
        using (var stream = File.OpenRead(ours))
            back.ReadInternal(stream, null);
        // The root offset is the byte position of the first record item in the file.
        byte[] bytes = File.ReadAllBytes(ours);
        // Finds the first occurrence of the item tag FFFE,E000 in its little-endian byte form.
        int firstItem = Enumerable.Range(0, bytes.Length - 4).First(i => bytes[i] == 0xFE && bytes[i + 1] == 0xFF && bytes[i + 2] == 0x00 && bytes[i + 3] == 0xE0);
        Assert.Equal((uint)firstItem, back[Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity].GetFirstUInt32());
        // Children holds only the top-level records; lower levels hang off each record's own
        // Children.
        var patient = Assert.Single(back.Children);
        Assert.Equal("P1", patient[Keyword.PatientID].String);
        Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, patient.Children.Select(s => s[Keyword.StudyInstanceUID].String));
        // The path is patient, second study, its series, its image; that image must reference IM2.
        Assert.Equal("IM2", patient.Children[1].Children[0].Children[0][Keyword.ReferencedFileID].String);
    }

    [Fact]
    public void SimplifyOverlays_MovesAnOverlayFromTheHighBitsToItsOwnPlane()
    {
        // A 2x2 image with 12 stored bits, plus a group 6000 overlay marked as stored in bit 12 of
        // each 16-bit pixel.
        var ds = new DicomDataSet
        {
            { Keyword.Rows, 2 }, { Keyword.Columns, 2 }, { Keyword.BitsAllocated, 16 }, { Keyword.BitsStored, 12 }, { Keyword.HighBit, 11 },
            { Keyword.PixelRepresentation, 0 }, { Keyword.SamplesPerPixel, 1 }, { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            { Keyword.OverlayRows, 2 }, { Keyword.OverlayColumns, 2 }, { Keyword.OverlayType, "G" },
            { Keyword.OverlayBitsAllocated, 16 }, { Keyword.OverlayBitPosition, 12 },
            { Keyword.PixelData, new ushort[] { 0x1001, 0x0002, 0x1003, 0x0004 } },
        };

        ds.SimplifyOverlays();

        // Pixels 1 and 3 had bit 12 set: bits 0 and 2 of the overlay plane.
        Assert.Equal(new byte[] { 0x05, 0x00 }, ds[0x6000, 0x3000].RawData as byte[]);
        // Group 6000 elements 0100 and 0102 are Overlay Bits Allocated and Overlay Bit Position,
        // now 1 and 0 for a separate bit plane.
        Assert.Equal(1, ds[0x6000, 0x0100].GetFirstUInt16());
        Assert.Equal(0, ds[0x6000, 0x0102].GetFirstUInt16());
        // Bit 12 is cleared from the pixels, for example 0x1001 becomes 1 and 0x1003 becomes 3.
        Assert.Equal(new ushort[] { 1, 2, 3, 4 }, Assert.Single((Array[])ds.RawPixels));
    }

    [Fact]
    public void MergeBulkData_PutsFetchedValuesInPlace_AndRequireBulkDataFailsOnAMissingFrame()
    {
        // The one-byte ICC profile is a placeholder that the fetched content replaces.
        var ds = new DicomDataSet { { Keyword.PatientID, "P1" }, { Keyword.ICCProfile, new byte[] { 0 } } };
        ds[Keyword.ICCProfile].BulkDataUri = "http://localhost/bulk/icc";
        // The callback answers only the expected URI; any other URI gets null.
        ds.MergeBulkData((uri, type) => uri.ToString() == "http://localhost/bulk/icc" ? new ByteArrayContent(new byte[] { 1, 2, 3, 4 }) : null, true);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, ds[Keyword.ICCProfile].ByteArrayData);
        // A merged attribute no longer carries its URI.
        Assert.Null(ds[Keyword.ICCProfile].BulkDataUri);
        ds[Keyword.ICCProfile].BulkDataUri = "http://localhost/bulk/gone";
        // When the callback returns null for a URI that is still pending, DicomException code
        // 0x2CA is thrown.
        Assert.Equal(0x2CA, Assert.Throws<DicomException>(() => ds.MergeBulkData((uri, type) => null, true)).Code);

        // Pixel data is declared compressed so that it is fetched frame by frame.
        var pixels = new DicomDataSet { { Keyword.Rows, 2 }, { Keyword.Columns, 2 }, { Keyword.BitsAllocated, 8 }, { Keyword.PixelData, new byte[4] } };
        pixels.SetTransferSyntax(TransferSyntaxes.JPEGBaseline);
        pixels[Keyword.PixelData].BulkDataUri = "http://localhost/bulk/pixels";
        var ex = Assert.ThrowsAny<Exception>(() => pixels.MergeBulkData((uri, type) => null, true));
        // The failure may come wrapped in an AggregateException, so it is unwrapped before the
        // code is checked.
        var dicom = Assert.IsType<DicomException>(ex is AggregateException a ? a.InnerException : ex);
        Assert.Equal(999, dicom.Code);
    }
}
