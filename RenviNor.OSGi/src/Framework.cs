/*
 * Keeps the runtime's service registry and extension list, each guarded by a lock on its own list,
 * together with the bundle collection and the event manager. Each add, and each remove that
 * actually changes a list, is announced after the lock is released. The event arguments are built
 * once and handed to the context of each bundle that is Starting, Active or Stopping at that
 * moment. Services are matched by exact registered type and, for removal, by Equals on the
 * instance. A bundle's services are removed one at a time, so each removal raises its own notice.
 */
using System;
using System.Collections.Generic;

namespace RenviNor.OSGi
{
    /// <summary>
    /// Holds the runtime's bundles, services and extensions, and hands their changes to every
    /// started bundle's context.
    /// </summary>
    public class Framework
    {
        /// <summary>
        /// Kept in registration order, with no duplicate check, so one type may hold several
        /// services and the same instance may appear more than once.
        /// </summary>
        private readonly List<ServiceEntry> _services = new List<ServiceEntry>();
        private readonly List<Extension> _extensions = new List<Extension>();

        internal Framework()
        {
            Bundles = new BundleCollection();
            EventManager = new EventManager();
        }

        public BundleCollection Bundles { get; private set; }

        public EventManager EventManager { get; private set; }

        internal void AddService(Type serviceType, object service, IBundle owner)
        {
            lock (_services)
            {
                _services.Add(new ServiceEntry { Type = serviceType, Service = service, Owner = owner });
            }
            // The notice is sent after the lock is released, so handlers run without holding the
            // registry lock. A handler that throws stops the remaining contexts and reaches the
            // caller, but the service stays added.
            RaiseServiceChanged(serviceType);
        }

        internal void RemoveService(Type serviceType, object service)
        {
            lock (_services)
            {
                // Removes every entry of that exact type whose instance Equals the given one. An
                // instance added twice under one type goes in one call with one notice. A call
                // that matches nothing returns without notifying anyone.
                if (_services.RemoveAll(s => s.Type == serviceType && Equals(s.Service, service)) == 0)
                {
                    return;
                }
            }
            RaiseServiceChanged(serviceType);
        }

        internal void RemoveServices(IBundle owner)
        {
            List<ServiceEntry> owned;
            lock (_services)
            {
                // The owner's entries are copied under the lock and removed outside it, since
                // RemoveService takes the lock and raises notices itself. An instance registered
                // twice appears twice in the copy: the first call removes both entries, and the
                // second finds nothing and stays silent.
                owned = _services.FindAll(s => s.Owner == owner);
            }
            owned.ForEach(s => RemoveService(s.Type, s.Service));
        }

        public T GetFirstOrDefaultService<T>()
        {
            lock (_services)
            {
                // The type must match exactly, so a service registered under another type, even a
                // derived or implemented one, is not returned for T. Null instances are skipped
                // and the earliest registration wins. With no match the result is default(T),
                // which is null for reference types.
                var entry = _services.Find(s => s.Type == typeof(T) && s.Service != null);
                return entry == null ? default(T) : (T)entry.Service;
            }
        }

        internal List<Extension> GetExtensions(string point)
        {
            lock (_extensions)
            {
                // Returns a new list, so callers may keep or change it without touching the
                // framework's list. Point names are compared ordinally and case-sensitively.
                return _extensions.FindAll(e => e.Point == point);
            }
        }

        internal void AddExtensions(IEnumerable<Extension> extensions)
        {
            foreach (var extension in extensions)
            {
                // The lock is taken per extension and released before each notice. Listeners
                // therefore see the extensions added so far, and other threads can read between
                // additions.
                lock (_extensions)
                {
                    _extensions.Add(extension);
                }
                RaiseExtensionChanged(extension, CollectionChangedAction.Add);
            }
        }

        internal void RemoveExtensions(IEnumerable<Extension> extensions)
        {
            foreach (var extension in extensions)
            {
                lock (_extensions)
                {
                    // Remove drops only the first entry equal to this one, which means reference
                    // equality because Extension does not override Equals. An extension that is
                    // not held raises no notice.
                    if (!_extensions.Remove(extension))
                    {
                        continue;
                    }
                }
                RaiseExtensionChanged(extension, CollectionChangedAction.Remove);
            }
        }

