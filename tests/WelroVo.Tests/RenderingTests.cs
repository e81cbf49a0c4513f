/*
 * Builds small DICOM data sets in memory and checks what the rendering and picture paths make of
 * them. Most tests start from Mono16, a one-row or small 16-bit unsigned greyscale image, then add
 * window, rescale, LUT, mask or overlay attributes. They render it through DicomDataSet.Bitmap,
 * SKBitmap or an ImageRenderer and compare single pixels with grey levels worked out by hand. Grey
 * reads those levels from row 0. The tests toward the end cover export to picture files, print and
 * sub images, import of pictures, and a directory record with an icon.
 */
using System.Drawing;
using System.Drawing.Imaging;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests;

/// <summary>
/// Frames rendered to bitmaps (window/level, LUTs, colour, overlays, presentation
/// states), export, print/sub images, import of pictures and DICOMDIR icons.
/// </summary>
public class RenderingTests
{
    /// <summary>
    /// SOP Class UID put into every image data set here; the presentation state test also cites it
    /// in its referenced image.
    /// </summary>
    const string SecondaryCapture = "1.2.840.10008.5.1.4.1.1.7";
    /// <summary>
    /// SOP Class UID that marks the data set in the presentation state test as a grayscale
    /// presentation state.
    /// </summary>
    const string GrayscalePresentationState = "1.2.840.10008.5.1.4.1.1.11.1";

    /// <summary>A one-row 16-bit image: stored values as given.</summary>
    static DicomDataSet Mono16(string photometric, params ushort[] values) => Mono16(1, values.Length, photometric, values);

    /// <summary>
    /// The data set has no NumberOfFrames, so it holds one frame, and values must hold rows *
    /// columns samples in row order. All 16 bits are stored and unsigned, so every ushort value is
    /// used as it is.
    /// </summary>
    static DicomDataSet Mono16(int rows, int columns, string photometric, ushort[] values) => new DicomDataSet
    {
        { Keyword.SOPClassUID, SecondaryCapture },
        { Keyword.SOPInstanceUID, "1.2.826.0.1.3680043.2.1143.5.1" },
        { Keyword.SamplesPerPixel, 1 },
        { Keyword.PhotometricInterpretation, photometric },
        { Keyword.Rows, rows },
        { Keyword.Columns, columns },
        { Keyword.BitsAllocated, 16 },
        { Keyword.BitsStored, 16 },
        { Keyword.HighBit, 15 },
        { Keyword.PixelRepresentation, 0 },
        { Keyword.PixelData, values },
    };

    /// <summary>
    /// Reads only the red channel of row 0, so it suits single-row images and the first row of
    /// larger ones.
    /// </summary>
    static int Grey(Bitmap b, int x) => b.GetPixel(x, 0).R;

