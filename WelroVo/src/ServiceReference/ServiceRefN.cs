namespace ServiceReference {
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThrough]
    public class RemoveLicenseRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RemoveLicense", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RemoveLicenseRequestBody Body;
        public RemoveLicenseRequest() {
        }
        public RemoveLicenseRequest(RemoveLicenseRequestBody Body) {
            this.Body = Body;
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RemoveLicenseRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public ArrayOfString Info;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string Version;
        public RemoveLicenseRequestBody() {
        }
        public RemoveLicenseRequestBody(ArrayOfString Info, string CustomerInfo1, string CustomerInfo2, string Version) {
            this.Info = Info;
            this.CustomerInfo1 = CustomerInfo1;
            this.CustomerInfo2 = CustomerInfo2;
            this.Version = Version;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public class RemoveLicenseResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RemoveLicenseResponse", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RemoveLicenseResponseBody Body;
        public RemoveLicenseResponse() {
        }
        public RemoveLicenseResponse(RemoveLicenseResponseBody Body) {
            this.Body = Body;
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RemoveLicenseResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string RemoveLicenseResult;
        public RemoveLicenseResponseBody() {
        }
        public RemoveLicenseResponseBody(string RemoveLicenseResult) {
            this.RemoveLicenseResult = RemoveLicenseResult;
        }
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class RamLicenseRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RamLicense", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RamLicenseRequestBody Body;
        public RamLicenseRequest() {
        }
        public RamLicenseRequest(RamLicenseRequestBody Body) {
            this.Body = Body;
        }
    }
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RamLicenseRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string UserID;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string MachineID;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public byte[] log;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 4)]
        public byte[] signature;
        public RamLicenseRequestBody() {
        }
        public RamLicenseRequestBody(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature) {
            this.AuthenticationKey = AuthenticationKey;
            this.UserID = UserID;
            this.MachineID = MachineID;
            this.log = log;
            this.signature = signature;
        }
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThrough]
    public class RamLicenseResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RamLicenseResponse", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RamLicenseResponseBody Body;
        public RamLicenseResponse() {
        }
        public RamLicenseResponse(RamLicenseResponseBody Body) {
            this.Body = Body;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThrough]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RamLicenseResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public byte[] RamLicenseResult;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string error;
        public RamLicenseResponseBody() {
        }
        public RamLicenseResponseBody(byte[] RamLicenseResult, string error) {
            this.RamLicenseResult = RamLicenseResult;
            this.error = error;
        }
    }
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.Diagnostics.DebuggerStepThrough]
    public class RemoveRAMLicenseRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RemoveRAMLicense", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RemoveRAMLicenseRequestBody Body;
        public RemoveRAMLicenseRequest() {
        }
        public RemoveRAMLicenseRequest(RemoveRAMLicenseRequestBody Body) {
            this.Body = Body;
        }
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    public class RemoveRAMLicenseResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RemoveRAMLicenseResponse", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RemoveRAMLicenseResponseBody Body;
        public RemoveRAMLicenseResponse() {
        }
        public RemoveRAMLicenseResponse(RemoveRAMLicenseResponseBody Body) {
            this.Body = Body;
        }
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    [System.Diagnostics.DebuggerStepThrough]
    public class RemoveRAMLicenseResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string RemoveRAMLicenseResult;
        public RemoveRAMLicenseResponseBody() {
        }
        public RemoveRAMLicenseResponseBody(string RemoveRAMLicenseResult) {
            this.RemoveRAMLicenseResult = RemoveRAMLicenseResult;
        }
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.Diagnostics.DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class RamLicense2Request {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RamLicense2", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RamLicense2RequestBody Body;
        public RamLicense2Request() {
        }
        public RamLicense2Request(RamLicense2RequestBody Body) {
            this.Body = Body;
        }
    }
    // Messages of the other operations the licensing code sends (GetLicense2, RamLicense2, RemoveRAMLicense, SignHashBytes)
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RemoveRAMLicenseRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string machineID;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RamLicense2RequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string MachineID;
        [System.Runtime.Serialization.DataMember(Order = 2)]
        public long StartTime;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string UserInfo;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class RamLicense2Response {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "RamLicense2Response", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public RamLicense2ResponseBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class RamLicense2ResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public byte[] RamLicense2Result;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string error;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetLicense2Request {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetLicense2", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public GetLicense2RequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class GetLicense2RequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string MachineID;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string Version;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public ArrayOfString Info;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 4)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 5)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 6)]
        public string LicenseType;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetLicense2Response {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetLicense2Response", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public GetLicense2ResponseBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class GetLicense2ResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string GetLicense2Result;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignHashBytesRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SignHashBytes", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public SignHashBytesRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class SignHashBytesRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public byte[] Hash;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(Order = 4)]
        public System.DateTime RequestedExpiryDate;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignHashBytesResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SignHashBytesResponse", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public SignHashBytesResponseBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class SignHashBytesResponseBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string SignHashBytesResult;
    }
    // Messages of GetLicense, GetActiveRamLicenses, LicenseDiagnostic, OfflineActivation, SignExecutable and SignHashString
    // (the client sends their request bodies; no caller reads their responses)
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetLicenseRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetLicense", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public GetLicenseRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class GetLicenseRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string MachineID;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string Version;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 4)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 5)]
        public string LicenseType;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetLicenseResponse {
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetActiveRamLicensesRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "GetActiveRamLicenses", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public GetActiveRamLicensesRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class GetActiveRamLicensesRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string AuthenticationKey;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class GetActiveRamLicensesResponse {
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class LicenseDiagnosticRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "LicenseDiagnostic", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public LicenseDiagnosticRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class LicenseDiagnosticRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string info;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class LicenseDiagnosticResponse {
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class OfflineActivationRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "OfflineActivation", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public OfflineActivationRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class OfflineActivationRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string MachineID;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string Version;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string Info;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 4)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 5)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 6)]
        public string LicenseType;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class OfflineActivationResponse {
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignExecutableRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SignExecutable", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public SignExecutableRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class SignExecutableRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public byte[] Executable;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(Order = 4)]
        public System.DateTime RequestedExpiryDate;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignExecutableResponse {
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignHashStringRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Name = "SignHashString", Namespace = "http://licensing.vendor.example/", Order = 0)]
        public SignHashStringRequestBody Body;
    }
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Runtime.Serialization.DataContract(Namespace = "http://licensing.vendor.example/")]
    public class SignHashStringRequestBody {
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 0)]
        public string Hash;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 1)]
        public string AuthenticationKey;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 2)]
        public string CustomerInfo1;
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, Order = 3)]
        public string CustomerInfo2;
        [System.Runtime.Serialization.DataMember(Order = 4)]
        public System.DateTime RequestedExpiryDate;
    }
    [System.ServiceModel.MessageContractAttribute(IsWrapped = false)]
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    public class SignHashStringResponse {
    }
}
