/*
 * Attaches pixel data to the image's data set and derives display settings from it. Pixels come
 * either from a file or from a per-frame stream callback, and are held as compressed or
 * uncompressed data depending on whether the transfer syntax is encapsulated. A segmented palette
 * decoder expands the descriptor and data attributes into a lookup table. The window methods share
 * the WindowLevelSet and WindowWidthSet flags with m_level1 and m_width1. SetDefaultWindows fills
 * these values and raises the flags, and once both flags are set GetWLandWW stops waiting on
 * progressive decompression.
 */
using System;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Internal;
using WelroVo.Enums;
using WelroVo.InternalCodecs.JPEG2000;
using WelroVo.Internal.DicomCodecs;
using Ts = WelroVo.UIDs.TransferSyntaxes;

namespace WelroVo
{
	/// <summary>
	///  Represents a DICOM image in a DicomDataSet.
	/// </summary>
	internal partial class DicomImage : IDisposable
	{
		public void SetPixelFile(string FileName, string TransferSyntax, long InitialOffset, long FrameOffset)
		{
			if (Utils.IsEncapsulated(TransferSyntax))
			{
				// Each frame is loaded from the named file on demand, so nothing is read here.
				Func<int, Stream> getData = frame => DicomGlobal.LoadWords(FileName, frame);
				CPixelData pixelData = new CPixelDataCompressedOnDemand(TransferSyntax, getData, CacheMode);
				DicomAttribute attribute = new DicomAttribute(DataSet, pixelData);
				DataSet.Add(attribute);
				DataSet.m_originalTS = TransferSyntax;
			}
			else
			{
				// The uncompressed branch always declares its bytes as Explicit VR Little Endian,
				// whatever TransferSyntax was passed in, and leaves m_originalTS unchanged.
				CPixelDataUncompressedDisk pixelData = new CPixelDataUncompressedDisk();
				pixelData.SetPixelFile(FileName, InitialOffset, FrameOffset, Ts.ExplicitVRLittleEndian);
				DataSet.Add(new DicomAttribute(DataSet, pixelData));
			}
		}

		public void SetPixelDataAndImport(string TransferSyntax, int FrameCount, Func<int, Stream> GetData)
		{
			// NumberOfFrames is added before the pixels so that the on-demand data sees the frame
			// count.
			DataSet.Add(Keyword.NumberOfFrames, FrameCount);
			SetPixelData(TransferSyntax, GetData);
			IImporter impl = CodecGlobal.GetImportObject(TransferSyntax, true);
			// The cast needs an encapsulated TransferSyntax. Only the first frame's compressed
			// stream is opened, and it is used to read header information.
			Stream stream = (DataSet.Pixels as CPixelDataCompressedOnDemand).CompressedStream(1, DataSet);
			// ImportPixelData is false, so the importer only fills attributes from the stream and
			// the pixels stay on demand.
			ImportArguments iargs = new ImportArguments(DataSet, stream, TransferSyntax) { ImportPixelData = false };
			impl.Import(iargs);
			// The lossy type the importer found and the first frame's compressed byte length are
			// recorded.
			AddCompressionInfo(iargs.LossyType, stream.Length);
		}

		public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
		{
			if (Utils.IsEncapsulated(TransferSyntax))
			{
				CPixelData pixelData = new CPixelDataCompressedOnDemand(TransferSyntax, GetData, CacheMode);
				DataSet.Add(new DicomAttribute(DataSet, pixelData));
				DataSet.m_originalTS = TransferSyntax;
			}
			else
			{
				CPixelData pixelData = new CPixelDataUncompressedOnDemand(TransferSyntax, GetData, CacheMode);
				DicomAttribute attribute = new DicomAttribute(DataSet, pixelData);
				DataSet.Add(attribute);
				DataSet.m_originalTS = TransferSyntax;
			}
		}

		private ushort[] MakeSegmented(Keyword ndesc, Keyword ndata)
		{
			// The first descriptor word gives the entry count. The data words hold the opcode
			// stream, and their count comes from the attribute's byte length divided by 2.
			ushort[] table = Utils.ConvertByteArrayToUshortArray(DataSet.Element(ndesc).ByteArrayData);
			DicomAttribute dataAttribute = DataSet.Element(ndata);
			ushort[] data = Utils.ConvertByteArrayToUshortArray(dataAttribute.ByteArrayData);
			int datasize = (int)dataAttribute.len / 2;

			int points = table[0];
			// A stored count of 0 means 65536 entries.
			if (points == 0)
				points = 65536;
			ushort[] palette = Utils.NewUshort(points);
			int ppal = 0;
			MakeSegmented2(ref palette, ref ppal, points, data, 0, datasize, 65535);
			return palette;
		}

