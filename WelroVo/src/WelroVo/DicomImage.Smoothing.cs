using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading.Tasks;
using WelroVo.Enums;
using WelroVo.Exceptions;
using WelroVo.Internal;
using WelroVo.IO;
using WelroVo.Utilities;

namespace WelroVo
{
internal partial class DicomImage : IDisposable
{
    internal static Matrix[] Matrices(Rectangle ImageArea, Matrix ImageMatrix)
    {
	    return new[]
	    {
		    new Matrix(1, 0, 0, 1, ImageArea.X, ImageArea.Y),
		    ImageMatrix.Clone(),
		    new Matrix(ImageArea.Width, 0, 0, ImageArea.Height, ImageArea.X, ImageArea.Y),
		    new Matrix((float) ImageArea.Width / 1000, 0, 0, (float) ImageArea.Height / 1000, ImageArea.X, ImageArea.Y),
	    };
    }

    private static void Makevals(double z, float[] f, int offset, int o, FilterMode mode, float a)
	{
	    switch (mode)
	    {
	        case FilterMode.Replicate:
			{
				f[offset] = f[offset + 1] = f[offset + 2] = f[offset + 3] = 0;
				f[z < 0.5 ? offset + 1 : offset + 2] = 1;
				break;
		    }

	        case FilterMode.BiLinear:
			{
				f[offset + 1] = (float) z;
				f[offset] = (float) (1 - z);
				break;
		    }

		    case FilterMode.BSpline2:
			{
				float t = (float) z, t2 = t * t, t3 = t2 * t;
				f[offset] = (-t3 + 2 * t2 - t) / 2;
				f[offset + 1] = (3 * t3 - 5 * t2 + 2) / 2;
				f[offset + 2] = (-3 * t3 + 4 * t2 + t) / 2;
				f[offset + 3] = (t3 - t2) / 2;
				break;
		    }

		    case FilterMode.BSpline:
			{
				f[offset + 3] = (float) (Utils.Cube(z) / 6);
				f[offset + 2] = (float) (Utils.Cube(z + 1) / 6 - Utils.Cube(z) * 2 / 3);
				f[offset + 1] = (float) (Utils.Cube(z - 1) * 2 / 3 + Utils.Cube(2 - z) / 6);
				// The first weight is taken as 1 minus the others, so the four weights always sum
				// to 1 and flat areas keep their value despite float rounding.
				f[offset] = 1 - f[offset + 3] - f[offset + 2] - f[offset + 1];
				break;
		    }

		    case FilterMode.CubicSpline:
			{
				double z2 = z * z, z3 = z * z * z;
				// Cubic convolution kernel with parameter a; its four weights over positions
				// z-1..z+2 fall in the reverse order of the indices.
				f[offset + 3] = (float) (-a * z3 + a * z2);
				f[offset + 2] = (float) ((-a - 2) * z3 + (2 * a + 3) * z2 - a * z);
				f[offset + 1] = (float) ((a + 2) * z3 - (a + 3) * z2 + 1);
				// Weights are forced to sum to 1 here as well.
				f[offset] = 1 - f[offset + 3] - f[offset + 2] - f[offset + 1];
				break;
		    }

		    case FilterMode.MovingAverage:
			{
			    // The first and last taps are partial and share 1-z between them, with each inner
			    // tap getting 1/(o-1); the last takes the remainder, so the total is 1. For
			    // example, o = 3 and z = 0.5 give 0.25, 0.5, 0.25. o must be at least 2.
			    f[offset] = (1f - (float) z) / (o - 1);
			    float sum = 1 - f[offset];
			    for (int n = 1; n < o - 1; n++)
			    {
				    float v = 1f / (o - 1);
				    f[offset + n] = v;
				    sum -= v;
			    }

			    f[offset + o - 1] = sum;
			    break;
		    }
		}
	}

    internal bool UsingUnsharpEnhancement()
    {
	    return UnsharpEnhancement != 0 && UnsharpLength > 0;
    }

