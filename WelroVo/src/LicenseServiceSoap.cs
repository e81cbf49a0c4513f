using System;
using System.ServiceModel;
using System.Threading.Tasks;

[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
[System.ServiceModel.ServiceContractAttribute(Namespace = "http://licensing.vendor.example/", ConfigurationName = "LicenseServiceSoap")]
public interface LicenseServiceSoap
{
    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/RemoveLicense", ReplyAction = "*")]
    System.Threading.Tasks.Task<RemoveLicenseResponse> RemoveLicenseAsync(RemoveLicenseRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/RamLicense", ReplyAction = "*")]
    System.Threading.Tasks.Task<RamLicenseResponse> RamLicenseAsync(RamLicenseRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/RemoveRAMLicense", ReplyAction = "*")]
    System.Threading.Tasks.Task<RemoveRAMLicenseResponse> RemoveRAMLicenseAsync(RemoveRAMLicenseRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/RamLicense2", ReplyAction = "*")]
    System.Threading.Tasks.Task<RamLicense2Response> RamLicense2Async(RamLicense2Request request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/GetLicense", ReplyAction = "*")]
    System.Threading.Tasks.Task<GetLicenseResponse> GetLicenseAsync(GetLicenseRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/GetActiveRamLicenses", ReplyAction = "*")]
    System.Threading.Tasks.Task<GetActiveRamLicensesResponse> GetActiveRamLicensesAsync(GetActiveRamLicensesRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/LicenseDiagnostic", ReplyAction = "*")]
    System.Threading.Tasks.Task<LicenseDiagnosticResponse> LicenseDiagnosticAsync(LicenseDiagnosticRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/GetLicense2", ReplyAction = "*")]
    System.Threading.Tasks.Task<GetLicense2Response> GetLicense2Async(GetLicense2Request request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/OfflineActivation", ReplyAction = "*")]
    System.Threading.Tasks.Task<OfflineActivationResponse> OfflineActivationAsync(OfflineActivationRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/SignExecutable", ReplyAction = "*")]
    System.Threading.Tasks.Task<SignExecutableResponse> SignExecutableAsync(SignExecutableRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/SignHashString", ReplyAction = "*")]
    System.Threading.Tasks.Task<SignHashStringResponse> SignHashStringAsync(SignHashStringRequest request);

    [System.ServiceModel.OperationContractAttribute(Action = "http://licensing.vendor.example/SignHashBytes", ReplyAction = "*")]
    System.Threading.Tasks.Task<SignHashBytesResponse> SignHashBytesAsync(SignHashBytesRequest request);
}
