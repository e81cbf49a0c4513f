/*
 * Converts DICOM datasets to and from JSON with Newtonsoft.Json, using a dictionary from tag key
 * to JsonAttribute as the in-between form. The Write methods build that dictionary through
 * DicomToJson, which recurses into sequences, and then serialize it to the stream. The Read
 * methods deserialize into the same shape with NodeConverter registered and rebuild attributes
 * through JsonToDicom. Both directions read the global DescriptionAsSerializationTag switch, so
 * writer and reader need the same setting for keys to round-trip. An attribute that fails to
 * convert is logged, then rethrown when the ThrowJsonConversionError setting read by GetRegWord is
 * above zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using WelroVo.Local;
using WelroVo.DicomWeb.Internal;
using WelroVo.Enums;

namespace WelroVo.DicomWeb.Formatters
{
	using Newtonsoft.Json;
	using WelroVo.Validation;

	internal class DicomJsonConverter
	{
		#region Constructors
		/// <summary>
		/// Only derived types can construct this class, and every member here is static.
		/// </summary>
		protected DicomJsonConverter () {}
		#endregion

		#region DICOM to JSON
		/// <summary>
		/// Writes one JSON object; unlike the collection overload, the dataset is converted as it
		/// stands, without MakeCompatible.
		/// </summary>
		internal static void Write ( Stream s, DicomDataSet d )
		{

			// DICOM dataset (object) --> JSON object (list or dictionary)
			Dictionary<string,JsonAttribute> dic = new Dictionary<string,JsonAttribute> ();
			DicomToJson ( dic, d );

			// 出力ストリームからStreamWriterの作成
			var sw = new StreamWriter ( s );

			// StreamWriterからJsonWriterの作成
			var writer = new JsonTextWriter ( sw );
			if ( DicomGlobal.IndentJson ) writer.Formatting = Formatting.Indented;

			// オブジェクトをJSONとして、JsonWriterに出力する
			var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
			serializer.Serialize ( writer, dic );

			// The writer is flushed but not disposed, so the caller's stream stays open and
			// positioned after the JSON.
			sw.Flush ();
		}

		/// <summary>
		/// Writes a JSON array with one object per dataset, in collection order, each first
		/// converted to Explicit VR Little Endian.
		/// </summary>
		internal static void Write ( Stream s, DicomDataSetCollection d )
		{
			DicomDataSet d1;

			// DICOM dataset (object) --> JSON object (list or dictionary)
			List<Dictionary<string,JsonAttribute>> lst = new List<Dictionary<string,JsonAttribute>> ();
			foreach ( var ds in d )
			{
				var dic = new Dictionary<string,JsonAttribute> ();
				d1 = ds.MakeCompatible ( UIDs.TransferSyntaxes.ExplicitVRLittleEndian, true );
				DicomToJson ( dic, d1 );
				lst.Add ( dic );
			}

			// 出力ストリームからStreamWriterの作成
			var sw = new StreamWriter ( s );

			// StreamWriterからJsonWriterの作成
			var writer = new JsonTextWriter ( sw );
			if ( DicomGlobal.IndentJson ) writer.Formatting = Formatting.Indented;

			// オブジェクトをJSONとして、JsonWriterに出力する
			var serializer = new JsonSerializer { NullValueHandling = NullValueHandling.Ignore };
			serializer.Serialize ( writer, lst );
			sw.Flush ();

		}

		/// <summary>
		/// Adds one entry per attribute. In hex mode the key is group then element as eight hex
		/// digits, so group 0x0010 element 0x0020 gives "00100020".
		/// </summary>
		static void DicomToJson ( Dictionary<string,JsonAttribute> list, DicomDataSet d )
		{
			// 各DICOMタグをJSON要素に変換
			foreach ( var entry in d )
			{
				try
				{
					string key;	// "0008050F"など
					var node = new JsonAttribute ();

					if ( DicomGlobal.DescriptionAsSerializationTag )
					key = entry.Description;
					else key = string.Format ( "{0:X4}{1:X4}", entry._Group, entry._Element );

					node.vr = entry.VR;

					// A bulk data URI takes precedence, and the value itself is then not read.
					if ( !string.IsNullOrEmpty ( entry.BulkDataUri ) )
						node.BulkDataURI = entry.BulkDataUri;
					else
					{
						// A null value leaves the node with only its VR, so the attribute is
						// written without a Value.
						object obj = entry.InternalValue ( 0, d, true );

						// 値を設定
						if ( obj != null )
						{
							string vr = entry.VR;
							switch ( vr )
							{
							// Binary VRs take their bytes from ByteArrayData rather than from the
							// object returned above.
							case "OB":
							case "OD":
							case "OF":
							case "OW":
							case "UN":
								// binary data is written inline
								node.InlineBinary = entry.ByteArrayData;
								break;

							case "SQ":
								// シーケンスの場合オブジェクトを配列として出力
								var objectarr = new List<object> ();

								// A value that is not a DicomDataSetCollection makes collection
								// null, and the resulting exception goes to the catch below.
								var collection = obj as DicomDataSetCollection;
								var enu = collection.GetEnumerator ();
								while ( enu.MoveNext () )
								{
									var current = enu.Current;
									var def = new Dictionary<string,JsonAttribute> ();
									DicomToJson ( def, current );
									objectarr.Add ( def );
								}

								node.Value = objectarr;
								break;

							// A single string is wrapped into a one-element array. Each name is
							// split on '=' into at most three groups, so "A^B=C^D" fills
							// Alphabetic and Ideographic, and text after a third '=' is dropped.
							case "PN": // person name
								List<object> lst1 = new List<object> ();

								var names = obj as string[] ?? new string[] { obj as string };
								foreach ( var name in names )
								{
									var pn = new JsonPersonName ();
									if ( name != null )
									{
										var parts = name.Split ( '=' );
										if ( parts.Length >= 1 ) pn.Alphabetic = parts[0];
										if ( parts.Length >= 2 ) pn.Ideographic = parts[1];
										if ( parts.Length >= 3 ) pn.Phonetic = parts[2];
									}
									lst1.Add ( pn );
								}
								node.Value = lst1;
								break;

							default:
								// 多値の場合はオブジェクトを配列として出力
								Array arr = obj as Array;
								object[] values;
								if ( arr == null ) values = new object[] { obj };
								else
								{
									values = new object[arr.Length];
									Array.Copy ( arr, values, arr.Length );

									// empty strings are written as null
									if ( entry.vr1.IsString )
									{
										for ( int i = 0; i < arr.Length; i++ )
										{
											if ( ( values[i] as string ) == string.Empty ) values[i] = null;
										}
									}
								}

								// Each tag is written as eight hex digits, for example the number
								// 0x00100010 becomes "00100010".
								if ( entry.VR == "AT" )
								{
									for ( int i = 0; i < values.Length; i++ )
										values[i] = string.Format ( "{0:X8}", values[i] );
								}

								// IS values become JSON numbers when they fit an int; "3000000000"
								// or non-numeric text stays a string.
								if ( entry.VR == "IS" )
								{
									// integer objects
									for ( int i = 0; i < values.Length; i++ )
									{
										int val;
										if ( values[i] == null ) continue;
										if ( int.TryParse ( values[i].ToString (), out val ) ) values[i] = val;
										else values[i] = values[i].ToString ();
									}
								}

								// For example "1.5E3" becomes the number 1500.
								if ( entry.VR == "DS" )
								{
									// decimal objects (NaN or inf is invalid value for JSON)
									for ( int i = 0; i < values.Length; i++ )
									{
										double val;
										// This uses the invariant culture's number format. Text that
										// fails to parse is kept as a string.
										if ( values[i] == null ) continue;
										if ( double.TryParse ( Convert.ToString ( values[i], System.Globalization.CultureInfo.InvariantCulture ), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val ) ) values[i] = val;
										else values[i] = values[i].ToString ();
									}
								}

								node.Value = values;
								break;
							}
						}
					}

					// Dictionary.Add throws on a duplicate key, such as two attributes sharing a
					// description, and that goes to the catch below.
					list.Add ( key, node );
				}
				catch ( Exception e )
				{
					DicomGlobal.Log ( "Error converting DICOM to Json: " + e.Message );
					if ( DicomGlobal.GetRegWord ( "ThrowJsonConversionError", 1 ) > 0 ) throw;
				}
			}
		}
		#endregion

		#region JSON to DICOM
		/// <summary>
		/// Validation is switched off while attributes are added and the caller's options are put
		/// back afterwards.
		/// </summary>
		internal static void Read ( Stream s, DicomDataSet d )
		{
			// ストリームからStreamReaderの作成
			var serializer = new JsonSerializer ();
			serializer.Converters.Add ( new NodeConverter () );
			var reader = new JsonTextReader ( new StreamReader ( s ) );

			// デシリアライズ
			var json = serializer.Deserialize ( reader, typeof ( Dictionary<string,JsonAttribute> ) ) as Dictionary<string,JsonAttribute>;

			// DICOMデータセットに変換して、返却
			var v = d.ValidationOptions;
			d.ValidationOptions = ValidationOptions.None;
			JsonToDicom ( json, d );
			d.ValidationOptions = v;
		}

		internal static void Read ( Stream s, DicomDataSetCollection d, string TransferSyntax = null )
		{
			// ストリームからStreamReaderの作成
			var serializer = new JsonSerializer ();
			serializer.Converters.Add ( new NodeConverter () );
			var reader = new JsonTextReader ( new StreamReader ( s ) );

			// デシリアライズ
			var jsons = serializer.Deserialize ( reader, typeof ( Dictionary<string,JsonAttribute>[] ) ) as Dictionary<string,JsonAttribute>[];
			// A JSON null gives no array, and the collection is left unchanged.
			if ( jsons == null ) return;

			// DICOMデータセットに変換して、返却
			foreach ( var json in jsons )
			{
				// When given, TransferSyntax is recorded on each dataset as its original transfer
				// syntax.
				var ds = new DicomDataSet ( ValidationOptions.None );
				JsonToDicom ( json, ds );
				if ( TransferSyntax != null ) ds.m_originalTS = TransferSyntax;
				d.Add ( ds );
			}
		}

		static void JsonToDicom ( Dictionary<string,JsonAttribute> json, DicomDataSet ds )
		{
			// JSONの要素からDICOM要素に値を復元する
			foreach ( var pair in json )
			{
				try
				{
					uint intkey;
					if ( DicomGlobal.DescriptionAsSerializationTag )
					{
						// Descriptions are looked up in the data dictionary; a key with no match
						// is logged as a warning and skipped rather than failing.
						var dictitem = CDataDict.FindGE ( pair.Key, ds );
						if ( dictitem != null ) intkey = Utils.Grel ( dictitem.group, dictitem.element );
						else
						{
							CLogger.Log ( null, Direction.READ, LogLevel.WARNING, "No matching attribute found for '" + pair.Key + "'" );
							continue;
						}
					}
					// parse as hex integer string into uint
					else intkey = uint.Parse ( pair.Key, System.Globalization.NumberStyles.AllowHexSpecifier );

					var node = pair.Value;
					var d = node.vr;		// DicomVR type

					// Store value according to the kind of DICOM VR
					object value;
					// InlineBinary is checked first, then BulkDataURI, then Value.
					if ( node.InlineBinary == null )
					{
						if ( node.BulkDataURI != null )
						{
							// The object has a BulkDataURI
							ds.Add ( new DicomAttribute ( (Keyword)intkey, ds ) { VR = d, BulkDataUri = node.BulkDataURI } );
							continue;
						}

						// A missing Value still adds the attribute, with a null value.
						if ( node.Value == null ) value = null;
						else
						{
							switch ( d )
							{
							case "AT":		// AT : attribute tag
								var lst1 = new List<uint> ();
								// Each hex string is parsed back to a tag number, reversing the AT
								// formatting done on write.
								var enu2 = Enumerable.Cast<string> ( node.Value as IEnumerable ).GetEnumerator ();
								while ( enu2.MoveNext () )
								{
									string str1 = enu2.Current;
									lst1.Add ( uint.Parse ( str1, System.Globalization.NumberStyles.AllowHexSpecifier ) );
								}

								value = lst1;
								break;

							case "SQ":		// SQ : sequence
								var ds2 = new DicomDataSetCollection ();
								var enu1 = ( node.Value as IEnumerable<object> ).GetEnumerator ();
								while ( enu1.MoveNext () )
								{
									var current = enu1.Current;
									// Each item takes the parent's validation options and
									// validation dataset, and joins the collection before its
									// contents are filled.
									var ds1 = new DicomDataSet ()
									{
										ValidationOptions = ds.ValidationOptions,
										ValidationDataSet = ds.ValidationDataSet
									};
									ds2.Add ( ds1 );
									JsonToDicom ( current as Dictionary<string,JsonAttribute>, ds1 );
								}
								value = ds2;
								break;

							case "PN":		// PN : person name
								var lst = new List<string> ();

								var enu = ( node.Value as IEnumerable<JsonPersonName> ).GetEnumerator ();
								while ( enu.MoveNext () )
								{
									var str = "";
									var ideo = "";
									var phon = "";
									var current = enu.Current;
									if ( current.Alphabetic != null ) str = current.Alphabetic;
									if ( current.Ideographic != null ) ideo = current.Ideographic;
									if ( current.Phonetic != null ) phon = current.Phonetic;
									// The groups are joined with '=' and trailing separators
									// trimmed, so Alphabetic "A^B" alone gives "A^B", while only
									// Ideographic "C" gives "=C".
									lst.Add ( ( str + "=" + ideo + "=" + phon ).TrimEnd ( '=' ) );
								}
								value = lst;
								break;

							default:
								// Other VRs pass on the deserialized value unchanged.
								value = node.Value;
								break;
							}
						}
					}
					else
					{
						// This constructor is given the tag and bytes but not the VR from the
						// node.
						ds.Add ( new DicomAttribute ( (Keyword)intkey, node.InlineBinary, ds ) );
						continue;
					}

					ds.Add ( (Keyword)intkey, d, value );
				}
				catch ( Exception e )
				{
					DicomGlobal.Log ( "Error converting Json to DICOM : " + e.Message );
					if ( DicomGlobal.GetRegWord ( "ThrowJsonConversionError", 1 ) > 0 ) throw;
				}
			}
		}
		#endregion
	}
}
