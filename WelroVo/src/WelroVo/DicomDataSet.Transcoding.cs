/*
 * Builds a transcoding-ready copy of a DICOM dataset, or hands back the dataset itself when
 * nothing needs to change. Every attribute is copied, and the pixel data is wrapped in a frame
 * reader bound to the target and source syntaxes. The photometric interpretation, planar
 * configuration, padding and rescale attributes are then adjusted to match the pixels the reader
 * will produce. If a compressor is attached, it may request a colour space or a linear rescale of
 * the pixel values. After a lossy encode, the copy is marked as derived, its compression ratio is
 * recorded, and it can be given new UIDs that point back to the original.
 */
using System;
using System.Collections.Generic;
using WelroVo.Enums;
using System.ComponentModel;
using WelroVo.Validation;
using WelroVo.Codecs;
using System.Collections.Concurrent;

namespace WelroVo
{
    /// <summary>
    /// Represents a collection of DICOM attributes
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>The Pixel Padding Value, or uint.MaxValue (unset) when there is none.</summary>
        internal uint GetPixelPaddingValue()
        {
            DicomAttribute padding = this[Keyword.PixelPaddingValue];
            // uint.MaxValue cannot equal any 16-bit padding value, so callers can test for it as
            // "no padding" (Transcode does this when it fills the frame context).
            return padding.ExistsWithValue ? padding.GetFirstUInt16() : uint.MaxValue;
        }

        /// <summary>
        /// Describes pixels rescaled as value * scale + offset into bitsStored bits: the bit depth
        /// attributes and the smallest and largest pixel values follow the new values.
        /// </summary>
        internal void ApplyPixelRescale(int bitsStored, float scale, float offset)
        {
            // For example, bitsStored 12 gives BitsAllocated 16 and HighBit 11, while bitsStored 8
            // gives 8 and 7.
            Add(Keyword.BitsAllocated, (ushort)(bitsStored > 8 ? 16 : 8));
            Add(Keyword.BitsStored, (ushort)bitsStored);
            Add(Keyword.HighBit, (ushort)(bitsStored - 1));
            foreach (Keyword keyword in new[] { Keyword.SmallestImagePixelValue, Keyword.LargestImagePixelValue })
            {
                // The extremes are mapped the same way as the pixels: with scale 2 and offset 10,
                // a smallest value of 100 becomes 210, and any fraction is truncated by the ushort
                // cast.
                if (this[keyword].ExistsWithValue)
                    Add(keyword, (ushort)(this[keyword].GetFirstUInt16() * scale + offset));
            }
        }

