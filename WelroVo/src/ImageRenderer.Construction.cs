/*
 * Sets up an image renderer around a DICOM data set: the constructors load it from a bitmap, file,
 * stream, byte array, existing data set or another renderer, and the rest reports, clears and
 * flushes the pixel caches. Every constructor first runs InitializeDefaults, which installs a
 * fresh validating data set and bumps the shared instance counter, so the steps that follow can
 * replace that data set. Pixel memory lives in two places, the data set's Pixels cache and this
 * renderer's own buffer. The size and flush methods work on both, and the CacheTypes bit with
 * value 1 selects the data-set part.
 */
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Validation;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

internal partial class ImageRenderer : IDisposable
{
    private PresentationStateFeatures presentationFeatures = PresentationStateFeatures.All;
    internal List<CacheEntry> CacheEntries = new List<CacheEntry>();
    private DisplayMode displayMode = DisplayMode.RGB;
    private bool isCached = RealTimeCine;
    private DicomDataSetCollection dataSets = new DicomDataSetCollection();
    private float defaultOffset = -0.75f;
    private float cachedWidth = 1f;
    private short bitsStored = GetDefaultLutIndex();
    private short cachedMode = GetDefaultWindowIndex();
    private short bitDepth = GetDefaultFrameIndex();
    private StretchModes stretchMode = StretchModes.StretchCentred;
    private float cachedValue = 128f;
    private float level = 256f;
    /// <summary>
    /// Read through DicomGlobal.GetRegWord with 1 passed beside the name; any positive result turns
    /// it on. RefreshDisplay only forwards a redraw while this flag is set.
    /// </summary>
    private bool isActive = DicomGlobal.GetRegWord("ShowUpdates", 1) > 0;
    private bool isInteractive = DicomGlobal.GetRegWord("ShowShutter", 1) > 0;
    /// <summary>
    /// -1 means no frame recorded yet; GetPixelData fills it with CurrentFrame on its first
    /// successful call.
    /// </summary>
    private int frameIndex = -1;
    private bool isInitialized = DicomGlobal.GetRegWord("ShowLabels", 1) > 0;
    private float scaleFactor = 1f;
    private RectangleF clipRegion = RectangleF.Empty;
    private Pen borderPen = new Pen(Color.Transparent, 0f);
    private Color backgroundColor = Color.Black;
    private float brightness = 1f;
    /// <summary>
    /// Sixteen flags, matching the sixteen entries of the palette below.
    /// </summary>
    private bool[] frameFlags = new bool[0x10];
    private Color[] palette = new Color[] { Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White };
    private int currentFrame = 1;
    private readonly IEnumerable<float> noValues = Array.Empty<float>();
    private int limit = 5;

    public ImageRenderer()
    {
        this.InitializeDefaults();
    }

    public ImageRenderer(Bitmap bitmap)
    {
        this.InitializeDefaults();
        // Swaps the validating data set from InitializeDefaults for one with no validation before
        // FindEncoder runs on the bitmap.
        this.DataSet = new DicomDataSet(ValidationOptions.None);
        this.FindEncoder(bitmap);
    }

