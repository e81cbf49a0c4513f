/*
 * Answers QIDO-RS searches at study, series and instance level, and CORS preflight OPTIONS
 * requests on the same routes. Each GET action passes its resource name and any UIDs from the
 * route to Search. Search merges them into the parsed query string, raises the server's QIDO event
 * either synchronously or asynchronously, then pages the handler's results into a multipart
 * response. Warnings gathered on the event arguments become 299 Warning headers. The GET actions
 * wait on Search's task through Result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WelroVo.Enums;
using Microsoft.AspNetCore.Mvc;

namespace WelroVo.DicomWeb.Internal
{
    /// <summary>
    /// QIDO-RS searches for studies, series and instances, answered through QidoReceived or
    /// QidoReceivedAsync.
    /// </summary>
    public class QidoController : RestfulController
    {
        [HttpGet]
        [Route("Qido/studies")]
        public IActionResult GetStudies()
        {
            return Search("studies").Result;
        }

        [HttpGet]
        [Route("Qido/series")]
        [Route("Qido/studies/{studyUID}/series")]
        public IActionResult GetSeries(string studyUID)
        {
            // On the unscoped "Qido/series" route studyUID is null, so Search adds no
            // StudyInstanceUID key.
            return Search("series", studyUID).Result;
        }

        [HttpGet]
        [Route("Qido/instances")]
        [Route("Qido/studies/{studyUID}/instances")]
        [Route("Qido/studies/{studyUID}/series/{seriesUID}/instances")]
        public IActionResult GetInstances(string studyUID, string seriesUID)
        {
            return Search("instances", studyUID, seriesUID).Result;
        }

        [HttpOptions("Qido/studies")]
        [HttpOptions("Qido/series")]
        [HttpOptions("Qido/instances")]
        [HttpOptions("Qido/studies/{studyUID}/series")]
        [HttpOptions("Qido/studies/{studyUID}/instances")]
        [HttpOptions("Qido/studies/{studyUID}/series/{seriesUID}/instances")]
        public IActionResult Options()
        {
            // The preflight answer allows any origin and only GET, and lets browsers cache it for
            // 86400 seconds (one day).
            return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Headers =
                {
                    { "Access-Control-Allow-Origin", "*" },
                    { "Access-Control-Max-Age", "86400" },
                    { "Access-Control-Allow-Methods", "GET" },
                    { "Access-Control-Allow-Headers", "Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                }
            });
        }

        /// <summary>
        /// The query string plus the UIDs of the path become the event's query; the handler's
        /// Results are paged by Offset and Limit, with a 299 warning when more remain.
        /// </summary>
        async Task<IActionResult> Search(string resourceName, string studyUID = null, string seriesUID = null)
        {
            var server = DicomWebServer.GetCurrent();
            var query = ParseQueryString(Request);
            // Path UIDs are appended after the query string pairs, so a query that already names
            // StudyInstanceUID ends up with two entries for that key.
            if (!string.IsNullOrEmpty(studyUID))
                query.Add(new KeyValuePair<string, string>("StudyInstanceUID", studyUID));
            if (!string.IsNullOrEmpty(seriesUID))
                query.Add(new KeyValuePair<string, string>("SeriesInstanceUID", seriesUID));

            var e = new QidoEventArgs(query, TransferSyntaxLister.ParseQueryLevel(resourceName), server, Request);
            // Any occurrence of the text async=true in the raw query string selects the
            // asynchronous handler.
            if (Request.QueryString.Value?.Contains("async=true") ?? false)
                await server.InvokeQidoAsync(e);
            else
                server.RaiseQidoReceived(e);

            // A handler that leaves Results null yields an empty collection.
            var found = e.Results ?? new DicomDataSetCollection();
            // The cast makes the sum long, so it cannot overflow when Limit is int.MaxValue. With
            // Offset 10, Limit 100 and 150 found, 150 > 110 and the warning is added.
            if (found.Count > (long)e.Limit + e.Offset)
                e.Warnings.Add("The number of results exceeded the maximum supported by the server. Additional results can be requested.");
            // With the numbers above, Skip and Take return matches 10 through 109.
            var results = new DicomDataSetCollection { found.Skip(e.Offset).Take(e.Limit) };

            var message = CreateMultipartResponse(results, _ => ContentTypeList.CreateDefault(), null, SelectContentType, null, HttpStatusCode.OK);
            // Each warning is quoted and sent with code 299 and agent SERVICE.
            foreach (string warning in e.Warnings)
                message.Headers.Warning.Add(new WarningHeaderValue(299, "SERVICE", $"\"{warning}\""));
            return new HttpResponseMessageResult(message);
        }
    }
}
