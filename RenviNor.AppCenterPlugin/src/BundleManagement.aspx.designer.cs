namespace RenviNor.AppCenterPlugin
{
    public partial class BundleManagement
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Image Image_applicationCount;

        protected global::System.Web.UI.WebControls.Label Label_applicationCountText;

        protected global::System.Web.UI.WebControls.Label Label_applicationCount;

        protected global::System.Web.UI.WebControls.Image Image_errorMessage;

        protected global::System.Web.UI.WebControls.Label Label_errorMessage;

        protected global::System.Web.UI.WebControls.ImageButton RebootImageButton;

        protected global::System.Web.UI.WebControls.GridView GridView_applicationInfo;
    }
}
