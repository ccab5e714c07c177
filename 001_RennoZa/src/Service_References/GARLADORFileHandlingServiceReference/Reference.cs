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
}
