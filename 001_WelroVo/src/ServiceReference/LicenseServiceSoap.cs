using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace ServiceReference
{
    [GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [ServiceContract(Namespace = "http://licensing.vendor.example/", ConfigurationName = "ServiceReference.LicenseServiceSoap")]
    // Only the operations the licensing code sends (plus RamLicense, whose messages exist) are declared.
    public interface LicenseServiceSoap
    {
        [OperationContract(Action = "http://licensing.vendor.example/RemoveLicense", ReplyAction = "*")]
        Task<RemoveLicenseResponse> RemoveLicenseAsync(RemoveLicenseRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/RamLicense", ReplyAction = "*")]
        Task<RamLicenseResponse> RamLicenseAsync(RamLicenseRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/RemoveRAMLicense", ReplyAction = "*")]
        Task<RemoveRAMLicenseResponse> RemoveRAMLicenseAsync(RemoveRAMLicenseRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/RamLicense2", ReplyAction = "*")]
        Task<RamLicense2Response> RamLicense2Async(RamLicense2Request request);

        [OperationContract(Action = "http://licensing.vendor.example/GetLicense2", ReplyAction = "*")]
        Task<GetLicense2Response> GetLicense2Async(GetLicense2Request request);

        [OperationContract(Action = "http://licensing.vendor.example/SignHashBytes", ReplyAction = "*")]
        Task<SignHashBytesResponse> SignHashBytesAsync(SignHashBytesRequest request);
    }
}
