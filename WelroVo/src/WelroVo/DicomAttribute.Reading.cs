/*
 * Moves one data element between a DicomStreamBase and this attribute, with one method serving
 * every ProcessPhase. Unset builds the attribute from stream data, while the other phases move or
 * count values already held; Active is re-entered from inside to measure a length. The tag comes
 * first, then a two-byte VR code when the stream's IsEncapsulated flag is set, then a two- or
 * four-byte length. After that come pixel frames through pixels, sequence items through
 * ReadElements or WriteAttributes, or raw bytes through data. VR-related stream flags may change
 * for the element and are put back before the byte count is returned.
 */
using System;
using WelroVo.Enums;

namespace WelroVo
{

	public partial class DicomAttribute : IDisposable
	{

		/// <summary>
		/// Read a DICOM attribute
		/// </summary>
		internal uint ReadElement(DicomStreamBase stream, ProcessPhase phase, DicomDataSet dataSet)
		{
			// Stage is the nesting depth, raised around each sequence's contents below, so this
			// caps recursion into nested items.
			if (stream.Stage() > DicomGlobal.MaximumNesting)
				throw new DicomException(539);

			ushort zeissMarker = 0;

			// With a data set present and the stream not yet initialized, these two group 8 tags
			// are not transferred and count zero bytes.
			if (dataSet != null && !stream.IsInitialized && _Group == 8 && (_Element == 22 || _Element == 24))
				return 0;

			//	Save stream parameters
			bool wasExplicitVr = stream.IsExplicitVr;
			// Restored before returning, because the VR checks below may flip these flags for this
			// element only.
			bool wasEncapsulated = stream.IsEncapsulated;
			bool wasImplicitVr = stream.IsImplicitVr;
			int ushortIndex = 0;
			int uintIndex = 0;
			uint totalCount = 0;
			bool longLength = false;
			bool vrChanged = false;

			//	Read the attribute tag
			try
			{
				try
				{
					// A failure on the group word is treated as end of input: the tag is zeroed,
					// the stream marked finished and 0 returned.
					totalCount += stream.TransferValue(phase, UShortValues, ref ushortIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
				}
				catch
				{
					_Group = 0;
					_Element = 0;
					stream.MarkAsFinished();
					return 0;
				}

				// On a compressed stream only group 2 is taken here; for any other group the two
				// bytes are given back and the element ends empty.
				if (stream.IsCompressed && _Group != 2)
				{
					stream.RewindSegmentRange(WorkflowState.Idle, 2);
					_Group = 0;
					_Element = 0;
					stream.MarkAsFinished();
					return 0;
				}

				totalCount += stream.TransferValue(phase, UShortValues, ref ushortIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
			}
			catch (DicomException e)
			{
				// Code 58 ends the element like an exhausted stream; any other DicomException
				// propagates.
				if (e.Code == 58)
				{
					_Group = 0;
					_Element = 0;
					stream.MarkAsFinished();
					return 0;
				}
				throw;
			}

			if (phase == ProcessPhase.Unset)
				IsEmptyValue = true;

			//	Get the attribute VR
			if (phase == ProcessPhase.Pending || phase == ProcessPhase.Finished || phase == ProcessPhase.Active || IsValidLength(stream, 0u, phase))
				VR2 = GetVR(dataSet, stream.TransferSyntax);
			else
				VR2 = CDataDict.FindVR(_Group, _Element, dataSet);

			//	A written UN takes the dictionary VR, as the value part below gives it, before its header and length are counted
			if (phase != ProcessPhase.Unset && VR2 == CVRType.UN)
				VR2 = CDataDict.FindVR(_Group, _Element, dataSet);

			// A written sequence uses an undefined length when the option asks for it or the
			// sequence is not a DicomDataSetCollection; the next test does the same for item
			// lengths.
			bool undefinedSequenceLength = phase != ProcessPhase.Unset && VR2 == CVRType.SQ
				&& (stream.WriteOptions().ImplicitSequenceLength || !(sequence is DicomDataSetCollection));
			bool undefinedItemLength = phase != ProcessPhase.Unset && VR2 == CVRType.SQ
				&& (stream.WriteOptions().ImplicitSequenceItemLength || !(sequence is DicomDataSetCollection));
			_WriteLength = DataLength;

			// For a write, an Active dry run measures the whole element, and taking off 8 here
			// plus 4 at the long-form step below leaves the value length. An undefined-length
			// sequence skips this and uses uint.MaxValue as its marker.
			if ((phase == ProcessPhase.Pending || phase == ProcessPhase.Finished) && (!stream.IsImplicitVr || !IsValidLength(stream, 0u, phase)))
			{
				if (undefinedSequenceLength)
					_WriteLength = uint.MaxValue;
				else
					_WriteLength = ReadElement(stream, ProcessPhase.Active, dataSet) - 8u;
			}

			// BitsAllocated defaults to 8 when absent, which keeps the OB-to-OW switch from
			// firing.
			int bitsAllocated = dataSet != null && dataSet[Enums.Keyword.BitsAllocated].ExistsWithValue ? dataSet.BitsAllocated : 8;
			if (phase == ProcessPhase.Pending && VR2 == CVRType.OB && bitsAllocated > 8
				&& _Group == 0x7FE0 && _Element == 0x0010 && !DicomMediaUtilities.IsEncapsulated(stream.TransferSyntax))
				VR2 = CVRType.OW;

			// When converting explicit to implicit little endian, a value over 65534 bytes whose
			// VR is not among those listed is written as UN.
			if ((phase == ProcessPhase.Pending || phase == ProcessPhase.Finished || phase == ProcessPhase.Active)
				&& DataLength > 65534u
				&& stream.Counter.TargetSyntax == UIDs.TransferSyntaxes.ImplicitVRLittleEndian
				&& stream.Counter.SourceSyntax == UIDs.TransferSyntaxes.ExplicitVRLittleEndian
				&& VR2 != CVRType.OB && VR2 != CVRType.OD && VR2 != CVRType.OF && VR2 != CVRType.OW
				&& VR2 != CVRType.SQ && VR2 != CVRType.UR && VR2 != CVRType.UT)
			{
				VR2 = CVRType.UN;
			}

			// Inside a sequence on a stream not reading VR codes, two bytes are peeked and given
			// back; a valid VR code there switches the stream to reading codes.
			if (phase == ProcessPhase.Unset && stream.Stage() > 0 && !stream.IsEncapsulated)
			{
				CVRType vm = (CVRType)VRCode;
				stream.TransferValue(phase, UShortValues, ref ushortIndex, 2u, WorkflowState.Idle, 2u);
				stream.RewindSegmentRange(WorkflowState.Idle, 2);
				if (DicomMediaUtilities.IsValidVRType(vm))
				{
					DicomLogger.LogEntry((ILogTarget)stream, ProcessPhase.Unset, LogLevel.WARNING,
						"Possible change of explicitness in implicit sequence item(s) - trying to correct");
					stream.IsEncapsulated = true;
				}
			}

			if (stream.IsEncapsulated && !IsDelimiterTag())
			{
				// The resolved VR is written in place of the held one, then VRCode is set back to
				// VR2 so the attribute keeps its own VR.
				if (phase != ProcessPhase.Unset && stream.WriteOptions().OverwriteWithCorrectVR && Keyword != null)
				{
					VRCode = (ushort)ResolveVR(dataSet, stream.TransferSyntax);
					totalCount += stream.TransferValue(phase, UShortValues, ref ushortIndex, 2u, WorkflowState.Idle, 2u);
					VRCode = (ushort)VR2;
				}
				else
				{
					// Writing sends VR2 out through VRCode; reading fills VRCode from the stream
					// and VR2 follows it.
					VRCode = (ushort)VR2;
					totalCount += stream.TransferValue(phase, UShortValues, ref ushortIndex, 2u, WorkflowState.Idle, 2u);
					VR2 = (CVRType)VRCode;
				}

				// An invalid VR code inside a nested item flips the flag, returns the two bytes
				// and falls back to the dictionary VR.
				if (phase == ProcessPhase.Unset && stream.Stage() > 0 && !DicomMediaUtilities.IsValidVRType((CVRType)VRCode))
				{
					stream.RewindSegmentRange(WorkflowState.Idle, 2);
					stream.IsEncapsulated = !stream.IsEncapsulated;
					VR2 = CDataDict.FindVR(_Group, _Element, dataSet);
					vrChanged = true;
					DicomLogger.LogEntry((ILogTarget)stream, ProcessPhase.Unset, LogLevel.WARNING,
						"Possible change of explicitness in explicit sequence item(s) - trying to correct");
				}

				// An invalid VR in a buffered explicit little endian stream switches it to
				// implicit; clearing wasEncapsulated lets the switch outlast this element.
				if (phase == ProcessPhase.Unset && stream.IsBuffered && !DicomMediaUtilities.IsValidVRType(VR2)
					&& stream.TransferSyntax == UIDs.TransferSyntaxes.ExplicitVRLittleEndian)
				{
					stream.RewindSegmentRange(WorkflowState.Idle, 2);
					stream.SetTransferSyntax(UIDs.TransferSyntaxes.ImplicitVRLittleEndian);
					wasEncapsulated = false;
					VR2 = CDataDict.FindVR(_Group, _Element, dataSet);
					vrChanged = true;
				}
				else if (DicomMediaUtilities.IsValidVRType((CVRType)VRCode))
				{
					// Long-form VRs carry two pad bytes and a four-byte length; the rest use a
					// two-byte length.
					longLength = ValidateVR(VR2);
					if (longLength)
					{
						// Has 2 byte pad
						totalCount += stream.ReadStructValue<ushort>(phase, ref zeissMarker, WorkflowState.Idle, 0u);

						// With this read-behaviour flag set, a UT element whose pad bytes are zero
						// is read with the short length form.
						if (stream.ReadBehaviours().ZeissBug && VR2 == CVRType.UT && phase == ProcessPhase.Unset && zeissMarker == 0)
						{
							DicomLogger.LogEntry((ILogTarget)stream, ProcessPhase.Unset, LogLevel.WARNING,
								"Zeiss bad UT data - trying to correct");
							longLength = false;
						}

						if ((phase == ProcessPhase.Pending || phase == ProcessPhase.Finished) && _WriteLength != uint.MaxValue)
							_WriteLength -= 4u;
					}
				}
			}
			else
			{
				longLength = ValidateVR(VR2);
				vrChanged = true;
			}

			// Odd lengths are rounded up on read and, unless AllowOddLengths is set, on write; 7
			// becomes 8.
			if ((_WriteLength & 1u) != 0u && (phase == ProcessPhase.Unset || !stream.WriteOptions().AllowOddLengths))
				_WriteLength++;

			// Pixel-type elements being written take their length from the frames.
			if (IsValidLength(stream, 0u, phase) && phase != ProcessPhase.Unset)
				_WriteLength = pixels.ComputeFrameLength(dataSet, stream.TransferSyntax);

			//	Attribute length
			if (!stream.IsEncapsulated || longLength)
			{
				totalCount += stream.TransferValue(phase, UIntValues, ref uintIndex, 4u, WorkflowState.Idle, stream.IsExplicitVr ? 4u : 0u);
			}
			else
			{
				// The short form holds at most 65535, so a longer write raises an error instead of
				// truncating.
				if (phase != ProcessPhase.Unset && _WriteLength > 65535u)
					throw new DicomException(stream, 498, _Group, _Element, _WriteLength);

				_WriteLength = (ushort)_WriteLength;
				totalCount += stream.TransferValue(phase, UIntValues, ref uintIndex, 2u, WorkflowState.Idle, stream.IsExplicitVr ? 2u : 0u);
			}

			uint tag = CombineTag(_Group, _Element);

			// Ignored tags of defined length are read into a throwaway buffer and dropped with the
			// tag zeroed. A zero length falls through with the tag still zeroed.
			if (phase == ProcessPhase.Unset && DicomGlobal.ignoredAttributes.Contains((ulong)tag) && _WriteLength != uint.MaxValue)
			{
				_Group = 0;
				_Element = 0;
				if (_WriteLength > 0u)
				{
					byte[] skipped = new byte[(int)_WriteLength];
					int skippedIndex = 0;
					totalCount += stream.TransferValue(phase, skipped, ref skippedIndex, _WriteLength, WorkflowState.Idle, 0u);
					stream.IsExplicitVr = wasExplicitVr;
					if (!vrChanged || phase != ProcessPhase.Unset)
						stream.IsEncapsulated = wasEncapsulated;
					stream.IsImplicitVr = wasImplicitVr;
					return totalCount;
				}
			}

			if (IsValidLength(stream, _WriteLength, phase))
			{
				//	Pixel data
				stream.ProcessDataSet(dataSet);
				// With DontReadPixels on a stream that CanSeekBot, reading stops here and counts
				// nothing.
				if (stream.ReadBehaviours().DontReadPixels && stream.CanSeekBot())
				{
					_Group = 0;
					_Element = 0;
					stream.MarkAsFinished();
					return 0;
				}

				// Reading creates the frame holder; writing recomputes the length from it, so
				// pixels must exist outside the Unset phase.
				if (phase == ProcessPhase.Unset)
				{
					pixels = FrameReader.Create(stream, _WriteLength, dataSet);
					if (!stream.IsImplicitVr && pixels is FragmentCodec)
						pixels.IsCached = true;
					pixels.ValueRepresentation = (CVRType)VR;
				}
				else
				{
					_WriteLength = pixels.ComputeFrameLength(dataSet, stream.TransferSyntax);
				}

				totalCount += pixels.WriteFrame(stream, phase, dataSet, _WriteLength);
				IsEmptyValue = false;

				if (stream is DicomReaderBase && stream.ReadBehaviours().IgnoreAfterPixels && stream.Stage() == 0)
					stream.MarkAsFinished();
			}
			else
			{
				isReadOnly = true;

				// UN becomes SQ for an undefined length, else the dictionary VR; a write inside a
				// sequence clears all three flags for the contents.
				if (VR2 == CVRType.UN)
				{
					vrChanged = true;
					if (phase != ProcessPhase.Unset && stream.Stage() > 0)
					{
						stream.IsExplicitVr = false;
						stream.IsEncapsulated = false;
						stream.IsImplicitVr = false;
					}

					if (_WriteLength == uint.MaxValue)
						VR2 = CVRType.SQ;
					else
						VR2 = CDataDict.FindVR(_Group, _Element, dataSet);
				}

				if ((_WriteLength & 1u) != 0u && _WriteLength != uint.MaxValue
					&& (phase != ProcessPhase.Unset || DicomGlobal.GetRegWord("AllowOddLengths", 1) == 0))
				{
					_WriteLength++;
				}

				uint valueWidth;
				// The unit size is passed to TransferValue on explicit streams, e.g. 8 for FD; one
				// unlabelled case also forces the length to zero.
				switch ((ushort)VR2)
				{
					case 16724: // AT
					case 20311: // OW
					case 21331: // SS
					case 21843: // US
					case 23090:
						valueWidth = 2u;
						break;
					case 17988: // FD
						valueWidth = 8u;
						break;
					case 17996: // FL
					case 20294: // OF
					case 20300: // OL
					case 21324: // SL
					case 21836: // UL
						valueWidth = 4u;
						break;
					case 20047:
						valueWidth = 1u;
						_WriteLength = 0u;
						break;
					default:
						valueWidth = 1u;
						break;
				}

				if (phase == ProcessPhase.Unset && _WriteLength != 0u)
					IsEmptyValue = false;

				if (phase == ProcessPhase.Unset && VR2 == CVRType.SQ && _Group % 2 > 0
					&& stream.ReadBehaviours().IgnorePrivateSequences && _WriteLength != uint.MaxValue)
				{
					IsDirty = false;
				}

				// An undefined length has no byte count for a plain value, so it is handled as a
				// sequence.
				if (_WriteLength == uint.MaxValue && VR2 != CVRType.SQ)
				{
					DicomLogger.LogMessage((ILogTarget)null, LogLevel.WARNING,
						"Non-SQ/pixel item with indeterminate length - will be treated as SQ");
					VR2 = CVRType.SQ;
				}

				// Reading skips empty values; writing skips null values that are not sequences.
				bool skipValue = phase == ProcessPhase.Unset ? IsEmptyValue : IsNull && VR2 != CVRType.SQ;
				if (!skipValue)
				{
					bool readValue = VR2 != CVRType.SQ;
					if (!readValue)
					{
						//	Sequence
						DicomLogger.LogAttribute(this, stream, phase, DicomLogger.DumpStyle.Plain);
						// Depth is lowered once, either when ReadElements reports a plain value or
						// at the end of the sequence branch.
						stream.Stage(stream.Stage() + 1);

						if (stream.IsImplicitVr && phase != ProcessPhase.Unset
							&& (stream.WriteOptions().DontCompressIcons
								|| DicomMediaUtilities.IsMpeg2TransferSyntax(stream.TransferSyntax)
								|| DicomMediaUtilities.IsMpeg4TransferSyntax(stream.TransferSyntax)))
						{
							stream.IsImplicitVr = false;
							stream.TransferSyntax = UIDs.TransferSyntaxes.ExplicitVRLittleEndian;
						}

						uint itemsLength = 0u;
						uint itemLength = 0u;

						if (phase == ProcessPhase.Unset)
						{
							// ReadElements may report through readValue that the contents are a
							// plain value, sending the bytes down the plain-value path.
							totalCount += ReadElements(stream, phase, dataSet, _WriteLength, vrChanged, out readValue);
							stream.IsEncapsulated = wasEncapsulated;

							if (readValue)
							{
								stream.Stage(stream.Stage() - 1);
								if (_Group == 64 && _Element == 41328)
									VR2 = CVRType.CS;
							}
						}
						else if (sequence != null)
						{
							lock (sequence)
							{
								foreach (DicomDataSet item in sequence)
								{
									if (sequence is DicomDataSetCollection)
										((DicomDataSetCollection)sequence).DataSetIds[item] = stream.ByteCount;

									// A defined item length comes from a measuring pass of the
									// item; otherwise uint.MaxValue marks it undefined and a
									// closing tag follows the item.
									if ((phase == ProcessPhase.Pending || phase == ProcessPhase.Finished) && !undefinedItemLength)
										itemLength = item.WriteAttributes(stream, ProcessPhase.Active);
									else
										itemLength = uint.MaxValue;

									itemsLength += stream.ReadUInt32Value(phase, ref itemLength);

									try
									{
										itemsLength += item.WriteAttributes(stream, phase);
									}
									catch (Exception ex)
									{
										// The rethrown error carries the tag text and, if it has a
										// value, the element found at the element number's high
										// byte.
										string message = Tags;
										if (dataSet[(int)_Group, _Element >> 8].ExistsWithValue)
										{
											DicomAttribute creator = dataSet[(int)_Group, _Element >> 8];
											message = message + " (Creator was \"" + (creator != null ? creator.ToString() : null) + "\")";
										}

										throw new DicomException(stream, 712, message, ex);
									}

									if (undefinedItemLength)
										itemsLength += stream.ReadUInt16Value(phase, (ushort)57357);
								}
							}
						}

						if (!readValue)
						{
							if (undefinedSequenceLength)
								itemsLength += stream.ReadUInt16Value(phase, (ushort)57565);

							totalCount += itemsLength;
							stream.Stage(stream.Stage() - 1);
						}
					}

					if (readValue)
					{
						//	Read the actual data
						uint count = phase != ProcessPhase.Unset ? Math.Min(_WriteLength, DataLength) : _WriteLength;
						int dataIndex = 0;
						data = data ?? DicomMediaUtilities.CreateByteArray((long)count);
						totalCount += stream.TransferValue(phase, data, ref dataIndex, count, WorkflowState.Idle, stream.IsExplicitVr ? valueWidth : 0u);

						if (count != _WriteLength)
						{
							byte pad = (byte)(VR2.IsString && VR2 != CVRType.UI ? 32 : 0);
							totalCount += stream.ReadByteValue(phase, ref pad, WorkflowState.Idle);
						}

						// An odd read length gets one extra byte of the same padding, so a 5-byte
						// value is held as 6.
						if (phase == ProcessPhase.Unset && (_WriteLength & 1u) == 1u)
						{
							byte[] resized = data;
							Array.Resize(ref resized, (int)_WriteLength + 1);
							data = resized;
							data[(int)_WriteLength] = (byte)(!VR2.IsString || VR2 == CVRType.UI ? 0 : 32);
						}
					}
				}
			}

			DicomLogger.LogAttribute(this, stream, phase, DicomLogger.DumpStyle.Indented);
			stream.IsExplicitVr = wasExplicitVr;
			// After a read that corrected the VR style, IsEncapsulated is left as corrected so
			// later elements keep it.
			if (!vrChanged || phase != ProcessPhase.Unset)
				stream.IsEncapsulated = wasEncapsulated;
			stream.IsImplicitVr = wasImplicitVr;
			return totalCount;
		}
	}
}
