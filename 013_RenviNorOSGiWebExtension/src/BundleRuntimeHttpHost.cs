using System;
using System.IO;
using System.Text;
using System.Web;

namespace RenviNor.OSGi.WebExtension
{
    /// <summary>
    /// The HttpApplication of web/Global.asax: starts the bundle runtime on the application's base
    /// directory when the application starts and stops it when the application ends.
    /// </summary>
    public class BundleRuntimeHttpHost : HttpApplication, IBundleRuntimeHttpHost
    {
        private bool _restartRequested;

        protected virtual void Application_Start(object sender, EventArgs e)
        {
            new BundleRuntime(AppDomain.CurrentDomain.BaseDirectory).Start();
        }

        protected virtual void Application_End(object sender, EventArgs e)
        {
            if (BundleRuntime.Instance != null)
            {
                BundleRuntime.Instance.Stop();
            }
        }

        /// <summary>
        /// The application unloads once the restarting request has ended.
        /// </summary>
        protected virtual void Application_EndRequest(object sender, EventArgs e)
        {
            if (_restartRequested)
            {
                _restartRequested = false;
                HttpRuntime.UnloadAppDomain();
            }
        }

        public void RestartAppDomain(Action<StreamWriter> writeMessage)
        {
            HttpResponse response = Context.Response;
            response.Clear();
            response.ContentType = "text/html";
            var writer = new StreamWriter(response.OutputStream, new UTF8Encoding(false));
            writeMessage(writer);
            writer.Flush();
            _restartRequested = true;
            response.End();
        }
    }
}
