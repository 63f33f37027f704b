namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    public partial class DecryptCardSwipeRequest : GenericRalberixInputs {
        
        private Authentication AuthenticationField;
        
        private EncryptedCardSwipe EncryptedCardSwipeField;
        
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
        public EncryptedCardSwipe EncryptedCardSwipe {
            get {
                return this.EncryptedCardSwipeField;
            }
            set {
                this.EncryptedCardSwipeField = value;
            }
        }
    }
}
