using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using WelroVo.Codecs;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Validation;

namespace WelroVo
{
    public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
    {
        /// <summary>
        /// Walks every attribute depth-first, recursing into sequence items and recording the item
        /// path so that each exception can name where it occurred.
        /// </summary>
        internal void WriteAttributes(ValidationContext handler, Stack<ItemLocation> itemPath)
        {
            foreach (var dicomAttribute in this)
            {
                // Attributes with no value are neither validated nor descended into.
                if (!dicomAttribute.ExistsWithValue)
                    continue;

                var vr = dicomAttribute.VR;
                if (vr == "SQ")
                {
                    // Private sequences are skipped, with their contents, unless private-sequence
                    // validation is switched on.
                    if (dicomAttribute.IsPrivate && !handler.Options.PrivateSequences)
                        continue;

                    var dataSets = (DicomDataSetCollection)dicomAttribute.Value;
                    // A query may carry at most one item per sequence, so two or more items raise
                    // exception 600 once for the whole sequence, reported at index 0.
                    if (handler.Options.ForQuery && dataSets.Count > 1)
                    {
                        handler.AddException(new ValidationException(600, dicomAttribute, itemPath, 0));
                    }
                    var location = new ItemLocation(dicomAttribute, 0);
                    itemPath.Push(location);
                    for (int i = 0; i < dataSets.Count; i++)
                    {
                        var ds = dataSets[i];
                        // The pushed location is shared by every item, so its index is updated in
                        // place rather than pushed again; items are numbered from 1 while the
                        // sequence itself is recorded with index 0.
                        location.Index = i + 1;
                        ds.WriteAttributes(handler, itemPath);
                    }
                    // Popped after all items so the path seen by the caller matches the one it
                    // passed in.
                    itemPath.Pop();
                }
                else
                {
                    // Only string VRs pass their text to Validate; all others get null.
                    var str = dicomAttribute.VR2.IsString ? dicomAttribute.String : null;
                    dicomAttribute.Validate(handler, str, itemPath);
                }
            }
        }

        /// <summary>
        /// Pixel Data in original TransferSyntax
        /// </summary>
        public Array OriginalPixelData(int Frame, out string TransferSyntax)
        {
            var pd = Pixels;
            if (pd != null)
            {
                // Fragmented pixel data is returned as the raw bytes of the frame's fragments, in
                // the transfer syntax the codec holds; any other codec is asked for the frame in
                // the original transfer syntax.
                if (pd is FragmentCodec)
                {
                    TransferSyntax = pd.TransferSyntaxUid;
                    var ms = new MemoryStream();
                    ((FragmentCodec)pd).GetFragmentStream(Frame, this).CopyTo(ms);
                    return ms.ToArray();
                }
                else
                {
                    TransferSyntax = OriginalTS;
                    return pd.DispatchFrame(Frame, this, null, true).GetArray();
                }
            }
            else
            {
                TransferSyntax = "";
                return Array.Empty<Byte>();
            }
        }

        internal void SaveToFile(string Filename)
        {
            FilePath = Filename;
            OutputStream = new FileStream(Filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            exportWriter = new StreamPixelData(OutputStream, true, ProcessPhase.Pending, true, CompressedFrameStream);
            exportWriter.StoreMessage(ProcessPhase.Pending, this, true, OriginalTS, null, null);
        }

        internal void WriteFiltered()
        {
            var pd = Pixels;
            if (pd != null)
            {
                if (exportWriter != null)
                {
                    // Only sequence attributes are written here; they are wrapped in a new data
                    // set and followed by a segment value before the pixel state is reset.
                    var d = this.Where(a => a.Value is DicomDataSetCollection);
                    if (d.Any())
                    {
                        new DicomDataSet(d).WriteAttributes((DicomStreamBase)exportWriter, ProcessPhase.Pending);
                        exportWriter.WriteSegmentValue(WorkflowState.Idle, ProcessPhase.Pending, false);
                    }
                }
                pd.ResetState();
            }
        }

        internal Uri BuildFrameUri(int FrameCount, int Frame)
        {
            var bulkDataUri = this[Keyword.PixelData].BulkDataUri;
            if (FrameCount == 1)
            {
                // A single-frame object uses the bulk data address itself; multi-frame objects add
                // "/frames/{Frame}", so frame 3 of 10 gives ".../frames/3".
                return new Uri(bulkDataUri);
            }
            else
            {
                return new Uri($"{bulkDataUri}/frames/{Frame}");
            }
        }

        /// <summary>
        /// Merges BulkData into this DicomDataSet and, where the image size is missing, the pixel attributes of the Pixel Data
        /// </summary>
        public void MergeBulkData(Func<Uri, string, HttpContent> GetData, bool RequireBulkData)
        {
            var merger = new BulkDataMerger();
            merger.DataSet = this;
            merger.GetData = GetData;
            merger.RequireBulkData = RequireBulkData;
            ForEachAttribute(merger.Merge);

            // Image size is filled in only when it is missing and pixel data is present, by
            // decoding the first fragment as JPEG and copying across only the pixel attributes the
            // decoder actually set.
            if (Size == Size.Empty && Pixels != null)
            {
                DicomDataSet importDataSet = new DicomDataSet();
                // This cast assumes the merged pixel data is fragmented.
                importDataSet.Import(((FragmentCodec)Pixels).GetFragmentStream(1, this), "JPG");
                foreach (var keyword in new List<Keyword>()
                {
                    Keyword.Rows, Keyword.Columns, Keyword.PhotometricInterpretation,
                    Keyword.SamplesPerPixel, Keyword.BitsAllocated, Keyword.BitsStored,
                    Keyword.HighBit, Keyword.PixelRepresentation
                })
                {
                    if (!importDataSet[keyword].ExistsWithValue)
                        continue;
                    Add(keyword, importDataSet[keyword]);
                }
            }
        }

        /// <summary>
        /// Read a DIOM file from disk
        /// </summary>
        /// <param name="FileName">Path of the source DICOM file</param>
        public void Import(string FileName)
        {
            using var dicom = new ImageRenderer();
            dicom.LoadFile(FileName);
            CopyAttributes(dicom.DataSet, this, true, true);
            // An imported JPEG keeps its encapsulated pixels, so their transfer syntax comes too.
            SetTransferSyntax(dicom.DataSet.cacheKey);
        }

        /// <summary>
        /// Populate this instance with data from the specified stream
        /// </summary>
        /// <param name="Stream">Source stream containing encoded raster image data</param>
        /// <param name="Format">Format of the source data</param>
        public void Import(Stream Stream, string Format)
        {
            LicenceChecks.CheckReadLicence();
            ImportInternal(Stream, Format);
        }

        internal void ImportInternal(Stream Stream, string Format)
        {
            ImportArguments request = null;

            var lossyType = "";
            var lossyRatio = 0L;
            var imp = CodecGlobal.GetImporter(Format, false);

            // Both the importer and its import must succeed; otherwise the lossy information is
            // still written, with an empty type and a ratio of zero.
            if (imp != null && imp.Import(request = new ImportArguments(this, Stream, Format)))
            {
                if (Pixels != null)
                {
                    // The source stream is kept by the pixel data for later reading, so the caller
                    // must not dispose it while this data set still needs it.
                    Pixels.PendingStreams.Add(Stream);
                    lossyType = request.LossyType;
                    // The value recorded here is the length of the source stream in bytes.
                    lossyRatio = Stream.Length;
                }
            }
            SetLossyCompressionInfo(lossyType, lossyRatio);
        }

        /// <summary>
        /// Exports content to a byte array of the specified <paramref name="Format"/> description.
        /// </summary>
        /// <param name="Format">Format of the export</param>
        /// <param name="Quality">The <paramref name="Quality"/> for a format that supports it</param>
        /// <returns>Array of bytes containing the export from the format specified</returns>
        public byte[] Export(string Format, object Quality)
        {
            using var ms = new MemoryStream();
            using var xp = new ImageRenderer(this);
            xp.SaveToStream(ms, Format, Quality);
            return ms.ToArray();
        }

        /// <summary>
        /// Exports graphics to the stream specified
        /// </summary>
        /// <param name="Stream">Stream to export to</param>
        /// <param name="Format">Format of the export</param>
        /// <param name="Quality">Quality can be null</param>
        public void Export(Stream Stream, string Format, object Quality)
        {
            using var export = new ImageRenderer(this);
            export.SaveToStream(Stream, Format, Quality);
        }


        /// <summary>
        /// Export the current pixel data to a file.
        /// </summary>
        /// <param name="Filename">The target image file path.</param>
        /// <param name="Format">The <see cref="ImageFormat"/> to use.</param>
        /// <param name="Quality">The image quality.</param>
        public void Export(string Filename, ImageFormat Format, int Quality)
        {
            // The encoder parameter list holds one entry, the quality setting, passed to the GDI+
            // encoder.
            EncoderParameters ep = new EncoderParameters();
            ep.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
            {
                using var xp = new ImageRenderer(this);
                xp.RenderCurrentFrame().Save(Filename, FindCodecInfo(Format), ep);
            }
        }


        /// <summary>
        /// Export the current pixel data to a stream .
        /// </summary>
        /// <param name="Stream">The stream to export to.</param>
        /// <param name="Format">The <see cref="ImageFormat"/> to use.</param>
        /// <param name="Quality">The image quality.</param>
        public void Export(Stream Stream, ImageFormat Format, int Quality)
        {
            EncoderParameters ep = new EncoderParameters();
            ep.Param[0] = new EncoderParameter(Encoder.Quality, Quality);
            {
                using var x = new ImageRenderer(this);
                x.RenderCurrentFrame().Save(Stream, FindCodecInfo(Format), ep);
            }
        }

        /// <summary>
        /// Export to file by specifying a Format
        /// </summary>
        /// <param name="FileName">Full path to file</param>
        /// <param name="Format">Format of the export; taken from the file extension when empty</param>
        /// <param name="Quality">Quality for a format that supports it</param>
        public void Export(string FileName, string Format = null, object Quality = null)
        {
            if (string.IsNullOrEmpty(Format))
            {
                // Path.GetExtension keeps the leading dot, so "scan.png" gives ".png" as the
                // format.
                Format = Path.GetExtension(FileName);
            }
            // FileMode.Create truncates any existing file of that name.
            using var stream = new FileStream(FileName, FileMode.Create);
            using var xp = new ImageRenderer(this);
            xp.SaveToStream(stream, Format, Quality);
        }

        /// <summary>
        /// Returns the installed GDI+ encoder whose format ID matches, or null when none does.
        /// </summary>
        internal static ImageCodecInfo FindCodecInfo(ImageFormat format)
        {
            var codecs = ImageCodecInfo.GetImageEncoders();
            for (int index = 0; index < codecs.Length; index++)
            {
                if (codecs[index].FormatID.Equals(format.Guid))
                {
                    return codecs[index];
                }
            }
            return null;
        }
    }
}
