namespace FenviTo {
    using System.Runtime.Serialization;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Tools.ServiceModel.Svcutil", "2.0.3")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PPSReply", Namespace="http://schemas.datacontract.org/2004/07/GalreLio")]
    public class PPSReply : object {
        
        private string ppActionField;
        
        private string ppArgsField;
        
        private string ppDevice_IDField;
        
        private byte[] ppFileField;
        
        private string ppIDField;
        
        private string ppMessageField;
        
        private string ppFenviToCommandIdField;
        
        private string ppPPData_ext1Field;
        
        private string ppPPData_ext2Field;
        
        private string ppPPData_tagsField;
        
        private string ppPPData_valuesField;
        
        private string ppResponseField;
        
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
        public string ppMessage {
            get {
                return this.ppMessageField;
            }
            set {
                this.ppMessageField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppFenviToCommandId {
            get {
                return this.ppFenviToCommandIdField;
            }
            set {
                this.ppFenviToCommandIdField = value;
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
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ppResponse {
            get {
                return this.ppResponseField;
            }
            set {
                this.ppResponseField = value;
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
