/*
 * Turns one DICOM JSON attribute object into a JsonAttribute, copying vr, InlineBinary and
 * BulkDataURI and choosing the type of Value from the vr string. The converter only reads:
 * CanWrite is false and WriteJson throws.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelroVo.DicomWeb.Internal
{
	internal class NodeConverter : JsonConverter
	{
		public override bool CanWrite { get { return false; } }

		public override bool CanConvert(Type objectType)
		{
			return objectType == typeof(JsonAttribute);
		}


		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject jObject = JObject.Load(reader);

			JsonAttribute jsonAttribute = new JsonAttribute();

			jsonAttribute.vr = (string)jObject["vr"];
			// The explicit JToken cast to byte[] decodes a base64 string token, and a missing key
			// gives null.
			jsonAttribute.InlineBinary = (byte[])jObject["InlineBinary"];
			jsonAttribute.BulkDataURI = (string)jObject["BulkDataURI"];
				
			// PN values become JsonPersonName lists, SQ values become lists of string-keyed
			// attribute dictionaries through the same serializer, any other vr gives a plain
			// object array, and a missing Value is null.
			if (jObject["Value"] != null)
			{
				if (jsonAttribute.vr == "PN")
					jsonAttribute.Value = jObject["Value"].ToObject<List<JsonPersonName>>(serializer);
				else
				if (jsonAttribute.vr == "SQ")
					jsonAttribute.Value = jObject["Value"].ToObject<List<Dictionary<string, JsonAttribute>>>(serializer);
				else
					jsonAttribute.Value = jObject["Value"].ToObject<object[]>(serializer);
			}
			else
				jsonAttribute.Value = null;

			return jsonAttribute;
		}

		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
