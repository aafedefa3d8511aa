namespace FenviTo {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PPSAdditional", Namespace="http://schemas.datacontract.org/2004/07/GalreLio")]
    public class PPSAdditional : object {
        
        private string ppAction_IDField;
        
        private string[] ppDataExt1Field;
        
        private string[] ppDataExt2Field;
        
        private string[] ppDataTagField;
        
        private string[] ppDataValueField;
        
        private string ppDevice_IDField;
        
        private string ppDevice_TypeField;
        
        private string ppIDField;
        
        private string ppIP_AddressField;
        
        private string ppMac_AddressField;
        
        private string ppSerial_numberField;
        
        private string ppUnique_IDField;
        
        private string ppWalk_dataField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppAction_ID {
            get {
                return this.ppAction_IDField;
            }
            set {
                this.ppAction_IDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ppDataExt1 {
            get {
                return this.ppDataExt1Field;
            }
            set {
                this.ppDataExt1Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ppDataExt2 {
            get {
                return this.ppDataExt2Field;
            }
            set {
                this.ppDataExt2Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ppDataTag {
            get {
                return this.ppDataTagField;
            }
            set {
                this.ppDataTagField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ppDataValue {
            get {
                return this.ppDataValueField;
            }
            set {
                this.ppDataValueField = value;
            }
        }
        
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
        public string ppDevice_Type {
            get {
                return this.ppDevice_TypeField;
            }
            set {
                this.ppDevice_TypeField = value;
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
        public string ppIP_Address {
            get {
                return this.ppIP_AddressField;
            }
            set {
                this.ppIP_AddressField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppMac_Address {
            get {
                return this.ppMac_AddressField;
            }
            set {
                this.ppMac_AddressField = value;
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
        public string ppUnique_ID {
            get {
                return this.ppUnique_IDField;
            }
            set {
                this.ppUnique_IDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppWalk_data {
            get {
                return this.ppWalk_dataField;
            }
            set {
                this.ppWalk_dataField = value;
            }
        }
    }
}
