namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    public partial class EncryptedCardSwipe {
        
        private string DeviceSNField;
        
        private string KSNField;
        
        private string MagnePrintField;
        
        private string MagnePrintStatusField;
        
        private string Track1Field;
        
        private string Track2Field;
        
        private string Track3Field;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string DeviceSN {
            get {
                return this.DeviceSNField;
            }
            set {
                this.DeviceSNField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string KSN {
            get {
                return this.KSNField;
            }
            set {
                this.KSNField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MagnePrint {
            get {
                return this.MagnePrintField;
            }
            set {
                this.MagnePrintField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MagnePrintStatus {
            get {
                return this.MagnePrintStatusField;
            }
            set {
                this.MagnePrintStatusField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Track1 {
            get {
                return this.Track1Field;
            }
            set {
                this.Track1Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Track2 {
            get {
                return this.Track2Field;
            }
            set {
                this.Track2Field = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Track3 {
            get {
                return this.Track3Field;
            }
            set {
                this.Track3Field = value;
            }
        }
    }
}
