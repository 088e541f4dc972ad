/*
 * Lets MVC routes pick controllers out of bundle assemblies. Requests without a plugin route value
 * get the default lookup, and the others are mapped to a type inside the named bundle, which must
 * be Active.
 */
namespace RenviNor.OSGi.MvcWebExtension {
    using System;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;

    /// <summary>
    /// Finds the controller &lt;SymbolicName&gt;.Controllers.&lt;Name&gt;Controller in the active
    /// bundle that the "plugin" route value names.
    /// </summary>
    public class BundleControllerFactory : DefaultControllerFactory {
        protected override Type GetControllerType(RequestContext requestContext, string controllerName) {
            object pluginValue = requestContext.RouteData.Values["plugin"];
            if (pluginValue == null) {
                return base.GetControllerType(requestContext, controllerName);
            }
            IBundle bundle = BundleRuntime.Instance.Framework.Bundles.GetBundleBySymbolicName(pluginValue.ToString());
            if (bundle == null || bundle.State != BundleState.Active) {
                throw new HttpException(404, string.Format("The bundle '{0}' is not active yet.", pluginValue));
            }
            // For plugin "Shop" and controller "Cart" this asks for
            // "Shop.Controllers.CartController". A null result leaves DefaultControllerFactory to
            // answer 404.
            return bundle.LoadClass(string.Format("{0}.Controllers.{1}Controller", bundle.SymbolicName, controllerName));
        }
    }
}
