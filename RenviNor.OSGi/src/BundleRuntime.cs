/*
 * Hosts the bundle system for one base directory. Start copies pending upgrades from Update into
 * Plugins, installs and resolves every Plugins subfolder that has a manifest, then starts the
 * bundles in installation order. Stop stops them in reverse order and unhooks the AssemblyResolve
 * handler that Start added, which serves references from loaded bundle assemblies and then from
 * the global paths. A failure in a single bundle is logged through Try and does not halt the rest.
 * The runtime registers itself as IBundleInstallerService and IBundleManager, and the static
 * Instance points at the latest runtime constructed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RenviNor.OSGi.Core.Service;
using RenviNor.OSGi.Utility;

namespace RenviNor.OSGi
{
    /// <summary>
    /// The bundle runtime: loads the bundles of the Plugins folder under its base directory and
    /// starts them. The last runtime created is the Instance.
    /// </summary>
    public class BundleRuntime : IBundleInstallerService, IBundleManager
    {
        /// <summary>
        /// The last ID handed out. IDs start at 1 and are not reused, even after an uninstall.
        /// </summary>
        private long _lastBundleID;
        /// <summary>
        /// A per-thread flag, so a resolve raised on the same thread while LoadFromGlobal runs
        /// returns null instead of calling LoadFromGlobal again.
        /// </summary>
        [ThreadStatic]
        private static bool _resolving;

        public BundleRuntime() : this(AppDomain.CurrentDomain.BaseDirectory)
        {
        }

        public BundleRuntime(string baseDirectory)
        {
            PluginsFolder = Path.Combine(baseDirectory, "Plugins");
            UpdateFolder = Path.Combine(baseDirectory, "Update");
            Framework = new Framework();
            State = BundleRuntimeState.STOPPED;
            // Each constructed runtime replaces Instance, so the most recent one wins.
            Instance = this;
        }

        public static BundleRuntime Instance { get; private set; }

        public BundleRuntimeState State { get; private set; }

        public Framework Framework { get; private set; }

        public string PluginsFolder { get; private set; }

        public string UpdateFolder { get; private set; }

        public T GetFirstOrDefaultService<T>()
        {
            return Framework.GetFirstOrDefaultService<T>();
        }

        public void Start()
        {
            State = BundleRuntimeState.STARTING;
            GlobalAssemblyPathInitializer.AppendPrivatePathFromConfig();
            // The handler is added before any bundle loads, so bundle assemblies can resolve
            // references to each other from the start.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
            Framework.AddService(typeof(IBundleInstallerService), this, null);
            Framework.AddService(typeof(IBundleManager), this, null);
            // Upgrades are copied before the scan, so an upgraded or newly added bundle folder is
            // installed in this same start.
            ApplyUpgrades();
            if (Directory.Exists(PluginsFolder))
            {
                // The ordinal sort fixes the installation order and so the bundle IDs. Folders
                // Zeta, alpha and beta get IDs 1, 2 and 3, because uppercase sorts first.
                foreach (var folder in Directory.GetDirectories(PluginsFolder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (File.Exists(Path.Combine(folder, Bundle.ManifestFileName)))
                    {
                        Try(() => InstallBundle(folder), folder);
                    }
                }
            }
            // ToArray takes a snapshot because a start may change Framework.Bundles. Bundles start
            // in installation order, and a failed one is logged and skipped.
            foreach (var bundle in Framework.Bundles.ToArray())
            {
                Try(() => bundle.Start(BundleStartOptions.General), bundle.Location);
            }
            State = BundleRuntimeState.STARTED;
            FileLogUtility.Info(string.Format("The runtime started {0} of {1} bundles in '{2}'.",
                Framework.Bundles.Count(b => b.State == BundleState.Active), Framework.Bundles.Count, PluginsFolder));
        }

        public void Stop()
        {
            State = BundleRuntimeState.STOPPING;
            // The reverse order stops later-installed bundles first.
            foreach (var bundle in Framework.Bundles.ToArray().Reverse())
            {
                Try(() => bundle.Stop(BundleStopOptions.General), bundle.Location);
            }
            AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
            State = BundleRuntimeState.STOPPED;
            Framework.EventManager.DispatchFrameworkEvent(this, new FrameworkEventArgs { EventType = FrameworkEventType.Stopped });
        }

        public IBundle InstallBundle(string folder)
        {
            lock (Framework.Bundles)
            {
                // An existing bundle from the same folder is returned instead of a duplicate with
                // a new ID.
                IBundle installed = Framework.Bundles.GetBundle(Path.GetFullPath(folder));
                if (installed != null)
                {
                    return installed;
                }
                var bundle = new Bundle(++_lastBundleID, folder, Framework);
                Framework.Bundles.Add(bundle);
                // The new bundle is resolved under the lock. A load failure propagates after the
                // bundle is already in the list, and it stays Installed.
                bundle.Resolve();
                return bundle;
            }
        }

        /// <summary>
        /// UpdateFolder/&lt;SymbolicName&gt;/&lt;Version&gt;/ replaces the folder of the bundle of that name
        /// (or becomes Plugins/&lt;SymbolicName&gt;); the highest version wins.
        /// </summary>
        private void ApplyUpgrades()
        {
            if (!Directory.Exists(UpdateFolder))
            {
                return;
            }
            foreach (var nameFolder in Directory.GetDirectories(UpdateFolder))
            {
                string symbolicName = Path.GetFileName(nameFolder);
                // Version-named subfolders are compared as versions. Folders 1.2, 1.10 and beta
                // sort as beta (0.0), 1.2, 1.10, so 1.10 is copied.
                string source = Directory.GetDirectories(nameFolder)
                    .OrderBy(v => { Version version; return Version.TryParse(Path.GetFileName(v), out version) ? version : new Version(); })
                    .LastOrDefault();
                if (source != null)
                {
                    // An existing folder whose manifest has the same SymbolicName is replaced,
                    // whatever the folder is called; otherwise Plugins/<name> is created.
                    string target = FindBundleFolder(symbolicName) ?? Path.Combine(PluginsFolder, symbolicName);
                    Try(() =>
                    {
                        if (Directory.Exists(target))
                        {
                            Directory.Delete(target, true);
                        }
                        CopyFolder(source, target);
                        FileLogUtility.Info(string.Format("Bundle '{0}' upgraded from '{1}'.", symbolicName, source));
                    }, source);
                }
                // The name folder is deleted whether or not the copy succeeded, so each upgrade is
                // attempted once.
                Directory.Delete(nameFolder, true);
            }
        }

        private string FindBundleFolder(string symbolicName)
        {
            if (!Directory.Exists(PluginsFolder))
            {
                return null;
            }
            // Folders without a manifest are skipped. A manifest that fails to load throws out of
            // ApplyUpgrades, because this lookup runs outside Try.
            return Directory.GetDirectories(PluginsFolder).FirstOrDefault(folder =>
            {
                string manifest = Path.Combine(folder, Bundle.ManifestFileName);
                if (!File.Exists(manifest))
                {
                    return false;
                }
                var document = new System.Xml.XmlDocument();
                document.Load(manifest);
                return document.DocumentElement.GetAttribute("SymbolicName") == symbolicName;
            });
        }

        internal static void CopyFolder(string source, string target)
        {
            // Creates the target as needed and overwrites existing files; files already in the
            // target but not in the source stay.
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }

        /// <summary>
        /// An assembly that a bundle needs is looked for among the loaded bundle assemblies, then
        /// in the global assembly paths.
        /// </summary>
        private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            // Bundle assemblies are matched by simple name only, so any version or public key in
            // the request is ignored.
            foreach (Bundle bundle in Framework.Bundles.ToArray())
            {
                var assembly = bundle.Assemblies.Find(a => a.GetName().Name == name.Name);
                if (assembly != null)
                {
                    return assembly;
                }
            }
            if (_resolving)
            {
                return null;
            }
            try
            {
                _resolving = true;
                return GlobalAssemblyPathInitializer.LoadFromGlobal(name);
            }
            finally
            {
                _resolving = false;
            }
        }

        /// <summary>
        /// Logs the message and the full exception, then swallows it, so one failing bundle or
        /// folder does not stop the loop.
        /// </summary>
        private static void Try(Action action, string what)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                FileLogUtility.Error(string.Format("'{0}': {1}", what, e.Message));
                FileLogUtility.Error(e);
            }
        }
    }
}