    internal bool Smooth(byte[] dcDest, ushort[] shDest, Matrix m1, Rectangle DrawableArea, RenderUsage use, Rectangle MapArea,
        DrawType InputType, DrawType OutputType, int MapRowStep, int MapColStep, int OutputBits, int Frame, IList<Color> finallookup,
	    bool useSmoothing, bool useMasking, PixelRequest request)
    {
	    if (DataSet.Overrides.ContainsKey("NoSmooth"))
		    return true;

	    int bf = 1;
	    var mz = m1.TransformAbs(new SizeF(1, 1));
	    float zv = mz.Height, zh = mz.Width;

	    if (request.Zoom != 1)
	    {
		    // For a request zoom below 1 the source is rendered at bf times the size; bf is the
		    // integer part of 1/zoom, and 1 for a zoom above 1.
		    bf = Math.Max(1, (int) (1 / request.Zoom));
		    zv = zv / request.Zoom;
		    zh = zh / request.Zoom;
	    }

		var m3 = m1.Clone();
		m3.Scale(bf, bf);

	    int xn = DrawableArea.Width;	// no of result pixels
	    int yn = DrawableArea.Height;

	    // With a unit scale and no sharpening there is nothing to resample; false tells the caller
	    // to render directly.
	    if (zh == 1 && zv == 1 && !UsingUnsharpEnhancement())
		    return false;

	    FilterMode mode = UsedMagMinMode(zv, zh);
	    bool using_filt = mode == FilterMode.BSpline || mode == FilterMode.BSpline2 || mode == FilterMode.CubicSpline
	                      || mode == FilterMode.MovingAverage || mode == FilterMode.BiLinear;

		if (!using_filt && UsingUnsharpEnhancement())
	    {
		    using_filt = true;
		    // With sharpening on and a non-filter mode, bilinear is used when magnifying, and
		    // replicate otherwise, so the mask has weights to act on.
		    mode = (zh > 1 || zv > 1) ? FilterMode.BiLinear : FilterMode.Replicate;
	    }

	    // Unchanged output is filtered only for 8-bit mono or 3-sample colour input, the only
	    // layouts the passes handle.
	    if (OutputType == DrawType.UNCHANGED && InputType != DrawType.MONO8 && InputType != DrawType.BGR && InputType != DrawType.RGB)
		    using_filt = false;

	    if (!using_filt)
		    return false;

	    // data order (from which frame of data our first value is used)
	    int order;
	    if (mode == FilterMode.MovingAverage)
	    {
		    if (FilterLength > 0)
			    order = FilterLength;
		    else
			    order = (int) (1 / Math.Min(zv, zh)) + 1;
	    }
		else if (mode == FilterMode.BiLinear)
			order = 2;
		else
			order = 4; // bspline, cubicspline and replicate
	    
		// Margin of source pixels kept on every side of the rendered buffer, so the filter taps
		// plus the unsharp spread never read before its start. For example, order 4 with
		// UnsharpLength 2 gives (4+5)/2+2 = 6.
		int preOrder = (order + 5) / 2 + UnsharpLength;

	    int forder = order;
	    if (UsingUnsharpEnhancement())
		    forder += UnsharpLength * 2;

	    Matrix invertMatrix = new Matrix(zh, 0, 0, zv, 0, 0).InvertCopy();

	    // create the transform matrix
		Matrix m2 = m3.Clone(true);
	    m2.Scale(1f / bf, 1f / bf);
	    m2.Translate(-DrawableArea.X, -DrawableArea.Y, MatrixOrder.Append);
	    m2.Multiply(invertMatrix, MatrixOrder.Append);
	    // Shifts source coordinates by the margin so that index 0 of the intermediate buffer lies
	    // preOrder pixels before the first drawn pixel.
	    m2.Translate(preOrder, preOrder, MatrixOrder.Append);
	    // Moving average taps start at the pixel edge, not the centre, so its window is moved by
	    // half a pixel.
	    if (mode == FilterMode.MovingAverage)
		    m2.Translate(0.5f, 0.5f, MatrixOrder.Append);

	    // The source render uses a truncated copy of m2; offx and offy carry the dropped fraction,
	    // so each output pixel's sample position keeps sub-pixel accuracy.
	    Matrix m4 = Utils.Truncate(m2, -1, bf);
	    float offx = m4.OffsetX - m2.OffsetX;
	    float offy = m4.OffsetY - m2.OffsetY;

		// work out our intermediate buffer size
		SizeF newSize = (SizeF) DrawableArea.Size;
	    SizeF realSize = invertMatrix.TransformAbs(newSize);
	    realSize = realSize + new SizeF(2 * preOrder, 2 * preOrder);

	    int realWidth = (int) realSize.Width;
		int realHeight = (int) realSize.Height;
	    // Rows needed to cover every output row once spread over forder taps; the buffer height is
	    // raised to at least this, so the vertical pass stays inside temp.
	    int y2lines = (int) ((yn + 1 + 0.5f) / zv + forder + 1);
		if (realHeight < y2lines)
			realHeight = y2lines;

	    // render the original image to our buffer
	    int bytes = (OutputBits + 7) / 8;

		// work out the input type for rendering
		int samples = 1;
	    DrawType renderType = OutputType;
	    if (OutputType != DrawType.MONO16 && !NeedsColour(false))
		    renderType = DrawType.MONO8;

	    if (OutputType == DrawType.UNCHANGED)
		    renderType = InputType;

		if (renderType == DrawType.RGB || renderType == DrawType.BGR)
			samples = 3;

	    int mapWidth = realWidth * bytes * samples;

		// create the input buffer
		byte[] buffer = Utils.NewByte(mapWidth * realHeight);

		// render the data
	    Rectangle SrcRect = new Rectangle(0, 0, realWidth, realHeight);
	    Render(buffer, null, SrcRect, renderType, m4, SrcRect, mapWidth, bytes * samples, OutputBits, null, false, use,
		    Frame, useMasking, false, request.Synchronous == RequestType.Synchronous);

		// check input data
	    if (DataSet.Overrides.ContainsKey("NoSmooth2"))
		    return true;

		// set up the intermediate buffer
		int size = (realHeight + 2) * xn * samples;
		float[] temp = GetFloatBuffer(size);

		// other variables used in both passes of the separable smoothing
	    int outputwidth = xn * samples;
		bool expandoutput = (OutputType == DrawType.RGB || OutputType == DrawType.BGR) && renderType == DrawType.MONO8;

		float[] f1x = Utils.NewFloat(xn * forder);
	    int[] firsth = Utils.NewInt(xn);

	    // For each pixel we have to sum forder*forder pixels with different
		// weights in order to get its new colour.
		// We do this in two passes - first multiplying each column by the vertical weights (forder)
		// this intermediate result is stored in a "large" buffer
		// Then we multiple this by the horizontal weightings (forder times per pixel) 
		// We save forder multiplys this way
		//
		// The weighted averaging depends on the screen position, and the zoom, but it does not
		// depend on the row or pixel being processed. Hence we pre-calculate the weights.
		// The weights are stored in f1x and f1y. The offset of the first value (after the
		// chosen sinc filter function is applied) is stored in firsth and firstv

		// calculate weighting functions for X axis, and the offset of the first data frame
	    float[] f2 = Utils.NewFloat(forder);
	    for (int x = 0; x < xn; x++)
	    {
		    int x2 = x * forder;

			// calculate the X offset for this output pixel
		    float xloc = offx + (x + .5f) / zh + preOrder - order / 2f + .5f;
		    int xb = (int) xloc;

			// apply the sync filter to this point (or one sample for exact pixel alignment)
		    Makevals(xloc - xb, f1x, x2, order, mode, m_CubicSplineAlpha); 

			// apply an unsharping mask
		    if (UsingUnsharpEnhancement())
		    {
			    // Unsharp kernel is 2*UnsharpLength+1 wide, each off-centre tap weighing p; the
			    // centre takes q, so p*(2L+1)-p+q sums to 1+UnsharpEnhancement+p... the q is set
			    // so the total weight stays 1. For example, enhancement 1 and length 1 give p =
			    // -1/3 and q = 5/3.
			    float p = -UnsharpEnhancement / (UnsharpLength * 2 + 1);
			    float q = 1 + UnsharpEnhancement + p;

			    // Convolving the filter with the mask widens it to forder taps, starting
			    // UnsharpLength samples earlier.
			    xb -= UnsharpLength;
			    for (int i = 0; i < forder; i++)
				    f2[i] = 0f;

			    for (int a = 0; a < UnsharpLength * 2 + 1; a++)
				    for (int b = 0; b < order; b++)
				    {
					    if (a == UnsharpLength)
						    f2[b + a] += f1x[x2 + b] * q;
					    else
						    f2[b + a] += f1x[x2 + b] * p;
				    }

			    // Replaces this pixel's order weights with the widened forder weights.
			    Array.Copy(f2, 0, f1x, x2, forder);
		    }

			// set the frame
		    firsth[x] = xb;
	    }

		// calculate weighting functions for y axis, and the offset of the first data frame
		float[] f1y = Utils.NewFloat(yn * forder);
	    float[] f2y = Utils.NewFloat(forder);
	    int[] firstv = Utils.NewInt(yn);
	    for (int y = 0; y < yn; y++)
	    {
		    int y2 = y * forder;

			// calculate the Y offset for this output pixel
		    float yloc = offy + (y + .5f) / zv + preOrder - order / 2f + .5f;
		    int yb = (int) yloc;

		    Makevals(yloc - yb, f1y, y2, order, mode, m_CubicSplineAlpha);	// filter function
		    
			if (UsingUnsharpEnhancement())
		    {
			    float p = -UnsharpEnhancement / (UnsharpLength * 2 + 1);
			    float q = 1 + UnsharpEnhancement + p;

			    // Same widening as for X: the first row moves up by UnsharpLength.
			    yb -= UnsharpLength;
			    for (int i = 0; i < forder; i++)
				    f2y[i] = 0f;

			    for (int a = 0; a < UnsharpLength * 2 + 1; a++)
				    for (int b = 0; b < order; b++)
				    {
					    if (a == UnsharpLength)
						    f2y[b + a] += f1y[b + y2] * q;
					    else
						    f2y[b + a] += f1y[b + y2] * p;
				    }

			    Array.Copy(f2y, 0, f1y, y2, forder);
		    }

		    firstv[y] = yb;
	    }

		// Do the work
		int ty1 = 0;
		int ty2 = realHeight;
		int X1 = 0;
		int X2 = xn;
		// The horizontal pass must finish for all columns before the vertical pass reads temp, so
		// the two loops run one after the other. Each column and each row writes only its own part
		// of temp or dest.
		Parallel.For(X1, X2, col => HorizontalSmoothing(OutputType, xn, buffer, forder, samples, mapWidth, temp, col, col + 1, ty1, ty2, f1x, firsth));
		Parallel.For(0, yn, row => VerticalSmoothing(dcDest, shDest, DrawableArea, MapArea, OutputType, MapRowStep, MapColStep, OutputBits, forder,
			samples, temp, outputwidth, expandoutput, f1y, firstv, row, row + 1, X1, X2));

		// done
		return true;
	}

