/*
 * Runtime errors. BundleException carries a message and an optional cause.
 * ServiceNotAvailableException builds its message from the service name and the bundle's symbolic
 * name, which is left blank when the bundle is null.
 */
using System;

namespace RenviNor.OSGi
{
    public class BundleException : Exception
    {
        public BundleException(string message) : base(message)
        {
        }

        public BundleException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ServiceNotAvailableException : Exception
    {
        public ServiceNotAvailableException(string serviceName, IBundle bundle)
            : base(string.Format("The service '{0}' is not available for bundle '{1}'.", serviceName,
                bundle == null ? null : bundle.SymbolicName))
        {
        }
    }
}
