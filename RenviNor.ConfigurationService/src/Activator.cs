/*
 * Registers a new BundleConfigurationService as this bundle's IConfigurationService when the
 * bundle starts, and Stop does nothing.
 */
using RenviNor.OSGi;

namespace RenviNor.ConfigurationService
{
    public class Activator : IBundleActivator
    {
        public void Start(IBundleContext context)
        {
            context.AddService<IConfigurationService>(new BundleConfigurationService());
        }

        public void Stop(IBundleContext context)
        {
        }
    }
}
