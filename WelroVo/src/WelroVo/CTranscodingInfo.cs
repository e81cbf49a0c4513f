/*
 * Decides whether one pixel data object must be transcoded to be written in a target transfer
 * syntax, and stores the answer in flags and fields for later writing code to read. Both Create
 * overloads fill the same fields. One takes its settings from an association's write behaviour and
 * also checks for suspect JPEG-LS and JPEG Lossless data. The other takes an explicit output
 * syntax and has no association. When conversion is needed, compression is chosen for an
 * encapsulated output syntax and decompression for an encapsulated input syntax. A null pixel data
 * argument returns at once and leaves every field unchanged.
 */
using System;
using System.IO;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.IO;

namespace WelroVo
{
    internal class CTranscodingInfo
    {
        internal CAssociationBase assoc;
        public bool bReplaceUIDs;
        public bool ChangeLossyAttributes;
        public bool bConversionNeeded;
        public bool bCompress;
        public bool bDecompress;
        public ICompressor compressor;
        public String inputTS;
        public String outputTS;

        Func<int, Stream> bCompressedFrameStream;
        internal Func<int, Stream> BCompressedFrameStream
        {
            get => bCompressedFrameStream;
            set => bCompressedFrameStream = value; 
        }

        public void Create(CPixelData p, CAssociationBase a, DicomDataSet parent)
        {
            if (p == null)
            {
                return;
            }

            bReplaceUIDs = a.WriteBehaviour.ChangeLossyUIDs;
            ChangeLossyAttributes = a.WriteBehaviour.ChangeLossyAttributes;
            inputTS = p.SourceTransferSyntax;
            outputTS = a.CurrentTransferSyntax;
            assoc = a;
            bConversionNeeded = !Utils.CompatibleSyntaxes(inputTS, outputTS);

            // Even when the syntaxes are compatible, JPEG-LS lossless input is re-encoded if the
            // parent dataset is flagged as possibly badly encoded. The OR keeps any conversion
            // already found.
            bConversionNeeded = bConversionNeeded |
                                (DicomDataSet.IsPossibleBadLSJpeg(parent) &&
                                 (inputTS == UIDs.TransferSyntaxes.JPEGLSLossless));

            // Only when nothing else has forced a conversion and the input is JPEG Lossless, frame
            // 1 is decoded as a probe. The BadCompressedData flag on the parent's compressed
            // pixels then decides whether to transcode.
            if ((bConversionNeeded == false) && (inputTS == UIDs.TransferSyntaxes.JPEGLossless))
            {
                if (JpegLossless.CheckForBadCompression || DicomDataSet.IsPossibleBadJpeg(parent))
                {
                    // The probe runs only when the decompressor chosen for frame 1 is the
                    // JpegLossless codec.
                    if (parent.DecompressorObject(inputTS, 1, true) is JpegLossless)
                    {
                        p.UncompressedAddressNative(1, parent, null, true);
                        if ((parent.Pixels as CPixelDataCompressed).BadCompressedData == true)
                        {
                            bConversionNeeded = true;
                        }
                    }
                }
            }

            if (bConversionNeeded)
            {
                bCompress = Utils.IsEncapsulated(outputTS);
                bDecompress = Utils.IsEncapsulated(inputTS);

                if (bCompress)
                {
                    compressor = Internal.DicomCodecs.CodecGlobal.GetCompressObject(CodecOperation.Compress,
                        a.CurrentTransferSyntax, true);

                    // Rejects the write if the stored bit depth is more than the compressor
                    // supports, for example 16 bits stored against a 12-bit maximum.
                    if (parent.BitsStored > compressor.MaximumBits)
                    {
                        throw new DicomException(a, DicomException.ExceptionValues.TranscoderLossyJPEGBitDepth,
                            parent.BitsStored, outputTS, compressor.MaximumBits);
                    }

                    // Single-bit pixel data cannot be written in a compressed output syntax. This
                    // check runs after the bit-depth check.
                    if (parent.BitsAllocated == 1)
                    {
                        throw new DicomException(DicomException.ExceptionValues.BasicMonochrome1WriteJPEG);
                    }
                }
            }
        }

        public void Create(CPixelData p, String OutputTS)
        {
            if (p == null)
            {
                return;
            }

            // With no association, UID replacement is off and ChangeLossyAttributes keeps its
            // previous value. The bad-JPEG checks and both bit-depth checks are skipped.
            bReplaceUIDs = false;
            inputTS = p.SourceTransferSyntax;
            outputTS = OutputTS;
            assoc = null;
            bConversionNeeded = !Utils.CompatibleSyntaxes(inputTS, outputTS);

            if (bConversionNeeded)
            {
                bCompress = Utils.IsEncapsulated(outputTS);
                bDecompress = Utils.IsEncapsulated(inputTS);

                if (bCompress)
                {
                    compressor = Internal.DicomCodecs.CodecGlobal.GetCompressObject(CodecOperation.Compress, outputTS, true);
                }
            }
        }
    }
}
