/*
 * Exposes the image's identifiers through its data set, and keeps the current frame and the
 * overlay visibility and colour arrays. It also decides whether an item that references images
 * applies to this image and frame. MatchingItem uses IsMatch to pick the first item of a sequence
 * that applies. AddOverlay2 finds one overlay group's bits, either as separate data or in the
 * frame's pixel words, and passes them to AddOverlay.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
	internal partial class DicomImage : IDisposable
	{
		public string SOPClass
		{
			get
			{
				return DataSet.SOPClass;
			}
			set
			{
				DataSet.SOPClass = value;
			}
		}

		public string SeriesUID
		{
			get
			{
				return DataSet.SeriesUID;
			}
			set
			{
				DataSet.SeriesUID = value;
			}
		}

		public string StudyDescription
		{
			get
			{
				return DataSet.StudyDescription;
			}
			set
			{
				DataSet.StudyDescription = value;
			}
		}

		public string SeriesDescription
		{
			get
			{
				return DataSet.SeriesDescription;
			}
			set
			{
				DataSet.SeriesDescription = value;
			}
		}

		public string InstanceUID
		{
			get
			{
				return DataSet.InstanceUID;
			}
			set
			{
				DataSet.InstanceUID = value;
			}
		}

		/// <summary>
		/// An item with no ReferencedImageSequence, or with no sequence, matches every image.
		/// Otherwise an entry must carry this image's instance UID. It then matches if it lists no
		/// frame numbers or AllFrames is set, or else if one listed frame equals Frame. For
		/// example, listed frames 2 and 5 match Frame 5 but not Frame 3.
		/// </summary>
		internal bool IsMatch(DicomDataSet ps, int Frame, bool AllFrames)
		{
			DicomAttribute dicomAttribute = ps.Element(Keyword.ReferencedImageSequence);
			if (!dicomAttribute.Exists)
			{
				return true;
			}
			if (dicomAttribute.sequence == null)
			{
				return true;
			}
			string instanceUID = InstanceUID;
			foreach (DicomDataSet current in dicomAttribute.SequenceCollection())
			{
				if (!(current.Element(Keyword.ReferencedSOPInstanceUID).String == instanceUID))
				{
					continue;
				}
				DicomAttribute dicomAttribute2 = current.Element(Keyword.ReferencedFrameNumber);
				if (!dicomAttribute2.ExistsWithValue || AllFrames)
				{
					return true;
				}
				// Components are read by index 1 through StringCount inclusive.
				for (int num = 1; num <= dicomAttribute2.StringCount(); num++)
				{
					if (dicomAttribute2.IntComponent(num) == Frame)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Uses the current Frame property as the frame to test.
		/// </summary>
		internal bool IsMatch(DicomDataSet ps, bool AllFrames)
		{
			return IsMatch(ps, Frame, AllFrames);
		}

		internal DicomDataSet MatchingItem(DicomAttribute seq, bool AllFrames)
		{
			return MatchingItem(seq, Frame, AllFrames);
		}

		internal DicomDataSet MatchingItem(DicomAttribute seq, int frame, bool AllFrames)
		{
			if (seq.Exists && seq.sequence != null)
			{
				using (IEnumerator<DicomDataSet> enumerator = seq.sequence.GetEnumerator())
				{
					DicomDataSet current;
					while (enumerator.MoveNext())
					{
						current = enumerator.Current;
						if (IsMatch(current, frame, AllFrames))
						{
							return current;
						}
					}
				}
			}
			// A missing sequence or no matching item yields DicomDataSet.Empty rather than null.
			return DicomDataSet.Empty;
		}

		public bool[] OverlayVisible
		{
			get
			{
				return qu;
			}
			private set
			{
				qu = value;
			}
		}

		public Color[] OverlayColour
		{
			get
			{
				return qv;
			}
			private set
			{
				qv = value;
			}
		}

		public int FrameCount
		{
			get
			{
				return DataSet.FrameCount;
			}
		}

		public int Frame
		{
			get
			{
				return qw;
			}
			set
			{
				qw = value;
			}
		}

		private void AddOverlay2(DrawType OutputType, byte[] dcDest, int adjustedOffset, Point[] rowlocation, Point[] collocation, int xn, int yn, int MapRowStep, int MapColStep, ushort group, DicomDataSet pmsg, DicomDataSet msg, int monoval, Color colourval, int scaling, int Frame)
		{
			DicomDataSet dicomDataSet = null;
			bool flag = false;
			int int2 = 0;
			byte[] array = null;
			ushort[] array2 = null;
			bool flag2 = false;
			DicomAttribute dicomAttribute = pmsg.Element(group, 12288);
			DicomAttribute dicomAttribute2 = msg.Element(group, 12288);
			// pmsg is checked first, so its element 12288 wins over the one in msg.
			if (dicomAttribute.ExistsWithValue)
			{
				flag2 = true;
				array = (dicomAttribute.RawData as byte[]);
				dicomDataSet = pmsg;
			}
			else if (dicomAttribute2.ExistsWithValue)
			{
				flag2 = true;
				array = (dicomAttribute2.RawData as byte[]);
				dicomDataSet = msg;
			}
			// The pixel-word form is used only when neither set has element 12288. Either pmsg
			// must be msg or pmsg must hold element 4097, and msg's element 258 must be at least
			// BitsStored. For example, with BitsStored 12, a value of 12 qualifies and 11 does
			// not. flag marks this form, and int2 keeps that element-258 value.
			if (!flag2 && ((object)msg == pmsg || pmsg.Element(group, 4097).ExistsWithValue) && msg.Element(group, 258).ExistsWithValue && msg.Element(group, 258).ToUshort() >= msg.BitsStored)
			{
				array2 = FrameAddressUshort1(Frame, null);
				flag2 = true;
				dicomDataSet = msg;
				flag = true;
				int2 = dicomDataSet.Element(group, 258).ToUshort();
			}
			// Rows and columns come from whichever data set supplied the overlay bits.
			if (flag2)
			{
				int rows = dicomDataSet.Element(group, 16).ToUshort();
				int columns = dicomDataSet.Element(group, 17).ToUshort();
				AddOverlay(OutputType, dcDest, adjustedOffset, rowlocation, collocation, xn, yn, MapRowStep, MapColStep, array, array2, monoval, colourval, flag, int2, columns, rows, group, pmsg);
			}
		}
	}
}
