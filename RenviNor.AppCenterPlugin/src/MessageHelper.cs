/*
 * Writes a script into the current response that shows the message, inserted as is, in a browser
 * alert.
 */
using System.Web;
using System.Web.UI;

namespace RenviNor.AppCenterPlugin
{
    public static class MessageHelper
    {
        public static void ShowMessage(string message)
        {
            HttpContext.Current.Response.Write(string.Format("<script lang=\"javascript\">alert(\"{0}\");</script>", message));
        }
    }
}
