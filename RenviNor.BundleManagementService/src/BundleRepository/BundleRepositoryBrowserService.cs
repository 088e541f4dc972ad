namespace RenviNor.BundleManagementService.BundleRepository
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// SOAP client of the remote bundle repository; its address is the
    /// RenviNor_BundleManagementService_BundleRepository_BundleRepositoryBrowserService setting.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.5420")]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name = "BasicHttpBinding_IBundleRepositoryBrowserService", Namespace = "http://tempuri.org/")]
    public partial class BundleRepositoryBrowserService : SoapHttpClientProtocol
    {
        public BundleRepositoryBrowserService()
        {
            this.Url = Properties.Settings.Default.RenviNor_BundleManagementService_BundleRepository_BundleRepositoryBrowserService;
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/IBundleRepositoryBrowserService/GetAllBundles", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArrayAttribute(IsNullable = true)]
        [return: XmlArrayItemAttribute(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
        public BundleDetails[] GetAllBundles()
        {
            object[] results = this.Invoke("GetAllBundles", new object[0]);
            return ((BundleDetails[])(results[0]));
        }

        [SoapDocumentMethodAttribute("http://tempuri.org/IBundleRepositoryBrowserService/ResolveBundles", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArrayAttribute(IsNullable = true)]
        [return: XmlArrayItemAttribute(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")]
        public ResolvedBundle[] ResolveBundles(
            [XmlArrayAttribute(IsNullable = true)] [XmlArrayItemAttribute(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")] InstalledBundle[] installedBundles,
            [XmlArrayAttribute(IsNullable = true)] [XmlArrayItemAttribute(Namespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI")] RequestBundle[] requestBundles)
        {
            object[] results = this.Invoke("ResolveBundles", new object[] { installedBundles, requestBundles });
            return ((ResolvedBundle[])(results[0]));
        }
    }
}
