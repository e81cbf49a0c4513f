/*
 * STOW client contract with two Store overloads. One takes an encoding and returns a DicomDataSet;
 * the other returns the raw HttpResponseMessage. Certificate, response-weight and Result members
 * match the other web clients.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace WelroVo.DicomWeb
{
    public interface IStowWebClient
    {
        DicomDataSet Store(DicomDataSetCollection DataSets, DicomDataEncoding Encoding, string TransferSyntax);
        HttpResponseMessage Store(DicomDataSetCollection DataSets, string TransferSyntax);
        string CertFile { get; set; }
        string CertPassword { get; set; }
        float JsonResponseWeight { get; set; }
        float XmlResponseWeight { get; set; }

        HttpResponseMessage Result { get; }
    }
}
