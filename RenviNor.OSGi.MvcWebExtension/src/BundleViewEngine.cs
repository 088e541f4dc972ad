/*
 * A Razor engine bound to one bundle, which adds the bundle's folder to its view and partial
 * search paths. It answers only requests whose plugin route value equals the bundle's symbolic
 * name.
 */
namespace RenviNor.OSGi.MvcWebExtension {
    using System;
    using System.Linq;
    using System.Web.Hosting;
    using System.Web.Mvc;

    public class BundleViewEngine: RazorViewEngine {
        private IBundle bundle;
        public  IBundle Bundle {
            get { return this.bundle; }
            private set { this.bundle = value; }
        }
        public string SymbolicName { get { return Bundle.SymbolicName; } }

        public static string MapPathReverse(string fullServerPath) {
            // Strips every occurrence of the application root and prefixes "~\". For example, root
            // C:\site\ and location C:\site\Plugins\Shop give "~\Plugins\Shop".
            return "~\\" + fullServerPath.Replace(HostingEnvironment.ApplicationPhysicalPath, string.Empty);
        }

        public BundleViewEngine(IBundle bundle) {
            this.Bundle = bundle;
            String virtualPathOfBundle = MapPathReverse(bundle.Location);

            // Union keeps the default Razor locations first and appends the bundle's ones,
            // dropping duplicates; {1} is the controller name and {0} the view name.
            this.ViewLocationFormats = this.ViewLocationFormats.Union(new string[] { virtualPathOfBundle + @"/Views/{1}/{0}.cshtml", virtualPathOfBundle + @"/Views/Shared/{0}.cshtml" }).ToArray();
            this.PartialViewLocationFormats = this.PartialViewLocationFormats.Union(new string[] { virtualPathOfBundle + @"/Views/{1}/Partials/{0}.cshtml", virtualPathOfBundle + @"/Views/Shared/Partials/{0}.cshtml" }).ToArray();
        }

        public override ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache) {
            var pluginValue = controllerContext.RouteData.Values["plugin"];

            // Equals with an object argument matches only a string that is exactly equal, case
            // included, so a non-string route value never matches.
            if (pluginValue == null || !this.Bundle.SymbolicName.Equals(pluginValue)) {
                return new ViewEngineResult(new string[0]);
            }

            return base.FindView(controllerContext, viewName, masterName, useCache);
        }

        public override ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache) {
            var pluginValue = controllerContext.RouteData.Values["plugin"];
            if (pluginValue == null || !this.Bundle.SymbolicName.Equals(pluginValue)) {
                return new ViewEngineResult(new string[0]);
            }

            return base.FindPartialView(controllerContext, partialViewName, useCache);
        }
    }
}
