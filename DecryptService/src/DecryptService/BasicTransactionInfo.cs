namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DecryptResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(GenerateMACResponse))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DecryptCardSwipeResponse))]
    public partial class BasicTransactionInfo {
        
        private string CustomerTransactionIdField;
        
        private bool IsReplayField;
        
        private string MagTranIdField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CustomerTransactionId {
            get {
                return this.CustomerTransactionIdField;
            }
            set {
                this.CustomerTransactionIdField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public bool IsReplay {
            get {
                return this.IsReplayField;
            }
            set {
                this.IsReplayField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string MagTranId {
            get {
                return this.MagTranIdField;
            }
            set {
                this.MagTranIdField = value;
            }
        }
    }
}
