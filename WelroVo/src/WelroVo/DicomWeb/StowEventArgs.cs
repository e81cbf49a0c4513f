using System;
using System.Net;
using Microsoft.AspNetCore.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Carries one STOW-RS upload to the handler, which reports each dataset through SetSuccess or
    /// SetFailed before the status is computed.
    /// </summary>
    public class StowEventArgs
    {
        #region Private Fields
        private readonly DicomDataSetCollection dataSets;
        private readonly IHeaderDictionary headers;
        private readonly DicomDataSet responseDataset = new DicomDataSet();
        private readonly DicomDataSetCollection okSopSequence = new DicomDataSetCollection();
        private readonly DicomDataSetCollection failedSopSequence = new DicomDataSetCollection();
        private string wadoBaseUrl;
        private HttpRequest request;
        #endregion

        #region Constructors
        internal StowEventArgs(DicomDataSetCollection _dataSets, DicomWebServer _server, HttpRequest _request)
        {
            headers = _request.Headers;
            dataSets = _dataSets;
            WadoBaselUrl = _server.WadoUrlForStow;
            Request = _request;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// The datasets submitted in the request
        /// </summary>
        public DicomDataSetCollection DataSets => dataSets;

        /// <summary>
        /// The HTTP headers of the STOW-RS request
        /// </summary>
        public IHeaderDictionary Headers => headers;
        #endregion

        #region Internal Properties
        /// <summary>
        /// The base WADO URL where datasets can be retrieved from
        /// </summary>
        internal string WadoBaselUrl { get => wadoBaseUrl; set => wadoBaseUrl = value; }

        internal DicomDataSet ResponseDataset => responseDataset;

        internal DicomDataSetCollection OK_SOP_Sequence => okSopSequence;

        internal DicomDataSetCollection Failed_SOP_Sequence => failedSopSequence;
        #endregion

        #region Public Methods
        /// <summary>
        /// The HTTP request
        /// </summary>
        public HttpRequest Request { get => request; private set => request = value; }

        /// <summary>
        /// Set a dataset as failed (will be written in the response object)
        /// </summary>
        /// <param name="DataSet">The failed dataset (needs the SOPClass and SOPInstanceUID)</param>
        /// <param name="Reason">The failure reason</param>
        public void SetFailed(DicomDataSet DataSet, int Reason)
        {
            // Each call appends a new entry, so reporting the same dataset twice gives two failure
            // items, and the count check in ComputeStatusCode is affected.
            var item = new DicomDataSet
            {
                { Keyword.ReferencedSOPClassUID, DataSet.SOPClass },
                { Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID },
                { Keyword.FailureReason, Reason }
            };
            Failed_SOP_Sequence.Add(item);
        }

        /// <summary>
        /// Set a dataset as accepted (will be written in the response object)
        /// </summary>
        /// <param name="DataSet">The accepted dataset (needs the SOPClass and SOPInstanceUID)</param>
        public void SetSuccess(DicomDataSet DataSet)
        {
            // The retrieve URL is built by plain concatenation, so a null StudyUID or SeriesUID
            // leaves an empty path segment.
            var item = new DicomDataSet
                {
                    { Keyword.ReferencedSOPClassUID, DataSet.SOPClass },
                    { Keyword.ReferencedSOPInstanceUID, DataSet.InstanceUID },
                    { Keyword.RetrieveURL, WadoBaselUrl + "/studies/" + DataSet.StudyUID + "/series/" + DataSet.SeriesUID + "/instances/" + DataSet.InstanceUID}
                };
            OK_SOP_Sequence.Add(item);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Fills ResponseDataset and picks the HTTP status by comparing the reported outcomes with
        /// the number of submitted datasets.
        /// </summary>
        internal HttpStatusCode ComputeStatusCode(string StudyInstanceUID)
        {
            // Each sequence is attached only when it has entries, so an empty sequence never
            // reaches the response. Calling this twice would add the sequences again, so it should
            // run once per request.
            if (OK_SOP_Sequence.Count > 0)
                ResponseDataset.Add(Keyword.ReferencedSOPSequence, OK_SOP_Sequence);

            if (Failed_SOP_Sequence.Count > 0)
                ResponseDataset.Add(Keyword.FailedSOPSequence, Failed_SOP_Sequence);

            // Checked before the partial case, so a request where every dataset failed returns
            // 500. An empty request with nothing failed also lands here, because 0 equals 0.
            if (Failed_SOP_Sequence.Count == DataSets.Count)
                return HttpStatusCode.InternalServerError;

            // Any dataset neither accepted nor failed also counts as a shortfall here, so a mix of
            // outcomes or unreported datasets gives 202. For example, 3 sent, 2 ok, 1 failed
            // returns Accepted.
            if (OK_SOP_Sequence.Count != DataSets.Count)
                return HttpStatusCode.Accepted;

            // The study-level retrieve URL is added only when every dataset was accepted. It uses
            // "/studies/" without the "/wado" segment that SetSuccess puts in each instance URL.
            ResponseDataset.Add(Keyword.RetrieveURL, WadoBaselUrl + "/studies/" + StudyInstanceUID);
            return HttpStatusCode.OK;
        }
        #endregion
    }
}
