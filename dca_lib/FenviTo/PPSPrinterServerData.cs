namespace FenviTo {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PPSPrinterServerData", Namespace="http://schemas.datacontract.org/2004/07/GalreLio")]
    public class PPSPrinterServerData : object {
        
        private string ppDevice_IDField;
        
        private string ppDevice_modelField;
        
        private string ppDevice_model_IDField;
        
        private string ppIDField;
        
        private string ppIp_addressField;
        
        private string ppMac_addressField;
        
        private string ppSerial_numberField;
        
        private string ppVersionField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppDevice_ID {
            get {
                return this.ppDevice_IDField;
            }
            set {
                this.ppDevice_IDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppDevice_model {
            get {
                return this.ppDevice_modelField;
            }
            set {
                this.ppDevice_modelField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppDevice_model_ID {
            get {
                return this.ppDevice_model_IDField;
            }
            set {
                this.ppDevice_model_IDField = value;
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
        public string ppIp_address {
            get {
                return this.ppIp_addressField;
            }
            set {
                this.ppIp_addressField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppMac_address {
            get {
                return this.ppMac_addressField;
            }
            set {
                this.ppMac_addressField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppSerial_number {
            get {
                return this.ppSerial_numberField;
            }
            set {
                this.ppSerial_numberField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppVersion {
            get {
                return this.ppVersionField;
            }
            set {
                this.ppVersionField = value;
            }
        }
    }
}
