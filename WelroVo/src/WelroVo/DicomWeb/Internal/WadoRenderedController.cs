/*
 * Answers DICOMweb GET requests for rendered images at study, series, instance and frame level,
 * and answers CORS preflight requests on those paths. Each public GET passes its level name and
 * UIDs to the private Get. That method raises the WADO event synchronously with the Rendered
 * operation and no transfer syntax. It then returns the data sets from the handlers as single-part
 * or multipart content, depending on their count and the negotiated type.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using WelroVo.DicomWeb;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace WelroVo.DicomWeb.Internal
{
	public class WadoRenderedController : RestfulController
	{
		[HttpGet]
		[Route("WADO/studies/{studyUID}/rendered")]
		public IActionResult Get(string studyUID)
		{
			return Get("studies", studyUID, null, null, null);
		}

		[HttpGet]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/rendered")]
		public IActionResult Get(string studyUID, string seriesUID)
		{
			return Get("series", studyUID, seriesUID, null, null);
		}

		[HttpGet]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/rendered")]
		public IActionResult Get(string studyUID, string seriesUID, string instanceUID)
		{
			return Get("instances", studyUID, seriesUID, instanceUID, null);
		}

		[HttpGet]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frameNumber}/rendered")]
		public IActionResult Get(string studyUID, string seriesUID, string instanceUID, string frameNumber)
		{
			return Get("frames", studyUID, seriesUID, instanceUID, frameNumber);
		}

		[HttpOptions]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/frames/{frameNumber}/rendered")]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/rendered")]
		[Route("WADO/studies/{studyUID}/series/{seriesUID}/rendered")]
		[Route("WADO/studies/{studyUID}/rendered")]
		public IActionResult Options()
		{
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

		IActionResult Get(string type, string studyInstanceUID, string seriesInstanceUID = null, string sopInstanceUID = null, string frameNumberString = null)
		{
			DicomWebServer wadoServer = DicomWebServer.GetCurrent();
			// A study UID is required at every level; an empty one gives 400 without raising the
			// event.
			if (string.IsNullOrEmpty(studyInstanceUID))
				return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
			// No transfer syntax is passed for rendered output; handlers receive the Request and
			// can inspect it themselves.
			WadoEventArgs e = new WadoEventArgs(Request, type, null, false, studyInstanceUID, seriesInstanceUID, sopInstanceUID, frameNumberString)
			{
				WadoOperation = WADOOption.Rendered
			};
			// Only the synchronous event is used here; there is no async query option as on the
			// native routes.
			wadoServer.RaiseWadoReceived(e);
			var welrovo = e.results;
			// No results give 204 No Content, as the other WADO routes answer.
			if (!welrovo.Any())
				return new HttpResponseMessageResult(CreateErrorResponse(HttpStatusCode.NoContent, ""));
			// Only the first data set's media types decide the negotiated type; ct may be null,
			// and then isMulti rests on the count alone.
			var ct = SelectContentType(CreateMediaTypes(welrovo.First(), true, true));
			// Several data sets, or an accepted multipart type, give a multipart reply; one data
			// set asked for as a single type (e.g. Accept: image/jpeg) gets a single-part reply.
			bool isMulti = welrovo.Count() > 1 || (ct != null && ct.Multi);
			var content = new WebContent();
			// Each part negotiates its own type, with flags that follow the single/multipart
			// choice; e.g. two data sets make isMulti true, so each part uses CreateMediaTypes(ds,
			// false, true).
			content.AddParts(welrovo, ds => SelectContentType(CreateMediaTypes(ds, !isMulti, isMulti)));
			return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.OK)
			{
				Content = RestfulRequest.ToHttpContent(content)
			});
		}
	}
}
