namespace DecryptService {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "4.6.1590.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/DecryptService")]
    public partial class DecryptCardSwipeResponse : BasicTransactionInfo {
        
        private string CardIDField;
        
        private DecryptedCardSwipe DecryptedCardSwipeField;
        
        private decimal MagnePrintScoreField;
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string CardID {
            get {
                return this.CardIDField;
            }
            set {
                this.CardIDField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public DecryptedCardSwipe DecryptedCardSwipe {
            get {
                return this.DecryptedCardSwipeField;
            }
            set {
                this.DecryptedCardSwipeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public decimal MagnePrintScore {
            get {
                return this.MagnePrintScoreField;
            }
            set {
                this.MagnePrintScoreField = value;
            }
        }
    }
}
