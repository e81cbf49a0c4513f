/*
 * Holds one attribute in JSON form: its VR, a bulk data URI or inline bytes, or values written
 * through JsonAttributeConverter.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelroVo.DicomWeb.Internal
{
   public class JsonAttribute
   {
      public string vr { get; set; }

      public string BulkDataURI;
      public byte[] InlineBinary;

      [JsonConverter( typeof( JsonAttributeConverter ) )]
      public IEnumerable<object> Value;
   }
}
