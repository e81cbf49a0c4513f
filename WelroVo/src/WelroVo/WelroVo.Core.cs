/*
 * Builds and looks up a four-level directory tree of patient, study, series and instance records
 * inside this data set, and holds a few frame, event and validation helpers for DicomDataSet.
 * AddToDirectory fills missing file-set attributes on this data set. It then goes down the levels,
 * and FindOrCreate searches each parent's LowerLevelItems for a child with a matching key,
 * appending a new child when none matches. Fields are copied from the image only into records
 * created on this call. Records that already exist are returned unchanged. OnUpdate and
 * RaiseUpdate share the frameReader delegate, and both validation methods run WriteAttributes with
 * a fresh ValidationContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Validation;

namespace WelroVo
{
	public partial class DicomDataSet : IEnumerable<DicomAttribute>, IEnumerable, IDisposable
	{
		/// <summary>
		/// Returns a new collection that holds exactly four records in this order: patient, study,
		/// series, instance. Each level is added whether it was found or created. Path becomes the
		/// instance's ReferencedFileID, and TransferSyntax becomes its
		/// ReferencedTransferSyntaxUIDInFile.
		/// </summary>
		public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax)
		{
			// An empty characterSet means no SpecificCharacterSet is written to any new record
			// below.
			string characterSet = "";
			if (Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).ExistsWithValue)
			{
				characterSet = Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).String;
			}
			bool isNew;
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
			// These file-set attributes are set only when missing, so values already present on
			// this data set are kept across repeated calls.
			if (!GetAttributeByKeyword(Keyword.FileSetConsistencyFlag).ExistsWithValue)
			{
				SetUShort(Keyword.FileSetConsistencyFlag, (ushort)0);
			}
			if (!GetAttributeByKeyword(Keyword.FileSetID).ExistsWithValue)
			{
				DateTime now = DateTime.Now;
				// Produces "FS" followed by a 14-digit local timestamp, 16 characters in all.
				SetString(Keyword.FileSetID, "FS" + now.ToString("yyyyMMddHHmmss"));
			}
			if (!GetAttributeByKeyword(Keyword.SOPInstanceUID).ExistsWithValue)
			{
				SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			}
			string patientID = Image.GetAttributeByKeyword(Keyword.PatientID).String;
			// The patient level is searched in this data set's own LowerLevelItems and matched on
			// PatientID.
			DicomDataSet patient = FindOrCreate(patientID, Keyword.PatientID, out isNew);
			// Only a newly created record receives copied fields. An existing patient keeps its
			// name and birth date even if this image carries different values.
			if (isNew)
			{
				if (characterSet != "")
				{
					patient.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				patient.SetString(Keyword.PatientName, Image.GetAttributeByKeyword(Keyword.PatientName).String);
				// Writing the key value into the new record is what lets later FindOrCreate calls
				// match it. A new child is empty until this is done.
				patient.SetString(Keyword.PatientID, Image.GetAttributeByKeyword(Keyword.PatientID).String);
				patient.SetString(Keyword.PatientBirthDate, Image.GetAttributeByKeyword(Keyword.PatientBirthDate).String);
				patient.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				patient.SetString(Keyword.DirectoryRecordType, "PATIENT");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(patient);
			string studyUID = Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String;
			// The study is searched only under this patient, so the same StudyInstanceUID under a
			// different patient creates a separate study record.
			DicomDataSet study = patient.FindOrCreate(studyUID, Keyword.StudyInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
				{
					study.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				study.SetString(Keyword.StudyDate, Image.GetAttributeByKeyword(Keyword.StudyDate).String);
				study.SetString(Keyword.StudyTime, Image.GetAttributeByKeyword(Keyword.StudyTime).String);
				study.SetString(Keyword.StudyDescription, Image.GetAttributeByKeyword(Keyword.StudyDescription).String);
				study.SetString(Keyword.StudyInstanceUID, Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String);
				study.SetString(Keyword.StudyID, Image.GetAttributeByKeyword(Keyword.StudyID).String);
				study.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				study.SetString(Keyword.DirectoryRecordType, "STUDY");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(study);
			string seriesUID = Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String;
			DicomDataSet series = study.FindOrCreate(seriesUID, Keyword.SeriesInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
				{
					series.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				series.SetString(Keyword.Modality, Image.GetAttributeByKeyword(Keyword.Modality).String);
				series.SetString(Keyword.SeriesInstanceUID, Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String);
				series.SetString(Keyword.SeriesNumber, Image.GetAttributeByKeyword(Keyword.SeriesNumber).String);
				series.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				series.SetString(Keyword.DirectoryRecordType, "SERIES");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(series);
			string instanceUID = Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String;
			// Instances are matched on ReferencedSOPInstanceUIDInFile, not SOPInstanceUID. That is
			// why the image's SOPInstanceUID is written into that attribute below.
			DicomDataSet instance = series.FindOrCreate(instanceUID, Keyword.ReferencedSOPInstanceUIDInFile, out isNew);
			if (isNew)
			{
				string recordType;
				bool copyInstanceNumber;
				string uid = Image.GetAttributeByKeyword(Keyword.SOPClassUID).String;
				if (characterSet != "")
				{
					instance.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				instance.SetString(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
				instance.SetString(Keyword.ReferencedSOPClassUIDInFile, uid);
				instance.SetString(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
				instance.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				// With the setting at its default of 0, a Path that fails AttributeNamePattern
				// throws. By then the new instance record is already attached to the series and
				// partly filled.
				if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0 && !AttributeNamePattern.IsMatch(Path))
				{
					throw new DicomException(542);
				}
				instance.Add(Keyword.ReferencedFileID, (object)Path);
				// UIDs are also copied under their own keywords only when this setting is exactly
				// 1.
				if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1)
				{
					instance.SetString(Keyword.SOPInstanceUID, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
					instance.SetString(Keyword.SOPClassUID, uid);
				}
				string modality = Image.GetAttributeByKeyword(Keyword.Modality).String;
				// The branches are tried in order and the first match wins. Modality is compared
				// case-insensitively, while the SOP class UID must match exactly. For example, a
				// Modality of "pr" selects PRESENTATION even when the SOP class UID is RTDose.
				if (string.Compare(modality, "PR", true) == 0 || uid == UIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
				{
					instance.SetString(Keyword.ContentLabel, Image.GetAttributeByKeyword(Keyword.ContentLabel).String);
					instance.SetString(Keyword.ContentDescription, Image.GetAttributeByKeyword(Keyword.ContentDescription).String);
					instance.SetString(Keyword.PresentationCreationDate, Image.GetAttributeByKeyword(Keyword.PresentationCreationDate).String);
					instance.SetString(Keyword.PresentationCreationTime, Image.GetAttributeByKeyword(Keyword.PresentationCreationTime).String);
					instance.SetString(Keyword.ContentCreatorName, Image.GetAttributeByKeyword(Keyword.ContentCreatorName).String);
					instance.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence).sequence);
					recordType = "PRESENTATION";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "RTDOSE", true) == 0 || uid == UIDs.SOPClasses.RTDose)
				{
					instance.SetString(Keyword.DoseSummationType, Image.GetAttributeByKeyword(Keyword.DoseSummationType).String);
					recordType = "RT DOSE";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "RTSTRUCT", true) == 0 || uid == UIDs.SOPClasses.RTStructureSet)
				{
					instance.SetString(Keyword.StructureSetLabel, Image.GetAttributeByKeyword(Keyword.StructureSetLabel).String);
					instance.SetString(Keyword.StructureSetDate, Image.GetAttributeByKeyword(Keyword.StructureSetDate).String);
					instance.SetString(Keyword.StructureSetTime, Image.GetAttributeByKeyword(Keyword.StructureSetTime).String);
					recordType = "RT STRUCTURE SET";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "RTPLAN", true) == 0 || uid == UIDs.SOPClasses.RTPlan)
				{
					instance.SetString(Keyword.RTPlanLabel, Image.GetAttributeByKeyword(Keyword.RTPlanLabel).String);
					instance.SetString(Keyword.RTPlanDate, Image.GetAttributeByKeyword(Keyword.RTPlanDate).String);
					instance.SetString(Keyword.RTPlanTime, Image.GetAttributeByKeyword(Keyword.RTPlanTime).String);
					recordType = "RT PLAN";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "RTRECORD", true) == 0 || uid == UIDs.SOPClasses.RTBeamsTreatmentRecord || uid == UIDs.SOPClasses.RTBrachyTreatmentRecord || uid == UIDs.SOPClasses.RTTreatmentSummaryRecord)
				{
					instance.SetString(Keyword.TreatmentDate, Image.GetAttributeByKeyword(Keyword.TreatmentDate).String);
					instance.SetString(Keyword.TreatmentTime, Image.GetAttributeByKeyword(Keyword.TreatmentTime).String);
					recordType = "RT TREAT RECORD";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "AU", true) == 0 || uid == UIDs.SOPClasses.TwelveLeadECGWaveform || uid == UIDs.SOPClasses.GeneralECGWaveform || uid == UIDs.SOPClasses.AmbulatoryECGWaveform || uid == UIDs.SOPClasses.HemodynamicWaveform || uid == UIDs.SOPClasses.CardiacElectrophysiologyWaveform || uid == UIDs.SOPClasses.BasicVoiceAudioWaveform)
				{
					instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					recordType = "WAVEFORM";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "SR", true) == 0 || uid == UIDs.SOPClasses.BasicTextSR || uid == UIDs.SOPClasses.ComprehensiveSR || uid == UIDs.SOPClasses.EnhancedSR)
				{
					instance.SetString(Keyword.CompletionFlag, Image.GetAttributeByKeyword(Keyword.CompletionFlag).String);
					instance.SetString(Keyword.VerificationFlag, Image.GetAttributeByKeyword(Keyword.VerificationFlag).String);
					instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.SetString(Keyword.VerificationDateTime, Image.GetAttributeByKeyword(Keyword.VerificationDateTime).String);
					instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					// Only content items accepted by the concept-modifier check are copied, and
					// only if at least one passes.
					CopyContentSequence(Image, instance);
					recordType = "SR DOCUMENT";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "KO", true) == 0 || uid == UIDs.SOPClasses.KeyObjectSelectionDocument)
				{
					instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					CopyContentSequence(Image, instance);
					recordType = "KEY OBJECT DOC";
					copyInstanceNumber = true;
				}
				else if (string.Compare(modality, "MS", true) == 0 || uid == UIDs.SOPClasses.MRSpectroscopy)
				{
					instance.SetString(Keyword.ImageType, Image.GetAttributeByKeyword(Keyword.ImageType).String);
					instance.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					instance.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					instance.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttributeByKeyword(Keyword.ReferencedImageEvidenceSequence).sequence);
					instance.SetString(Keyword.NumberOfFrames, Image.GetAttributeByKeyword(Keyword.NumberOfFrames).String);
					instance.SetString(Keyword.Rows, Image.GetAttributeByKeyword(Keyword.Rows).String);
					instance.SetString(Keyword.Columns, Image.GetAttributeByKeyword(Keyword.Columns).String);
					instance.SetString(Keyword.DataPointRows, Image.GetAttributeByKeyword(Keyword.DataPointRows).String);
					instance.SetString(Keyword.DataPointColumns, Image.GetAttributeByKeyword(Keyword.DataPointColumns).String);
					recordType = "SPECTROSCOPY";
					copyInstanceNumber = true;
				}
				else
				{
					// Any modality and UID that match no branch, including empty values, give an
					// IMAGE record.
					recordType = "IMAGE";
					copyInstanceNumber = true;
				}
				if (copyInstanceNumber)
				{
					instance.SetString(Keyword.InstanceNumber, Image.GetAttributeByKeyword(Keyword.InstanceNumber).String);
				}
				// The record type is written after the branch chain so that every path sets it
				// exactly once.
				instance.SetString(Keyword.DirectoryRecordType, recordType);
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(instance);
			return dicomDataSetCollection;
		}

		/// <summary>
		/// Copies a filtered subset of SOP's ContentSequence onto Item. When the source has no such
		/// sequence, or no item passes the filter, Item is left untouched.
		/// </summary>
		private static void CopyContentSequence(DicomDataSet SOP, DicomDataSet Item)
		{
			if (SOP.GetAttributeByKeyword(Keyword.ContentSequence).ExistsWithValue)
			{
				// Where is lazy, so the predicate runs once during Any() and again when the items
				// are enumerated while being added.
				IEnumerable<DicomDataSet> contentItems = SOP.GetAttributeByKeyword(Keyword.ContentSequence).sequence.Where(FrameFunctionCache.Instance.HasConceptModifier);
				if (contentItems.Any())
				{
					// The filtered items are handed to the collection's Add inside the
					// initializer. The check above keeps an empty ContentSequence from being
					// written.
					Item.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection
					{
						contentItems
					});
				}
			}
		}

		/// <summary>
		/// Does a linear search of LowerLevelItems and returns the first child whose attribute for
		/// Key has a String equal to Value. If none matches, it appends and returns a new empty
		/// child with IsNew set to true. The caller must write Key into that child for later
		/// searches to find it.
		/// </summary>
		private DicomDataSet FindOrCreate(string Value, Keyword Key, out bool IsNew)
		{
			// LowerLevelItems is created on first use, so a record with no children can still act
			// as a parent.
			if (LowerLevelItems == null)
			{
				LowerLevelItems = new DicomDataSetCollection();
			}
			foreach (DicomDataSet current in LowerLevelItems)
			{
				if (current.GetAttributeByKeyword(Key).String == Value)
				{
					IsNew = false;
					return current;
				}
			}
			IsNew = true;
			DicomDataSet newItem = new DicomDataSet();
			((Collection<DicomDataSet>)LowerLevelItems).Add(newItem);
			// New children take this data set's ValidationOptions, so validation settings carry
			// down the whole tree.
			newItem.ValidationOptions = ValidationOptions;
			return newItem;
		}

		internal void SetFrameTiming(float FrameRate)
		{
			// Stores the four bytes of the constant in the platform's byte order from
			// BitConverter.
			Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(274923544u));
			// Frame time is in milliseconds: a FrameRate of 25 gives 40. A FrameRate of 0 gives
			// float infinity rather than an exception.
			Add(Keyword.FrameTime, 1000f / FrameRate);
		}

		internal void UpdatePixels()
		{
			// Drops the frames that Pixels has cached for this data set, so later reads rebuild
			// them from the current data.
			Pixels.ClearFrameCache(this);
		}

		internal event Action OnUpdate
		{
			// Reads frameReader, builds the combined delegate and swaps it in only if the field
			// has not changed meanwhile. If another thread changed it, the loop retries with the
			// newer value, so no concurrent subscription is lost.
			add
			{
				Action current = frameReader;
				Action previous;
				do
				{
					previous = current;
					Action combined = (Action)Delegate.Combine(previous, value);
					current = Interlocked.CompareExchange(ref frameReader, combined, previous);
				}
				while ((object)current != (object)previous);
			}
			remove
			{
				// Uses the same compare-and-retry loop as add, so concurrent removals and
				// additions do not overwrite each other.
				Action current = frameReader;
				Action previous;
				do
				{
					previous = current;
					Action reduced = (Action)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange(ref frameReader, reduced, previous);
				}
				while ((object)current != (object)previous);
			}
		}

		internal void RaiseUpdate()
		{
			// The null-conditional call reads frameReader once, so it does nothing when there are
			// no subscribers and is not affected by a handler removed mid-call.
			frameReader?.Invoke();
		}

		public void DecompressAll()
		{
			// Does nothing when there is no pixel data. Otherwise Pixels preloads the frames for
			// this data set.
			if (Pixels != null)
			{
				Pixels.PreloadFrames(this);
			}
		}

		public void Validate()
		{
			// Runs the attribute writer with a fresh location stack purely as a validation pass.
			// It differs from ValidateAll only in the first ValidationContext argument and in
			// returning nothing.
			ValidationContext Options = new ValidationContext(true, ValidationOptions);
			WriteAttributes(Options, new Stack<ItemLocation>());
		}

		public List<WelroVo.Validation.ValidationException> ValidateAll()
		{
			// Passes false as the first ValidationContext argument, then returns the exceptions
			// collected in the context's ExceptionList after the pass.
			ValidationContext validateOptions = new ValidationContext(false, ValidationOptions);
			WriteAttributes(validateOptions, new Stack<ItemLocation>());
			return validateOptions.ExceptionList;
		}
	}
}
