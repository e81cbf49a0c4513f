/*
 * Checks that a data set survives a write and a read through the DICOM JSON and native XML
 * encodings, and pins parts of the written text. Sample builds one data set with strings,
 * integers, a decimal string, a sequence, inline and bulk-data binary, an AT value and private OB
 * elements. Each round-trip test writes it, inspects the output with Newtonsoft.Json or LINQ to
 * XML, rewinds the same stream, reads it into a fresh DicomDataSet and checks the result with
 * AssertSame. Two more tests read hand-written input: one follows a UN element through a binary
 * write and read, and one expects an out-of-range value number to be refused.
 */
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// DICOM JSON (PS3.18 annex F) and native XML (PS3.19) through DicomDataSet.WriteJson/ReadJson
/// and WriteXml/ReadXml.
/// </summary>
public class JsonXmlTests
{
    /// <summary>
    /// Each call builds a new instance, so one test can write or change it without affecting
    /// another. The last initializer entry adds a private creator by group and element instead of
    /// by keyword.
    /// </summary>
    static DicomDataSet Sample()
    {
        var ds = new DicomDataSet
        {
            { Keyword.PatientName, "Doe^Jane" },
            { Keyword.PatientID, "ID-7" },
            { Keyword.Rows, 16 },
            { Keyword.SliceThickness, "2.5" },
            { Keyword.ReferencedImageSequence, new DicomDataSetCollection { new DicomDataSet { { Keyword.ReferencedSOPInstanceUID, "1.2.3.4" } } } },
            { Keyword.RedPaletteColorLookupTableData, new byte[] { 1, 2, 3, 4 } },
            { Keyword.ICCProfile, new byte[] { 9, 9 } },
            { Keyword.PixelSpacing, "72.123456789\\0.5" },
            { Keyword.FrameIncrementPointer, 0x00181063u },
            { 0x0029, 0x0010, "CREATOR" },
        };
        // A private OB with no dictionary entry; past 32 bytes XML writes it as InlineBinary too.
        ds.Add(0x0029, 0x1010, "OB", new byte[34]);
        // Bulk-data URIs are set on this two-byte private OB and on ICCProfile, so the bulk
        // reference path is exercised for both a private element and a dictionary element.
        ds.Add(0x0029, 0x1011, "OB", new byte[2]);
        ds[0x0029, 0x1011].BulkDataUri = "https://localhost/bulk/1/2/3/00291011";
        ds[Keyword.ICCProfile].BulkDataUri = "https://localhost/bulk/1/2/3/00282000";
        return ds;
    }

