using System;
using WelroVo.Delegates;
using WelroVo.Enums;
using WelroVo.EventArguments;
using WelroVo.Validation;

namespace WelroVo
{
	/// <summary>
	/// Represents a DIMSE-C C-FIND, C-GET or C-MOVE operation.
	/// </summary>
	public class DicomQuery
	{
		object tag;
		int[] simpleFrameList;
		int[] calculatedFrameList;
		DateTime[] frameTimes;
		bool noBulkData;

		QueryRoot root;
		QueryLevel level;
		int port;
		TlsInitiator tlsInitiator;

		[NonSerialized]
		ResponseReceivedHandler responseReceived;

		string transferSyntaxes = "";
		string callingAE = "";
		string calledAE = "";
		string node = "";
		string dateOfBirth = "";
		string studyDate = "";
		string sex = "";
		string destination = "";
		string name = "";
		string patientID = "";
		string studyUID = "";
		string seriesUID = "";
		string instanceUID = "";

		/// <summary>
		/// Constructor.
		/// </summary>
		public DicomQuery()
		{
		}


		/// <summary>
		/// Arbitrary user data associated with this query.
		/// </summary>
		public object Tag {get{return tag;} set{tag = value;}}
		
		/// <summary>
		/// Query retrieve by frame.
		/// </summary>
		public int[] SimpleFrameList {get{return simpleFrameList;} set{simpleFrameList = value;}}

		/// <summary>
		/// Query retrieve by calculated frame.
		/// </summary>
		public int[] CalculatedFrameList {get{return calculatedFrameList;} set{calculatedFrameList = value;}}

		/// <summary>
		/// Query retrieve by time.
		/// </summary>
		public DateTime[] FrameTimes {get{return frameTimes;} set{frameTimes = value;}}

		/// <summary>
		/// Whether bulk data is to be excluded from retrieval.
		/// </summary>
		public bool NoBulkData {get{return noBulkData;} set{noBulkData = value;}}

		/// <summary>
		/// Root object of this query.
		/// </summary>
		public QueryRoot Root {get{return root;} set{root = value;}}

		/// <summary>
		/// Query level.
		/// </summary>
		public QueryLevel Level {get{return level;} set{level = value;}}

		/// <summary>
		/// Transfer syntaxes offered for the requested contexts.
		/// </summary>
		public string TransferSyntaxes {get{return transferSyntaxes;} set{transferSyntaxes = value;}}

		/// <summary>
		/// Calling application entity title.
		/// </summary>
		public string CallingAE {get{return callingAE;} set{callingAE = value;}}

		/// <summary>
		/// Called AE title.
		/// </summary>
		public string CalledAE {get{return calledAE;} set{calledAE = value;}}

		/// <summary>
		/// Peer node IP address or hostname.
		/// </summary>
		public string Node {get{return node;} set{node = value;}}

		/// <summary>
		/// Patient birth date (delimited).
		/// </summary>
		public string DateOfBirth {get{return dateOfBirth;} set{dateOfBirth = value;}}

		/// <summary>
		/// Study date (delimited).
		/// </summary>
		public string StudyDate {get{return studyDate;} set{studyDate = value;}}

		/// <summary>
		/// Patient sex.
		/// </summary>
		public string Sex {get{return sex;} set{sex = value;}}

		/// <summary>
		/// Move destination AE title.
		/// </summary>
		public string Destination {get{return destination;} set{destination = value;}}

		/// <summary>
		/// Patient name.
		/// </summary>
		public string Name {get{return name;} set{name = value;}}

		/// <summary>
		/// Patient ID.
		/// </summary>
		public string PatientID {get{return patientID;} set{patientID = value;}}

		/// <summary>
		/// Study UID.
		/// </summary>
		public string StudyUID {get{return studyUID;} set{studyUID = value;}}

		/// <summary>
		/// Series UID.
		/// </summary>
		public string SeriesUID {get{return seriesUID;} set{seriesUID = value;}}

		/// <summary>
		/// Instance UID.
		/// </summary>
		public string InstanceUID {get{return instanceUID;} set{instanceUID = value;}}

		/// <summary>
		/// Peer listen port.
		/// </summary>
		public int Port {get{return port;} set{port = value;}}


