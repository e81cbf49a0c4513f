using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using WelroVo.Enums;
using Microsoft.AspNetCore.Http;

namespace WelroVo.DicomWeb
{
	/// <summary>
	/// The event arguments sent to the handler methods of a <see cref="WorklistServer"/> when a worklist SCU has made a request.
	/// </summary>
	public class WorklistEventArgs
	{
		/// <summary>
		/// The worklist operation.
		/// </summary>
		public WorkItemOperation Operation { get; private set; }

		/// <summary>
		/// The worklist item UID, if any.
		/// </summary>
		public string WorkItemUID { get; internal set; }

		/// <summary>
		/// The transaction UID.
		/// </summary>
		public string TransactionUID { get; private set; }

		/// <summary>
		/// If <see cref="Operation"/> is "Create" or "Update", the worklist item.
		/// </summary>
		public DicomDataSet WorkItem { get; private set; }

		/// <summary>
		/// If <see cref="Operation"/> is "Cancel", the reason for cancellation.
		/// </summary>
		public DicomDataSet ReasonForCancellation { get; private set; }

		/// <summary>
		/// The HTTP request.
		/// </summary>
		public HttpRequest Request { get; private set; }

		/// <summary>
		/// In an operation on the core service, the query strings.
		/// </summary>
		public List<KeyValuePair<string, string>> QueryStrings { get; internal set; }

		/// <summary>
		/// In an operation on the core service, defines the roots of queries that should be searched.
		/// </summary>
		public QueryRoot Root { get; private set; }

		/// <summary>
		/// In an operation on the core service, defines the lowest level searched on in a query.
		/// </summary>
		public QueryLevel Level { get; private set; }

		/// <summary>
		/// In a subscription, the encoding for responses.
		/// </summary>
		public string TransferSyntax { get; set; }

		/// <summary>
		/// In a query, a list of preferred encodings to send the DICOM in, presented in the order indicated in the request.
		/// </summary>
		public List<ContentType> RequestedContentTypes { get; set; }

		/// <summary>
		/// In a query, the headers in the request.
		/// </summary>
		public IHeaderDictionary Headers { get; }

		/// <summary>
		/// In a query, the number of results to include.
		/// </summary>
		public int Limit { get; set; }

		/// <summary>
		/// In a query, the zero-based index throughout the results to begin reporting on.
		/// </summary>
		public int Offset { get; set; }

		/// <summary>
		/// In a query, the results.
		/// </summary>
		public DicomDataSetCollection Results { get; set; }

		/// <summary>
		/// In a query, warnings about non-standard features used in the query, e.g. searching on UIDs not defined in Part 6.
		/// </summary>
		public List<string> Warnings { get; } = new List<string>();

		/// <summary>
		/// In a query, whether to perform fuzzy matching.
		/// </summary>
		public bool FuzzyMatching { get; }

		/// <summary>
		/// In a subscription, the DICOM AE Title corresponding to the atom feed subscriber.
		/// </summary>
		public string SubscriberAETitle { get; internal set; }

		/// <summary>
		/// In a subscription, whether to lock this acquired worklist item against deletion, attaching a non-null process UID to the channel.
		/// </summary>
		public bool DeletionLock { get; internal set; }

		/// <summary>
		/// In a subscription, the type of compound AE to subscribe as.
		/// </summary>
		public SubscribeTargetResource SubscribeTargetResource { get; internal set; }

		internal WorklistEventArgs(WorkItemOperation operation)
		{
			Operation = operation;
			// Every constructor starts from 500 so that a handler that never calls SetSuccess or
			// SetFailed produces an error response rather than a false success.
			Status = HttpStatusCode.InternalServerError;
		}

		internal WorklistEventArgs(WorkItemOperation operation, DicomDataSet workItem, HttpRequest request, string transactionUID)
		{
			Operation = operation;
			Headers = request.Headers;
			// A cancellation request carries its reason data set in the work item argument, so
			// exactly one of WorkItem and ReasonForCancellation is set.
			if (operation == WorkItemOperation.RequestCancellation)
				ReasonForCancellation = workItem;
			else
				WorkItem = workItem;
			Request = request;
			Status = HttpStatusCode.InternalServerError;
			// The last argument is read as the transaction UID only for ChangeState and Update;
			// for every other operation it is stored as the work item UID, so callers pass
			// whichever UID the route supplied.
			if (operation == WorkItemOperation.ChangeState || operation == WorkItemOperation.Update)
				TransactionUID = transactionUID;
			else
				WorkItemUID = transactionUID;
		}

		internal WorklistEventArgs(WorkItemOperation operation, string workItemUID, string transferSyntaxUID, HttpRequest request)
		{
			Operation = operation;
			Headers = request.Headers;
			WorkItemUID = workItemUID;
			Request = request;
			TransferSyntax = transferSyntaxUID;
			Status = HttpStatusCode.InternalServerError;
		}