	private static void VerticalSmoothing(byte[] dcDest, ushort[] shDest, Rectangle DrawableArea, Rectangle MapArea,
		DrawType OutputType, int MapRowStep, int MapColStep, int OutputBits, int forder, int samples, float[] temp,
		int outputwidth, bool expandoutput, float[] f1y, int[] firstv, int Y1, int Y2, int X1, int X2)
	{
		for (int y = Y1; y < Y2; y++)
		{
			int j = y * forder;
			int k = (y + 1) * forder;

			if (OutputType == DrawType.MONO16)
			{
				float maxv = (1 << OutputBits) - 1;

				// The loop runs over samples for every pixel in the row, so X2 is scaled by
				// samples while X1 is not.
				for (int x = X1; x < X2 * samples; x++)
				{
					// do the calculation
					int offset = firstv[y] * outputwidth + x;
					float sum = 0f;
					for (int n = j; n < k; n++)
					{
						sum += f1y[n] * temp[offset];
						offset += outputwidth;
					}

					if (sum < 0)
						sum = 0;

					if (sum > maxv)
						sum = maxv;

					var val = (ushort) sum;
					if (dcDest != null)
						Array.Copy(BitConverter.GetBytes(val), 0, dcDest, (y + DrawableArea.Y - MapArea.Y) * MapRowStep + (DrawableArea.X - MapArea.X + x) * MapColStep, 2);
					else
						shDest[((y + DrawableArea.Y - MapArea.Y) * MapRowStep + (DrawableArea.X - MapArea.X + x) * MapColStep) / 2] = val;

					// done
				}
			}
			else
			{
				int offset2 = (y + DrawableArea.Y - MapArea.Y) * MapRowStep + (DrawableArea.X - MapArea.X + X1) * MapColStep;
				if (expandoutput)
				{
					// write to output buffer - just limit between 0 and 255
					for (int x = X1; x < X2 * samples; x++)
					{
						int offset = firstv[y] * outputwidth + x;
						float sum = 0f;
						for (int n = j; n < k; n++)
						{
							sum += f1y[n] * temp[offset];
							offset += outputwidth;
						}

						if (sum < 0)
							sum = 0;
						else if (sum > 255)
							sum = 255;
						// A greyscale value is copied into all three colour bytes.
						dcDest[offset2] = dcDest[offset2 + 1] = dcDest[offset2 + 2] = (byte) sum;
						offset2 += MapColStep;

						// done
					}
				}
				else if (MapColStep > samples)
				{
					for (int x = X1; x < X2 * samples; x++)
					{
						int offset = firstv[y] * outputwidth + x;
						float sum = 0f;
						for (int n = j; n < k; n++)
						{
							sum += f1y[n] * temp[offset];
							offset += outputwidth;
						}

						if (sum < 0)
							sum = 0;
						else if (sum > 255)
							sum = 255;

						dcDest[offset2++] = (byte) sum;

						// After each pixel's samples a 255 byte fills the extra channel when the
						// destination step is wider than the sample count.
						if (x % samples == samples - 1)
							dcDest[offset2++] = 255;

						// done
					}
				}
				else
				{
					// write to output buffer - just limit between 0 and 255
					for (int x = X1; x < X2 * samples; x++)
					{
						int offset = firstv[y] * outputwidth + x;
						float sum = 0f;
						for (int n = j; n < k; n++)
						{
							sum += f1y[n] * temp[offset];
							offset += outputwidth;
						}

						if (sum < 0)
							sum = 0;
						else if (sum > 255)
							sum = 255;
						dcDest[offset2++] = (byte) sum;

						// done
					}
				}
			}
		}
	}