		private void MakeSegmented2(ref ushort[] palette, ref int ppal, int len, ushort[] table, int ptable, int tablesize, int maxops)
		{
			MakeSegmented2(ref palette, ref ppal, len, table, ptable, tablesize, maxops, false);
		}

		/// <summary>
		/// Each opcode is a type word followed by a count. The loop stops when it reaches maxops,
		/// runs out of table words, or fills the palette to len.
		/// </summary>
		private void MakeSegmented2(ref ushort[] palette, ref int ppal, int len, ushort[] table, int ptable, int tablesize, int maxops, bool indirect)
		{
			int ops = 0;
			len = Math.Min(len, palette.Length);
			tablesize = Math.Min(tablesize, table.Length);
			while (ops < maxops && ptable + 1 < tablesize && ppal < len)
			{
				int ops1 = table[ptable++];
				int points = table[ptable++];
				switch (ops1)
				{
					// Discrete segment: the next count words are copied directly into the palette.
					case 0:
						for (int n = 0; n < points && ptable < tablesize && ppal < len; n++)
							palette[ppal++] = table[ptable++];
						break;
					// Linear segment: a ramp runs from the last palette entry to x0. For example,
					// a previous entry of 100 with x0 = 200 and 4 points gives 125, 150, 175, 200.
					// It is skipped when the palette is still empty.
					case 1:
					{
						if (ptable >= tablesize)
							break;
						int x0 = table[ptable++];
						if (ppal == 0)
							break;
						int y0 = palette[ppal - 1];
						int n = 1;
						while (n <= points && ppal < len)
						{
							palette[ppal++] = (ushort)(y0 + (x0 - y0) * n / points);
							n++;
						}
						break;
					}
					// Indirect segment: two words form a byte offset, low word first. Halving it
					// gives a word index, and the decoder then replays count opcodes from there.
					// The indirect flag stops an indirect segment from nesting another one.
					case 2:
					{
						if (ptable + 1 >= tablesize)
							break;
						int offset = table[ptable++];
						offset += table[ptable++] << 16;
						offset /= 2;
						if (!indirect && offset >= 0 && offset < tablesize)
							MakeSegmented2(ref palette, ref ppal, len, table, offset, tablesize, points, true);
						break;
					}
					default:
						break;
				}
				ops++;
			}
		}

		/// <summary>
		/// Returns the window level and width for image display.
		/// </summary>
		/// <param name="wl">Specifies the nominal window level</param>
		/// <param name="ww">Specifies the nominal window width</param>
		/// <returns>True if successful</returns>
		internal bool GetWLandWW(out float wl, out float ww, bool Sync)
		{
			IProgressiveDecompressor dctor = null;
			PixelRequest req = null;

			// If either window value is still unset, the pixels may need full decompression before
			// the level and width mean anything.
			if (DataSet != null && !(WindowWidthSet && WindowLevelSet))
			{
				dctor = DataSet.DecompressorObject(DataSet.OriginalTS, Frame, false) as IProgressiveDecompressor;
				DicomDataSet ds = this.DataSet;
				req = ds.PixelRequestForWL(Sync ? RequestType.Synchronous : RequestType.Asynchronous);
				if (dctor != null && !dctor.AlreadyFullyDecompressed(req))
				{
					// For a progressive decompressor that has not fully decoded, a work item is
					// queued. An asynchronous caller gets false with zeros, and a synchronous
					// caller blocks until the request's event is signalled.
					JpipHandler.Add(new ExplicitQueueItem(this, req, 6000, true, true));
					if (!Sync)
					{
						ww = wl = 0.0f;
						return false;
					}
					req.Event.WaitOne();
				}
			}

			ww = Width;
			wl = Level;
			// A zero width is replaced by 1.
			if (ww == 0)
				ww = 1.0f;
			return true;
		}

		/// <summary>
		/// Sets some nominal defualt WindowLevel and WindowWidth. 
		/// The nominal defaults are set centered on the output range used for display.
		/// </summary>
		public void SetDefaultWindows()
		{
			SetDefaultWindows(false);
		}

