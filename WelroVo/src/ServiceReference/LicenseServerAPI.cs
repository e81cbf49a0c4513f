namespace ServiceReference {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/")]
    public partial class ArrayOfString : object, System.ComponentModel.INotifyPropertyChanged {
        
        private string[] stringField;

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("string", IsNullable=true)]
        public string[] @string {
            get {
                return this.stringField;
            }
            set {
                this.stringField = value;
                this.RaisePropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged() {
            this.RaisePropertyChanged("");
        }
    }
}

namespace ServiceReference {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/")]
    public partial class GetLicenseResult : object, System.ComponentModel.INotifyPropertyChanged {
        
        private bool successfulField;
        
        private string descriptionField;
        
        private byte[] licenseKeysField;

        /// <remarks/>
        public bool Successful {
            get {
                return this.successfulField;
            }
            set {
                this.successfulField = value;
                this.RaisePropertyChanged();
            }
        }
        
        /// <remarks/>
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
                this.RaisePropertyChanged();
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] LicenseKeys {
            get {
                return this.licenseKeysField;
            }
            set {
                this.licenseKeysField = value;
                this.RaisePropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged() {
            this.RaisePropertyChanged("");
        }
    }
}

namespace ServiceReference {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/")]
    public partial class GetLicense2Result : object, System.ComponentModel.INotifyPropertyChanged {
        
        private bool successfulField;
        
        private string descriptionField;
        
        private byte[] licenseKeysField;
        
        private ArrayOfString infoField;

        /// <remarks/>
        public bool Successful {
            get {
                return this.successfulField;
            }
            set {
                this.successfulField = value;
                this.RaisePropertyChanged();
            }
        }
        
        /// <remarks/>
        public string Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
                this.RaisePropertyChanged();
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] LicenseKeys {
            get {
                return this.licenseKeysField;
            }
            set {
                this.licenseKeysField = value;
                this.RaisePropertyChanged();
            }
        }

        /// <remarks/>
        public ArrayOfString Info {
            get {
                return this.infoField;
            }
            set {
                this.infoField = value;
                this.RaisePropertyChanged();
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        protected void RaisePropertyChanged() {
            this.RaisePropertyChanged("");
        }
    }
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.2")]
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
    
    public System.Threading.Tasks.Task<RemoveLicenseResponse> RemoveLicenseAsync(ServiceReference.ArrayOfString Info, string CustomerInfo1, string CustomerInfo2, string Version) {
        RemoveLicenseRequest request = new RemoveLicenseRequest();
        request.Body = new RemoveLicenseRequestBody();
        request.Body.Info = Info;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.Version = Version;
        return ((LicenseServiceSoap)(this)).RemoveLicenseAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<RamLicenseResponse> LicenseServiceSoap.RamLicenseAsync(RamLicenseRequest request) {
        return base.Channel.RamLicenseAsync(request);
    }
    
    public System.Threading.Tasks.Task<RamLicenseResponse> RamLicenseAsync(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature) {
        RamLicenseRequest request = new RamLicenseRequest();
        request.Body = new RamLicenseRequestBody();
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.UserID = UserID;
        request.Body.MachineID = MachineID;
        request.Body.log = log;
        request.Body.signature = signature;
        return ((LicenseServiceSoap)(this)).RamLicenseAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<RemoveRAMLicenseResponse> LicenseServiceSoap.RemoveRAMLicenseAsync(RemoveRAMLicenseRequest request) {
        return base.Channel.RemoveRAMLicenseAsync(request);
    }
    
    public System.Threading.Tasks.Task<RemoveRAMLicenseResponse> RemoveRAMLicenseAsync(string machineID) {
        RemoveRAMLicenseRequest request = new RemoveRAMLicenseRequest();
        request.Body = new RemoveRAMLicenseRequestBody();
        request.Body.machineID = machineID;
        return ((LicenseServiceSoap)(this)).RemoveRAMLicenseAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<RamLicense2Response> LicenseServiceSoap.RamLicense2Async(RamLicense2Request request) {
        return base.Channel.RamLicense2Async(request);
    }
    
    public System.Threading.Tasks.Task<RamLicense2Response> RamLicense2Async(string AuthenticationKey, string MachineID, long StartTime, string UserInfo) {
        RamLicense2Request request = new RamLicense2Request();
        request.Body = new RamLicense2RequestBody();
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.MachineID = MachineID;
        request.Body.StartTime = StartTime;
        request.Body.UserInfo = UserInfo;
        return ((LicenseServiceSoap)(this)).RamLicense2Async(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<GetLicenseResponse> LicenseServiceSoap.GetLicenseAsync(GetLicenseRequest request) {
        return base.Channel.GetLicenseAsync(request);
    }
    
    public System.Threading.Tasks.Task<GetLicenseResponse> GetLicenseAsync(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        GetLicenseRequest request = new GetLicenseRequest();
        request.Body = new GetLicenseRequestBody();
        request.Body.MachineID = MachineID;
        request.Body.Version = Version;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.LicenseType = LicenseType;
        return ((LicenseServiceSoap)(this)).GetLicenseAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<GetActiveRamLicensesResponse> LicenseServiceSoap.GetActiveRamLicensesAsync(GetActiveRamLicensesRequest request) {
        return base.Channel.GetActiveRamLicensesAsync(request);
    }
    
    public System.Threading.Tasks.Task<GetActiveRamLicensesResponse> GetActiveRamLicensesAsync(string AuthenticationKey) {
        GetActiveRamLicensesRequest request = new GetActiveRamLicensesRequest();
        request.Body = new GetActiveRamLicensesRequestBody();
        request.Body.AuthenticationKey = AuthenticationKey;
        return ((LicenseServiceSoap)(this)).GetActiveRamLicensesAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<LicenseDiagnosticResponse> LicenseServiceSoap.LicenseDiagnosticAsync(LicenseDiagnosticRequest request) {
        return base.Channel.LicenseDiagnosticAsync(request);
    }
    
    public System.Threading.Tasks.Task<LicenseDiagnosticResponse> LicenseDiagnosticAsync(string info) {
        LicenseDiagnosticRequest request = new LicenseDiagnosticRequest();
        request.Body = new LicenseDiagnosticRequestBody();
        request.Body.info = info;
        return ((LicenseServiceSoap)(this)).LicenseDiagnosticAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<GetLicense2Response> LicenseServiceSoap.GetLicense2Async(GetLicense2Request request) {
        return base.Channel.GetLicense2Async(request);
    }
    
    public System.Threading.Tasks.Task<GetLicense2Response> GetLicense2Async(string MachineID, string Version, ServiceReference.ArrayOfString Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        GetLicense2Request request = new GetLicense2Request();
        request.Body = new GetLicense2RequestBody();
        request.Body.MachineID = MachineID;
        request.Body.Version = Version;
        request.Body.Info = Info;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.LicenseType = LicenseType;
        return ((LicenseServiceSoap)(this)).GetLicense2Async(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<OfflineActivationResponse> LicenseServiceSoap.OfflineActivationAsync(OfflineActivationRequest request) {
        return base.Channel.OfflineActivationAsync(request);
    }
    
    public System.Threading.Tasks.Task<OfflineActivationResponse> OfflineActivationAsync(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        OfflineActivationRequest request = new OfflineActivationRequest();
        request.Body = new OfflineActivationRequestBody();
        request.Body.MachineID = MachineID;
        request.Body.Version = Version;
        request.Body.Info = Info;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.LicenseType = LicenseType;
        return ((LicenseServiceSoap)(this)).OfflineActivationAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<SignExecutableResponse> LicenseServiceSoap.SignExecutableAsync(SignExecutableRequest request) {
        return base.Channel.SignExecutableAsync(request);
    }
    
    public System.Threading.Tasks.Task<SignExecutableResponse> SignExecutableAsync(byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        SignExecutableRequest request = new SignExecutableRequest();
        request.Body = new SignExecutableRequestBody();
        request.Body.Executable = Executable;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.RequestedExpiryDate = RequestedExpiryDate;
        return ((LicenseServiceSoap)(this)).SignExecutableAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<SignHashStringResponse> LicenseServiceSoap.SignHashStringAsync(SignHashStringRequest request) {
        return base.Channel.SignHashStringAsync(request);
    }
    
    public System.Threading.Tasks.Task<SignHashStringResponse> SignHashStringAsync(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        SignHashStringRequest request = new SignHashStringRequest();
        request.Body = new SignHashStringRequestBody();
        request.Body.Hash = Hash;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.RequestedExpiryDate = RequestedExpiryDate;
        return ((LicenseServiceSoap)(this)).SignHashStringAsync(request);
    }
    
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    System.Threading.Tasks.Task<SignHashBytesResponse> LicenseServiceSoap.SignHashBytesAsync(SignHashBytesRequest request) {
        return base.Channel.SignHashBytesAsync(request);
    }
    
    public System.Threading.Tasks.Task<SignHashBytesResponse> SignHashBytesAsync(byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        SignHashBytesRequest request = new SignHashBytesRequest();
        request.Body = new SignHashBytesRequestBody();
        request.Body.Hash = Hash;
        request.Body.AuthenticationKey = AuthenticationKey;
        request.Body.CustomerInfo1 = CustomerInfo1;
        request.Body.CustomerInfo2 = CustomerInfo2;
        request.Body.RequestedExpiryDate = RequestedExpiryDate;
        return ((LicenseServiceSoap)(this)).SignHashBytesAsync(request);
    }
    
    public virtual System.Threading.Tasks.Task OpenAsync() {
        System.ServiceModel.ICommunicationObject communicationObject = this;
        return System.Threading.Tasks.Task.Factory.FromAsync(communicationObject.BeginOpen(null, null), new System.Action<System.IAsyncResult>(communicationObject.EndOpen));
    }
    
    public virtual System.Threading.Tasks.Task CloseAsync() {
        System.ServiceModel.ICommunicationObject communicationObject = this;
        return System.Threading.Tasks.Task.Factory.FromAsync(communicationObject.BeginClose(null, null), new System.Action<System.IAsyncResult>(communicationObject.EndClose));
    }
    
    private static System.ServiceModel.Channels.Binding GetBindingForEndpoint(EndpointConfiguration endpointConfiguration) {
        if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap)) {
            System.ServiceModel.BasicHttpBinding binding = new System.ServiceModel.BasicHttpBinding();
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.AllowCookies = true;
            binding.Security.Mode = System.ServiceModel.BasicHttpSecurityMode.Transport;
            return binding;
        }
        if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap12)) {
            System.ServiceModel.Channels.CustomBinding binding = new System.ServiceModel.Channels.CustomBinding();
            System.ServiceModel.Channels.TextMessageEncodingBindingElement textBindingElement = new System.ServiceModel.Channels.TextMessageEncodingBindingElement();
            textBindingElement.MessageVersion = System.ServiceModel.Channels.MessageVersion.CreateVersion(System.ServiceModel.EnvelopeVersion.Soap12, System.ServiceModel.Channels.AddressingVersion.None);
            binding.Elements.Add(textBindingElement);
            System.ServiceModel.Channels.HttpsTransportBindingElement httpsBindingElement = new System.ServiceModel.Channels.HttpsTransportBindingElement();
            httpsBindingElement.AllowCookies = true;
            httpsBindingElement.MaxBufferSize = int.MaxValue;
            httpsBindingElement.MaxReceivedMessageSize = int.MaxValue;
            binding.Elements.Add(httpsBindingElement);
            return binding;
        }
        throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
    }
    
    private static System.ServiceModel.EndpointAddress GetEndpointAddress(EndpointConfiguration endpointConfiguration) {
        if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap)) {
            return new System.ServiceModel.EndpointAddress("https://licenseserver4.vendor.example/licenseservice.asmx");
        }
        if ((endpointConfiguration == EndpointConfiguration.LicenseServiceSoap12)) {
            return new System.ServiceModel.EndpointAddress("https://licenseserver4.vendor.example/licenseservice.asmx");
        }
        throw new System.InvalidOperationException(string.Format("Could not find endpoint with name \'{0}\'.", endpointConfiguration));
    }
    
    public enum EndpointConfiguration {
        
        LicenseServiceSoap = 0,
        
        LicenseServiceSoap12 = 1,
    }
}