	private static void HorizontalSmoothing(DrawType OutputType, int xn, byte[] buffer, int forder, int samples, int MapWidth, float[] temp, int X1, int X2, int ty1, int ty2, float[] f1x, int[] firsth)
	{
		for (int y = ty1; y < ty2; y++)
		{
			if (OutputType == DrawType.MONO16)
			{
				int x1 = y * MapWidth;
				int offset1 = y * xn + X1;
				int n2 = X1 * forder;

				for (int x = X1; x < X2; x++)
				{
					int offset2 = x1 + firsth[x] * 2;

					float sum = 0f;
					for (int n = 0; n < forder; n++)
						sum += f1x[n2++] * (buffer[offset2++] + (buffer[offset2++] << 8));
					temp[offset1++] = sum;
				}
			}
			else
			{
				int x1 = y * MapWidth;
				int offset1 = (y * xn + X1) * samples;

				// do loops for each input type, with inner loops unrolled
				if (samples == 1)
				{
					int n2 = X1 * forder;
					for (int x = X1; x < X2; x++)
					{
						int offset2 = x1 + firsth[x];

						float sum = 0f;
						for (int n = 0; n < forder; n++)
							sum += f1x[n2++] * buffer[offset2++];

						temp[offset1++] = sum;
					}
				}
				else
				{
					for (int x = X1; x < X2; x++)
						for (int i3 = 0; i3 < samples; i3++)
						{
							int offset2 = x1 + firsth[x] * samples + i3;

							float sum = 0f;
							int n2 = x * forder;
							for (int n = 0; n < forder; n++)
							{
								sum += f1x[n2++] * buffer[offset2];
								offset2 += samples;
							}

							temp[offset1++] = sum;
						}
				}
			}
		}
	}

