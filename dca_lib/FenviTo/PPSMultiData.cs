namespace FenviTo {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PPSMultiData", Namespace="http://schemas.datacontract.org/2004/07/GalreLio")]
    public class PPSMultiData : object {
        
        private string ppActionField;
        
        private string ppArgsField;
        
        private string ppData_ext1Field;
        
        private string ppData_ext2Field;
        
        private string ppData_tagField;
        
        private string ppData_valueField;
        
        private string ppDevice_IDField;
        
        private byte[] ppFileField;
        
        private string ppIDField;
        
        private string ppSerial_numberField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppAction {
            get {
                return this.ppActionField;
            }
            set {
                this.ppActionField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppArgs {
            get {
                return this.ppArgsField;
            }
            set {
                this.ppArgsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppData_ext1 {
            get {
                return this.ppData_ext1Field;
            }
            set {
                this.ppData_ext1Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppData_ext2 {
            get {
                return this.ppData_ext2Field;
            }
            set {
                this.ppData_ext2Field = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppData_tag {
            get {
                return this.ppData_tagField;
            }
            set {
                this.ppData_tagField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppData_value {
            get {
                return this.ppData_valueField;
            }
            set {
                this.ppData_valueField = value;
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
        public byte[] ppFile {
            get {
                return this.ppFileField;
            }
            set {
                this.ppFileField = value;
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
        public string ppSerial_number {
            get {
                return this.ppSerial_numberField;
            }
            set {
                this.ppSerial_numberField = value;
            }
        }
    }
}
