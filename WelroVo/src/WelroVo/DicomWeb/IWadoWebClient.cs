/*
 * WADO client contract. Native retrieval takes either a query dataset or a study UID with an
 * optional series, instance, frames, query root, SOP class and beam number. Metadata retrieval
 * returns a dataset collection, and rendered retrieval returns byte arrays keyed by each part's
 * content headers. TransferSyntaxes, AppendBulkData, the certificate settings, the response
 * weights and Result complete the members.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;

namespace WelroVo.DicomWeb
{
    public interface IWadoWebClient
    {
        List<String> TransferSyntaxes { get; set; }
        string CertFile { get; set; }
        string CertPassword { get; set; }
        float JsonResponseWeight { get; set; }
        float XmlResponseWeight { get; set; }

        HttpResponseMessage Result { get; }
        IEnumerable<DicomDataSet> RetrieveNative(DicomDataSet RetrieveDataSet);
        IEnumerable<DicomDataSet> RetrieveNative(string StudyUID, string SeriesUID = null, string InstanceUID = null, int[] Frames = null, Enums.QueryRoot Root = Enums.QueryRoot.None, string SOPClassUID = null, int? BeamNumber = null);
        DicomDataSetCollection RetrieveMetaData(string StudyUID, string SeriesUID = null, string InstanceUID = null);
        Dictionary<HttpContentHeaders,byte[]> RetrieveRendered(string StudyUID, string SeriesUID = null, string InstanceUID = null, IEnumerable<int> Frames = null);
        void AppendBulkData(DicomDataSetCollection DataSets);
    }
}
