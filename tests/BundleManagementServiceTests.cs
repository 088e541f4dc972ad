/*
 * Drives the bundle management service inside a live bundle runtime. Start lays the service bundle
 * and any name/version pairs, and when a WebHost is given it points the service's repository
 * web-service setting at that host's local port. Repository builds the callback passed to WebHost
 * as layRepository, which fills a data folder with one zip per pair. The tests check per-bundle
 * options, compare repository versions with installed ones, and install and queue upgrades while
 * progress lands in Report. They also call the private Download method against a chunked
 * HttpListener and round-trip a folder through ZipUtil.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using RenviNor.BundleManagementService;
using RenviNor.BundleManagementService.BundleRepository;
using RenviNor.BundleManagementService.Impl;
using RenviNor.OpenAPI.Facility;
using RenviNor.OSGi;
using Xunit;

namespace RenviNor.Tests
{
    public class BundleManagementServiceTests
    {
        /// <summary>
        /// Collects every progress item the service reports so assertions can inspect their order,
        /// percentages, titles and messages; ClearProgressReport empties the list.
        /// </summary>
        private class Report : IInstallationProgressReport
        {
            public List<ProgressReportItem> Items = new List<ProgressReportItem>();

            public void ClearProgressReport()
            {
                Items.Clear();
            }

            public void AppendProgressItem(ProgressReportItem item)
            {
                Items.Add(item);
            }
        }

        /// <summary>
        /// Starts a runtime with the management service and the given bundles, pointed at the
        /// repository of the host (when there is one).
        /// </summary>
        private static BundleRuntime Start(WebHost host, params string[] bundlesAndVersions)
        {
            // Each call gets a fresh base folder, so runtimes from different tests never share a
            // Plugins folder.
            string baseDir = TestBundles.NewBase();
            // The service bundle's own extension sets AllowToStopped and AllowToUninstalled to
            // false, which is what makes IsBundleAllowedToStop and IsBundleAllowedToUninstall
            // answer false for it later.
            TestBundles.Lay(baseDir, "RenviNor.BundleManagementService", activator: typeof(RenviNor.BundleManagementService.Activator),
                content: "<Extension Point=\"RenviNor.BundleManagementOptions\"><Options AllowToStopped=\"false\" AllowToUninstalled=\"false\" /></Extension>",
                assemblies: typeof(IBundleManagementService).Assembly.Location);
            for (int i = 0; i < bundlesAndVersions.Length; i += 2)
            {
                TestBundles.Lay(baseDir, bundlesAndVersions[i], version: bundlesAndVersions[i + 1]);
            }
            if (host != null)
            {
                // Settings.Default is a static property read through reflection, so the URL
                // written here stays in place for the rest of the process until another call
                // replaces it.
                var settings = (ApplicationSettingsBase)typeof(IBundleManagementService).Assembly
                    .GetType("RenviNor.BundleManagementService.Properties.Settings").GetProperty("Default").GetValue(null);
                settings["RenviNor_BundleManagementService_BundleRepository_BundleRepositoryBrowserService"] =
                    "http://127.0.0.1:" + host.RepositoryPort + "/BundleRepositoryBrowserService.asmx";
            }
            return TestBundles.Start(baseDir);
        }

        /// <summary>
        /// Lays each bundle in a folder and zips its content into the repository's data folder.
        /// </summary>
        public static Action<string> Repository(params string[] bundlesAndVersions)
        {
            // The returned callback receives the folder to fill. Each pair becomes
            // "Name_Version.zip", for example "Same_1.0.0.0.zip", holding a bundle with a
            // PageFlowService extension.
            return data =>
            {
                Directory.CreateDirectory(data);
                for (int i = 0; i < bundlesAndVersions.Length; i += 2)
                {
                    string folder = TestBundles.Lay(TestBundles.NewBase(), bundlesAndVersions[i], version: bundlesAndVersions[i + 1],
                        content: "<Extension Point=\"RenviNor.PageFlowService\"><PageNode Name=\"N\" Value=\"n.aspx\" /></Extension>");
                    // CreateFromDirectory without includeBaseDirectory stores entries relative to
                    // the bundle folder, so Manifest.xml sits at the zip's root.
                    ZipFile.CreateFromDirectory(folder, Path.Combine(data, bundlesAndVersions[i] + "_" + bundlesAndVersions[i + 1] + ".zip"));
                }
            };
        }

        [Fact]
        public void OptionsFollowEachBundlesExtensionAndOnlyPluginsStartOrStop()
        {
            string baseDir = TestBundles.NewBase();
            var runtime = Start(null, "Plain", "1.0.0.0");
            var service = runtime.GetFirstOrDefaultService<IBundleManagementService>();
            IBundle self = runtime.Framework.Bundles.GetBundleBySymbolicName("RenviNor.BundleManagementService");
            IBundle plain = runtime.Framework.Bundles.GetBundleBySymbolicName("Plain");
            string fragment = TestBundles.Lay(TestBundles.NewBase(), "Fragment");
            // Inserting BundleType="Fragment" into the manifest's Bundle element turns the laid
            // bundle into a fragment before it is installed.
            File.WriteAllText(Path.Combine(fragment, "Manifest.xml"), File.ReadAllText(Path.Combine(fragment, "Manifest.xml")).Replace("<Bundle ", "<Bundle BundleType=\"Fragment\" "));
            long fragmentID = runtime.GetFirstOrDefaultService<RenviNor.OSGi.Core.Service.IBundleManager>().InstallBundle(fragment).BundleID;

            // The service's local list must match the framework's bundle count one for one, and
            // GetLocalBundle must hand back the same IBundle instance.
            Assert.Equal(runtime.Framework.Bundles.Count, service.GetLocalBundles().Count);
            Assert.Same(plain, service.GetLocalBundle(plain.BundleID));
            Assert.False(service.IsBundleAllowedToStop(self.BundleID));
            Assert.False(service.IsBundleAllowedToUninstall(self.BundleID));
            Assert.True(service.IsBundleAllowedToStart(self.BundleID));
            Assert.True(service.IsBundleAllowedToStop(plain.BundleID));
            // A fragment cannot be started, but it can still be uninstalled.
            Assert.False(service.IsBundleAllowedToStart(fragmentID));
            Assert.True(service.IsBundleAllowedToUninstall(fragmentID));

            string optioned = TestBundles.Lay(TestBundles.NewBase(), "Optioned",
                "<Extension Point=\"RenviNor.BundleManagementOptions\"><Options AllowToStarted=\"False\" AllowToStopped=\"no\" /></Extension>");
            IBundle bundle = runtime.GetFirstOrDefaultService<RenviNor.OSGi.Core.Service.IBundleManager>().InstallBundle(optioned);
            bundle.Start(BundleStartOptions.General);
            Assert.False(service.IsBundleAllowedToStart(bundle.BundleID));
            Assert.True(service.IsBundleAllowedToStop(bundle.BundleID));
            bundle.Stop(BundleStopOptions.General);
            Assert.True(service.IsBundleAllowedToStart(bundle.BundleID));
            runtime.Stop();
        }

        [Fact]
        public void RepositoryBundlesLeaveOutThoseInstalledAndMarkNewVersionsFirst()
        {
            using (var host = new WebHost(layRepository: Repository("Same", "1.0.0.0", "Older", "2.0.0.0", "Absent", "1.0.0.0", "Newer", "1.0.0.0", "Tenth", "1.0.0.10")))
            {
                var runtime = Start(host, "Same", "1.0.0.0", "Older", "1.0.0.0", "Newer", "2.0.0.0", "Tenth", "1.0.0.9");

                var bundles = runtime.GetFirstOrDefaultService<IBundleManagementService>().GetRepositoryBundles();

                // The expected list leaves out equal versions (Same) and older repository versions
                // (Newer). It puts newer versions first with HasNewVersion true, then
                // not-installed ones with false. Tenth is listed because the revisions compare as
                // numbers, 10 > 9; as strings "10" would sort before "9".
                Assert.Equal(new[] { "Older:True", "Tenth:True", "Absent:False" }, bundles.Select(b => b.SymbolicName + ":" + b.HasNewVersion));
                runtime.Stop();
            }
        }

        [Fact]
        public void InstallBundlesInstallsNewOnesQueuesUpgradesAndReportsWhatDoesNotResolve()
        {
            string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "Fresh");
            if (Directory.Exists(installed))
            {
                Directory.Delete(installed, true);
            }
            using (var host = new WebHost(layRepository: Repository("Fresh", "1.0.0.0", "Upgraded", "2.0.0.0")))
            {
                var runtime = Start(host, "Upgraded", "1.0.0.0");
                var report = new Report();
                var requests = new List<RequestBundle>
                {
                    new RequestBundle { SymbolicName = "Fresh", Version = "1.0.0.0", Name = "Fresh bundle" },
                    new RequestBundle { SymbolicName = "Upgraded", Version = "2.0.0.0", Name = "Upgraded bundle", Upgrade = true },
                    new RequestBundle { SymbolicName = "Missing", Version = "1.0.0.0", Name = "Missing bundle" }
                };

                runtime.GetFirstOrDefaultService<IBundleManagementService>().InstallBundles(requests, report);

                Assert.Equal(5, report.Items.First().Percentage);
                Assert.Equal(100, report.Items.Last().Percentage);
                Assert.Contains(report.Items, i => i.Message == "无法解析应用“Missing bundle”（版本 1.0.0.0），已跳过。");
                Assert.Contains(report.Items, i => i.Title == "应用“Fresh bundle”（版本 1.0.0.0）启动成功");
                // Zipping the list with itself shifted by one pairs each item with its successor.
                // For items at 5, 40 and 100 that gives (5,40) and (40,100), and all pairs must be
                // non-decreasing.
                Assert.True(report.Items.Zip(report.Items.Skip(1), (a, b) => a.Percentage <= b.Percentage).All(x => x));
                Assert.Equal(BundleState.Active, runtime.Framework.Bundles.GetBundleBySymbolicName("Fresh").State);
                Assert.True(File.Exists(Path.Combine(installed, "Manifest.xml")));
                Assert.Equal(new Version(1, 0, 0, 0), runtime.Framework.Bundles.GetBundleBySymbolicName("Upgraded").Version);
                runtime.Stop();

                // PluginsFolder's parent is the base folder, so the new runtime starts over the
                // same bundles and must now load the queued 2.0.0.0.
                runtime = new BundleRuntime(Path.GetDirectoryName(runtime.PluginsFolder));
                runtime.Start();
                Assert.Equal(new Version(2, 0, 0, 0), runtime.Framework.Bundles.GetBundleBySymbolicName("Upgraded").Version);
                runtime.Stop();
            }
        }

        [Fact]
        public void ADownloadOfUnknownLengthIsSavedWhole()
        {
            int port = WebHost.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            byte[] content = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            var serving = new Thread(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var response = listener.GetContext().Response;
                    // SendChunked sends the body without a Content-Length header, so the download
                    // cannot know the total size in advance.
                    response.SendChunked = true;
                    try
                    {
                        response.OutputStream.Write(content, 0, content.Length);
                        response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            serving.Start();
            string saved = Path.Combine(TestBundles.NewBase(), "chunked.zip");
            var report = new Report();

            // Download is private, so it is found by its exact parameter list and invoked on an
            // object created without running any constructor, which leaves its fields at their
            // defaults.
            typeof(BundleManagementServiceImpl).GetMethod("Download", BindingFlags.NonPublic | BindingFlags.Instance, null,
                new[] { typeof(int), typeof(int), typeof(string), typeof(string), typeof(string), typeof(string), typeof(IInstallationProgressReport) }, null)
                .Invoke(FormatterServices.GetUninitializedObject(typeof(BundleManagementServiceImpl)),
                    new object[] { 10, 60, "Chunked", "1.0.0.0", "http://127.0.0.1:" + port + "/chunked.zip", saved, report });

            serving.Join();
            listener.Stop();
            Assert.Equal(content, File.ReadAllBytes(saved));
            // Invoked with 10 and 60 as its first two arguments, Download must keep every reported
            // percentage between 10 and 70, that is 10 plus 60.
            Assert.All(report.Items, i => Assert.InRange(i.Percentage, 10, 70));
        }

        [Fact]
        public void ZipFilesMakesAZipThatUnZipFilesRestoresAndEntriesOutsideTheFolderAreSkipped()
        {
            string folder = Path.Combine(TestBundles.NewBase(), "content");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "a.txt"), "A");
            ZipUtil.ZipFiles(folder, "content.zip", null);
            string target = TestBundles.NewBase();

            ZipUtil.UnZipFiles(Path.Combine(folder, "content.zip"), target, null, false);

            // Entries keep the folder's own name, so unzipping into target yields
            // target/content/sub/a.txt.
            Assert.Equal("A", File.ReadAllText(Path.Combine(target, "content", "sub", "a.txt")));
            string absolute = Path.Combine(TestBundles.NewBase(), "absolute.zip");
            ZipUtil.ZipFiles(folder, absolute, null);
            Assert.True(File.Exists(absolute));

            string evil = Path.Combine(TestBundles.NewBase(), "evil.zip");
            // The archive is built directly with an entry named "../escaped.txt", whose path
            // climbs one level above whatever folder it is unpacked into.
            using (var archive = ZipFile.Open(evil, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))
                {
                    writer.Write("x");
                }
            }
            string inner = Path.Combine(TestBundles.NewBase(), "inner");
            ZipUtil.UnZipFiles(evil, inner, null, false);
            // Unpacking into "inner" must not create escaped.txt in inner's parent folder.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(inner), "escaped.txt")));
        }
    }
}
