namespace ServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LicenseServiceSoapClient : System.ServiceModel.ClientBase<LicenseServiceSoap>, LicenseServiceSoap {
        
        public LicenseServiceSoapClient(EndpointConfiguration endpointConfiguration) : 
                base(LicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), LicenseServiceSoapClient.GetEndpointAddress(endpointConfiguration)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceSoapClient(EndpointConfiguration endpointConfiguration, string remoteAddress) : 
                base(LicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), new System.ServiceModel.EndpointAddress(remoteAddress)) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceSoapClient(EndpointConfiguration endpointConfiguration, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(LicenseServiceSoapClient.GetBindingForEndpoint(endpointConfiguration), remoteAddress) {
            this.Endpoint.Name = endpointConfiguration.ToString();
        }
        
        public LicenseServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RemoveLicenseResponse> LicenseServiceSoap.RemoveLicenseAsync(RemoveLicenseRequest request) {
            return base.Channel.RemoveLicenseAsync(request);
        }
        
        public System.Threading.Tasks.Task<RemoveLicenseResponse> RemoveLicenseAsync(ArrayOfString Info, string CustomerInfo1, string CustomerInfo2, string Version) {
            RemoveLicenseRequest inValue = new RemoveLicenseRequest();
            inValue.Body = new RemoveLicenseRequestBody();
            inValue.Body.Info = Info;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.Version = Version;
            return ((LicenseServiceSoap)(this)).RemoveLicenseAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RamLicenseResponse> LicenseServiceSoap.RamLicenseAsync(RamLicenseRequest request) {
            return base.Channel.RamLicenseAsync(request);
        }
        
        public System.Threading.Tasks.Task<RamLicenseResponse> RamLicenseAsync(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature) {
            RamLicenseRequest inValue = new RamLicenseRequest();
            inValue.Body = new RamLicenseRequestBody();
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.UserID = UserID;
            inValue.Body.MachineID = MachineID;
            inValue.Body.log = log;
            inValue.Body.signature = signature;
            return ((LicenseServiceSoap)(this)).RamLicenseAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RemoveRAMLicenseResponse> LicenseServiceSoap.RemoveRAMLicenseAsync(RemoveRAMLicenseRequest request) {
            return base.Channel.RemoveRAMLicenseAsync(request);
        }
        
        public System.Threading.Tasks.Task<RemoveRAMLicenseResponse> RemoveRAMLicenseAsync(string machineID) {
            RemoveRAMLicenseRequest inValue = new RemoveRAMLicenseRequest();
            inValue.Body = new RemoveRAMLicenseRequestBody();
            inValue.Body.machineID = machineID;
            return ((LicenseServiceSoap)(this)).RemoveRAMLicenseAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<RamLicense2Response> LicenseServiceSoap.RamLicense2Async(RamLicense2Request request) {
            return base.Channel.RamLicense2Async(request);
        }
        
        public System.Threading.Tasks.Task<RamLicense2Response> RamLicense2Async(string AuthenticationKey, string MachineID, long StartTime, string UserInfo) {
            RamLicense2Request inValue = new RamLicense2Request();
            inValue.Body = new RamLicense2RequestBody();
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.MachineID = MachineID;
            inValue.Body.StartTime = StartTime;
            inValue.Body.UserInfo = UserInfo;
            return ((LicenseServiceSoap)(this)).RamLicense2Async(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetLicenseResponse> LicenseServiceSoap.GetLicenseAsync(GetLicenseRequest request) {
            return base.Channel.GetLicenseAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetLicenseResponse> GetLicenseAsync(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
            GetLicenseRequest inValue = new GetLicenseRequest();
            inValue.Body = new GetLicenseRequestBody();
            inValue.Body.MachineID = MachineID;
            inValue.Body.Version = Version;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.LicenseType = LicenseType;
            return ((LicenseServiceSoap)(this)).GetLicenseAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetActiveRamLicensesResponse> LicenseServiceSoap.GetActiveRamLicensesAsync(GetActiveRamLicensesRequest request) {
            return base.Channel.GetActiveRamLicensesAsync(request);
        }
        
        public System.Threading.Tasks.Task<GetActiveRamLicensesResponse> GetActiveRamLicensesAsync(string AuthenticationKey) {
            GetActiveRamLicensesRequest inValue = new GetActiveRamLicensesRequest();
            inValue.Body = new GetActiveRamLicensesRequestBody();
            inValue.Body.AuthenticationKey = AuthenticationKey;
            return ((LicenseServiceSoap)(this)).GetActiveRamLicensesAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<LicenseDiagnosticResponse> LicenseServiceSoap.LicenseDiagnosticAsync(LicenseDiagnosticRequest request) {
            return base.Channel.LicenseDiagnosticAsync(request);
        }
        
        public System.Threading.Tasks.Task<LicenseDiagnosticResponse> LicenseDiagnosticAsync(string info) {
            LicenseDiagnosticRequest inValue = new LicenseDiagnosticRequest();
            inValue.Body = new LicenseDiagnosticRequestBody();
            inValue.Body.info = info;
            return ((LicenseServiceSoap)(this)).LicenseDiagnosticAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<GetLicense2Response> LicenseServiceSoap.GetLicense2Async(GetLicense2Request request) {
            return base.Channel.GetLicense2Async(request);
        }
        
        public System.Threading.Tasks.Task<GetLicense2Response> GetLicense2Async(string MachineID, string Version, ArrayOfString Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
            GetLicense2Request inValue = new GetLicense2Request();
            inValue.Body = new GetLicense2RequestBody();
            inValue.Body.MachineID = MachineID;
            inValue.Body.Version = Version;
            inValue.Body.Info = Info;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.LicenseType = LicenseType;
            return ((LicenseServiceSoap)(this)).GetLicense2Async(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<OfflineActivationResponse> LicenseServiceSoap.OfflineActivationAsync(OfflineActivationRequest request) {
            return base.Channel.OfflineActivationAsync(request);
        }
        
        public System.Threading.Tasks.Task<OfflineActivationResponse> OfflineActivationAsync(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
            OfflineActivationRequest inValue = new OfflineActivationRequest();
            inValue.Body = new OfflineActivationRequestBody();
            inValue.Body.MachineID = MachineID;
            inValue.Body.Version = Version;
            inValue.Body.Info = Info;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.LicenseType = LicenseType;
            return ((LicenseServiceSoap)(this)).OfflineActivationAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SignExecutableResponse> LicenseServiceSoap.SignExecutableAsync(SignExecutableRequest request) {
            return base.Channel.SignExecutableAsync(request);
        }
        
        public System.Threading.Tasks.Task<SignExecutableResponse> SignExecutableAsync(byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
            SignExecutableRequest inValue = new SignExecutableRequest();
            inValue.Body = new SignExecutableRequestBody();
            inValue.Body.Executable = Executable;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.RequestedExpiryDate = RequestedExpiryDate;
            return ((LicenseServiceSoap)(this)).SignExecutableAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SignHashStringResponse> LicenseServiceSoap.SignHashStringAsync(SignHashStringRequest request) {
            return base.Channel.SignHashStringAsync(request);
        }
        
        public System.Threading.Tasks.Task<SignHashStringResponse> SignHashStringAsync(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
            SignHashStringRequest inValue = new SignHashStringRequest();
            inValue.Body = new SignHashStringRequestBody();
            inValue.Body.Hash = Hash;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.RequestedExpiryDate = RequestedExpiryDate;
            return ((LicenseServiceSoap)(this)).SignHashStringAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<SignHashBytesResponse> LicenseServiceSoap.SignHashBytesAsync(SignHashBytesRequest request) {
            return base.Channel.SignHashBytesAsync(request);
        }
        
        public System.Threading.Tasks.Task<SignHashBytesResponse> SignHashBytesAsync(byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
            SignHashBytesRequest inValue = new SignHashBytesRequest();
            inValue.Body = new SignHashBytesRequestBody();
            inValue.Body.Hash = Hash;
            inValue.Body.AuthenticationKey = AuthenticationKey;
            inValue.Body.CustomerInfo1 = CustomerInfo1;
            inValue.Body.CustomerInfo2 = CustomerInfo2;
            inValue.Body.RequestedExpiryDate = RequestedExpiryDate;
            return ((LicenseServiceSoap)(this)).SignHashBytesAsync(inValue);
        }

        public virtual System.Threading.Tasks.Task OpenAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginOpen(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndOpen));
        }

        public virtual System.Threading.Tasks.Task CloseAsync() {
            return System.Threading.Tasks.Task.Factory.FromAsync(((System.ServiceModel.ICommunicationObject)(this)).BeginClose(null, null), new System.Action<System.IAsyncResult>(((System.ServiceModel.ICommunicationObject)(this)).EndClose));
        }
        
        private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap12)) {
                System.ServiceModel.Channels.CustomBinding result = new System.ServiceModel.Channels.CustomBinding();
                System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
                textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
                result.Elements.Add(textBindingElement);
                System.ServiceModel.Channels.HttpTransportBindingElement httpBindingElement = new System.ServiceModel.Channels.HttpTransportBindingElement();
                httpBindingElement.AllowCookies = true;
                httpBindingElement.MaxBufferSize = int.MaxValue;
                httpBindingElement.MaxReceivedMessageSize = 2147483647;
                result.Elements.Add(httpBindingElement);
                return result;
            }
            if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap)) {
                System.ServiceModel.BasicHttpBinding result = new System.ServiceModel.BasicHttpBinding();
                result.MaxBufferSize = int.MaxValue;
                result.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
                result.MaxReceivedMessageSize = 2147483647;
                result.AllowCookies = true;
                return result;
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
            if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap)) {
                return new System.ServiceModel.EndpointAddress("http://licenseserver1.vendor.example/LicenseService.asmx");
            }
            if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap12)) {
                return new System.ServiceModel.EndpointAddress("http://licenseserver1.vendor.example/LicenseService.asmx");
            }
            throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
        }
        
        public enum EndpointConfiguration {
            
            LicenseServiceSoap,
            
            LicenseServiceSoap12,
        }
    }
}
