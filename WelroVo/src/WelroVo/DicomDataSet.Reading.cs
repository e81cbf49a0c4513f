using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using WelroVo.Enums;
using WelroVo.UIDs;
using WelroVo.Validation;

namespace WelroVo;

/// <summary>This class stores all the attributes of a DICOM data-set.</summary>
public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
{
    internal DicomDataSet(ValidationOptions vo) { ValidationOptions = vo; }

    /// <summary>Constructs a new instance of the <c>DicomDataSet</c> class.</summary>
    public DicomDataSet() { }

    /// <summary>Constructs a new instance of the <c>DicomDataSet</c> class and loads the data from reading from a stream.</summary>
    /// <param name="Stream">A stream to open. Note that for performance, it is recommended to use <see cref="BufferedStream"/></param>
    public DicomDataSet(Stream Stream, ReadBehaviours ReadBehaviour = null) => Read(Stream, ReadBehaviour);

    /// <summary>Constructs a new instance of the <c>DicomDataSet</c> class and loads the data from reading from an array.</summary>
    public DicomDataSet(byte[] Array, ReadBehaviours ReadBehaviour = null) => Read(Array, ReadBehaviour);

    /// <summary>
    /// Creates a DicomObject that wraps a bitmap.
    /// </summary>
    public DicomDataSet(System.Drawing.Bitmap bmp)
        : this(new ImageRenderer(bmp).DataSet, true)
    {
    }

    /// <summary>Constructs a new instance of the <c>DicomDataSet</c> class and makes a copy of the dataset.</summary>
    public DicomDataSet(DicomDataSet Original, bool Deep)
    {
        // A deep copy duplicates the nested values. LowerLevelItems and the validation settings
        // below are shared with the original, not copied.
        CopyAttributes(Original, this, Deep, true);
        LowerLevelItems = Original.LowerLevelItems;
        characterSet = Original.characterSet;
        ValidationOptions = Original.ValidationOptions;
        ValidationDataSet = Original.ValidationDataSet;
    }

    /// <summary>Constructs a new instance of the <see cref="DicomDataSet"/> class and loads the data from a file.</summary>
    /// <param name="Filename">The name of the file to open.</param>
    public DicomDataSet(string Filename, ReadBehaviours ReadBehaviour = null) => Read(Filename, ReadBehaviour);

    internal DicomDataSet(IEnumerable<DicomAttribute> source)
    {
        foreach (var attribute in source)
            Add(attribute);
    }

    #region Variables

    internal string characterSet = "";

    // The Implementation Class UID of the source that wrote the data is kept in characterSet. A
    // source known to write faulty JPEG Lossless or JPEG-LS data would be suspected here, so its
    // pixel data is checked or re-encoded; the code names no such source, so none is suspected
    // (JpegLossless.CheckForBadCompression still forces the check).
    internal static bool IsPossibleBadJpeg(DicomDataSet dataSet) => false;

    internal static bool IsPossibleBadLSJpeg(DicomDataSet dataSet) => false;
    internal string cacheKey = "";

    /// <summary>The original transfer syntax from which the dataset was read.</summary>
    public string OriginalTS
    {
        // An empty key means the source encoding was never recorded, and explicit VR little endian
        // is reported as the default.
        get => cacheKey == "" ? TransferSyntaxes.ExplicitVRLittleEndian : cacheKey;
    }

    internal void SetTransferSyntax(string transferSyntax)
    {
        cacheKey = transferSyntax;
        // Decompressors depend on the transfer syntax, so they are dropped whenever it changes and
        // are rebuilt on demand.
        decompressors = null;
    }

    private SortedList<uint, DicomAttribute> attributes = new();
    /// <summary>
    /// Interlocked gives each instance a distinct number even when datasets are created on several
    /// threads.
    /// </summary>
    private readonly int identityNumber = Interlocked.Increment(ref instanceCount);

    internal ReaderWriterLock attributeLock = new();

    private CacheTypes cacheMode = CacheTypes.All;

    internal DicomDataSet EffectiveValidationSet => ValidationDataSet != null ? ValidationDataSet : this;

    private readonly object syncRoot = new();

    private Dictionary<string, object> overrideValues = new();

    /// <summary>The validation dataset to use for this level in the dataset.</summary>
    public DicomDataSet ValidationDataSet
    {
        get => owner ?? this;
        set => owner = value;
    }

    private ValidationOptions defaultValidationOptions = new();
    private readonly List<ChangeListener> attributes2 = new();
    private bool readAhead = true;

    private readonly AttributeKey[] Specials = new[] {
            new AttributeKey(Keyword.ImagerPixelSpacing, ElementHandler.Spacing),
            new AttributeKey(Keyword.DetectorElementSpacing, ElementHandler.Spacing),
            new AttributeKey(Keyword.PixelSpacing, ElementHandler.Spacing),
            new AttributeKey(Keyword.PixelAspectRatio, ElementHandler.Ratio),
            new AttributeKey(Keyword.ImagePlanePixelSpacing, ElementHandler.Spacing),
            new AttributeKey(Keyword.CenterOfCircularShutter, ElementHandler.Coordinates),
            new AttributeKey(Keyword.VerticesOfThePolygonalShutter, ElementHandler.Coordinates),
        };

    internal int bufferSize = 4096;

    #endregion Variables

    /// <summary>Reads the dataset from a stream.</summary>
    public void Read(Stream Stream) => Read(Stream, null);

    /// <summary>Reads the dataset from a stream, using the given read behaviours.</summary>
    public void Read(Stream Stream, ReadBehaviours Behaviour)
    {
        LicenceChecks.CheckReadLicence();
        ReadInternal(Stream, Behaviour);
    }

    /// <summary>The read itself, after Read's licence check.</summary>
    internal void ReadInternal(Stream Stream, ReadBehaviours Behaviour)
    {
        // Existing attributes are cleared first, so that reading twice never merges two datasets.
        attributes?.Clear();

        // Seeking is enabled only when the stream supports it. Non-seekable streams are read
        // strictly forwards.
        var reader = new StreamPixelData(Stream, false, ProcessPhase.Unset, Stream.CanSeek, null);
        if (Behaviour != null)
            reader.readBehaviours = Behaviour;

        reader.GetValueLength(this, ProcessPhase.Unset);

        // The stream is closed here only when the read behaviours ask for it. Otherwise it stays
        // open, so pixel data can be read from it later.
        if (reader.ReadBehaviours().CloseFilesAfterReading && Stream != null)
            Stream.Dispose();

        if (!reader.readBehaviours.AttemptToFixHologicCompressedFrames)
            return;

        // A full copy is taken before the fix-up so that if any element fails to convert, the
        // attributes can be put back exactly as they were read.
        var backup = Clone(true) as DicomDataSet;
        try
        {
            // The fix-up runs only after the whole dataset has been read, so every listed element
            // is present before it is changed.
            DicomGlobal.HologicCompressedDataAttributeElements.ForEach(SetWordValue);
        }
        catch (Exception ex)
        {
            DicomLogger.LogEntry(null, ProcessPhase.Unset, LogLevel.ERROR, "Error attempting to fix Hologic data: " + ex.Message);
            // Only the attribute list is restored from the copy. The rest of the object keeps the
            // state set by the read.
            attributes = backup?.attributes;
        }
    }

    /// <summary>Reads the dataset from a file.</summary>
    public void Read(string FileName) => Read(FileName, null);

    /// <summary>Reads the dataset from a file, using the given read behaviours.</summary>
    public void Read(string FileName, ReadBehaviours ReadBehaviour = null)
    {
        DicomLogger.LogEntry(null, ProcessPhase.Unset, LogLevel.LOG, "Reading from file: " + FileName);
        // Any file opened by an earlier read is released before the new one replaces it.
        // FileShare.Read lets other readers open the file at the same time.
        fileStream?.Dispose();
        fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
        Read(fileStream, ReadBehaviour);
    }

    /// <summary>Reads the dataset from an array.</summary>
    public void Read(byte[] Array, ReadBehaviours Behaviour = null) => Read(new MemoryStream(Array), Behaviour);

    /// <summary>Reads the dataset from a URL.</summary>
    public void ReadURL(string URL)
    {
        using var client = new WebClient();
        // The whole response is downloaded into memory before parsing begins.
        Read(client.DownloadData(URL), null);
    }

    /// <summary>
    /// The first argument is the width (Columns) and the second is the height (Rows).
    /// </summary>
    internal void SetImageAttributes(int columns, int rows, int frames, int bits)
    {
        Add(Keyword.Rows, rows);
        Add(Keyword.Columns, columns);
        Add(Keyword.BitsAllocated, bits);
        Add(Keyword.BitsStored, bits);
        // HighBit is always one less than the bits stored. For example, 8-bit data gives 7 and
        // 16-bit data gives 15.
        Add(Keyword.HighBit, bits - 1);
        // A value of 0 marks the pixels as unsigned.
        Add(Keyword.PixelRepresentation, 0);
        Add(Keyword.DigitalImageFormatAcquired, "Bitmap Import");
        // NumberOfFrames is written only for multi-frame images. A single frame leaves it absent.
        if (frames > 1)
            Add(Keyword.NumberOfFrames, frames);
    }

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => attributes.Values.GetEnumerator();

    /// <summary>
    /// Returns an enumerator that iterates through the collection.
    /// </summary>
    IEnumerator<DicomAttribute> IEnumerable<DicomAttribute>.GetEnumerator() => attributes.Values.GetEnumerator();

    /// <summary>Gets the number of attributes in this dataset.</summary>
    public int Count => attributes.Count;

    /// <summary>
    /// Gets the size of the pixel data in this dataset.
    /// returns (0,0) if there are no pixel data in the dataset.
    /// </summary>
    public Size Size {
        get {
            try {
                // Any failure, such as a missing or non-numeric Rows or Columns, is caught and
                // reported as a size of (0,0).
                return new(GetAttributeByKeyword(Keyword.Columns).GetFirstUInt16(), GetAttributeByKeyword(Keyword.Rows).GetFirstUInt16());
            }
            catch {
                return new Size(0, 0);
            }
        }
    }

    internal void SetString(Keyword keyword, string value) => Add(new DicomAttribute(keyword, value, this));

    internal void SetStringWithoutValidation(Keyword keyword, string value)
    {
        var oldVO = ValidationOptions;
        // Validation is switched off only for this one Add, and the previous options are put back
        // afterwards.
        ValidationOptions = ValidationOptions.None;
        Add(new DicomAttribute(keyword, value, this));
        ValidationOptions = oldVO;
    }

    internal void SetUShort(Keyword keyword, ushort value) => Add(new DicomAttribute(keyword, value, this));

    internal void AddReferencedImage(Keyword keyword, DicomUid sopClassUid, DicomUid sopInstanceUid)
    {
        // Reference items are built with validation off, so UID values are stored as given.
        var item = new DicomDataSet(ValidationOptions.None);
        item.SetString(Keyword.ReferencedSOPClassUID, DicomUid.ToUidString(sopClassUid));
        item.SetString(Keyword.ReferencedSOPInstanceUID, DicomUid.ToUidString(sopInstanceUid));
        AddSequenceItem(keyword, item);
    }

    internal void AddSequenceItem(Keyword keyword, DicomDataSet item) => AddSequence(keyword, new DicomDataSetCollection() { item });

    internal void AddSequence(Keyword keyword, IEnumerable<DicomDataSet> items) => Add(new DicomAttribute(keyword, items, this));

    internal void AddEmptyAttribute(Keyword keyword) => Add(new DicomAttribute(keyword, this));

    /// <summary>This function is here only because the DicomServer DA_OT_Write function requires it: do not use!!</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void SetPixelData(string TransferSyntax, Func<int, Stream> GetData)
    {
        // Encapsulated (compressed) syntaxes are cached as a single stream. Native syntaxes are
        // cached frame by frame.
        if (Utils.IsEncapsulated(TransferSyntax)) {
            var attrib = new DicomAttribute(this, new StreamCache(TransferSyntax, GetData, CacheMode));
            Add(attrib);
        }
        else {
            var _attr = new DicomAttribute(
                this,
                new StreamFrameCache(TransferSyntax, GetData, CacheMode)
            );
            Add(_attr);
        }

        // The source encoding is recorded after the pixel data is attached, so OriginalTS reflects
        // the new data.
        cacheKey = TransferSyntax;
    }

    /// <summary>Sets the pixel data to be read from a file.</summary>
    public void SetPixelFile(
        string FileName,
        string TransferSyntax,
        long InitialOffset,
        long FrameOffset
    )
    {
        if (Utils.IsEncapsulated(TransferSyntax)) {
            var attribute = new DicomAttribute(
                this,
                new StreamCache(
                    TransferSyntax,
                    s => (new BufferedStream(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))),
                    CacheMode
                )
            );
            Add(attribute);
            cacheKey = TransferSyntax;
            return;
        }

        var fragments = new FrameWriterBase2();
        fragments.SetPixelFile(
            FileName,
            InitialOffset,
            FrameOffset,
            TransferSyntaxes.ExplicitVRLittleEndian
        );
        Add(new DicomAttribute(this, fragments));
    }
    internal DicomDataSet GetSequenceItem(Keyword keyword, int itemNumber)
    {
        var attribute = GetAttributeByKeyword(keyword);
        // A missing or non-sequence attribute also gives Empty, so callers can chain lookups
        // without null checks.
        if (!attribute.Exists)
            return Empty;
        var sequence = attribute.MaterializeSequence();
        if (sequence == null)
            return Empty;
        // Item numbers are 1-based. For a sequence of 3 items, 3 returns sequence[2], while 0 or 4
        // return Empty instead of throwing.
        return itemNumber == 0 || itemNumber > sequence.Count ? Empty : sequence[itemNumber - 1];
    }

    internal ushort Status => GetAttributeByKeyword(Keyword.Status).GetFirstUInt16();
    #region Properties

    /// <summary>Gets/sets the name of the patient.</summary>
    public string Name
    {
        get => GetAttributeByKeyword(Keyword.PatientName).String;
        set => SetString(Keyword.PatientName, value);
    }

    /// <summary>Gets/sets the ID of the patient.</summary>
    public string PatientID
    {
        get => GetAttributeByKeyword(Keyword.PatientID).String;
        set => SetString(Keyword.PatientID, value);
    }

    /// <summary>Gets/sets the accession number of the study.</summary>
    public string AccessionNumber
    {
        get => GetAttributeByKeyword(Keyword.AccessionNumber).String;
        set => SetString(Keyword.AccessionNumber, value);
    }

    /// <summary>Gets/sets the sex of the patient.</summary>
    public string Sex
    {
        // A missing value gives an empty string rather than null.
        get => GetAttributeByKeyword(Keyword.PatientSex).Value is object val ? (string)val : "";
        set => SetString(Keyword.PatientSex, value);
    }
    #endregion Properties
}
