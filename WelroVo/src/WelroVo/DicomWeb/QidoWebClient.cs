using System;
using System.Collections.Generic;
using System.Net;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// QIDO-RS client: searches the studies, series or instances of the service at Destination.
    /// </summary>
    public class QidoWebClient : DicomWebClient, IQidoWebClient
    {
        private int offset;
        private int limit = int.MaxValue;
        private bool useNamesInQuery = true;
        private bool includeAll;
        private bool useFuzzyMatching;

        public QidoWebClient(string Destination) : base(Destination)
        {
        }

        /// <summary>
        /// Query keys are sent as keywords (true) or as eight hex digits (false).
        /// </summary>
        public bool UseNamesInQuery { get => useNamesInQuery; set => useNamesInQuery = value; }

        /// <summary>
        /// The first match to return; zero sends no offset.
        /// </summary>
        public int Offset { get => offset; set => offset = value; }

        /// <summary>
        /// The most matches to return; int.MaxValue sends no limit.
        /// </summary>
        public int Limit { get => limit; set => limit = value; }

        /// <summary>
        /// Adds includefield=all, asking for every attribute the service returns at that level.
        /// </summary>
        public bool IncludeAll { get => includeAll; set => includeAll = value; }

        public bool UseFuzzyMatching { get => useFuzzyMatching; set => useFuzzyMatching = value; }

        /// <summary>
        /// Searches at Level (study, series or instance): every attribute of QueryDataSet but a
        /// top-level QueryRetrieveLevel becomes a matching or return key, and the study and series
        /// UIDs it holds narrow series and instance searches through the path. The roots of QIDO-RS
        /// are fixed by the level, so Root is not sent.
        /// </summary>
        /// <returns>The matches; empty when the service answers 204 No Content.</returns>
        public DicomDataSetCollection Query(DicomDataSet QueryDataSet, QueryRoot Root = QueryRoot.None, QueryLevel Level = QueryLevel.NONE)
        {
            string url = Destination.TrimEnd('/');
            string studyUID = QueryDataSet.StudyUID;
            string seriesUID = QueryDataSet.SeriesUID;
            switch (Level)
            {
                case QueryLevel.SERIES:
                    url += string.IsNullOrEmpty(studyUID) ? "/series" : "/studies/" + studyUID + "/series";
                    break;
                case QueryLevel.IMAGE:
                case QueryLevel.FRAME:
                    if (!string.IsNullOrEmpty(studyUID))
                        url += "/studies/" + studyUID + (string.IsNullOrEmpty(seriesUID) ? "" : "/series/" + seriesUID);
                    url += "/instances";
                    break;
                default:
                    url += "/studies";
                    break;
            }

            string query = "";
            QueryDataSet.ForEachAttribute(path =>
            {
                if (!(path.ParentAttributes.Count == 1 && path.TargetAttribute.KeywordCode == Keyword.QueryRetrieveLevel))
                    AppendSearchParameter(ref query, Encode(path, UseNamesInQuery));
            });
            if (Offset > 0)
                AppendSearchParameter(ref query, string.Format("offset={0}", Offset));
            if (Limit < int.MaxValue)
                AppendSearchParameter(ref query, string.Format("limit={0}", Limit));
            if (IncludeAll)
                AppendSearchParameter(ref query, "includefield=all");
            if (UseFuzzyMatching)
                AppendSearchParameter(ref query, "fuzzymatching=true");

            using (var client = CreateClient())
            {
                AddAcceptHeaders(client, RestfulResponse.XMLResponseMultiPart);
                Result = client.GetAsync(url + query).Result;
                if (Result.StatusCode == HttpStatusCode.NoContent)
                    return new DicomDataSetCollection();
                return new RestfulResponse(Result.Content).Results;
            }
        }
    }
}
