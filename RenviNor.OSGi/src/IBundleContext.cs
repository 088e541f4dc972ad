/*
 * A bundle's view of the runtime: it registers and finds services by type, reads a point's
 * extensions, finds bundles by ID, and hears service and extension changes.
 */
using System;
using System.Collections.Generic;

namespace RenviNor.OSGi
{
    public interface IBundleContext
    {
        IBundle Bundle { get; }

        void AddService<T>(object service);

        void RemoveService<T>(object service);

        T GetFirstOrDefaultService<T>();

        List<Extension> GetExtensions(string extensionPoint);

        IBundle GetBundleByID(long bundleID);

        event EventHandler<ServiceEventArgs> ServiceChanged;

        event EventHandler<ExtensionEventArgs> ExtensionChanged;
    }
}
