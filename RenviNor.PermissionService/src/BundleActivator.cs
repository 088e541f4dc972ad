/*
 * Registers a permission extension model service with the bundle context when the bundle starts;
 * stopping the bundle does nothing.
 */
using RenviNor.OSGi;
using RenviNor.PermissionService.ExtensionModel;

namespace RenviNor.PermissionService
{
    public class BundleActivator : IBundleActivator
    {
        public void Start(IBundleContext context)
        {
            context.AddService<IPermissionExtensionModelService>(new PermissionExtensionModelService(context));
        }

        public void Stop(IBundleContext context)
        {
        }
    }
}
