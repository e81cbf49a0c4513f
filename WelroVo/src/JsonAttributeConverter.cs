/*
 * Reads one DICOM JSON attribute object into a JsonAttribute, copying vr, InlineBinary and
 * BulkDataURI and shaping Value by vr; writing is switched off, so this converter only reads.
 */
using System;
using System.Collections.Generic;
using WelroVo.DicomWeb.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class JsonAttributeConverter : Newtonsoft.Json.JsonConverter
{
    public override bool CanWrite => false;

    public override bool CanConvert(Type objectType) => objectType == typeof(JsonAttribute);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        JObject obj = JObject.Load(reader);
        JsonAttribute value = new JsonAttribute();

        string vr = (string) obj["vr"];
        value.vr = vr;
        // Newtonsoft's byte[] conversion decodes a base64 string, and a missing key yields null.
        value.InlineBinary = (byte[]) obj["InlineBinary"];
        value.BulkDataURI = (string) obj["BulkDataURI"];

        JToken v = obj["Value"];
        if (v is null)
            value.Value = null;
        else if (value.vr == "PN")
            value.Value = v.ToObject<List<JsonPersonName>>(serializer);
        else if (value.vr == "SQ")
            value.Value = v.ToObject<List<Dictionary<string, JsonAttribute>>>(serializer);
        else
            value.Value = v.ToObject<object[]>(serializer);

        return value;
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
}
