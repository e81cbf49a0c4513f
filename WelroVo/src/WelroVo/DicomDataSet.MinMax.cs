using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Formatting;
using System.Security.Cryptography;
using System.Xml.Serialization;
using WelroVo.Enums;
using WelroVo.Internal;
using Microsoft.Extensions.Logging;
namespace WelroVo
{
    /// <summary>
    /// A collection of DICOM attributes
    /// </summary>
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Frames are 1-based, and each one picks its item from the per-frame functional groups.
        /// The same frames are then passed on to the pixel data.
        /// </summary>
        internal DicomDataSet CreateFrameExtract(IEnumerable<uint> Frames, DicomDataSet FrameExtraction)
        {
            var output = Clone(false) as DicomDataSet;
            // The frame count is taken from the requested list, so duplicate entries count once
            // each.
            output.Add(Keyword.NumberOfFrames, Frames.Count<uint>());

            if (output[Keyword.PerFrameFunctionalGroupsSequence].Exists)
            {
                var perFrame = output[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;

                var frames = new DicomDataSetCollection();

                foreach (var i in Frames)
                {
                    // This converts 1-based frame numbers to the 0-based sequence index. Frame 0
                    // or a number above the item count fails here.
                    frames.Add(perFrame[(int) i - 1]);
                }
                output.Add(Keyword.PerFrameFunctionalGroupsSequence, frames);
            }

            output.RemovePrivateAttributes(false);
            // The extract gets a new instance UID so it does not share the source's identity. This
            // must come after Clone, which copies the old UID.
            output.InstanceUID = DicomGlobal.NewUID();

            if (FrameExtraction != null)
            {
                // InstanceUID here belongs to this source dataset, not the output, so the extract
                // records where its frames came from.
                FrameExtraction.Add(Keyword.MultiFrameSourceSOPInstanceUID, InstanceUID);

                // An existing frame extraction history is extended rather than replaced.
                if (output[Keyword.FrameExtractionSequence].Exists)
                {
                    (output[Keyword.FrameExtractionSequence].Value as DicomDataSetCollection).Add(FrameExtraction);
                }
                else
                {
                    output.AddSequenceItem(Keyword.FrameExtractionSequence, FrameExtraction);
                }
            }

            var contributing = new DicomDataSet()
            {
                {Keyword.Manufacturer, "Example Imaging Ltd"}, 
                {Keyword.ManufacturerModelName, "WelroVo.NET"}, 
                {Keyword.ContributionDateTime, DateTime.Now}
            };

            var codedequip = new DicomDataSet()
                {
                    {Keyword.CodeValue, "109105"}, 
                    {Keyword.CodingSchemeDesignator, "DCM"}, 
                    {Keyword.CodeMeaning, "Frame Extracting Equipment"}
                };
            contributing.AddSequenceItem(Keyword.PurposeOfReferenceCodeSequence, codedequip);

            // Earlier contributing equipment entries are kept, and this one is appended.
            if (output[Keyword.ContributingEquipmentSequence].Exists)
            {
                (output[Keyword.ContributingEquipmentSequence].Value as DicomDataSetCollection).Add(contributing);
            }
            else
            {
                output.AddSequenceItem(Keyword.ContributingEquipmentSequence, contributing);
            }

            // The pixel data is rebuilt from this dataset's frames. The new attribute replaces the
            // one copied by Clone.
            var pixels = output.Pixels.WithFrames(Frames, this);
            output.Add(new DicomAttribute(output, pixels));
            return output;
        }

        /// <summary>
        /// Gets an array of 32 bit integer values representing an image.
        /// </summary>
        /// <param name="First">The first sample index.</param>
        /// <param name="Last">The last sample index.</param>
        /// <param name="Step">The step between sample indices.</param>
        /// <returns>An array of integer values.</returns>
        internal int[] GetFrameSamples(int First, int Last, int Step, DicomDataSet OverlayFrameData, PixelRequest Request)
        {
            return DecodePixels(First, Last, Step, OverlayFrameData, Request);
        }

        /// <summary>
        /// Create a default pixel request for Frame using the fastest and smallest method
        /// </summary>
        internal PixelRequest CreatePixelRequest(RequestType Request)
        {
            // The scale is chosen so the larger dimension shrinks to about 100 pixels. For
            // example, 512x256 gives min(0.195, 0.39) = 0.195, which is about 100x50.
            float scaleFactor = Math.Min(100f / Size.Width, 100f / Size.Height);
            int frame = 1;

            if (DicomGlobal.GetRegWord("AutoWindowFrame", 0) == 1)
            {
                // With AutoWindowFrame set to 1, the middle frame is used. Five frames gives frame
                // 3, and four frames gives frame 2.
                frame = (FrameCount + 1) / 2;
            }
            return CreateScaledPixelRequest(scaleFactor, frame, Request);
        }

        /// <summary>
        /// Gets the minimum and maximum sample pixel values in the image. This can be used to scale images based upon all pixel values.
        /// </summary>
        /// <param name="Min">The minimum value (centile based).</param>
        /// <param name="Max">The maximum value (centile based).</param>
        /// <param name="Centile">Range from 0 to 50 which denotes the centiles to be used to retrieve the range of pixel values. The centiles are calculated symmetrically so 10 means the 10% and 90% centiles will be returned.</param>
        /// <param name="Scale">True if when retrieving the Min and Max values from the image that the Windows/Level setting should be ignored and the Rescale slope and intercept should be applied. If false then the Rescale slope and intercept are ignored.</param>
        /// <returns>The Min and Max parameters.</returns>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool Scale)
        {
            // One flag drives both the LUT and the rescale options.
            GetMinAndMax(out Min, out Max, Centile, Scale, Scale);                       
        }

        /// <summary>
        /// Gets the minimum and maximum sample pixel values in the image. This can be used to scale images based upon all pixel values.
        /// </summary>
        /// <param name="Min">The minimum value (centile based).</param>
        /// <param name="Max">The maximum value (centile based).</param>
        /// <param name="Centile">Range from 0 to 50 which denotes the centiles to be used to retrieve the range of pixel values. The centiles are calculated symmetrically so 10 means the 10% and 90% centiles will be returned.</param>
        /// <param name="ScaleLUT">True if when retrieving the Min and Max values from the image that the Windows/Level setting should be ignored and the Rescale slope and intercept should be applied. If false then the Rescale slope and intercept are ignored.</param>
        /// <param name="ScaleRescale">Boolean flag that enables the rescale to be forced on</param>
        /// <returns>The Min and Max parameters.</returns>
        public void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale)
        {
            GetMinAndMax(out Min, out Max, Centile, ScaleLUT, ScaleRescale, null);
        }

