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
		/// Called on the directory data set. Walks patient, study, series and instance levels,
		/// finding each record under its parent or creating it, and returns the four records in
		/// that order. Records that already exist are returned as they are; none of their fields
		/// are refreshed from Image.
		/// </summary>
		public DicomDataSetCollection AddToDirectory(DicomDataSet Image, string Path, string TransferSyntax)
		{
			// An empty string stands for "no character set", so new records only get
			// SpecificCharacterSet when the image has one with a value.
			string characterSet = "";
			if (Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).ExistsWithValue)
			{
				characterSet = Image.GetAttributeByKeyword(Keyword.SpecificCharacterSet).String;
			}
			bool isNew;
			DicomDataSetCollection dicomDataSetCollection = new DicomDataSetCollection();
			// File-set fields are filled only when absent, so values already in the directory are
			// never overwritten.
			if (!GetAttributeByKeyword(Keyword.FileSetConsistencyFlag).ExistsWithValue)
			{
				SetUShort(Keyword.FileSetConsistencyFlag, (ushort)0);
			}
			if (!GetAttributeByKeyword(Keyword.FileSetID).ExistsWithValue)
			{
				// The ID is "FS" plus 14 digits of local time to the second, so two directories
				// started in the same second get the same ID.
				DateTime now2 = DateTime.Now;
				SetString(Keyword.FileSetID, "FS" + now2.ToString("yyyyMMddHHmmss"));
			}
			if (!GetAttributeByKeyword(Keyword.SOPInstanceUID).ExistsWithValue)
			{
				SetString(Keyword.SOPInstanceUID, DicomGlobal.NewUID());
			}
			string @string = Image.GetAttributeByKeyword(Keyword.PatientID).String;
			// Patients are matched by exact string comparison of PatientID, so IDs differing only
			// in case or padding give separate patient records.
			DicomDataSet dicomDataSet = FindOrCreate(@string, Keyword.PatientID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
				{
					dicomDataSet.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				dicomDataSet.SetString(Keyword.PatientName, Image.GetAttributeByKeyword(Keyword.PatientName).String);
				dicomDataSet.SetString(Keyword.PatientID, Image.GetAttributeByKeyword(Keyword.PatientID).String);
				dicomDataSet.SetString(Keyword.PatientBirthDate, Image.GetAttributeByKeyword(Keyword.PatientBirthDate).String);
				// 65535 sets every bit of the 16-bit flag.
				dicomDataSet.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				dicomDataSet.SetString(Keyword.DirectoryRecordType, "PATIENT");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(dicomDataSet);
			string string2 = Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String;
			// Studies are searched only under this patient, so the same StudyInstanceUID under two
			// patients gives two study records.
			DicomDataSet dicomDataSet2 = dicomDataSet.FindOrCreate(string2, Keyword.StudyInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
				{
					dicomDataSet2.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				dicomDataSet2.SetString(Keyword.StudyDate, Image.GetAttributeByKeyword(Keyword.StudyDate).String);
				dicomDataSet2.SetString(Keyword.StudyTime, Image.GetAttributeByKeyword(Keyword.StudyTime).String);
				dicomDataSet2.SetString(Keyword.StudyDescription, Image.GetAttributeByKeyword(Keyword.StudyDescription).String);
				dicomDataSet2.SetString(Keyword.StudyInstanceUID, Image.GetAttributeByKeyword(Keyword.StudyInstanceUID).String);
				dicomDataSet2.SetString(Keyword.StudyID, Image.GetAttributeByKeyword(Keyword.StudyID).String);
				dicomDataSet2.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				dicomDataSet2.SetString(Keyword.DirectoryRecordType, "STUDY");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(dicomDataSet2);
			string string3 = Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String;
			DicomDataSet dicomDataSet3 = dicomDataSet2.FindOrCreate(string3, Keyword.SeriesInstanceUID, out isNew);
			if (isNew)
			{
				if (characterSet != "")
				{
					dicomDataSet3.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				dicomDataSet3.SetString(Keyword.Modality, Image.GetAttributeByKeyword(Keyword.Modality).String);
				dicomDataSet3.SetString(Keyword.SeriesInstanceUID, Image.GetAttributeByKeyword(Keyword.SeriesInstanceUID).String);
				dicomDataSet3.SetString(Keyword.SeriesNumber, Image.GetAttributeByKeyword(Keyword.SeriesNumber).String);
				dicomDataSet3.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				dicomDataSet3.SetString(Keyword.DirectoryRecordType, "SERIES");
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(dicomDataSet3);
			string string4 = Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String;
			// The instance key is ReferencedSOPInstanceUIDInFile, not SOPInstanceUID, because that
			// key is always written below, while SOPInstanceUID is written only when WriteUIDs is
			// 1.
			DicomDataSet dicomDataSet4 = dicomDataSet3.FindOrCreate(string4, Keyword.ReferencedSOPInstanceUIDInFile, out isNew);
			if (isNew)
			{
				string recordType;
				bool copyInstanceNumber;
				string uid = Image.GetAttributeByKeyword(Keyword.SOPClassUID).String;
				if (characterSet != "")
				{
					dicomDataSet4.SetString(Keyword.SpecificCharacterSet, characterSet);
				}
				dicomDataSet4.SetString(Keyword.ReferencedSOPInstanceUIDInFile, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
				dicomDataSet4.SetString(Keyword.ReferencedSOPClassUIDInFile, uid);
				dicomDataSet4.SetString(Keyword.ReferencedTransferSyntaxUIDInFile, TransferSyntax);
				dicomDataSet4.SetUShort(Keyword.RecordInUseFlag, (ushort)65535);
				// Path must match AttributeNamePattern unless the AllowBadFileNames setting is
				// non-zero.
				if (DicomGlobal.GetRegWord("AllowBadFileNames", 0) == 0 && !AttributeNamePattern.IsMatch(Path))
				{
					throw new DicomException(542);
				}
				dicomDataSet4.Add(Keyword.ReferencedFileID, (object)Path);
				if (DicomGlobal.GetRegWord("WriteUIDs", 0) == 1)
				{
					dicomDataSet4.SetString(Keyword.SOPInstanceUID, Image.GetAttributeByKeyword(Keyword.SOPInstanceUID).String);
					dicomDataSet4.SetString(Keyword.SOPClassUID, uid);
				}
				string string5 = Image.GetAttributeByKeyword(Keyword.Modality).String;
				// Modality or SOP class can each select a branch, and the first match wins. For
				// example, modality "PR" gives PRESENTATION whatever the SOP class. Modality
				// comparison ignores case.
				if (string.Compare(string5, "PR", true) == 0 || uid == UIDs.SOPClasses.GrayscaleSoftcopyPresentationState)
				{
					dicomDataSet4.SetString(Keyword.ContentLabel, Image.GetAttributeByKeyword(Keyword.ContentLabel).String);
					dicomDataSet4.SetString(Keyword.ContentDescription, Image.GetAttributeByKeyword(Keyword.ContentDescription).String);
					dicomDataSet4.SetString(Keyword.PresentationCreationDate, Image.GetAttributeByKeyword(Keyword.PresentationCreationDate).String);
					dicomDataSet4.SetString(Keyword.PresentationCreationTime, Image.GetAttributeByKeyword(Keyword.PresentationCreationTime).String);
					dicomDataSet4.SetString(Keyword.ContentCreatorName, Image.GetAttributeByKeyword(Keyword.ContentCreatorName).String);
					dicomDataSet4.AddSequence(Keyword.ReferencedSeriesSequence, Image.GetAttributeByKeyword(Keyword.ReferencedSeriesSequence).sequence);
					recordType = "PRESENTATION";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "RTDOSE", true) == 0 || uid == UIDs.SOPClasses.RTDose)
				{
					dicomDataSet4.SetString(Keyword.DoseSummationType, Image.GetAttributeByKeyword(Keyword.DoseSummationType).String);
					recordType = "RT DOSE";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "RTSTRUCT", true) == 0 || uid == UIDs.SOPClasses.RTStructureSet)
				{
					dicomDataSet4.SetString(Keyword.StructureSetLabel, Image.GetAttributeByKeyword(Keyword.StructureSetLabel).String);
					dicomDataSet4.SetString(Keyword.StructureSetDate, Image.GetAttributeByKeyword(Keyword.StructureSetDate).String);
					dicomDataSet4.SetString(Keyword.StructureSetTime, Image.GetAttributeByKeyword(Keyword.StructureSetTime).String);
					recordType = "RT STRUCTURE SET";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "RTPLAN", true) == 0 || uid == UIDs.SOPClasses.RTPlan)
				{
					dicomDataSet4.SetString(Keyword.RTPlanLabel, Image.GetAttributeByKeyword(Keyword.RTPlanLabel).String);
					dicomDataSet4.SetString(Keyword.RTPlanDate, Image.GetAttributeByKeyword(Keyword.RTPlanDate).String);
					dicomDataSet4.SetString(Keyword.RTPlanTime, Image.GetAttributeByKeyword(Keyword.RTPlanTime).String);
					recordType = "RT PLAN";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "RTRECORD", true) == 0 || uid == UIDs.SOPClasses.RTBeamsTreatmentRecord || uid == UIDs.SOPClasses.RTBrachyTreatmentRecord || uid == UIDs.SOPClasses.RTTreatmentSummaryRecord)
				{
					dicomDataSet4.SetString(Keyword.TreatmentDate, Image.GetAttributeByKeyword(Keyword.TreatmentDate).String);
					dicomDataSet4.SetString(Keyword.TreatmentTime, Image.GetAttributeByKeyword(Keyword.TreatmentTime).String);
					recordType = "RT TREAT RECORD";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "AU", true) == 0 || uid == UIDs.SOPClasses.TwelveLeadECGWaveform || uid == UIDs.SOPClasses.GeneralECGWaveform || uid == UIDs.SOPClasses.AmbulatoryECGWaveform || uid == UIDs.SOPClasses.HemodynamicWaveform || uid == UIDs.SOPClasses.CardiacElectrophysiologyWaveform || uid == UIDs.SOPClasses.BasicVoiceAudioWaveform)
				{
					dicomDataSet4.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					dicomDataSet4.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					recordType = "WAVEFORM";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "SR", true) == 0 || uid == UIDs.SOPClasses.BasicTextSR || uid == UIDs.SOPClasses.ComprehensiveSR || uid == UIDs.SOPClasses.EnhancedSR)
				{
					dicomDataSet4.SetString(Keyword.CompletionFlag, Image.GetAttributeByKeyword(Keyword.CompletionFlag).String);
					dicomDataSet4.SetString(Keyword.VerificationFlag, Image.GetAttributeByKeyword(Keyword.VerificationFlag).String);
					dicomDataSet4.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					dicomDataSet4.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					dicomDataSet4.SetString(Keyword.VerificationDateTime, Image.GetAttributeByKeyword(Keyword.VerificationDateTime).String);
					dicomDataSet4.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					CopyContentSequence(Image, dicomDataSet4);
					recordType = "SR DOCUMENT";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "KO", true) == 0 || uid == UIDs.SOPClasses.KeyObjectSelectionDocument)
				{
					dicomDataSet4.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					dicomDataSet4.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					dicomDataSet4.AddSequence(Keyword.ConceptNameCodeSequence, Image.GetAttributeByKeyword(Keyword.ConceptNameCodeSequence).sequence);
					CopyContentSequence(Image, dicomDataSet4);
					recordType = "KEY OBJECT DOC";
					copyInstanceNumber = true;
				}
				else if (string.Compare(string5, "MS", true) == 0 || uid == UIDs.SOPClasses.MRSpectroscopy)
				{
					dicomDataSet4.SetString(Keyword.ImageType, Image.GetAttributeByKeyword(Keyword.ImageType).String);
					dicomDataSet4.SetString(Keyword.ContentDate, Image.GetAttributeByKeyword(Keyword.ContentDate).String);
					dicomDataSet4.SetString(Keyword.ContentTime, Image.GetAttributeByKeyword(Keyword.ContentTime).String);
					dicomDataSet4.AddSequence(Keyword.ReferencedImageEvidenceSequence, Image.GetAttributeByKeyword(Keyword.ReferencedImageEvidenceSequence).sequence);
					dicomDataSet4.SetString(Keyword.NumberOfFrames, Image.GetAttributeByKeyword(Keyword.NumberOfFrames).String);
					dicomDataSet4.SetString(Keyword.Rows, Image.GetAttributeByKeyword(Keyword.Rows).String);
					dicomDataSet4.SetString(Keyword.Columns, Image.GetAttributeByKeyword(Keyword.Columns).String);
					dicomDataSet4.SetString(Keyword.DataPointRows, Image.GetAttributeByKeyword(Keyword.DataPointRows).String);
					dicomDataSet4.SetString(Keyword.DataPointColumns, Image.GetAttributeByKeyword(Keyword.DataPointColumns).String);
					recordType = "SPECTROSCOPY";
					copyInstanceNumber = true;
				}
				else
				{
					recordType = "IMAGE";
					copyInstanceNumber = true;
				}
				if (copyInstanceNumber)
				{
					dicomDataSet4.SetString(Keyword.InstanceNumber, Image.GetAttributeByKeyword(Keyword.InstanceNumber).String);
				}
				// The record type is written last, after the branch above has chosen it.
				dicomDataSet4.SetString(Keyword.DirectoryRecordType, recordType);
			}
			((Collection<DicomDataSet>)dicomDataSetCollection).Add(dicomDataSet4);
			return dicomDataSetCollection;
		}

		/// <summary>
		/// Only content items that pass HasConceptModifier are copied. No ContentSequence is added
		/// if the source has none or no item passes.
		/// </summary>
		private static void CopyContentSequence(DicomDataSet SOP, DicomDataSet Item)
		{
			if (SOP.GetAttributeByKeyword(Keyword.ContentSequence).ExistsWithValue)
			{
				IEnumerable<DicomDataSet> ienumerable_ = SOP.GetAttributeByKeyword(Keyword.ContentSequence).sequence.Where(FrameFunctionCache.Instance.HasConceptModifier);
				if (ienumerable_.Any())
				{
					Item.AddSequence(Keyword.ContentSequence, new DicomDataSetCollection
					{
						ienumerable_
					});
				}
			}
		}

		/// <summary>
		/// Linear search of LowerLevelItems in which the first match wins. A new record is added
		/// empty and takes this data set's ValidationOptions. The caller must then set Key on it,
		/// or later searches will not find it.
		/// </summary>
		private DicomDataSet FindOrCreate(string Value, Keyword Key, out bool IsNew)
		{
			if (LowerLevelItems == null)
			{
				// Created on first use, so a level with no children has no collection yet.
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
			DicomDataSet dicomDataSet2 = new DicomDataSet();
			((Collection<DicomDataSet>)LowerLevelItems).Add(dicomDataSet2);
			dicomDataSet2.ValidationOptions = ValidationOptions;
			return dicomDataSet2;
		}

		internal void SetFrameTiming(float FrameRate)
		{
			Add(Keyword.FrameIncrementPointer, BitConverter.GetBytes(274923544u));
			// Frame time is in milliseconds, so 25 frames per second gives 40. A FrameRate of zero
			// gives float infinity rather than an exception.
			Add(Keyword.FrameTime, 1000f / FrameRate);
		}

		internal void UpdatePixels()
		{
			Pixels.ClearFrameCache(this);
		}

		internal event Action OnUpdate
		{
			add
			{
				// This is a lock-free compare-and-swap loop. If another thread changed frameReader
				// between the read and the exchange, the loop retries with the newer list, so
				// neither handler is lost.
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
				Action current = frameReader;
				Action previous;
				do
				{
					previous = current;
					// Removing a handler that is not subscribed leaves the list unchanged.
					Action reduced = (Action)Delegate.Remove(previous, value);
					current = Interlocked.CompareExchange(ref frameReader, reduced, previous);
				}
				while ((object)current != (object)previous);
			}
		}

		internal void RaiseUpdate()
		{
			// The field is read once, so null (no subscribers) does nothing, and a concurrent
			// unsubscribe cannot cause a null call.
			frameReader?.Invoke();
		}

		public void DecompressAll()
		{
			// Does nothing when there is no pixel data.
			if (Pixels != null)
			{
				Pixels.PreloadFrames(this);
			}
		}

		public void Validate()
		{
			// This runs the same attribute-writing pass used for output, starting from an empty
			// location stack. Unlike ValidateAll, it builds the context with true and returns
			// nothing.
			ValidationContext Options = new ValidationContext(true, ValidationOptions);
			WriteAttributes(Options, new Stack<ItemLocation>());
		}

		public List<WelroVo.Validation.ValidationException> ValidateAll()
		{
			// The context is built with false, and the errors gathered during the pass are
			// returned from its ExceptionList.
			ValidationContext validateOptions = new ValidationContext(false, ValidationOptions);
			WriteAttributes(validateOptions, new Stack<ItemLocation>());
			return validateOptions.ExceptionList;
		}
	}
}
