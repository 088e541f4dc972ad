namespace RenviNor.AppCenterPlugin
{
    public partial class Default
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Div_View;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl Div_Title;
    }
}
