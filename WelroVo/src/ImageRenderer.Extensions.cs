/*
 * Adds to the image renderer helpers that render one frame into a new standalone renderer, decide
 * whether output needs colour, build graphic-layer datasets with recommended display colours, and
 * compute transform matrices. RenderFrame resolves default bits and samples, calling
 * ValidateAttributes when samples is 0. It then renders pixels into a fresh dataset, optionally
 * rearranges RGB into planes, and wraps the result in a new ImageRenderer. Each matrix helper
 * delegates to ComputeTransform with a different size, flip, stretch mode and pan.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer : IDisposable
{
    /// <summary>
    /// Frame numbers are 1-based, so 0 is rejected. A bits or samples value of 0 means that value
    /// is derived from the dataset.
    /// </summary>
    public ImageRenderer RenderFrame(int bits, int samples, bool flag, Matrix matrix, Rectangle area, int frame, int planarConfiguration)
    {
        if (frame == 0)
        {
            throw new DicomException(999, "'Frame' parameter is 1-index not 0, first frame number should be 1");
        }
        if (this.DataSet.Pixels == null)
        {
            throw new DicomException((DicomStreamBase)null, 488);
        }
        if (bits == 0)
        {
            bits = this.DataSet.GetAttributeByKeyword(Keyword.BitsStored).GetFirstUInt16();
        }
        if (samples == 0)
        {
            // When output needs colour, 3 samples of 8 bits are forced, replacing any bits the
            // caller passed.
            if (this.ValidateAttributes(false))
            {
                samples = 3;
                bits = 8;
            }
            else
            {
                samples = 1;
            }
        }
        // Checked after the defaults are resolved, so derived values must also fall within 8 to
        // 16.
        if (bits < 8 || bits > 16)
        {
            throw new DicomException((DicomStreamBase)null, 401);
        }

        DicomDataSet imageData = new DicomDataSet();
        DrawType drawType;
        int bytesPerSample;
        // For example, samples 1 with bits 12 gives MONO16 at 2 bytes per sample, while any
        // 3-sample request uses 1 byte per sample.
        if (samples == 3)
        {
            drawType = DrawType.RGB;
            bytesPerSample = 1;
        }
        else if (bits == 8)
        {
            drawType = DrawType.MONO8;
            bytesPerSample = 1;
        }
        else
        {
            drawType = DrawType.MONO16;
            bytesPerSample = 2;
        }

        imageData.ConfigureImage(bits, samples, matrix, area.Size, this.CalculatePixelAspectRatio(false, false, -1));
        // Buffer size is width times height times bytes per pixel, e.g. a 100x50 RGB area gives
        // 100*50*1*3 = 15000 bytes.
        byte[] pixels = DicomMediaUtilities.CreateByteArray((long)(area.Height * area.Width * bytesPerSample * samples));
        this.RenderPixels(pixels, null, area, drawType, matrix, area, area.Width * bytesPerSample * samples, bytesPerSample * samples, bits, null, true, PixelBufferKind.Second, frame, true, false, true);
        imageData.SetUShort(Keyword.BitsAllocated, (ushort)(bytesPerSample * 8));

        // Interleaved RGB is split into three consecutive planes only when the new dataset is
        // interleaved and the caller asked for planar configuration 1. For example, R1G1B1R2G2B2
        // becomes R1R2G1G2B1B2, with planeSize 2 and the third plane starting at 4.
        if (samples == 3 && (ushort)imageData[Keyword.PlanarConfiguration].Value == 0 && planarConfiguration == 1)
        {
            byte[] planar = DicomMediaUtilities.CreateByteArray((long)pixels.Length);
            int planeSize = pixels.Length / 3;
            int secondPlaneEnd = 2 * pixels.Length / 3;
            for (int index = 0; index < planeSize; index++)
            {
                planar[index] = pixels[index * 3];
                planar[index + planeSize] = pixels[(index * 3) + 1];
                planar[index + secondPlaneEnd] = pixels[(index * 3) + 2];
            }
            pixels = planar;
            imageData.SetPlanarConfiguration(1);
        }

        imageData.Add(new DicomAttribute(Keyword.PixelData, pixels, imageData));
        ImageRenderer renderer = new ImageRenderer(imageData);
        renderer.ResetCache();
        // For bits 8 this passes 255 to SetLevel and 128 to SetCachedValue; for bits 16 it passes
        // 65535 and 32768.
        renderer.SetLevel((float)((1 << bits) - 1));
        renderer.SetCachedValue((float)(1 << (bits - 1)));
        return renderer;
    }

    /// <summary>
    /// Returns true as soon as any colour source is found: Evaluate failing, a palette, any of the
    /// 16 active overlays with a non-gray colour, or a non-gray graphic layer named by an overlay.
    /// </summary>
    bool ValidateAttributes(bool flag)
    {
        if (!this.Evaluate())
        {
            return true;
        }
        if (this.Palette != null)
        {
            return true;
        }
        for (int index = 0; index < 16; index++)
        {
            if (this.FrameFlags[index] && DicomMediaUtilities.IsNonGray(this.OverlayColours[index]))
            {
                return true;
            }
        }

        DicomDataSet presentationState = this.ApplyPresentationState(this.SelectPresentationState(this.CurrentFrame), PresentationStateFeatures.All);
        GraphicLayer2 layer = new GraphicLayer2(presentationState);
        while (layer.FindNextLayer() != null)
        {
            // Checks the overlay groups 0x6000 to 0x601E in steps of 2, comparing element 0x1001
            // with the current layer name.
            for (ushort group = 0x6000; group < 0x6020; group += 2)
            {
                DicomAttribute activationLayer = presentationState.GetAttribute(group, (ushort)0x1001);
                if (activationLayer.ExistsWithValue && activationLayer.String == layer.layerName && DicomMediaUtilities.IsNonGray(layer.LayerColor))
                {
                    return true;
                }
            }
        }
        return false;
    }

    internal static ushort[] ConvertRgbToCieLab16(int[] rgb)
    {
        float[] lab = DicomGlobal.ColourConverter.RGBToCIELab(rgb);
        ushort[] result = DicomMediaUtilities.CreateUInt16Array(3L);
        // L from 0 to 100 scales to 0 to 65535. For a and b, the factor 32896/128 is 257 and the
        // offset 32896 maps 0 to 32896, -128 to 0 and 127 to 65535.
        result[0] = (ushort)(lab[0] * 655.35);
        result[1] = (ushort)(lab[1] * 32896f / 128d + 32896d);
        result[2] = (ushort)(lab[2] * 32896f / 128d + 32896d);
        return result;
    }

    internal static DicomDataSet CreateGraphicLayer(string name, int order, Color colour)
    {
        DicomDataSet layer = new DicomDataSet();
        layer.SetString(Keyword.GraphicLayer, name);
        layer.SetString(Keyword.GraphicLayerOrder, order.ToString());
        ushort[] rgb = DicomMediaUtilities.CreateUInt16Array(3L);
        // Multiplying by 0x101 (257) widens 8-bit channels to 16-bit, e.g. 255 becomes 65535.
        rgb[2] = (ushort)(colour.B * 0x101);
        rgb[1] = (ushort)(colour.G * 0x101);
        rgb[0] = (ushort)(colour.R * 0x101);
        layer.Add(Keyword.GraphicLayerRecommendedDisplayRGBValue, "US", rgb);
        layer.Add(Keyword.GraphicLayerRecommendedDisplayGrayscaleValue, DicomMediaUtilities.ToGrayscaleUShort(colour));
        // The converter receives the same 16-bit widened components that were stored as the RGB
        // value.
        layer.Add(Keyword.GraphicLayerRecommendedDisplayCIELabValue, "US", ConvertRgbToCieLab16(new int[] { (ushort)(colour.R * 0x101), (ushort)(colour.G * 0x101), (ushort)(colour.B * 0x101) }));
        return layer;
    }

    internal Matrix GetDefaultMatrix(bool flip)
    {
        return this.ComputeTransform(SizeF.Empty, flip, null, null, null, this.GetPan(), false);
    }

    public Matrix CalculateMatrix(SizeF size)
    {
        return this.ComputeTransform(size, true, null, null, null, this.GetPan(), false);
    }

    internal Matrix CalculateMatrixWithMode(SizeF size, StretchModes mode)
    {
        return this.ComputeTransform(size, true, mode, null, null, this.GetPan(), false);
    }

    internal Matrix CalculateMatrixWithModeAndFlip(SizeF size, bool flip, StretchModes mode)
    {
        return this.ComputeTransform(size, flip, mode, null, null, this.GetPan(), false);
    }

    public Matrix GetNoStretchMatrix(bool flip)
    {
        // Unlike the other helpers, this one uses the image's own size, a fixed scale of 1 and no
        // pan.
        return this.ComputeTransform((SizeF)this.GetImageSize(), flip, StretchModes.NoStretch, 1f, null, PointF.Empty, true);
    }
}
