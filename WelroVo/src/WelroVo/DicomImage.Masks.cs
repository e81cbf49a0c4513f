/*
 * Builds the mask-subtraction settings for a DICOM image, reading them from the presentation state
 * used for the current frame when it has a mask subtraction sequence, and otherwise from the
 * image's own data set. Each result is a DicomMaskRange holding mode, frame ranges, mask frames,
 * contrast averaging, sub-pixel shift and TID offset. The rest of the partial class supplies the
 * standard dispose pattern, accessors over one shared colour table field, and cine playback state.
 * The cine interval is taken from the per-frame timer list at the current cine index, with a 100
 * ms fallback.
 */
using WelroVo.Enums;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        private DicomMaskRange[] MasksFromImageOrPS()
        {
            // Collects one entry per mask item; if neither source has a mask subtraction sequence,
            // the returned array is empty.
            var masks = new List<DicomMaskRange>();

            // Check mask operation attributes, if either mask operation or presentation state exists
            var ob = UsedPresentationState(Frame);
            if (ob != null && ob[Keyword.MaskSubtractionSequence].Exists)
            {
                // If a presentation state contains a mask subtraction sequence, it takes precedence
                var work = (PresentationState[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection).FirstOrDefault();
                // Only the first item of the presentation state's sequence is read, and only when
                // it has at least one element.
                if (work != null && work.Count > 0)
                {
                    var pm = new DicomMaskRange();
                    masks.Add(pm);
                    var op = ((string)work.Value(Keyword.MaskOperation)).ToUpper();
                    // REV_TID is accepted from the image data set below but rejected here, so a
                    // presentation state can only request average subtraction or time difference.
                    if (op != "AVG_SUB" && op != "TID")
                    {
                        throw new DicomException(999, "Invalid value '" + op + "'. Only AVG_SUB or TID is allowed for Presentation State Mask Operation");
                    }
                    pm.Mode = op == "AVG_SUB" ? MaskMode.AverageSubtraction : MaskMode.TimeDifference;
                    var cfa = work.Value(Keyword.ContrastFrameAveraging);
                    if (cfa != null)
                    {
                        pm.NumberOfContrastFrames = (int)cfa;
                    }
                    // Frame numbers are gathered from every matching graphic annotation, so
                    // duplicates across layers are kept as found.
                    var frames = new List<int>();
                    var gl = new CGraphicLayer(ob);
                    // Walks the graphic layers until Next returns null; each annotation is
                    // compared against the current layer's name.
                    while (gl.Next() != null)
                    {
                        var gal = ob.Element(Keyword.GraphicAnnotationSequence).SequenceCollection();
                        if (gal != null)
                        {
                            // locate mask subtraction time display graphics
                            foreach (var render in gal)
                            {
                                // An annotation counts only when its layer name equals the current
                                // layer and it passes IsMatch with true.
                                if (render[Keyword.GraphicLayer].String == gl.Name && IsMatch(render, true))
                                {
                                    var ris = render.Element(Keyword.ReferencedImageSequence).SequenceCollection();
                                    if (ris != null && ris.Count > 0)
                                    {
                                        foreach (var ri in ris)
                                        {
                                            // Only references whose SOP instance UID equals this
                                            // image's InstanceUID contribute frame numbers.
                                            if (ri[Keyword.ReferencedSOPInstanceUID].String == InstanceUID)
                                            {
                                                if (ri[Keyword.ReferencedFrameNumber] != null)
                                                {
                                                    if (ri[Keyword.ReferencedFrameNumber].ExistsWithValue)
                                                    {
                                                        frames.AddRange(ri[Keyword.ReferencedFrameNumber].AsIntArray());
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // When no matching frame references are found, ApplicableFrames keeps the
                    // value DicomMaskRange starts with.
                    if (frames.Count > 0)
                    {
                        pm.ApplicableFrames = frames.ToArray();
                    }
                }
            }
            else if (DataSet[Keyword.MaskSubtractionSequence].Exists)
            {
                // Each item in the image's mask subtraction sequence yields its own
                // DicomMaskRange, in sequence order.
                foreach (var ds in DataSet[Keyword.MaskSubtractionSequence].Value as DicomDataSetCollection)
                {
                    var thisMask = new DicomMaskRange();
                    masks.Add(thisMask);
                    string op = ds[Keyword.MaskOperation].Value.ToString().ToUpper();
                    // Any operation other than the three listed leaves Mode untouched, so the
                    // checks below see the initial mode.
                    switch (op)
                    {
                        case "AVG_SUB":
                            thisMask.Mode = MaskMode.AverageSubtraction;
                            break;
                        case "TID":
                            thisMask.Mode = MaskMode.TimeDifference;
                            break;
                        case "REV_TID":
                            thisMask.Mode = MaskMode.ReverseTimeDifference;
                            break;
                    }

                    if (ds[Keyword.SubtractionItemID].ExistsWithValue)
                    {
                        thisMask.SubtractionItemId = (int)ds[Keyword.SubtractionItemID].Value;
                    }
                    // The applicable frame range arrives as a ushort array and is widened to int
                    // below.
                    var applicableFrames = ds[Keyword.ApplicableFrameRange].Value as ushort[];
                    // Reverse time difference requires an explicit frame range, so its absence
                    // throws with the operation name.
                    if (applicableFrames == null && thisMask.Mode == MaskMode.ReverseTimeDifference)
                    {
                        throw new DicomException(737, op);
                    }
                    if (applicableFrames != null)
                    {
                        thisMask.ApplicableFrames = applicableFrames.Select(afr => (int)afr).ToArray();
                    }
                    else
                    {
                        // Without a range, the whole image applies, for example FrameCount 40
                        // gives {1, 40}.
                        thisMask.ApplicableFrames = new int[] { 1, FrameCount };
                    }

                    // Average subtraction cannot work without mask frame numbers, so their absence
                    // throws for that mode.
                    var mfn = ds[Keyword.MaskFrameNumbers].Value as ushort[];
                    if (mfn == null && thisMask.Mode == MaskMode.AverageSubtraction)
                    {
                        throw new DicomException(735, op);
                    }
                    if (mfn != null)
                    {
                        thisMask.MaskFrames = mfn.Select(mf => (int)mf).ToArray();
                    }

                    if (ds[Keyword.ContrastFrameAveraging].ExistsWithValue)
                    {
                        thisMask.NumberOfContrastFrames = Convert.ToInt32(ds[Keyword.ContrastFrameAveraging].Value);
                    }
                    // The sub-pixel shift becomes a PointF only when exactly two floats are
                    // present, taken as x then y.
                    if (ds[Keyword.MaskSubPixelShift].Value != null)
                    {
                        var sp = ds[Keyword.MaskSubPixelShift].Value as float[];
                        if (sp.Length == 2) // Just in case
                        {
                            thisMask.MaskShift = new PointF(sp[0], sp[1]);
                        }
                    }
                    // A missing TID offset throws for both time difference modes; any present
                    // value is parsed from its string form.
                    switch (ds[Keyword.TIDOffset].Value)
                    {
                        case null:
                            if (thisMask.Mode == MaskMode.TimeDifference ||
                                thisMask.Mode == MaskMode.ReverseTimeDifference)
                            {
                                throw new DicomException(736, op);
                            }
                            break;
                        default:
                            thisMask.TIDOffset = int.Parse((ds[Keyword.TIDOffset].Value).ToString());
                            break;
                    }
                }
            }
            return masks.ToArray();
        }

        /// <summary>
        /// Only the disposed flag is set, so repeated calls change nothing after the first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Suppresses finalization so the finalizer does not run again after an explicit
            // dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called, passing false to mark the call as coming from
        /// the finalizer.
        /// </summary>
        ~DicomImage()
        {
            //  Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        /// <summary>
        /// Gets current colour table used for drawing
        /// </summary>
        /// <returns>Colour table being used</returns>
        public IList<Color> GetColourTable()
        {
            // The method pair and the ColourTable property all share m_colourTable, so a change
            // made through one is seen by the others.
            return m_colourTable;
        }

        /// <summary>
        /// Sets a new colour table
        /// </summary>
        /// <param name="value">New colour table</param>
        public void SetColourTable(IList<Color> value)
        {
            m_colourTable = value;
        }

        /// <summary>
        /// Gets or sets current colour table
        /// </summary>
        public IList<Color> ColourTable
        {
            get { return m_colourTable; }
            set { m_colourTable = value; }
        }

        /// <summary>
        /// Provides a list of frames to display when active
        /// </summary>
        public int[] CineFramesToDisplay
        {
            // Reads and writes the backing field directly; no validation of frame numbers takes
            // place here.
            get { return qx; }
            set { qx = value; }
        }

        /// <summary>
        /// Provides index to currently displayed cine frame.
        /// </summary>
        public int CineIndex { get => qy; set => qy = value; }
        /// <summary>
        /// Gives the display time for the current cine frame in milliseconds, falling back to 100
        /// when no usable timer value exists.
        /// </summary>
        internal float CurrentCineInterval
        {
            get
            {
                float f = 0.0f;

                if (TimerMilliseconds != null && TimerMilliseconds.Any())
                {
                    // An index past the end of the timer list falls back to the first entry; for
                    // example three entries with CineIndex 5 give the first value.
                    if (TimerMilliseconds.Count() > CineIndex)
                    {
                        f = TimerMilliseconds.ElementAt<float>(CineIndex);
                    }
                    else
                    {
                        f = TimerMilliseconds.FirstOrDefault();
                    }
                }
                else
                {
                    return 100.0f;
                }

                // The negated comparison also catches NaN as well as zero and negatives; for
                // example timers {33, 40, 0} at CineIndex 2 yield 0 and therefore 100.
                if (!(f > 0.0f))
                    return 100.0f;

                return f;
            }
        }
    }
}
