/*
 * Holds the alphabetic, ideographic and phonetic groups of one person name for JSON.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WelroVo.DicomWeb.Internal
{
   public class JsonPersonName
   {
      public string Alphabetic { get; set; }

      public string Ideographic { get; set; }

      public string Phonetic { get; set; }
   }
}
