/*
 * Converts a rectangle of decoded source pixels into a destination pixel buffer, and registers
 * file-backed pixel data on the renderer's data set. CopyPixelData picks a loop by the pair of
 * source and destination DrawType values. Each loop maps destination rows and columns to source
 * indexes through caller-built offset tables, then passes each sample through lookup tables from a
 * PaletteLut or through a colour-space formula. For any pair without a loop it returns and writes
 * nothing. AddFileAttribute picks a stream cache or a frame writer by whether the transfer syntax
 * is encapsulated, and adds the resulting DicomAttribute to DataSet.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using WelroVo;

internal partial class ImageRenderer : IDisposable
{
	/// <summary>
	/// Fills destination rows startRow up to endRow and columns startColumn up to endColumn, with
	/// both end bounds excluded; if either range is empty, nothing is written. destStride is the
	/// byte distance between destination rows and pixelStride the byte distance between destination
	/// pixels. For each pixel, rowOffsets[row] + columnOffsets[column] gives the source index, so
	/// the tables decide which source pixel feeds each output and may repeat or skip source pixels.
	/// 16-bit gray output goes to destBytes when it is non-null, otherwise to destWords; every
	/// other output needs destBytes.
	/// </summary>
	private void CopyPixelData(byte[] destBytes, ushort[] destWords, DrawType destType, int destStride, int pixelStride, int destDepth, int componentCount, DrawType sourceType, byte[] sourceBytes, ushort[] sourceWords, uint[] sourceValues, int secondOffset, int thirdOffset, PaletteLut palette, int[] rowOffsets, int[] columnOffsets, int destOffset, int startColumn, int endColumn, int startRow, int endRow)
	{
		// All eight tables are read before any dispatch, so palette must be non-null even for
		// pairs that write nothing. lutWords and lutBytes come from the green accessors and serve
		// as the single-channel table for gray and index outputs; the red, green and blue tables
		// serve colour expansion and luminance.
		ushort[] lutWords = palette.GreenWords();
		ushort[] redWords = palette.SelectRedWords();
		ushort[] greenWords = palette.SelectGreenWords();
		ushort[] blueWords = palette.SelectBlueWords();
		byte[] lutBytes = palette.GreenBytes();
		byte[] redBytes = palette.SelectRedBytes();
		byte[] greenBytes = palette.SelectGreenBytes();
		byte[] blueBytes = palette.SelectBlueBytes();
		// PALETTE16 input reads through this alias of sourceWords.
		ushort[] paletteWords = sourceWords;
		// Moves the base to the first column, so a pixel's address is destOffset + startColumn *
		// pixelStride + destStride * row. For example, destOffset 0, startColumn 10, pixelStride
		// 3, destStride 300 and row 2 put the first pixel at byte 630. Rows are placed by their
		// absolute index, not relative to startRow.
		destOffset += startColumn * pixelStride;
		switch (sourceType)
		{
		// 8-bit gray input: each source byte indexes the table directly, so the tables need at
		// least 256 entries.
		case DrawType.MONO8:
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					// A non-null byte buffer takes priority; destWords is only touched when
					// destBytes is null.
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							// Writes the two bytes of the looked-up value in the platform's byte
							// order through a temporary array.
							Array.Copy(BitConverter.GetBytes(lutWords[(int)sourceBytes[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						// Turns the byte offset and byte stride into ushort indexes, e.g. byte
						// offset 820 with pixelStride 2 becomes word index 410 with step 1. Both
						// values need to be even, because integer division drops an odd remainder.
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)sourceBytes[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.RGB:
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// Gray becomes a colour pixel by writing the same table value to all three
						// bytes, so RGB and BGR share this loop.
						destBytes[dest] = (destBytes[dest + 1] = (destBytes[dest + 2] = lutBytes[(int)sourceBytes[src]]));
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// 16-bit gray input: each sample indexes the table, so the tables must cover every value
		// that occurs, up to 65536 entries.
		case DrawType.MONO16:
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					// When the first and last column offsets equal their own indexes, the column
					// table is treated as identity and the column number is used as the source
					// offset directly. Only those two entries are checked.
					if (columnOffsets[0] == 0 && columnOffsets[endColumn - 1] == endColumn - 1)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							destBytes[dest] = lutBytes[(int)sourceWords[rowBase + column]];
							dest += pixelStride;
						}
					}
					else
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							destBytes[dest] = lutBytes[(int)sourceWords[rowBase + colOffset]];
							dest += pixelStride;
						}
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(lutWords[(int)sourceWords[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						dest /= 2;
						int step = pixelStride / 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)sourceWords[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.RGB:
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = (destBytes[dest + 1] = (destBytes[dest + 2] = lutBytes[(int)sourceWords[src]]));
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// 32-bit input uses a linear window instead of a table: low is the cached value minus half
		// the level, and range is the level. Both are truncated to long.
		case DrawType.MONO32:
		{
			long low = (long)(this.GetCachedValue() - this.GetLevel() / 2f);
			long range = (long)this.GetLevel();
			// RGB and BGR are handled in the else branch. MONO8 falls through to the loop after
			// this if. Any other destination returns.
			if (destType != DrawType.RGB && destType != DrawType.BGR)
			{
				if (destType != DrawType.MONO8)
				{
					return;
				}
			}
			else
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// Maps low..low+range onto 0..256 and then clamps to 0..255. With a cached
						// value of 1000 and a level of 400, low is 800: sample 1000 gives
						// 256*200/400 = 128, sample 700 gives a negative result that becomes 0,
						// and sample 1200 gives 256, which becomes 255. A level below 1 makes
						// range 0, and the long division then throws DivideByZeroException.
						long value = 256L * ((long)sourceValues[src] - low) / range;
						if (value < 0L)
						{
							value = 0L;
						}
						if (value > 255L)
						{
							value = 255L;
						}
						destBytes[dest] = (destBytes[dest + 1] = (destBytes[dest + 2] = (byte)value));
						dest += pixelStride;
					}
				}
				return;
			}
			// Only MONO8 reaches here; it uses the same window and clamp but writes one byte per
			// pixel.
			for (int row = startRow; row < endRow; row++)
			{
				int dest = destOffset + destStride * row;
				int rowBase = rowOffsets[row];
				for (int column = startColumn; column < endColumn; column++)
				{
					int colOffset = columnOffsets[column];
					int src = rowBase + colOffset;
					long value = 256L * ((long)sourceValues[src] - low) / range;
					if (value < 0L)
					{
						value = 0L;
					}
					if (value > 255L)
					{
						value = 255L;
					}
					destBytes[dest] = (byte)value;
					dest += pixelStride;
				}
			}
			return;
		}
		// 16-bit three-component input: the first component is at src, and the second and third
		// are at src + secondOffset and src + thirdOffset. The caller's offsets therefore choose
		// between interleaved and separated layouts.
		case DrawType.RGB16:
		{
			byte[] firstLut = palette.SelectRedBytes();
			byte[] secondLut = palette.SelectGreenBytes();
			byte[] thirdLut = palette.SelectBlueBytes();
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// Each component goes through its own channel table before the weighted
						// luminance is taken.
						destBytes[dest] = DicomMediaUtilities.WeightedLuminanceByte(redBytes[(int)sourceWords[src]], greenBytes[(int)sourceWords[src + secondOffset]], blueBytes[(int)sourceWords[src + thirdOffset]]);
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							// The 16-bit gray result uses the word tables, while the 8-bit case
							// uses the byte tables.
							Array.Copy(BitConverter.GetBytes(DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceWords[src]], greenWords[(int)sourceWords[src + secondOffset]], blueWords[(int)sourceWords[src + thirdOffset]])), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceWords[src]], greenWords[(int)sourceWords[src + secondOffset]], blueWords[(int)sourceWords[src + thirdOffset]]);
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = firstLut[(int)sourceWords[src]];
						destBytes[dest + 1] = secondLut[(int)sourceWords[src + secondOffset]];
						destBytes[dest + 2] = thirdLut[(int)sourceWords[src + thirdOffset]];
						dest += pixelStride;
					}
				}
				return;
			}
			// For BGR output, the third component's table value is written first and the first
			// component's last, reversing byte order without changing which table each component
			// uses.
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = thirdLut[(int)sourceWords[src + thirdOffset]];
						destBytes[dest + 1] = secondLut[(int)sourceWords[src + secondOffset]];
						destBytes[dest + 2] = firstLut[(int)sourceWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		}
		// 8-bit three-component input, laid out the same way as the 16-bit case, with the first
		// component at src.
		case DrawType.RGB:
		{
			byte[] firstLut = palette.SelectRedBytes();
			byte[] secondLut = palette.SelectGreenBytes();
			byte[] thirdLut = palette.SelectBlueBytes();
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// The 8-bit gray result weighs the raw bytes without any table, unlike the
						// 16-bit result below, which passes each byte through the word tables
						// first.
						destBytes[dest] = DicomMediaUtilities.WeightedLuminanceByte(sourceBytes[src], sourceBytes[src + secondOffset], sourceBytes[src + thirdOffset]);
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceBytes[src]], greenWords[(int)sourceBytes[src + secondOffset]], blueWords[(int)sourceBytes[src + thirdOffset]])), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceBytes[src]], greenWords[(int)sourceBytes[src + secondOffset]], blueWords[(int)sourceBytes[src + thirdOffset]]);
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = firstLut[(int)sourceBytes[src]];
						destBytes[dest + 1] = secondLut[(int)sourceBytes[src + secondOffset]];
						destBytes[dest + 2] = thirdLut[(int)sourceBytes[src + thirdOffset]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = thirdLut[(int)sourceBytes[src + thirdOffset]];
						destBytes[dest + 1] = secondLut[(int)sourceBytes[src + secondOffset]];
						destBytes[dest + 2] = firstLut[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		}
		// For BGR input the tables are assigned in reverse: firstLut is the blue table and is
		// applied to the sample at src, which holds blue.
		case DrawType.BGR:
		{
			byte[] thirdLut = palette.SelectRedBytes();
			byte[] secondLut = palette.SelectGreenBytes();
			byte[] firstLut = palette.SelectBlueBytes();
			switch (destType)
			{
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// Same order in and out, so each byte passes through its own channel table
						// in place.
						destBytes[dest] = firstLut[(int)sourceBytes[src]];
						destBytes[dest + 1] = secondLut[(int)sourceBytes[src + secondOffset]];
						destBytes[dest + 2] = thirdLut[(int)sourceBytes[src + thirdOffset]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// The red sample, at src + thirdOffset, goes to byte 0 to produce RGB
						// order.
						destBytes[dest] = thirdLut[(int)sourceBytes[src + thirdOffset]];
						destBytes[dest + 1] = secondLut[(int)sourceBytes[src + secondOffset]];
						destBytes[dest + 2] = firstLut[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// The arguments are reordered so that red, green and blue reach the
						// luminance helper in the same order as the RGB case.
						destBytes[dest] = DicomMediaUtilities.WeightedLuminanceByte(sourceBytes[src + thirdOffset], sourceBytes[src + secondOffset], sourceBytes[src]);
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							// The blue sample at src goes through blueWords, matching each word
							// table to its own channel.
							Array.Copy(BitConverter.GetBytes(DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceBytes[src + thirdOffset]], greenWords[(int)sourceBytes[src + secondOffset]], blueWords[(int)sourceBytes[src]])), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = DicomMediaUtilities.WeightedLuminanceUShort(redWords[(int)sourceBytes[src + thirdOffset]], greenWords[(int)sourceBytes[src + secondOffset]], blueWords[(int)sourceBytes[src]]);
							dest += step;
						}
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		}
		// 8-bit index input: gray and index outputs map through the single table, and colour
		// outputs expand each index through the three channel tables.
		case DrawType.PALETTE8:
			switch (destType)
			{
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(lutWords[(int)sourceBytes[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)sourceBytes[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// One index feeds all three tables; BGR writes the blue table's value
						// first.
						destBytes[dest] = blueBytes[(int)sourceBytes[src]];
						destBytes[dest + 1] = greenBytes[(int)sourceBytes[src]];
						destBytes[dest + 2] = redBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = redBytes[(int)sourceBytes[src]];
						destBytes[dest + 1] = greenBytes[(int)sourceBytes[src]];
						destBytes[dest + 2] = blueBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// 16-bit index input works like the 8-bit case, but the tables must cover every index that
		// occurs.
		case DrawType.PALETTE16:
			switch (destType)
			{
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)paletteWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)paletteWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(lutWords[(int)paletteWords[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)paletteWords[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = blueBytes[(int)paletteWords[src]];
						destBytes[dest + 1] = greenBytes[(int)paletteWords[src]];
						destBytes[dest + 2] = redBytes[(int)paletteWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = redBytes[(int)paletteWords[src]];
						destBytes[dest + 1] = greenBytes[(int)paletteWords[src]];
						destBytes[dest + 2] = blueBytes[(int)paletteWords[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// Gray and index outputs of YCbCr input use only the luma sample at src, mapped through
		// the table; the chroma samples are ignored.
		case DrawType.YBR:
		case DrawType.YBR_ICT:
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(lutWords[(int)sourceBytes[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)sourceBytes[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						// The chroma samples are centred on 128, so 128 means no colour.
						int cb = (int)sourceBytes[src + secondOffset] - 128;
						int cr = (int)sourceBytes[src + thirdOffset] - 128;
						int luma = (int)sourceBytes[src];
						// Applies R = Y + 1.402 Cr, G = Y - 0.344 Cb - 0.714 Cr and B = Y + 1.772
						// Cb, using integer thousandths and clamping each result to a byte. For Y
						// 100, Cb 128 and Cr 228, cb is 0 and cr is 100, giving B 100, G 100 - 71
						// = 29 and R 100 + 140 = 240. Integer division truncates toward zero, so
						// cb -1 adds -1, not -2, to blue.
						destBytes[dest] = DicomMediaUtilities.ClampToByte(luma + 1772 * cb / 1000);
						destBytes[dest + 1] = DicomMediaUtilities.ClampToByte(luma - 344 * cb / 1000 - 714 * cr / 1000);
						destBytes[dest + 2] = DicomMediaUtilities.ClampToByte(luma + cr * 1402 / 1000);
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						int cb = (int)sourceBytes[src + secondOffset] - 128;
						int cr = (int)sourceBytes[src + thirdOffset] - 128;
						int luma = (int)sourceBytes[src];
						// The same formulas as the BGR case, with red written to byte 0 and blue
						// to byte 2.
						destBytes[dest] = DicomMediaUtilities.ClampToByte(luma + cr * 1402 / 1000);
						destBytes[dest + 1] = DicomMediaUtilities.ClampToByte(luma - 344 * cb / 1000 - 714 * cr / 1000);
						destBytes[dest + 2] = DicomMediaUtilities.ClampToByte(luma + 1772 * cb / 1000);
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// Gray and index outputs use only the first sample, as in the YCbCr case.
		case DrawType.YBR_RCT:
			switch (destType)
			{
			case DrawType.MONO8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.PALETTE8:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						destBytes[dest] = lutBytes[(int)sourceBytes[src]];
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.MONO16:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					if (destBytes != null)
					{
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							Array.Copy(BitConverter.GetBytes(lutWords[(int)sourceBytes[src]]), 0, destBytes, dest, 2);
							dest += pixelStride;
						}
					}
					else
					{
						int step = pixelStride / 2;
						dest /= 2;
						for (int column = startColumn; column < endColumn; column++)
						{
							int colOffset = columnOffsets[column];
							int src = rowBase + colOffset;
							destWords[dest] = lutWords[(int)sourceBytes[src]];
							dest += step;
						}
					}
				}
				return;
			}
			case DrawType.BGR:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						int cb = (int)sourceBytes[src + secondOffset] - 128;
						int cr = (int)sourceBytes[src + thirdOffset] - 128;
						// Green has to be written first, because blue and red are computed by
						// reading it back from the destination, so they add the clamped green. For
						// Y 100, Cb 140 and Cr 120, cb is 12 and cr is -8. Green is then 100 - 4/4
						// = 99, blue is 12 + 99 = 111 and red is -8 + 99 = 91. The division
						// truncates toward zero.
						destBytes[dest + 1] = DicomMediaUtilities.ClampToByte((int)sourceBytes[src] - (cb + cr) / 4);
						destBytes[dest] = DicomMediaUtilities.ClampToByte(cb + (int)destBytes[dest + 1]);
						destBytes[dest + 2] = DicomMediaUtilities.ClampToByte(cr + (int)destBytes[dest + 1]);
						dest += pixelStride;
					}
				}
				return;
			}
			case DrawType.RGB:
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						int cb = (int)sourceBytes[src + secondOffset] - 128;
						int cr = (int)sourceBytes[src + thirdOffset] - 128;
						destBytes[dest + 1] = DicomMediaUtilities.ClampToByte((int)sourceBytes[src] - (cb + cr) / 4);
						// Same steps as BGR, with blue written to byte 2 and red to byte 0.
						destBytes[dest + 2] = DicomMediaUtilities.ClampToByte(cb + (int)destBytes[dest + 1]);
						destBytes[dest] = DicomMediaUtilities.ClampToByte(cr + (int)destBytes[dest + 1]);
						dest += pixelStride;
					}
				}
				return;
			}
			default:
				return;
			}
			break;
		// Pass-through copy with no table; it runs only when the destination is also UNCHANGED,
		// and writes nothing otherwise.
		case DrawType.UNCHANGED:
			if (destType == DrawType.UNCHANGED)
			{
				for (int row = startRow; row < endRow; row++)
				{
					int dest = destOffset + destStride * row;
					int rowBase = rowOffsets[row];
					for (int column = startColumn; column < endColumn; column++)
					{
						int colOffset = columnOffsets[column];
						int src = rowBase + colOffset;
						for (int component = 0; component < componentCount; component++)
						{
							// Destination components are packed one byte apart, while source
							// components are read secondOffset bytes apart. For example,
							// componentCount 3 with secondOffset 1 copies three adjacent bytes.
							destBytes[dest + component] = sourceBytes[src + secondOffset * component];
						}
						dest += pixelStride;
					}
				}
			}
			return;
		default:
			return;
		}
	}

	/// <summary>
	/// Registers pixel data held in a file as a new attribute in DataSet. An encapsulated transfer
	/// syntax gets a stream cache, and any other syntax gets a frame writer over the byte range
	/// given by offset and length.
	/// </summary>
	public void AddFileAttribute(string fileName, string transferSyntax, long offset, long length)
	{
		ImageRenderer.FileSource source = new ImageRenderer.FileSource();
		source.Path = fileName;
		if (DicomMediaUtilities.IsEncapsulated(transferSyntax))
		{
			// The cache is given source.OpenStream as a delegate rather than an already-open
			// stream, together with the renderer's cache mode. In this branch offset and length
			// are not passed on.
			StreamCache cache = new StreamCache(transferSyntax, new Func<int, Stream>(source.OpenStream), this.GetCacheMode());
			DicomAttribute dicomAttribute = new DicomAttribute(ExtractDataSet(this), cache);
			this.DataSet.Add(dicomAttribute);
			// cacheKey is set to the transfer syntax only on this encapsulated path; the other
			// path leaves it unchanged.
			this.DataSet.cacheKey = transferSyntax;
			return;
		}
		FrameWriterBase2 writer = new FrameWriterBase2();
		// offset and length locate the raw pixel bytes in the file. The writer is given
		// ExplicitVRLittleEndian, whatever transferSyntax was passed in.
		writer.SetPixelFile(source.Path, offset, length, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
		this.DataSet.Add(new DicomAttribute(ExtractDataSet(this), writer));
	}
}
