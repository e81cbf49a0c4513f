/*
 * Saves the renderer's image to a file or stream, and loads images into its data set. Saving tries
 * four routes in order: copying an embedded MPEG fragment unchanged, a registered exporter, a
 * registered compressor fed with an 8-bit rendered copy, and finally a System.Drawing save.
 * Loading tries a registered importer chosen by file extension. Otherwise it falls back to a
 * System.Drawing image, whose pixels go through FindEncoder under a shared GDI lock. Both load
 * paths end by recording lossy compression details.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using WelroVo;
using WelroVo.Codecs;
using WelroVo.Enums;

internal partial class ImageRenderer
{
    /// <summary>
    /// When no extension is given it comes from the file name, so "scan.jpg" gives ".jpg".
    /// FileMode.Create truncates any existing file.
    /// </summary>
    public void Save2(string fileName, string extension = null, object options = null)
    {
        if (string.IsNullOrEmpty(extension))
            extension = Path.GetExtension(fileName);

        using (FileStream stream = new FileStream(fileName, FileMode.Create))
        {
            this.WriteToStream(extension, options, stream);
        }
    }

    private void WriteToStream(string extension, object options, Stream outputStream)
    {
        // Upper-casing and trimming leading dots makes ".mp4", "mp4" and "MP4" all become "MP4"
        // before the comparisons below.
        extension = extension.ToUpper().TrimStart('.');

        IExporter exporter = null;
        ICompressor compressor = null;

        // Short video extensions are mapped to longer codec keys, which both the fragment check
        // and the exporter lookup use.
        if (extension == "MPG" || extension == "MPEG")
            extension = "VIDEO/MPEG/MPEG2VIDEO";
        else if (extension == "MP4")
            extension = "VIDEO/MP4/MPEG4";
        else if (extension == "AVI")
            extension = "VIDEO/AVI/MPEG4";

        object pixelSource = this.DataSet.Pixels;

        // When the source already uses the matching MPEG transfer syntax, fragment 1 is copied
        // byte for byte with no re-encoding. The MP4 case also requires the pixels to be a
        // FragmentCodec.
        if ((extension == "VIDEO/MPEG/MPEG2VIDEO" && DicomMediaUtilities.IsMpeg2TransferSyntax(this.DataSet.OriginalTS)) ||
            (extension == "VIDEO/MP4/MPEG4" && DicomMediaUtilities.IsMpeg4TransferSyntax(this.DataSet.OriginalTS) && pixelSource is FragmentCodec))
        {
            DicomMediaUtilities.CopyStream((pixelSource as FragmentCodec).GetFragmentStream(1, this.DataSet), outputStream);
            return;
        }

        exporter = CodecGlobal.GetExporter(extension, false);
        if (exporter != null)
        {
            // The exporter receives a data set from ExtractDataSet and a null pixel array, so the
            // exporter supplies the pixels itself.
            var exportArguments = new CompressionArguments(ExtractDataSet(this), null, null, outputStream, extension, options, new WriteBehaviours());
            exporter.Export(exportArguments);
            return;
        }

        compressor = CodecGlobal.GetCompressor(CodecOperation.Export, extension, false);
        if (compressor != null)
        {
            // The render mode passed below is 3 when ValidateAttributes(true) succeeds, and 1
            // otherwise.
            int renderMode = this.ValidateAttributes(true) ? 3 : 1;

            // Renders the current frame at 8 bits and scale 1 over the full rendered size of the
            // default matrix. The compressor then gets the raw bytes of frame 1 of that rendered
            // copy.
            ImageRenderer helper = this.RenderScaled(8, renderMode, true, 1f, new Rectangle(new Point(0, 0), this.GetRenderedSize(this.GetDefaultMatrix(true))), true, this.CurrentFrame, 0);
            byte[] pixels = helper.DataSet.Pixels.ConvertFrame(1, helper.DataSet, null, true).GetBytes();

            var arguments = new CompressionArguments(ExtractDataSet(helper), null, pixels, outputStream, extension, options, new WriteBehaviours());
            compressor.Compress(arguments);
            return;
        }

        // An int options value is used as the quality argument of SaveImageToStream. Any other
        // options value falls through to a plain GDI+ save.
        if (options is int)
        {
            int quality = (int)options;
            this.SaveImageToStream(outputStream, DicomMediaUtilities.GetImageFormat(extension), quality);
            return;
        }

        this.RenderCurrentFrame().Save(outputStream, DicomMediaUtilities.GetImageFormat(extension));
    }

    /// <summary>
    /// Returns the first installed GDI+ encoder whose FormatID equals the format's Guid, or null if
    /// none does.
    /// </summary>
    private static ImageCodecInfo GetJpegCodecInfo(ImageFormat imageFormat)
    {
        return ImageCodecInfo.GetImageEncoders().FirstOrDefault(codec => codec.FormatID == imageFormat.Guid);
    }

    /// <summary>
    /// Decides whether the image is grey. For 16-bit grey and indexed formats, it is grey only if
    /// every palette entry has R == G == B, so an empty palette counts as grey. For other formats
    /// with BitsAllocated &lt;= 8, it checks each copied RGB triple. Any other case is treated as
    /// colour and copied as RGB. FindEncoder passes the frame count as frameIndex, which sizes the
    /// buffers.
    /// </summary>
    private byte[] ConvertToPixelBytes(Image image, int frameIndex)
    {
        bool greyscale = false;
        byte[] reducedPixels = null;
        byte[] pixels;

        if (image.PixelFormat == PixelFormat.Format16bppGrayScale || image.PixelFormat == PixelFormat.Format1bppIndexed ||
            image.PixelFormat == PixelFormat.Format8bppIndexed || image.PixelFormat == PixelFormat.Format4bppIndexed)
        {
            greyscale = true;
            var colors = image.Palette.Entries;

            for (var i = 0; i < colors.Length; i++)
            {
                var color = colors[i];
                if (color.R != color.B || color.R != color.G)
                {
                    greyscale = false;
                    break;
                }
            }
        }
        else if (this.DataSet.BitsAllocated <= 8)
        {
            greyscale = true;
            this.DataSet.ApplyPhotometricDefaults(false);
            var framePixels = DicomMediaUtilities.CreateByteArray(this.DataSet.ExpandedFrameLength * frameIndex);
            DicomMediaUtilities.CopyImagePixels(image, framePixels, 3, frameIndex, this.DataSet.Bytes, this.DataSet.Size);

            // This keeps the first byte of each triple as a one-channel candidate. The loop stops
            // at the first non-grey pixel, but that partial buffer is then unused because
            // greyscale is false.
            reducedPixels = DicomMediaUtilities.CreateByteArray(framePixels.Length / 3);

            int y = 0;
            for (int x = 0; x < framePixels.Length; x += 3)
            {
                reducedPixels[y++] = framePixels[x];
                if (framePixels[x] != framePixels[x + 1] || framePixels[x] != framePixels[x + 2])
                {
                    greyscale = false;
                    break;
                }
            }
        }

        if (!greyscale)
            return this.CopyPixelBytes(image, frameIndex);

        this.DataSet.ApplyPhotometricDefaults(true);

        // The reduced buffer is reused only if some byte is nonzero. A null buffer from the
        // palette path, or an all-zero buffer, leads to a fresh one-channel copy instead.
        if (reducedPixels != null && reducedPixels.Any(value => value != 0))
        {
            pixels = reducedPixels;
        }
        else
        {
            pixels = DicomMediaUtilities.CreateByteArray(this.DataSet.ExpandedFrameLength * frameIndex);
            DicomMediaUtilities.CopyImagePixels(image, pixels, 1, frameIndex, this.DataSet.Bytes, this.DataSet.Size);
        }

        // A window of width 255 and centre 128 spans the whole 8-bit value range.
        this.DataSet.Add(Keyword.WindowWidth, 255);
        this.DataSet.Add(Keyword.WindowCenter, 128);
        return pixels;
    }

    private byte[] CopyPixelBytes(Image image, int frameIndex)
    {
        // This is the colour path: photometric defaults for colour, then 3 bytes per pixel for
        // every frame.
        this.DataSet.ApplyPhotometricDefaults(false);
        var pixels = DicomMediaUtilities.CreateByteArray(this.DataSet.ExpandedFrameLength * frameIndex);
        DicomMediaUtilities.CopyImagePixels(image, pixels, 3, frameIndex, this.DataSet.Bytes, this.DataSet.Size);
        return pixels;
    }

    public void LoadFile(string fileName)
    {
        string extension = string.Empty;
        string fileExtension = Path.GetExtension(fileName).ToUpper();

        // Substring(1) drops the leading dot. A file with no extension leaves the key empty.
        if (fileExtension != null && !string.IsNullOrEmpty(fileExtension.Trim()))
            extension = fileExtension.Substring(1);

        if (CodecGlobal.GetImporter(extension, false) != null)
        {
            // The stream is left open only when a successful import keeps it in PendingStreams
            // for later reading of the pixel data.
            FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // kept becomes true only when ImportStream registered this stream in PendingStreams.
            // Otherwise the finally block closes the file, even if the import throws.
            bool kept = false;
            try
            {
                this.ImportStream(stream, extension);
                kept = this.DataSet.Pixels != null && this.DataSet.Pixels.PendingStreams.Contains(stream);
            }
            finally
            {
                if (!kept)
                    stream.Dispose();
            }
            return;
        }

        // When no importer matches, a warning is logged and GDI+ decodes the file. The image is
        // disposed once FindEncoder has copied its pixels.
        DicomLogger.LogMessage(null, LogLevel.WARNING, "No codec found for file extension: '" + extension + "'");

        using (Image image = Image.FromFile(fileName, true))
        {
            this.FindEncoder(image);
        }
    }

    public void FindEncoder(Image image)
    {
        // Frames are counted along the first frame dimension, for example the pages of a
        // multi-page TIFF.
        FrameDimension dimension = new FrameDimension(image.FrameDimensionsList[0]);
        int frames = image.GetFrameCount(dimension);

        int bitsPerPixel;
        // 48bpp RGB and 64bpp ARGB images get 16 bits per pixel; every other format gets 8.
        if (image.PixelFormat == PixelFormat.Format48bppRgb || image.PixelFormat == PixelFormat.Format64bppArgb)
            bitsPerPixel = 16;
        else
            bitsPerPixel = 8;

        this.DataSet.SetImageAttributes(image.Width, image.Height, frames, bitsPerPixel);

        string lossyType = "";
        long lossyOriginalSize = 0;
        bool converted = false;
        object lockObject = DicomMediaUtilities.GetGdiLockObject();
        bool lockTaken = false;

        try
        {
            // Using lockTaken ensures that Monitor.Exit runs only if the shared GDI lock was
            // actually acquired.
            Monitor.Enter(lockObject, ref lockTaken);

            Guid guid = image.RawFormat.Guid;
            // The importer is looked up by the image's upper-cased format GUID string rather than
            // by a file extension.
            IImporter codec = CodecGlobal.GetImporter(guid.ToString().ToUpper(), false);

            if (codec != null)
            {
                var imageStream = new MemoryStream();
                // The image is re-encoded to JPEG in memory whatever its original format. The
                // length of that stream is later recorded as the lossy original size.
                image.Save(imageStream, ImageFormat.Jpeg);

                ImportArguments arguments = new ImportArguments(this.DataSet, imageStream, image.RawFormat.Guid.ToString());

                converted = codec.Import(arguments);

                lossyType = arguments.LossyType;
                lossyOriginalSize = imageStream.Length;
            }

            if (!converted)
            {
                byte[] pixels;

                // A registry value of ForceRGBForBitmapImport greater than 0 skips greyscale
                // detection and always stores RGB.
                if (DicomGlobal.GetRegWord("ForceRGBForBitmapImport", 0) > 0)
                    pixels = this.CopyPixelBytes(image, frames);
                else
                    pixels = this.ConvertToPixelBytes(image, frames);

                // With one byte per sample the bytes are stored as they are; otherwise they are
                // first converted to ushorts.
                if (this.GetByteCount == 1)
                    this.SetPixelData(pixels);
                else
                    this.SetPixelData(DicomMediaUtilities.BytesToUShorts(pixels));
            }
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(lockObject);
        }

        // This runs after the lock is released. It receives an empty type and 0 when no importer
        // converted the image.
        this.AddLossyCompression(lossyType, lossyOriginalSize);
    }

    public void ImportStream(Stream stream, string extension)
    {
        string lossyType = "";
        long lossyOriginalSize = 0;
        bool converted = false;

        IImporter codec = CodecGlobal.GetImporter(extension, false);

        if (codec != null)
        {
            ImportArguments arguments = new ImportArguments(this.DataSet, stream, extension);
            // A successful import that produced pixels registers the stream in PendingStreams.
            // LoadFile checks for that registration to decide whether to keep the file open.
            converted = codec.Import(arguments);

            if (converted && this.DataSet.Pixels != null)
            {
                this.DataSet.Pixels.PendingStreams.Add(stream);
                lossyType = arguments.LossyType;
                lossyOriginalSize = stream.Length;
            }
        }

        if (!converted)
        {
            // If the importer is missing or fails, a bitmap is built from the same stream and
            // decoded through FindEncoder.
            using (Bitmap bitmap = DicomMediaUtilities.CreateBitmapFromStream(stream))
            {
                this.FindEncoder(bitmap);
            }
        }

        this.AddLossyCompression(lossyType, lossyOriginalSize);
    }
}