		// Checks that the root and level form a supported combination (root * 256 + level)
		internal void ValidateQueryRoot()
		{		
			// Each code packs the root into the high byte and the level into the low byte, so root
			// 1 with level 2 gives 1 * 256 + 2 = 258. Any new root or level pairing must be added
			// to this list or every operation using it throws.
			if (Array.IndexOf(new int[]{257, 258, 259, 260, 514, 515, 516, 2305, 2306, 1028, 1029},
				(int)Root * 256 + (int)Level) < 0)
				throw new DicomException((DicomStreamBase)null, 5);
		}


		/// <summary>
		/// Raised when TLS is to be initiated on the association used by a find.
		/// </summary>
		public event TlsInitiator InitiateTls
		{
			// The compare-and-swap loop retries until no other thread has replaced the delegate
			// between the read and the write, so concurrent subscriptions are not lost.
			add
			{
				TlsInitiator current;
				do
				{
					current = tlsInitiator;
				}
				while (System.Threading.Interlocked.CompareExchange(ref tlsInitiator, (TlsInitiator)Delegate.Combine(current, value), current) != current);
			}

			remove
			{
				TlsInitiator current;
				do
				{
				    current = tlsInitiator;
				}
				while (System.Threading.Interlocked.CompareExchange(ref tlsInitiator, (TlsInitiator)Delegate.Remove(current, value), current) != current);
			}
		}


		/// <summary>
		/// Query response received event, external event handlers can be notified of received responses by attaching to this event.
		/// </summary>
		public event ResponseReceivedHandler ResponseReceived
		{
			// This uses the same lock-free retry pattern as InitiateTls, so handlers added from
			// several threads are all kept.
			add
			{
				ResponseReceivedHandler current;
				do
				{
					current = responseReceived;
				}
				while (System.Threading.Interlocked.CompareExchange(ref responseReceived, (ResponseReceivedHandler)Delegate.Combine(current, value), current) != current);
			}

			remove
			{
				ResponseReceivedHandler current;
				do
				{
				    current = responseReceived;
				}
				while (System.Threading.Interlocked.CompareExchange(ref responseReceived, (ResponseReceivedHandler)Delegate.Remove(current, value), current) != current);
			}
		}


		// Internal signal of response received event
		void OnResponseReceived(object sender, ResponseReceivedArgs e)
		{
			// Handlers receive this query as the sender rather than the association that raised
			// the response.
			responseReceived?.Invoke(this, e);
		}


		/// <summary>
		/// Performs find query, returning metadata.
		/// </summary>
		public DicomDataSetCollection Find()
		{	
			// Worklist and procedure step roots have no query dataset built from these properties,
			// so they must call Find with an explicit request.
			if (Root == QueryRoot.ModalityWorklist || Root == QueryRoot.GeneralPurposeWorklist || Root == QueryRoot.UnifiedProcedureStep)
				throw new DicomException((DicomStreamBase)null, 16);

			ValidateQueryRoot();
			return Find(QueryDataSet());
		}
		
		
		/// <summary>
		/// Performs find query using the specified request, returning metadata.
		/// </summary> 
		/// <param name="Request">DataSet containing query parameters.</param>
		public DicomDataSetCollection Find(DicomDataSet Request)
		{
			using (DicomAssociation association = new())
			{
				// Only this overload forwards TLS subscribers. Callers who pass their own
				// association must attach TLS to it themselves.
				association.InitiateTls += tlsInitiator;
				return Find(association, Request);
			}
		}


		/// <summary>
		/// Performs query using the Association, returning metadata.
		/// </summary>
		/// <param name="Association">The DicomAssociation to use.</param> 
		/// <param name="Request">DataSet containing query parameters.</param> 
		public DicomDataSetCollection Find(DicomAssociation Association, DicomDataSet Request)
		{
			// Open the Association
			OpenAssociation(Association, DicomOperation.C_FIND);
			// Find uses no try/finally, so if the operation throws, CloseAssociation is skipped
			// and the response handler stays attached.
			Association.Find(Root, Request);
			CloseAssociation(Association);

			// The identifiers are read after the association is closed, so they must remain on the
			// association object once it has closed.
			return Association.ReturnedIdentifiers;
		}


