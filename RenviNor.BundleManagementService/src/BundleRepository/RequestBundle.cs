namespace RenviNor.BundleManagementService.BundleRepository {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
    [System.Serializable()]
    public partial class RequestBundle : BundleBase {
        
        private string inputBundleIDField;
        
        private string nameField;

        public bool Upgrade
        {
            get;
            set;
        }
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string InputBundleID {
            get {
                return this.inputBundleIDField;
            }
            set {
                this.inputBundleIDField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
    }
}