    /// <summary>
    /// Rows and SliceThickness go through Convert, so an int, a string or a double read back all
    /// pass. SliceThickness is parsed with the invariant culture, so "2.5" holds under any test
    /// culture.
    /// </summary>
    static void AssertSame(DicomDataSet back)
    {
        Assert.Equal("Doe^Jane", back[Keyword.PatientName].Value?.ToString());
        Assert.Equal("ID-7", back.PatientID);
        Assert.Equal(16, Convert.ToInt32(back[Keyword.Rows].Value));
        Assert.Equal(2.5, Convert.ToDouble(back[Keyword.SliceThickness].Value, System.Globalization.CultureInfo.InvariantCulture));
        // The sequence must come back as a DicomDataSetCollection, not just any enumerable, and
        // its first item must hold the nested UID.
        var items = Assert.IsType<DicomDataSetCollection>(back[Keyword.ReferencedImageSequence].Value);
        Assert.Equal("1.2.3.4", items[0][Keyword.ReferencedSOPInstanceUID].Value?.ToString());
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, back[Keyword.RedPaletteColorLookupTableData].ByteArrayData);
        Assert.Equal("https://localhost/bulk/1/2/3/00282000", back[Keyword.ICCProfile].BulkDataUri);
        // Indexing the AT element with 1 must yield the same uint that was stored.
        Assert.Equal(0x00181063u, back[Keyword.FrameIncrementPointer][1]);
        // These private elements have no dictionary entry, so OB here can only come from what the
        // encoding carried, in both the inline form and the bulk-data form.
        Assert.Equal("OB", back[0x0029, 0x1010].VR);
        Assert.Equal("OB", back[0x0029, 0x1011].VR);
    }

    [Fact]
    public void Json_RoundTripsInTheDicomJsonModel()
    {
        var stream = new MemoryStream();
        Sample().WriteJson(stream);

        var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        Assert.Equal("PN", (string)json["00100010"]["vr"]);
        // In the JSON model a person name is an object with an Alphabetic component, not a plain
        // string.
        Assert.Equal("Doe^Jane", (string)json["00100010"]["Value"][0]["Alphabetic"]);
        Assert.Equal(16, (int)json["00280010"]["Value"][0]);
        Assert.Equal("1.2.3.4", (string)json["00081140"]["Value"][0]["00081155"]["Value"][0]);
        // The four LUT bytes 01 02 03 04 appear inline as their base64 form, AQIDBA==.
        Assert.Equal("AQIDBA==", (string)json["00281201"]["InlineBinary"]);
        Assert.Equal("https://localhost/bulk/1/2/3/00282000", (string)json["00282000"]["BulkDataURI"]);
        // The first PixelSpacing value comes back as a JSON number with all nine decimals, so the
        // writer must not shorten it.
        Assert.Equal(72.123456789, (double)json["00280030"]["Value"][0]);

        // The stream must be rewound because WriteJson left it at its end; ToArray above did not
        // move the position.
        stream.Position = 0;
        var back = new DicomDataSet();
        back.ReadJson(stream);
        AssertSame(back);
    }

    [Fact]
    public void Json_EmptyValueInMultiValuedDecimalIsWrittenAsNull()
    {
        var stream = new MemoryStream();
        // In C# this literal is 1.5, two backslashes, then 2, so the value splits into three parts
        // with an empty middle one.
        new DicomDataSet { { Keyword.PixelSpacing, "1.5\\\\2" } }.WriteJson(stream);

        var json = JObject.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
        // The empty middle value must be written as a JSON null, which keeps the third value, 2.0,
        // at index 2.
        Assert.Equal(JTokenType.Null, json["00280030"]["Value"][1].Type);
        Assert.Equal(2.0, (double)json["00280030"]["Value"][2]);
    }

    [Fact]
    public void Xml_RoundTripsInTheNativeDicomModel()
    {
        var stream = new MemoryStream();
        Sample().WriteXml(stream);

        stream.Position = 0;
        var xml = XDocument.Load(stream);
        // Every element lookup below must qualify the name with this namespace, or no elements
        // would be found.
        XNamespace ns = "http://dicom.nema.org/PS3.19/models/NativeDICOM";
        var name = xml.Root.Elements(ns + "DicomAttribute").Single(e => (string)e.Attribute("tag") == "00100010");
        Assert.Equal("PatientName", (string)name.Attribute("keyword"));
        // The alphabetic name is split into components at the caret, so Doe^Jane gives the
        // FamilyName Doe.
        Assert.Equal("Doe", (string)name.Element(ns + "PersonName").Element(ns + "Alphabetic").Element(ns + "FamilyName"));
        // AT values are eight hex digits, as PS3.19 and dcm2xml write them.
        var at = xml.Root.Elements(ns + "DicomAttribute").Single(e => (string)e.Attribute("tag") == "00280009");
        Assert.Equal("00181063", (string)at.Element(ns + "Value"));

        // The stream is rewound again because XDocument.Load read it to its end.
        stream.Position = 0;
        var back = new DicomDataSet();
        back.ReadXml(stream);
        AssertSame(back);
    }

    [Fact]
    public void Json_UnOnAKnownTagIsWrittenWithAHeaderThatFitsItsLength()
    {
        // The hand-written input has two UI elements and (0010,0021) given as UN, holding the
        // seven bytes of ISSUER7.
        var json = "{\"00080016\":{\"vr\":\"UI\",\"Value\":[\"1.2.840.10008.5.1.4.1.1.7\"]},\"00080018\":{\"vr\":\"UI\",\"Value\":[\"1.2.3.4.9\"]}," +
                   "\"00100021\":{\"vr\":\"UN\",\"InlineBinary\":\"" + Convert.ToBase64String("ISSUER7"u8.ToArray()) + "\"}}";
        var ds = new DicomDataSet();
        ds.ReadJson(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(json)));
        var file = new MemoryStream();
        // The data set is written in binary in the transfer syntax named by this UID (explicit VR
        // little endian). For a known tag carried as UN, the written element header must match the
        // length it declares.
        ds.WriteToStreamInternal(file, true, "1.2.840.10008.1.2.1", null, null, null);

        var back = new DicomDataSet();
        back.ReadInternal(new MemoryStream(file.ToArray()), null);
        // The read-back value is eight bytes: the seven of ISSUER7 padded with one trailing space
        // to an even length.
        Assert.Equal("ISSUER7 "u8.ToArray(), back[0x0010, 0x0021].ByteArrayData);
    }

    [Fact]
    public void Xml_ValueNumberOutOfRangeIsRefused()
    {
        // Value numbers start at 1, and this element has a single Value numbered 2.
        var xml = "<NativeDicomModel xmlns=\"http://dicom.nema.org/PS3.19/models/NativeDICOM\">" +
                  "<DicomAttribute tag=\"00100020\" vr=\"LO\"><Value number=\"2\">X</Value></DicomAttribute></NativeDicomModel>";
        // Record.Exception captures whatever is thrown. IsType then fails on any other exception
        // type, and also on null, when nothing is thrown.
        var ex = Record.Exception(() => new DicomDataSet().ReadXml(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))));
        Assert.IsType<InvalidDataException>(ex);
    }
}
