/*
 * Reads the value of a DICOM sequence attribute item by item and resolves an attribute's value
 * representation when the dictionary allows more than one. ReadElements walks the item tags
 * (FFFE,E000) and reads each item's attributes through ReadElement into a new DicomDataSet. On a
 * normal read it collects the items into the sequence. For delayed loading on a pixel stream it
 * only measures the items and keeps their bytes raw. GetVR sends the ambiguous VR kinds to
 * ResolveVR, which uses the data dictionary, the pixel representation, any pixel object and the
 * transfer syntax.
 */
using WelroVo.UIDs;
using System;
using System.Collections.ObjectModel;

namespace WelroVo
{
	public partial class DicomAttribute : IDisposable
	{
		private uint ReadElements(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet, uint length, bool checkForItems, out bool readAsBytes)
		{
			uint total = 0u;
			uint itemLength = 0u;
			readAsBytes = false;
			// Group and element start as the item tag so both loop conditions pass on entry; each
			// loop keeps running only while the last tag read is an item tag.
			ushort group = 65534;
			ushort element = 57344;
			ushort[] tag = new ushort[] { group, element };
			// TransferValue fills arrays, so the tag and item length go through one-element
			// buffers and are copied to the locals only when the phase is Unset.
			uint[] lengthBuffer = new uint[] { itemLength };

			if (stream.GetReadOptions().DelayedSequenceLoad && stream is StreamPixelData pixelStream && !pixelStream.GetBlockSize())
			{
				uint result = length;
				// In stage 1 the position is saved so the items can be walked to measure their
				// size and the stream then rewound to read the same span as raw bytes.
				if (stream.Stage() == 1)
				{
					stream.SavePosition();
				}
				// With undefined length (uint.MaxValue) or in a later stage the items are walked
				// to total their size; otherwise result stays the declared length.
				if (length == uint.MaxValue || stream.Stage() > 1)
				{
					int itemCount = 0;
					while (total < length && element == 57344)
					{
						int tagIndex = 0;
						total += stream.TransferValue(phase, tag, ref tagIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
						// If the first tag is not in group FFFE, the value is not made of items:
						// the reader steps back, marks the value OB and returns zero with
						// readAsBytes set so the caller can read it as bytes.
						if (checkForItems && group != 65534 && itemCount == 0)
						{
							stream.RewindSegment(WorkflowState.Idle);
							stream.RewindSegment(WorkflowState.Idle);
							VR2 = CVRType.OB;
							readAsBytes = true;
							return 0u;
						}
						total += stream.TransferValue(phase, tag, ref tagIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
						int lengthIndex = 0;
						total += stream.TransferValue(phase, lengthBuffer, ref lengthIndex, 4u, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u);
						if (phase == ProcessPhase.Unset)
						{
							group = tag[0];
							element = tag[1];
							itemLength = lengthBuffer[0];
						}
						// A non-item tag such as a delimiter skips item parsing; the loop test
						// then fails on the element, so its header bytes are the last ones
						// counted.
						if (element != 57344)
						{
							continue;
						}
						DicomDataSet item = new DicomDataSet(WelroVo.Validation.ValidationOptions.None);
						if (itemCount > 0)
						{
							DicomLogger.LogAttribute(this, stream, phase, DicomLogger.DumpStyle.Separator);
						}
						// Nested items validate against the outermost data set, not their own.
						item.ValidationDataSet = dataSet.ValidationDataSet ?? dataSet;
						int lastGroup = 0;
						int lastElement = 0;
						uint itemRead = 0u;
						// An item ends after itemLength bytes, at an FFFE tag with a nonzero
						// element, or at the end of the stream; with undefined item length only
						// the latter two can stop it.
						while (itemRead < itemLength && !(lastGroup == 65534 && lastElement != 0) && !stream.IsFinished)
						{
							DicomAttribute attribute = new DicomAttribute(item);
							itemRead += attribute.ReadElement(stream, phase, item);
							lastGroup = attribute._Group;
							lastElement = attribute._Element;
							// Delimiters and element-0 attributes are read and counted but not
							// added to the item.
							if (attribute._Group == 65534 || attribute._Element == 0)
							{
								continue;
							}
							if (attribute.KeywordCode == WelroVo.Enums.Keyword.PixelData && attribute.IsDirty && attribute.pixels != null)
							{
								item.SetTransferSyntax(attribute.pixels.TransferSyntaxUid);
							}
							item.Add(attribute);
						}
						total += itemRead;
						bool keep = true;
						// An item whose pixels are cached is dropped when DiscardBadIcons is set;
						// it is not counted, so no separator is logged for it.
						if (stream.ReadBehaviours().DiscardBadIcons && item.Pixels != null && item.Pixels.IsCached)
						{
							DicomLogger.LogEntry((ILogTarget)stream, phase, WelroVo.Enums.LogLevel.WARNING, "Bad Icon Discarded");
							keep = false;
						}
						if (keep)
						{
							itemCount++;
						}
					}
					result = total;
					if (stream.Stage() == 1)
					{
						stream.RestorePosition();
					}
				}
				// Only stage 1 captures bytes; the other stages return just the length.
				if (stream.Stage() != 1)
				{
					return result;
				}
				// The raw span and the original transfer syntax are kept so the items can be
				// parsed later.
				DataOffset = stream.Position;
				byte[] bytes = DicomMediaUtilities.CreateByteArray(result);
				int offset = 0;
				uint read = stream.TransferValue(phase, bytes, ref offset, result, WorkflowState.Idle, 0u);
				storedValue = bytes;
				TransferSyntax = (UID)dataSet.OriginalTS;
				return read;
			}

			DicomDataSetCollection items = new DicomDataSetCollection();
			sequence = items;
			while (total < length && element == 57344)
			{
				// The item's start offset keys DataSetsById, and the item is registered there even
				// if it is later discarded.
				uint itemOffset = (uint)stream.Position;
				int tagIndex = 0;
				total += stream.TransferValue(phase, tag, ref tagIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
				if (checkForItems && group != 65534 && items.Count == 0)
				{
					stream.RewindSegment(WorkflowState.Idle);
					stream.RewindSegment(WorkflowState.Idle);
					VR2 = CVRType.OB;
					readAsBytes = true;
					return 0u;
				}
				total += stream.TransferValue(phase, tag, ref tagIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
				int lengthIndex = 0;
				total += stream.TransferValue(phase, lengthBuffer, ref lengthIndex, 4u, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u);
				if (phase == ProcessPhase.Unset)
				{
					group = tag[0];
					element = tag[1];
					itemLength = lengthBuffer[0];
				}
				if (element != 57344)
				{
					continue;
				}
				DicomDataSet item = new DicomDataSet(WelroVo.Validation.ValidationOptions.None);
				if (items.Count > 0)
				{
					DicomLogger.LogAttribute(this, stream, phase, DicomLogger.DumpStyle.Separator);
				}
				items.DataSetsById.Add(itemOffset, item);
				item.ValidationDataSet = dataSet.ValidationDataSet ?? dataSet;
				int lastGroup = 0;
				int lastElement = 0;
				uint itemRead = 0u;
				while (itemRead < itemLength && !(lastGroup == 65534 && lastElement != 0) && !stream.IsFinished)
				{
					DicomAttribute attribute = new DicomAttribute(item);
					itemRead += attribute.ReadElement(stream, phase, item);
					lastGroup = attribute._Group;
					lastElement = attribute._Element;
					if (attribute._Group == 65534 || attribute._Element == 0)
					{
						continue;
					}
					if (attribute.KeywordCode == WelroVo.Enums.Keyword.PixelData && attribute.IsDirty && attribute.pixels != null)
					{
						item.SetTransferSyntax(attribute.pixels.TransferSyntaxUid);
					}
					item.Add(attribute);
				}
				total += itemRead;
				bool keep = true;
				if (stream.ReadBehaviours().DiscardBadIcons && item.Pixels != null && item.Pixels.IsCached)
				{
					DicomLogger.LogEntry((ILogTarget)stream, phase, WelroVo.Enums.LogLevel.WARNING, "Bad Icon Discarded");
					keep = false;
				}
				if (keep)
				{
					((Collection<DicomDataSet>)items).Add(item);
				}
			}
			// The total includes every tag header, length field and delimiter consumed.
			return total;
		}

		internal static CVRType InferPixelVR(DicomDataSet dataSet, string transferSyntax)
		{
			// Encapsulated pixel data is always OB, whatever the bits allocated. Native data uses
			// OW.
			if (!DicomMediaUtilities.IsEncapsulated(transferSyntax))
			{
				return CVRType.OW;
			}
			return CVRType.OB;
		}

		private CVRType GetVR(DicomDataSet dataSet, string transferSyntax)
		{
			// Only these four kinds need resolving; any other stored VR is returned unchanged.
			if (VR2 == CVRType.Unspecified || VR2 == CVRType.OBorOW || VR2 == CVRType.USorSS || VR2 == CVRType.USorOW)
			{
				return ResolveVR(dataSet, transferSyntax);
			}
			return VR2;
		}

		private CVRType ResolveVR(DicomDataSet dataSet, string transferSyntax)
		{
			CVRType vr = CDataDict.FindVR(_Group, _Element, dataSet);
			bool signed = false;
			if (dataSet != null)
			{
				signed = dataSet.PixelRepresentation > 0;
			}
			if (vr == CVRType.OBorOW)
			{
				if (pixels != null && pixels.ValueRepresentation != CVRType.Unspecified)
				{
					return pixels.ValueRepresentation;
				}
				return InferPixelVR(dataSet, transferSyntax);
			}
			if (vr == CVRType.USorSS)
			{
				// PixelRepresentation 1 gives SS; 0 or a null data set gives US.
				return signed ? CVRType.SS : CVRType.US;
			}
			if (vr == CVRType.USorOW)
			{
				// A value of 512 bytes resolves to US; one of 70000 bytes resolves to OW.
				return DataLength < 65536u ? CVRType.US : CVRType.OW;
			}
			return vr;
		}
	}
}
