namespace RennoZa.GARLADORFileHandlingServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.reportservices.example/servicecontracts", ConfigurationName="GARLADORFileHandlingServiceReference.FileHandlingServiceContract")]
    public interface FileHandlingServiceContract {

        [System.ServiceModel.OperationContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.None, Action="getimagefile", ReplyAction="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.FileExceedsMaximumSizeFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leFileExceedsMaximumSizeFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="FileExceedsMaximumSizeFault", Namespace="http://www.reportservices.example/datacontracts")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.InvalidExtensionFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leInvalidExtensionFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="InvalidExtensionFault", Namespace="http://www.reportservices.example/datacontracts")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.FileNotFoundFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leFileNotFoundFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="FileNotFoundFault", Namespace="http://www.reportservices.example/datacontracts")]
        ImageFileResponse GetImageFile(FileRequest request);
        
        [System.ServiceModel.OperationContractAttribute(ProtectionLevel=System.Net.Security.ProtectionLevel.None, Action="getimagefileoverhttp", ReplyAction="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leOverHttpResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.FileNotFoundFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leOverHttpFileNotFoundFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="FileNotFoundFault", Namespace="http://www.reportservices.example/datacontracts")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.InvalidUriFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leOverHttpInvalidUriFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="InvalidUriFault", Namespace="http://www.reportservices.example/datacontracts")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.FileExceedsMaximumSizeFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leOverHttpFileExceedsMaximumSizeFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="FileExceedsMaximumSizeFault", Namespace="http://www.reportservices.example/datacontracts")]
        [System.ServiceModel.FaultContractAttribute(typeof(RennoZa.GARLADORFileHandlingServiceReference.InvalidExtensionFault), Action="http://www.reportservices.example/servicecontracts/FileHandlingServiceContract/GetImageFi" +
            "leOverHttpInvalidExtensionFaultFault", ProtectionLevel=System.Net.Security.ProtectionLevel.None, Name="InvalidExtensionFault", Namespace="http://www.reportservices.example/datacontracts")]
        ImageFileResponse GetImageFileOverHttp(FileRequest request);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileRequestInformation", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class FileRequestInformation : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FilePathField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FilePath {
            get {
                return this.FilePathField;
            }
            set {
                this.FilePathField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ImageFileData", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class ImageFileData : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private byte[] ImageFileByteArrayField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] ImageFileByteArray {
            get {
                return this.ImageFileByteArrayField;
            }
            set {
                this.ImageFileByteArrayField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileExceedsMaximumSizeFault", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class FileExceedsMaximumSizeFault : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InvalidExtensionFault", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class InvalidExtensionFault : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileNotFoundFault", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class FileNotFoundFault : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InvalidUriFault", Namespace="http://www.reportservices.example/datacontracts")]
    [System.SerializableAttribute()]
    public partial class InvalidUriFault : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class FileRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.reportservices.example/messagecontracts", Order=0)]
        public RennoZa.GARLADORFileHandlingServiceReference.FileRequestInformation FileRequestInformation;
        
        public FileRequest() {
        }
        
        public FileRequest(RennoZa.GARLADORFileHandlingServiceReference.FileRequestInformation FileRequestInformation) {
            this.FileRequestInformation = FileRequestInformation;
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    [System.ServiceModel.MessageContractAttribute(IsWrapped=false)]
    public partial class ImageFileResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://www.reportservices.example/messagecontracts", Order=0)]
        public RennoZa.GARLADORFileHandlingServiceReference.ImageFileData ImageFileData;
        
        public ImageFileResponse() {
        }
        
        public ImageFileResponse(RennoZa.GARLADORFileHandlingServiceReference.ImageFileData ImageFileData) {
            this.ImageFileData = ImageFileData;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface FileHandlingServiceContractChannel : RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class FileHandlingServiceContractClient : System.ServiceModel.ClientBase<RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract>, RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract {
        
        public FileHandlingServiceContractClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RennoZa.GARLADORFileHandlingServiceReference.ImageFileResponse RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract.GetImageFile(RennoZa.GARLADORFileHandlingServiceReference.FileRequest request) {
            return base.Channel.GetImageFile(request);
        }
        
        public RennoZa.GARLADORFileHandlingServiceReference.ImageFileData GetImageFile(RennoZa.GARLADORFileHandlingServiceReference.FileRequestInformation FileRequestInformation) {
            RennoZa.GARLADORFileHandlingServiceReference.FileRequest inValue = new RennoZa.GARLADORFileHandlingServiceReference.FileRequest();
            inValue.FileRequestInformation = FileRequestInformation;
            RennoZa.GARLADORFileHandlingServiceReference.ImageFileResponse retVal = ((RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract)(this)).GetImageFile(inValue);
            return retVal.ImageFileData;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        RennoZa.GARLADORFileHandlingServiceReference.ImageFileResponse RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract.GetImageFileOverHttp(RennoZa.GARLADORFileHandlingServiceReference.FileRequest request) {
            return base.Channel.GetImageFileOverHttp(request);
        }
        
        public RennoZa.GARLADORFileHandlingServiceReference.ImageFileData GetImageFileOverHttp(RennoZa.GARLADORFileHandlingServiceReference.FileRequestInformation FileRequestInformation) {
            RennoZa.GARLADORFileHandlingServiceReference.FileRequest inValue = new RennoZa.GARLADORFileHandlingServiceReference.FileRequest();
            inValue.FileRequestInformation = FileRequestInformation;
            RennoZa.GARLADORFileHandlingServiceReference.ImageFileResponse retVal = ((RennoZa.GARLADORFileHandlingServiceReference.FileHandlingServiceContract)(this)).GetImageFileOverHttp(inValue);
            return retVal.ImageFileData;
        }
    }
}
