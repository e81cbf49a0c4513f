/*
 * Reads and writes the data set's elements. The public Write overloads forward to WriteToStream or
 * WriteToBuffer, defaulting to Part 10 and Explicit VR Little Endian. WriteAttributes works in
 * both directions: with phase Unset it parses elements from the stream into this set, and with any
 * other phase it passes each element of a transcoded copy through ReadElement. Deflated syntaxes
 * recurse through a deflate layer, and read errors go through ShouldIgnoreException, which can end
 * parsing quietly instead of rethrowing. The rest maps photometric interpretation and sample size
 * to a draw type and builds pixel requests from a zoom factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.UIDs;
using System.IO.Compression;

using System.Linq;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
	{
		#region Write

		/// <summary>
		/// Writes this instance to the specified stream.
		/// Writes as Part10.
		/// </summary>
		public void Write(Stream Stream, string TransferSyntax)
		{
			WriteToStream(Stream, true, TransferSyntax, null, null, null);
		}

		/// <summary>
		/// Writes this instance to the specified stream.
		/// Writes as Part10.
		/// </summary>
		public void Write(Stream Stream, string TransferSyntax, DicomDataSet MetaHeader)
		{
			WriteToStream(Stream, true, TransferSyntax, null, MetaHeader, null);
		}

		/// <summary>
		/// Writes this instance to the specified stream.
		/// Uses: Explicit VR Transfer syntax.
		/// Writes as Part10.
		/// </summary>
		public void Write(Stream Stream)
		{
			WriteToStream(Stream, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
		}

		/// <summary>
		/// Quality goes through untouched as the fourth WriteToBuffer argument; all other Write
		/// overloads pass null there.
		/// </summary>
		public void Write(out byte[] Array, string TransferSyntax, object Quality)
		{
			WriteToBuffer(out Array, true, TransferSyntax, Quality, null, null);
		}

		/// <summary>
		/// Writes to the array.
		/// Uses: Explicit VR transfer syntax.
		/// </summary>
		public void Write(out byte[] Array, bool isPart10)
		{
			// The only overload that lets the caller turn off Part 10 output.
			WriteToBuffer(out Array, isPart10, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
		}

		/// <summary>
		/// Writes to the array as Part10 format.
		/// </summary>
		public void Write(out byte[] Array, string TransferSyntax)
		{
			WriteToBuffer(out Array, true, TransferSyntax, null, null, null);
		}

		/// <summary>
		/// Writes to the array in Part10 format.
		/// Uses: Explicit VR transfer syntax.
		/// </summary>
		public void Write(out byte[] Array)
		{
			WriteToBuffer(out Array, true, TransferSyntaxes.ExplicitVRLittleEndian, null, null, null);
		}

		#endregion
		#region Internal members

		internal uint WriteAttributes(DicomStreamBase stream, ProcessPhase phase)
		{
			uint length = 0;
			// Buffering is on only for the first element: the read loop clears it after each
			// ReadElement call.
			stream.IsBuffered = true;

			// A deflated stream (IsBigEndian holds the deflate flag, see SetTransferSyntax) is
			// handled by wrapping it in a deflate layer and recursing on the inner stream, so the
			// rest of this method only ever sees the unwrapped stream.
			if (stream.IsBigEndian)
			{
				TranscodingStream transcoder = new TranscodingStream(stream, phase);
				DeflateStream deflate;
				// Any phase other than Unset means output, so the same wrapper compresses when
				// writing and inflates when reading.
				if (phase != ProcessPhase.Unset)
					deflate = new DeflateStream(transcoder, CompressionMode.Compress);
				else
					deflate = new DeflateStream(transcoder, CompressionMode.Decompress);

				StreamPixelData inner = new StreamPixelData(deflate, false, phase, false, CompressedFrameStream);
				inner.SetTransferSyntax(DicomMediaUtilities.ToInflatedSyntax(stream.TransferSyntax));
				uint result = WriteAttributes(inner, phase);
				// The inner stream is finished before the deflate layer is flushed and closed, so
				// its last bytes are compressed; only then is the outer stream finished.
				if (phase == ProcessPhase.Pending)
				{
					inner.WriteSegmentValue(WorkflowState.Idle, phase, false);
					deflate.Flush();
					deflate.Close();
					stream.WriteSegmentValue(WorkflowState.Idle, phase, false);
				}
				return result;
			}

			// A read starts from an empty set whose syntax is taken from the stream.
			if (phase == ProcessPhase.Unset)
			{
				SetTransferSyntax(stream.TransferSyntax);
				attributes.Clear();
			}

			if (phase != ProcessPhase.Unset)
			{
				// The counter is prepared against this set and its pixels before Transcode, which
				// consumes it to build the copy that is emitted.
				stream.Counter.Prepare(Pixels, stream, this);
				DicomDataSet transcoded = Transcode(stream.Counter);
				IEnumerator<DicomAttribute> enumerator = ((IEnumerable<DicomAttribute>)transcoded).GetEnumerator();
				try
				{
					while (enumerator.MoveNext())
					{
						DicomAttribute current = enumerator.Current;
						length += current.ReadElement(stream, phase, transcoded);
					}
				}
				finally
				{
					if (enumerator != null) enumerator.Dispose();
				}
				return length;
			}

			try
			{
				while (stream.HasMoreData())
				{
					DicomAttribute attribute = new DicomAttribute(this);
					length += attribute.ReadElement(stream, phase, this);
					stream.IsBuffered = false;

					// Every element's length is counted, but some are never stored: element 0 of
					// any group, (0000,0001), (0008,0001), element FFFC, and anything not dirty or
					// read after the stream closed. For example, (0008,0001) adds its length and
					// is dropped.
					if (attribute._Element != 0)
					{
						bool lengthToEnd = (attribute._Group == 0 || attribute._Group == 8) && attribute._Element == 1;
						if (!lengthToEnd && attribute._Element != 0xFFFC && attribute.IsDirty && stream.IsStreamOpen)
							Add(attribute);
					}

					// An IgnoreAfterTag of 0 disables this; otherwise parsing ends right after
					// that tag is read.
					if (stream.ReadBehaviours().IgnoreAfterTag != 0 && stream.ReadBehaviours().IgnoreAfterTag == attribute.GetTag())
						stream.MarkAsFinished();
				}
			}
			catch (Exception ex)
			{
				// An ignored error ends the read with the elements parsed so far kept, and the
				// length gathered so far is returned.
				if (ShouldIgnoreException(stream, ex))
					stream.MarkAsFinished();
				else
					throw;
			}
			return length;
		}

		internal bool HasSupportedBitDepth()
		{
			// True only for sizes other than 8, 16 and 32; for example, 12 or 1 gives true.
			return BitsAllocated != 8 && BitsAllocated != 16 && BitsAllocated != 32;
		}

		internal DrawType GetDrawType()
		{
			string photometric = UncompressedPI;
			int bytes = Bytes;
			switch (photometric)
			{
				case "RGB":
					if (bytes == 1) return DrawType.RGB;
					if (bytes == 2) return DrawType.RGB16;
					// RGB with 4 bytes per sample, or any size other than 1 or 2, falls through to
					// UNCHANGED.
					break;
				case "BGR":
					return DrawType.BGR;
				case "YBR_RCT":
					return DrawType.YBR_RCT;
				case "YBR_ICT":
					return DrawType.YBR_ICT;
				case "PALETTE COLOR":
					if (bytes == 1) return DrawType.PALETTE8;
					if (bytes == 2) return DrawType.PALETTE16;
					break;
				default:
					// YBR_RCT and YBR_ICT are caught above, so only other YBR variants reach here.
					if (photometric.StartsWith("YBR")) return DrawType.YBR;
					if (!IsMonochromeImage()) break;
					// Unusual sizes bypass the byte count: BitsAllocated 1 gives MONO8, and 12
					// gives MONO32.
					if (HasSupportedBitDepth()) return BitsAllocated == 1 ? DrawType.MONO8 : DrawType.MONO32;
					if (bytes == 1) return DrawType.MONO8;
					if (bytes == 2) return DrawType.MONO16;
					if (bytes == 4) return DrawType.MONO32;
					break;
			}
			return DrawType.UNCHANGED;
		}

		private bool ShouldIgnoreException(DicomStreamBase stream, Exception exception = null)
		{
			var matcher = new ErrorMatcher();
			bool ignore = false;
			matcher.Error = exception as DicomException;

			if (matcher.Error != null)
			{
				if (stream.ReadBehaviours().IgnoreExceptions != null)
				{
					ignore |= stream.ReadBehaviours().IgnoreExceptions.Any(matcher.MatchesCode);
				}
				// Codes are matched only on DicomException. Code 0x3A is forgiven when the stream
				// supports random access or pixel data already holds a value.
				ignore |= (matcher.Error.Code == 0x3A && (stream.SupportsRandomAccess() || GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue)) ||
					(matcher.Error.Code == 0x1BC && ShouldIgnoreAfterPixels(stream.ReadBehaviours()));
			}
			// This applies to any exception type, so once pixel data is read, IgnoreAfterPixels
			// suppresses every later error.
			ignore |= ShouldIgnoreAfterPixels(stream.ReadBehaviours());
			return ignore;
		}

		private bool ShouldIgnoreAfterPixels(ReadBehaviours behaviours)
		{
			if (GetAttributeByKeyword(Keyword.PixelData).ExistsWithValue)
				return behaviours.IgnoreAfterPixels;
			return false;
		}

		#endregion

		internal PixelRequest CreatePixelRequest(Matrix matrix, int frame, RequestType requestType)
		{
			return CreateScaledPixelRequest(DicomGlobal.Zoom(matrix), frame, requestType);
		}

		internal PixelRequest CreateScaledPixelRequest(float zoom, int frame, RequestType requestType)
		{
			var decompressor = GetDecompressor(OriginalTS, frame, false);
			if (decompressor != null) return decompressor.BestRequest(zoom, requestType, this, frame);
			// Without a decompressor, the request covers the full area at scale 1 with all planes.
			return new PixelRequest(PixelRequest.FullArea, 1f, requestType, frame, Planes);
		}

		#region FrameSubSet

		public DicomDataSet FrameSubSet(IEnumerable<uint> Frames)
		{
			// Passing null as the second argument leaves that choice to CreateFrameExtract.
			return CreateFrameExtract(Frames, null);
		}

		#endregion
	}

}
