/*
 * Represents one bundle: the constructor parses the folder's Manifest.xml into identity, assembly
 * paths, activator type and raw extension elements, without loading any code. Resolve loads the
 * assemblies, and Start then registers the extensions with the shared Framework and runs the
 * activator. Stop, or a failed start, undoes both through Deactivate, which returns the bundle to
 * Resolved. Every state change goes through SetState, which publishes it on the Framework's event
 * manager. Start and Stop serialize on the bundle instance, while Uninstall and
 * BundleRuntime.InstallBundle share the lock on Framework.Bundles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using RenviNor.OSGi.Utility;

namespace RenviNor.OSGi
{
    /// <summary>
    /// A bundle read from the Manifest.xml of its folder.
    /// </summary>
    class Bundle : IBundle
    {
        public const string ManifestFileName = "Manifest.xml";

        private readonly Framework _framework;
        private readonly List<string> _assemblyPaths = new List<string>();
        private readonly List<XmlElement> _extensionElements = new List<XmlElement>();
        private string _activatorType;
        private IBundleActivator _activator;
        /// <summary>
        /// Extensions registered at the last start; Deactivate removes exactly this list from the
        /// Framework.
        /// </summary>
        private List<Extension> _extensions = new List<Extension>();
        private BundleContext _context;

        internal Bundle(long bundleID, string folder, Framework framework)
        {
            _framework = framework;
            BundleID = bundleID;
            Location = Path.GetFullPath(folder);
            Assemblies = new List<Assembly>();

            var manifest = new XmlDocument();
            manifest.Load(Path.Combine(Location, ManifestFileName));
            XmlElement root = manifest.DocumentElement;
            SymbolicName = root.GetAttribute("SymbolicName");
            // An empty or missing SymbolicName aborts construction, so no Bundle exists without
            // one.
            if (string.IsNullOrEmpty(SymbolicName))
            {
                throw new BundleException(string.Format("The manifest in '{0}' has no SymbolicName.", Location));
            }
            Name = root.HasAttribute("Name") ? root.GetAttribute("Name") : SymbolicName;
            Version = root.HasAttribute("Version") ? new Version(root.GetAttribute("Version")) : new Version(1, 0, 0, 0);
            if (root.HasAttribute("BundleType"))
            {
                // Enum.Parse is case-sensitive here and throws on an unknown name; without the
                // attribute, BundleType keeps the enum's default value.
                BundleType = (BundleType)Enum.Parse(typeof(BundleType), root.GetAttribute("BundleType"));
            }
            foreach (XmlElement element in root.ChildNodes.OfType<XmlElement>())
            {
                switch (element.LocalName)
                {
                    case "Activator":
                        _activatorType = element.GetAttribute("Type");
                        break;
                    case "Runtime":
                        foreach (XmlElement assembly in element.GetElementsByTagName("Assembly"))
                        {
                            // Assembly paths are taken relative to the bundle folder, and the
                            // files are only loaded later, in Resolve.
                            _assemblyPaths.Add(Path.Combine(Location, assembly.GetAttribute("Path")));
                        }
                        break;
                    case "Extension":
                        // Extension elements are kept raw and turned into new Extension objects on
                        // each start.
                        _extensionElements.Add(element);
                        break;
                }
            }
            // The context is created once and reused across restarts; only its listeners are
            // cleared when the bundle stops.
            _context = new BundleContext(this, framework);
        }

        public long BundleID { get; private set; }

        public string Name { get; private set; }

        public string SymbolicName { get; private set; }

        public Version Version { get; private set; }

        public BundleState State { get; private set; }

        public BundleType BundleType { get; private set; }

        public string Location { get; private set; }

        public IBundleContext Context
        {
            get { return _context; }
        }

        internal List<Assembly> Assemblies { get; private set; }

        /// <summary>
        /// Loads the bundle's assemblies: Installed becomes Resolved.
        /// </summary>
        internal void Resolve()
        {
            // Only an Installed bundle loads assemblies. After a stop the state is Resolved, so a
            // restart reuses the assemblies already in Assemblies.
            if (State != BundleState.Installed)
            {
                return;
            }
            foreach (var path in _assemblyPaths)
            {
                // A path that is already loaded is skipped, comparing the path as a string with
                // Assembly.Location.
                if (!Assemblies.Exists(a => a.Location == path))
                {
                    Assemblies.Add(Assembly.LoadFrom(path));
                }
            }
            SetState(BundleState.Resolved);
        }

        public void Start(BundleStartOptions options)
        {
            lock (this)
            {
                // Starting an Active bundle does nothing, and an Uninstalled bundle can never
                // start again.
                if (State == BundleState.Active || State == BundleState.Uninstalled)
                {
                    return;
                }
                try
                {
                    Resolve();
                }
                catch (Exception e)
                {
                    // When loading fails, the state stays Installed, so a later Start tries
                    // Resolve again.
                    throw new BundleException(string.Format("The assemblies of bundle '{0}' can not be loaded: {1}", SymbolicName, e.Message), e);
                }
                SetState(BundleState.Starting);
                try
                {
                    _extensions = BuildExtensions();
                    // Extensions are registered before the activator runs, and if the activator
                    // throws, Deactivate withdraws them again.
                    _framework.AddExtensions(_extensions);
                    if (!string.IsNullOrEmpty(_activatorType))
                    {
                        Type type = LoadClass(_activatorType);
                        if (type == null)
                        {
                            throw new BundleException(string.Format("The activator '{0}' of bundle '{1}' can not be loaded.", _activatorType, SymbolicName));
                        }
                        // The activator type needs a public parameterless constructor and must
                        // implement IBundleActivator; otherwise the creation or the cast throws
                        // and the start fails.
                        _activator = (IBundleActivator)System.Activator.CreateInstance(type);
                        _activator.Start(_context);
                    }
                }
                catch (Exception e)
                {
                    // Any failure while Starting rolls back extensions and services and leaves the
                    // bundle Resolved. A BundleException passes through with its message, and any
                    // other exception is wrapped in one.
                    Deactivate();
                    throw e as BundleException ?? new BundleException(string.Format("Bundle '{0}' failed to start: {1}", SymbolicName, e.Message), e);
                }
                SetState(BundleState.Active);
                FileLogUtility.Info(string.Format("Bundle '{0}' {1} started.", SymbolicName, Version));
            }
        }

        public void Stop(BundleStopOptions options)
        {
            lock (this)
            {
                // Only an Active bundle stops; a Starting, Resolved or Installed bundle is left
                // alone.
                if (State != BundleState.Active)
                {
                    return;
                }
                SetState(BundleState.Stopping);
                try
                {
                    if (_activator != null)
                    {
                        _activator.Stop(_context);
                    }
                }
                finally
                {
                    // Deactivate runs even if the activator's Stop throws, so the bundle still
                    // ends Resolved while the exception propagates to the caller.
                    Deactivate();
                }
                FileLogUtility.Info(string.Format("Bundle '{0}' {1} stopped.", SymbolicName, Version));
            }
        }

        /// <summary>
        /// Stops the bundle, takes it out of the runtime and deletes its folder.
        /// </summary>
        public void Uninstall()
        {
            // Stop does nothing unless the bundle is Active. Uninstalled is set afterwards, so
            // Start refuses the bundle from then on.
            Stop(BundleStopOptions.General);
            SetState(BundleState.Uninstalled);
            // Locking Framework.Bundles matches BundleRuntime.InstallBundle, so a removal cannot
            // interleave with an install.
            lock (_framework.Bundles)
            {
                _framework.Bundles.Remove(this);
            }
            // The folder is deleted recursively while the bundle's assemblies stay loaded, since
            // assemblies loaded into an AppDomain are not unloaded.
            Directory.Delete(Location, true);
        }

        public Type LoadClass(string className)
        {
            // Assemblies are searched in manifest order and the first match wins. Before Resolve
            // the list is empty, so the result is null.
            foreach (var assembly in Assemblies)
            {
                Type type = assembly.GetType(className, false);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        private void Deactivate()
        {
            // Extensions and services tied to this bundle are withdrawn first. The state then
            // drops to Resolved, and the context listeners are cleared last.
            _framework.RemoveExtensions(_extensions);
            _framework.RemoveServices(this);
            _activator = null;
            SetState(BundleState.Resolved);
            _context.ClearListeners();
        }

        private List<Extension> BuildExtensions()
        {
            var extensions = new List<Extension>();
            foreach (var element in _extensionElements)
            {
                extensions.Add(new Extension
                {
                    Point = element.GetAttribute("Point"),
                    Owner = this,
                    Data = element.ChildNodes.Cast<XmlNode>().ToList()
                });
            }
            return extensions;
        }

        private void SetState(BundleState state)
        {
            State = state;
            // Every transition, Starting and Stopping included, is published to the Framework's
            // event manager.
            _framework.EventManager.DispatchBundleEvent(this, new BundleStateChangedEventArgs { Bundle = this, CurrentState = state });
        }

        public override string ToString()
        {
            return SymbolicName;
        }
    }
}
