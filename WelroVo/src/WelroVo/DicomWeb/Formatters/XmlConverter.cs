using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using System.Globalization;

using WelroVo.Validation;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Formatters
{
    /// <summary>
    /// Methods for converting DICOM data sets to and from the Native DICOM 
    /// XML encoding as defined in PS3.19.
    /// </summary>
    /// <remarks>
    /// Not all values of the Namespace attribute are accepted.  Only http://dicom.nema.org/PS3.19/models/NativeDICOM/v1.0
    /// will be recognised.  This is the only current namespace.
    /// </remarks>
    internal class XmlConverter
    {
        /// <summary>
        /// Write the supplied data set to the stream in Native DICOM Model XML encoding.
        /// </summary>
        /// <param name="s">The stream to write the XML encoded data set to.</param>
        /// <param name="d">The DICOM data set to be encoded.</param>
        /// <remarks>
        /// The private creator attribute is included in the XML output although that behaviour is not strictly defined in the PS3.19 standard.
        /// </remarks>
        internal static void Write(Stream s, DicomDataSet d)
        {
            NativeDicomModel dicom = new NativeDicomModel();
            XmlConverter.DicomToXml(dicom.Attributes, d);
            XmlSerializer serializer = new XmlSerializer(typeof(NativeDicomModel));
            serializer.Serialize(s, dicom);
        }
        /// <summary>
        /// Returns a DicomDataSet constructed from the XML encoded data read from the stream.
        /// </summary>
        /// <param name="s">The stream to read the XML encoded data set from.</param>
        /// <param name="d">The output DICOM data set.</param>
        internal static void Read(Stream s, DicomDataSet d)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(NativeDicomModel));
            XmlTextReader rdr = new XmlTextReader(s);
            // Keeps whitespace and line breaks inside values exactly as written rather than
            // normalised.
            rdr.Normalization = false;
            // No resolver, so external entities and DTDs referenced by the input are not fetched.
            rdr.XmlResolver = null;
            NativeDicomModel dicom = serializer.Deserialize(rdr) as NativeDicomModel;
            // Validation is suspended while loading, since attributes arrive one at a time and in
            // partial states; the saved options are put back afterwards, but not if XmlToDicom
            // throws.
            var v = d.ValidationOptions;
            d.ValidationOptions = ValidationOptions.None;
            XmlToDicom(dicom.Attributes, d);
            d.ValidationOptions = v;
        }
        /// <summary>
        /// Embed the attributes of the data set in the supplied list as DicomAttribute objects.
        /// </summary>
        /// <param name="list">The list to contain the attributes.</param>
        /// <param name="d">The data set to be converted.</param>
        private static void DicomToXml(List<DicomAttribute> list, DicomDataSet d)
        {
            foreach (WelroVo.DicomAttribute element in d)
            {
                DicomAttribute attribute = new DicomAttribute();
                attribute.tag = String.Format("{0:X4}{1:X4}", element.Group, element.Element);
                attribute.vr = element.VR;
                attribute.keyword = element.Keyword;

                if (element.IsPrivate)
                {
                    // Private creator elements are carried by the privateCreator attribute of the elements they reserve
                    if (element.Element <= 0xFF)
                        continue;
                    // Private data elements are written with the creator byte cleared, e.g.
                    // (0029,1005) becomes tag "00290005", so the reader can reassign the block
                    // from the privateCreator text.
                    attribute.tag = String.Format("{0:X4}00{1:X2}", element.Group, element.Element & 0xFF);

                    // Add the private creator attribute
                    if (d[element.Group, element.Element >> 8].ExistsWithValue)
                    {
                        attribute.privateCreator = d[element.Group, element.Element >> 8].Value.ToString();
                    }
                    else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
                    {
                        attribute.privateCreator = $"AutoCreated {element.Group:X4},{element.Element >> 8:X4}";
                    }
                    else
                    {
                        throw new DicomException(728, String.Format("({0:X4},{1:X4}) for attribute {2:X8}", element.Group, element.Element >> 8, element.TagValue()));
                    }
                }
                // If there is a bulk data uri use that instead of embedding the data.
                if (!String.IsNullOrEmpty(element.BulkDataUri))
                {
                    attribute.BulkData = new BulkData();
                    attribute.BulkData.uri = element.BulkDataUri;
                }
                else
                {
                    object actual = element.Value;
                    if (actual != null)
                    {
                        String vr = element.VR;
                        bool binary = vr == "OW" || vr == "OB" || vr == "OD" || vr == "OF" || vr == "UN";
                        // Pixel data, UN and binary values over 32 bytes go out as base64
                        // InlineBinary; shorter binary values fall through to the per-value path
                        // below.
                        if (binary && (element.KeywordCode == Keyword.PixelData || element.ByteArrayData.Length > 32 || vr == "UN"))
                        {
                            attribute.InlineBinary = element.ByteArrayData;
                        }
                        else if (vr == "PN")
                        {
                            string[] v;
                            if (actual is string[])
                            {
                                v = (string[])actual;
                            }
                            else
                            {
                                v = new string[1] { actual as string };
                            }
                            // Person name and value numbering is 1-based; the reader indexes
                            // arrays by number - 1, so numbers must run from 1 with no gaps.
                            int i = 1;
                            foreach (string s in v)
                            {
                                PersonName pn = new PersonName();
                                pn.number = i++;
                                attribute.PersonNames.Add(pn);
                                // A null name still gets a numbered entry so later names keep
                                // their positions.
                                if (s == null)
                                    continue;
                                // Components are separated by '=' in order alphabetic,
                                // ideographic, phonetic; e.g. "A=B" fills only the first two.
                                string[] parts = s.Split('=');
                                if (parts.Length > 0) pn.Alphabetic = new NamePart(parts[0]);
                                if (parts.Length > 1) pn.Ideographic = new NamePart(parts[1]);
                                if (parts.Length > 2) pn.Phonetic = new NamePart(parts[2]);
                            }
                        }
                        else if (vr == "SQ")
                        {
                            int n = 1;
                            foreach (DicomDataSet ds in actual as DicomDataSetCollection)
                            {
                                Item item = new Item();
                                item.number = n++;
                                DicomToXml(item.Attributes, ds);
                                attribute.Items.Add(item);
                            }
                        }
                        else
                        {
                            // Convert the value in its C# variant to the format required by
                            // the standard.
                            Array values = actual as Array ?? new object[] { actual };
                            int number = 1;
                            foreach (object o in values)
                            {
                                Value val = new Value();
                                if (element.VR == "DA" || element.VR == "DT" || element.VR == "TM")
                                {
                                    // Date and time values use the element's own component text
                                    // rather than the ToString of the converted value.
                                    val.content = element.Component(number);
                                }
                                else
                                {
                                    val.content = o.ToString();
                                }
                                val.number = number++;
                                attribute.Values.Add(val);
                            }
                        }
                    }
                }
                // Encode the attribute object itself and add to the list
                list.Add(attribute);
            }
        }
        /// <summary>
        /// Rebuilds a data set from parsed XML attributes, recursing for sequence items; private
        /// elements get creator blocks assigned here in order of first appearance.
        /// </summary>
        private static void XmlToDicom(List<DicomAttribute> xml, DicomDataSet ds)
        {
            Dictionary<String, Byte> creators = new Dictionary<string, byte>();
            // Creator blocks are handed out from 0x10 upward per group and creator text; a byte
            // overflow past 0xFF is not checked.
            Byte nextCreatorByte = 0x10;
            foreach (DicomAttribute da in xml)
            {
                UInt16 g = UInt16.Parse(da.tag.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                UInt16 e = UInt16.Parse(da.tag.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
                String vr = da.vr;
                object value = null;

                if (!String.IsNullOrEmpty(da.privateCreator))
                {
                    // The key joins the four hex group digits and the creator text, so the same
                    // creator in two groups gets a separate block in each.
                    String key = da.tag.Substring(0, 4) + da.privateCreator;
                    if (!creators.ContainsKey(key))
                    {
                        // Add the private creator
                        ds.Add((Int32)g, (Int32)nextCreatorByte, "LO", da.privateCreator);
                        creators[key] = nextCreatorByte++;
                    }
                    // Moves the assigned block into the high byte, e.g. element 0005 with block
                    // 0x10 becomes 0x1005.
                    e |= (UInt16)(creators[key] << 8);
                }

                // Native DICOM seems to explicitly permit InlineBinary only with VR=OB
                if (da.InlineBinary != null)
                {
                    ds.Add(new WelroVo.DicomAttribute(g, e, da.InlineBinary, ds));
                    continue;
                }
                // Bulk data
                if (da.BulkData != null && !String.IsNullOrEmpty(da.BulkData.uri))
                {
                    ds.Add(new WelroVo.DicomAttribute(g, e, ds) { BulkDataUri = da.BulkData.uri });
                    continue;
                }

                if (da.PersonNames.Count > 0)
                {
                    String[] values = new String[da.PersonNames.Count];
                    foreach (PersonName pn in da.PersonNames)
                    {
                        String a = "", i = "", p = "";
                        if (pn.Alphabetic != null) a = pn.Alphabetic.DicomName();
                        if (pn.Ideographic != null) i = pn.Ideographic.DicomName();
                        if (pn.Phonetic != null) p = pn.Phonetic.DicomName();
                        // Trailing '=' separators are removed so "Doe^John==" is stored as
                        // "Doe^John".
                        values[pn.number - 1] = (a + "=" + i + "=" + p).TrimEnd('=');
                    }
                    value = values;
                }
                else if (vr == "SQ")
                {
                    DicomDataSetCollection sq = new DicomDataSetCollection();
                    foreach (Item item in da.Items)
                    {
                        DicomDataSet cds = new DicomDataSet();
                        sq.Add(cds);
                        XmlToDicom(item.Attributes, cds);
                    }
                    value = sq;
                }
                else if (da.Values.Count > 0)
                {
                    if (vr == "OW")
                    {
                        ushort[] us = new ushort[da.Values.Count];
                        foreach (Value val in da.Values)
                        {
                            // OW and OB values given as numbered Value elements are parsed as
                            // decimal text, one word or byte per value.
                            us[val.number - 1] = UInt16.Parse(val.content);
                        }
                        value = us;
                    }
                    else if (vr == "OB")
                    {
                        byte[] b = new byte[da.Values.Count];
                        foreach (Value val in da.Values)
                        {
                            b[val.number - 1] = Byte.Parse(val.content);
                        }
                        value = b;
                    }
                    else
                    {
                        String[] v = new string[da.Values.Count];
                        foreach (Value val in da.Values)
                        {
                            v[val.number - 1] = val.content;
                        }
                        value = v;
                    }
                }
                // Attributes with no values, names or items are still added with a null value,
                // keeping empty elements.
                ds.Add((int)g, (int)e, vr, value);
            }
        }
    }
}
