namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DecryptRequest))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(GenerateMacRequest))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DecryptCardSwipeRequest))]
    public partial class GenericRalberixInputs {
        
        private string BillingLabelField;
        
        private string CustomerTransactionIDField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string BillingLabel {
            get {
                return this.BillingLabelField;
            }
            set {
                this.BillingLabelField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CustomerTransactionID {
            get {
                return this.CustomerTransactionIDField;
            }
            set {
                this.CustomerTransactionIDField = value;
            }
        }
    }
}
