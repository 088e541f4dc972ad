namespace RenviNor.AppCenterPlugin
{
    public partial class BundleRepositoryBrowser
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Image Image_applicationCount;

        protected global::System.Web.UI.WebControls.Label Label_applicationCountText;

        protected global::System.Web.UI.WebControls.Label Label_applicationCount;

        protected global::System.Web.UI.WebControls.ImageButton InstallImageButton;

        protected global::System.Web.UI.WebControls.ImageButton GoToMainPage;

        protected global::System.Web.UI.WebControls.ImageButton RebootImageButton;

        protected global::System.Web.UI.WebControls.Button ReBindDataButton;

        protected global::System.Web.UI.WebControls.Image ErrorMessageImage;

        protected global::System.Web.UI.WebControls.Label ErrorMessageLabel;

        protected global::System.Web.UI.WebControls.GridView BundlesGridView;
    }
}