	private FilterMode UsedMagMinMode(float zv, float zh)
	{
		bool mag = zv > 1 || zh > 1;
		FilterMode mode = mag ? MagnificationMode : MinificationMode;
		// BestQuality resolves to replicate when magnifying and to moving average when reducing.
		if (mode == FilterMode.BestQuality)
			mode = mag ? FilterMode.Replicate : FilterMode.MovingAverage;

		return mode;
	}

	private void RenderAverage(RenderUsage use, Rectangle MapArea, DrawType OutputType, ushort[] data, int OutputBits, int[] frames, bool useMask, Matrix m, bool Synchronous)
    {
	    if (frames == null || frames.Length == 0)
		    return;
	    
	    if (frames.Length == 1)
	    {
		    Render(null, data, MapArea, OutputType, m, MapArea, MapArea.Width * 2, 2, OutputBits,
			    null, true, use, frames[0], false, false, Synchronous);
		    return;
	    }

	    // Sums are held as int so that adding 16-bit frames does not overflow ushort; data is
	    // reused for every frame.
	    int samps = MapArea.Width * MapArea.Height;
	    int[] sum = Utils.NewInt(samps);

	    foreach (int f in frames)
	    {
		    Render(null, data, MapArea, OutputType, m, MapArea, MapArea.Width * 2, 2, OutputBits, null, true, use, f, false, false, Synchronous);

			for (int i = 0; i < samps; i++)
				sum[i] += data[i];
		}

	    int count = frames.Length;
	    for (int i = 0; i < samps; i++)
		    data[i] = (ushort) (sum[i] / count);
    }
}
}
