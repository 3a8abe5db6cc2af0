namespace mDownloaderWebServiceClient.mDownloaderWebService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DownloadRequest", Namespace="http://schemas.datacontract.org/2004/07/mDownloaderWebService")]
    [System.SerializableAttribute()]
    public partial class DownloadRequest : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool IntranetField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MethodField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PostDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UrlField;
        
        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Intranet {
            get {
                return this.IntranetField;
            }
            set {
                if ((this.IntranetField.Equals(value) != true)) {
                    this.IntranetField = value;
                    this.RaisePropertyChanged("Intranet");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Method {
            get {
                return this.MethodField;
            }
            set {
                if ((object.ReferenceEquals(this.MethodField, value) != true)) {
                    this.MethodField = value;
                    this.RaisePropertyChanged("Method");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PostData {
            get {
                return this.PostDataField;
            }
            set {
                if ((object.ReferenceEquals(this.PostDataField, value) != true)) {
                    this.PostDataField = value;
                    this.RaisePropertyChanged("PostData");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Url {
            get {
                return this.UrlField;
            }
            set {
                if ((object.ReferenceEquals(this.UrlField, value) != true)) {
                    this.UrlField = value;
                    this.RaisePropertyChanged("Url");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="mDownloaderWebService.ImDownloaderWebService")]
    public interface ImDownloaderWebService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/SendGetRequest", ReplyAction="http://tempuri.org/ImDownloaderWebService/SendGetRequestResponse")]
        int SendGetRequest(string url, bool intranet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/SendPostRequest", ReplyAction="http://tempuri.org/ImDownloaderWebService/SendPostRequestResponse")]
        int SendPostRequest(string url, string postData, bool intranet);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/SendMultipleRequests", ReplyAction="http://tempuri.org/ImDownloaderWebService/SendMultipleRequestsResponse")]
        int SendMultipleRequests(mDownloaderWebServiceClient.mDownloaderWebService.DownloadRequest[] requests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/ProcessExistingMultipleRequest", ReplyAction="http://tempuri.org/ImDownloaderWebService/ProcessExistingMultipleRequestResponse")]
        int ProcessExistingMultipleRequest(int requestId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/PendingResponses", ReplyAction="http://tempuri.org/ImDownloaderWebService/PendingResponsesResponse")]
        int PendingResponses(int requestId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/GetResults", ReplyAction="http://tempuri.org/ImDownloaderWebService/GetResultsResponse")]
        string GetResults(int requestId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/GetResultsFiltered", ReplyAction="http://tempuri.org/ImDownloaderWebService/GetResultsFilteredResponse")]
        string GetResultsFiltered(int requestId, int[] urlIds);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/ResetRequest", ReplyAction="http://tempuri.org/ImDownloaderWebService/ResetRequestResponse")]
        int ResetRequest(int requestId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ImDownloaderWebService/DeleteRequest", ReplyAction="http://tempuri.org/ImDownloaderWebService/DeleteRequestResponse")]
        int DeleteRequest(int requestId);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public interface ImDownloaderWebServiceChannel : mDownloaderWebServiceClient.mDownloaderWebService.ImDownloaderWebService, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public partial class ImDownloaderWebServiceClient : System.ServiceModel.ClientBase<mDownloaderWebServiceClient.mDownloaderWebService.ImDownloaderWebService>, mDownloaderWebServiceClient.mDownloaderWebService.ImDownloaderWebService {
        
        public ImDownloaderWebServiceClient() {
        }
        
        public int SendGetRequest(string url, bool intranet) {
            return base.Channel.SendGetRequest(url, intranet);
        }
        
        public int SendPostRequest(string url, string postData, bool intranet) {
            return base.Channel.SendPostRequest(url, postData, intranet);
        }
        
        public int SendMultipleRequests(mDownloaderWebServiceClient.mDownloaderWebService.DownloadRequest[] requests) {
            return base.Channel.SendMultipleRequests(requests);
        }
        
        public int ProcessExistingMultipleRequest(int requestId) {
            return base.Channel.ProcessExistingMultipleRequest(requestId);
        }
        
        public int PendingResponses(int requestId) {
            return base.Channel.PendingResponses(requestId);
        }
        
        public string GetResults(int requestId) {
            return base.Channel.GetResults(requestId);
        }
        
        public string GetResultsFiltered(int requestId, int[] urlIds) {
            return base.Channel.GetResultsFiltered(requestId, urlIds);
        }
        
        public int ResetRequest(int requestId) {
            return base.Channel.ResetRequest(requestId);
        }
        
        public int DeleteRequest(int requestId) {
            return base.Channel.DeleteRequest(requestId);
        }
    }
}
