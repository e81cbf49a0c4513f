/*
 * Wraps a DicomDataSet and adds the display state around it: explicit LUTs, display mode,
 * rotation, flip, filters and cine settings. Raw frames, progressive download status and network
 * sends are passed straight on to the current dataset. Because the DataSet setter subscribes to
 * the dataset's OnUpdate event, any change to the dataset clears this image's cached pixel data.
 * Some setters call Update() to re-render, while others only store the value. CommonInit sets up a
 * fresh dataset and counts instances, and Clone copies the object shallowly, or deeply through
 * DeepCloneMembers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{
    internal partial class DicomImage : IDisposable
    {
        private readonly bool disposingNow;

        #region Construction


        private static int N1;

        #endregion


        #region Implementation

        private WelroVo.Internal.LookupTable m_ExplicitModalityLUT;

        private WelroVo.Internal.LookupTable m_ExplicitVOILUT;

        private WelroVo.Internal.LookupTable m_ExplicitPresentationLUT;

        /// <summary>
        /// The setter calls Update() every time, even when the value is unchanged, unlike
        /// CubicSplineAlpha, which checks first.
        /// </summary>
        public PresentationStateFeatures PresentationStateFeaturesUsed { get => m_PresentationStateFeaturesUsed; set { m_PresentationStateFeaturesUsed = value;  Update(); } } 

        public byte[] GetRawFrame(int Frame, bool cache)
        {
            // Frame and cache go to the dataset unchanged, so DataSet must not be null here.
            return DataSet.GetRawFrame(Frame, cache);
        }

        public WelroVo.Internal.LookupTable ExplicitModalityLUT { get => m_ExplicitModalityLUT; set => m_ExplicitModalityLUT = value; }

        public WelroVo.Internal.LookupTable ExplicitVOILUT { get => m_ExplicitVOILUT; set => m_ExplicitVOILUT = value; }

        public WelroVo.Internal.LookupTable ExplicitPresentationLUT { get => m_ExplicitPresentationLUT; set => m_ExplicitPresentationLUT = value; }

        public ProgressiveStatus DownloadStatus(Rectangle Area, float Zoom,
            int Frame)
        {
            // Turns the pixel rectangle into an area relative to the image Size, then uses the
            // RectangleF overload.
            return DownloadStatus(Utils.RectangleDivide(Area, Size), Zoom, Frame);
        }

        public ProgressiveStatus DownloadStatus(RectangleF Area,
            float Zoom, int Frame)
        {
            // Asks for a decompressor for the transfer syntax the data arrived in; a null result
            // means there is no codec, so the whole image counts as available.
            var codec = DataSet.DecompressorObject(DataSet.OriginalTS, Frame, true);
            if (codec == null)
                return ProgressiveStatus.WholeImage;

            // The request is always synchronous and carries the dataset's plane count.
            return codec.DownloadStatus(new WelroVo.Internal.PixelRequest(Area, Zoom,
              RequestType.Synchronous, Frame, DataSet.Planes));
        }

        public DisplayMode DisplayMode { get => qi; set { qi = value; } }

        public DrawCacheMode DrawCacheMode { get => m_DrawCacheMode; set => m_DrawCacheMode = value; }

        public VoiLUTFunction VOILUTFunction { get => m_VOILUTFunction; set => m_VOILUTFunction = value; }

        public bool RealTimeCine { get => ql; set => ql = value; }

        public static bool DefaultRealTimeCine
        {
            // Any stored value above zero reads as true; a missing entry falls back to 0, so the
            // default is false.
            get => DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
            set => DicomGlobal.SetRegWord("RealTimeCine", value ? 1 : 0);
        }

        public RotationBehaviour RotationBehaviour { get => m_RotationBehaviour; set => m_RotationBehaviour = value; }

        public object Tag { get => m_Tag; set => m_Tag = value; }

        public bool ShowShutter { get => qo; set => qo = value; }

        public static implicit operator DicomDataSet(DicomImage im)
        {
            // Returns the backing field itself, so an image with no dataset converts to null, and
            // a null image throws NullReferenceException.
            return im.m_dataSet;
        }

        public float CubicSplineAlpha
        {
            get
            {
                return m_CubicSplineAlpha;
            }
            set
            {
                // Exact float comparison, so Update() runs only when the value really changes.
                if (m_CubicSplineAlpha != value)
                {
                    m_CubicSplineAlpha = value;
                    Update();
                }
            }
        }

        private static float[] GetFloatBuffer(int size)
        {
            return Utils.NewFloat(size);
        }

        /// <summary>
        /// Only stores the flag; unlike PresentationStateFeaturesUsed it does not call Update().
        /// </summary>
        public bool Invert { get => m_Invert; set { if (m_Invert != value) m_Invert = value; } }

        public int Send(string Node, int Port, string CallingAE,
            string CalledAE)
        {
            // The return value is whatever the dataset's Send returns.
            return DataSet.Send(Node, Port, CallingAE,
              CalledAE);
        }

        public int Send(string Node, int Port, string CallingAE,
                string CalledAE, IEnumerable<string> OfferedTS)
        {
            return DataSet.Send(Node, Port, CallingAE,
              CalledAE, OfferedTS);
        }

        #endregion


        #region Cloning

        public virtual object Clone(bool Deep)
        {
            // MemberwiseClone copies fields shallowly, so the clone shares the dataset, pens,
            // matrix and lookup tables with this instance.
            var im = (MemberwiseClone() as DicomImage);

            if (Deep)
            {
                DeepCloneMembers(this, im);
            }

            return im;
        }


        /// <summary>
        /// The parameterless form always makes a shallow copy.
        /// </summary>
        public virtual object Clone()
        {
            return Clone(false);
        }

        #endregion


        #region Properties


        public DicomDataSet DataSet
        {
            get => m_dataSet;
            set
            {
                // The handler is removed from the old dataset before the new one is attached, so a
                // dataset that has been replaced no longer clears this image's caches; assigning
                // the same dataset again unsubscribes and resubscribes, leaving one subscription.
                if (m_dataSet != null)
                    m_dataSet.OnUpdate -= DataSet_OnUpdate;
                m_dataSet = value;
                if (m_dataSet != null)
                    m_dataSet.OnUpdate += DataSet_OnUpdate;
            }
        }


        private void DataSet_OnUpdate()
        {
            // Only pixel-data caches are cleared; other cache types survive a dataset update.
            ClearCaches(WelroVo.Enums.CacheTypes.PixelData);
        }


        public virtual RectangleF Area
        {
            get
            {
                return m_Area;
            }
            set
            {
                if (m_Area != value)
                {
                    // The old area is invalidated before it is replaced, so the region the image
                    // used to cover gets redrawn; setting an equal value does nothing.
                    OnInvalidate(m_Area);
                    m_Area = value;
                }
            }
        }


        public Pen BorderPen
        {
            get
            {
                return m_BorderPen;
            }
            set
            {
                if (m_BorderPen != value)
                {
                    // The comparison runs before the null check, so setting null over a real pen
                    // stores Pens.Transparent, and the getter does not return null after any
                    // assignment.
                    m_BorderPen = value ?? Pens.Transparent;
                }
            }
        }


        public bool CineSmoothing
        {
            get
            {
                return m_CineSmoothing;
            }
            set
            {
                if (m_CineSmoothing != value)
                {
                    m_CineSmoothing = value;
                }
            }
        }

        #endregion


        #region Windowing

        private void CommonInit()
        {
            // Assigned through the property so the OnUpdate handler is attached.
            DataSet = new DicomDataSet();

            // Validation checks character sets and data lengths.
            DataSet.ValidationOptions = new WelroVo.Validation.ValidationOptions { CharacterSet = true, DataLength = true };

            // Interlocked keeps the static instance counter correct when images are built on
            // several threads.
            System.Threading.Interlocked.Increment(ref N1);

            // Overrides the field initializer's FixedUpperLeft, so images that go through
            // CommonInit start with FixedCentrePoint.
            RotationBehaviour = RotationBehaviour.FixedCentrePoint;
        }




        private bool m_CineSmoothing;
        private DicomDataSet m_dataSet;
        private DicomDataSet m_presentationState;
        internal IList<Color> m_colourTable;


        /// <summary>
        /// By default drawing uses the cache only when the frame is already cached.
        /// </summary>
        private DrawCacheMode m_DrawCacheMode = DrawCacheMode.IfFrameCached;


        private VoiLUTFunction m_VOILUTFunction = VoiLUTFunction.Default;

        internal DicomMaskRange[] m_masks;


        private RotationBehaviour m_RotationBehaviour = RotationBehaviour.FixedUpperLeft;

        private object m_Tag;

        private PointF m_scroll = new PointF(0, 0);

        private FlipState m_flipState = FlipState.Unchanged;

        private RotateState m_rotateState = RotateState.None;

        private bool WindowWidthSet;

        private bool WindowLevelSet;

        private bool m_Invert;

        /// <summary>
        /// Starts as an identity GDI+ matrix that this image owns.
        /// </summary>
        private Matrix m_UserMatrix = new Matrix();

        private bool disposedValue;
        #endregion

        #region LUTS

        /// <summary>
        /// These static LUT bounds are shared by every DicomImage instance.
        /// </summary>
        private static short s_LutMinimum;

        private static short s_LutMaximum;

        private static short s_LutOffset;

        private float m_LevelShift;

        private float m_angle;

        private WelroVo.Internal.CLookup CachedLookup;

        #endregion Post Processing

        #region Post processing

        /// <summary>
        /// Zero enhancement is the starting value, paired with a default kernel length of 5.
        /// </summary>
        internal const float DefaultEnhancement = 0;

        internal const int DefaultEnhancementLength = 5;


        private int[] m_EnhancementKernel;

        private int m_EnhancementLength;

        private float m_Enhancement;

        private FilterMode m_FilterMode;

        private FilterMode m_CineFilterMode;


        #endregion


        #region Cine


        private int m_CineFrame;


        #endregion


        private static readonly byte[] Bits;

        /// <summary>
        /// The static readonly modifier fixes only the array reference; code in the assembly can
        /// still replace its elements, and some entries such as "ABDOMEN" and "STOMACH" appear more
        /// than once.
        /// </summary>
        internal static readonly string[] QuadrupedDICOMStrings =
      { "ABDOMEN", "ABD", "ABDOMEN", "STOMACH", "BELLY", "CERV-X", "CREVICAL",
        "CERV/OBLIQ", "C-SPINE", "C-SP-OBL", "AP CSPINE", "MP CSPINE", "SP CSPINE",
        "C-SPINE+OBL", "C-OBL&LAT", "(C) C-SP-LAT", "(C) C-SP-OBL", "C-SPINE AP",
        "C-SPINE LAT", "C-SPINE OBL", "C-SPINE PA", "C-SPINE TRAUM", "C-SPINE XTBL",
        "C-SPINE/OBLIQUE", "C-SPINE+AP C-SPI", "C-SPINE+LAT C-SPI", "C-SPINE+OBL C-SPI",
        "RPO L&X PELV C-SP", "LPO L&X PELV-CSP", "C-SPINE/LAT", "C-SPINE&OBL", "C-OBL & LAT",
        "CERVICAL", "CERVIC/OBL", "CERVICAL-AP", "CSP RPO+LAT", "CSP LPO+LAT", "C-SPINE AP&LAT",
        "AP&RT OBL C-SP", "AP&PT OBL C-SP", "PA&RT OBL C-SP", "PA&LT OBL C-SP", "CSP AP / OBL",
        "L-SPINE", "LSP/OBLIQUE","LUMBOSACRAL","L-SP/OBLIQ","L-SP/LAT","L-SP/AP","L-SP/AP&OBL",
        "(C)L-SP-OBL", "L-SP-AP/LAT","L-SP/LAT+OBL","L-SP/OBL&AP","L-SP/OBL&LAT","STOMACH",
        "LSP AP / OBL", "LSP+AP/OBLIQUE", "XWO LAT LUMARS", "T-L SPINE AP", "THORACOLUMBAR",
        "LS OBL+AP RADIO", "LS OBL+LAT RADIO", "LSP+AP&OBLIQUE", "LSP+LAT&OBLIQUE", ".A.INJECTION",
        "PELVIS","PELVIS/XTBL","PELVIS/HIP","PELVIS AP","REL/PELVIS", "PELVIS-AP",
        "LPO PELV+SACRUM", "RPO PELV+SACRUM", "LEFT ILIUM", "RT ILIUM", "LPO PELVIS",
        "RPO PELVIS", "RT ILIUM (O)","WHOLE-BAH20", "LEFT SI (E)","RIGHT SIE","RPO RT SI JOINT",
        "LPO LT SI JOINT","SI JOINTS&OBLIQ", "SI MYERS+TOWNES",
      "SACRUM","SACRUM+SACROILIAC","SACROILIAC","SACROILIAC/0B", "SACROILIAC/4",
        "HEAD","HEAD (ADULT)","HEAD(PEDIATR.)","HEAD/C-SPINE","HEAD & NECK","BRAIN",
        "SKULL","SKULL/BASILAR", "BASILAR","SOFT TISSUE NECK","FACE/MANDIBLE","FACE/MND",
        "FACE/SIALOS","SIALOGRAPHY","SIALOGRAM","SIALADENTIS/5X7","SIALADEN 8X10","SIALADENTIS",
        "SIALO 5X7","SIALO 8X10","RUBEOLA",
        };

    }
}
