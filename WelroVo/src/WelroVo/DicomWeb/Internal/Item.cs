/*
 * Represents one numbered sequence item in XML, holding its nested DicomAttribute elements in a
 * list that starts empty.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Formatters
{
   public class Item
   {
      [XmlElement( "DicomAttribute" )]
      public List<DicomAttribute> Attributes;

      private int numberField;

      [XmlAttribute()]
      public int number { get { return numberField; } set { numberField = value; } }

      public Item()
      {
         Attributes = new List<DicomAttribute>();
      }
   }
}
