/*
 * Converts incoming values into the attribute's stored bytes and checks value multiplicity against
 * the data dictionary. String values are normalized according to the VR code, optionally
 * validated, encoded through the parent dataset's character set, and stored by SetValueBytes,
 * which pads the buffer to an even length. The group 32736, element 16 tag is sent to a frame
 * reader instead of the byte buffer. Helpers turn numbers or streams into raw bytes, format values
 * as invariant text, resolve the VR, and re-read elements from an in-memory byte array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;
using WelroVo.Validation;

namespace WelroVo
{
  public partial class DicomAttribute : IDisposable
  {
    internal void SetValueBytes(byte[] value, bool ownsData)
    {
      // For this tag, the bytes become frame data read as implicit little endian, and the data
      // buffer is left untouched.
      if (_Group == (ushort) 32736 && _Element == (ushort) 16)
      {
        this.pixels = FrameReader.CreateFromSource((object) value, TransferSyntaxes.ImplicitVRLittleEndian, this.ParentDataSet, ownsData);
        return;
      }
      int length = value.Length;
      // Rounds the length up to an even number, so 5 bytes get a 6-byte buffer.
      this.data = DicomMediaUtilities.CreateByteArray((long) (length + 1 & -2));
      // This pad byte is written before the copy, so an odd-length input leaves it in place: byte
      // 0 for one VR code and a space (32) for the others.
      if (DataLength != length)
        this.data[(int) (DataLength - 1U)] = (byte) (VR2 == (ushort) 21833 ? 0 : 32);
      value.CopyTo(this.data, 0);
    }

    private string NormalizeString(string value)
    {
      if (VR2 == (ushort) 17235)
        value = value.ToUpperInvariant();
      if (VR2 == (ushort) 17491 || VR2 == (ushort) 18771)
        value = value.Trim(DicomAttribute.PaddingChars2);
      return value;
    }

    private void SetStringValue(string value, bool validate)
    {
      value = this.NormalizeString(value);
      if (validate)
        this.ValidateValue(value, this.ParentDataSet.ValidationOptions);
      // The encoded array is passed with ownsData false.
      this.SetValueBytes(CharacterSetCodec.EncodeString(this.ParentDataSet, VR2, value), false);
    }

    internal void ValidateValue(string value, ValidationOptions options)
    {
      this.Validate(new ValidationContext(true, options), value, new Stack<ItemLocation>());
    }

    internal void ValidateAt(int count, string value, ValidationOptions options)
    {
      this.RunValidationRules(new ValidationContext(true, options), count, value, new Stack<ItemLocation>());
    }

    internal void RunValidationRules(ValidationContext context, int count, string value, Stack<ItemLocation> location)
    {
      ValidationOptions options = context.Options;
      // Multiplicity is checked only when detailed validation is on, the count is nonzero and the
      // VR is not a string VR.
      if (!options.Detailed || count == 0 || this.IsStringVR(VR2))
        return;
      // In query mode, more than one value is rejected except for one VR code and group 8 elements
      // 4449 to 4451.
      if (count > 1 && VR2 != (ushort) 21833 && options.ForQuery
          && !(_Group == (ushort) 8 && _Element >= (ushort) 4449 && _Element <= (ushort) 4451))
      {
        context.AddException(new ValidationException(850, count.ToString(), this.Tags, this, location, 0));
        return;
      }
      // The dictionary VM text is split on '-', so "1", "1-n", "2-2n" and "1-3" each take a
      // different branch below; int.Parse throws if the text before '-' is not numeric.
      string[] multiplicity = CDataDict.FindVM(_Group, _Element, this.ParentDataSet).Split('-', StringSplitOptions.None);
      int minimum = int.Parse(multiplicity[0]);
      if (multiplicity.Length == 1)
      {
        if (count != minimum && !(VR2 == (ushort) 21833 && options.ForQuery))
          context.AddException(new ValidationException(851, count, minimum, this.Tags, this, location, 0));
        return;
      }
      if (multiplicity[1] == "n")
      {
        if (count < minimum)
          context.AddException(new ValidationException(852, count, minimum, this.Tags, this, location, 0));
        return;
      }
      int nIndex = multiplicity[1].IndexOf("n");
      if (nIndex != -1)
      {
        // For "2-2n" the step is 2, so a count of 3 is rejected because 3 % 2 is not 0.
        int step = int.Parse(multiplicity[1].Substring(0, nIndex));
        if (count < minimum || count % step != 0)
          context.AddException(new ValidationException(853, count, minimum, step, this.Tags, this, location, 0));
        return;
      }
      int maximum = int.Parse(multiplicity[1]);
      if (count < minimum || count > maximum)
        context.AddException(new ValidationException(854, count, minimum, maximum, this.Tags, this, location, 0));
    }

    private byte[] ConvertToBytes(object value, TypeCode typeCode, bool swapWords)
    {
      if (value is Stream)
      {
        Stream stream = (Stream) value;
        byte[] buffer = new byte[stream.Length];
        stream.Position = 0L;
        int offset = 0;
        int read;
        // Read may return fewer bytes than asked for, so this loops until the buffer is full or
        // the stream returns 0.
        while (offset < buffer.Length && (read = stream.Read(buffer, offset, buffer.Length - offset)) > 0)
          offset += read;
        return buffer;
      }
      switch (typeCode)
      {
        case TypeCode.Byte:
          return new byte[1]
          {
            Convert.ToByte(value)
          };
        case TypeCode.Int16:
          return BitConverter.GetBytes(Convert.ToInt16(value));
        case TypeCode.UInt16:
          return BitConverter.GetBytes(Convert.ToUInt16(value));
        case TypeCode.Int32:
          return BitConverter.GetBytes(Convert.ToInt32(value));
        case TypeCode.UInt32:
          // With swapWords, the upper 16 bits are stored first; 65538 becomes the word 1 followed
          // by the word 2, each in BitConverter's byte order.
          if (swapWords)
          {
            byte[] destinationArray1 = DicomMediaUtilities.CreateByteArray(4L);
            uint uintValue = Convert.ToUInt32(value);
            Array.Copy(BitConverter.GetBytes((ushort) (uintValue >> 16)), 0, destinationArray1, 0, 2);
            Array.Copy(BitConverter.GetBytes((ushort) (uintValue & (uint) ushort.MaxValue)), 0, destinationArray1, 2, 2);
            return destinationArray1;
          }
          return BitConverter.GetBytes(Convert.ToUInt32(value));
        case TypeCode.Int64:
          return BitConverter.GetBytes(Convert.ToInt64(value));
        case TypeCode.Single:
          return BitConverter.GetBytes(Convert.ToSingle(value));
        case TypeCode.Double:
          return BitConverter.GetBytes(Convert.ToDouble(value));
        // Type codes not listed here, such as String or Boolean, give an empty array.
        default:
          return DicomMediaUtilities.CreateByteArray(0L);
      }
    }

    private static string FormatValue(object value, bool trimEndOnly)
    {
      // Unless PreserveDoublePrecision is set, a double is narrowed to float before formatting, so
      // fewer digits are printed.
      if (value is double && !DicomGlobal.PreserveDoublePrecision)
        value = Convert.ToSingle(value);
      if (value is QueryLevel && (QueryLevel) value == QueryLevel.IMAGE)
        return "IMAGE";
      // Invariant formatting keeps '.' as the decimal separator; trimEndOnly removes only trailing
      // PaddingChars, while the other path trims whitespace at both ends.
      if (trimEndOnly)
        return Convert.ToString(value, (IFormatProvider) NumberFormatInfo.InvariantInfo).TrimEnd(DicomAttribute.PaddingChars);
      return Convert.ToString(value, (IFormatProvider) NumberFormatInfo.InvariantInfo).Trim();
    }

    private void SetVRByKeyword(Keyword keyword, CVRType vr)
    {
      this.ResolveVR(DicomMediaUtilities.GetGroup(keyword), DicomMediaUtilities.GetElement(keyword), vr);
    }

    private void ResolveVR(ushort group, ushort element, CVRType vr)
    {
      // The dictionary lookup uses this attribute's own _Group and _Element, not the parameters,
      // and the result is resolved again with no dataset.
      if (vr == (ushort) 8224)
      {
        VR2 = CDataDict.FindVR(_Group, _Element, this.ParentDataSet);
        VR2 = this.ResolveVR((ushort) VR2, (DicomDataSet) null);
      }
      else
        VR2 = vr;
      if (group == (ushort) 32736 && element == (ushort) 16)
        VR2 = (CVRType) (ushort) 20548;
      // A VR of 20548 is kept only in group 32736; anywhere else it becomes 20311.
      if (VR2 == (ushort) 20548 && _Group != (ushort) 32736)
        VR2 = (CVRType) (ushort) 20311;
    }

    private void ReadFromBytes(byte[] bytes, DicomDataSet dataSet)
    {
      StreamPixelData reader = new StreamPixelData(new MemoryStream(bytes), true, ProcessPhase.Unset, true, null);
      UID syntax = this.TransferSyntax;
      // When the attribute has no transfer syntax, the dataset's original one is used.
      if (syntax == null)
        syntax = (UID) dataSet.OriginalTS;
      reader.SetTransferSyntax((string) syntax);
      reader.readBehaviours = DicomGlobal.DefaultReadBehaviour;
      if (reader.readBehaviours == null)
        reader.readBehaviours = new ReadBehaviours();
      // Sequences are always loaded during this call, whatever the global read behaviour says.
      reader.readBehaviours.DelayedSequenceLoad = false;
      reader.Stage(1);
      // Elements are read from DataOffset, bounded by the byte array's length.
      reader.Position = DataOffset;
      this.ReadElements(reader, ProcessPhase.Unset, dataSet, (uint) bytes.Length, false, out bool _);
    }
  }
}
