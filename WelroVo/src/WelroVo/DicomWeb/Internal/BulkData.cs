/*
 * Describes an XML BulkData element whose uuid and uri attributes point to attribute data kept
 * outside the document.
 */
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Formatters
{
   public class BulkData
   {
      private string uuidField;
      private string urlField;

      [XmlAttribute()]
      public string uuid { get { return uuidField; } set { uuidField = value; } }

      [XmlAttribute()]
      public string uri { get { return urlField; } set { urlField = value; } }
   }
}
