using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using WelroVo;
using WelroVo.Enums;

internal partial class ImageRenderer
{
	internal bool Evaluate()
	{
		return DataSet.IsMonochromeImage();
	}

	public void ReadFile(string filename, ReadBehaviours readBehaviours = null)
	{
		DataSet.Read(filename, readBehaviours);
	}

	public void ReadStream(Stream input, ReadBehaviours readBehaviours = null)
	{
		// Unlike the file and byte readers, this replaces the DataSet object instead of reading
		// into the existing one.
		DataSet = new DicomDataSet(input, readBehaviours);
	}

	public void ReadBytes(byte[] input, ReadBehaviours readBehaviours = null)
	{
		DataSet.Read(input, readBehaviours);
	}

	/// <summary>
	/// This method reads a Dicom image from a URL.
	/// </summary>
	/// <param name="url">The URL of the input</param>
	/// <exception cref="WebException">This method will throw WebExceptions</exception>
	public void LoadFromUrl(string url)
	{
		using (WebClient client = new WebClient())
		{
			// The whole response is held in memory before parsing; download failures surface as
			// WebException and the client is disposed either way.
			ReadBytes(client.DownloadData(url));
		}
	}

	/// <summary>
	/// Writes the image's dataset to the named file
	/// </summary>
	public void WriteElement(string filename, string specificCharacterSet, object value)
	{
		DataSet.Write(filename, specificCharacterSet, value);
	}

	/// <summary>
	/// Writes the image's dataset to the named file
	/// </summary>
	public void WriteBool(string filename, bool value)
	{
		DataSet.Write(filename, value);
	}

	/// <summary>
	/// Writes the image's dataset to the named file
	/// </summary>
	public void WriteString(string filename, string value)
	{
		DataSet.Write(filename, value);
	}

	/// <summary>
	/// Writes the image's dataset to the named file
	/// </summary>
	public void WriteValue(string filename)
	{
		DataSet.Write(filename);
	}

	/// <summary>
	/// Writes the image's dataset to a stream
	/// </summary>
	public void WriteElementToStream(Stream stream, string specificCharacterSet, object value)
	{
		DataSet.Write(stream, specificCharacterSet, value);
	}

	/// <summary>
	/// Writes the image's dataset to a stream
	/// </summary>
	public void WriteBoolToStream(Stream stream, bool value)
	{
		DataSet.Write(stream, value);
	}

	/// <summary>
	/// Writes the image's dataset to a stream
	/// </summary>
	public void WriteStringToStream(Stream stream, string value)
	{
		DataSet.Write(stream, value);
	}

	/// <summary>
	/// Writes the image's dataset to a stream
	/// </summary>
	public void WriteToStream(Stream stream)
	{
		DataSet.Write(stream);
	}

	/// <summary>
	/// Writes the image's dataset to a buffer
	/// </summary>
	/// <param name="imageBuffer">The output buffer</param>
	public void WriteElementToBytes(out byte[] imageBuffer, string specificCharacterSet, object value)
	{
		DataSet.Write(out imageBuffer, specificCharacterSet, value);
	}

	/// <summary>
	/// Writes the image's dataset to a buffer
	/// </summary>
	/// <param name="imageBuffer">The output buffer</param>
	public void WriteBoolToBytes(out byte[] imageBuffer, bool value)
	{
		DataSet.Write(out imageBuffer, value);
	}

	/// <summary>
	/// Writes the image's dataset to a buffer
	/// </summary>
	/// <param name="imageBuffer">The output buffer</param>
	public void WriteStringToBytes(out byte[] imageBuffer, string value)
	{
		DataSet.Write(out imageBuffer, value);
	}

	/// <summary>
	/// Writes the image's dataset to a buffer
	/// </summary>
	/// <param name="imageBuffer">The output buffer</param>
	public void WriteAllToBytes(out byte[] imageBuffer)
	{
		DataSet.Write(out imageBuffer);
	}

	private StretchModes GetStretchMode(DicomDataSet presentationStateDataSet)
	{
		// With no presentation state the renderer's own stretch setting applies.
		if (presentationStateDataSet == null)
		{
			return GetStretchMode();
		}
		else if (HasFeature(PresentationStateFeatures.DisplayArea))
		{
			DicomDataSet displayedArea;
			displayedArea = FindSequenceItem(presentationStateDataSet[Keyword.DisplayedAreaSelectionSequence], true);
			// Only "SCALE TO FIT" selects centred stretching; every other size mode yields
			// NoStretch.
			if (displayedArea[Keyword.PresentationSizeMode].ToString() == "SCALE TO FIT")
				return StretchModes.StretchCentred;
			return StretchModes.NoStretch;
		}
		else
		{
			return GetStretchMode();
		}
	}

	private float GetMagnificationRatio(DicomDataSet presentationStateDataSet)
	{
		if (presentationStateDataSet == null)
		{
			return GetZoom();
		}
		else if (HasFeature(PresentationStateFeatures.DisplayArea))
		{
			DicomDataSet displayedArea;
			displayedArea = FindSequenceItem(presentationStateDataSet[Keyword.DisplayedAreaSelectionSequence], true);
			// Without a displayed-area item or a magnification ratio value, this falls back to the
			// current zoom below.
			if (displayedArea != null)
			{
				DicomAttribute ratio = displayedArea[Keyword.PresentationPixelMagnificationRatio];
				if (ratio.ExistsWithValue)
					return ratio.GetFirstSingle();
			}
		}
		return GetZoom();
	}

