/*
 * Receives uncompressed pixel data straight to a disk stream. On a read, it writes the pixel
 * header, records the stream and output position for delayed access, copies the bytes across
 * unchanged and flushes them. Writes are handled by the uncompressed writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelroVo.IO;

namespace WelroVo {
	internal class CPixelDataUncompressedReceiveToDisk: CPixelDataUncompressedDisk {
		private readonly Stream stream;
		internal CPixelDataUncompressedReceiveToDisk(Stream fs) {
			stream = fs;
		}

		internal override uint Transfer(CAssociationBase a, Direction d, DicomDataSet parent, uint len) {
			CAssociationBase assoc = parent.ReceiveToDiskAssociation;
			uint t = 0;
			// Odd lengths are raised by one, so the header and the copy both use the even length.
			if ((len & 1) > 0) //special handling for odd lengths
				len++;
			if (d == Direction.READ) {
				t += CPixelData.WritePixelHeader(assoc, len);
				SetDelayedStream(stream, assoc.totalout);
				a.CopyTo(assoc, len);
				assoc.Flush(DataType.DATA);
				t += len;
				return t;
			}
			switch (d) {
				case Direction.WRITE:
				case Direction.MOCKWRITE:
					t += WriteUncompressed(a, d, parent);
					break;
				default:
					t += len;
					break;
			}
			return t;
		}

		/// <summary>
		/// The delayed stream is passed by ref, so CRefCountedStream can replace the field when
		/// switching to read mode.
		/// </summary>
		internal override void ChangeFileToReadMode() => CRefCountedStream.ChangeFileToReadMode(ref DelayedStream);
	}
}