		/// <param name="AutoSet">When AutoSet is false, and WindowCenter and WindowWidth attributes exist, from each an element of the VR is selected for the Width and Level, and WindowWidthSet and WindowLevelSet are set true.</param>
		internal void SetDefaultWindows(bool AutoSet)
		{
			float new_m_width1;
			float new_m_level1;
			DicomAttribute widthAttribute;
			DicomAttribute levelAttribute;
			DicomDataSet frame;
			bool found;
			DicomAttribute researde;

			// For 1-bit images the window is fixed at width 1 and level 0.5, and the search for
			// attributes is skipped.
			if (DataSet.BitsAllocated == 1)
			{
				new_m_width1 = 1.0f;
				new_m_level1 = 0.5f;
			}
			else
			{
				levelAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowCenter, 1);
				widthAttribute = DataSet.FindAttribute(Keyword.FrameVOILUTSequence, Keyword.WindowWidth, 1);
				frame = DataSet.FunctionalGroupDataSet(Keyword.FrameVOILUTSequence, 1);
				if (frame != null)
					VOILUTFunction = frame.VoiLUTFunction;
				else
					VOILUTFunction = DataSet.VoiLUTFunction;

				new_m_level1 = 0.0f;
				new_m_width1 = 0.0f;
				found = false;
				// The first value of WindowCenter and WindowWidth is used. If parsing fails, the
				// error is logged and the values stay at 0, so they are derived below.
				if (levelAttribute != null && widthAttribute != null && levelAttribute.ExistsWithValue && widthAttribute.ExistsWithValue)
				{
					try
					{
						new_m_level1 = Utils.FloatParse(levelAttribute.Component(1));
						new_m_width1 = Utils.FloatParse(widthAttribute.Component(1));
						found = true;
					}
					catch (Exception e)
					{
						CLogger.LogException(null, e, "Error in SetDefaultWindows");
					}
				}

				if (IsMono())
				{
					// With no usable width, the level is the midpoint of the pixel minimum and
					// maximum and the width is their span, with 1 used if the span is zero.
					if (new_m_width1 == 0)
					{
						float lw, rw;
						DataSet.GetMinAndMax(out rw, out lw, DicomGlobal.GetRegWord("HistogramTail", 0) / 1000.0f, ModalityLUT > 0, true, DataSet.PixelRequestForWL(RequestType.Synchronous));
						new_m_level1 = (lw + rw) / 2;
						new_m_width1 = Math.Abs(rw - lw);
						if (new_m_width1 == 0)
							new_m_width1 = 1.0f;
					}
				}
				else if (DataSet.EffectivePhotometricInterpretation == "PALETTE COLOR")
				{
					new_m_level1 = 128.0f;
					new_m_width1 = 256.0f;
				}
				else
				{
					// For other images the window is centred on the stored range. For example,
					// BitsStored 12 gives level 2048 and width 4095, and signed pixels move the
					// level to 0.
					new_m_level1 = 1 << (DataSet.BitsStored - 1);
					new_m_width1 = (1 << DataSet.BitsStored) - 1;
					if (DataSet[Keyword.PixelRepresentation].ToUshort() == 1)
						new_m_level1 = 0.0f;
				}

				researde = DataSet.Element(Keyword.RecommendedViewingMode);
				// A subtraction viewing mode centres the level on 0 unless explicit values were
				// found.
				if (!found && researde.ExistsWithValue && researde.String == "SUB")
					new_m_level1 = 0.0f;
			}

			// With AutoSet true, values that are already set are kept. In every case both flags
			// end up true.
			if (!AutoSet || !WindowWidthSet)
				m_width1 = new_m_width1;
			if (!AutoSet || !WindowLevelSet)
				m_level1 = new_m_level1;
			WindowLevelSet = true;
			WindowWidthSet = true;
		}

		internal void Make8BitPalettes(out byte[] redpal, out byte[] greenpal, out byte[] bluepal)
		{
			ushort[] red, green, blue;
			this.Make16BitPalettes(out red, out green, out blue);
			int points;
			// Allocations of up to 9 bits use a 256-entry palette, and wider ones use 65536
			// entries.
			if (DataSet.BitsAllocated <= 9)
				points = 256;
			else
				points = 65536;
			redpal = Utils.NewByte(points);
			greenpal = Utils.NewByte(points);
			bluepal = Utils.NewByte(points);
			for (int n = 0; n < points; n++)
			{
				// Only the high byte of each 16-bit entry is kept. For example, 51200 >> 8 gives
				// 200.
				redpal[n] = (byte)(red[n] >> 8);
				greenpal[n] = (byte)(green[n] >> 8);
				bluepal[n] = (byte)(blue[n] >> 8);
			}
		}
	}
}
