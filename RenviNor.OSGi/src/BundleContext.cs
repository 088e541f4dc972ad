/*
 * Gives one bundle its view of the runtime by forwarding service, extension and bundle lookups to
 * the shared Framework, passing the bundle along with each added service. The internal Raise
 * methods fire the two events, and Bundle clears them on deactivation, so a stopped bundle's
 * handlers are no longer called.
 */
using System;
using System.Collections.Generic;

namespace RenviNor.OSGi
{
    /// <summary>
    /// A started bundle's view of the runtime; its listeners are dropped when the bundle stops.
    /// </summary>
    class BundleContext : IBundleContext
    {
        private readonly Framework _framework;

        public BundleContext(IBundle bundle, Framework framework)
        {
            Bundle = bundle;
            _framework = framework;
        }

        public IBundle Bundle { get; private set; }

        public event EventHandler<ServiceEventArgs> ServiceChanged;

        public event EventHandler<ExtensionEventArgs> ExtensionChanged;

        public void AddService<T>(object service)
        {
            // The bundle is handed to the Framework with the service; Bundle.Deactivate later
            // calls RemoveServices with that same bundle.
            _framework.AddService(typeof(T), service, Bundle);
        }

        public void RemoveService<T>(object service)
        {
            _framework.RemoveService(typeof(T), service);
        }

        public T GetFirstOrDefaultService<T>()
        {
            return _framework.GetFirstOrDefaultService<T>();
        }

        public List<Extension> GetExtensions(string extensionPoint)
        {
            return _framework.GetExtensions(extensionPoint);
        }

        public IBundle GetBundleByID(long bundleID)
        {
            return _framework.Bundles.GetBundle(bundleID);
        }

        internal void RaiseServiceChanged(ServiceEventArgs args)
        {
            // Copying the delegate first avoids invoking null if ClearListeners runs between the
            // check and the call.
            var handler = ServiceChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        internal void RaiseExtensionChanged(ExtensionEventArgs args)
        {
            var handler = ExtensionChanged;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        internal void ClearListeners()
        {
            // Setting the events to null drops every handler, so a restarted bundle's activator
            // must subscribe again.
            ServiceChanged = null;
            ExtensionChanged = null;
        }
    }
}
