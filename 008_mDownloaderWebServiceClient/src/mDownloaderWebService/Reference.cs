namespace mDownloaderWebServiceClient.mDownloaderWebService {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DownloadRequest", Namespace="http://schemas.datacontract.org/2004/07/mDownloaderWebService")]
    [System.SerializableAttribute()]
    public partial class DownloadRequest : object, System.Runtime.Serialization.IExtensibleDataObject {
        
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
}