        /// <summary>
        /// Creates a copy of this dataset prepared for the transcoder's target syntax,
        /// or returns this dataset when no change is needed.
        /// </summary>
        /// <param name="transcoder">The transcoding settings</param>
        internal DicomDataSet Transcode(ImageTranscoder transcoder)
        {
            // Holding syncRoot for the whole method stops other code that locks the same object
            // from changing this dataset while it is read and copied.
            lock (syncRoot)
            {
                // A copy is needed when a transcode is required and pixels exist, or when the
                // pixels are a StreamCache. Otherwise, a copy is made only if the syntaxes differ
                // and the uncompressed interpretation is BGR.
                if (!(transcoder.RequiresTranscode && Pixels != null) && !(Pixels is StreamCache))
                {
                    if (transcoder.TargetSyntax == transcoder.SourceSyntax || UncompressedPI != "BGR")
                        return this;
                }

                // The copy is built with validation off, so intermediate attribute states set
                // below are accepted.
                DicomDataSet result = new DicomDataSet(ValidationOptions.None);
                DicomAttribute pixelAttribute = null;
                FrameReader pixels = null;

                foreach (DicomAttribute attribute in this)
                {
                    // The Pixel Data tag (7FE0,0010) is wrapped in a reader that converts between
                    // the two syntaxes and keeps its bulk data URI. Every other attribute is
                    // cloned into the copy.
                    if (attribute._Group == 0x7FE0 && attribute._Element == 0x0010)
                    {
                        pixels = FrameReader.Wrap(attribute.pixels, this, transcoder.TargetSyntax, transcoder.SourceSyntax);
                        pixelAttribute = new DicomAttribute(result, pixels) { BulkDataUri = attribute.BulkDataUri };
                        result.Add(pixelAttribute);
                    }
                    else
                    {
                        result.Add(attribute.CloneAttribute(false, result));
                    }
                }

                // A cached stream that needs no transcode is returned straight after copying,
                // without any photometric or lossy changes.
                if (Pixels is StreamCache && !transcoder.RequiresTranscode)
                    return result;

                // The copy describes the pixels as they look once decoded, so it takes the
                // uncompressed interpretation rather than the stored one.
                string photometric = UncompressedPI;
                result.SetString(Keyword.PhotometricInterpretation, photometric);
                if (FrameCount > 1)
                    result.FrameCount = FrameCount;

                // For non-JPIP targets, the provider URL is dropped and a pixel attribute is built
                // from this dataset's Pixels, without the bulk data URI set in the loop. For JPIP
                // targets, the reader from the loop is kept.
                if (!DicomMediaUtilities.IsJpipSyntax(transcoder.TargetSyntax))
                {
                    result.Remove(Keyword.PixelDataProviderURL);
                    pixels = FrameReader.Wrap(Pixels, this, transcoder.TargetSyntax, transcoder.SourceSyntax);
                    pixelAttribute = new DicomAttribute(result, pixels);
                    result.Add(pixelAttribute);
                }

                // The interpretation, draw mode, padding and scaling chosen below are all written
                // to this context of the pixel reader.
                FrameReader.FrameContext context = (pixels as FrameReader.IFrameContextProvider).GetContext();
                string description = "";
                string method = "";
                DrawType drawType = DrawType.NODRAWTYPE;

                // Three-plane data that is not RGB, or planar data from a JPEG-family source, is
                // delivered as interleaved RGB. For example, YBR_FULL becomes RGB with planar
                // configuration 0.
                if (Planes == 3 && (photometric != "RGB" || (DicomMediaUtilities.IsJpegFamilySyntax(transcoder.SourceSyntax) && PlanarConfig > 0)))
                {
                    result.SetString(Keyword.PhotometricInterpretation, "RGB");
                    result.SetPlanarConfiguration(0);
                    context.ForceInterpretation = true;
                    context.DrawMode = DrawType.RGB;
                }

                // The padding comes from the copy only when the reader has none yet, using
                // uint.MaxValue as the unset marker.
                if (pixels != null && context.Padding == uint.MaxValue)
                    context.Padding = result.GetPixelPaddingValue();

                object quality = null;
                if (transcoder.Compressor != null)
                {
                    DicomStreamBase stream = transcoder.Context;
                    // Quality depends on the source syntax, the stream's extra values when there
                    // is a stream, and this original dataset. The same quality is passed later
                    // when the first frame is encoded to measure its size.
                    quality = transcoder.Compressor.Quality(transcoder.SourceSyntax, stream != null ? stream.ExtraValues : null, this);
                    ModificationArguments arguments = new ModificationArguments(result, transcoder.SourceSyntax, quality);
                    transcoder.Compressor.PrepareFunction(arguments);

                    // The lossy text is recorded only if the compressor set a description or a
                    // method. A non-empty description later triggers the lossy marking.
                    if (arguments.LossyDescription != "" || arguments.LossyMethod != "")
                    {
                        description = arguments.LossyDescription;
                        method = arguments.LossyMethod;
                    }

                    string colourSpace = arguments.RequestedColourSpace;
                    // A MONO request draws 16-bit when more than 8 bits are allocated and 8-bit
                    // otherwise. RGB drops the palette tables and interleaves. Any other non-empty
                    // value throws error 428, and an empty value leaves colour unchanged.
                    if (colourSpace.StartsWith("MONO"))
                    {
                        drawType = result.BitsAllocated > 8 ? DrawType.MONO16 : DrawType.MONO8;
                        result.Add(Keyword.PhotometricInterpretation, colourSpace);
                    }
                    else if (colourSpace == "RGB")
                    {
                        drawType = DrawType.RGB;
                        result.Remove(Keyword.RedPaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.GreenPaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.BluePaletteColorLookupTableDescriptor);
                        result.Remove(Keyword.RedPaletteColorLookupTableData);
                        result.Remove(Keyword.GreenPaletteColorLookupTableData);
                        result.Remove(Keyword.BluePaletteColorLookupTableData);
                        result.SetPlanarConfiguration(0);
                    }
                    else if (colourSpace != "")
                    {
                        throw new DicomException(transcoder.Context, 428);
                    }

                    // Stored pixels become value * Scale + Offset. A Modality LUT cannot be
                    // adjusted for this, so error 435 is thrown.
                    if (arguments.Offset != 0 || arguments.Scale != 1)
                    {
                        if (result.GetAttributeByKeyword(Keyword.ModalityLUTSequence).ExistsWithValue)
                            throw new DicomException(transcoder.Context, 435);

                        // The context's Scale takes the offset and its Gain takes the scale. Pixel
                        // representation is set to 0 (unsigned).
                        context.Scale = arguments.Offset;
                        context.Gain = arguments.Scale;
                        result.Add(Keyword.PixelRepresentation, (ushort)0);
                        GetRescaleSlopeIntercept(out float slope, out float intercept, true, 1);
                        // The slope and intercept are converted so real values stay the same. For
                        // example, slope 1, intercept -1024, scale 2 and offset 10 give slope 0.5
                        // and intercept -1024 - 10*0.5 = -1029.
                        slope /= arguments.Scale;
                        intercept -= arguments.Offset * slope;

                        // The new slope and intercept are written for CT classes or where a
                        // RescaleSlope exists, unless the stream's write options turn off
                        // RescaleCTs. In that case the else branch is reached even when
                        // RescaleSlope exists.
                        if ((result[Keyword.SOPClassUID].String.StartsWith(UIDs.SOPClasses.CT) || result[Keyword.RescaleSlope].Exists)
                            && (stream == null || stream.WriteOptions().RescaleCTs))
                        {
                            result.Add(Keyword.RescaleIntercept, intercept);
                            result.Add(Keyword.RescaleSlope, slope);
                        }
                        else if (result.GetAttributeByKeyword(Keyword.WindowCenter).ExistsWithValue
                            && result.GetAttributeByKeyword(Keyword.WindowWidth).ExistsWithValue)
                        {
                            // The window is moved into the new stored units. For example, centre
                            // 40 and width 400 with slope 0.5 and intercept -1029 become width 800
                            // and centre (40+1029)/0.5 = 2138.
                            float centre = DicomMediaUtilities.ParseSingle(result.GetAttributeByKeyword(Keyword.WindowCenter).GetValuePart(1));
                            float width = DicomMediaUtilities.ParseSingle(result.GetAttributeByKeyword(Keyword.WindowWidth).GetValuePart(1));
                            width /= slope;
                            centre = (centre - intercept) / slope;
                            result.Add(Keyword.WindowCenter, centre);
                            result.Add(Keyword.WindowWidth, width);

                            // Since the window now describes stored values, an existing rescale is
                            // reset to identity; otherwise, the rescale attributes are removed.
                            if (result[Keyword.RescaleSlope].Exists)
                            {
                                result.Add(Keyword.RescaleIntercept, 0);
                                result.Add(Keyword.RescaleSlope, 1);
                            }
                            else
                            {
                                result.Remove(Keyword.RescaleIntercept);
                                result.Remove(Keyword.RescaleSlope);
                                result.Remove(Keyword.RescaleType);
                            }
                            // The bit depth and the smallest and largest pixel values are updated
                            // only in this window branch.
                            result.ApplyPixelRescale(arguments.BitsStored, arguments.Scale, arguments.Offset);
                        }

                        result.SetPlanarConfiguration(0);
                        context.ForceInterpretation = true;
                    }

                    if (drawType != DrawType.NODRAWTYPE)
                    {
                        result.SetPlanarConfiguration(0);
                        context.ForceInterpretation = true;
                        context.DrawMode = drawType;
                    }
                }

                // Lossy marking applies only when a lossy description exists, the copy has a pixel
                // attribute and a SOP Class, and the reader is encapsulated.
                if (description != "" && pixelAttribute != null
                    && result.GetAttributeByKeyword(Keyword.SOPClassUID).ExistsWithValue
                    && pixels is EncapsulatedPixelData encapsulated)
                {
                    if (transcoder.ChangeLossyUids)
                    {
                        DicomDataSet reference = new DicomDataSet(ValidationOptions.None);
                        // The reference takes the copy's UIDs before InstanceUID is replaced
                        // below, so it points to the original instance.
                        reference.SetString(Keyword.ReferencedSOPClassUID, result.GetAttributeByKeyword(Keyword.SOPClassUID).String);
                        reference.SetString(Keyword.ReferencedSOPInstanceUID, result.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
                        DicomAttribute sourceImages = result.GetAttributeByKeyword(Keyword.SourceImageSequence);
                        DicomDataSetCollection sources;
                        if (sourceImages.ExistsWithValue)
                        {
                            sources = sourceImages.MaterializeSequence();
                        }
                        else
                        {
                            sources = new DicomDataSetCollection();
                            result.AddSequence(Keyword.SourceImageSequence, sources);
                        }
                        sources.Add(reference);

                        if (!string.IsNullOrWhiteSpace(transcoder.Context.Description))
                            result.InstanceUID = transcoder.Context.Description;
                    }

                    if (transcoder.ChangeLossyAttributes)
                    {
                        string imageType = result.GetAttributeByKeyword(Keyword.ImageType).String;
                        // A leading ORIGINAL is stripped together with the separator that follows
                        // it. For example, ORIGINAL\PRIMARY\AXIAL becomes PRIMARY\AXIAL and then
                        // DERIVED\PRIMARY\AXIAL; ORIGINAL alone becomes DERIVED, and
                        // DERIVED\SECONDARY is left unchanged.
                        if (imageType.Length >= 8 && imageType.Substring(0, 8) == "ORIGINAL")
                        {
                            if (imageType.Length == 8)
                                imageType = "";
                            else
                                imageType = imageType.Substring(9);
                        }

                        if (imageType == "")
                            imageType = "DERIVED";
                        else if (imageType.Length < 7 || imageType.Substring(0, 7) != "DERIVED")
                            imageType = "DERIVED\\" + imageType;

                        result.Add(Keyword.ImageType, imageType);
                        result.Add(Keyword.LossyImageCompression, "01");
                        result.Add(Keyword.DerivationDescription, description);
                        result.Add(Keyword.LossyImageCompressionMethod, method);

                        ushort columns = result.GetAttributeByKeyword(Keyword.Columns).GetFirstUInt16();
                        uint rows = result.GetAttributeByKeyword(Keyword.Rows).GetFirstUInt16();
                        int planes = result.Planes;
                        // The product is formed in long before the cast. For example, 512 x 512 x
                        // 1 plane x 12 bits / 8 gives 393216 bytes; note that BitsStored is used
                        // here, not BitsAllocated.
                        uint uncompressedSize = (uint)((long)columns * rows * planes * result.BitsStored) / 8u;
                        // Only frame 0 is encoded to measure the compressed length. For example,
                        // 393216 / 98304 gives a ratio of "4.00".
                        long compressedSize = encapsulated.GetFrameStream(transcoder, 0, quality, result, false).Length;
                        string ratio = InvariantFormatting.ToInvariantString((float)uncompressedSize / compressedSize, "F2");

                        // A ratio already on the source dataset is kept in front, giving a
                        // multi-valued history such as 2.50\4.00.
                        if (GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).ExistsWithValue)
                            ratio = GetAttributeByKeyword(Keyword.LossyImageCompressionRatio).String + "\\" + ratio;

                        result.Add(Keyword.LossyImageCompressionRatio, ratio);
                    }
                }

                return result;
            }
        }
    }
}
