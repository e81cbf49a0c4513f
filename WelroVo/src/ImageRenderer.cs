/*
 * Wraps a DICOM data set for display, holding its lookup tables, window, flip, rotate, pan and
 * zoom state, and display and cache settings. Frame reads, progressive-download queries and
 * network sends are forwarded to the attached data set. Assigning DataSet subscribes the renderer
 * to that set's update event, so any change to the data clears the cached pixel data. Changing the
 * presentation features redraws the image straight away. Cloning makes a shallow copy and can then
 * copy render state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;

internal partial class ImageRenderer : IDisposable
{
    private readonly bool cacheEnabled;
    private static int instanceCount;
    private LookupTable primaryLookupTable;
    private LookupTable secondaryLookupTable;
    private LookupTable tertiaryLookupTable;
    private DrawCacheMode cacheMode;
    private VoiLUTFunction voiLutFunction;
    private PaletteLut buffer;
    internal DicomMaskRange[] MaskRanges;
    private RotationBehaviour rotationBehaviour;
    private object tag;
    internal const float DefaultOffset = 0f;
    internal const int DefaultKernelSize = 5;
    private bool flipped;
    private DicomDataSet dataSet;
    private DicomDataSet currentDataSet;
    internal IList<Color> Palette2;
    private PointF panOffset;
    private FlipState flipState;
    private RotateState rotateState;
    private bool defaultsApplied;
    private bool invertEnabled;
    private bool isCacheValid;
    private Matrix transform;
    private static short DefaultScaleA;
    private static short DefaultLutIndex;
    private static short DefaultFrameIndex;
    private float offset;
    private float rotationAngle;
    internal static readonly string[] CodeNames;
    private static readonly byte[] BitMasks;
    private bool isDisposed;
    private int[] frameIndexes;
    private int frameCount;
    private float scale;
    private FilterMode minFilter;
    private FilterMode filterMode;
    private int index;

    public PresentationStateFeatures PresentationFeatures
    {
        get
        {
            return this.presentationFeatures;
        }
        // The setter redraws on every assignment, even when the new value equals the old one.
        set
        {
            this.presentationFeatures = value;
            this.RedrawImage();
        }
    }

    /// <summary>
    /// Reads through the DataSet property, so a renderer with no data set attached throws
    /// NullReferenceException.
    /// </summary>
    public byte[] RawFrame(int frameNumber, bool cropHoles)
    {
        return this.DataSet.GetRawFrame(frameNumber, cropHoles);
    }

    public LookupTable PrimaryLookupTable
    {
        get
        {
            return this.primaryLookupTable;
        }
        set
        {
            this.primaryLookupTable = value;
        }
    }

    public LookupTable SecondaryLookupTable
    {
        get
        {
            return this.secondaryLookupTable;
        }
        set
        {
            this.secondaryLookupTable = value;
        }
    }

    public LookupTable TertiaryLookupTable
    {
        get
        {
            return this.tertiaryLookupTable;
        }
        set
        {
            this.tertiaryLookupTable = value;
        }
    }

    /// <summary>
    /// Converts the integer rectangle with the size from GetImageSize, then defers to the
    /// RectangleF overload, so both overloads follow the same lookup.
    /// </summary>
    public ProgressiveStatus IsPixelDataAvailable(Rectangle linqRect, float requestedZoom, int frameNumber)
    {
        return this.IsPixelDataAvailable(DicomMediaUtilities.NormalizeRect(linqRect, this.GetImageSize()), requestedZoom, frameNumber);
    }

    public ProgressiveStatus IsPixelDataAvailable(RectangleF region, float requestedZoom, int frameNumber)
    {
        IDecompressor decompressor = this.DataSet.GetDecompressor(this.DataSet.OriginalTS, frameNumber, true);
        // With no decompressor for the original transfer syntax, the whole image counts as
        // available and no download status is checked.
        if (decompressor == null)
        {
            return ProgressiveStatus.WholeImage;
        }
        // The request is synchronous and carries the region, zoom, frame number and the data set's
        // plane count.
        return decompressor.DownloadStatus(new PixelRequest(region, requestedZoom, RequestType.Synchronous, frameNumber, this.DataSet.Planes));
    }

    public DisplayMode DisplayMode
    {
        get
        {
            return this.displayMode;
        }
        set
        {
            this.displayMode = value;
        }
    }

    public DrawCacheMode CacheMode
    {
        get
        {
            return this.cacheMode;
        }
        set
        {
            this.cacheMode = value;
        }
    }

    public VoiLUTFunction LutFunction
    {
        get
        {
            return this.voiLutFunction;
        }
        set
        {
            this.voiLutFunction = value;
        }
    }

    public bool IsLoaded
    {
        get
        {
            return this.isCached;
        }
        set
        {
            this.isCached = value;
        }
    }

    /// <summary>
    /// This setting is static and kept through DicomGlobal, so it is shared by every renderer. Any
    /// stored value above zero reads as true, and a missing value falls back to 0, which reads as
    /// false.
    /// </summary>
    public static bool RealTimeCine
    {
        get
        {
            return DicomGlobal.GetRegWord("RealTimeCine", 0) > 0;
        }
        set
        {
            DicomGlobal.SetRegWord("RealTimeCine", value ? 1 : 0);
        }
    }

    public RotationBehaviour Rotation
    {
        get
        {
            return this.rotationBehaviour;
        }
        set
        {
            this.rotationBehaviour = value;
        }
    }

    public object Tag
    {
        get
        {
            return this.tag;
        }
        set
        {
            this.tag = value;
        }
    }

    public bool IsInteractive
    {
        get
        {
            return this.isInteractive;
        }
        set
        {
            this.isInteractive = value;
        }
    }

    /// <summary>
    /// Reads the backing field directly and throws NullReferenceException when renderer is null.
    /// </summary>
    public static DicomDataSet ExtractDataSet(ImageRenderer renderer)
    {
        return renderer.dataSet;
    }

    public float WindowWidth
    {
        get
        {
            return this.defaultOffset;
        }
        set
        {
            // Redraws only on an actual change, so setting the same width again costs nothing.
            if (this.defaultOffset != value)
            {
                this.defaultOffset = value;
                this.RedrawImage();
            }
        }
    }

    private static float[] CreateFloatBuffer(int length)
    {
        // The length is widened to long for CreateSingleArray.
        return DicomMediaUtilities.CreateSingleArray((long)length);
    }

    public bool IsCacheValid
    {
        get
        {
            return this.isCacheValid;
        }
        set
        {
            if (this.isCacheValid != value)
            {
                this.isCacheValid = value;
            }
        }
    }

    public int SendMessage(string remoteSCP, int port, string sourceAeTitle, string targetAeTitle)
    {
        // The result is whatever integer DataSet.Send returns for the association to the remote
        // SCP.
        return this.DataSet.Send(remoteSCP, port, sourceAeTitle, targetAeTitle);
    }

    public int SendMessage(string remoteSCP, int port, string sourceAeTitle, string targetAeTitle, IEnumerable<string> preferredTransferSyntaxes)
    {
        return this.DataSet.Send(remoteSCP, port, sourceAeTitle, targetAeTitle, preferredTransferSyntaxes);
    }

    public virtual object CloneCore(bool cloneRenderFlags)
    {
        // MemberwiseClone copies references, so the clone shares the data set, lookup tables,
        // transform Matrix and palette list with the original. It also skips the DataSet setter,
        // so the clone is not subscribed to the data set's update event.
        ImageRenderer clone = this.MemberwiseClone() as ImageRenderer;
        if (cloneRenderFlags)
        {
            // CopyState runs only when the caller asks for render flags to be copied.
            CopyState(this, clone);
        }
        return clone;
    }

    public virtual object Clone2()
    {
        // Passes false, so the result is the plain shallow copy.
        return this.CloneCore(false);
    }

    public DicomDataSet DataSet
    {
        get
        {
            return this.dataSet;
        }
        set
        {
            // Detaching the old handler first means the old data set can no longer clear this
            // renderer's cache, and its event no longer holds a reference to this renderer.
            // Assigning the same data set again detaches and then reattaches, so the handler is
            // never added twice.
            if (this.dataSet != null)
            {
                this.dataSet.OnUpdate -= this.OnDataSetUpdated;
            }
            this.dataSet = value;
            if (this.dataSet != null)
            {
                // Setting null leaves the renderer with no subscription.
                this.dataSet.OnUpdate += this.OnDataSetUpdated;
            }
        }
    }

    private void OnDataSetUpdated()
    {
        // Every update of the data set invalidates only the cached pixel data, whatever changed.
        this.ClearCache(CacheTypes.PixelData);
    }

    public virtual RectangleF Viewport
    {
        get
        {
            return this.clipRegion;
        }
        set
        {
            if (this.clipRegion != value)
            {
                SetClipRegion(this.clipRegion);
                this.clipRegion = value;
            }
        }
    }

    public Pen BorderPen
    {
        get
        {
            return this.borderPen;
        }
        set
        {
            if (this.borderPen != value)
            {
                // A null pen is stored as Pens.Transparent, so BorderPen never returns null after
                // a set.
                this.borderPen = (value ?? Pens.Transparent);
            }
        }
    }

    public bool HasCache
    {
        get
        {
            return this.flipped;
        }
    }
}
