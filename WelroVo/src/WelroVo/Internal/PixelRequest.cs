using System;
using System.Drawing;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo.Internal
{
	/// <summary>
	/// What a caller wants decoded from one frame: the area (as fractions of the image, FullArea
	/// is all of it), the zoom (1 = full resolution, 0.5 = every second pixel...) and whether the
	/// caller waits. Progressive decoders set Event when the request is met, or fill
	/// exceptionholder when it failed.
	/// </summary>
	public class PixelRequest
	{
		public static readonly RectangleF FullArea = new RectangleF(0, 0, 1, 1);

		public RectangleF Area;
		public float Zoom;
		public RequestType Synchronous;
		public int Frame;
		public int Components;
		internal readonly ManualResetEvent Event = new ManualResetEvent(false);
		internal Utils.ExceptionHolder exceptionholder;

		public PixelRequest(RectangleF area, float zoom, RequestType sync, int frame, int components)
		{
			Area = area;
			Zoom = zoom;
			Synchronous = sync;
			Frame = frame;
			Components = components;
		}

		/// <summary>
		/// The resolution level: 0 at full size, 1 at half size, 2 at a quarter...
		/// </summary>
		public int Level => Zoom >= 1 ? 0 : (int)Math.Round(Math.Log(1 / Zoom, 2));

		/// <summary>
		/// The size in pixels of the decoded result for this data set.
		/// </summary>
		/// <summary>
		/// Sets Area to the part of the image, as fractions of imageSize, that the matrix maps
		/// onto an output of outputSize.
		/// </summary>
		internal void SetArea(Size imageSize, Size outputSize, System.Drawing.Drawing2D.Matrix matrix)
		{
			Area = DicomMediaUtilities.NormalizeRect(MatrixExtensions.TransformRectangle(MatrixExtensions.Inverse(matrix), new Rectangle(Point.Empty, outputSize), true), imageSize);
		}

		internal Size GetOutputSize(DicomDataSet ds)
		{
			Size size = ds.Size;
			return new Size((int)Math.Ceiling(Area.Width * size.Width * Zoom - 0.001),
				(int)Math.Ceiling(Area.Height * size.Height * Zoom - 0.001));
		}

		/// <summary>
		/// True when a result for this request also serves the other one: the same frame, at least
		/// its zoom and all of its area.
		/// </summary>
		internal bool Covers(PixelRequest other)
		{
			return Frame == other.Frame && Zoom >= other.Zoom && Area.Contains(other.Area);
		}

		public override string ToString()
		{
			return "Frame " + Frame + " Zoom " + Zoom + " Area " + Area + " " + Synchronous;
		}
	}
}
