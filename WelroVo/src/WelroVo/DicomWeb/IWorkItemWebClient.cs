/*
 * Defines a DICOMweb client for Unified Procedure Step work items: create, query, change state,
 * update, retrieve and request cancellation. It also carries paging, client certificate and
 * response-format weight settings. The write operations return the raw HttpResponseMessage, while
 * Query and Retrieve return parsed data sets.
 */
using System.Net.Http;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    public interface IWorkItemWebClient
    {
        int Offset { get; set; }

        int Limit { get; set; }

        string CertFile { get; set; }

        string CertPassword { get; set; }

        float JsonResponseWeight { get; set; }

        float XmlResponseWeight { get; set; }

        HttpResponseMessage Result { get; }

        HttpResponseMessage Create(DicomDataSet WorkItem, DicomDataEncoding Encoding, string TransferSyntax = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);

        DicomDataSetCollection Query(DicomDataSet QueryDataSet);

        /// <summary>
        /// ChangeState and Update both take a TransactionUID, and the encoding defaults to JSON.
        /// </summary>
        HttpResponseMessage ChangeState(UPSState State, string TransactionUID, DicomDataEncoding Encoding = DicomDataEncoding.Json);

        HttpResponseMessage Update(DicomDataSet WorkItem, string TransactionUID, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);

        DicomDataSet Retrieve(string WorkItemUID);

        HttpResponseMessage RequestCancel(string WorkItemUID, DicomDataSet ReasonForCancellation = null, DicomDataEncoding Encoding = DicomDataEncoding.Json, string TransferSyntax = WelroVo.UIDs.TransferSyntaxes.ExplicitVRLittleEndian);
    }
}
