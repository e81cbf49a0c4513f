using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using WelroVo.DicomWeb;



namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// Class <c>WadoThumbnailController</c> is a RESTful controller that receives and processes WADO thumbnail requests
    /// for studies, series, instances and frames.
    /// </summary>
    public class WadoThumbnailController : RestfulController
    {
        /// <summary>
        /// Gets the results of a WADO thumbnail transfer for a particular study.
        /// </summary>
        /// <param name="studyUID">The study UID.</param>
        /// <returns>The thumbnail for a whole study.</returns>
        [Route("WADO/studies/{studyUID}/thumbnail")]
        [HttpGet]
        public IActionResult Get(string studyUID)
        {
            // Blocking on Result ties up the request thread until the retrieval handler finishes;
            // the level string names the route depth and is passed unchanged to the retrieval
            // handler.
            return GetWadoThumbnail("studies", studyUID).Result;
        }

        /// <summary>
        /// Gets the results of a WADO thumbnail transfer for a particular series.
        /// </summary>
        /// <param name="studyUID">The study UID.</param>
        /// <param name="seriesUID">The series UID.</param>
        /// <returns>The thumbnail for a whole series.</returns>
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/thumbnail")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID)
        {
            return GetWadoThumbnail("series", studyUID, seriesUID).Result;
        }

        /// <summary>
        /// Gets the results of a WADO thumbnail transfer for a particular instance.
        /// </summary>
        /// <param name="studyUID">The study UID.</param>
        /// <param name="seriesUID">The series UID.</param>
        /// <param name="instanceUID">The instance UID.</param>
        /// <returns>The thumbnail for a particular instance.</returns>
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/thumbnail")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID, string instanceUID)
        {
            return GetWadoThumbnail("instances", studyUID, seriesUID, instanceUID).Result;
        }

        /// <summary>
        /// Gets the results of a WADO thumbnail transfer for a particular frame.
        /// </summary>
        /// <param name="studyUID">The study UID.</param>
        /// <param name="seriesUID">The series UID.</param>
        /// <param name="instanceUID">The instance UID.</param>
        /// <param name="frames">The frames to include in the thumbnail.</param>
        /// <returns>The thumbnail for the requested frames.</returns>
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frames}/thumbnail")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID, string instanceUID, string frames)
        {
            // Frames arrive as the raw path segment, such as "1,2,3,4", and are not parsed here.
            return GetWadoThumbnail("frames", studyUID, seriesUID, instanceUID, frames).Result;
        }

        /// <summary>
        /// Called before a get is performed to get the supported methods of the service.
        /// </summary>
        /// <returns>The HTTP headers including the allowed controls.</returns>
        [Route("WADO/studies/{studyUID}/thumbnail")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/thumbnail")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/thumbnail")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frames}/thumbnail")]
        [HttpOptions]
        public IActionResult Options()
        {
            // The same CORS headers are repeated on GET responses, so changing one set without the
            // other gives preflight and actual responses that disagree; a max age of 86400 seconds
            // lets browsers cache the preflight for one day.
            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers =
                {
                    { "Access-Control-Allow-Origin", "*" },
                    { "Access-Control-Max-Age", "86400" },
                    { "Access-Control-Allow-Methods", "GET" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            };

            return new HttpResponseMessageResult(result);
        }

        /// <summary>
        /// Method <c>GetWadoThumbnail</c> receives all the requests for WADO thumbnails and processes them.
        /// WADO URL syntax for returning a thumbnail.
        /// 
        ///   /WADO/studies/&lt;Study UID&gt;/thumbnail
        ///   /WADO/studies/&lt;Study UID&gt;/series/&lt;Series UID&gt;/thumbnail
        ///   /WADO/studies/&lt;Study UID&gt;/series/&lt;Series UID&gt;/instances/&lt;Instance UID&gt;/thumbnail
        ///   /WADO/studies/&lt;Study UID&gt;/series/&lt;Series UID&gt;/instances/&lt;Instance UID&gt;/frames/1,2,3,4/thumbnail
        /// </summary>
        /// <param name="level"></param>
        /// <param name="studyUID"></param>
        /// <param name="seriesUID"></param>
        /// <param name="instanceUID"></param>
        /// <param name="frames"></param>
        /// <returns>The thumbnail image that is created.</returns>
        private async Task<IActionResult> GetWadoThumbnail(string level, string studyUID, string seriesUID = null, string instanceUID = null, string frames = null)
        {
            var controller = DicomWebServer.GetCurrent();

            try
            {
                // Both checks run before the retrieval handler is called, so it never receives an
                // empty study UID or level.
                if (String.IsNullOrEmpty(studyUID))
                {
                    return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.BadRequest, "StudyUID is required and cannot be null or empty."));
                }

                if (String.IsNullOrEmpty(level))
                {
                    return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.BadRequest, "Level is required and cannot be null or empty."));
                }

                WadoEventArgs e = null;

                //Get the wado response items from the url.

                e = new WadoEventArgs(Request, level, null, false, studyUID, seriesUID, instanceUID, frames);

                e.WadoOperation = WADOOption.Thumbnail;

                //Send to the product owner for processing.

                // As in the other WADO routes, "async=true" in the query awaits the async handlers.
                if (Request.QueryString.Value?.Contains("async=true") ?? false)
                {
                    await controller.InvokeWadoAsync(e);
                }
                else
                {
                    controller.RaiseWadoReceived(e);
                }

                var dicomDataSets = e.results;

                // Both a null result and an empty result give a NoContent response with an empty
                // message.
                if (dicomDataSets == null)
                {
                    return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.NoContent, ""));
                }
                if (dicomDataSets != null && !dicomDataSets.Any())
                {
                    return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.NoContent, ""));
                }
                ContentType contentType = null;

                //Must be before WebContent.SetContent.
                ContentType GetContentType(DicomDataSet ds)
                {
                    return contentType;
                }

                //Determine the thumbnail data.

                // The rendered media types of the first data set, multipart when more than one data
                // set is returned, negotiated against the request.
                contentType = SelectContentType(CreateMediaTypes(dicomDataSets.First(), dicomDataSets.Count() <= 1, dicomDataSets.Count() > 1));

                if (contentType == null)
                {
                    // JPEG is the fallback format, and it is marked multipart only when more than
                    // one data set is returned.
                    contentType = new ContentType("image/jpeg", null, null, dicomDataSets.Count() > 1);
                }

                var webContent = new WebContent();
                // Every data set receives the same content type through the callback.
                webContent.AddParts(dicomDataSets, GetContentType);

                var result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = RestfulRequest.ToHttpContent(webContent),
                    Headers =
                    {
                        { "Access-Control-Allow-Origin", "*" },
                        { "Access-Control-Max-Age", "86400" },
                        { "Access-Control-Allow-Methods", "GET" },
                        { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                    }
                };

                return new HttpResponseMessageResult(result);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the retrieval handler, becomes a 500 response
                // whose body carries the message and stack trace.
                return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.InternalServerError, ex.Message + Environment.NewLine + ex.StackTrace));
            }
        }
    }
}
