namespace RenviNor.BundleManagementService.BundleRepository
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Xml.Serialization;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
    [Serializable()]
    public partial class InstalledBundle : BundleBase
    {
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
    [Serializable()]
    public partial class ResolvedBundle : BundleBase
    {
        private string nameField;

        private bool resolvedField;

        private string downloadUrlField;

        [XmlElement(IsNullable = true)]
        public string Name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }

        public bool Resolved
        {
            get { return this.resolvedField; }
            set { this.resolvedField = value; }
        }

        [XmlElement(IsNullable = true)]
        public string DownloadUrl
        {
            get { return this.downloadUrlField; }
            set { this.downloadUrlField = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
    [Serializable()]
    [XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.Models")]
    public enum NetfxVersion
    {
        Net20,
        Net35,
        Net40,
        Net45
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "2.0.50727.5420")]
    [Serializable()]
    [XmlType(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.Models")]
    public enum RuntimeCategory
    {
        Web,
        WinForm,
        Wpf
    }
}