	internal static bool IsSupported
	{
		get
		{
			return false;
		}
	}

	internal List<string> SplitOrientationTokens(string value)
	{
		List<string> chars = new List<string>();
		if (DataSet[Keyword.AnatomicalOrientationType].ExistsWithValue && DataSet[Keyword.AnatomicalOrientationType].String == "QUADRUPED")
		{
			bool substituted = true;
			// Repeats until the string is used up or a whole pass over CodeNames matches nothing,
			// so any unrecognised remainder is dropped.
			while (value != "" & substituted)
			{
				substituted = false;
				foreach (string orient in CodeNames)
				{
					// value shrinks inside the loop, so several code names can be consumed in one
					// pass, and the order of CodeNames decides which prefix wins.
					if (value.StartsWith(orient))
					{
						// Single-letter codes are stored doubled; longer codes are kept as they
						// are.
						chars.Add(orient.Length == 1 ? orient + orient : orient);
						value = value.Substring(orient.Length, value.Length - orient.Length);
						substituted = true;
					}
				}
			}
		}
		else
		{
			// For non-quadruped data each character becomes its own token; an empty value gives an
			// empty list.
			foreach (char orient in value)
				chars.Add(new string(orient, 1));
		}
		return chars;
	}

	/// <summary>
	/// Returns the height and width of the image in millimeters
	/// </summary>
	public SizeF GetDisplaySize2()
	{
		// Passing Rectangle.Empty sizes the image without a zoomed or panned viewport.
		return ComputeSizeInRect(Rectangle.Empty);
	}

	/// <summary>
	/// Retrieves the height and width (millimeters) of the image when it has been zoomed or panned by a user
	/// </summary>
	/// <param name="zoomedImageViewport">The zoomed or panned image viewport</param>
	/// <returns>The height and width (millimeters) of the image when it has been zoomed or panned by a user</returns>
	public SizeF ComputeSizeInRect(Rectangle zoomedImageViewport)
	{
		float extentX;
		float extentY;
		string orientationString;
		// The orientation string is produced by the call but not used here.
		DataSet.ResolvePixelSpacing(out extentX, out extentY, out orientationString, zoomedImageViewport, CurrentFrame);
		return new SizeF(extentX, extentY);
	}

	internal int GetByteCount
	{
		get
		{
			return DataSet.Bytes;
		}
	}

	internal int GetPixelRepresentation
	{
		get
		{
			return DataSet.PixelRepresentation;
		}
	}

	public ImageRenderer RenderWithDefaults(int index, int frame, bool invert, float zoom, Rectangle viewport, bool doStretched)
	{
		// A LUT number of -1 is passed when no LUT is given.
		return RenderWithOrigin(index, frame, invert, zoom, viewport, doStretched, -1);
	}

	public ImageRenderer RenderWithOrigin(int index, int frame, bool invert, float zoom, Rectangle viewport, bool doStretched, int lutNum)
	{
		// The offset defaults to 1 for this overload.
		return RenderScaled(index, frame, invert, zoom, viewport, doStretched, lutNum, 1);
	}

	/// <summary>
	/// Renders the requested frame at the given zoom into the given viewport
	/// </summary>
	public ImageRenderer RenderScaled(int index, int frame, bool invert, float zoom, Rectangle viewport, bool doStretched, int lutNum, int offsetX)
	{
		// Inverting always takes the stretched path, whatever doStretched was passed as.
		doStretched |= invert;
		viewport = Utils.NormalizeRect(viewport);
		// A viewport with zero Right or Bottom (including Rectangle.Empty) is replaced by the size
		// of the default matrix for the chosen stretch flag.
		if (viewport.Right == 0 || viewport.Bottom == 0)
			viewport.Size = GetRenderedSize(GetDefaultMatrix(doStretched));
		// A zoom of 0 is treated as 1 so the target size below never collapses to nothing.
		if (zoom == 0)
			zoom = 1f;
		// The output is the viewport size times the zoom, truncated to whole pixels; e.g. 200x100
		// at zoom 1.5 gives 300x150, and 201x101 at 1.5 gives 301x151.
		Rectangle newViewport = new Rectangle(0, 0, (int)(viewport.Width * zoom), (int)(viewport.Height * zoom));
		// Stretch mode is fixed to NoStretch here because the zoom has already been applied to the
		// output size.
		Matrix transformation = ComputeTransform(newViewport.Size, doStretched, new StretchModes?(StretchModes.NoStretch), new float?(zoom), null, PointF.Empty, true);
		// Shifting by the negative viewport origin makes the viewport's top-left corner land at
		// (0,0) of the output.
		transformation.Translate(-viewport.Left, -viewport.Top);
		return RenderFrame(index, frame, invert, transformation, newViewport, lutNum, offsetX);
	}
}
