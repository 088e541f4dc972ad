/*
 * Manages the bundles of the running framework and installs new ones from a remote repository.
 * Per-bundle stop, start and uninstall permissions come from XML extensions, which are read once
 * in the constructor and kept current through the ExtensionChanged event. InstallBundles runs a
 * fixed pipeline: resolve dependencies, download each archive into a local repository folder,
 * decide which entries are upgrades, unzip and install or stage them, then start the new plugins,
 * reporting a rising percentage at each step. Staged upgrades go into a static list shared by all
 * instances, and GetRepositoryBundles uses it to hide bundles already waiting for an upgrade.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenviNor.OSGi;
using System.Xml;
using RenviNor.OSGi.Collection;
using System.Threading;
using System.Net;
using System.IO;
using System.Runtime.CompilerServices;
using RenviNor.BundleManagementService.BundleRepository;
using RenviNor.OpenAPI.Facility;
using RenviNor.OSGi.Utility;
using System.Collections;
using RenviNor.OSGi.Core.Service;

namespace RenviNor.BundleManagementService.Impl
{
    public class BundleManagementServiceImpl : IBundleManagementService
    {
        /// <summary>
        /// Formatted with AppDomain BaseDirectory, which is prepended with no separator added, so
        /// the folder name relies on that path already ending in one.
        /// </summary>
        const string STR_REPOSITORY_DIRECTORY = "{0}repository";
        /// <summary>
        /// Appended to the repository folder and then formatted with symbolic name and version, for
        /// example repository\Foo_1.0.0.zip; the leading backslash ties the path to Windows
        /// separators.
        /// </summary>
        const string STR_BUNDLE_SAVED_FILENAME_TEMPLATE = "\\{0}_{1}.zip";

        private const String EXTENSION_POINT_BUNDLE_MANAGEMENT_OPTIONS = "RenviNor.BundleManagementOptions";
        /// <summary>
        /// These are overall progress checkpoints in percent. Download spans 10 to 70, installation
        /// 70 to 90 and starting 90 to 98, and the 60, 20 and 8 point widths used below are the
        /// gaps between these values.
        /// </summary>
        private const int BUNDLES_SUBMITTED = 5;
        private const int BUNDLES_RESOLVED = 10;
        private const int BUNDLES_DOWNLOADED = 70;
        private const int BUNDLES_INSTALLED = 90;
        private const int BUNDLES_STARTED = 98;
        private const int BUNDLES_INSTALLATION_COMPLETED = 100;

        /// <summary>
        /// Static, so every instance shares it, and each access locks the list itself. It holds
        /// upgrade entries already unzipped into the update folder, which GetRepositoryBundles then
        /// hides from the repository listing.
        /// </summary>
        private static List<BundleInstallationEntry> UpgradePendingEntries = new List<BundleInstallationEntry>();

        /// <summary>
        /// Permission flags per bundle ID, taken from that bundle's options extension; a bundle
        /// with no entry here is allowed everything (see AcquireOption).
        /// </summary>
        private ThreadSafeDictionary<long, BundleManagementOption> _bundleManagementOptions;

        #region .ctor

        /// <summary>
        /// Loads the options extensions already registered before subscribing to changes, so later
        /// additions and removals update the same dictionary.
        /// </summary>
        public BundleManagementServiceImpl(IBundle bundle)
        {
            Bundle = bundle;
            _bundleManagementOptions = new ThreadSafeDictionary<long, BundleManagementOption>();
            HandleBundleManagementOptionsExtension();
            Bundle.Context.ExtensionChanged += new EventHandler<ExtensionEventArgs>(ContextExtensionChanged);
        }

        #endregion

        #region properties

        private IBundle Bundle { get; set; }

        #endregion

        #region IBundleManagementService implementation

        /// <summary>
        /// Only plugin bundles may be stopped, and then only if their options do not withhold
        /// AllowToStopped.
        /// </summary>
        public bool IsBundleAllowedToStop(long bundleID)
        {
            return
                Bundle.Context.GetBundleByID(bundleID).BundleType == BundleType.Plugin
                && AcquireOption(bundleID, BundleManagementOption.AllowToStopped);
        }

        /// <summary>
        /// Unlike stop and start, no bundle type check applies here.
        /// </summary>
        public bool IsBundleAllowedToUninstall(long bundleID)
        {
            return AcquireOption(bundleID, BundleManagementOption.AllowToUninstalled);
        }

        public bool IsBundleAllowedToStart(long bundleID)
        {
            return
                Bundle.Context.GetBundleByID(bundleID).BundleType == BundleType.Plugin
                && AcquireOption(bundleID, BundleManagementOption.AllowToStarted);
        }

        #endregion

        #region private routines

        /// <summary>
        /// Returns true when every bit of option is set in the stored flags, and also when the
        /// bundle has no stored flags at all, so permissions default to allowed. The lookup runs
        /// while holding the dictionary's lock.
        /// </summary>
        private bool AcquireOption(long bundleID, BundleManagementOption option)
        {
            using (var locker = _bundleManagementOptions.Lock())
            {
                if (locker.ContainsKey(bundleID))
                {
                    return (locker[bundleID] & option) == option;
                }
            }
            return true;
        }

        /// <summary>
        /// Events for other extension points are ignored. Removing an extension drops the bundle's
        /// entry, restoring the allow-all default; any other action re-reads the extension and
        /// overwrites the entry.
        /// </summary>
        void ContextExtensionChanged(object sender, ExtensionEventArgs e)
        {
            if (e.ExtensionPoint.Equals(EXTENSION_POINT_BUNDLE_MANAGEMENT_OPTIONS))
            {
                if (e.Action == CollectionChangedAction.Remove)
                {
                    _bundleManagementOptions.Remove(e.Bundle.BundleID);
                }
                else
                {
                    ConvertExtensionToBundleManagementOptions(e.Extension);
                }
            }
        }

        /// <summary>
        /// Returns without loading anything when the bundle has no context, leaving every bundle at
        /// the allow-all default.
        /// </summary>
        private void HandleBundleManagementOptionsExtension()
        {
            if (Bundle.Context == null) return;
            var extensions = Bundle.Context.GetExtensions(EXTENSION_POINT_BUNDLE_MANAGEMENT_OPTIONS);
            foreach (var extension in extensions)
            {
                ConvertExtensionToBundleManagementOptions(extension);
            }
        }

        /// <summary>
        /// Only the first XML node of the extension's data is used: the loop stores its flags under
        /// the owning bundle's ID and breaks. An extension with no nodes leaves the dictionary
        /// unchanged.
        /// </summary>
        private void ConvertExtensionToBundleManagementOptions(Extension extension)
        {
            if (extension == null) return;
            foreach (XmlNode node in extension.Data)
            {
                using (var locker = _bundleManagementOptions.Lock())
                {
                    locker[extension.Owner.BundleID] = ConvertXmlNodeToBundleManagementOptions(node);
                    break;
                }
            }
        }

        /// <summary>
        /// Starts from all three permissions and, for each enum member name, looks for an attribute
        /// of that name on the node. Only an attribute that parses as false changes anything, by
        /// XORing its flag. For example, a node with AllowToStarted="false" yields AllowToStopped |
        /// AllowToUninstalled, while "true", missing or unparseable values keep the flag. A null
        /// node returns all three.
        /// </summary>
        private BundleManagementOption ConvertXmlNodeToBundleManagementOptions(XmlNode node)
        {
            var options = BundleManagementOption.AllowToStopped | BundleManagementOption.AllowToUninstalled | BundleManagementOption.AllowToStarted;
            var optionItem = BundleManagementOption.None;
            if (node != null)
            {
                foreach (var optionName in Enum.GetNames(typeof(BundleManagementOption)))
                {
                    bool flag = false;
                    if (node.Attributes[optionName] != null && bool.TryParse(node.Attributes[optionName].Value, out flag))
                    {
                        if (!flag)
                        {
                            optionItem = (BundleManagementOption)Enum.Parse(typeof(BundleManagementOption), optionName);
                            // XOR clears the flag here because each of the three permission flags
                            // starts set and each name is visited only once.
                            options ^= optionItem;
                        }
                    }
                }
            }
            return options;
        }

        #endregion

        #region local bundle

        /// <summary>
        /// Uses transient start options; when no bundle has that ID, nothing happens.
        /// </summary>
        public void StartBundle(long bundleID)
        {
            var bundle = GetLocalBundle(bundleID);
            if (bundle != null)
            {
                bundle.Start(BundleStartOptions.Transient);
            }
        }

        public void StopBundle(long bundleID)
        {
            var bundle = GetLocalBundle(bundleID);
            if (bundle != null)
            {
                bundle.Stop(BundleStopOptions.Transient);
            }
        }

        public void UninstallBundle(long bundleID)
        {
            var bundle = GetLocalBundle(bundleID);
            if (bundle != null)
            {
                bundle.Uninstall();
            }
        }

        /// <summary>
        /// Falls back to an empty list when no runtime instance exists, so callers can iterate
        /// without a null check.
        /// </summary>
        public List<IBundle> GetLocalBundles()
        {
            var runtime = BundleRuntime.Instance;
            if (runtime != null)
            {
                return runtime.Framework.Bundles;
            }
            return new List<IBundle>();
        }

        public IBundle GetLocalBundle(long bundleID)
        {
            var runtime = BundleRuntime.Instance;
            return runtime.Framework.Bundles.GetBundle(bundleID);
        }

        public IBundle GetLocalBundle(string symbolicName)
        {
            var runtime = BundleRuntime.Instance;
            return runtime.Framework.Bundles.GetBundleBySymbolicName(symbolicName);
        }

        public IBundle GetLocalBundleByLocation(string location)
        {
            var runtime = BundleRuntime.Instance;
            return runtime.Framework.Bundles.GetBundle(location);
        }

        #endregion

        #region Bundle Repository

        /// <summary>
        /// Builds a snapshot of the symbolic name and version text of every local bundle, in the
        /// form the repository resolver takes.
        /// </summary>
        public List<InstalledBundle> GetInstalledBundles()
        {
            var list = new List<InstalledBundle>();
            var localBundles = GetLocalBundles();
            foreach (var bundle in localBundles)
            {
                list.Add(new InstalledBundle { SymbolicName = bundle.SymbolicName, Version = bundle.Version.ToString() });
            }
            return list;
        }

        /// <summary>
        /// Lists what the repository can offer beyond the current installation, marking newer
        /// versions of installed bundles.
        /// </summary>
        public List<BundleDetails> GetRepositoryBundles()
        {
            var repository = new BundleRepositoryBrowserService();
            var list = new List<BundleDetails>(repository.GetAllBundles());
            var installedBundles = GetInstalledBundles();
            // With either list empty no filtering happens at all, and the pending-upgrade filter
            // is skipped as well.
            if (list.Count > 0 && installedBundles.Count > 0)
            {
                lock (UpgradePendingEntries)
                {
                    // Drops a repository bundle when an installed bundle with the same symbolic
                    // name has an equal or newer version, or when an upgrade for that name is
                    // already staged. For example, installed 1.2.0 removes repository 1.2.0 and
                    // 1.1.0 but keeps 1.3.0. Both version strings are parsed with System.Version,
                    // so they must be in its numeric dotted form.
                    list.RemoveAll(item =>
                        installedBundles.Exists(installedBundle =>
                            installedBundle.SymbolicName.Equals(item.SymbolicName) &&
                            !(new Version(installedBundle.Version).CompareTo(new Version(item.Version)) < 0)) ||
                            UpgradePendingEntries.Exists(p=>p.SymbolicName.Equals(item.SymbolicName))
                    );
                }
                // Any bundle that survived and shares a symbolic name with an installed one is
                // therefore newer, so it is flagged as a new version.
                list.ForEach(item =>
                {
                    if (installedBundles.Find(b => b.SymbolicName.Equals(item.SymbolicName)) != null)
                    {
                        item.HasNewVersion = true;
                    }
                }
                );
            }
            // The order comes from BundleDetails' own comparison.
            list.Sort();
            return list;
        }

        /// <summary>
        /// Both lists are sent to the repository, which decides what must be installed; a new
        /// browser service is created for each call.
        /// </summary>
        public List<ResolvedBundle> ResolvedBundle(List<InstalledBundle> installedBundle, List<RequestBundle> requestBundles)
        {
            var repository = new BundleRepositoryBrowserService();
            var bundles = repository.ResolveBundles(installedBundle.ToArray(), requestBundles.ToArray());
            return new List<ResolvedBundle>(bundles);
        }

        /// <summary>
        /// A null report is allowed: progress calls then do nothing, so the pipeline runs
        /// unreported.
        /// </summary>
        private void UpdateInstallationProgress(IInstallationProgressReport report, string title, string message, int percentage, bool failed)
        {
            if (report != null)
            {
                report.AppendProgressItem(new ProgressReportItem { Title = title, Message = message, Failed = failed, Percentage = percentage });
            }
        }

        private void ClearProgressReport(IInstallationProgressReport report)
        {
            if (report != null)
            {
                report.ClearProgressReport();
            }
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent installations through the same
        /// service object run one at a time. The steps must run in this order because each consumes
        /// the previous step's list. Entries exist only after download, upgrade marks decide
        /// between installing and staging, and only installed entries are started. An empty request
        /// list only clears the report. Exceptions the steps do not catch, such as a failed
        /// download, end the whole call.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void InstallBundles(List<RequestBundle> requestBundles, IInstallationProgressReport report)
        {
            ClearProgressReport(report);
            if (requestBundles.Count > 0)
            {
                UpdateInstallationProgress(report, Properties.Resources.SubmitInstallationTaskTitle,
                    string.Format(Properties.Resources.SubmitInstallationTaskMessage, requestBundles.Count),
                    BUNDLES_SUBMITTED, false);
                var resolvedBundles = ResolveRequestBundles(requestBundles, report);
                var bundleInstallationEntries = DownloadResolvedBundles(resolvedBundles, report);
                MarkUpgrades(requestBundles, bundleInstallationEntries);
                InstallBundles(bundleInstallationEntries, report);
                StartBundles(bundleInstallationEntries, report);
                UpdateInstallationProgress(report, Properties.Resources.InstallationCompletedTitle,
                    Properties.Resources.InstallationCompletedMessage,
                    BUNDLES_INSTALLATION_COMPLETED, false);
            }
        }

        /// <summary>
        /// Resolves against the bundles currently installed and reports each unresolved bundle as a
        /// failed item at 10%. The full list is returned, failures included;
        /// DownloadResolvedBundles filters them out.
        /// </summary>
        private List<ResolvedBundle> ResolveRequestBundles(List<RequestBundle> requestBundles, IInstallationProgressReport report)
        {
            var resolvedBundles = ResolvedBundle(GetInstalledBundles(), requestBundles);
            UpdateInstallationProgress(report, Properties.Resources.DependencyResolveTitle,
                string.Format(Properties.Resources.DependencyResolveMessage, requestBundles.Count),
                BUNDLES_RESOLVED, false);
            var failBundles = resolvedBundles.FindAll(item => { return !item.Resolved; });
            if (failBundles.Count > 0)
            {
                foreach (var bundle in failBundles)
                {
                    UpdateInstallationProgress(report, string.Empty,
                        string.Format(Properties.Resources.DependencyResolveFailed, bundle.Name, bundle.Version),
                        BUNDLES_RESOLVED, true);
                }
            }
            return resolvedBundles;
        }

        /// <summary>
        /// Removes unresolved bundles from the caller's list in place. It then downloads each
        /// remaining one into the repository folder and builds an installation entry pointing at
        /// the saved zip and its default plugins directory.
        /// </summary>
        private List<BundleInstallationEntry> DownloadResolvedBundles(List<ResolvedBundle> resolvedBundles, IInstallationProgressReport report)
        {
            var bundleInstallationEntries = new List<BundleInstallationEntry>();
            resolvedBundles.RemoveAll(item => { return !item.Resolved; });
            if (resolvedBundles.Count > 0)
            {
                // Integer split of the 60-point download span. With 3 bundles, step is 20, so
                // progress after each is 30, 50 and 70. With 7 bundles, step is 8, giving 18, 26
                // and so on, with the last forced to 70. Beyond 60 bundles step is 0, and progress
                // stays at 10 until the last.
                var step = 60 / resolvedBundles.Count;
                var progress = BUNDLES_RESOLVED;

                string repositoryDirectory = string.Format(STR_REPOSITORY_DIRECTORY, AppDomain.CurrentDomain.BaseDirectory);
                if (!Directory.Exists(repositoryDirectory))
                {
                    Directory.CreateDirectory(repositoryDirectory);
                }
                string saveFilenameTemplate = repositoryDirectory + STR_BUNDLE_SAVED_FILENAME_TEMPLATE;


                for (int i = 0; i < resolvedBundles.Count; i++)
                {
                    var item = resolvedBundles[i];
                    string saveFilename = string.Format(saveFilenameTemplate, item.SymbolicName, item.Version);
                    UpdateInstallationProgress(report,
                        string.Format(Properties.Resources.StartToDownloadBundleTitle, item.Name, item.Version),
                        string.Format(Properties.Resources.StartToDownloadBundleMessage, item.Name, item.Version),
                        progress, false);
                    Download(progress, step, item.Name, item.Version, item.DownloadUrl, saveFilename, report);
                    progress = (i == resolvedBundles.Count - 1) ? BUNDLES_DOWNLOADED : BUNDLES_RESOLVED + (i + 1) * step;
                    UpdateInstallationProgress(report,
                        string.Format(Properties.Resources.BundleDownloadedTitle, item.Name, item.Version),
                        string.Format(Properties.Resources.BundleDownloadedMessage, item.Name, item.Version),
                        progress, false);
                    bundleInstallationEntries.Add(new BundleInstallationEntry
                    {
                        Name = item.Name, SymbolicName = item.SymbolicName, Version = item.Version,
                        Path = saveFilename, PluginsDirectory = item.DefaultPluginsDirectory
                    });
                }
            }
            else
            {
                // Nothing resolved, so the download phase is reported as skipped and progress
                // jumps to 70.
                UpdateInstallationProgress(report, Properties.Resources.BundleDownloadIngoredTitle, Properties.Resources.BundleDownloadIngoredMessage, BUNDLES_DOWNLOADED, false);
            }
            return bundleInstallationEntries;
        }

        private void Download(string downloadUrl, string localPath)
        {
            using (WebClient wc = new WebClient())
            {
                wc.DownloadFile(downloadUrl, localPath);
            }
        }

        /// <summary>
        /// Reads the Content-Length from a first request, whose response is closed at once, then
        /// fetches the body through a second request with WebClient. Each chunk written adds a
        /// progress item mapped into this bundle's slice as progress + percentage * step / 100. For
        /// example, progress 10, step 20 and half downloaded give 10 + 50*20/100 = 20.
        /// </summary>
        private void Download(int progress, int step, string name, string version, string downloadUrl, string localPath, IInstallationProgressReport report)
        {
            Uri url = new Uri(downloadUrl);
            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            httpWebResponse.Close();
            long contentLength = httpWebResponse.ContentLength;
            long downloadCount = 0;
            using (WebClient client = new WebClient())
            {
                using (var stream = client.OpenRead(url))
                {
                    using (Stream writeStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        int len = 0;
                        // With a known length the buffer is as large as the whole file; otherwise
                        // reads go 4096 bytes at a time.
                        byte[] bytes = new byte[contentLength > 0 ? contentLength : 4096];
                        while ((len = stream.Read(bytes, 0, bytes.Length)) > 0)
                        {
                            writeStream.Write(bytes, 0, len);
                            downloadCount += len;
                            // Without a Content-Length the running total stands in as the size, so
                            // every chunk reports 100%.
                            double total = contentLength > 0 ? contentLength : downloadCount;
                            int percentage = (int)(downloadCount / total * 100);
                            UpdateInstallationProgress(report, string.Format(
                                    Properties.Resources.BundleDownloadProgressMessage, name, version, percentage),
                                string.Empty, progress + percentage * step / 100, false);
                        }
                        writeStream.Close();
                    }
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Collects every missing directory from pluginsDir upward until an existing ancestor is
        /// found, then creates them top-down by popping the stack.
        /// </summary>
        private void CreatePluginsDirectory(string pluginsDir)
        {
            var pluginsDirectory = pluginsDir;
            Stack<string> directories = new Stack<string>();
            while (!Directory.Exists(pluginsDirectory))
            {
                directories.Push(pluginsDirectory);
                pluginsDirectory = Directory.GetParent(pluginsDirectory).FullName;
            }
            while (directories.Count > 0)
            {
                Directory.CreateDirectory(directories.Pop());
            }
        }

        /// <summary>
        /// An entry counts as an upgrade if its own request asked for one or, failing that, if a
        /// local bundle with the same symbolic name already exists. Dependency entries that were
        /// never requested rely on the second test. Entries matching neither test keep their
        /// Upgraded value.
        /// </summary>
        private void MarkUpgrades(List<RequestBundle> requestBundles, List<BundleInstallationEntry> bundleInstallationEntries)
        {
            var localBundles = GetLocalBundles();
            bundleInstallationEntries.ForEach((entry) =>
            {
                var requestBundle = requestBundles.Find(r => r.SymbolicName.Equals(entry.SymbolicName));
                if (requestBundle != null && requestBundle.Upgrade)
                {
                    entry.Upgraded = true;
                    return;
                }
                var installedBundle =
                    localBundles.Find(b => b.SymbolicName.Equals(entry.SymbolicName));
                if (installedBundle != null)
                {
                    entry.Upgraded = true;
                    return;
                }
            });
        }

        /// <summary>
        /// Upgrades are only unzipped into the installer's update folder under SymbolicName\Version
        /// and queued in UpgradePendingEntries; this method does not install them or set Installed.
        /// Other entries are unzipped into PluginsDirectory\SymbolicName and installed through
        /// IBundleManager. A failure on one entry is reported as failed, and the loop moves on.
        /// </summary>
        private void InstallBundles(List<BundleInstallationEntry> bundleInstallationEntries, IInstallationProgressReport report)
        {
            if (bundleInstallationEntries.Count > 0)
            {
                // Integer split of the 20-point install span: progress after entry i is 70 +
                // (i+1)*step, with the last fixed at 90. For example, 4 entries give step 5 and
                // progress of 75, 80, 85 and 90.
                var step = 20 / bundleInstallationEntries.Count;
                var progress = 0;
                string upgradeFolder =
                    BundleRuntime.Instance.GetFirstOrDefaultService<IBundleInstallerService>().UpdateFolder;
                string targetUpgradeDirectory = string.Empty;
                for (int i = 0; i < bundleInstallationEntries.Count; i++)
                {
                    BundleInstallationEntry item = bundleInstallationEntries[i];
                    if (item.Upgraded)
                    {
                        targetUpgradeDirectory = Path.Combine(upgradeFolder, item.SymbolicName);
                        if (!Directory.Exists(targetUpgradeDirectory))
                        {
                            Directory.CreateDirectory(targetUpgradeDirectory);
                        }
                        targetUpgradeDirectory = Path.Combine(targetUpgradeDirectory, item.Version);
                        progress = (i == bundleInstallationEntries.Count - 1) ? BUNDLES_INSTALLED : BUNDLES_DOWNLOADED + (i + 1) * step;
                        UpdateInstallationProgress(report,
                                        string.Format(Properties.Resources.StartToUpgradeBundleTitle, item.Name, item.Version),
                                        string.Format(Properties.Resources.StartToUpgradeBundleMessage, item.Name, item.Version),
                                        progress, false);
                        try
                        {
                            if (!Directory.Exists(targetUpgradeDirectory))
                            {
                                Directory.CreateDirectory(targetUpgradeDirectory);
                            }
                            ZipUtil.UnZipFiles(item.Path, targetUpgradeDirectory, null, false);
                            item.Upgraded = true;
                            UpdateInstallationProgress(report, string.Format(Properties.Resources.BundleUpgradedTitle, item.Name, item.Version),
                                string.Format(Properties.Resources.BundleUpgradedMessage, item.Name, item.Version), progress, false);
                            // Adding the entry under the list's lock makes the staged upgrade
                            // visible to GetRepositoryBundles, which then stops offering this
                            // symbolic name.
                            lock (UpgradePendingEntries)
                            {
                                UpgradePendingEntries.Add(item);
                            }
                        }
                        catch (Exception ex)
                        {
                            UpdateInstallationProgress(report, string.Format(Properties.Resources.BundleUpgradeFailedTitle, item.Name, item.Version),
                                string.Format(Properties.Resources.BundleUpgradeFailedMessageWithException, item.Name, item.Version, ex.Message), progress, true);
                        }
                    }
                    else
                    {
                        var pluginsDir = item.PluginsDirectory;
                        // A relative plugins directory is resolved against the application base
                        // directory.
                        if (!Path.IsPathRooted(pluginsDir))
                        {
                            pluginsDir =
                                Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    pluginsDir));
                        }
                        CreatePluginsDirectory(pluginsDir);
                        var targetInstallationDirectory = Path.Combine(pluginsDir, item.SymbolicName);
                        progress = (i == bundleInstallationEntries.Count - 1) ? BUNDLES_INSTALLED : BUNDLES_DOWNLOADED +
                                  (i + 1) * step;
                        UpdateInstallationProgress(report,
                            string.Format(Properties.Resources.StartToInstallBundleTitle, item.Name, item.Version),
                            string.Format(Properties.Resources.StartToInstallBundleMessage, item.Name, item.Version),
                            progress, false);
                        IBundle installedBundle = null;
                        try
                        {
                            if (!Directory.Exists(targetInstallationDirectory))
                            {
                                Directory.CreateDirectory(targetInstallationDirectory);
                            }
                            ZipUtil.UnZipFiles(item.Path, targetInstallationDirectory, null, false);
                            // A null result from the bundle manager is reported as a failure
                            // without throwing. Only a non-null bundle marks the entry installed
                            // and keeps that bundle for starting.
                            installedBundle = BundleRuntime.Instance.GetFirstOrDefaultService<IBundleManager>()
                                .InstallBundle(targetInstallationDirectory);
                            if (installedBundle != null)
                            {
                                item.Installed = true;
                                item.InstalledBundle = installedBundle;
                                UpdateInstallationProgress(report,
                                    string.Format(Properties.Resources.BundleInstalledTitle, item.Name, item.Version),
                                    string.Format(Properties.Resources.BundleInstalledMessage, item.Name, item.Version),
                                    progress, false);
                            }
                            else
                            {
                                UpdateInstallationProgress(report,
                                    string.Format(Properties.Resources.BundleInstallationFailedTitle, item.Name,
                                        item.Version),
                                    string.Format(Properties.Resources.BundleInstallationFailedMessage, item.Name,
                                        item.Version), progress, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            UpdateInstallationProgress(report,
                                string.Format(Properties.Resources.BundleInstallationFailedTitle, item.Name, item.Version),
                                string.Format(Properties.Resources.BundleInstallationFailedMessageWithException, item.Name,
                                    item.Version, ex.Message), progress, true);
                        }
                    }
                }
            }
            else
            {
                UpdateInstallationProgress(report, Properties.Resources.BundleInstallationIngoredTitle, Properties.Resources.BundleInstallationIngoredMessage, BUNDLES_INSTALLED, false);
            }
        }

        /// <summary>
        /// Removes entries not marked installed from the caller's list, then starts the rest. In
        /// this pipeline only fresh installs that succeeded set Installed, so staged upgrades and
        /// failures are dropped here.
        /// </summary>
        private void StartBundles(List<BundleInstallationEntry> bundleInstallationEntries, IInstallationProgressReport report)
        {
            bundleInstallationEntries.RemoveAll(item => { return !item.Installed; });
            if (bundleInstallationEntries.Count > 0)
            {
                BundleInstallationEntry item;
                // Integer split of the 8-point start span. With 2 entries, step is 4, giving 94
                // then 98. With more than 8 entries, step is 0, and progress stays at 90 until the
                // last.
                var step = 8 / bundleInstallationEntries.Count;
                var progress = 0;
                for (var i = 0; i < bundleInstallationEntries.Count; i++)
                {
                    item = bundleInstallationEntries[i];
                    if (!item.Upgraded && item.InstalledBundle != null)
                    {
                        progress = (i == bundleInstallationEntries.Count - 1) ? BUNDLES_STARTED : BUNDLES_INSTALLED +
                               (i + 1) * step;
                        try
                        {
                            UpdateInstallationProgress(report,
                                string.Format(Properties.Resources.StartToActivateBundleTitle, item.Name, item.Version),
                                string.Format(Properties.Resources.StartToActivateBundleMessage, item.Name, item.Version),
                                progress, false);
                            // Only plugin bundles are started, with General options; bundles of
                            // other types are still reported as activated.
                            if (item.InstalledBundle.BundleType == BundleType.Plugin)
                            {
                                item.InstalledBundle.Start(BundleStartOptions.General);
                            }
                            UpdateInstallationProgress(report,
                             string.Format(Properties.Resources.BundleActivatedTitle, item.Name, item.Version),
                             string.Format(Properties.Resources.BundleActivatedMessage, item.Name, item.Version),
                             progress, false);
                        }
                        catch (Exception ex)
                        {
                            UpdateInstallationProgress(report,
                             string.Format(Properties.Resources.BundleActivateFailedTitle, item.Name, item.Version),
                             string.Format(Properties.Resources.BundleActivateFailedMessage, item.Name, item.Version, ex.Message),
                             progress, true);
                        }
                    }
                }
            }
            else
            {
                // Nothing is left to start, so the phase is reported as skipped at 98.
                UpdateInstallationProgress(report, Properties.Resources.BundleActivateIgnoredTitle, Properties.Resources.BundleActivateIgnoredMessage, BUNDLES_STARTED, false);
            }
        }

        #endregion
    }
}
