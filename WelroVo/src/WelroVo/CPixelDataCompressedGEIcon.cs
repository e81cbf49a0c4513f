/*
 * Reads a compressed icon in one block, strips item headers, byte swapping and the trailing
 * delimiter, and stores the result as a single fragment. The source transfer syntax is chosen from
 * its leading bytes, while writes go to the base class.
 */
using System;
using WelroVo.IO;
using WelroVo.Internal;
using WelroVo.InternalCodecs.JPEG;

namespace WelroVo
{
	internal class CPixelDataCompressedGEIcon: CPixelDataCompressedMemory
	{
		internal CPixelDataCompressedGEIcon(string TS) : base(TS)
		{
		}

	
		internal override uint Transfer(CAssociationBase a, Direction d,DicomDataSet parent, uint len)
		{
			if (d != Direction.READ)
				return base.Transfer(a, d, parent, len);

			byte[] val=Utils.NewByte(len);
			Int32 idx =0;
			uint l=a.Exchange(d, val, ref idx, len,DataType.DATA,ItemLen(parent));

			//strip leading item headers
			while (val.Length >= 8 && val[0] == 0xFE && val[1] == 0xFF)
			{
				// Each leading FE FF header is 8 bytes; an item of length 4 or less is dropped
				// with its content, otherwise only the header is removed.
				uint itemlen = BitConverter.ToUInt32(val, 4);
				uint skip = 8;
				if (itemlen <= 4)
					skip += itemlen;
				if (skip > val.Length)
					break;
				byte[] rest = new byte[val.Length - skip];
				Array.Copy(val, skip, rest, 0, val.Length - skip);
				val = rest;
			}

			//byte swapped data
			if (val.Length >= 2 && val[0] != 0xFF && val[1] == 0xFF)
			{
				// Data starting D8 FF instead of FF D8 is swapped pair by pair, and an odd last
				// byte stays.
				for (int i = 0; i + 1 < val.Length; i += 2)
				{
					Utils.Swap(ref val[i], ref val[i+1]);
				}
			}

			//strip trailing delimiter
			if (val.Length >= 8 && val[val.Length - 8] == 0xFE && val[val.Length - 7] == 0xFF)
				Array.Resize(ref val, val.Length - 8);

			// FF 4F starts JPEG 2000; otherwise the start-of-frame marker picks the syntax, and no
			// marker marks the icon bad.
			if (val.Length >= 2 && val[0] == 0xFF && val[1] == 0x4F)
			{
				m_SourceTransferSyntax = UIDs.TransferSyntaxes.JPEG2000Lossy;
			}
			else
			{
				JPEG_Base.JpegMarker? m = JPEG_Base.GuessType(val);
				if (!m.HasValue)
					IsbadIcon = true;
				else if (m.Value == JPEG_Base.JpegMarker.M_SOF0)
					m_SourceTransferSyntax = UIDs.TransferSyntaxes.JPEGBaseline;
				else if (m.Value == JPEG_Base.JpegMarker.M_SOF1)
					m_SourceTransferSyntax = UIDs.TransferSyntaxes.JPEGExtended;
				else if (m.Value == JPEG_Base.JpegMarker.M_SOF3)
					m_SourceTransferSyntax = UIDs.TransferSyntaxes.JPEGLossless;
			}

			AddFragment(val);

			// Returns the exchanged count, not the stripped length.
			return l;
		}



	}
}