    /// <summary>
    /// Chaining to the data-set constructor gives this renderer the same data set object as the
    /// source. The border pen and the two arrays are cloned, so later changes to them on either
    /// renderer stay apart.
    /// </summary>
    public ImageRenderer(ImageRenderer source) : this(source.DataSet)
    {
        object syncRoot = DicomMediaUtilities.GetGdiLockObject();
        bool lockTaken = false;
        try
        {
            // The pen is cloned while holding the shared GDI lock object, so no other GDI work on
            // that lock runs during the copy.
            Monitor.Enter(syncRoot, ref lockTaken);
            this.BorderPen = source.BorderPen.Clone() as Pen;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(syncRoot);
            }
        }
        this.SetDataSet(source.GetDataSet());
        this.SetPresentationStates(source.GetPresentationStates());
        this.SetFrameFlags(source.FrameFlags.Clone() as bool[]);
        this.SetOverlayColours(source.OverlayColours.Clone() as Color[]);
        if (this.Palette2 != null)
        {
            this.Palette2 = source.GetPalette();
        }
        // Each view setting is then copied through its setter, and the viewport and cache-valid
        // flag are copied last.
        this.SetZoom(source.GetZoom());
        this.SetWindowIndex(source.GetWindowIndex());
        this.SetLutIndex(source.GetLutIndex());
        this.SetFrameIndex(source.GetFrameIndex());
        this.SetCurrentFrame(source.CurrentFrame);
        this.SetStretchMode(source.GetStretchMode());
        this.SetPan(source.GetPan());
        this.SetCachedValue(source.GetCachedValue());
        this.SetLevel(source.GetLevel());
        this.SetFlip(source.GetFlip());
        this.SetPalette(source.GetPalette());
        this.SetRotation(source.GetRotation());
        this.SetActive(source.GetActive());
        this.SetInitialized(source.IsInitialized());
        this.SetScale3(source.GetScale());
        this.Viewport = source.Viewport;
        this.IsCacheValid = source.IsCacheValid;
    }

    public ImageRenderer(string fileName, ReadBehaviours behaviours = null)
    {
        this.InitializeDefaults();
        this.ReadFile(fileName, behaviours);
    }

    public ImageRenderer(Stream stream, ReadBehaviours behaviours = null)
    {
        this.InitializeDefaults();
        this.ReadStream(stream, behaviours);
    }

    public ImageRenderer(byte[] data, ReadBehaviours behaviours = null)
    {
        this.InitializeDefaults();
        this.ReadBytes(data, behaviours);
    }

    public ImageRenderer(DicomDataSet dataSet)
    {
        this.InitializeDefaults();
        this.DataSet = dataSet;
    }

    public void SetFlipped(bool value)
    {
        if (this.flipped != value)
        {
            this.flipped = value;
        }
    }

    private void InitializeDefaults()
    {
        // Sets DataSet to a new data set that checks character sets and data lengths. The
        // constructors that load data replace or fill it afterwards.
        this.DataSet = new DicomDataSet
        {
            ValidationOptions = new ValidationOptions
            {
                CharacterSet = true,
                DataLength = true
            }
        };
        // Interlocked keeps the shared count correct when renderers are built on several threads
        // at once.
        Interlocked.Increment(ref instanceCount);
        this.Rotation = RotationBehaviour.FixedCentrePoint;
    }

    /// <summary>
    /// Unlike the copy constructor, this uses Clone(true) on the data set and the presentation
    /// states, and only when the source has them. A null source data set leaves the target's own
    /// data set in place.
    /// </summary>
    private static void CopyState(ImageRenderer source, ImageRenderer target)
    {
        target.dataSet = target.DataSet.Clone(true) as DicomDataSet;
        object syncRoot = DicomMediaUtilities.GetGdiLockObject();
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);
            target.BorderPen = source.BorderPen.Clone() as Pen;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(syncRoot);
            }
        }
        if (source.GetDataSet() != null)
        {
            target.SetDataSet(source.GetDataSet().Clone(true) as DicomDataSet);
        }
        if (source.GetPresentationStates() != null)
        {
            target.SetPresentationStates(source.GetPresentationStates().Clone(true) as DicomDataSetCollection);
        }
        if (target.Palette2 != null)
        {
            target.Palette2 = source.GetPalette();
        }
        target.SetFrameFlags(source.FrameFlags.Clone() as bool[]);
        target.SetOverlayColours(source.OverlayColours.Clone() as Color[]);
    }

    internal static void SetFlagPair(bool first, bool second)
    {
    }

    internal static void ClearState()
    {
    }

    internal static void SetClipRegion(RectangleF region)
    {
    }

    private void InvalidateCache()
    {
        this.ResetCache();
    }

    public void RedrawImage()
    {
        this.RefreshDisplay(false, false);
    }

    /// <summary>
    /// Forwards the two flags only while isActive is true; otherwise the call does nothing.
    /// </summary>
    internal void RefreshDisplay(bool first, bool second)
    {
        if (this.isActive)
        {
            SetFlagPair(first, second);
        }
    }

    /// <summary>
    /// Adds up bytes held for pixels. With bit 1 set, it sums the stream lengths of a StreamCache
    /// or a StreamFrameCache, or else asks the pixel cache for GetCachedSize. The renderer's buffer
    /// is always added. For example, two streams of 1000 and 2000 bytes plus a 500-byte buffer give
    /// 3500.
    /// </summary>
    public long GetCacheSize(CacheTypes cacheTypes)
    {
        long totalBytes = 0L;
        if ((this.DataSet != null) && (((int)cacheTypes & 1) > 0) && (this.DataSet.Pixels != null))
        {
            StreamCache streamCache = this.DataSet.Pixels as StreamCache;
            if ((streamCache != null) && (streamCache.Streams != null))
            {
                totalBytes += streamCache.Streams.Sum(kvp => kvp.Value.Length);
            }
            else
            {
                StreamFrameCache frameCache = this.DataSet.Pixels as StreamFrameCache;
                if ((frameCache != null) && (frameCache.Streams != null))
                {
                    totalBytes += frameCache.Streams.Sum(kvp => kvp.Value.Length);
                }
                else
                {
                    totalBytes += this.DataSet.Pixels.GetCachedSize();
                }
            }
        }
        if (this.buffer != null)
        {
            totalBytes += this.buffer.ByteCount();
        }
        return totalBytes;
    }

    public void ResetCache()
    {
        this.ClearCache(CacheTypes.All);
    }

    public void ClearCache(CacheTypes cacheTypes)
    {
        this.FlushCache(cacheTypes, false, false);
    }

    /// <summary>
    /// Data-set pixels are released only when bit 1 is set, but the renderer buffer is dropped on
    /// every call. The display refresh runs only when cacheEnabled is false.
    /// </summary>
    internal void FlushCache(CacheTypes cacheTypes, bool first, bool second)
    {
        if ((this.DataSet != null) && (((int)cacheTypes & 1) > 0) && (this.DataSet.Pixels != null))
        {
            this.DataSet.ReleasePixelData();
        }
        this.ReleasePixels();
        if (!this.cacheEnabled)
        {
            this.RefreshDisplay(first, second);
        }
    }

    internal void ReleasePixels()
    {
        // The data set is the lock object, so DataSet must not be null here, because Monitor.Enter
        // throws on null. Locking on it keeps this from clearing the buffer while other code
        // holding the same lock is using it.
        object syncRoot = this.DataSet;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(syncRoot, ref lockTaken);
            this.buffer = null;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(syncRoot);
            }
        }
    }

    public CacheTypes GetCacheMode()
    {
        return this.DataSet.CacheMode;
    }

    public void SetCacheMode(CacheTypes value)
    {
        this.DataSet.CacheMode = value;
    }

    /// <summary>
    /// Gives back the presentation state only when it is non-null and HasFeature accepts the
    /// requested features; in every other case it returns the renderer's own data set.
    /// </summary>
    internal DicomDataSet ApplyPresentationState(DicomDataSet presentationState, PresentationStateFeatures features)
    {
        if ((presentationState != null) && this.HasFeature(features))
        {
            return presentationState;
        }
        return this.DataSet;
    }

    /// <summary>
    /// Reports whether the data set could be stored in the given transfer syntax, without changing
    /// anything. A syntax that is not encapsulated always passes. An encapsulated one fails when no
    /// compressor is registered. Otherwise it passes only when BitsStored fits the compressor, so
    /// 16 bits against a 12-bit maximum gives false.
    /// </summary>
    public bool CompressFile(string transferSyntax)
    {
        if (!DicomMediaUtilities.IsEncapsulated(transferSyntax))
        {
            return true;
        }
        ICompressor compressor = CodecGlobal.GetCompressor(CodecOperation.Compress, transferSyntax, false);
        if (compressor == null)
        {
            return false;
        }
        return this.DataSet.BitsStored <= compressor.MaximumBits;
    }

    internal byte[] GetPixelData(int frame, PixelRequest request)
    {
        // -1 stands for the current frame.
        if (frame == -1)
        {
            frame = this.CurrentFrame;
        }
        if ((this.DataSet == null) || (this.DataSet.Pixels == null))
        {
            throw new DicomException((DicomStreamBase)null, 85);
        }
        // The frame is converted from the data set's pixel cache using the caller's request, then
        // turned into a byte array.
        byte[] pixels = this.DataSet.Pixels.ConvertFrame(frame, this.DataSet, request, true).GetBytes();
        if (this.frameIndex == -1)
        {
            this.frameIndex = this.CurrentFrame;
        }
        return pixels;
    }

    public float GetScale()
    {
        return this.scaleFactor;
    }

    public void SetScale3(float value)
    {
        // The value is stored only when it differs from the current one, as in SetFlipped.
        if (this.scaleFactor != value)
        {
            this.scaleFactor = value;
        }
    }
}
