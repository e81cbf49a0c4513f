/*
 * Prepares one encapsulated fragment for storage during the Unset phase and leaves every other
 * phase to the base writer. It reads the raw value and strips leading item headers. It undoes byte
 * swapping and drops a trailing delimiter. It then picks a transfer syntax from the bytes the
 * fragment starts with before adding it.
 */
using System;
using WelroVo;
using WelroVo.InternalCodecs.JPEG;

internal class PixelDataElement : EncapsulatedFrameWriter
{
	internal PixelDataElement(string name) : base(name)
	{
	}

	internal override uint WriteFrame(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length)
	{
		if (phase != ProcessPhase.Unset)
			return base.WriteFrame(stream, phase, dataSet, length);

		byte[] data = DicomMediaUtilities.CreateByteArray((long)length);
		int offset = 0;
		// The fragment count from the data set is passed along so the stream can size the
		// transfer. The uint returned here is the method's result whatever the cleanup below does.
		uint result = stream.TransferValue(phase, data, ref offset, length, WorkflowState.Idle, GetFragmentCount(dataSet));

		// leading item headers, together with an offset table of at most one entry
		while (data.Length >= 8 && data[0] == 0xFE && data[1] == 0xFF)
		{
			uint itemLength = BitConverter.ToUInt32(data, 4);
			uint skip = 8;
			// Only items of at most four bytes lose their body too, so a single offset entry is
			// dropped. For larger items only the 8-byte header goes, and the loop then checks the
			// body. For example, itemLength 4 removes 12 bytes.
			if (itemLength <= 4)
				skip += itemLength;

			byte[] trimmed = new byte[data.Length - (long)skip];
			Array.Copy(data, (long)skip, trimmed, 0L, data.Length - skip);
			data = trimmed;
		}

		// byte swapped markers
		if (data.Length >= 2 && data[0] != 0xFF && data[1] == 0xFF)
		{
			// Adjacent bytes are swapped pairwise, and an odd final byte stays where it is.
			for (int i = 0; i + 1 < data.Length; i += 2)
				DicomMediaUtilities.Swap<byte>(ref data[i], ref data[i + 1]);
		}

		// trailing sequence delimiter
		if (data.Length >= 8 && data[data.Length - 8] == 0xFE && data[data.Length - 7] == 0xFF)
			Array.Resize(ref data, data.Length - 8);

		if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0x4F)
		{
			TransferSyntaxUid = WelroVo.UIDs.TransferSyntaxes.JPEG2000Lossy;
		}
		else
		{
			JPEG_Base.JpegMarker? marker = JPEG_Base.GuessType(data);
			if (!marker.HasValue)
			{
				// When no marker is recognised, the data is only flagged as cached. A recognised
				// marker other than the three below also leaves the transfer syntax unchanged.
				IsCached = true;
			}
			else
			{
				JPEG_Base.JpegMarker frameMarker = marker.Value;
				if (frameMarker == JPEG_Base.JpegMarker.M_SOF0)
					TransferSyntaxUid = WelroVo.UIDs.TransferSyntaxes.JPEGBaseline;
				else if (frameMarker == JPEG_Base.JpegMarker.M_SOF1)
					TransferSyntaxUid = WelroVo.UIDs.TransferSyntaxes.JPEGExtended;
				else if (frameMarker == JPEG_Base.JpegMarker.M_SOF3)
					TransferSyntaxUid = WelroVo.UIDs.TransferSyntaxes.JPEGLossless;
			}
		}

		AddFragmentBytes(data);
		return result;
	}
}
