namespace FenviTo {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PPSConfig", Namespace="http://schemas.datacontract.org/2004/07/GalreLio")]
    public class PPSConfig : object {
        
        private string ppDevice_IDField;
        
        private string ppIDField;
        
        private string ppPPData_ext1Field;
        
        private string ppPPData_ext2Field;
        
        private string ppPPData_tagsField;
        
        private string ppPPData_valuesField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppDevice_ID {
            get {
                return this.ppDevice_IDField;
            }
            set {
                this.ppDevice_IDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute(Name="ppID")]
        public string Id {
            get {
                return this.ppIDField;
            }
            set {
                this.ppIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppPPData_ext1 {
            get {
                return this.ppPPData_ext1Field;
            }
            set {
                this.ppPPData_ext1Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppPPData_ext2 {
            get {
                return this.ppPPData_ext2Field;
            }
            set {
                this.ppPPData_ext2Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppPPData_tags {
            get {
                return this.ppPPData_tagsField;
            }
            set {
                this.ppPPData_tagsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppPPData_values {
            get {
                return this.ppPPData_valuesField;
            }
            set {
                this.ppPPData_valuesField = value;
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="FenviTo.IService2")]
    public interface IService2 {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/echo_echo", ReplyAction="http://tempuri.org/IService2/echo_echoResponse")]
        string echo_echo();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/echo", ReplyAction="http://tempuri.org/IService2/echoResponse")]
        FenviTo.PPSReply echo(FenviTo.PPSPrinterServerData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/getConfig", ReplyAction="http://tempuri.org/IService2/getConfigResponse")]
        FenviTo.PPSConfig getConfig(FenviTo.PPSPrinterServerData data, int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/getConfig3", ReplyAction="http://tempuri.org/IService2/getConfig3Response")]
        FenviTo.PPSReply getConfig3(FenviTo.PPSPrinterServerData data, string data_scope, string device_types, int id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/check_data2", ReplyAction="http://tempuri.org/IService2/check_data2Response")]
        FenviTo.PPSReply check_data2(FenviTo.PPSPrinterServerData data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/registerData", ReplyAction="http://tempuri.org/IService2/registerDataResponse")]
        FenviTo.PPSReply registerData(string data1, string data2, string tags, string values, string ext);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/Send_data", ReplyAction="http://tempuri.org/IService2/Send_dataResponse")]
        FenviTo.PPSReply Send_data(FenviTo.PPSPrinterServerData data, FenviTo.PPSMultiData multi_data, FenviTo.PPSAdditional additional, string data_scope, byte[] walk_data, string unique_id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/getWrapperModel", ReplyAction="http://tempuri.org/IService2/getWrapperModelResponse")]
        FenviTo.PPSReply getWrapperModel(FenviTo.PPSPrinterServerData data, int device_id, int model_id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/getWrapperCommand", ReplyAction="http://tempuri.org/IService2/getWrapperCommandResponse")]
        FenviTo.PPSReply getWrapperCommand(FenviTo.PPSPrinterServerData data, int device_id, int command_id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService2/sendWrapperData", ReplyAction="http://tempuri.org/IService2/sendWrapperDataResponse")]
        FenviTo.PPSReply sendWrapperData(FenviTo.PPSPrinterServerData data, int device_id, int model_id, int command_id, int next_command_id, string result);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    public partial class Service2Client : System.ServiceModel.ClientBase<FenviTo.IService2>, FenviTo.IService2 {
        
        public Service2Client(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string echo_echo() {
            return base.Channel.echo_echo();
        }
        
        public FenviTo.PPSReply echo(FenviTo.PPSPrinterServerData data) {
            return base.Channel.echo(data);
        }
        
        public FenviTo.PPSConfig getConfig(FenviTo.PPSPrinterServerData data, int id) {
            return base.Channel.getConfig(data, id);
        }
        
        public FenviTo.PPSReply getConfig3(FenviTo.PPSPrinterServerData data, string data_scope, string device_types, int id) {
            return base.Channel.getConfig3(data, data_scope, device_types, id);
        }
        
        public FenviTo.PPSReply check_data2(FenviTo.PPSPrinterServerData data) {
            return base.Channel.check_data2(data);
        }
        
        public FenviTo.PPSReply registerData(string data1, string data2, string tags, string values, string ext) {
            return base.Channel.registerData(data1, data2, tags, values, ext);
        }
        
        public FenviTo.PPSReply Send_data(FenviTo.PPSPrinterServerData data, FenviTo.PPSMultiData multi_data, FenviTo.PPSAdditional additional, string data_scope, byte[] walk_data, string unique_id) {
            return base.Channel.Send_data(data, multi_data, additional, data_scope, walk_data, unique_id);
        }
        
        public FenviTo.PPSReply getWrapperModel(FenviTo.PPSPrinterServerData data, int device_id, int model_id) {
            return base.Channel.getWrapperModel(data, device_id, model_id);
        }
        
        public FenviTo.PPSReply getWrapperCommand(FenviTo.PPSPrinterServerData data, int device_id, int command_id) {
            return base.Channel.getWrapperCommand(data, device_id, command_id);
        }
        
        public FenviTo.PPSReply sendWrapperData(FenviTo.PPSPrinterServerData data, int device_id, int model_id, int command_id, int next_command_id, string result) {
            return base.Channel.sendWrapperData(data, device_id, model_id, command_id, next_command_id, result);
        }
    }
}
