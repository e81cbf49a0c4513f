/*
 * Converts a DicomDataSet to and from the DICOM Native XML model by filling the attribute list of
 * a NativeDicomModel and handing it to XmlSerializer. Writing walks each attribute and picks one
 * form for it: a bulk data link, person-name groups, inline binary, or a numbered list of values,
 * recursing into sequence items. Reading reverses this, parsing tags from hex text and allocating
 * private creator blocks again. It places each value by its 1-based number through GetIndex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.DicomWeb.Formatters;
using WelroVo.Enums;


internal class NativeXmlSerializer
{
	/// <summary>
	/// The whole model is built in memory first, then serialized to the stream at its current
	/// position.
	/// </summary>
	internal static void WriteNativeXml(Stream stream, DicomDataSet dataSet)
	{
		NativeDicomModel nativeDicomModel = new NativeDicomModel();
		NativeXmlSerializer.WriteAttributes(nativeDicomModel.Attributes, dataSet);
		new XmlSerializer(typeof(NativeDicomModel)).Serialize(stream, nativeDicomModel);
	}

	internal static void ReadNativeXml(Stream stream, DicomDataSet dataSet)
	{
		// Parsed attributes are added to the given dataSet; nothing there is removed first.
		NativeXmlSerializer.ReadAttributes((new XmlSerializer(typeof(NativeDicomModel)).Deserialize(stream) as NativeDicomModel).Attributes, dataSet);
	}

	private static void WriteAttributes(List<global::WelroVo.DicomWeb.Formatters.DicomAttribute> list, DicomDataSet dataSet)
	{
		foreach (global::WelroVo.DicomAttribute attribute in dataSet)
		{
			global::WelroVo.DicomWeb.Formatters.DicomAttribute xmlAttribute = new global::WelroVo.DicomWeb.Formatters.DicomAttribute();
			// Tag text is eight upper-case hex digits, e.g. group 0x0010, element 0x0020 gives
			// "00100020".
			xmlAttribute.tag = string.Format("{0:X4}{1:X4}", attribute.Group, attribute.Element);
			xmlAttribute.vr = attribute.VR;
			xmlAttribute.keyword = attribute.Keyword;
			if (attribute.IsPrivate)
			{
				// Private elements 0x0000-0x00FF are not written; a creator's text travels instead
				// as privateCreator on the data elements that use its block.
				if (attribute.Element <= 255)
				{
					continue;
				}
				// The block byte is zeroed, e.g. (0029,1015) is written as "00290015", and its
				// creator is read from (0029,0010), since 0x1015 >> 8 is 0x10.
				xmlAttribute.tag = string.Format("{0:X4}00{1:X2}", attribute.Group, attribute.Element & 255);
				if (dataSet[attribute.Group, attribute.Element >> 8].ExistsWithValue)
				{
					xmlAttribute.privateCreator = dataSet[attribute.Group, attribute.Element >> 8].Value.ToString();
				}
				else if (DicomGlobal.GetRegWord("CreatePrivateCreatorForXML", 0) != 0)
				{
					// Only reached when the creator element is absent or empty and the registry
					// word is nonzero; otherwise error 728 is raised.
					xmlAttribute.privateCreator = string.Format("AutoCreated {0:X4},{1:X4}", attribute.Group, attribute.Element >> 8);
				}
				else
				{
					throw new DicomException(728, string.Format("({0:X4},{1:X4}) for attribute {2:X8}", attribute.Group, attribute.Element >> 8, attribute.GetTag()));
				}
			}
			// A bulk data URI wins over any value the attribute holds.
			if (!string.IsNullOrEmpty(attribute.BulkDataUri))
			{
				xmlAttribute.BulkData = new BulkData();
				xmlAttribute.BulkData.uri = attribute.BulkDataUri;
			}
			else
			{
				object value = attribute.Value;
				if (value != null)
				{
					string vr = attribute.VR;
					if (vr == "PN")
					{
						// A single PN string is wrapped so it is handled like a one-element array.
						string[] names = value as string[] ?? new string[]
						{
							value as string
						};
						int number = 1;
						foreach (string name in names)
						{
							global::WelroVo.DicomWeb.Formatters.PersonName personName = new global::WelroVo.DicomWeb.Formatters.PersonName();
							personName.number = number++;
							xmlAttribute.PersonNames.Add(personName);
							// A null name still gets an empty numbered PersonName, so later
							// numbers stay matched to their positions.
							if (name == null)
							{
								continue;
							}
							// '=' splits component groups, e.g. "A^B=C^D" gives Alphabetic "A^B"
							// and Ideographic "C^D" with no Phonetic.
							string[] parts = name.Split('=', StringSplitOptions.None);
							if (parts.Length >= 1)
							{
								personName.Alphabetic = new NamePart(parts[0]);
							}
							if (parts.Length >= 2)
							{
								personName.Ideographic = new NamePart(parts[1]);
							}
							if (parts.Length >= 3)
							{
								personName.Phonetic = new NamePart(parts[2]);
							}
						}
					}
					else if (vr == "SQ")
					{
						int number = 1;
						// Each item is numbered from 1 and its own attributes are written by
						// recursion.
						foreach (DicomDataSet itemDataSet in value as DicomDataSetCollection)
						{
							global::WelroVo.DicomWeb.Formatters.Item item = new global::WelroVo.DicomWeb.Formatters.Item();
							item.number = number++;
							NativeXmlSerializer.WriteAttributes(item.Attributes, itemDataSet);
							xmlAttribute.Items.Add(item);
						}
					}
					else if ((vr == "OB" || vr == "OD" || vr == "OF" || vr == "OW" || vr == "UN") && (attribute.KeywordCode == Keyword.PixelData || attribute.ByteArrayData.Length > 32 || attribute.VR == "UN"))
					{
						// Pixel data, UN, and binary values over 32 bytes go inline; shorter ones
						// fall to the value list below, one Value per array element.
						xmlAttribute.InlineBinary = attribute.ByteArrayData;
					}
					else
					{
						// A scalar is wrapped so the loop treats it as a one-value list.
						Array values = value as Array ?? new object[]
						{
							value
						};
						int number = 1;
						foreach (object item in values)
						{
							global::WelroVo.DicomWeb.Formatters.Value xmlValue = new global::WelroVo.DicomWeb.Formatters.Value();
							if (attribute.VR == "DA" || attribute.VR == "DT" || attribute.VR == "TM")
							{
								// Date and time values use the attribute's own text for the value
								// at this 1-based position rather than the element's ToString.
								xmlValue.content = attribute.GetValuePart(number);
							}
							else if (attribute.VR == "AT")
							{
								xmlValue.content = string.Format("{0:X8}", item);
							}
							else
							{
								xmlValue.content = item.ToString();
							}
							xmlValue.number = number++;
							xmlAttribute.Values.Add(xmlValue);
						}
					}
				}
			}
			// An attribute with a null value is still added, with no values.
			list.Add(xmlAttribute);
		}
	}

	private static void ReadAttributes(List<global::WelroVo.DicomWeb.Formatters.DicomAttribute> list, DicomDataSet dataSet)
	{
		// Maps group hex plus creator text to its block byte; it is local, so each sequence item
		// numbers its blocks from scratch.
		Dictionary<string, byte> privateBlocks = new Dictionary<string, byte>();
		byte nextPrivateBlock = 16;
		foreach (global::WelroVo.DicomWeb.Formatters.DicomAttribute xmlAttribute in list)
		{
			ushort group = ushort.Parse(xmlAttribute.tag.Substring(0, 4), NumberStyles.AllowHexSpecifier);
			ushort element = ushort.Parse(xmlAttribute.tag.Substring(4, 4), NumberStyles.AllowHexSpecifier);
			string vr = xmlAttribute.vr;
			object value = null;
			if (!string.IsNullOrEmpty(xmlAttribute.privateCreator))
			{
				string key = xmlAttribute.tag.Substring(0, 4) + xmlAttribute.privateCreator;
				if (!privateBlocks.ContainsKey(key))
				{
					// Blocks 0x10-0xFF allow 240 creators; once 240 are in use the next new one is
					// rejected.
					if (privateBlocks.Count > byte.MaxValue - 16)
					{
						throw new InvalidDataException("Too many private creators in native XML dataset");
					}
					// The creator is stored as LO at (group, block) before the first data element
					// that uses it.
					dataSet.Add((int)group, (int)nextPrivateBlock, "LO", xmlAttribute.privateCreator);
					privateBlocks[key] = nextPrivateBlock++;
				}
				// E.g. tag "00290015" with block 0x10 becomes element 0x1015.
				element |= (ushort)(privateBlocks[key] << 8);
			}
			// Inline binary is tested first and wins over a bulk data link when both are present;
			// either keeps the VR given with it.
			if (xmlAttribute.InlineBinary != null)
			{
				// Inline binary keeps its VR and is added under the full combined tag.
				dataSet.Add(new global::WelroVo.DicomAttribute((Keyword)global::WelroVo.DicomAttribute.CombineTag(group, element), xmlAttribute.InlineBinary, vr, dataSet));
			}
			else if (xmlAttribute.BulkData != null && !string.IsNullOrEmpty(xmlAttribute.BulkData.uri))
			{
				dataSet.Add(new global::WelroVo.DicomAttribute(group, element, dataSet)
				{
					VR = vr,
					BulkDataUri = xmlAttribute.BulkData.uri
				});
			}
			else
			{
				// Person names are detected by the presence of PersonNames, not by the VR.
				if (xmlAttribute.PersonNames.Count > 0)
				{
					string[] names = new string[xmlAttribute.PersonNames.Count];
					foreach (global::WelroVo.DicomWeb.Formatters.PersonName personName in xmlAttribute.PersonNames)
					{
						string alphabetic = "";
						string ideographic = "";
						string phonetic = "";
						if (personName.Alphabetic != null)
						{
							alphabetic = personName.Alphabetic.DicomName();
						}
						if (personName.Ideographic != null)
						{
							ideographic = personName.Ideographic.DicomName();
						}
						if (personName.Phonetic != null)
						{
							phonetic = personName.Phonetic.DicomName();
						}
						// Trailing '=' is trimmed, so an alphabetic-only "A^B==" becomes "A^B".
						names[NativeXmlSerializer.GetIndex(personName.number, names.Length)] = (alphabetic + "=" + ideographic + "=" + phonetic).TrimEnd(new char[]
						{
							'='
						});
					}
					value = names;
				}
				else if (vr == "SQ")
				{
					// Items are rebuilt in document order; item numbers are not used here.
					DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
					foreach (global::WelroVo.DicomWeb.Formatters.Item item in xmlAttribute.Items)
					{
						DicomDataSet dicomDataSet = new DicomDataSet();
						dicomDataSetCollection.Add(dicomDataSet);
						NativeXmlSerializer.ReadAttributes(item.Attributes, dicomDataSet);
					}
					value = dicomDataSetCollection;
				}
				else if (xmlAttribute.Values.Count > 0)
				{
					// OW and OB values are parsed as decimal text, matching how the writer emits
					// short binary arrays.
					if (vr == "OW")
					{
						ushort[] words = new ushort[xmlAttribute.Values.Count];
						foreach (global::WelroVo.DicomWeb.Formatters.Value xmlValue in xmlAttribute.Values)
						{
							words[NativeXmlSerializer.GetIndex(xmlValue.number, words.Length)] = ushort.Parse(xmlValue.content);
						}
						value = words;
					}
					else if (vr == "OB")
					{
						byte[] bytes = new byte[xmlAttribute.Values.Count];
						foreach (global::WelroVo.DicomWeb.Formatters.Value xmlValue in xmlAttribute.Values)
						{
							bytes[NativeXmlSerializer.GetIndex(xmlValue.number, bytes.Length)] = byte.Parse(xmlValue.content);
						}
						value = bytes;
					}
					else if (vr == "AT")
					{
						// AT values are eight hex digits, group then element, e.g. 00181063.
						uint[] tags = new uint[xmlAttribute.Values.Count];
						foreach (global::WelroVo.DicomWeb.Formatters.Value xmlValue in xmlAttribute.Values)
						{
							tags[NativeXmlSerializer.GetIndex(xmlValue.number, tags.Length)] = uint.Parse(xmlValue.content, NumberStyles.AllowHexSpecifier);
						}
						value = tags;
					}
					else
					{
						string[] strings = new string[xmlAttribute.Values.Count];
						foreach (global::WelroVo.DicomWeb.Formatters.Value xmlValue in xmlAttribute.Values)
						{
							strings[NativeXmlSerializer.GetIndex(xmlValue.number, strings.Length)] = xmlValue.content;
						}
						value = strings;
					}
				}
				// With no values, value stays null and the attribute is added empty.
				dataSet.Add((int)group, (int)element, vr, value);
			}
		}
	}

	/// <summary>
	/// Turns a 1-based value number into an array index; a duplicate number overwrites an earlier
	/// value and an unused slot keeps its default.
	/// </summary>
	private static int GetIndex(int number, int count)
	{
		if (number < 1 || number > count)
		{
			throw new InvalidDataException(string.Format("Value number {0} is outside the range 1 to {1}", number, count));
		}
		return number - 1;
	}
}
