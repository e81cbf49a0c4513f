using System.Collections.Generic;
using System.Xml.Serialization;

namespace WelroVo.DicomWeb.Formatters
{
   /// <summary>
   /// Root of the PS3.19 Native DICOM Model XML form: the top-level attributes of one data set.
   /// </summary>
   [XmlRoot( "NativeDicomModel", Namespace = "http://dicom.nema.org/PS3.19/models/NativeDICOM" )]
   public class NativeDicomModel
   {
      [XmlElement( "DicomAttribute" )]
      public List<DicomAttribute> Attributes = new List<DicomAttribute>();
   }

   /// <summary>
   /// One numbered value of an attribute, as text.
   /// </summary>
   public class Value
   {
      [XmlAttribute()]
      public int number;

      [XmlText()]
      public string content;
   }

   /// <summary>
   /// One numbered person name with its alphabetic, ideographic and phonetic groups.
   /// </summary>
   public class PersonName
   {
      [XmlAttribute()]
      public int number;

      public NamePart Alphabetic;
      public NamePart Ideographic;
      public NamePart Phonetic;
   }

   /// <summary>
   /// One person name group split into its five components.
   /// </summary>
   public class NamePart
   {
      public string FamilyName;
      public string GivenName;
      public string MiddleName;
      public string NamePrefix;
      public string NameSuffix;

      public NamePart()
      {
      }

      /// <summary>
      /// Splits a DICOM person name group ("Family^Given^Middle^Prefix^Suffix").
      /// </summary>
      public NamePart( string text )
      {
         var parts = ( text ?? "" ).Split( '^' );
         FamilyName = parts.Length > 0 && parts[0] != "" ? parts[0] : null;
         GivenName = parts.Length > 1 && parts[1] != "" ? parts[1] : null;
         MiddleName = parts.Length > 2 && parts[2] != "" ? parts[2] : null;
         NamePrefix = parts.Length > 3 && parts[3] != "" ? parts[3] : null;
         NameSuffix = parts.Length > 4 && parts[4] != "" ? parts[4] : null;
      }

      /// <summary>
      /// The group as DICOM person name text, components joined by '^', trailing ones dropped.
      /// </summary>
      public string DicomName()
      {
         return string.Join( "^", FamilyName, GivenName, MiddleName, NamePrefix, NameSuffix ).TrimEnd( '^' );
      }
   }
}
