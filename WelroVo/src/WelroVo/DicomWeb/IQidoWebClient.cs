/*
 * QIDO client contract. It exposes paging through Offset and Limit, and flags for include-all,
 * fuzzy matching and name-based queries. It also holds a client certificate file and password,
 * JSON and XML response weights, and the last HTTP response in Result. Query returns a dataset
 * collection, and its root and level default to None and NONE.
 */
using System.Web;
using System.Net.Http;

namespace WelroVo.DicomWeb
{
    public interface IQidoWebClient
    {
        bool UseNamesInQuery { get; set; }
        int Offset { get; set; }
        int Limit { get; set; }
        bool IncludeAll { get; set; }
        bool UseFuzzyMatching { get; set; }
        string CertFile { get; set; }
        string CertPassword { get; set; }
        float JsonResponseWeight { get; set; }
        float XmlResponseWeight { get; set; }
        DicomDataSetCollection Query(DicomDataSet QueryDataSet, Enums.QueryRoot Root = Enums.QueryRoot.None, Enums.QueryLevel Level = Enums.QueryLevel.NONE);

        System.Net.Http.HttpResponseMessage Result { get; }

    }
}