		// Open an association
		void OpenAssociation(DicomAssociation association, DicomOperation operation)
		{
			DicomUid queryClass = DicomMediaUtilities.ResolveQueryClass(Root, operation, NoBulkData);
			association.RequestedContexts.Add(DicomUid.ToUidString(DicomMediaUtilities.MapWorklistUid(queryClass)), TransferSyntaxes);

			if (operation == DicomOperation.C_GET)
			{
				// A C-GET returns instances on the same association, so a storage context is
				// proposed for every known abstract syntax alongside the query context.
				foreach (string syntax in AssociationBase.GetAbstractSyntaxes())
				{
					DicomUid abstractSyntax = DicomUid.FromString(syntax);
					DicomContext context = association.RequestedContexts.Add(DicomUid.ToUidString(abstractSyntax), TransferSyntaxes);

					// A registry setting of zero or less keeps the default role and leaves the SCP
					// role off for every storage context.
					if (DicomGlobal.GetRegWord("SetReverseRoleForDicomQueryCGET", 1) <= 0)
						continue;

					// Service classes are excluded from the role reversal because only storage
					// contexts need to receive instances back from the peer.
					if (DicomGlobal.SOPClassGroup(SOPClassGroups.Services).Contains(DicomUid.ToUidString(abstractSyntax)))
						continue;

					context.RequestorSCPRole = true;
				}
			}

			association.Open(Node, Port, CallingAE, CalledAE);
			// The handler is attached only after Open succeeds. CloseAssociation removes an equal
			// delegate, since delegates with the same target and method compare as equal.
			association.ResponseReceived += new ResponseReceivedHandler(OnResponseReceived);

			// The query context is the first one requested
			if (!association.AgreedContexts.Exists(1))
				throw new DicomException((DicomStreamBase)null, 409, operation.ToString(), Root.ToString());
		}


		// Close an association
		void CloseAssociation(DicomAssociation association)
		{
			association.ResponseReceived -= new ResponseReceivedHandler(OnResponseReceived);
			association.Close();
		}


		/// <summary>
		/// Performs an image GET using RetrieveDataSet().
		/// </summary>
		public DicomDataSetCollection Get()
		{
			return Get(RetrieveDataSet());
		}
		

		/// <summary>
		/// Performs an image GET using the specified parameters.
		/// </summary>
		/// <param name="Request">DataSet containing query parameters.</param> 
		public DicomDataSetCollection Get(DicomDataSet Request)
		{
			ValidateQueryRoot();
			using (DicomAssociation association = new())
				return Get(association, Request);
		}

		// The C-GET on the given association
		internal DicomDataSetCollection Get(DicomAssociation association, DicomDataSet Request)
		{
			OpenAssociation(association, DicomOperation.C_GET);
			association.Get(Root, Request, NoBulkData);
			CloseAssociation(association);
			// The instances are read here, before the caller's using block disposes the
			// association.
			return association.ReturnedInstances;
		}


		/// <summary>
		/// Move a group of images using RetrieveDataSet().
		/// </summary>
		public DicomDataSet Move()
		{
			return Move(RetrieveDataSet());
		}

		
		/// <summary>
		/// Moves a group of images using the specified parameters.
		/// </summary>
		/// <param name="Request">DataSet containing query parameters.</param> 
		public DicomDataSet Move(DicomDataSet Request)
		{
			ValidateQueryRoot();
			using (DicomAssociation association = new())
				return Move(association, Request);
		}

		// The C-MOVE on the given association
		internal DicomDataSet Move(DicomAssociation association, DicomDataSet Request)
		{
			OpenAssociation(association, DicomOperation.C_MOVE);
			association.Move(Root, Destination, Request);
			CloseAssociation(association);
			// The last command holds the final move status, which is returned instead of any
			// images, because the images go to Destination.
			return association.LastCommand;
		}
		

		// Convert enumerated level to string
		internal string LevelToString(QueryLevel level)
		{
			// IMAGE is spelled out here, so this literal stays fixed even if the enum member name
			// or ToString behaviour changes.
			if (level == QueryLevel.IMAGE)
				return "IMAGE";

			return level.ToString();
		}