    [Fact]
    public void Bitmap_WindowMapsCentreToMidGreyBelowToBlackAboveToWhite()
    {
        // Width 400 about centre 1000: a swap (window -100..900) would turn 1000 white.
        using var bitmap = Mono16("MONOCHROME2", 1000, 0, 2000).Bitmap(1, 400, 1000);
        // A window of 800..1200 puts 1000 halfway, at about 127.5 of 255; the range allows for
        // rounding either way.
        Assert.InRange(Grey(bitmap, 0), 120, 135);
        Assert.Equal(0, Grey(bitmap, 1));
        Assert.Equal(255, Grey(bitmap, 2));

        // The SkiaSharp path gets the same frame, width and centre, and must keep the three
        // columns with no resampling.
        using var sk = Mono16("MONOCHROME2", 1000, 0, 2000).SKBitmap(SkiaSharp.SKFilterQuality.None, 1, 400, 1000);
        Assert.Equal(3, sk.Width);
        Assert.Equal(0, sk.GetPixel(1, 0).Red);
        Assert.Equal(255, sk.GetPixel(2, 0).Red);
        // The PNG round trip reads back the alpha that is encoded, not only the colour held in
        // memory.
        using var shown = SkiaSharp.SKBitmap.Decode(sk.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100));
        Assert.Equal(255, shown.GetPixel(1, 0).Alpha);   // opaque, not transparent
    }

    [Fact]
    public void Bitmap_Monochrome1Inverts()
    {
        // Centre 1000, width 1000 gives a window of 500..1500. Stored 0 lies below it and would be
        // black, and 2000 above it would be white, so inversion swaps them.
        using var bitmap = Mono16("MONOCHROME1", 0, 2000).Bitmap(1, 1000, 1000);
        Assert.Equal(255, Grey(bitmap, 0));
        Assert.Equal(0, Grey(bitmap, 1));
    }

    [Fact]
    public void Bitmap_AppliesRescaleAndWindowOfTheDataSet()
    {
        // Stored 500 * 2 - 1000 = 0 and 1500 * 2 - 1000 = 2000 against a window 500..1500.
        var ds = Mono16("MONOCHROME2", 500, 1500);
        // Slope and intercept are given as decimal strings, and Bitmap() with no arguments takes
        // them and the window from the data set.
        ds.Add(Keyword.RescaleSlope, "2");
        ds.Add(Keyword.RescaleIntercept, "-1000");
        ds.Add(Keyword.WindowCenter, "1000");
        ds.Add(Keyword.WindowWidth, "1000");
        using var bitmap = ds.Bitmap();
        Assert.Equal(0, Grey(bitmap, 0));
        Assert.Equal(255, Grey(bitmap, 1));
    }

    [Fact]
    public void Bitmap_AppliesVoiLutSequence()
    {
        // A 3-entry 8-bit VOI LUT starting at stored value 0 that reverses the values.
        var ds = Mono16("MONOCHROME2", 0, 1, 2);
        // The descriptor reads as 3 entries, first mapped value 0, 8 bits per entry. Stored 0, 1
        // and 2 pick the entries 255, 128 and 0.
        ds.Add(Keyword.VOILUTSequence, new DicomDataSetCollection
        {
            new DicomDataSet
            {
                { Keyword.LUTDescriptor, new ushort[] { 3, 0, 8 } },
                { Keyword.LUTData, new ushort[] { 255, 128, 0 } },
            }
        });
        using var bitmap = ds.Bitmap();
        Assert.True(Grey(bitmap, 0) > Grey(bitmap, 1) && Grey(bitmap, 1) > Grey(bitmap, 2));
    }

    [Fact]
    public void Bitmap_AppliesEightBitVoiLutPackedOneEntryPerByte()
    {
        // 4 entries of 8 bits held in 4 bytes: all four must be used, not the first two.
        var ds = Mono16("MONOCHROME2", 0, 1, 2, 3);
        ds.Add(Keyword.VOILUTSequence, new DicomDataSetCollection
        {
            new DicomDataSet
            {
                { Keyword.LUTDescriptor, new ushort[] { 4, 0, 8 } },
                { Keyword.LUTData, new byte[] { 0, 85, 170, 255 } },
            }
        });
        using var bitmap = ds.Bitmap();
        // Entries 85, 170 and 255 belong to stored 1, 2 and 3. The ordering holds only if the
        // third and fourth bytes are read as entries of their own.
        Assert.True(Grey(bitmap, 1) < Grey(bitmap, 2) && Grey(bitmap, 2) < Grey(bitmap, 3));
    }

    [Fact]
    public void Bitmap_GivesTheColoursOfRgbAndPaletteColourImages()
    {
        // PlanarConfiguration 0 keeps R, G, B together per pixel, so the nine bytes are the three
        // pixels in turn.
        var rgb = new DicomDataSet
        {
            { Keyword.SOPClassUID, SecondaryCapture },
            { Keyword.SamplesPerPixel, 3 },
            { Keyword.PhotometricInterpretation, "RGB" },
            { Keyword.PlanarConfiguration, 0 },
            { Keyword.Rows, 1 },
            { Keyword.Columns, 3 },
            { Keyword.BitsAllocated, 8 },
            { Keyword.BitsStored, 8 },
            { Keyword.HighBit, 7 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, new byte[] { 255, 0, 0, 0, 0, 255, 1, 127, 254 } },
        };
        using (var bitmap = rgb.Bitmap())
        {
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
            Assert.Equal(Color.FromArgb(0, 0, 255).ToArgb(), bitmap.GetPixel(1, 0).ToArgb());
            // With 8 bits stored the sample range already fills 0..255, so no window or scaling
            // changes the values.
            Assert.Equal(Color.FromArgb(1, 127, 254).ToArgb(), bitmap.GetPixel(2, 0).ToArgb());   // 8-bit colour renders unchanged
        }

        // Descriptor {4, 0, 16}: 4 entries, first index 0, 16-bit entries. Index 0 gives (0,
        // 0xFFFF, 0), which is green, and index 1 gives (0xFFFF, 0, 0), which is red. At 8 bits
        // these are 255.
        var palette = new DicomDataSet
        {
            { Keyword.SOPClassUID, SecondaryCapture },
            { Keyword.SamplesPerPixel, 1 },
            { Keyword.PhotometricInterpretation, "PALETTE COLOR" },
            { Keyword.Rows, 1 },
            { Keyword.Columns, 2 },
            { Keyword.BitsAllocated, 8 },
            { Keyword.BitsStored, 8 },
            { Keyword.HighBit, 7 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.RedPaletteColorLookupTableDescriptor, new ushort[] { 4, 0, 16 } },
            { Keyword.GreenPaletteColorLookupTableDescriptor, new ushort[] { 4, 0, 16 } },
            { Keyword.BluePaletteColorLookupTableDescriptor, new ushort[] { 4, 0, 16 } },
            { Keyword.RedPaletteColorLookupTableData, new ushort[] { 0, 0xFFFF, 0, 0 } },
            { Keyword.GreenPaletteColorLookupTableData, new ushort[] { 0xFFFF, 0, 0, 0 } },
            { Keyword.BluePaletteColorLookupTableData, new ushort[] { 0, 0, 0, 0 } },
            { Keyword.PixelData, new byte[] { 0, 1 } },
        };
        using (var bitmap = palette.Bitmap())
        {
            // G is only asked to be above 250, which leaves room for rounding when 0xFFFF is
            // brought down to 8 bits.
            Assert.True(bitmap.GetPixel(0, 0) is { R: 0, G: > 250, B: 0 });
            Assert.True(bitmap.GetPixel(1, 0) is { R: 255, G: 0, B: 0 });
        }
    }

    [Fact]
    public void Bitmap_PaletteColourShiftsAllTablesByTheLargestEntryOfAny()
    {
        // 8-bit values in 16-bit tables; red's largest entry (128) is below green's (255).
        var palette = new DicomDataSet
        {
            { Keyword.SOPClassUID, SecondaryCapture },
            { Keyword.SamplesPerPixel, 1 },
            { Keyword.PhotometricInterpretation, "PALETTE COLOR" },
            { Keyword.Rows, 1 },
            { Keyword.Columns, 2 },
            { Keyword.BitsAllocated, 8 },
            { Keyword.BitsStored, 8 },
            { Keyword.HighBit, 7 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.RedPaletteColorLookupTableDescriptor, new ushort[] { 2, 0, 16 } },
            { Keyword.GreenPaletteColorLookupTableDescriptor, new ushort[] { 2, 0, 16 } },
            { Keyword.BluePaletteColorLookupTableDescriptor, new ushort[] { 2, 0, 16 } },
            { Keyword.RedPaletteColorLookupTableData, new ushort[] { 0, 128 } },
            { Keyword.GreenPaletteColorLookupTableData, new ushort[] { 255, 0 } },
            { Keyword.BluePaletteColorLookupTableData, new ushort[] { 0, 0 } },
            { Keyword.PixelData, new byte[] { 0, 1 } },
        };
        using var bitmap = palette.Bitmap();
        Assert.True(bitmap.GetPixel(0, 0) is { R: 0, G: > 250, B: 0 });
        // The largest entry of any table is 255, so all three are read as 8-bit values and red's
        // 128 stays about half. Scaling each table by its own largest entry would have made red
        // 255.
        Assert.True(bitmap.GetPixel(1, 0) is { R: > 120 and < 136, G: 0, B: 0 });
    }

    [Fact]
    public void RenderToBitmap_ReducedRenderAveragesAndFlippedRenderKeepsEveryColumn()
    {
        // Columns alternate 0 and 200; centre 100 width 200 maps them to 0 and 255.
        var ds = Mono16(4, 4, "MONOCHROME2", Enumerable.Range(0, 16).Select(i => (ushort)(i % 2 * 200)).ToArray());
        ds.Add(Keyword.WindowCenter, "100");
        ds.Add(Keyword.WindowWidth, "200");
        // The 0.5 scale puts two source columns, one 0 and one 200, under each output pixel. Their
        // average maps to about 127, which the range 120..135 checks.
        using (var renderer = new ImageRenderer(ds))
        using (var half = renderer.RenderToBitmap(new Size(2, 2), PixelFormat.Format32bppArgb, new System.Drawing.Drawing2D.Matrix(0.5f, 0, 0, 0.5f, 0, 0), 1))
            Assert.All(new[] { half.GetPixel(0, 0), half.GetPixel(1, 1) }, p => Assert.InRange((int)p.R, 120, 135));

        using var flipper = new ImageRenderer(Mono16("MONOCHROME2", 0, 600, 1200, 1800));
        // The matrix maps x to 4 - x, a horizontal mirror. The data set has no window, so the test
        // checks only order: both adjacent pairs must be strictly darker to the right, which fails
        // if two output columns repeat one source column.
        using var flipped = flipper.RenderToBitmap(new Size(4, 1), PixelFormat.Format32bppArgb, new System.Drawing.Drawing2D.Matrix(-1, 0, 0, 1, 4, 0), 1);
        Assert.True(Grey(flipped, 0) > Grey(flipped, 1) && Grey(flipped, 2) > Grey(flipped, 3));
    }

    [Fact]
    public void Bitmap_32BitWindowReachingBelowZeroKeepsItsLowerBound()
    {
        // Centre 100 width 400: the window is -100..300, so 0 is a quarter up and 100 mid-grey.
        var ds = Mono16("MONOCHROME2", 0, 100, 300);
        // The 16-bit attributes are given again as 32-bit, and the pixels as uint values.
        ds.Add(Keyword.BitsAllocated, 32);
        ds.Add(Keyword.BitsStored, 32);
        ds.Add(Keyword.HighBit, 31);
        ds.Add(Keyword.PixelData, new uint[] { 0, 100, 300 });
        using var bitmap = ds.Bitmap(1, 400, 100);
        // 0 is 100 of the 400 above -100, so 255 * 0.25 = 63.75. 100 is halfway, 127.5. Each range
        // allows a few levels of rounding.
        Assert.InRange(Grey(bitmap, 0), 60, 68);
        Assert.InRange(Grey(bitmap, 1), 124, 132);
    }

    [Fact]
    public void Bitmap_PlanarSixteenBitRgbGivesTheSameColoursAsInterleaved()
    {
        // Local builder for a 1x2 16-bit RGB image whose only variable is the planar
        // configuration.
        DicomDataSet Rgb16(int planar, ushort[] values) => new DicomDataSet
        {
            { Keyword.SOPClassUID, SecondaryCapture },
            { Keyword.SamplesPerPixel, 3 },
            { Keyword.PhotometricInterpretation, "RGB" },
            { Keyword.PlanarConfiguration, planar },
            { Keyword.Rows, 1 },
            { Keyword.Columns, 2 },
            { Keyword.BitsAllocated, 16 },
            { Keyword.BitsStored, 16 },
            { Keyword.HighBit, 15 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, values },
        };
        // Pixel 1 red, pixel 2 blue: interleaved R,G,B,R,G,B and planar R,R,G,G,B,B.
        using var interleaved = Rgb16(0, new ushort[] { 65535, 0, 0, 0, 0, 65535 }).Bitmap();
        // The same six values work in both layouts. Interleaved gives (65535,0,0),(0,0,65535).
        // Planar gives the red plane 65535,0, the green plane 0,0 and the blue plane 0,65535, so
        // the colours match.
        using var planar = Rgb16(1, new ushort[] { 65535, 0, 0, 0, 0, 65535 }).Bitmap();
        Assert.True(interleaved.GetPixel(0, 0) is { R: > 200, B: < 50 } && interleaved.GetPixel(1, 0) is { R: < 50, B: > 200 });
        Assert.Equal(interleaved.GetPixel(0, 0), planar.GetPixel(0, 0));
        Assert.Equal(interleaved.GetPixel(1, 0), planar.GetPixel(1, 0));
    }

    [Fact]
    public void GetFloatPixels_Of32BitImageKeepsTheStoredValues()
    {
        var ds = Mono16("MONOCHROME2", 0, 0);
        ds.Add(Keyword.BitsAllocated, 32);
        ds.Add(Keyword.BitsStored, 32);
        ds.Add(Keyword.HighBit, 31);
        // 70000 is above 65535, so a float result that is truncated to 16 bits would not equal the
        // stored value.
        ds.Add(Keyword.PixelData, new uint[] { 7, 70000 });
        using var renderer = new ImageRenderer(ds);
        Assert.Equal(new float[] { 7, 70000 }, renderer.GetFloatPixels(1, false));
    }

    [Fact]
    public void Bitmap_SigmoidVoiFunctionFollowsTheStandardCurve()
    {
        // Stored 0..1100 with intercept -1000 give -1000..100; PS3.3 C.11.2.1.3.1 with centre 0, width 400.
        var ds = Mono16("MONOCHROME2", 0, 900, 1000, 1100);
        ds.Add(Keyword.RescaleIntercept, "-1000");
        ds.Add(Keyword.RescaleSlope, "1");
        ds.Add(Keyword.WindowCenter, "0");
        ds.Add(Keyword.WindowWidth, "400");
        // A linear render with the same window first: the shared LUT cache must not hand its table on.
        using (ds.Bitmap()) { }
        // Only the function changes here; centre, width and rescale stay the same as in the linear
        // render before it.
        ds.Add(Keyword.VOILUTFunction, "SIGMOID");
        using var bitmap = ds.Bitmap();
        var stored = new[] { 0, 900, 1000, 1100 };
        // Rescale gives stored - 1000. With centre 0 and width 400, stored 1000 gives 127.5, 900
        // gives 255 / (1 + e) ≈ 68.6, 1100 gives 255 / (1 + e^-1) ≈ 186.4 and 0 gives nearly 0.
        // Each is allowed one grey level of error.
        for (var x = 0; x < 4; x++)
            Assert.InRange(Grey(bitmap, x), 255 / (1 + Math.Exp(-4 * (stored[x] - 1000) / 400.0)) - 1, 255 / (1 + Math.Exp(-4 * (stored[x] - 1000) / 400.0)) + 1);
    }

    [Fact]
    public void Bitmap_MaskSubtractionWithoutContrastFrameAveragingSubtractsTheMaskFromTheFrame()
    {
        // Frame 1 is the mask; frame 2 minus it is 200 and 400, in the window 100..500.
        var ds = Mono16("MONOCHROME2", 100, 100);
        // NumberOfFrames comes as a string and the pixel data is given again with two frames of
        // two pixels: (100, 100) and then (300, 500).
        ds.Add(Keyword.NumberOfFrames, "2");
        ds.Add(Keyword.PixelData, new ushort[] { 100, 100, 300, 500 });
        // AVG_SUB with the single mask frame 1 averages just that frame, so the mask is (100,
        // 100).
        ds.Add(Keyword.MaskSubtractionSequence, new DicomDataSetCollection { new DicomDataSet {
            { Keyword.MaskOperation, "AVG_SUB" }, { Keyword.MaskFrameNumbers, new ushort[] { 1 } } } });
        using var bitmap = ds.Bitmap(2, 400, 300);
        // Arguments are frame 2, width 400, centre 300. 200 lies 100 into the 400-wide window,
        // giving 255 / 4 ≈ 63.75, and 400 lies 300 in, giving ≈ 191.25.
        Assert.InRange(Grey(bitmap, 0), 62, 65);
        Assert.InRange(Grey(bitmap, 1), 190, 192);
    }

    [Fact]
    public void PresentationState_AppliesItsWindowAndDrawsTheOverlayItActivates()
    {
        // 8x2 image of zeros with an overlay plane whose first row is set.
        var image = new DicomDataSet
        {
            { Keyword.SOPClassUID, SecondaryCapture },
            { Keyword.SOPInstanceUID, "1.2.826.0.1.3680043.2.1143.5.2" },
            { Keyword.SamplesPerPixel, 1 },
            { Keyword.PhotometricInterpretation, "MONOCHROME2" },
            { Keyword.Rows, 2 },
            { Keyword.Columns, 8 },
            { Keyword.BitsAllocated, 16 },
            { Keyword.BitsStored, 16 },
            { Keyword.HighBit, 15 },
            { Keyword.PixelRepresentation, 0 },
            { Keyword.PixelData, new ushort[] { 0, 0, 0, 0, 0, 0, 0, 0, 100, 100, 100, 100, 100, 100, 100, 100 } },
        };
        // Overlay group 6000: 2 rows by 8 columns, type G, origin (1, 1), 1 bit allocated at bit
        // position 0. The data 0xFF, 0x00 sets the 8 bits of the first row and clears the second
        // row.
        image.Add(0x6000, 0x0010, (ushort)2);
        image.Add(0x6000, 0x0011, (ushort)8);
        image.Add(0x6000, 0x0040, "G");
        image.Add(0x6000, 0x0050, new short[] { 1, 1 });
        image.Add(0x6000, 0x0100, (ushort)1);
        image.Add(0x6000, 0x0102, (ushort)0);
        image.Add(0x6000, 0x3000, new byte[] { 0xFF, 0x00 });

        // The state names the image by class and instance UID, windows 0..400 with centre 200 and
        // width 400, shows the full 8x2 area, and has one layer whose recommended grey is 0xFFFF,
        // which renders white.
        var ps = new DicomDataSet
        {
            { Keyword.SOPClassUID, GrayscalePresentationState },
            { Keyword.ReferencedSeriesSequence, new DicomDataSetCollection { new DicomDataSet {
                { Keyword.ReferencedImageSequence, new DicomDataSetCollection { new DicomDataSet {
                    { Keyword.ReferencedSOPClassUID, SecondaryCapture },
                    { Keyword.ReferencedSOPInstanceUID, "1.2.826.0.1.3680043.2.1143.5.2" } } } } } } },
            { Keyword.SoftcopyVOILUTSequence, new DicomDataSetCollection { new DicomDataSet {
                { Keyword.WindowCenter, "200" }, { Keyword.WindowWidth, "400" } } } },
            { Keyword.DisplayedAreaSelectionSequence, new DicomDataSetCollection { new DicomDataSet {
                { Keyword.DisplayedAreaTopLeftHandCorner, new int[] { 1, 1 } },
                { Keyword.DisplayedAreaBottomRightHandCorner, new int[] { 8, 2 } },
                { Keyword.PresentationSizeMode, "SCALE TO FIT" },
                { Keyword.PresentationPixelAspectRatio, new int[] { 1, 1 } } } } },
            { Keyword.GraphicLayerSequence, new DicomDataSetCollection { new DicomDataSet {
                { Keyword.GraphicLayer, "OVERLAY" }, { Keyword.GraphicLayerOrder, "1" },
                { Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, (ushort)0xFFFF } } } },
        };
        // Overlay activation layer: ties overlay group 6000 to the state's OVERLAY graphic layer,
        // which is how the state switches the overlay on.
        ps.Add(0x6000, 0x1001, "OVERLAY");
        Assert.True(ps.IsPresentationStateFor(image));

        using var renderer = new ImageRenderer(image);
        renderer.SetDataSet(ps);
        using var bitmap = renderer.RenderToBitmap(1);
        Assert.Equal(255, bitmap.GetPixel(0, 0).R);      // overlay bit set
        // 100 of the window 0..400 is 255 / 4 ≈ 63.75. The displayed area covers the whole image,
        // so row 1 is still the image's second row.
        Assert.InRange((int)bitmap.GetPixel(0, 1).R, 55, 75);   // 100 in the state's window 0..400
        // Width 100 and centre 50 give 0..100, so the stored 0 at (0, 0) is black when no overlay
        // is drawn.
        using var plain = image.Bitmap(1, 100, 50);
        Assert.Equal(0, plain.GetPixel(0, 0).R);         // no overlay without the state
    }

    [Theory]
    [InlineData(".png")]
    [InlineData(".bmp")]
    [InlineData(".gif")]
    [InlineData(".jpg")]
    public void Export_WritesAPictureOtherSoftwareReadsWithTheRenderedPixels(string extension)
    {
        // A GUID in the name keeps parallel runs apart, and the finally block removes the file.
        var file = Path.Combine(Path.GetTempPath(), "welrovo-render-" + Guid.NewGuid() + extension);
        try
        {
            // The first 32 values, rows 0..3, are 0 and the rest are 2000. The window 500..1500
            // sends them to black and white.
            var ds = Mono16(8, 8, "MONOCHROME2", Enumerable.Range(0, 64).Select(i => (ushort)(i < 32 ? 0 : 2000)).ToArray());
            ds.Add(Keyword.WindowCenter, "1000");
            ds.Add(Keyword.WindowWidth, "1000");
            ds.Export(file);

            // SkiaSharp decodes the file independently of the export code. The wide ranges allow
            // for JPEG loss and the GIF palette.
            using var sk = SkiaSharp.SKBitmap.Decode(file);
            Assert.Equal(8, sk.Width);
            Assert.InRange((int)sk.GetPixel(4, 1).Red, 0, 20);
            Assert.InRange((int)sk.GetPixel(4, 6).Red, 235, 255);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void PrinterImageAndSubImage_GiveDataSetsOfTheAskedSizeAndContent()
    {
        var ds = Mono16(4, 4, "MONOCHROME2", Enumerable.Range(0, 16).Select(i => (ushort)(i * 100)).ToArray());

        // The whole 4x4 image is the source rectangle, and the result must come back 8x8 with 8
        // stored bits.
        var print = ds.PrinterImage(8, 1, 2f, new Rectangle(0, 0, 4, 4), true, 1);
        Assert.Equal(8, Convert.ToInt32(print[Keyword.Columns].Value));
        Assert.Equal(8, Convert.ToInt32(print[Keyword.Rows].Value));
        Assert.Equal(8, Convert.ToInt32(print[Keyword.BitsStored].Value));

        // Origin (2, 1) and size 2x2 take columns 2..3 of rows 1..2. With value = index * 100
        // those are indices 6, 7, 10 and 11.
        var sub = ds.SubImage(new Point(2, 1), new Size(2, 2), 1f, 1);
        Assert.Equal(2, Convert.ToInt32(sub[Keyword.Columns].Value));
        var raw = sub[Keyword.PixelData].ByteArrayData;
        var pixels = new ushort[raw.Length / 2];
        // Copies the bytes into ushorts in the machine's byte order to compare them with the
        // values.
        Buffer.BlockCopy(raw, 0, pixels, 0, raw.Length);
        Assert.Equal(new ushort[] { 600, 700, 1000, 1100 }, pixels);
    }

    [Fact]
    public void Import_OfPngAndJpegAndBitmapConstructor_GiveAnImageDataSetWithThePixels()
    {
        var png = Path.Combine(Path.GetTempPath(), "welrovo-import-" + Guid.NewGuid() + ".png");
        // The JPEG shares the PNG's GUID name, so the finally block can delete both.
        var jpg = Path.ChangeExtension(png, ".jpg");
        try
        {
            using (var picture = new Bitmap(16, 16, PixelFormat.Format24bppRgb))
            {
                // Rows 0..7 are (200, 10, 10) and rows 8..15 are (10, 10, 200). The tests sample a
                // point in each half.
                for (var x = 0; x < 16; x++)
                    for (var y = 0; y < 16; y++)
                        picture.SetPixel(x, y, y < 8 ? Color.FromArgb(200, 10, 10) : Color.FromArgb(10, 10, 200));
                picture.Save(png, ImageFormat.Png);
                picture.Save(jpg, ImageFormat.Jpeg);

                var fromBitmap = new DicomDataSet(picture);
                Assert.Equal(16, Convert.ToInt32(fromBitmap[Keyword.Columns].Value));
                using var back = fromBitmap.Bitmap();
                // Row 12 is in the blue half. The PNG and bitmap checks allow 4 levels of drift,
                // and the JPEG check further down allows more for compression loss.
                Assert.True(back.GetPixel(2, 12) is { R: < 14, B: > 196 });
            }

            var ds = new DicomDataSet();
            ds.Import(png);
            Assert.Equal("RGB", ds[Keyword.PhotometricInterpretation].Value?.ToString());
            Assert.Equal(16, Convert.ToInt32(ds[Keyword.Rows].Value));
            using (var back = ds.Bitmap())
                Assert.True(back.GetPixel(1, 1) is { R: > 196, B: < 14 });

            // The JPEG stays compressed in the data set (baseline syntax) and decodes to its colours.
            var fromJpeg = new DicomDataSet();
            fromJpeg.Import(jpg);
            Assert.Equal("1.2.840.10008.1.2.4.50", fromJpeg.OriginalTS);
            using (var back = fromJpeg.Bitmap())
                Assert.True(back.GetPixel(1, 12) is { R: < 30, B: > 180 });
        }
        finally
        {
            File.Delete(png);
            File.Delete(jpg);
        }
    }

    [Fact]
    public void AddToDirectory_AddsARecordWithAnIconOfTheAskedSize()
    {
        // Values i * 10 fill 16x16 with 0..2550. The patient, study and series attributes below
        // are added alongside the pixels before the image goes into the directory.
        var image = Mono16(16, 16, "MONOCHROME2", Enumerable.Range(0, 256).Select(i => (ushort)(i * 10)).ToArray());
        image.Add(Keyword.PatientID, "P1");
        image.Add(Keyword.PatientName, "Doe^John");
        image.Add(Keyword.StudyInstanceUID, "1.2.826.0.1.3680043.2.1143.5.10");
        image.Add(Keyword.SeriesInstanceUID, "1.2.826.0.1.3680043.2.1143.5.11");
        image.Add(Keyword.Modality, "OT");

        var dir = new DicomDataSet();
        // The last argument asks for an 8-pixel icon, which the rows and columns below check.
        var records = dir.AddToDirectory(image, "IMG1", "1.2.840.10008.1.2.1", 8);

        // Single also fails if more than one of the returned records carries an icon.
        var withIcon = records.Cast<DicomDataSet>().Single(r => r[Keyword.IconImageSequence].ExistsWithValue);
        var icon = ((DicomDataSetCollection)withIcon[Keyword.IconImageSequence].Value)[0];
        Assert.Equal(8, Convert.ToInt32(icon[Keyword.Rows].Value));
        Assert.Equal(8, Convert.ToInt32(icon[Keyword.Columns].Value));
        Assert.True(icon[Keyword.PixelData].ExistsWithValue);
    }
}
