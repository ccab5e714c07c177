using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace RennoZa.MellavexAppsServiceReference
{
    [ServiceContract(ConfigurationName = "MellavexAppsServiceReference.IMellavexAppsService")]
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    public interface IMellavexAppsService
    {
        [OperationContract(Action = "http://tempuri.org/IMellavexAppsService/GetAppDetail", ReplyAction = "http://tempuri.org/IMellavexAppsService/GetAppDetailResponse")]
        string GetAppDetail(string linkStr, string key);

        [OperationContract(Action = "http://tempuri.org/IMellavexAppsService/GetAllApps", ReplyAction = "http://tempuri.org/IMellavexAppsService/GetAllAppsResponse")]
        string GetAllApps(string searchkey, string key);

        [OperationContract(Action = "http://tempuri.org/IMellavexAppsService/GetVariableDetails", ReplyAction = "http://tempuri.org/IMellavexAppsService/GetVariableDetailsResponse")]
        List<reporterVar> GetVariableDetails(List<reporterVar> varList, string key);

		[OperationContract(Action = "http://tempuri.org/IMellavexAppsService/GetMap", ReplyAction = "http://tempuri.org/IMellavexAppsService/GetMapResponse")]
		string GetMap(string linkStr, string key);
	}
}
