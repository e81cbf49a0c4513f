	using System;
	using System.Collections;
	using System.Collections.ObjectModel;
	using System.Text.RegularExpressions;
	using System.Collections.Generic;
	using WelroVo.Enums;

	namespace WelroVo {

	/// <summary>
	/// Represents a DICOM data set
	/// </summary>
	public partial class DicomDataSet: IEnumerable<DicomAttribute>, IDisposable {

    public void ImportPixelData(IEnumerable<byte[]> CompressedData, string TransferSyntax)
    {
            EncapsulatedFrameWriter DataSet = new EncapsulatedFrameWriter(TransferSyntax);

      // Each byte array becomes one encapsulated fragment, in order.
      foreach (byte[] Data in CompressedData)
      {
            DataSet.AddFragmentBytes(Data);
      }

      // Existing pixel data keeps its attribute and only swaps the frame source; the transfer
      // syntax is then set to match the imported fragments.
      if (GetAttributeByKeyword(Keyword.PixelData).Exists)
        GetAttributeByKeyword(Keyword.PixelData).pixels = DataSet;
      else
            Add(new DicomAttribute(this, DataSet));

      SetTransferSyntax(TransferSyntax);
    }

		/// <summary>
		/// Adds a byte array by reference, given the keyword. The VR is deduced from the data dictionary
		/// </summary>
		/// <param name="keyword">The keyword to be added.</param>
		/// <param name="Value">The value to be added.</param>
		public void AddByReference(Keyword keyword, byte[] Value) {

			AddByReference(keyword, "", Value);
		}

		/// <summary>
		/// Adds an array by reference, given the keyword
		/// </summary>
		/// <param name="keyword">The keyword to be added.</param>
		/// <param name="Value">The value to be added.</param>
		/// <param name="VR">The VR of the value to be added.</param>
		public void AddByReference(Keyword keyword, string VR, byte[] Value) {

			DicomAttribute attr = new DicomAttribute(keyword, Value, ResolveVRType(keyword, ref VR, Value), this);

			// An attribute that does not exist after construction throws error 1 rather than being
			// added.
			if (!attr.Exists)

				throw (new DicomException((DicomStreamBase)null, 1));

			Add(attr);
		}

		/// <summary>
		/// Adds a new attribute, given its group and element
		/// </summary>
		/// <param name="Group">The 16 bit group of the tag of the new attribute.</param>
		/// <param name="Element">The 16 bit element of the tag of the new attribute.</param>
		/// <param name="Value">The value to be added.</param>
		public void Add(int Group, int Element, Object Value) {

			Add(Group, Element, "", Value);
		}

		/// <summary>
		/// Adds a DICOM attribute to the data set.
		/// </summary>
		public void Add(DicomAttribute attribute) {

			// Takes the writer lock only when it is not already held, so callers inside a locked
			// section can add without deadlocking.
			if (!attributeLock.IsWriterLockHeld) {

				using (new WriterLockScope (this)) {

					// Removing first lets an attribute with the same tag replace the existing one
					// instead of failing on a duplicate key.
					attributes.Remove(attribute.GetTag());
					attributes.Add(attribute.GetTag(), attribute);
				}

			}

			else {

					attributes.Remove(attribute.GetTag());
					attributes.Add(attribute.GetTag(), attribute);
			}

			// A new frame count invalidates the cached value.
			if (attribute.KeywordCode == Keyword.NumberOfFrames)

				FrameCountCache = 0;
		}

		/// <summary>
		/// Adds a new attribute, given its keyword
		/// </summary>
		/// <param name="Keyword">The keyword of the new attribute.</param>
		/// <param name="Value">The value to be added.</param>
		public void Add(Keyword Keyword, Object Value) {

			Add(Keyword, "", Value);
		}

		/// <summary>
		/// Adds an array of attributes to the data set.
		/// </summary>
		/// <param name="attributes">An attribute collection to be added to the data set.</param>
		public void Add(IEnumerable<DicomAttribute> attributes) {

			using (IEnumerator<DicomAttribute> Enum = attributes.GetEnumerator())

      while(Enum.MoveNext())
      {
        DicomAttribute temp = Enum.Current;

        Add(temp);
			}
		}

		/// <summary>
		/// Adds a new attribute, given its keyword
		/// </summary>
		/// <param name="Keyword">The keyword of the new attribute.</param>
		/// <param name="Value">The value to be added.</param>
		public void Add(string Keyword, Object Value) {

			// Keyword lookup ignores case; an unknown name makes Enum.Parse throw.
			Add((WelroVo.Enums.Keyword)Enum.Parse(typeof(WelroVo.Enums.Keyword), Keyword, true), Value);
		}

		/// <summary>
		/// Adds a new attribute, given its keyword
		/// </summary>
		/// <param name="Keyword">The keyword of the new attribute.</param>
		/// <param name="Value">The value to be added.</param>
		/// <param name="VR">The VR of the value to be added.</param>
		public void Add (Keyword Keyword, string VR, Object Value) {

			Add((int)DicomMediaUtilities.GetGroup(Keyword), (int)DicomMediaUtilities.GetElement(Keyword), VR, Value);
		}

		/// <summary>
		/// Adds a new attribute, given its group, element, and VR.
		/// </summary>
		/// <param name="Group">The 16 bit group of the tag of the new attribute.</param>
		/// <param name="Element">The 16 bit element of the tag of the new attribute.</param>
		/// <param name="VR">The VR of the value to be added.</param>
		/// <param name="Value">The value to be added.</param>
		public void Add (int Group, int Element, string VR, Object Value) {

			DicomAttribute attr;

				attr = new DicomAttribute((ushort)Group, (ushort)Element, ResolveVRTypeByTag(Group, Element, ref VR, Value), Value, this);

				if (!attr.Exists)

					throw (new DicomException((DicomStreamBase)null, 1));

			Add(attr);
		}

		private static CVRType ResolveVRType (Keyword keyword, ref string vr, Object value) {

			return ResolveVRTypeByTag((int)DicomMediaUtilities.GetGroup(keyword), (int)DicomMediaUtilities.GetElement(keyword), ref vr, value);
		}

		private static CVRType ResolveVRTypeByTag (int group, int element, ref string vr, Object value) {

			// Odd group with element 0x00-0xFF is a private creator slot, so the VR is forced to
			// LO and only a single value is allowed; any other explicit VR throws 505, a
			// multi-element array throws 506.
			if ((group % 2 != 0) && (element <= 0xff)) {

				if (vr == "")

					vr = "LO";

				if (vr != "LO")

					throw (new DicomException(505));

				if ((value != null) && value.GetType().IsArray && (((Array)value).Length > 1))

					throw (new DicomException(506));
			}

			// With no VR given, the two-space code is returned, leaving the VR to be resolved from
			// the dictionary when the attribute is built.
			CVRType Result = (CVRType)(ushort)0x2020;

			if (vr != "")

				Result = (CVRType)vr;

			return Result;
		}

		/// <summary>
		/// Adds pixel information to the data set
		/// </summary>
		/// <param name="Data">The pixel data that is to be added</param>
		/// <param name="TransferSyntax">The transfer syntax of the pixel data</param>
		public void AddPixelData (Object Data, string TransferSyntax) {

            DicomAttribute attribute = new DicomAttribute(Keyword.PixelData, this)
            {
                pixels = FrameReader.CreateFromSource(Data, TransferSyntax, this, true)
            };
			Add(attribute);
		}

		/// <summary>
		/// Creates a deep or shallow copy of the data set
		/// </summary>
		/// <param name="Deep">If true a deep copy is created: otherwise a shallow copy is made.</param>
		public virtual object Clone (bool Deep) {

            // MemberwiseClone shares every field, so the attribute list is rebuilt below to keep
            // the copy from sharing it with the source.
            DicomDataSet dds = MemberwiseClone() as DicomDataSet;
            
            CopyAttributes(this, dds, Deep, true);

            return dds;
		}

		internal virtual object Clone (bool Deep, bool includePixels) {

            DicomDataSet dds = MemberwiseClone() as DicomDataSet;

            CopyAttributes(this, dds, Deep, includePixels);

            return dds;
        }

		/// <summary>
		/// Creates a shallow copy of the data set
		/// </summary>
		public virtual object Clone () {

			return Clone(false);
		}

				private static void CopyAttributes (DicomDataSet source, DicomDataSet target, bool deep, bool includePixels) {

					// A fresh list stops adds to the copy from appearing in the source.
					target.attributes = new SortedList<uint, DicomAttribute>();

					using (IEnumerator<DicomAttribute> Enum = source.attributes.Values.GetEnumerator())

					while (Enum.MoveNext()) {

						DicomAttribute attribute = Enum.Current;

						// Tag (7FE0,0010) is pixel data, skipped when pixels are excluded.
						if (attribute._Group == 0x7fe0 && includePixels == false && attribute._Element == 0x0010)

							continue;

						DicomAttribute ePixels;

						// Each attribute is cloned with the target as owner, then added through
						// Add so locking and frame-count caching still apply.
						ePixels = attribute.CloneAttribute(deep, target);
			target.Add(ePixels);
					}
				}

		/// <summary>
		/// Sets the planar configuration; it is removed for single-plane images.
		/// </summary>
		/// <param name="Value">The planar configuration value.</param>
		public void SetPlanarConfiguration (int Value) {

			// Planar configuration only has meaning with more than one plane, so it is dropped for
			// single-plane images.
			if (Planes != 1) {

				SetUShort(Keyword.PlanarConfiguration, ((ushort)Value));
			}

			else

				Remove(Keyword.PlanarConfiguration);
		}

			internal bool IsMonochromeImage() {

				return (EffectivePhotometricInterpretation == "MONOCHROME2" || EffectivePhotometricInterpretation == "MONOCHROME1");
			}

			internal void WalkDirectoryRecords(DicomStreamBase source) {

				DicomAttribute firstOffset;

				firstOffset = GetAttributeByKeyword(Keyword.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity);

				// A data set without the root offset is not a directory; this throws 52 only when
				// that read behaviour asks for it, and is silently skipped otherwise.
				if (!firstOffset.Exists) {

					if (source.ReadBehaviours().ThrowNotDICOMDIRError)

						throw (new DicomException((DicomStreamBase)null, 52));
				}

				else

			LinkDirectoryRecords(GetAttributeByKeyword(Keyword.DirectoryRecordSequence).MaterializeSequence(), firstOffset.GetFirstUInt32(), source);
			}

		internal void LinkDirectoryRecords(DicomDataSetCollection records, uint offset, DicomStreamBase source) {

			// One visited set is shared across all levels, so a record reachable from two parents
			// is linked only once.
			LinkDirectoryRecords(records, offset, source, new HashSet<uint>());
		}

		private void LinkDirectoryRecords(DicomDataSetCollection records, uint offset, DicomStreamBase source, HashSet<uint> visited) {

			DicomDataSet ds;

			// Walks the sibling chain of directory records; an offset of zero ends the chain.
			for (; offset > 0; offset = ds.GetAttributeByKeyword(Keyword.OffsetOfTheNextDirectoryRecord).GetFirstUInt32()) {

				// An offset that names no record, or one already visited anywhere in this walk,
				// stops the walk when bad offsets are tolerated and throws 53 otherwise, so a
				// looping chain can never recurse forever.
				if (!records.DataSetsById.ContainsKey(offset) || !visited.Add(offset)) {

					if (source.ReadBehaviours().TolerateBadOffsets)

						break;

					throw (new DicomException((DicomStreamBase)null, 53));
				}

					ds = records.DataSetsById[offset];

					if (LowerLevelItems == null)

            LowerLevelItems = new DicomDataSetCollection();

					((Collection<DicomDataSet>)LowerLevelItems).Add(ds);

					// Lower-level records are linked under the child record itself, building the
					// tree recursively.
					uint lowerOffset = ds.GetAttributeByKeyword(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity).GetFirstUInt32();

					if (lowerOffset > 0)

						ds.LinkDirectoryRecords(records, lowerOffset, source, visited);
			}
		}

		private void FlattenRecords(DicomDataSetCollection source, DicomDataSetCollection target) {

			foreach (DicomDataSet Element in source) {

				// Offsets are reset to zero because they are positions in the file being read and
				// do not hold once records are flattened and rewritten.
				Element.Remove(Keyword.OffsetOfTheNextDirectoryRecord);
				Element.Remove(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity);
				Element.Remove(Keyword.MRDRDirectoryRecordOffset);
				Element.Add(Keyword.OffsetOfTheNextDirectoryRecord, 0);
				Element.Add(Keyword.OffsetOfReferencedLowerLevelDirectoryEntity, 0);

				// A record already present in the target is not added twice, but its children are
				// still visited below.
				if (!target.DataSetIds.ContainsKey(Element)) {

					((Collection<DicomDataSet>)target).Add(Element);
					target.DataSetIds.Add(Element, 0L);
				}

				if (Element.LowerLevelItems != null)

					FlattenRecords(Element.LowerLevelItems, target);
			}
		}
	}
}
