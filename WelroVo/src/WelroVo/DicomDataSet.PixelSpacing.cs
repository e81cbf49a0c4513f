using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
	{
		/// <summary>Returns true if this dataset is a presentation state for the specified dataset.</summary>
		public Boolean IsPresentationStateFor (DicomDataSet dicomDataSet) => IsPresentationStateFor(dicomDataSet,1);
		/// <summary>Returns true if this dataset is a presentation state for the specified dataset where the specified dataSet contains the specified frame.</summary>
		public Boolean IsPresentationStateFor (DicomDataSet dicomDataSet, Int32 Frame)
		{
			// Only SOP classes under this prefix are treated as presentation states; any other
			// record returns false without rendering.
			if (!SOPClass.StartsWith("1.2.840.10008.5.1.4.1.1.11."))
				return false;
			// The renderer is built on the image, and this record's referenced series are searched
			// for the image and frame.
			using (var renderer = new ImageRenderer(dicomDataSet))
				return renderer.FindNestedItem(this.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence), Frame, false) != null;
		}
		/// <summary>Returns the physical units of the pixel spacing attribute as a string (normally "mm"),  and the Width and 
		/// Height of a pixel in those units.</summary> 
		/// <param name="PixelWidth">Width of a pixel in the returned units.</param> 
		/// <param name="PixelHeight">Height of a pixel in the returned units.</param> 
		/// <param name="Units">Units of the pixel spacing as a string</param> 
		/// <param name="MarkupRectangle">Area which an ultrasound region must contain to be used</param> 
		/// <param name="Frame">Frame used to look up per-frame pixel measures</param> 
		/// <returns>True if pixel spacing found, else false (sets Units to "Pixels" and returns width and height of 1 in this case.</returns> 
		internal Boolean ResolvePixelSpacing (out Single PixelWidth, out Single PixelHeight, out String Units, RectangleF MarkupRectangle, Int32 Frame)
		{
			// Cleared first so every path assigns the outputs, including the region loop that may
			// return early.
			PixelWidth = PixelHeight = 0f; Units = "";
			var regions = this.GetAttributeByKeyword(Keyword.SequenceOfUltrasoundRegions);
			if (regions.ExistsWithValue)
			{
				foreach (DicomDataSet region in regions.MaterializeSequence())
				{
					var regionRectangle = Rectangle.FromLTRB(region.GetAttributeByKeyword(Keyword.RegionLocationMinX0).GetFirstInt32(),
								region.GetAttributeByKeyword(Keyword.RegionLocationMinY0).GetFirstInt32(),
								region.GetAttributeByKeyword(Keyword.RegionLocationMaxX1).GetFirstInt32(),
								region.GetAttributeByKeyword(Keyword.RegionLocationMaxY1).GetFirstInt32());
					regionRectangle = Utils.NormalizeRect(regionRectangle);
					// A region is used only if it fully contains the normalized markup, so a
					// measurement spanning two regions gets no region calibration.
					if (!regionRectangle.Contains(Rectangle.Truncate(Utils.NormalizeRect(MarkupRectangle))))
						continue;

					UInt16 unitsX = region[Keyword.PhysicalUnitsXDirection].GetFirstUInt16();
					UInt16 unitsY = region[Keyword.PhysicalUnitsYDirection].GetFirstUInt16();
					// For a markup with both width and height the two axes must share a unit, or
					// an area or length mixing them is meaningless, so the region is skipped. A
					// line along one axis needs only that axis' unit.
					if (unitsX != unitsY && MarkupRectangle.Width != 0f && MarkupRectangle.Height != 0f)
						continue;

					// A markup of zero width is taken as a vertical measurement, so the Y units
					// are used; otherwise the X units apply.
					UInt16 unitIndex = MarkupRectangle.Width != 0f ? unitsX : unitsY;
					if (unitIndex < 1 || unitIndex > 12)
						continue;

					// Both tables are indexed by the unit code 1 to 12; index 0 is never used.
					// Only code 3 is scaled by 10, so a delta of 0.05 with code 3 gives 0.5
					// reported as "mm".
					var factors = new Single[13] {1,1,1,10,1,1,1,1,1,1,1,1,1};
					var unitNames = new String[13] {"error","Percent","dB","mm","seconds","hertz(seconds-1)","dB/seconds","cm/sec","cm2","cm2/sec","cm3","cm3/sec","degrees"};
					// Deltas can be negative when the axis runs the other way, so the absolute
					// value is taken.
					PixelWidth = (Single)Math.Abs(region.GetAttributeByKeyword(Keyword.PhysicalDeltaX).GetFirstDouble() * factors[unitIndex]);
					PixelHeight = (Single)Math.Abs(region.GetAttributeByKeyword(Keyword.PhysicalDeltaY).GetFirstDouble() * factors[unitIndex]);
					// A region with no usable delta on either axis falls through to the next
					// region and then to the spacing attributes.
					if (PixelWidth == 0f && PixelHeight == 0f)
						continue;

					Units = unitNames[unitIndex];
					return true;
				}
			}

			var pixelSpacing = this.GetAttributeByKeyword(Keyword.PixelSpacing);
			var imagerSpacing = this.GetAttributeByKeyword(Keyword.ImagerPixelSpacing);
			var planeSpacing = this.GetAttributeByKeyword(Keyword.ImagePlanePixelSpacing);
			var calibrationType = this.GetAttributeByKeyword(Keyword.PixelSpacingCalibrationType);
			var measuresSpacing = FindAttribute(Keyword.PixelMeasuresSequence, Keyword.PixelSpacing, Frame);
			var isProjectionRadiograph = false;
			if (calibrationType.ExistsWithValue)
				isProjectionRadiograph = (this.GetAttributeByKeyword(Keyword.SOPClassUID).ToString() + ".").StartsWith("1.2.840.10008.5.1.4.1.1.1.", StringComparison.Ordinal);

			// Pixel Spacing is skipped only for a projection radiograph that has a calibration
			// type and whose imager spacing both lacks a value and is non-empty; otherwise it wins
			// over the other spacing attributes.
			if (pixelSpacing.ExistsWithValue && pixelSpacing.ToString() != "" &&
				(!isProjectionRadiograph || imagerSpacing.ExistsWithValue || imagerSpacing.ToString() == ""))
			{
				// Value part 1 of the spacing is the row spacing (vertical), part 2 the column
				// spacing (horizontal); an empty part reads as 0 and is handled after the chain.
				PixelHeight = String.IsNullOrEmpty(pixelSpacing.GetValuePart(1)) ? 0 : DicomMediaUtilities.ParseSingle(pixelSpacing.GetValuePart(1));
				PixelWidth = String.IsNullOrEmpty(pixelSpacing.GetValuePart(2)) ? 0 : DicomMediaUtilities.ParseSingle(pixelSpacing.GetValuePart(2));
				Units = "mm";
			}
			else if (imagerSpacing.ExistsWithValue && imagerSpacing.ToString() != "")
			{
				PixelHeight = String.IsNullOrEmpty(imagerSpacing.GetValuePart(1)) ? 0 : DicomMediaUtilities.ParseSingle(imagerSpacing.GetValuePart(1));
				PixelWidth = String.IsNullOrEmpty(imagerSpacing.GetValuePart(2)) ? 0 : DicomMediaUtilities.ParseSingle(imagerSpacing.GetValuePart(2));
				Units = "mm at Imager";
			}
			else if (planeSpacing.ExistsWithValue && planeSpacing.ToString() != "")
			{
				PixelHeight = String.IsNullOrEmpty(planeSpacing.GetValuePart(1)) ? 0 : DicomMediaUtilities.ParseSingle(planeSpacing.GetValuePart(1));
				PixelWidth = String.IsNullOrEmpty(planeSpacing.GetValuePart(2)) ? 0 : DicomMediaUtilities.ParseSingle(planeSpacing.GetValuePart(2));
				Units = "mm at Imaging Plane";
			}
			else if (measuresSpacing.ExistsWithValue && measuresSpacing.ToString() != "")
			{
				PixelHeight = String.IsNullOrEmpty(measuresSpacing.GetValuePart(1)) ? 0 : DicomMediaUtilities.ParseSingle(measuresSpacing.GetValuePart(1));
				PixelWidth = String.IsNullOrEmpty(measuresSpacing.GetValuePart(2)) ? 0 : DicomMediaUtilities.ParseSingle(measuresSpacing.GetValuePart(2));
				Units = "mm";
			}
			else
			{
				PixelWidth = PixelHeight = 1f; Units = "Pixels";
				return false;
			}

			// A missing row spacing makes the result unusable, so it reverts to 1 by 1 pixel
			// units; a missing column spacing alone is taken as square pixels.
			if (PixelHeight == 0f)
			{
				PixelWidth = PixelHeight = 1f; Units = "Pixels";
				return false;
			}
			if (PixelWidth == 0f)
				PixelWidth = PixelHeight;
			return true;
		}
		/// <summary>
		/// Moves pixel spacing, image position and image orientation into the functional groups of the specified frame, 
		/// and reduces the per frame functional groups sequence to the item for that frame.
		/// </summary>
		internal void NormalizeFrameGroups (Int32 Frame)
		{
			DicomDataSet pixelMeasures = FunctionalGroupDataSet(Keyword.PixelMeasuresSequence, Frame);
			if (pixelMeasures != null && this[Keyword.PixelSpacing].ExistsWithValue)
			{
				// Each attribute is moved, not copied, so its value lives only in the frame's
				// functional group once a group is found; without a group the top-level attribute
				// stays.
				pixelMeasures.Add(Keyword.PixelSpacing, this[Keyword.PixelSpacing].Value);
				Remove(Keyword.PixelSpacing);
			}

			DicomDataSet planePosition = FunctionalGroupDataSet(Keyword.PlanePositionSequence, Frame);
			if (planePosition != null && this[Keyword.ImagePositionPatient].ExistsWithValue)
			{
				planePosition.Add(Keyword.ImagePositionPatient, this[Keyword.ImagePositionPatient].Value);
				Remove(Keyword.ImagePositionPatient);
			}

			DicomDataSet planeOrientation = FunctionalGroupDataSet(Keyword.PlaneOrientationSequence, Frame);
			if (planeOrientation != null && this[Keyword.ImageOrientationPatient].ExistsWithValue)
			{
				planeOrientation.Add(Keyword.ImageOrientationPatient, this[Keyword.ImageOrientationPatient].Value);
				Remove(Keyword.ImageOrientationPatient);
			}

			if (!this[Keyword.PerFrameFunctionalGroupsSequence].ExistsWithValue)
				return;

			var frameGroups = this[Keyword.PerFrameFunctionalGroupsSequence].Value as DicomDataSetCollection;
			// Frame is 1-based; a frame beyond the sequence leaves it unchanged.
			if (frameGroups.Count < Frame)
				return;

			// The sequence is replaced by one holding only the item of the requested frame, so
			// that frame's item becomes item 1.
			var dataSetCollection = new DicomDataSetCollection { frameGroups[Frame - 1] };
			Object value = dataSetCollection;
			Add(Keyword.PerFrameFunctionalGroupsSequence, value);
		}
		/// <summary>
		/// Adds a UID and some other directory record generic items for images, including a low resolution icon image. 
		/// </summary>
		/// <param name="dataSet">The dataset to be used to add directory records</param>
		/// <param name="Path">File path to the file being added</param>
		/// <param name="TransferSyntax">The transfer syntax for the added entry</param>
		/// <param name="IconSize">Size of the icon (if this is zero, no icon is added)</param>
		/// <returns>DicomDataSetCollection containing the new record</returns>
		public DicomDataSetCollection AddToDirectory (DicomDataSet dataSet, String Path, String TransferSyntax, Int16 IconSize) => 
			AddToDirectory(dataSet,Path,TransferSyntax,IconSize,QueryLevel.IMAGE);
		/// <summary>
		/// Adds a UID and some other directory record generic items for a particular level (e.g. QueryLevel.SERIES), including a low resolution icon image. 
		/// </summary>
		/// <param name="dataSet">The dataset to be used to add directory records</param>
		/// <param name="Path">File path to the file being added</param>
		/// <param name="TransferSyntax">The transfer syntax for the added entry</param>
		/// <param name="IconSize">Size of the icon (if this is zero, no icon is added)</param>
		/// <param name="Level">The level to add the record for (e.g. PATIENT, STUDY, SERIES).</param>
		/// <returns>DicomDataSetCollection containing the new record</returns>
		public DicomDataSetCollection AddToDirectory (DicomDataSet dataSet, String Path, String TransferSyntax, Int16 IconSize, QueryLevel Level)
		{
			DicomDataSetCollection dicomDataSetCollection = AddToDirectory(dataSet,Path,TransferSyntax);

			if ((IconSize > 0) && (dataSet.Pixels != null))
			{
				using (var renderer = new ImageRenderer(dataSet))
				{
					// The zoom fits the image into a square of IconSize by IconSize.
					Single zoom = DicomGlobal.Zoom(renderer.CalculateMatrix(new SizeF((Single)IconSize, (Single)IconSize)));
					Int32 samples = 1;
					// Colour icons are produced only when the registry setting is positive and the
					// image is monochrome; otherwise a single sample is rendered.
					if ((DicomGlobal.GetRegWord("AllowColourIcons", 0) > 0) && dataSet.IsMonochromeImage())
						samples = 3;
					var icon = renderer.RenderWithDefaults(8, samples, false, zoom, default(Rectangle), true);
					var dataSetCollection = new DicomDataSetCollection { icon.DataSet };
					Object b = dataSetCollection;
					// The returned collection holds one record per level, with PATIENT as the
					// first, so the level value minus 1 selects the record that gets the icon.
					dicomDataSetCollection[(Int32)Level - 1].Add(Keyword.IconImageSequence, b);
				}
			}

			return dicomDataSetCollection;
		}
	}
}
