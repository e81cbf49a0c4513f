using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;

using WelroVo.Enums;
using WelroVo.Validation;
using WelroVo.UIDs;


namespace WelroVo
{
	/// <summary>
	/// Provides a C# class that represents a DICOM data set.
	/// </summary>
	/// <remarks>
	/// <para>
	/// A DICOM Data Set is a collection of DICOM attributes. When reading from a file the data set is the whole DICOM file.
	/// </para>
	/// </remarks>
	public partial class DicomDataSet : IEnumerable<DicomAttribute>
	{
		private uint GetPosition(DicomDataSetCollection parent, DicomDataSet o)
		{
			return (uint)parent.DataSetIds[o];
		}

		/// <summary>
		/// Writes each child's position into the preceding link. The first link is the passed
		/// attribute, and later links are each sibling's next-record offset. Recurses into lower
		/// levels, and throws if a child has no entry in the offset table.
		/// </summary>
		private void CollectSequenceOffsets(DicomDataSet parent, DicomDataSetCollection collection, DicomAttribute offset, int level)
		{
			if (parent.LowerLevelItems != null)
			{

				foreach (DicomDataSet o in parent.LowerLevelItems)
				{
					if (collection.DataSetIds.ContainsKey(o))
					{
						offset.SetUInt32Value(GetPosition(collection, o));
						// (0004,1420) Offset of Referenced Lower-Level Directory Entity
						CollectSequenceOffsets(o, collection, o.GetAttributeByKeyword(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity), level + 1);
						// (0004,1400) Offset of the Next Directory Record
						offset = o.GetAttributeByKeyword(Keyword.OffsetOfTheNextDirectoryRecord);
					}
					else
						throw new DicomException((DicomErrorSource)null, 55);
				}
			}

			// Ends each chain with 0, which is also the lower-level offset of a record with no
			// children.
			offset.SetUInt32Value(0);
		}


		internal void PrepareDirectory(string tsUid, DicomDataSet full)
		{
			uint lastOffset = 0;

			// clean up any pre-existing junk
			Remove(Keyword.DirectoryRecordSequence);
			Remove(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
			Remove(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);


			// Placeholders are present during the flatten and length pass. Their values are
			// replaced afterwards.
			Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
			Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, 0);
			// first build the offset table
			DicomDataSetCollection offsets = new DicomDataSetCollection();
			AddSequence(Keyword.DirectoryRecordSequence, offsets);

			if (LowerLevelItems == null)
				LowerLevelItems = new DicomDataSetCollection();

			FlattenRecords(LowerLevelItems, offsets);
			// A measuring pass with the same syntax and meta as the real write records each
			// record's position.
			new UncompressedPixelData().StoreMessage(ProcessPhase.Finished, this, true, tsUid, null, full);
			Remove(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);
			Remove(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity);

			// With no root records, the last offset stays 0.
			if (LowerLevelItems.Count > 0)
			{
				DicomDataSet o = LowerLevelItems[LowerLevelItems.Count - 1];
				lastOffset = GetPosition(offsets, o);
			}
			else
			{
				lastOffset = 0;
			}

			Add(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0);
			Add(Keyword.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, lastOffset);
			// Starts the chain at the first-offset attribute, so its 0 is replaced by the first
			// root record's position.
			CollectSequenceOffsets(this, offsets, GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity), 0);
		}

		/// <summary>
		/// Gets a <see cref="DicomDataSetCollection"/> containing a collection of nested <see cref="DicomDataSet"/> instances.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Use this so you can always assume that this is non-null
		/// </para>
		/// <para>
		/// Will create one if it doesn't already exist
		/// </para>
		/// </remarks>
		public DicomDataSetCollection Children
		{
			get
			{
				if (LowerLevelItems == null)
					LowerLevelItems = new DicomDataSetCollection();
				return LowerLevelItems;
			}
		}

		/// <summary>
		/// Deprecated. Use <see cref="OriginalTS"/> instead since ReceivedSyntax is a confusing name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Obsolete("Use OriginalTS Instead, Since ReceivedSyntax is a Confusing Name")]
		public string ReceivedSyntax => OriginalTS;

		/// <summary>
		/// Gets the <see cref="DicomDataSet"/> containing Command attributes.
		/// </summary>
		/// <remarks>
		/// A data set read from a dicom file will not have a Command dataset.
		/// </remarks>
		public DicomDataSet Command => sourceDataSet;

