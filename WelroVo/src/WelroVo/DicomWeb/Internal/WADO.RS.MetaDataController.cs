/*
 * Serves DICOMweb WADO-RS metadata requests at study, series and instance level, and answers CORS
 * preflight requests for those same routes. Each GET passes its route values into Generic, which
 * builds a WadoEventArgs, raises it on the current DicomWebServer and reads back the datasets that
 * handlers placed in its results. Those datasets are then written into a multipart HTTP response.
 * The transfer syntax chosen from the candidate content types travels to the handlers inside the
 * event args.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using WelroVo.Enums;
using Microsoft.AspNetCore.Mvc;

namespace WelroVo.DicomWeb.Internal
{
    public class WadoRSMetaDataController : RestfulController
    {
        private string transferSyntax;
        internal string TransferSyntax { get => transferSyntax; private set => transferSyntax = value; }


        [Route("WADO/studies/{studyUID}/metadata")]
        [HttpGet]
        public IActionResult Get(string studyUID)
        {
            // Study level passes only the study UID; these routes never supply frame numbers.
            return Generic("studies", studyUID, null, null, null);
        }
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/metadata")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID)
        {
            return Generic("series", studyUID, seriesUID, null, null);
        }

        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/metadata")]
        [HttpGet]
        public IActionResult Get(string studyUID, string seriesUID, string instanceUID)
        {
            return Generic("instances", studyUID, seriesUID, instanceUID, null);
        }

        [Route("WADO/studies/{studyUID}/metadata")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/metadata")]
        [Route("WADO/studies/{studyUID}/series/{seriesUID}/instances/{instanceUID}/metadata")]
        [HttpOptions]
        public IActionResult Options()
        {
            // The preflight reply allows GET from any origin, and browsers may cache it for 86400
            // seconds, which is one day.
            return new HttpResponseMessageResult
            (
                new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Headers = {
                        {"Access-Control-Allow-Origin","*" },
                        {"Access-Control-Max-Age","86400" },
                        {"Access-Control-Allow-Methods","GET" },
                        {"Access-Control-Allow-Headers","Access-Control-Allow-Headers, Origin,Accept, X-Requested-With, Content-Type, Access-Control-Request-Method, Access-Control-Request-Headers" }
                    }
                }
            );
        }


        private IActionResult Generic(string level, string studyUID, string seriesUID = null, string instanceUID = null, string frameNumbers = null)
        {
            IEnumerable<DicomDataSet> dataSets;
            WadoEventArgs e = null;
            var server = DicomWebServer.GetCurrent();

            // A missing study UID returns 400 before any handler is raised.
            if (string.IsNullOrEmpty(studyUID))
                return new HttpResponseMessageResult(new HttpResponseMessage(HttpStatusCode.BadRequest));

            var accepted = ContentTypeList.ParseContentTypes(TransferSyntaxLister.GetTransferSyntaxes(true, true));
            // The event starts with MetaDataOnly set to true, and handlers can change it or Level
            // before results are read.
            e = new WadoEventArgs(Request, level, SelectContentType(accepted).TransferSyntax, true, studyUID, seriesUID, instanceUID, frameNumbers) { WadoOperation = WADOOption.MetaDataOnly };
            server.RaiseWadoReceived(e);
            dataSets = e.results;

            // If handlers switched off metadata-only or set image or frame level, a dataset that
            // has Rows but lacks PixelData gets a null PixelData entry. This makes the element
            // present when the dataset is written.
            if (!e.MetaDataOnly || e.Level == QueryLevel.IMAGE || e.Level == QueryLevel.FRAME)
            {
                foreach (var dataSet in dataSets)
                {
                    if (!dataSet[Keyword.PixelData].Exists && dataSet[Keyword.Rows].Exists)
                        dataSet.Add(Keyword.PixelData, null);
                }
            }

            // Content types are listed again using !e.MetaDataOnly, so they follow the handlers'
            // final choice. GetBulkDataUrl is passed to the writer for bulk data references.
            return new HttpResponseMessageResult(CreateMultipartResponse
                (
                    dataSets,
                    o => ContentTypeList.FromTransferSyntaxes(TransferSyntaxLister.GetTransferSyntaxes(!e.MetaDataOnly, true)),
                    null,
                    SelectContentType,
                    server.GetBulkDataUrl,
                    HttpStatusCode.OK
                ));
        }
        

    }

}
