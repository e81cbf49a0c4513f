using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Carries one WADO retrieve request to the handler, which builds a query with MakeQuery and
    /// hands back the data through ReturnData.
    /// </summary>
    public class WadoEventArgs
    {
        #region Private Fields
        private readonly string studyUID, seriesUID, instanceUID;
        private readonly int[] frames;
        private readonly bool metaDataOnly;
        private readonly QueryLevel level;
        private string transferSyntax;
        private HttpRequest request;
        private List<ContentType> requestedContentTypes;
        private readonly IHeaderDictionary headers;
        #endregion

        #region Internal Fields
        internal bool framesReduced = false;
        internal IEnumerable<DicomDataSet> results;
        private WADOOption wadoOperation;

        #endregion

        #region Internal Constructors
        internal WadoEventArgs(HttpRequest _request, string QueryLevel, string _transferSyntax, bool _metaDataOnly, string _studyUID, string _seriesUID = null, string _instanceUID = null, string frames = null)
        {
            Request = _request;
            headers = _request.Headers;
            studyUID = _studyUID;
            seriesUID = _seriesUID;
            instanceUID = _instanceUID;
            metaDataOnly = _metaDataOnly;
            TransferSyntax = _transferSyntax;
            // Frames stays null when the text is null or empty. Each comma-separated item must be
            // an integer: "1,3" gives [1, 3], while "1,,3" or "a" makes int.Parse throw, and the
            // event is never created.
            if (!string.IsNullOrEmpty(frames))
            {
                var arr = frames.Split(',');
                this.frames = arr.Select(int.Parse).ToArray();
            }

            // Parsed after the fields are set; an unrecognised level string is handled by
            // ParseQueryLevel.
            level = TransferSyntaxLister.ParseQueryLevel(QueryLevel);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// The type of WADO operation being requested ('rendered', 'thumbnail', 'metadata or 'file')
        /// </summary>
        public WADOOption WadoOperation { get => wadoOperation; internal set => wadoOperation = value; }

        /// <summary>
        /// The Study instance UID being requested (may be null)
        /// </summary>
        public string StudyUID => studyUID;

        /// <summary>
        /// The Series instance UID being requested (may be null)
        /// </summary>
        public string SeriesUID => seriesUID;

        /// <summary>
        /// The SOP instance UID being requested (may be null)
        /// </summary>
        public string InstanceUID => instanceUID;

        /// <summary>
        /// The Frame(s) being requested (may be null)
        /// </summary>
        public int[] Frames => frames;

        /// <summary>
        /// Indicates whether only the attributes minus the pixel data are requested
        /// </summary>
        public bool MetaDataOnly => metaDataOnly;

        /// <summary>
        /// The level of the request (either study, series, image or frame). This defines the entries in the results dataset.
        /// </summary>
        public QueryLevel Level => level;

        /// <summary>
        /// The requested transfer syntax for the network stream (only used in WADO URI)
        /// </summary>
        public string TransferSyntax { get => transferSyntax; set => transferSyntax = value; }

        /// <summary>
        /// The ASP.NET context of the request
        /// </summary>
        public HttpRequest Request { get => request; private set => request = value; }

        /// <summary>
        /// The MIME types that the client wants back
        /// </summary>
        public List<ContentType> RequestedContentTypes { get => requestedContentTypes; set => requestedContentTypes = value; }

        /// <summary>
        /// The HTTP request headers
        /// </summary>
        public IHeaderDictionary Headers => headers;
        #endregion

        #region Public Methods
        /// <summary>
        /// Builds a database query from the arguments of this event
        /// </summary>
        /// <param name="UseInstanceRoot">True if the root has to be set to instance root (for images or frames)</param>
        /// <returns>The DicomQuery corresponding to the HTTP arguments of this event</returns>
        public DicomQuery MakeQuery(bool UseInstanceRoot)
        {
            // All three UIDs are copied as given, and a null one is passed on to the query
            // unchanged.
            var q = new DicomQuery
            {
                Root = QueryRoot.Study,
                Level = Level,
                StudyUID = StudyUID,
                SeriesUID = SeriesUID,
                InstanceUID = InstanceUID
            };

            // The composite-instance root is only used for image or frame level. Study and series
            // requests keep the study root even when UseInstanceRoot is true.
            if (UseInstanceRoot && (Level == QueryLevel.IMAGE || Level == QueryLevel.FRAME))
            {
                q.Root = QueryRoot.CompositeInstance;
                // A frame list forces frame level, even if the request level was IMAGE. NoBulkData
                // is set only when no frames are given, so metadata-only has no effect on frame
                // queries.
                if (Frames != null)
                {
                    q.Level = QueryLevel.FRAME;
                    q.SimpleFrameList = Frames;
                }
                else
                {
                    q.NoBulkData = MetaDataOnly;
                }
            }

            return q;
        }

        /// <summary>
        /// Essential method to pass the results to the caller!
        /// </summary>
        /// <param name="Results">The requested data</param>
        /// <param name="FramesReduced">True if the results was meant for single frames, but a full image was retieved</param>
        public void ReturnData(IEnumerable<DicomDataSet> Results, bool FramesReduced)
        {
            // The handler has to call this; otherwise results stays null. FramesReduced tells the
            // caller that whole images were returned in place of the requested frames.
            results = Results;
            framesReduced = FramesReduced;
        }
        #endregion
    }
}