		/// <summary>
		/// Gets the identifier <see cref="DicomDataSet"/>.
		/// </summary>
		public DicomDataSet Identifer => parentDataSet;

		internal bool IsDirectoryRoot(ProcessPhase last)
		{
			switch (last)
			{
				case ProcessPhase.Unset:
					// Without a Command set, an unset phase never counts as a directory root.
					if (Command == null)
						break;
					return Command[Keyword.MediaStorageSOPClassUID].String == SOPClasses.MediaStorageDirectory;
				default:
					return Children.Count > 0;
			}
			return false;
		}

		internal void AddSourceImageSequence()
		{

			DicomDataSet i = new DicomDataSet(ValidationOptions.None);
			// The new item references this data set's own SOP class and instance.
			i.SetString(Keyword.ReferencedSOPClassUID, GetAttributeByKeyword(Keyword.SOPClassUID).String);
			i.SetString(Keyword.ReferencedSOPInstanceUID, GetAttributeByKeyword(Keyword.SOPInstanceUID).String);

			DicomDataSetCollection c = new DicomDataSetCollection();
			c.Add(i);

			DicomAttribute a = new DicomAttribute(Keyword.SourceImageSequence, c, this);
			Add(a);
			Remove(Keyword.MaskSubtractionSequence);
		}

		/// <summary>
		/// Find the VOILUTFunction, defaulting to Linear.
		/// </summary>
		internal VoiLUTFunction VoiLUTFunction
		{
			get
			{
				// Matches case-insensitively. A missing attribute or any other value gives Linear.
				return this[Keyword.VOILUTFunction].ExistsWithValue && this[Keyword.VOILUTFunction].Value.ToString().ToUpper() == "SIGMOID" ?
					VoiLUTFunction.Sigmoid : VoiLUTFunction.Linear;
			}
		}

		internal long ActualFrameCount => Pixels.GetFrameSize(this);

		internal bool DelayedPixelData
		{
			get => readAhead;
			set => readAhead = value;
		}

		/// <summary>
		/// Rebuilds the VOI LUT sequence with 2^percentCenter entries per table. If the sequence is
		/// absent or not a collection, nothing is changed.
		/// </summary>
		private void BuildVoiLutSequence(int percentCenter, float windowWidth, float windowCenter)
		{
			DicomDataSetCollection luts = this[Keyword.VOILUTSequence].Value as DicomDataSetCollection;
			if (luts == null)
				return;

			DicomDataSetCollection collection = new DicomDataSetCollection();

			int windowSize = 1 << percentCenter;

			foreach (DicomDataSet lut in luts)
			{
				// The first null item, or the first item without both descriptor and data, stops
				// the loop. Later items are not copied into the new sequence.
				if (lut == null)
					break;

				DicomDataSet newLUT = lut.Clone(true) as DicomDataSet;

				DicomAttribute desc = lut[Keyword.LUTDescriptor];
				DicomAttribute data = lut[Keyword.LUTData];
				if (desc.Exists && data.Exists)
				{
					//we have a lutdescriptor
					ushort[] descriptors = (ushort[])desc.Value;
					ushort[] uDesc = DicomMediaUtilities.CreateUInt16Array(3);
					ushort[] uData = DicomMediaUtilities.CreateUInt16Array(windowSize);
					ushort[] arrData = (ushort[])data.Value;
					ushort firstMapped = descriptors[1];

					// For percentCenter 16, 1 << 16 is 65536, which becomes 0 when cast to ushort.
					uDesc[0] = ((ushort)windowSize);
					uDesc[2] = descriptors[2];

					//change the lutdata.
					for (int mappedEntry = 0; mappedEntry < windowSize; mappedEntry++)
					{
						// Maps each output entry back into the source table, then clamps to its
						// ends. With center 2048, width 2 and first mapped 0, entry 2052 gives (4
						// / 2 + 0.5) truncated to 2.
						int index = (int)((mappedEntry - windowCenter) / (windowWidth) + 0.5) - firstMapped;

						if (index < 0) index = 0;

						if (index >= arrData.Length) index = arrData.Length - 1;

						uData[mappedEntry] = arrData[index];
					}

					//we have to remap the LUTData attribute


					newLUT.Add(Keyword.LUTDescriptor, uDesc);
					newLUT.Add(Keyword.LUTData, uData);

					collection.Add(newLUT);
				}
				else
					break;


			}

			Add(Keyword.VOILUTSequence, collection);
		}
	}
}