		internal WorklistEventArgs(WorkItemOperation operation, List<KeyValuePair<string, string>> queryStrings, QueryRoot root, QueryLevel level, HttpRequest request)
		{
			Operation = operation;
			Headers = request.Headers;
			Request = request;
			Status = HttpStatusCode.InternalServerError;
			Root = root;
			Level = level;
			QueryStrings = queryStrings;
			// A missing or unparsable "limit" is expected to fall back to Int32.MaxValue, which
			// leaves the result count uncapped; a missing "offset" starts at the first result.
			Limit = queryStrings.ParseInt("limit", Int32.MaxValue);
			Offset = queryStrings.ParseInt("offset", 0);
			// Only the first "fuzzymatching" entry counts, and only the exact lowercase value
			// "true" turns matching on; "True", "1" or a missing key all leave it false.
			FuzzyMatching = queryStrings.FirstOrDefault(q => q.Key == "fuzzymatching").Value == "true";
		}

		/// <summary>
		/// The data set that will be sent back to the requester with the appropriate HTTP response.
		/// </summary>
		internal DicomDataSet ResponseDataSet { get; set; }

		/// <summary>
		/// In an operation that requires an HTTP response, the required HTTP response status code.
		/// </summary>
		internal HttpStatusCode Status { get; set; }

		/// <summary>
		/// Specifies that the worklist operation has completed successfully and the handler wishes to send a success response.
		/// In the case of a REST request, causes an HTTP 200 response.
		/// </summary>
		public void SetSuccess()
		{
			// A status of 0 is placed in the response data set alongside the HTTP 200.
			ResponseDataSet = new DicomDataSet { { Keyword.Status, 0 } };
			Status = HttpStatusCode.OK;
		}

		/// <summary>
		/// Specifies that the worklist operation threw an error, and sets the status number that should be sent back to the worklist SCU.
		/// </summary>
		/// <param name="status">The error status.</param>
		/// <param name="errorComment">If not null or empty, an optional error comment to send back to the requester.</param>
		/// <see cref="Status"/>
		public void SetFailed(int status, string errorComment = null)
		{
			ResponseDataSet = new DicomDataSet { { Keyword.Status, status } };
			if (!String.IsNullOrEmpty(errorComment))
				ResponseDataSet.Add(Keyword.ErrorComment, errorComment);
			// Any DICOM failure status still maps to HTTP 500; the specific code travels only in
			// the response data set.
			Status = HttpStatusCode.InternalServerError;
		}

		/// <summary>
		/// In a query operation, converts the query strings to a data set that may be parsed by the database engine.
		/// </summary>
		public DicomDataSet QueryDataSet()
		{
			var dataSet = new DicomDataSet();
			// The level is written before any query terms, so it is present even when QueryStrings
			// is null and the returned data set holds nothing else.
			dataSet.Add(Keyword.QueryRetrieveLevel, Level == QueryLevel.IMAGE ? "IMAGE" : Level.ToString().ToUpper());
			if (QueryStrings == null)
				return dataSet;
			foreach (var queryString in QueryStrings)
			{
				if (queryString.Key == "includefield")
				{
					if (queryString.Value == "all")
					{
						// "includefield=all" expands to every key in _supportedReturnKeys, each
						// added with a null value so it is requested back without constraining the
						// match.
						foreach (var keyword in _supportedReturnKeys.Select(k => RestfulController.ParseKeywordPath(k)))
						{
							RestfulController.SetNestedValue(dataSet, keyword, null);
						}
					}
					else
					{
						// Any other includefield value names a single attribute to return, again
						// added with no value so it does not filter.
						var keyword = RestfulController.ParseKeywordPath(queryString.Value);
						RestfulController.SetNestedValue(dataSet, keyword, null);
					}
				}
				else
				{
					// Every other key is treated as an attribute to match, with the query string
					// value as the matching value.
					var code = RestfulController.ParseKeywordPath(queryString.Key);
					var value = queryString.Value;
					RestfulController.SetNestedValue(dataSet, code, value);
				}
			}
			return dataSet;
		}

		/// <summary>
		/// Dotted entries name an attribute inside a sequence, in the form Sequence.Attribute.
		/// </summary>
		private static readonly List<string> _supportedReturnKeys = new List<string>(15)
		{
			Keyword.SpecificCharacterSet.ToString(),
			Keyword.SOPClassUID.ToString(),
			Keyword.SOPInstanceUID.ToString(),
			Keyword.ProcedureStepState.ToString(),
			$"{Keyword.ScheduledStationNameCodeSequence}.{Keyword.CodeValue}",
			$"{Keyword.ScheduledStationNameCodeSequence}.{Keyword.CodingSchemeDesignator}",
			$"{Keyword.ScheduledStationNameCodeSequence}.{Keyword.CodeMeaning}",
			Keyword.StudyInstanceUID.ToString(),
			Keyword.PatientName.ToString(),
			Keyword.PatientID.ToString(),
			Keyword.PatientSex.ToString(),
			Keyword.PatientBirthDate.ToString(),
			Keyword.StudyDate.ToString(),
			Keyword.StudyDescription.ToString(),
			Keyword.AccessionNumber.ToString()
		};
	}
}
