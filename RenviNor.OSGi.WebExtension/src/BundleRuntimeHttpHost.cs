using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.WebPages.Razor;
using RenviNor.OSGi.MvcWebExtension;

namespace RenviNor.OSGi.WebExtension
{
    /// <summary>
    /// The HttpApplication of web/Global.asax: starts the bundle runtime on the application's base
    /// directory when the application starts and stops it when the application ends. Requests to
    /// {plugin}/{controller}/{action}/{id} reach the MVC controllers and views of the bundle whose
    /// SymbolicName is the plugin value.
    /// </summary>
    public class BundleRuntimeHttpHost : HttpApplication, IBundleRuntimeHttpHost
    {
        private bool _restartRequested;

        protected virtual void Application_Start(object sender, EventArgs e)
        {
            var runtime = new BundleRuntime(AppDomain.CurrentDomain.BaseDirectory);
            runtime.Start();
            ViewEngines.Engines.Add(new BundleRuntimeViewEngine());
            ControllerBuilder.Current.SetControllerFactory(new BundleControllerFactory());
            RouteTable.Routes.MapRoute("Bundle", "{plugin}/{controller}/{action}/{id}", new { action = "Index", id = UrlParameter.Optional });
            // Razor views compile against the bundles' assemblies, which are not in web/bin.
            RazorBuildProvider.CodeGenerationStarted += (provider, args) =>
            {
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location.StartsWith(runtime.PluginsFolder)))
                {
                    ((RazorBuildProvider)provider).AssemblyBuilder.AddAssemblyReference(assembly);
                }
            };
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
