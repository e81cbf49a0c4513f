/*
 * Presents frames from an IFrameSource as a single-fragment compressed pixel object, decoding each
 * requested frame straight into a newly allocated native buffer. Transfer, frame subsets and
 * access to a compressed stream are not offered.
 */
using System;
using System.Collections.Generic;

using WelroVo.IO;
using WelroVo.Internal;
using static WelroVo.CPixelData;
using static WelroVo.Utils;

namespace WelroVo {

    ///<summary> This is for AVI and Interlace hacks only, can't get CompressedStream. 
    ///          Also a compressed object with a single fragment only.
    ///          For our purposesm uncompressed is a horrible lie
    ///</summary>

    internal class CPixelDataCompressedSingleFragment : CPixelDataCompressed {
        private readonly IFrameSource ffmpeg;
        internal CPixelDataCompressedSingleFragment(IFrameSource ffmpeg) : base((UIDString)"IMPORT") {
            this.ffmpeg = ffmpeg;
        }
        internal override PixelContent UncompressedAddressNative(int Frame1,DicomDataSet parent,PixelRequest request, bool Cache) {
            ReusableGeneric gen = NewNativeFrame(parent,request);
            // Frame1 is 1-based, and the source gets a 0-based index, so frame 1 reads index 0.
            ffmpeg.ReadFrame(Frame1 -1 ,gen.databyte.Data,parent.FrameCount);
            return new PixelContent(gen.databyte,parent,request);
        }

        internal override string UncompressedPI(DicomDataSet parent) { // should be unreachable
            // The fixed "RGB" value does not depend on the parent.
            return "RGB";
        }
        internal override int ReadFragments(int Frame1) {
            // No fragments are parsed here; the 1-based frame number becomes a 0-based index (3
            // gives 2).
            return Frame1-1;
        }
        internal override CPixelData Clone(bool deep) {
            // The deep flag is ignored, and the frame source is cloned every time.
            return new CPixelDataCompressedSingleFragment(ffmpeg.Clone());
        }
        internal override uint Transfer(CAssociationBase a,Direction d,DicomDataSet parent,uint len) {
             throw new NotSupportedException();
        }
        internal override CPixelData SubSet(System.Collections.Generic.IEnumerable<uint> Frames,DicomDataSet newParent) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null, so callers receive no compressed stream for any frame.
        /// </summary>
        internal override System.IO.Stream CompressedStream(int Frame1,DicomDataSet parent) { return null; }

        }
}
