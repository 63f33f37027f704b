namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    public partial class DecryptRequest : GenericRalberixInputs {
        
        private Authentication AuthenticationField;
        
        private string EncryptedDataField;
        
        private string KSNField;
        
        private KeyVariantEnum KeyTypeField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Authentication Authentication {
            get {
                return this.AuthenticationField;
            }
            set {
                this.AuthenticationField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string EncryptedData {
            get {
                return this.EncryptedDataField;
            }
            set {
                this.EncryptedDataField = value;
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
        public KeyVariantEnum KeyType {
            get {
                return this.KeyTypeField;
            }
            set {
                this.KeyTypeField = value;
            }
        }
    }
}
