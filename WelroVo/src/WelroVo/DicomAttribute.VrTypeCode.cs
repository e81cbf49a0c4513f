/*
 * Maps the attribute's two-letter VR2 code to an element type, an element size in bytes and
 * whether values are tags. Any code not listed falls back to String with size 1.
 */
using System;
using System.Runtime.CompilerServices;
namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		private void ParseVrTypeCode(out bool isTag, out int size, out TypeCode typeCode)
		{
			isTag = false;
			// Each case packs two ASCII letters with the first letter in the high byte, so 'A','T'
			// gives 0x4154; VR2 is matched in that order.
			switch ((ushort)VR2)
			{
			// Tags are read as one 4-byte unsigned value and flagged through isTag.
			case ('A' << 8) | 'T':
				typeCode = TypeCode.UInt32;
				size = 4;
				isTag = true;
				return;
			case ('O' << 8) | 'B':
			case ('U' << 8) | 'N':
				typeCode = TypeCode.Byte;
				size = 1;
				return;
			case ('O' << 8) | 'W':
			case ('U' << 8) | 'S':
			case ('Z' << 8) | '3':
				typeCode = TypeCode.UInt16;
				size = 2;
				return;
			case ('S' << 8) | 'S':
			case ('Z' << 8) | '2':
			case ('Z' << 8) | '5':
				typeCode = TypeCode.Int16;
				size = 2;
				return;
			case ('O' << 8) | 'L':
			case ('U' << 8) | 'L':
				typeCode = TypeCode.UInt32;
				size = 4;
				return;
			case ('S' << 8) | 'L':
				typeCode = TypeCode.Int32;
				size = 4;
				return;
			case ('F' << 8) | 'D':
			case ('O' << 8) | 'D':
				typeCode = TypeCode.Double;
				size = 8;
				return;
			case ('F' << 8) | 'L':
			case ('O' << 8) | 'F':
				typeCode = TypeCode.Single;
				size = 4;
				return;
			default:
				typeCode = TypeCode.String;
				size = 1;
				return;
			}
		}
	}
}
