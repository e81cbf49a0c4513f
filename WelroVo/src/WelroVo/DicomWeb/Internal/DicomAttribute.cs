/*
 * Models one DICOM attribute for XML serialization. vr, tag, keyword and privateCreator are
 * written as XML attributes. The value is written as inline binary, a BulkData reference, repeated
 * Value or PersonName elements, or nested Item elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Formatters
{
   public class DicomAttribute
   {
      private string vrField;
      private string tagField;
      private string keywordField;
      private string privateCreatorField;

      [XmlElement( "InlineBinary" )]
      public byte[] InlineBinary;

      [XmlElement( "BulkData" )]
      public BulkData BulkData;

      [XmlElement( "Value" )]
      public List<Value> Values;

      [XmlElement( "PersonName" )]
      public List<PersonName> PersonNames;

      [XmlElement( "Item" )]
      public List<Item> Items;

      [XmlAttribute()]
      public string vr { get { return vrField; } set { vrField = value; } }


      [XmlAttribute()]
      public string tag { get { return tagField; } set { tagField = value; } }

      [XmlAttribute()]
      public string keyword { get { return keywordField; } set { keywordField = value; } }

      [XmlAttribute()]
      public string privateCreator { get { return privateCreatorField; } set { privateCreatorField = value; } }

      /// <summary>
      /// The lists start empty so callers can append to them without null checks; an empty list
      /// writes no elements.
      /// </summary>
      public DicomAttribute()
      {
         Values = new List<Value>();
         PersonNames = new List<PersonName>();
         Items = new List<Item>();
      }
   }
}
