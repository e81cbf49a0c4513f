/*
 * Answers DICOMweb GET requests for native DICOM data at study, series, instance and frame level,
 * and answers CORS preflight requests on those paths. Each GET overload names the resource level
 * from which route segments are present and checks the query for an async flag, then passes
 * everything to GetResult. GetResult builds the offered content types and raises the WADO event on
 * the current DicomWebServer, either directly or awaited. It then records the transfer syntax the
 * handlers settled on and packs the data sets they returned into a multipart reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using WelroVo.DicomWeb;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRSController : RestfulController
    {
        string _transferSyntax;
        /// <summary>
        /// Set only by GetResult, from the event args after the handlers have run, so it holds the
        /// handlers' final transfer syntax for the last request this instance served.
        /// </summary>
        internal string TransferSyntax
        {
            get { return _transferSyntax; }
            private set { _transferSyntax = value; }
        }
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID, string instanceUID)
        {
            // The instances route without a trailing UID binds instanceUID as null, so that
            // request is treated as a series-level retrieval.
            var text = string.IsNullOrWhiteSpace(instanceUID) ? "series" : "instances";
            // This is a substring test, so any query containing "async=true" (e.g.
            // "?x=1&async=true") picks the awaited path; a missing query string gives false.
            var async = Request.QueryString.Value?.Contains("async=true") ?? false;
            // Blocks until GetResult's task completes and returns its result.
            return GetResult(async, text, studyUID, seriesUID, instanceUID).Result;
        }
        [HttpGet]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frameNumber}")]
        public IActionResult Get(string studyUID, string seriesUID, string instanceUID, string frameNumber)
        {
            var async = Request.QueryString.Value?.Contains("async=true") ?? false;
            // Both frame routes use the "frames" level, and frameNumber is handed on as the raw
            // route string.
            return GetResult(async, "frames", studyUID, seriesUID, instanceUID, frameNumber).Result;
        }
        [HttpGet]
        [Route("WADO/studies/{studyUID}/series")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}")]
        public IActionResult Get(string studyUID, string seriesUID)
        {
            // A missing seriesUID means the bare series route, which is answered at study level.
            var text = string.IsNullOrWhiteSpace(seriesUID) ? "studies" : "series";
            var async = Request.QueryString.Value?.Contains("async=true") ?? false;
            return GetResult(async, text, studyUID, seriesUID).Result;
        }
        [HttpGet]
        [Route("WADO/studies/{studyUID}")]
        public IActionResult Get(string studyUID)
        {
            var async = Request.QueryString.Value?.Contains("async=true") ?? false;
            return GetResult(async, "studies", studyUID).Result;
        }
        [HttpOptions("WADO/")]
        [HttpOptions("WADO/studies/{studyUID}")]
        [HttpOptions("WADO/studies/{studyUID}/series")]
        [HttpOptions("WADO/studies/{studyUID}/series/{seriesUID}")]
        [HttpOptions("WADO/studies/{studyUID}/series/{seriesUID}/instances")]
        [HttpOptions("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}")]
        [HttpOptions("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frameNumber}")]
        [HttpOptions("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames")]
        public IActionResult Options()
        {
            // The preflight reply allows any origin and only GET, and lets clients cache it for
            // 86400 seconds, which is one day.
            return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers = {
                    {
                        "Access-Control-Allow-Origin",
                        "*"
                    },
                    {
                        "Access-Control-Max-Age",
                        "86400"
                    },
                    {
                        "Access-Control-Allow-Methods",
                        "GET"
                    },
                    {
                        "Access-Control-Allow-Headers",
                        "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers"
                    }
                }
            });
        }
        async Task<IActionResult> GetResult(bool async, string resourceName, string studyInstanceUID, string seriesInstanceUID = null, string sopInstanceUID = null, string frameNumberString = null)
        {
            DicomWebServer server = DicomWebServer.GetCurrent();
            // Every level needs a study UID; an empty one gives 400 before any handler is raised.
            if (string.IsNullOrEmpty(studyInstanceUID))
                return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
            ContentTypeList visibleTypes = ContentTypeList.ParseContentTypes(TransferSyntaxLister.GetTransferSyntaxes(true, true));
            // lct copies visibleTypes and adds the generally visible content types, so Accept
            // negotiation can match either set.
            ContentTypeList lct = new ContentTypeList(visibleTypes);
            lct.AddRange(TransferSyntaxLister.VisibleContentTypes());
            WadoEventArgs e = new WadoEventArgs(Request, resourceName, SelectContentType(lct).TransferSyntax, false, studyInstanceUID, seriesInstanceUID, sopInstanceUID, frameNumberString);
            // Handlers also receive every media type the client accepts, not only the chosen one.
            e.RequestedContentTypes = GetAcceptedMediaTypes().ToList();
            e.WadoOperation = WADOOption.NativeDICOM;
            // Results are read right after this branch, so handlers must have filled e.results by
            // the time either call returns.
            if (!async)
            {
                server.RaiseWadoReceived(e);
            }
            else
            {
                await server.InvokeWadoAsync(e);
            }
            var sets = e.results;
            TransferSyntax = e.TransferSyntax;

            // Each data set's media types come from visibleTypes, the multipart candidates are
            // always VisibleContentTypes whatever arguments are passed, and bulk data links are
            // built by the server.
            var response = CreateMultipartResponse(sets, ds => visibleTypes.ForDataSet(ds),
                (multi, transferSyntax) => TransferSyntaxLister.VisibleContentTypes(),
                SelectContentType, server.GetBulkDataUrl, HttpStatusCode.OK);
            return new HttpResponseMessageResult(response);
        }
    }
}