		/// <summary>
		/// Generates a retrieve DICOM DataSet using the properties.
		/// </summary>
		public DicomDataSet RetrieveDataSet()
		{
			DicomDataSet ds = new(ValidationOptions.Query);
			ds.SetString(Keyword.QueryRetrieveLevel, LevelToString(Level).ToUpper());

			// A composite instance retrieve is keyed only by the instance UID, and any patient,
			// study or series UIDs are ignored.
			if (Root == QueryRoot.CompositeInstance)
			{
				ds.SetString(Keyword.SOPInstanceUID, InstanceUID);

				if (Level != QueryLevel.FRAME)
					return ds;

				// Only the first frame selector that is set is sent, checked in the order simple,
				// calculated, then time. A FRAME level with none of them set throws.
				if (SimpleFrameList != null)
					ds.Add(Keyword.SimpleFrameList, SimpleFrameList);
				else if (CalculatedFrameList != null)
					ds.Add(Keyword.CalculatedFrameList, CalculatedFrameList);
				else if (FrameTimes != null)
					ds.Add(Keyword.TimeRange, FrameTimes);
				else
					throw new DicomException(550);

				return ds;
			}

			// Patient ID is a key only under the Patient root. Under the Study root, a retrieve
			// starts at the study UID.
			if (Root == QueryRoot.Patient)
				ds.SetString(Keyword.PatientID, PatientID);

			if (Level == QueryLevel.PATIENT)
				return ds;

			ds.SetString(Keyword.StudyInstanceUID, StudyUID);

			if (Level == QueryLevel.STUDY)
				return ds;

			ds.SetString(Keyword.SeriesInstanceUID, SeriesUID);

			if (Level == QueryLevel.SERIES)
				return ds;

			ds.SetString(Keyword.SOPInstanceUID, InstanceUID);
			return ds;
		}
		
		
		/// <summary>
		/// Generates a query DICOM DataSet using the properties.
		/// </summary>
		public DicomDataSet QueryDataSet()
		{
			DicomDataSet ds = new(ValidationOptions.Query);
			ds.SetString(Keyword.QueryRetrieveLevel, LevelToString(Level).ToUpper());
			ds.SetString(Keyword.PatientID, PatientID);
			// Empty attributes ask the peer to return these values without filtering on them.
			ds.AddEmptyAttribute(Keyword.RetrieveAETitle);

			// A patient-level query under the Patient root is the only case that leaves out the
			// study UID.
			if (Level != QueryLevel.PATIENT || Root != QueryRoot.Patient)
				ds.SetString(Keyword.StudyInstanceUID, StudyUID);

			// The enum values of Level and Root are compared directly, so patient demographics are
			// only requested when the level is the root's own top level, for example a PATIENT
			// query under the Patient root or a STUDY query under the Study root.
			if ((int)Level == (int)Root)
			{
				ds.SetString(Keyword.PatientName, Name);
				// Dates are normalised to the DA format before they are sent, so delimited input
				// such as a range is converted first.
				ds.SetString(Keyword.PatientBirthDate, DicomMediaUtilities.FormatValue(DateOfBirth, (CVRType)"DA"));
				ds.SetString(Keyword.PatientSex, Sex);
			}

			if (Level == QueryLevel.PATIENT)
				return ds;

			if (Level == QueryLevel.STUDY)
			{
				ds.SetString(Keyword.StudyDate, DicomMediaUtilities.FormatValue(StudyDate, (CVRType)"DA"));
				ds.AddEmptyAttribute(Keyword.StudyTime);
				ds.AddEmptyAttribute(Keyword.AccessionNumber);
				ds.AddEmptyAttribute(Keyword.StudyID);
				ds.AddEmptyAttribute(Keyword.ReferringPhysicianName);
				ds.AddEmptyAttribute(Keyword.StudyDescription);
				ds.AddEmptyAttribute(Keyword.PatientAge);
				ds.AddEmptyAttribute(Keyword.PatientSize);
				ds.AddEmptyAttribute(Keyword.PatientWeight);
				return ds;
			}

			ds.SetString(Keyword.SeriesInstanceUID, SeriesUID);

			if (Level == QueryLevel.SERIES)
			{
				ds.AddEmptyAttribute(Keyword.Modality);
				ds.AddEmptyAttribute(Keyword.SeriesDescription);
				ds.AddEmptyAttribute(Keyword.SeriesNumber);
				ds.AddEmptyAttribute(Keyword.BodyPartExamined);
				return ds;
			}

			// Levels beyond IMAGE, such as FRAME, fall through and return with only the
			// series-level keys.
			if (Level == QueryLevel.IMAGE)
			{
				ds.SetString(Keyword.SOPInstanceUID, InstanceUID);
				ds.AddEmptyAttribute(Keyword.SOPClassUID);
				ds.AddEmptyAttribute(Keyword.InstanceNumber);
				ds.AddEmptyAttribute(Keyword.SamplesPerPixel);
				ds.AddEmptyAttribute(Keyword.Rows);
				ds.AddEmptyAttribute(Keyword.Columns);
				ds.AddEmptyAttribute(Keyword.BitsAllocated);
				ds.AddEmptyAttribute(Keyword.BitsStored);
				ds.AddEmptyAttribute(Keyword.PixelRepresentation);
			}

			return ds;
		}
	}
}