        private void RaiseServiceChanged(Type serviceType)
        {
            var args = new ServiceEventArgs { ServiceType = serviceType.FullName };
            // Listeners receive only the type's full name, so they compare names rather than Type
            // objects.
            ListeningContexts().ForEach(c => c.RaiseServiceChanged(args));
        }

        private void RaiseExtensionChanged(Extension extension, CollectionChangedAction action)
        {
            // Bundle is the extension's Owner; PageFlowServiceImpl uses it to drop all of that
            // bundle's pages on removal.
            var args = new ExtensionEventArgs
            {
                ExtensionPoint = extension.Point,
                Extension = extension,
                Bundle = extension.Owner,
                Action = action
            };
            ListeningContexts().ForEach(c => c.RaiseExtensionChanged(args));
        }

        /// <summary>
        /// Bundles that are Installed, Resolved or Uninstalled get no notices, so a bundle hears
        /// changes only while its activator is starting, running or stopping. The contexts are
        /// collected under the Bundles lock, the same lock the BundleCollection lookups take, and
        /// returned as a copy so handlers run without that lock held.
        /// </summary>
        private List<BundleContext> ListeningContexts()
        {
            var contexts = new List<BundleContext>();
            lock (Bundles)
            {
                // Each entry is cast to Bundle, and its Context to BundleContext, because the
                // raise methods called on the context are not part of the interfaces.
                foreach (Bundle bundle in Bundles)
                {
                    if (bundle.State == BundleState.Starting || bundle.State == BundleState.Active || bundle.State == BundleState.Stopping)
                    {
                        contexts.Add((BundleContext)bundle.Context);
                    }
                }
            }
            return contexts;
        }
    }

    /// <summary>
    /// One registration: the type it was registered under, which may differ from the instance's own
    /// type, the instance itself, and the registering bundle, which RemoveServices matches on.
    /// </summary>
    class ServiceEntry
    {
        public Type Type;
        public object Service;
        public IBundle Owner;
    }

    /// <summary>
    /// Each lookup locks the collection itself and returns the first match in list order, or null
    /// when nothing matches.
    /// </summary>
    public class BundleCollection : List<IBundle>
    {
        public IBundle GetBundle(long bundleID)
        {
            lock (this)
            {
                return Find(b => b.BundleID == bundleID);
            }
        }

        /// <summary>
        /// Finds a bundle by the full path of its folder.
        /// </summary>
        public IBundle GetBundle(string location)
        {
            lock (this)
            {
                // Trailing slashes and backslashes are trimmed on both sides before an ordinal,
                // case-sensitive compare. So C:\app\Plugins\X\ finds a bundle at C:\app\Plugins\X,
                // but the same path cased differently does not.
                return Find(b => string.Equals(b.Location.TrimEnd('/', '\\'), location.TrimEnd('/', '\\')));
            }
        }

        public IBundle GetBundleBySymbolicName(string symbolicName)
        {
            lock (this)
            {
                return Find(b => b.SymbolicName == symbolicName);
            }
        }
    }

    /// <summary>
    /// Dispatch runs every listener in subscription order on the caller's thread. A listener that
    /// throws stops the rest, and the exception passes to the caller.
    /// </summary>
    public class EventManager
    {
        private event EventHandler<BundleStateChangedEventArgs> BundleStateChanged;

        private event EventHandler<FrameworkEventArgs> FrameworkEvent;

        /// <summary>
        /// Listeners are called on the thread that changes the bundle's state.
        /// </summary>
        public void AddBundleEventListener(EventHandler<BundleStateChangedEventArgs> listener, bool synchronous)
        {
            BundleStateChanged += listener;
        }

        public void RemoveBundleEventListener(EventHandler<BundleStateChangedEventArgs> listener, bool synchronous)
        {
            BundleStateChanged -= listener;
        }

        public void AddFrameworkEventListener(EventHandler<FrameworkEventArgs> listener)
        {
            FrameworkEvent += listener;
        }

        public void RemoveFrameworkEventListener(EventHandler<FrameworkEventArgs> listener)
        {
            FrameworkEvent -= listener;
        }

        internal void DispatchBundleEvent(object sender, BundleStateChangedEventArgs e)
        {
            // Copied to a local first, so a listener removed by another thread between the null
            // check and the call cannot leave a null delegate to invoke.
            var handler = BundleStateChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        internal void DispatchFrameworkEvent(object sender, FrameworkEventArgs e)
        {
            var handler = FrameworkEvent;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
