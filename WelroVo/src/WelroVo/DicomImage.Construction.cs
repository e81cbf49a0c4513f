using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Internal.DicomCodecs;
using WelroVo.Validation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        private DisplayMode displayMode = DisplayMode.RGB;
        private bool realTimeCine = DefaultRealTimeCine;
        internal List<RowColCache> RowColCacheList = new List<RowColCache>();
        private DicomDataSetCollection m_PresentationStates = new DicomDataSetCollection();
        /// <summary>
        /// This is the alpha parameter for cubic spline resampling, with a default of -0.75.
        /// </summary>
        private float m_CubicSplineAlpha = -0.75f;
        private float m_zoom = 1;
        private short m_modalityLUT = DefaultModalityLUT;
        private short m_vOILUT = DefaultVoiLUT;
        private short m_presentationLUT = DefaultPresentationLUT;
        private StretchModes m_stretchMode = StretchModes.StretchCentred;
        /// <summary>
        /// The starting window of level 128 and width 256 covers the full 8-bit range 0 to 255.
        /// </summary>
        private float m_level1 = 128;
        private float m_width1 = 256;
        /// <summary>
        /// ShowUpdates, ShowShutter and ShowLabels default to on unless the stored setting is 0 or
        /// less.
        /// </summary>
        private bool m_showUpdates = DicomGlobal.GetRegWord("ShowUpdates", 1) > 0;
        private bool m_showShutter = DicomGlobal.GetRegWord("ShowShutter", 1) > 0;
        /// <summary>
        /// A value of -1 means no frame has been recorded yet by FrameAddressByte1.
        /// </summary>
        private int OldFrame = -1;
        private bool m_showLabels = DicomGlobal.GetRegWord("ShowLabels", 1) > 0;
        private float m_Gamma = 1F;
        private RectangleF m_Area = RectangleF.Empty;
        private Pen m_BorderPen = new Pen(Color.Transparent, 0);
        private Color m_InvertBackColour = Color.Black;
        private float m_WidthMultiplier = 1;
        private PresentationStateFeatures m_PresentationStateFeaturesUsed = PresentationStateFeatures.All;
        /// <summary>
        /// There are sixteen overlay slots. Visibility starts all false and every colour starts
        /// white, and the two arrays stay the same length.
        /// </summary>
        private bool[] m_OverlayVisible = new bool[16];
        private Color[] m_OverlayColour = { Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White };
        private int m_MaximumCacheSize = 1;
        private readonly IEnumerable<float> TimerMilliseconds = Array.Empty<float>();
        private int m_MaximumTimerMilliseconds = 5;

        /// <summary>Creates an empty instance of a DicomImage</summary>
        public DicomImage()
        {
            CommonInit();
        }

        /// <summary>Creates an instance of DicomImage directly from an opened Bitmap file</summary>
        /// <param name="Bitmap">An opened Bitmap file</param>
        public DicomImage(Bitmap Bitmap)
        {
            CommonInit();
            DataSet = new DicomDataSet(ValidationOptions.None);
            Import(Bitmap);
        }

        /// <summary>Creates an instance of DicomImage directly from another DicomImage</summary>
        /// <param name="img">An instance of DicomImage</param>
        public DicomImage(DicomImage img) : this(img.DataSet)
        {
            // The border pen is cloned under the shared GDI lock, which gives this image its own
            // Pen instead of sharing one with the source image.
            object locker = Utils.GdiLock;
            lock (locker)
            {
                BorderPen = img.BorderPen.Clone() as Pen;
            }
            PresentationState = img.PresentationState;
            PresentationStates = img.PresentationStates;
            // The overlay arrays are copied so that changing overlay visibility or colour on one
            // image leaves the other unchanged. The presentation states above are assigned by
            // reference, not copied.
            OverlayVisible = img.OverlayVisible.Clone() as bool[];
            OverlayColour = img.OverlayColour.Clone() as Color[];
            if (m_colourTable is object)
                m_colourTable = img.GetColourTable();
            Zoom = img.Zoom;
            ModalityLUT = img.ModalityLUT;
            VoiLUT = img.VoiLUT;
            PresentationLUT = img.PresentationLUT;
            // Properties are copied through their setters in this order after the base constructor
            // has attached the source dataset. Any setter that refreshes the view or clears caches
            // runs once for each property.
            Frame = img.Frame;
            StretchMode = img.StretchMode;
            Scroll = img.Scroll;
            Level = img.Level;
            Width = img.Width;
            FlipState = img.FlipState;
            // The colour table is always copied here through SetColourTable, even when the guarded
            // assignment above was skipped.
            SetColourTable(img.GetColourTable());
            RotateState = img.RotateState;
            ShowUpdates = img.ShowUpdates;
            ShowLabels = img.ShowLabels;
            Gamma = img.Gamma;
            Area = img.Area;
            Invert = img.Invert;
        }

        /// <summary>Creates an instance of a DicomImage from a DICOM part 10 file</summary>
        /// <param name="FileName">Full or relative path name of a valid DICOM part 10 file</param>
        /// <param name="ReadBehaviour">An instance of the ReadBehaviour structure to set the parsing behaviours</param>
        public DicomImage(string? FileName, ReadBehaviours? ReadBehaviour = default)
        {
            CommonInit();
            Read(FileName!, ReadBehaviour);
        }

        /// <summary>Creates an instance of a DicomImage from an io Stream</summary>
        /// <param name="Stream">An opened io Stream object containing valid DICOM 
        /// Part 10 data</param>
        /// <param name="ReadBehaviour">An instance of the ReadBehaviour structure to set the parsing behaviours</param>
        public DicomImage(Stream Stream, ReadBehaviours? ReadBehaviour = default)
        {
            CommonInit();
            Read(Stream, ReadBehaviour);
        }

        /// <summary>Creates an instance of a DicomImage from a byte array</summary>
        /// <param name="Array">A byte array containing valid DICOM Part 10 data</param>
        /// <param name="ReadBehaviour">An instance of the ReadBehaviour structure to set the parsing behaviours</param>
        public DicomImage(byte[] Array, ReadBehaviours? ReadBehaviour = default)
        {
            CommonInit();
            Read(Array, ReadBehaviour);
        }

        /// <summary>Creates an instance of a DicomImage from a dataset</summary>
        /// <param name="Data">An instance of a DicomDataset</param>
        public DicomImage(DicomDataSet Data)
        {
            CommonInit();
            DataSet = Data;
        }

        private static void DeepCloneMembers(DicomImage input, DicomImage output)
        {
            // First clone the dataset
            output.m_dataSet = output.DataSet.Clone(true) as DicomDataSet;
            // Now clone all the members cos we don't want these to be shared
            object locker = Utils.GdiLock;
            // Pen objects are GDI+ resources, so copying the border pen is serialised on the
            // shared GDI lock with every other GDI call made through Utils.GdiLock.
            lock (locker)
            {
                output.BorderPen = input.BorderPen.Clone() as Pen;
            }
            if (input.PresentationState != null)
                output.PresentationState = input.PresentationState.Clone(true) as DicomDataSet;
            if (input.PresentationStates != null)
                output.PresentationStates = input.PresentationStates.Clone(true) as DicomDataSetCollection;
            if (output.m_colourTable is object)
                output.m_colourTable = input.GetColourTable();
            output.OverlayVisible = input.OverlayVisible.Clone() as bool[];
            output.OverlayColour = input.OverlayColour.Clone() as Color[];
        }

        internal static void OnInvalidate(bool CineUpdate, bool Synchronous)
        {
        }

        internal static void OnInvalidate()
        {
        }

        internal static void OnInvalidate(RectangleF Extra)
        {
        }

        private void InternalUpdateAll()
        {
            ClearCaches();
        }

        /// <summary>Prepares various properties for an update, but does not update the window</summary>
        public void Update()
        {
            Update(false, false);
        }

        /// <summary>Prepares various properties for an update and optionally updates the window</summary>
        internal void Update(bool CineUpdate, bool Synchronous)
        {
            // When ShowUpdates is off, Update does nothing. Caches cleared through ClearCaches are
            // still cleared, but no redraw is requested.
            if (m_showUpdates)
                OnInvalidate(CineUpdate, Synchronous);
        }

        #region Cacheing

        /// <summary>
        /// Returns the size of the cache in bytes
        /// </summary>
        public long GetCacheSize(CacheTypes cacheType)
        {
            long Total = 0L;

            // Pixel bytes are counted only when Pixels is in cacheType. The lookup size below is
            // added whatever cacheType is.
            if (DataSet is object && (cacheType & CacheTypes.Pixels) > 0 && DataSet.Pixels is object)
            {
                // On-demand pixel data holds its bytes in a stream cache. Its size is the sum of
                // the cached stream lengths, for example two cached frames of 524288 bytes each
                // give 1048576. Other pixel data reports its own multi-byte cache size.
                if (DataSet.Pixels is CPixelDataCompressedOnDemand cPixelDataCompressedOnDemand && cPixelDataCompressedOnDemand.streamCache is object)
                    Total += cPixelDataCompressedOnDemand.streamCache.Sum(x => x.Value.Length);
                else if (DataSet.Pixels is CPixelDataUncompressedOnDemand onDemandPixels && onDemandPixels.streamCache is object)
                    Total += onDemandPixels.streamCache.Sum(x => x.Value.Length);
                else
                    Total += DataSet.Pixels.CacheMultiByteSize;
            }
            if (CachedLookup is object)
            {
                Total += CachedLookup.SizeInBytes;
            }
            return Total;
        }

        /// <summary>Clears all caches for the DicomImage instance</summary>
        /// <remarks>This includes the DataSet, which is cleared between frame dependant operations</remarks>
        public void ClearCaches()
        {
            ClearCaches(CacheTypes.All);
        }

        /// <summary>Clears all caches for the DicomImage instance</summary>
        /// <remarks>This includes the DataSet, which is cleared between frame dependant operations</remarks>
        public void ClearCaches(CacheTypes Types)
        {
            ClearCaches(Types, false, false);
        }

        /// <summary>Clears all caches for the DicomImage instance</summary>
        /// <remarks>This includes the DataSet, which is cleared between frame dependant operations</remarks>
        internal void ClearCaches(CacheTypes Types, bool CineUpdate, bool Synchronous)
        {
            // Pixel data is dropped only when the Pixels flag is in Types. Lookup caches are
            // cleared on every call, whatever flags are passed.
            if (DataSet is object && (Types & CacheTypes.Pixels) > 0 && DataSet.Pixels is object)
                DataSet.ClearPixelData();
            ClearLookupCaches();
            // The refresh is skipped while the image is disposing, so teardown never asks for a
            // redraw of an image that is going away.
            if (disposingNow)
                return;
            Update(CineUpdate, Synchronous);
        }

        // Clears the cached lookup
        internal void ClearLookupCaches()
        {
            // The lookup is cleared under the dataset's lock, so any other code that locks the
            // same dataset sees either the old lookup or null.
            lock (DataSet)
            {
                CachedLookup = null;
            }
        }

        /// <summary>
        /// What parts of this object should be cached, if the object is reused. See also the DisplayOptions class for some options
        /// </summary>
        public CacheTypes CacheMode
        {
            get => DataSet.CacheMode;

            set => DataSet.CacheMode = value;
        }

        internal DicomDataSet PresentationMsg(DicomDataSet PS, PresentationStateFeatures feature)
        {
            // The presentation state is used only when one is present and its feature is enabled.
            // Otherwise the value is read from the image's own dataset.
            if (PS is object && UsePSFeature(feature))
                return PS;

            return DataSet;
        }

        #endregion Cacheing

        #region Transfer Syntax Encoding

        /// <summary>
        /// Tests whether the object can write out using a set transfer syntax (optimised for compression codecs)
        /// </summary>
        public bool CanConvertTo(string TransferSyntax)
        {
            ICompressor? Compress = null;
            // Native (non-encapsulated) syntaxes always return true. Only compressed syntaxes are
            // checked against a codec.
            if (Utils.IsEncapsulated(TransferSyntax))
            {
                Compress = CodecGlobal.GetCompressObject(CodecOperation.Compress, TransferSyntax, false);
                // No registered compressor for this syntax means the image cannot be written with
                // it.
                if (Compress is null)
                    return false;
                // The codec's bit limit is compared with BitsStored. For example, 16 stored bits
                // fail a codec with a MaximumBits of 12, while 12 stored bits pass it.
                if (DataSet.BitsStored <= Compress.MaximumBits)
                    return true;
                return false;
            }
            return true;
        }

        #endregion Transfer Syntax Encoding

        // Return a frame from the Pixel Data or whatever
        internal byte[] FrameAddressByte1(int Frame, PixelRequest request)
        {
            // default to the last frame used
            if (Frame == -1)
                Frame = this.Frame;
            // A missing dataset or missing pixel data throws NothingToWrite instead of returning
            // an empty array.
            if (DataSet is null || DataSet.Pixels is null)
                throw new DicomException(DicomExceptionCode.NothingToWrite);
            byte[] bytes = DataSet.Pixels.UncompressedAddressByte(Frame, DataSet, request, true).ByteArray;
            // save the frame being used
            if (OldFrame == -1)
                OldFrame = this.Frame;
            return bytes;
        }

        /// <summary>Returns or sets the current Gamma 'linear' setting applied to gray scale values.</summary>
        public float Gamma
        {
            get => m_Gamma;

            set
            {
                // The value is stored only when it changes. Setting Gamma does not clear caches or
                // request a refresh.
                if (m_Gamma != value)
                    m_Gamma = value;
            }
        }
    }
}