        /// <summary>
        /// The centile-based minimum and maximum stored values of the requested frame (the default
        /// request when null), passed through the Modality LUT when ScaleLUT is set and one is
        /// present, otherwise through the rescale slope and intercept when ScaleRescale is set.
        /// </summary>
        internal void GetMinAndMax(out float Min, out float Max, float Centile, bool ScaleLUT, bool ScaleRescale, PixelRequest Request)
        {
            int bits = BitsStored;
            int lowest = PixelRepresentation > 0 ? -(1 << (bits - 1)) : 0;
            int highest = PixelRepresentation > 0 ? (1 << (bits - 1)) - 1 : (1 << bits) - 1;
            int[] counts = GetFrameSamples(lowest, highest, 1, this, Request);

            // Centile is a percentage taken off each end: 10 gives the 10% and 90% centiles, 0
            // the smallest and largest values present.
            long tail = (long)(counts.Sum(c => (long)c) * Centile / 100f);
            int first = 0, last = counts.Length - 1;
            for (long seen = 0; first < last && (seen += counts[first]) <= tail; first++) ;
            for (long seen = 0; last > first && (seen += counts[last]) <= tail; last--) ;

            int frame = Request != null ? Request.Frame : 1;
            Min = MapStoredValue(first + lowest, ScaleLUT, ScaleRescale, frame);
            Max = MapStoredValue(last + lowest, ScaleLUT, ScaleRescale, frame);
            // A negative slope or a falling LUT swaps the ends.
            if (Min > Max)
                (Min, Max) = (Max, Min);
        }

        private float MapStoredValue(int value, bool useLut, bool useRescale, int frame)
        {
            DicomDataSet lut = GetSequenceItem(Keyword.ModalityLUTSequence, 1);
            if (useLut && lut[Keyword.LUTData].ExistsWithValue)
            {
                // LUT Descriptor: number of entries, first stored value mapped, bits per entry.
                ushort[] descriptor = lut[Keyword.LUTDescriptor].GetUShortValues();
                ushort[] data = lut[Keyword.LUTData].GetUShortValues();
                int first = PixelRepresentation > 0 ? (short)descriptor[1] : descriptor[1];
                return data[Math.Clamp(value - first, 0, data.Length - 1)];
            }
            if (!useRescale)
                return value;
            GetRescaleSlopeIntercept(out float slope, out float intercept, true, frame);
            return value * slope + intercept;
        }
    }
}
