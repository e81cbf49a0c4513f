using System.CodeDom.Compiler;
using System.ServiceModel;
using System.Threading.Tasks;

namespace ServiceReference
{
    [GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [ServiceContract(Namespace = "http://licensing.vendor.example/", ConfigurationName = "ServiceReference.LicenseServiceSoap")]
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

        [OperationContract(Action = "http://licensing.vendor.example/GetLicense", ReplyAction = "*")]
        Task<GetLicenseResponse> GetLicenseAsync(GetLicenseRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/GetActiveRamLicenses", ReplyAction = "*")]
        Task<GetActiveRamLicensesResponse> GetActiveRamLicensesAsync(GetActiveRamLicensesRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/LicenseDiagnostic", ReplyAction = "*")]
        Task<LicenseDiagnosticResponse> LicenseDiagnosticAsync(LicenseDiagnosticRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/GetLicense2", ReplyAction = "*")]
        Task<GetLicense2Response> GetLicense2Async(GetLicense2Request request);

        [OperationContract(Action = "http://licensing.vendor.example/OfflineActivation", ReplyAction = "*")]
        Task<OfflineActivationResponse> OfflineActivationAsync(OfflineActivationRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/SignExecutable", ReplyAction = "*")]
        Task<SignExecutableResponse> SignExecutableAsync(SignExecutableRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/SignHashString", ReplyAction = "*")]
        Task<SignHashStringResponse> SignHashStringAsync(SignHashStringRequest request);

        [OperationContract(Action = "http://licensing.vendor.example/SignHashBytes", ReplyAction = "*")]
        Task<SignHashBytesResponse> SignHashBytesAsync(SignHashBytesRequest request);
    }
}
