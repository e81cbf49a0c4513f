/*
 * Holds one QIDO-RS query for the server. The constructor takes the query-string pairs and reads
 * the paging values (limit, offset) and the fuzzy-matching flag from them. A handler can read the
 * pairs and headers, then fill Results and Warnings. QueryDataSet turns the pairs into a DICOM
 * query dataset, and includefield=all expands into a fixed key list for each level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;
using Microsoft.AspNetCore.Http;

namespace WelroVo.DicomWeb
{
	public class QidoEventArgs
	{
		private readonly List<KeyValuePair<string, string>> m_qidos;
		private readonly QueryLevel m_level;
		/// <summary>
		/// Keyword paths per query level that includefield=all adds as return keys; a dotted path
		/// names an attribute inside a sequence.
		/// </summary>
		private static readonly Dictionary<QueryLevel, List<string>> m_levelkeys = new Dictionary<QueryLevel, List<string>>()
		{
			{QueryLevel.STUDY, new List<string>(){
				"StudyDate",
				"StudyTime",
				"AccessionNumber",
				"ModalitiesInStudy",
				"ReferringPhysicianName",
				"PatientName",
				"PatientID",
				"StudyInstanceUID",
				"StudyID"
			}},
			{QueryLevel.SERIES, new List<string>(){
				"Modality",
				"StudyInstanceUID",
				"SeriesInstanceUID",
				"SeriesNumber",
				"Modality",
				"PerformedProcedureStepStartDate",
				"PerformedProcedureStepStartTime",
				"StudyInstanceUID",
				"StudyID",
				"REQUESTATTRIBUTESEQUENCE.SCHEDULEDPROCEDURESTEPID",
				"REQUESTATTRIBUTESEQUENCE.REQUESTEDPROCEDUREID"
			}},
			{QueryLevel.IMAGE, new List<string>(){
				"StudyInstanceUID",
				"SeriesInstanceUID",
				"SOPClassUID",
				"SOPInstanceUID",
				"InstanceNumber"
			}}
		};
		private readonly List<string> m_warnings = new List<string>();
		private DicomDataSetCollection m_result;
		private HttpRequest m_request;
		private int m_limit;
		private readonly IHeaderDictionary m_headers;
		private int m_offset;
		private readonly bool m_fuzzymatch;

		internal QidoEventArgs(List<KeyValuePair<string, string>> qido, QueryLevel level, DicomWebServer server, HttpRequest request)
		{
			m_qidos = qido;
			m_level = level;
			// With no limit the cap is Int32.MaxValue, which means no limit. With no offset,
			// paging starts at 0.
			Limit = qido.ParseInt("limit", Int32.MaxValue);
			Offset = qido.ParseInt("offset", 0);
			// When the key is missing, FirstOrDefault gives a default pair whose Value is null, so
			// fuzzy matching stays off unless the first entry is exactly "true" (case-sensitive).
			m_fuzzymatch = qido.FirstOrDefault(q => q.Key == "fuzzymatching").Value == "true";
			Request = request;
			m_headers = request.Headers;
		}

		public List<KeyValuePair<string, string>> QueryStrings => m_qidos;

		public QueryLevel Level => m_level;

		public List<string> Warnings => m_warnings;

		public DicomDataSetCollection Results { get => m_result; set => m_result = value; }

		public HttpRequest Request { get => m_request; private set => m_request = value; }

		public int Limit { get => m_limit; set => m_limit = value; }

		public IHeaderDictionary Headers { get => m_headers; }

		public int Offset { get => m_offset; set => m_offset = value; }

		public bool FuzzyMatching => m_fuzzymatch;

		public DicomDataSet QueryDataSet()
		{
			var dds = new DicomDataSet();
			// The level name is upper-cased for the QueryRetrieveLevel value, so STUDY becomes
			// "STUDY".
			dds.Add(Keyword.QueryRetrieveLevel, Level == QueryLevel.IMAGE ? "IMAGE" : Level.ToString().ToUpper());
			if (QueryStrings != null)
				foreach (var item in QueryStrings)
				{
					// Includefield entries add keys with null values, which request an attribute
					// back without matching on it. Every other pair becomes a match value on its
					// keyword path.
					if (item.Key == "includefield")
					{
						if (item.Value == "all")
							foreach (var key in m_levelkeys[this.Level].Select(k => RestfulController.ParseKeywordPath(k)))
								RestfulController.SetNestedValue(dds, key, null);
						else
							foreach (var key in RestfulController.ParseKeywordPath(item.Value))
								dds.Add(key, (object)null);
						continue;
					}
					else
						RestfulController.SetNestedValue(dds, RestfulController.ParseKeywordPath(item.Key), item.Value);
				}
			return dds;
		}
	}
}
