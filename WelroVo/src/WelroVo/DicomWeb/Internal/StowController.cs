/*
 * Accepts DICOM instances posted as a multipart HTTP body, parses them into data sets and hands
 * them to the current DicomWebServer for handling. Both POST actions read an async flag from the
 * query string and block on StowOperation. That method checks the content type, reads the parts,
 * checks study UIDs against the route value, raises the stow event and returns a multipart
 * response. OPTIONS answers CORS preflight for the same routes.
 */
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Http;
using Microsoft.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.WebUtilities;
using System;

namespace WelroVo.DicomWeb.Internal
{
    public class StowController : RestfulController
    {
        /// <summary>
        /// 262,144,000 bytes, used for both request limits and as the cap handed to
        /// RestfulResponse.
        /// </summary>
        private const int maxSize = 1024 * 1024 * 250;

        [Route(@"Stow/studies")]
        [HttpPost]
        [RequestSizeLimit(maxSize)]
        [RequestFormLimits(MultipartBodyLengthLimit = maxSize)]
        public IActionResult Post()
        {
            // A plain substring test on the raw query string, so any query containing "async=true"
            // enables awaited handling; a missing query string yields false.
            bool async = Request.QueryString.Value?.Contains("async=true") ?? false;
            // Result blocks the request thread until the whole store operation, including event
            // handling, finishes.
            return StowOperation(async).Result;
        }

        [Route(@"Stow/studies/{studyUID}")]
        [HttpPost]
        [RequestSizeLimit(maxSize)]
        [RequestFormLimits(MultipartBodyLengthLimit = maxSize)]
        [DisableFormValueBinding]
        public IActionResult Post(string studyUID)
        {
            bool async = Request.QueryString.Value?.Contains("async=true") ?? false;
            return StowOperation(async, studyUID).Result;
        }

        [HttpOptions(@"Stow/")]
        [HttpOptions(@"Stow/studies")]
        [HttpOptions(@"Stow/studies/{studyUID}")]
        public IActionResult Options()
        {
            return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers =
                {
                    { "Access-Control-Allow-Origin", "*" },
                    { "Access-Control-Max-Age", "86400" },
                    { "Access-Control-Allow-Methods", "POST" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            });
        }
         
        /// <summary>
        /// Removing the form value providers keeps model binding from reading the multipart body as
        /// a form, leaving Request.Body unread for MultipartReader.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
        private class DisableFormValueBindingAttribute : Attribute, IResourceFilter
        {
            public void OnResourceExecuting(ResourceExecutingContext context)
            {
                var factories = context.ValueProviderFactories;
                factories.RemoveType<FormValueProviderFactory>();
                factories.RemoveType<FormFileValueProviderFactory>();
                factories.RemoveType<JQueryFormValueProviderFactory>();
            }
            public void OnResourceExecuted(ResourceExecutedContext context) { }
        }
        
        async Task<IActionResult> StowOperation(bool async, string studyUID = null)
        {
            IActionResult result = null;
            DicomWebServer server;
            DicomDataSetCollection requestStudyList = null;
            StowEventArgs args = null;

            server = DicomWebServer.GetCurrent();

            // A non-multipart request is rejected with 400 before the body is touched.
            if (!IsMultipart(Request.ContentType))
            {
                ModelState.AddModelError("File", "The request couldn't be processed (Content Type is not multipart).");
                result = BadRequest(ModelState);
            }
            else
            {
                requestStudyList = new DicomDataSetCollection();

                try
                {
                    // Parsing reads the whole body here; any exception, such as a bad boundary or
                    // malformed part, falls to the catch below.
                    RestfulResponse response = new RestfulResponse(new MultipartReader(
                        GetMultipartBoundary(
                            MediaTypeHeaderValue.Parse(Request.ContentType),
                            4000),
                        HttpContext.Request.Body), maxSize);
                    response.ResolveInternalUris(true);
                    requestStudyList = response.Results;
                }
                catch (Exception e)
                {
                    // The exception message is passed back to the client inside a 400 model-state
                    // response.
                    ModelState.AddModelError("File", $"The request couldn't be processed ({e.Message}).");
                    result = BadRequest(ModelState);
                }

                if (result == null)
                {
                    // With a route UID, every parsed data set must carry that study UID; the first
                    // mismatch returns 409 at once, before any event is raised.
                    if (!string.IsNullOrEmpty(studyUID))
                        foreach (DicomDataSet requestStudy in requestStudyList)
                            if (requestStudy.StudyUID != studyUID)
                                return new HttpResponseMessageResult(CreateErrorResponse(
                                    HttpStatusCode.Conflict,
                                    $"Study Instance UID mismatch: UID specified - {studyUID}. Mismatching UID in Instance - {requestStudy.StudyUID}"));
                    
                    args = new StowEventArgs(requestStudyList, server, Request);

                    // The async flag chooses between awaiting the server's asynchronous handler
                    // and raising the synchronous event.
                    if (async) await server.InvokeStowAsync(args);
                    else server.RaiseStowReceived(args);

                    // The status is computed using the first data set's study UID only.
                    HttpStatusCode status = args.ComputeStatusCode(requestStudyList.First().StudyUID);

                    DicomDataSetCollection responseList = new DicomDataSetCollection();
                    // The response carries a single data set, the one the handlers left in
                    // args.ResponseDataset.
                    responseList.Add(args.ResponseDataset);

                    result = new HttpResponseMessageResult(
                        CreateMultipartResponse(
                            responseList,
                            (ds) => ContentTypeList.CreateFallback(),
                            null,
                            SelectContentType,
                            null,
                            status));
                }
            }

            // Either a 400 from validation or parsing, or the multipart response built above.
            return result;
        } 
    }
}
