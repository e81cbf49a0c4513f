/*
 * Decodes and encodes lossless JPEG pixel data through the internal JPEG_Lossless coder. Both
 * directions use the caller's array directly when its element type matches the sample width, and
 * otherwise go through a temporary ushort buffer copied byte for byte. Decoding may switch on a
 * signed predictor mode, and when it does it marks the pixel fragments for rebuild. Encoding
 * chooses a predictor, builds optimised Huffman tables from it, writes the result and pads it to
 * even length.
 */
using System;
using WelroVo.InternalCodecs.JPEG;

namespace WelroVo.Codecs
{
	public class JpegLossless: SimpleCodec
	{
		public static bool CheckForBadCompression;

		internal JpegLossless(): base(16, true)
		{
		}

		/// <summary>
		/// Only samples wider than 8 bits are checked against the dataset's validation set, so
		/// 8-bit data never uses the signed mode.
		/// </summary>
		private bool firstOrderPrediction(DecompressionArguments args)
		{
			if (args.BitsAllocated > 8)
			{
				DicomDataSet oImage = args.DataSet;
				return DicomDataSet.IsPossibleBadJpeg(oImage.EffectiveValidationSet);
			}
			else
			{
				return false;
			}
		}

		public override void Decompress(DecompressionArguments args)
		{
			JPEG_Lossless oComp;
			Array arr;
			uint bytesPerSample;
			ushort[] shortArr;

			arr = args.DestinationArray;
			// Rounds bits up to whole bytes: 12 bits gives (12+7)/8 = 2, and 8 bits gives 1.
			bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
			if ((bytesPerSample == 1 && arr is byte[]) || (bytesPerSample == 2 && arr is ushort[]))
			{
				oComp = new JPEG_Lossless(args.SourceStream, arr, args.ReadBehaviour);
				oComp.SignedPsv = this.firstOrderPrediction(args);
				oComp.ReadWrapper();
			}
			else
			{
				// For example, a 1024-byte byte[] holding 16-bit samples decodes into 512 ushorts,
				// and BlockCopy then moves the 1024 bytes back.
				shortArr = DicomMediaUtilities.CreateUInt16Array(arr.Length / 2);
				oComp = new JPEG_Lossless(args.SourceStream, shortArr, args.ReadBehaviour);
				oComp.SignedPsv = this.firstOrderPrediction(args);
				oComp.ReadWrapper();
				System.Buffer.BlockCopy(shortArr, 0, arr, 0, arr.Length);
			}

			if (oComp.SignedPsv)
			{
				(args.DataSet.Pixels as FragmentCodec).NeedsRebuild = true;
			}
		}

		public override void Compress(CompressionArguments args)
		{
			JPEG_Lossless oComp;
			byte lossless;
			int[][] diffValues;
			byte k;
			Array arr;
			uint bytesPerSample;
			ushort[] shortArr;
			byte[] arr1, arr2;

			arr = args.SourceArray;
			bytesPerSample = (uint)((args.BitsAllocated + 7) / 8);
			if ((bytesPerSample == 1 && arr is byte[]) || (bytesPerSample == 2 && arr is ushort[]))
			{
				oComp = new JPEG_Lossless(arr, args.DestinationStream, args.WriteBehaviour);
			}
			else
			{
				// Same width bridge as in decoding, but the copy runs into the ushort buffer
				// before encoding.
				shortArr = DicomMediaUtilities.CreateUInt16Array(arr.Length / 2);
				System.Buffer.BlockCopy(arr, 0, shortArr, 0, arr.Length);
				oComp = new JPEG_Lossless(shortArr, args.DestinationStream, args.WriteBehaviour);
			}

			oComp.FromDataSet(args.DataSet);
			oComp.comments.Add("Compressed by WelroVo: " + DicomGlobal.FileVersion);
			lossless = 0;
			// The first-order syntax forces predictor 1. Otherwise a Quality of 1 to 7 is used
			// directly as the predictor, and any other value triggers a search for the best one.
			if (args.OutputTransferSyntax == WelroVo.UIDs.TransferSyntaxes.JPEGLosslessFirstOrder)
			{
				lossless = 1;
			}
			else if ((System.Convert.ToByte(args.Quality) < 1) || (System.Convert.ToByte(args.Quality) > 7))
			{
				lossless = oComp.FindBestPsv();
			}
			else
			{
				lossless = System.Convert.ToByte(args.Quality);
			}

			oComp.Psv = lossless;
			// Huffman tables are built from per-component histograms of the chosen predictor, so
			// Psv must be set first.
			diffValues = oComp.CountDataStream(lossless);
			k = 0;
			// One optimised table is set per scan component, Ns of them.
			while (k < oComp.Ns)
			{
				HuffmanTable.HuffmanTableOptimise(diffValues[k], out arr1, out arr2);
				oComp.SetHuffmanTable(true, k, arr1, arr2);
				k = (byte) (k + 1);
			}
			oComp.Write();

			// An odd-length output gets one zero byte appended, so 1001 bytes become 1002, keeping
			// the encoded data even-length.
			if ((args.DestinationStream.Length & 0x01) == 1)
			{
				args.DestinationStream.WriteByte(0);
			}
		}
	}
}
