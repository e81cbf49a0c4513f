/*
 * Converts DICOM data sets to and from the DICOM JSON model using Newtonsoft.Json. The write
 * methods fill dictionaries of JsonAttribute through the recursive WriteAttributes and serialize
 * them. The read methods deserialize with JsonAttributeConverter and pass each dictionary to the
 * recursive ReadAttributes, which adds the attributes back to a DicomDataSet.
 * DicomGlobal.DescriptionAsSerializationTag decides how keys are both written and parsed, so it
 * must match between writing and reading. Sequences recurse into nested data sets in both
 * directions.
 */
using WelroVo;
using WelroVo.DicomWeb.Internal;
using WelroVo.Validation;
using WelroVo.Enums;
using System;
using System.IO;
using System.Globalization;
using Newtonsoft.Json;
using System.Collections.Generic;

class DicomJsonSerializer
{
	protected DicomJsonSerializer()
	{
	}

	internal static void WriteDataSet(Stream output, DicomDataSet ds)
	{
		var dict=new Dictionary<string, JsonAttribute>();
		WriteAttributes(dict, ds);
		// The writer is flushed but not disposed, so the output stream is left open.
		var sw = new StreamWriter(output);
		var writer = new JsonTextWriter(sw);
		if (DicomGlobal.IndentJson)
			writer.Formatting = Formatting.Indented;
		// Null properties are dropped, so an attribute without a value is written with only its
		// vr.
		var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
		serializer.Serialize(writer, dict);
		sw.Flush();
	}
	internal static void WriteDataSetCollection(Stream output, DicomDataSetCollection ds)
	{
		var l = new List<Dictionary<string, JsonAttribute>>();
		foreach (var d in ds)
		{
			var d1 = new Dictionary<string, JsonAttribute>();
			// What gets serialized is the data set returned by AddPixelData2 for Explicit VR
			// Little Endian, not the original item.
			var d2 = d.AddPixelData2(WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian, true);
			WriteAttributes(d1, d2);
			l.Add(d1);
		}
		var sw = new StreamWriter(output);
		var writer = new JsonTextWriter(sw);
		if (DicomGlobal.IndentJson)
			writer.Formatting = Formatting.Indented;
		var serializer=new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
		serializer.Serialize(writer, l);
		sw.Flush();
	}
	internal static void ReadDataSet(Stream i, DicomDataSet ds)
	{
		// Stream the json
		var serializer = new JsonSerializer();
		serializer.Converters.Add(new JsonAttributeConverter());
		var jsonFile = new JsonTextReader(new StreamReader(i));
		var dict = serializer.Deserialize(jsonFile, typeof(Dictionary<string, JsonAttribute>)) as Dictionary<string, JsonAttribute>;
		// Validation is switched off before attributes are added, and nested sequence items copy
		// this setting when they are read.
		ds.ValidationOptions = ValidationOptions.None;
		ReadAttributes(dict, ds);
	}
	internal static void ReadDataSetCollection(Stream input, DicomDataSetCollection ds,string filename=null)
	{
		var serializer = new JsonSerializer();
		serializer.Converters.Add(new JsonAttributeConverter());
		var jsonFile = new JsonTextReader(new StreamReader(input));
		var items = serializer.Deserialize(jsonFile, typeof(Dictionary<string, JsonAttribute>[])) as Dictionary<string, JsonAttribute>[];
		for(var i = 0; i < items.Length; i++)
		{
			var d = new DicomDataSet(ValidationOptions.None);
			ReadAttributes(items[i], d);
			// cacheKey is set on each data set only when a filename is given.
			if (filename != null)
				d.cacheKey = filename;
			ds.Add(d);
		}
	}
	static void WriteAttributes(Dictionary<string, JsonAttribute> x, DicomDataSet ds)
	{
		foreach (var a in ds)
		{
			// The key is eight uppercase hex digits; for example, group 0x0010 and element 0x0020
			// give "00100020".
			var tag = string.Format("{0:X4}{1:X4}", a._Group, a._Element);
			if (DicomGlobal.DescriptionAsSerializationTag)
				tag = a.Description;
			var ja = new JsonAttribute();
			ja.vr = a.VR;
			// A bulk data reference is written in place of any value.
			if (!string.IsNullOrEmpty(a.BulkDataUri))
				ja.BulkDataURI = a.BulkDataUri;
			else
			{
				var value = a.GetValue(0, ds, true);
				if (value != null)
				{
					switch (a.VR)
					{
						case "OB":
						case "OD":
						case "OF":
						case "OW":
						case "UN":
							// Binary VRs take their bytes from ByteArrayData rather than from the
							// fetched value.
							ja.InlineBinary = a.ByteArrayData;
							break;
						case "SQ":
							var ll = new List<Dictionary<string, JsonAttribute>>();
							foreach (var sd in value as DicomDataSetCollection)
							{
								var j = new Dictionary<string, JsonAttribute>();
								WriteAttributes(j, sd);
								ll.Add(j);
							}
							ja.Value = ll;
							break;
						case "PN":
							// A PN value may be one string or an array of strings. Each one is
							// split on '=', so "A^B=C" gives Alphabetic "A^B" and Ideographic "C".
							var names = value as string[] ?? new string[] { value as string };
							var jna = new List<object>();
							foreach (var name in names)
							{
								var pn = new JsonPersonName();
								if (name != null)
								{
									var parts = name.Split('=');
									if (parts.Length >= 1)
										pn.Alphabetic = parts[0];
									if (parts.Length >= 2)
										pn.Ideographic = parts[1];
									if (parts.Length >= 3)
										pn.Phonetic = parts[2];
								}
								jna.Add(pn);
							}
							ja.Value = jna;
							break;
						default:
							object[] mult;
							var valueArray = value as Array;
							if (valueArray == null)
								mult = new object[] { value };
							else
							{
								mult = new object[valueArray.Length];
								Array.Copy(valueArray, mult, valueArray.Length);
								if (a.VR2.IsString)
								{
									for (var i = 0; i < valueArray.Length; i++)
									{
										// Empty strings in multi-valued string VRs become null and
										// are written as JSON null.
										if (mult[i] is string stringValue && stringValue == string.Empty)
											mult[i] = null;
									}
								}
							}
							if (a.VR == "AT")
							{
								for (var i = 0; i < mult.Length; i++)
								{
									// AT values are written as eight hex digits.
									mult[i] = string.Format("{0:X8}", mult[i]);
								}
							}
							// IS and DS text is parsed with the invariant culture, so JSON carries
							// numbers; text that is not numeric makes the parse throw.
							if (a.VR == "IS")
							{
								for (var i = 0; i < mult.Length; i++)
									if (mult[i] != null)
										mult[i] = int.Parse(mult[i].ToString(), CultureInfo.InvariantCulture);
							}
							if (a.VR == "DS")
							{
								for (var i = 0; i < mult.Length; i++)
									if (mult[i] != null)
										mult[i] = double.Parse(mult[i].ToString(), CultureInfo.InvariantCulture);
							}
							ja.Value = mult;
							break;
					}
				}
			}
			// Add throws on a duplicate key, which can happen when two attributes share a
			// description.
			x.Add(tag, ja);
		}
	}
	static void ReadAttributes(Dictionary<string, JsonAttribute> x, DicomDataSet ds)
	{
		foreach (var a in x)
		{
			uint tag;
			object value;
			string VR;
			if (DicomGlobal.DescriptionAsSerializationTag)
			{
				// A description with no matching dictionary entry is logged and the attribute is
				// skipped.
				var item = CDataDict.FindGE(a.Key, ds);
				if (item == null)
				{
					DicomLogger.LogEntry(null, ProcessPhase.Unset, LogLevel.WARNING, "No matching attribute found for '" + a.Key + "'");
					continue;
				}
				tag = DicomAttribute.CombineTag(item.group, item.element);
			}
			else
				tag = uint.Parse(a.Key, NumberStyles.AllowHexSpecifier);
			var y = a.Value;
			VR = y.vr;
			if (y.InlineBinary != null)
			{
				// Inline binary and bulk data references are added with their VR, and any Value
				// alongside them is ignored.
				ds.Add(new DicomAttribute((Keyword)tag, y.InlineBinary, VR, ds));
				continue;
			}
			if (y.BulkDataURI != null)
			{
				ds.Add(new DicomAttribute((Keyword)tag, ds) { VR = VR, BulkDataUri = y.BulkDataURI });
				//skip
				continue;
			}
			if (y.Value == null)
			{
				value = null;
			}
			else if (VR == "PN")
			{
				var l = new List<string>();
				foreach (JsonPersonName i in y.Value as IEnumerable<JsonPersonName>)
				{
					var a1 = "";
					var i1 = "";
					var p1 = "";
					if (i.Alphabetic != null)
						a1 = i.Alphabetic;
					if (i.Ideographic != null)
						i1 = i.Ideographic;
					if (i.Phonetic != null)
						p1 = i.Phonetic;
					// The parts are joined with '=' and trailing separators are trimmed, so an
					// alphabetic-only name "A^B" stays "A^B" rather than "A^B==".
					l.Add((a1 + "=" + i1 + "=" + p1).TrimEnd('='));
				}
				value = l;
			}
			else if (VR == "SQ")
			{
				var l = new DicomDataSetCollection();
				foreach (var i in y.Value)
				{
					// Each item is added to the collection before its attributes are read into it.
					var d1 = new DicomDataSet();
					d1.ValidationOptions = ds.ValidationOptions;
					l.Add(d1);
					ReadAttributes(i as Dictionary<string, JsonAttribute>, d1);
				}
				value = l;
			}
			else if (VR == "AT")
			{
				var l = new List<uint>();
				// AT strings are parsed back from hex into tag numbers.
				foreach (string i in y.Value)
					l.Add(uint.Parse(i, NumberStyles.AllowHexSpecifier));
				value = l;
			}
			else
			{
				// Other VRs keep the value exactly as it was deserialized.
				value = y.Value;
			}
			ds.Add((Keyword)tag, VR, value);
		}

	}
}
