/*
 * Walks attributes depth-first into sequence items, re-encodes text values into a new character
 * set, exports to XML or JSON, renders frames as bitmaps, and rewrites encapsulated pixel data as
 * uncompressed Explicit VR Little Endian. Export and decompression both retarget an
 * ImageTranscoder to Explicit VR Little Endian and call Transcode. Decompression then copies every
 * attribute except Pixel Data back into this instance and keeps the decoded frames in RawPixels.
 * SimplifyOverlays forces that conversion first, so overlays held in high bits of 16-bit samples
 * can be moved into their own Overlay Data.
 */
using WelroVo.Codecs;
using WelroVo.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        internal static readonly DicomDataSet Empty = new DicomDataSet();

        internal string FilePath;

        object tagValue;//this is for the users to 'tag' the image with whatever they want.

        internal DicomDataSet parentDataSet = null;
        internal DicomDataSetCollection LowerLevelItems;
        internal DicomDataSet sourceDataSet = null;

        internal System.IO.Stream OutputStream = null;
        internal StreamPixelData exportWriter;
        static int instanceCount = 0;
        DicomDataSet owner;

        // A DICOM File ID (PS3.10): up to 8 components of 1 to 8 upper-case letters, digits or
        // underscores, separated by backslashes.
        private static readonly Regex AttributeNamePattern = new Regex(@"^[A-Z0-9_]{1,8}(\\[A-Z0-9_]{1,8}){0,7}$");
        private string overrideTransferSyntax;

        internal int FrameCountCache;

        #region FrameDecompression
        internal IDecompressor[] decompressors;
        private DecompressingFrameSource pixelDataHandler;
        FileStream fileStream = null;
        Action frameReader = null;
        public Func<int, Stream> CompressedFrameStream;
        #endregion

        public void ForEachAttribute(Action<SequencePath> action)
        {

            SequencePath sp;
            // One SequencePath, rooted at this data set, is mutated throughout the walk, so the
            // action sees the path only as it stands at the moment of each call.
            sp = new SequencePath(this);
            VisitAttributes(sp, action);
        }
        /// <summary>
        /// Each attribute is entered before, and exited after, its contents, which keeps the path
        /// balanced. The action receives leaf attributes, including those inside sequence items,
        /// but not the sequence attributes that hold them.
        /// </summary>
        internal void VisitAttributes(SequencePath CurrentSequence, Action<SequencePath> action)
        {
            foreach (DicomAttribute a in this)
            {
                CurrentSequence.EnterAttribute(a);
                // A sequence whose Value is null falls through to the else branch and is passed to
                // the action like an ordinary attribute.
                if (a.VR == "SQ" && a.Value != null)
                {
                    DicomDataSetCollection col = a.Value as DicomDataSetCollection;
                    for (int i = 0; i < col.Count; i++)
                    {
                        // Item numbers start at 1, so a sequence's first item is reported as item
                        // 1.
                        CurrentSequence.StartSequenceItem(i + 1);
                        col[i].VisitAttributes(CurrentSequence, action);
                        CurrentSequence.ExitSequenceItem();
                    }
                }
                else
                {
                    action(CurrentSequence);
                }
                CurrentSequence.ExitAttribute();
            }
        }
        public void WriteXml(Stream Stream)
        {
            var p = new ImageTranscoder();
            // The serializer is given the transcoded result ds, not this instance.
            p.Retarget(this.Pixels, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            DicomDataSet ds = Transcode(p);
            NativeXmlSerializer.WriteNativeXml(Stream, ds);
        }
        public void WriteJson(Stream Stream)
        {
            var p = new ImageTranscoder();
            p.Retarget(this.Pixels, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            DicomDataSet ds = Transcode(p);
            DicomJsonSerializer.WriteDataSet(Stream, ds);
        }
        public void ChangeCharacterSet(String NewCharacterSet)
        {
            // Null or empty input returns at once, so neither the values nor Specific Character
            // Set are touched.
            if (string.IsNullOrEmpty(NewCharacterSet)) { return; }

            // Values are converted before Specific Character Set is replaced, so
            // GetStringValue(this) still reads the data set as it was.
            ConvertCharacterSet(NewCharacterSet);
            Add(Keyword.SpecificCharacterSet, NewCharacterSet);
        }
        ///<summary>Gets a Bitmap representing the specified frame.</summary>
        ///<returns>The Bitmap</returns>
        public Bitmap Bitmap(int frame = 1, float windowWidth = float.MinValue, float windowCenter = float.MinValue, bool useVOIIfPresent = true)
        {
            // The renderer works on a Clone(true) copy and is disposed before the call returns.
            using (ImageRenderer bg = new ImageRenderer(Clone(true) as DicomDataSet))
            {
                return bg.RenderToBitmap(frame, windowWidth, windowCenter, useVOIIfPresent);
            }
        }
        public SkiaSharp.SKBitmap SKBitmap(SkiaSharp.SKFilterQuality Quality, int WantedFrame, float WindowWidth = float.MinValue, float WindowCenter = float.MinValue, bool UseVOIIfPresent = true)
        {
            SkiaSharp.SKBitmap bmp = null;
            using (ImageRenderer bg = new ImageRenderer(Clone(true) as DicomDataSet))
            {
                Size size = bg.GetDisplaySize();
                // Both dimensions come from the display size, and the same size is passed to
                // CalculateMatrix.
                SkiaSharp.SKSizeI PixelSize = new SkiaSharp.SKSizeI(size.Width, bg.GetDisplaySize().Height);
                bmp = bg.RenderSkiaBitmap(PixelSize, Quality, bg.CalculateMatrix(bg.GetDisplaySize()), WantedFrame, WindowWidth, WindowCenter, UseVOIIfPresent);
            }

            return bmp;
        }
        /// <summary>
        /// Only LO, SH, LT, PN, ST and UT values are re-encoded, and attributes without a value are
        /// skipped. Sequence items are converted recursively with the same target; nested items do
        /// not get their own Specific Character Set.
        /// </summary>
        internal void ConvertCharacterSet(string CharacterSet)
        {
            foreach (DicomAttribute a in this)
            {
                if (!a.ExistsWithValue)
                {
                    continue;
                }
                switch (a.VR)
                {
                    case "LO":
                    case "SH":
                    case "LT":
                    case "PN":
                    case "ST":
                    case "UT":
                        {
                            try
                            {
                                string value = a.GetStringValue(this);
                                // When no matching character set is found, DicomException 537 is
                                // thrown. Any exception is logged and rethrown, and attributes
                                // earlier in the loop stay converted.
                                CharacterSetCodec.CharacterSetInfo info = CharacterSetCodec.FindCharacterSet(CharacterSet, a.VR2, null);
                                if (info == null)
                                {
                                    throw new DicomException(537);
                                }
                                // The string is re-encoded using the literal code page of the
                                // character set found for this attribute's VR.
                                a.SetValueBytes(CharacterSetCodec.GetEncodingByCodePage(info.LiteralCodePage).GetBytes(value), false);
                            }
                            catch (Exception ex)
                            {
                                DicomGlobal.Log(ex.Message);
                                throw;
                            }
                        }
                        break;
                    case "SQ":
                        foreach (DicomDataSet item in (DicomDataSetCollection)a.Value)
                        {
                            item.ConvertCharacterSet(CharacterSet);
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        public void ReadXml(Stream Stream, String TransferSyntax = null)
        {
            NativeXmlSerializer.ReadNativeXml(Stream, this);
            // A TransferSyntax argument is stored in cacheKey; null leaves cacheKey unchanged.
            if (TransferSyntax != null)
            {
                cacheKey = TransferSyntax;
            }
        }
        public void ReadJson(Stream Stream)
        { DicomJsonSerializer.ReadDataSet(Stream, this); }
        
        public Object Tag
        {
            get { return (this.tagValue); }
            set { this.tagValue = value; }
        }
        public String OverrideTS
        {
            get { return overrideTransferSyntax; }
            set {
                overrideTransferSyntax = value;
            }
        }
        public int PixelsPerFrame
        {
            get
            {
                Size s = Size;
                // Width times height, for example 512 x 512 gives 262144.
                return s.Width * s.Height;
            }
        }
        public int SamplesPerFrame
        {
            get
            {
                // For example, 262144 pixels with Planes of 3 gives 786432 samples.
                return PixelsPerFrame * Planes;
            }
        }
        ///<summary>Changes a compressed DataSet to an uncompressed one.</summary>
        public void ChangeToDecompressed()
        {
            ConvertPixelData(false);
        }
        ///<summary>Replaces the attributes with those of an uncompressed copy and keeps its frames in RawPixels.
        /// Unless forced, nothing is done when the transfer syntax is not encapsulated or there is no Pixel Data.</summary>
        private void ConvertPixelData(bool force)
        {
            // Clearing the attributes and adding them back both happen inside one WriterLockScope.
            using (new WriterLockScope(this))
            {
                // When force is set, both checks are skipped, so the data set is transcoded even
                // if it is not encapsulated; SimplifyOverlays relies on this.
                if (!force)
                {
                    if (!Utils.IsEncapsulated(OriginalTS)) { return; }
                    if (Pixels == null) { return; }
                }
                ImageTranscoder p = new ImageTranscoder();
                p.Retarget(this.Pixels, WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                p.RequiresTranscode = true;
                DicomDataSet decompressed = Transcode(p);
                // The frames are taken from the decompressed copy. Its Pixel Data (7FE0,0010) is
                // left out at the copy below and replaced by RawPixels.
                Array frames = decompressed.Pixels.ReadAllFrames(decompressed);
                Clear();
                SetTransferSyntax(WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
                foreach (DicomAttribute CurrentAttribute in decompressed)
                {
                    if (CurrentAttribute._Group != 0x7FE0 || CurrentAttribute._Element != 0x10)
                    {
                        Add(CurrentAttribute);
                    }
                }
                RawPixels = frames;
            }
        }
        public void SimplifyOverlays()
        {
            ConvertPixelData(true);
            SeparateEmbeddedOverlays();
        }

        /// <summary>
        /// Moves each overlay held in a bit of 16-bit pixel data (no Overlay Data, Overlay Bits
        /// Allocated above 1) into its own Overlay Data (60xx,3000), one bit per pixel, and
        /// clears that bit in the pixels.
        /// </summary>
        private void SeparateEmbeddedOverlays()
        {
            // Runs only when Pixel Data exists and Bits Allocated is 16. It expects RawPixels to
            // be an array of ushort[] frames.
            if (Pixels == null || BitsAllocated != 16)
                return;
            Array[] frames = RawPixels as Array[];
            int pixelsPerFrame = Size.Width * Size.Height;
            bool changed = false;
            // Covers the 16 even overlay groups from 6000 to 601E.
            for (int group = 0x6000; group <= 0x601E; group += 2)
            {
                // A group is skipped when Overlay Rows (60xx,0010) has no value, when Overlay Data
                // (60xx,3000) already exists, or when Overlay Bits Allocated (60xx,0100) is 1 or
                // less.
                if (!this[group, 0x0010].ExistsWithValue || this[group, 0x3000].Exists || this[group, 0x0100].GetFirstUInt16() <= 1)
                    continue;
                // Overlay Bit Position (60xx,0102) selects the bit; for example, position 12 gives
                // mask 0x1000.
                ushort mask = (ushort)(1 << this[group, 0x0102].GetFirstUInt16());
                // Number of Frames in Overlay; without it the overlay belongs to frame 1.
                int count = Math.Min(frames.Length, Math.Max(1, this[group, 0x0015].ExistsWithValue ? Convert.ToInt32(this[group, 0x0015].String) : 1));
                // Overlay Data is packed with the first pixel in the lowest bit, padded to even length.
                byte[] bits = new byte[((count * pixelsPerFrame + 7) / 8 + 1) & ~1];
                // For example, 2 frames of 3 x 3 pixels need 18 bits: (18 + 7) / 8 = 3 bytes,
                // rounded up to 4 for even length.
                for (int frame = 0; frame < count; frame++)
                {
                    ushort[] samples = (ushort[])frames[frame];
                    for (int i = 0; i < pixelsPerFrame; i++)
                    {
                        if ((samples[i] & mask) == 0)
                            continue;
                        // Bits run through the frames in order. With 9 pixels per frame, pixel 5
                        // of the second frame is bit 14, which is byte 1, bit 6.
                        int bit = frame * pixelsPerFrame + i;
                        bits[bit / 8] |= (byte)(1 << (bit % 8));
                    }
                }
                // The bit is cleared in every frame, including frames beyond the overlay's frame
                // count.
                foreach (ushort[] samples in frames)
                {
                    for (int i = 0; i < samples.Length; i++)
                        samples[i] &= (ushort)~mask;
                }
                // Overlay Bits Allocated becomes 1 and Bit Position becomes 0, so a later run
                // skips this group.
                Add(group, 0x3000, bits);
                Add(group, 0x0100, (ushort)1);
                Add(group, 0x0102, (ushort)0);
                changed = true;
            }
            // The samples were changed in place; RawPixels is assigned again only when some
            // overlay was moved.
            if (changed)
                RawPixels = frames;
        }

    }
}
