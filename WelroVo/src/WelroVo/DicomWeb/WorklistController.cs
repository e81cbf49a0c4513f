/*
 * Receives worklist work item requests over HTTP and hands each one to the current DicomWebServer
 * as a WorklistEventArgs event, whose handler does the actual work. Every public action blocks on
 * a private async counterpart through .Result. The create, update, change-state and cancel routes
 * read a multipart body into a DicomDataSetCollection, check the dataset count and UIDs, raise the
 * event, then wrap the handler's ResponseDataSet and Status in a multipart response. Search and
 * retrieve take their input from the URL and return the handler's Results. When the body cannot be
 * read, or a search or retrieve fails, an error event lets the handler supply its own 400 message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using WelroVo.Enums;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using System.Net.Http.Headers;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Security.Claims;

namespace WelroVo.DicomWeb
{
    public class WorklistController : RestfulController
    {
        /// <summary>
        /// 26214400 bytes is 25 × 1024 × 1024, the body limit passed to the RestfulResponse built
        /// by each of the four body-reading routes.
        /// </summary>
        const int maximumMultipartBodyLength = 26214400;    //25 MB

        /// <summary>
        /// One preflight handler serves five routes and answers each with 200 plus CORS headers,
        /// whatever the route parameters hold.
        /// </summary>
        [HttpOptions("workitems/{transactionUID}")]
        [HttpOptions("Worklist/")]
        [HttpOptions("workitems/{workItemUID}/cancelrequest")]
        [HttpOptions("workitems/")]
        [HttpOptions("workitems/{transactionUID}/state")]
        public IActionResult Options()
        {
            // The headers go on an HttpResponseMessage, which HttpResponseMessageResult turns into
            // the MVC response.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("Access-Control-Allow-Origin", "*");
            // 86400 seconds is 24 hours, so a browser may reuse this preflight answer for a day.
            response.Headers.Add("Access-Control-Max-Age", "86400");
            // DELETE is not listed, so a browser blocks cross-origin DELETE calls to these routes
            // after preflight.
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, PUT");
            response.Headers.Add("Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers");
            return new HttpResponseMessageResult(response);
        }

        /// <summary>
        /// As in the other DICOMweb routes, "async=true" in the query awaits the async handlers.
        /// </summary>
        bool UseAsyncEvents => Request.QueryString.Value?.Contains("async=true") ?? false;

        /// <summary>
        /// Creates a work item from the posted multipart body; the call blocks until the async path
        /// finishes.
        /// </summary>
        [HttpPost]
        [Route("workitems/")]
        public IActionResult CreateWorkItem()
        {
            return CreateWorkItemAsync().Result;
        }

        /// <summary>
        /// The only caller passes no argument, so resourceLocation is null on this route, the UID
        /// must come from the dataset, and the mismatch and copy steps below never fire.
        /// </summary>
        async Task<IActionResult> CreateWorkItemAsync(string resourceLocation = null)
        {
            WorklistEventArgs eventArgs = null;

            // The same server instance receives both the worklist and the error events for this
            // request.
            DicomWebServer webServer = DicomWebServer.GetCurrent();
            // Starts as an empty collection; the try block replaces it, and on failure the method
            // returns before reading it.
            DicomDataSetCollection reader = new DicomDataSetCollection();

            try
            {
                // The boundary comes from the request Content-Type; a header that cannot be
                // parsed, or a body that does not fit the reader, throws into the catch below.
                RestfulResponse payload = new RestfulResponse(new MultipartReader(GetMultipartBoundary(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(Request.ContentType), 4000), HttpContext.Request.Body), maximumMultipartBodyLength);
                payload.ResolveInternalUris(true);
                reader = payload.Results;
            }
            catch (Exception ex)
            {
                // The text tag tells error handlers which worklist operation failed.
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: Create", ex);

                // With async=true the error handlers are awaited; otherwise the event is raised
                // synchronously.
                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                // A handler's custom message is used only when it set both the name and the
                // description; if either is empty, the exception text is returned instead.
                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    ModelState.AddModelError("Payload", $"The request couldn't be processed ({ex.Message}).");
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }

            // An empty body, or one with no datasets, goes to the else branch and returns 400.
            if (reader.Any())
            {
                // Exactly one dataset is accepted; two or more are rejected before any UID check.
                if (reader.Count > 1)
                {
                    ModelState.AddModelError("Payload", $"Only a single WorkItem is allowed");
                    return BadRequest(ModelState);
                }

                DicomDataSet dataSet = reader.First();

                // A UID must come from the route or the dataset. For example, a null
                // resourceLocation and an empty InstanceUID give 400 "WorkItem UID missing".
                if (string.IsNullOrEmpty(resourceLocation) && string.IsNullOrEmpty(dataSet.InstanceUID))
                {
                    ModelState.AddModelError("Payload", $"WorkItem UID missing");
                    return BadRequest(ModelState);
                }

                // When both are set they must be equal; "1.2" in the route and "1.3" in the
                // dataset give 400 "WorkItem UID mismatch".
                if (!string.IsNullOrEmpty(resourceLocation) && !string.IsNullOrEmpty(dataSet.InstanceUID) && !string.Equals(resourceLocation, dataSet.InstanceUID))
                {
                    ModelState.AddModelError("Payload", $"WorkItem UID mismatch");
                    return BadRequest(ModelState);
                }

                // A route-only UID is written into the dataset, so the handler always sees
                // InstanceUID set.
                if (string.IsNullOrEmpty(dataSet.InstanceUID) && !string.IsNullOrEmpty(resourceLocation))
                {
                    dataSet.InstanceUID = resourceLocation;
                }

                // The handler is expected to fill ResponseDataSet and Status, which form the reply
                // below.
                eventArgs = new WorklistEventArgs(WorkItemOperation.Create, dataSet, Request, dataSet.InstanceUID);

                if (UseAsyncEvents)
                    await webServer.InvokeWorklistAsync(eventArgs);
                else
                    webServer.RaiseWorklistReceived(eventArgs);

                // The reply carries just the handler's one response dataset.
                DicomDataSetCollection collection = new DicomDataSetCollection();
                collection.Add(eventArgs.ResponseDataSet);

                // The fallback content type is used for the dataset, no bulk data URL callback is
                // given, and the HTTP status is whatever the handler left in eventArgs.Status.
                return new HttpResponseMessageResult(CreateMultipartResponse(collection, contentItem => ContentTypeList.CreateFallback(), null, SelectContentType, null, eventArgs.Status));
            }
            else
            {
                ModelState.AddModelError("Payload", $"No WorkItem found in payload");
                return BadRequest(ModelState);
            }
        }


        /// <summary>
        /// Updates a work item named in the route; the route value is named transactionUID but
        /// travels to the handler as the target UID.
        /// </summary>
        [HttpPost]
        [Route("workitems/{transactionUID}")]
        public IActionResult UpdateWorkitemState(string transactionUID)
        {
            return UpdateWorkitemStateAsync(transactionUID).Result;
        }

        async Task<IActionResult> UpdateWorkitemStateAsync(string transactionUID)
        {
            WorklistEventArgs eventArgs = null;

            // An empty route value is rejected before the body is read.
            if (string.IsNullOrEmpty(transactionUID))
            {
                ModelState.AddModelError("transactionUID", "transactionUID cannot be null");
                return BadRequest(ModelState);
            }

            DicomWebServer webServer = DicomWebServer.GetCurrent();
            DicomDataSetCollection reader = new DicomDataSetCollection();

            try
            {
                RestfulResponse payload = new RestfulResponse(new MultipartReader(GetMultipartBoundary(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(Request.ContentType), 4000), HttpContext.Request.Body), maximumMultipartBodyLength);
                payload.ResolveInternalUris(true);
                reader = payload.Results;
            }
            catch (Exception ex)
            {
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: Update", ex);

                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    // Unlike the create route, the default error key is this fixed phrase and the
                    // value is the bare exception message.
                    ModelState.AddModelError("Error handling Worklist Update", ex.Message);
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }

            if (reader.Any())
            {
                // Only one dataset may describe the changes to the target work item.
                if (reader.Count > 1)
                {
                    ModelState.AddModelError("Payload", $"Only a single payload is allowed to update target Workitem");
                    return BadRequest(ModelState);
                }

                DicomDataSet dataSet = reader.First();

                // A dataset with no elements would change nothing, so it is rejected with 400.
                if (!dataSet.Any())
                {
                    ModelState.AddModelError("Payload", $"Payload must contain at least 1 element that is to be modified on target WorkItem");
                    return BadRequest(ModelState);
                }

                // The dataset is passed as sent; unlike create, no UID is copied into it, and the
                // target comes only from the route.
                eventArgs = new WorklistEventArgs(WorkItemOperation.Update, dataSet, Request, transactionUID);

                if (UseAsyncEvents)
                    await webServer.InvokeWorklistAsync(eventArgs);
                else
                    webServer.RaiseWorklistReceived(eventArgs);

                DicomDataSetCollection collection = new DicomDataSetCollection();
                collection.Add(eventArgs.ResponseDataSet);

                return new HttpResponseMessageResult(CreateMultipartResponse(collection, contentItem => ContentTypeList.CreateFallback(), null, SelectContentType, null, eventArgs.Status));
            }
            else
            {
                ModelState.AddModelError("Payload", $"No payload");
                return BadRequest(ModelState);
            }
        }


        /// <summary>
        /// Changes a work item's procedure step state; the body must carry the new state and a
        /// TransactionUID, either in the body or in the route.
        /// </summary>
        [HttpPut]
        [Route("workitems/{transactionUID}/state")]
        public IActionResult ChangeWorkitemState(string transactionUID)
        {
            return ChangeWorkitemStateAsync(transactionUID).Result;
        }

        /// <summary>
        /// There is no early check on the route value here, because a TransactionUID in the dataset
        /// can stand in for it.
        /// </summary>
        async Task<IActionResult> ChangeWorkitemStateAsync(string transactionUID)
        {
            WorklistEventArgs eventArgs = null;

            DicomWebServer webServer = DicomWebServer.GetCurrent();
            DicomDataSetCollection reader = new DicomDataSetCollection();

            try
            {
                RestfulResponse payload = new RestfulResponse(new MultipartReader(GetMultipartBoundary(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(Request.ContentType), 4000), HttpContext.Request.Body), maximumMultipartBodyLength);
                payload.ResolveInternalUris(true);
                reader = payload.Results;
            }
            catch (Exception ex)
            {
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: ChangeState", ex);

                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    ModelState.AddModelError("Payload", $"The request couldn't be processed ({ex.Message}).");
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }

            if (reader.Any())
            {
                // The first dataset is taken before the count check, but it is used only when the
                // body holds exactly one.
                DicomDataSet dataSet = reader.First();

                if (reader.Count > 1)
                {
                    ModelState.AddModelError("Payload", $"Only a single WorkItem is allowed to change state");
                    return BadRequest(ModelState);
                }
                else
                {
                    // The state attribute must be present and hold a value; an empty
                    // ProcedureStepState counts as missing.
                    bool stateExists = dataSet[WelroVo.Enums.Keyword.ProcedureStepState].ExistsWithValue;

                    if (!stateExists)
                    {
                        ModelState.AddModelError("Payload", $"ProcedureStepState missing");
                        return BadRequest(ModelState);
                    }

                    bool transactionUIDExists = dataSet[WelroVo.Enums.Keyword.TransactionUID].ExistsWithValue;

                    // Fails only when neither source gives a UID; the string checks below repeat
                    // this test using the dataset's value text.
                    if (!transactionUIDExists && string.IsNullOrEmpty(transactionUID))
                    {
                        ModelState.AddModelError("Payload", $"TransactionUID missing");
                        return BadRequest(ModelState);
                    }

                    var transactionIDAttr = dataSet[Keyword.TransactionUID];
                    // The value is read only when the attribute exists with a value, so an empty
                    // attribute yields null rather than an empty string.
                    string transactionIDStr = transactionIDAttr != null && transactionUIDExists
                        ? transactionIDAttr.Value.ToString()
                        : null;

                    // A UID is needed in the dataset or the URL. When both are present they must
                    // match; a URL-only UID is copied into the dataset below.
                    if (string.IsNullOrEmpty(transactionIDStr) && string.IsNullOrEmpty(transactionUID))
                    {
                        ModelState.AddModelError("Payload", $"TransactionUID missing");
                        return BadRequest(ModelState);
                    }
                    else if (!string.IsNullOrEmpty(transactionIDStr) && !string.IsNullOrEmpty(transactionUID) && !string.Equals(transactionUID, transactionIDStr))
                    {
                        ModelState.AddModelError("Payload", $"transaction UID mismatch");
                        return BadRequest(ModelState);
                    }

                    // A URL UID is copied only when the dataset has none. For example, route "5.6"
                    // with no dataset UID adds TransactionUID "5.6" to the dataset.
                    if (!transactionUIDExists && !string.IsNullOrEmpty(transactionUID))
                    {
                        // it was set in the URL, so copy to the dataset
                        dataSet.Add(WelroVo.Enums.Keyword.TransactionUID, transactionUID);
                    }

                    // The route value is passed even when it is empty, in which case the handler
                    // must read the UID from the dataset's TransactionUID.
                    eventArgs = new WorklistEventArgs(WorkItemOperation.ChangeState, dataSet, Request, transactionUID);

                    if (UseAsyncEvents)
                        await webServer.InvokeWorklistAsync(eventArgs);
                    else
                        webServer.RaiseWorklistReceived(eventArgs);

                    DicomDataSetCollection collection = new DicomDataSetCollection();
                    collection.Add(eventArgs.ResponseDataSet);

                    return new HttpResponseMessageResult(CreateMultipartResponse(collection, contentItem => ContentTypeList.CreateFallback(), null, SelectContentType, null, eventArgs.Status));
                }
            }
            else
            {
                ModelState.AddModelError("Payload", $"No payload");
                return BadRequest(ModelState);
            }
        }


        /// <summary>
        /// Searches work items using query string filters; no body is read.
        /// </summary>
        [Route("workitems/")]
        [HttpGet]
        public IActionResult GetWorkitems()
        {
            return GetWorkitemsAsync(Request).Result;
        }

        async Task<IActionResult> GetWorkitemsAsync(HttpRequest request)
        {
            WorklistEventArgs eventArgs = null;

            DicomWebServer webServer = DicomWebServer.GetCurrent();

            try
            {
                // The filters are passed to the handler as parsed name/value pairs, in request
                // order.
                List<KeyValuePair<string, string>> filterMatches = RestfulController.ParseQueryString(request);

                // The search runs at the UnifiedProcedureStep root; the handler fills Results and
                // sets Limit and Offset.
                eventArgs = new WorklistEventArgs(WorkItemOperation.Search, filterMatches, QueryRoot.UnifiedProcedureStep, QueryLevel.IMAGE, request);

                if (UseAsyncEvents)
                    await webServer.InvokeWorklistAsync(eventArgs);
                else
                    webServer.RaiseWorklistReceived(eventArgs);

                // A warning is added when more results exist than the requested page covers. For
                // example, Offset 10, Limit 20 and 35 results give 35 > 30, so a warning is sent.
                if (eventArgs.Results.Count > eventArgs.Limit + eventArgs.Offset)
                {
                    eventArgs.Warnings.Add("The number of results exceeded the maximum supported by the server. Additional results can be requested.");
                }

                // Only the page is returned: in the example above, results 10 through 29.
                DicomDataSetCollection results = new DicomDataSetCollection { eventArgs.Results.Skip(eventArgs.Offset).Take(eventArgs.Limit) };

                // An empty page returns 204 No Content instead of an empty multipart body.
                if (!results.Any())
                {
                    return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.NoContent, ""));
                }

                // Search results use the default content type list, while the write routes use the
                // fallback list.
                var message = CreateMultipartResponse(results, contentItem => ContentTypeList.CreateDefault(), null, SelectContentType, null, HttpStatusCode.OK);

                foreach (string warning in eventArgs.Warnings)
                {
                    // Each warning becomes a Warning header with code 299 and agent SERVICE, its
                    // text wrapped in quotes as the header format requires.
                    message.Headers.Warning.Add(new WarningHeaderValue(299, "SERVICE", $"\"{warning}\""));
                }

                return new HttpResponseMessageResult(message);
            }
            catch (Exception ex)
            {
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: Search", ex);

                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    ModelState.AddModelError("Error handling Worklist Search", ex.Message);
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }
        }


        /// <summary>
        /// Returns one work item by UID, encoded in a content type chosen from the client's Accept
        /// header.
        /// </summary>
        [HttpGet]
        [Route("workitems/{workitemUID}")]
        public IActionResult RetrieveWorkitem(string workitemUID)
        {
            return RetrieveWorkitemAsync(workitemUID).Result;
        }

        async Task<IActionResult> RetrieveWorkitemAsync(string workitemUID)
        {
            DicomWebServer webServer = DicomWebServer.GetCurrent();

            try
            {
                // An empty UID gets a bare 400 with no model state body, unlike the other routes.
                if (string.IsNullOrEmpty(workitemUID))
                {
                    return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
                }

                // The supported types come from the transfer syntaxes; the candidates add the
                // visible content types, and the chosen candidate's transfer syntax is passed to
                // the handler.
                ContentTypeList supportedContentTypes = ContentTypeList.ParseContentTypes(TransferSyntaxLister.GetTransferSyntaxes(true, true));
                ContentTypeList candidates = new ContentTypeList(supportedContentTypes);
                candidates.AddRange(TransferSyntaxLister.VisibleContentTypes());

                WorklistEventArgs eventArgs = new WorklistEventArgs(WorkItemOperation.Retreive, workitemUID, SelectContentType(candidates).TransferSyntax, Request);
                // The accepted media types are passed too, so the handler can shape its datasets
                // to match them.
                eventArgs.RequestedContentTypes = GetAcceptedMediaTypes().ToList();

                if (UseAsyncEvents)
                    await webServer.InvokeWorklistAsync(eventArgs);
                else
                    webServer.RaiseWorklistReceived(eventArgs);

                // Each returned dataset is typed by the supported list. The server's bulk data URL
                // callback gives the BulkDataURI of each bulk data attribute.
                return new HttpResponseMessageResult(CreateMultipartResponse(eventArgs.Results,
                                                            dataSet => supportedContentTypes.ForDataSet(dataSet),
                                                            (flag, text) => TransferSyntaxLister.VisibleContentTypes(),
                                                            SelectContentType,
                                                            webServer.GetBulkDataUrl,
                                                            HttpStatusCode.OK));
            }
            catch (Exception ex)
            {
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: Retrieve", ex);

                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    ModelState.AddModelError("Error handling Worklist Retrieve", ex.Message);
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }
        }


        /// <summary>
        /// Asks for cancellation of the work item named in the route, using the single dataset in
        /// the body.
        /// </summary>
        [HttpPost]
        [Route("workitems/{workItemUID}/cancelrequest")]
        public IActionResult CancelWorkItem(string workItemUID)
        {
            return CancelWorkItemAsync(workItemUID).Result;
        }

        async Task<IActionResult> CancelWorkItemAsync(string workItemUID)
        {
            WorklistEventArgs eventArgs = null;

            // An empty route value is rejected before the body is read.
            if (string.IsNullOrEmpty(workItemUID))
            {
                ModelState.AddModelError("workItemUID", "workItemUID cannot be null");
                return BadRequest(ModelState);
            }

            DicomWebServer webServer = DicomWebServer.GetCurrent();
            DicomDataSetCollection reader = new DicomDataSetCollection();

            try
            {
                RestfulResponse payload = new RestfulResponse(new MultipartReader(GetMultipartBoundary(Microsoft.Net.Http.Headers.MediaTypeHeaderValue.Parse(Request.ContentType), 4000), HttpContext.Request.Body), maximumMultipartBodyLength);
                payload.ResolveInternalUris(true);
                reader = payload.Results;
            }
            catch (Exception ex)
            {
                ErrorEventArgs errorArgs = new ErrorEventArgs("Worklist: Cancel", ex);

                if (UseAsyncEvents)
                    await webServer.InvokeErrorAsync(errorArgs);
                else
                    webServer.RaiseErrorReceived(errorArgs);

                if (string.IsNullOrEmpty(errorArgs.CustomErrorName) || string.IsNullOrEmpty(errorArgs.CustomErrorDiscription))
                {
                    ModelState.AddModelError("Payload", $"The request couldn't be processed ({ex.Message}).");
                    return BadRequest(ModelState);
                }
                else
                {
                    ModelState.AddModelError(errorArgs.CustomErrorName, errorArgs.CustomErrorDiscription);
                    return BadRequest(ModelState);
                }
            }

            // The count is checked before Any here, so two or more datasets fail with this
            // message, and zero datasets fall to "No payload found" below.
            if (reader.Count > 1)
            {
                ModelState.AddModelError("Payload", $"Multiple payload not allowed to request cancellation for targeted Workitem");
                return BadRequest(ModelState);
            }

            if (reader.Any())
            {
                // Any() has already passed, so FirstOrDefault returns the one dataset rather than
                // null.
                DicomDataSet dataSet = reader.FirstOrDefault();

                // The dataset is passed as sent, with no UID check against the route value, which
                // travels separately as the target.
                eventArgs = new WorklistEventArgs(WorkItemOperation.RequestCancellation, dataSet, Request, workItemUID);

                if (UseAsyncEvents)
                    await webServer.InvokeWorklistAsync(eventArgs);
                else
                    webServer.RaiseWorklistReceived(eventArgs);

                DicomDataSetCollection collection = new DicomDataSetCollection();
                collection.Add(eventArgs.ResponseDataSet);

                return new HttpResponseMessageResult(CreateMultipartResponse(collection, contentItem => ContentTypeList.CreateFallback(), null, SelectContentType, null, eventArgs.Status));
            }
            else
            {
                ModelState.AddModelError("Payload", $"No payload found");
                return BadRequest(ModelState);
            }
        }
    }
}
