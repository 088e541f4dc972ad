/*
 * Exercises the bundle runtime itself. Bundles are laid under a fresh base folder, then started
 * and inspected: load and activator order, states and locations, services and extensions shared
 * between bundles, type loading across bundles and from a global assembly path, installation from
 * a folder, upgrades waiting in the update folder, uninstalling, and bundles with a missing name
 * or an activator that does not load. The three activators record into static lists or register a
 * service, which the tests read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RenviNor.OSGi;
using RenviNor.OSGi.Core.Service;
using Xunit;

namespace RenviNor.Tests
{
    public class RecordingActivator : IBundleActivator
    {
        /// <summary>
        /// The list is static and shared by every runtime in the process, so tests that read it
        /// clear it first.
        /// </summary>
        public static List<string> Started = new List<string>();

        public void Start(IBundleContext context)
        {
            Started.Add(context.Bundle.SymbolicName);
        }

        public void Stop(IBundleContext context)
        {
            Started.Remove(context.Bundle.SymbolicName);
        }
    }

    public class ServiceActivator : IBundleActivator
    {
        public void Start(IBundleContext context)
        {
            // An object[] implements ICloneable, so the array itself is registered as the service.
            // Its single element names the registering bundle, for example "from B".
            context.AddService<ICloneable>(new object[] { "from " + context.Bundle.SymbolicName });
        }

        public void Stop(IBundleContext context)
        {
        }
    }

    public class ListeningActivator : IBundleActivator
    {
        public static List<string> Events = new List<string>();

        public void Start(IBundleContext context)
        {
            // The handlers record each service type name and each extension change as "Action
            // Point Bundle", for example "Add P B".
            context.ServiceChanged += (s, e) => Events.Add(e.ServiceType);
            context.ExtensionChanged += (s, e) => Events.Add(e.Action + " " + e.ExtensionPoint + " " + e.Bundle.SymbolicName);
        }

        public void Stop(IBundleContext context)
        {
        }
    }

    public class RuntimeTests
    {
        [Fact]
        public void BundlesLoadInOrderAndTheirActivatorsStart()
        {
            string baseDir = TestBundles.NewBase();
            // B is laid before A, yet the activators are expected to start A then B. A gets
            // BundleID 1 and the location Plugins/A.
            TestBundles.Lay(baseDir, "B", activator: typeof(RecordingActivator));
            TestBundles.Lay(baseDir, "A", activator: typeof(RecordingActivator));
            RecordingActivator.Started.Clear();

            var runtime = TestBundles.Start(baseDir);

            Assert.Equal(new[] { "A", "B" }, RecordingActivator.Started);
            IBundle a = runtime.Framework.Bundles.GetBundleBySymbolicName("A");
            Assert.Equal(1, a.BundleID);
            Assert.Equal(BundleState.Active, a.State);
            Assert.Equal(Path.Combine(baseDir, "Plugins", "A"), a.Location);
            Assert.Same(a, runtime.Framework.Bundles.GetBundle(a.Location));
            runtime.Stop();
            Assert.Empty(RecordingActivator.Started);
            // Stopping the runtime stops every activator, which empties Started, and leaves
            // bundles Resolved rather than uninstalled.
            Assert.Equal(BundleState.Resolved, a.State);
        }

        [Fact]
        public void AServiceOfOneBundleIsFoundByAnotherAndLeavesWhenItStops()
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "A", activator: typeof(ListeningActivator));
            TestBundles.Lay(baseDir, "B", activator: typeof(ServiceActivator));
            ListeningActivator.Events.Clear();

            var runtime = TestBundles.Start(baseDir);
            IBundle a = runtime.Framework.Bundles.GetBundleBySymbolicName("A");

            // A finds B's service through its own context. The listener in A must also have seen
            // the ICloneable registration.
            Assert.Equal("from B", ((object[])a.Context.GetFirstOrDefaultService<ICloneable>())[0]);
            Assert.Contains(typeof(ICloneable).FullName, ListeningActivator.Events);
            runtime.Framework.Bundles.GetBundleBySymbolicName("B").Stop(BundleStopOptions.Transient);
            // Stopping B removes its service, so the same lookup from A returns null.
            Assert.Null(a.Context.GetFirstOrDefaultService<ICloneable>());
            Assert.NotNull(runtime.GetFirstOrDefaultService<IBundleManager>());
            runtime.Stop();
        }

        [Fact]
        public void ExtensionsJoinOnStartAndLeaveOnStop()
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "A", activator: typeof(ListeningActivator));
            TestBundles.Lay(baseDir, "B", "<Extension Point=\"P\"><!-- c --><Node X=\"1\" /></Extension>");
            var runtime = TestBundles.Start(baseDir);
            IBundle a = runtime.Framework.Bundles.GetBundleBySymbolicName("A");
            IBundle b = runtime.Framework.Bundles.GetBundleBySymbolicName("B");

            var extension = Assert.Single(a.Context.GetExtensions("P"));
            Assert.Same(b, extension.Owner);
            // Data keeps the comment node, so Data[0] is the comment and Data[1] is Node.
            Assert.Equal("1", extension.Data[1].Attributes["X"].Value);
            ListeningActivator.Events.Clear();
            b.Stop(BundleStopOptions.Transient);
            Assert.Empty(a.Context.GetExtensions("P"));
            b.Start(BundleStartOptions.Transient);
            // The events are cleared before the stop, so exactly one removal and one addition of
            // B's extension must follow.
            Assert.Equal(new[] { "Remove P B", "Add P B" }, ListeningActivator.Events);
            runtime.Stop();
        }

        [Fact]
        public void LoadClassFindsABundleTypeAndATypeOfAnotherBundleResolves()
        {
            string baseDir = TestBundles.NewBase();
            // LibA is compiled into A's bin folder, and LibB, compiled against LibA, into B's.
            // Each bundle lists only its own assembly, as a path relative to its folder.
            string libA = TestBundles.Compile(Path.Combine(baseDir, "Plugins", "A", "bin", "LibA.dll"),
                "namespace LibA { public class Greeter { public static string Hello() { return \"hello\"; } } }");
            string libB = TestBundles.Compile(Path.Combine(baseDir, "Plugins", "B", "bin", "LibB.dll"),
                "namespace LibB { public class User { public static string Run() { return LibA.Greeter.Hello(); } } }", libA);
            TestBundles.Lay(baseDir, "A", assemblies: "bin/LibA.dll");
            TestBundles.Lay(baseDir, "B", assemblies: "bin/LibB.dll");
            var runtime = TestBundles.Start(baseDir);

            Type user = runtime.Framework.Bundles.GetBundleBySymbolicName("B").LoadClass("LibB.User");

            // Running LibB.User.Hello requires LibA to be resolved from bundle A while B's code
            // runs.
            Assert.Equal("hello", user.GetMethod("Run").Invoke(null, null));
            // A does not see B's types, so LoadClass returns null.
            Assert.Null(runtime.Framework.Bundles.GetBundleBySymbolicName("A").LoadClass("LibB.User"));
            runtime.Stop();
        }

        [Fact]
        public void AnAssemblyInAGlobalAssemblyPathResolves()
        {
            string baseDir = TestBundles.NewBase();
            // LibG lives outside any bundle folder. LibH can load it only because its folder is
            // registered as a global assembly path before the runtime starts.
            string global = Path.Combine(TestBundles.NewBase(), "global");
            string libG = TestBundles.Compile(Path.Combine(global, "LibG.dll"),
                "namespace LibG { public class Answer { public static int Get() { return 42; } } }");
            TestBundles.Compile(Path.Combine(baseDir, "Plugins", "H", "bin", "LibH.dll"),
                "namespace LibH { public class Asker { public static int Ask() { return LibG.Answer.Get(); } } }", libG);
            TestBundles.Lay(baseDir, "H", assemblies: "bin/LibH.dll");
            GlobalAssemblyPathInitializer.AddGlobalAssemblyPath(global);
            var runtime = TestBundles.Start(baseDir);

            Type asker = runtime.Framework.Bundles.GetBundleBySymbolicName("H").LoadClass("LibH.Asker");

            Assert.Equal(42, asker.GetMethod("Ask").Invoke(null, null));
            Assert.Equal("LibG", GlobalAssemblyPathInitializer.LoadFromGlobal(new AssemblyName("LibG")).GetName().Name);
            runtime.Stop();
        }

        [Fact]
        public void InstallBundleAddsABundleFromAFolder()
        {
            string baseDir = TestBundles.NewBase();
            var runtime = TestBundles.Start(baseDir);
            // The new bundle is laid in its own base folder, outside the runtime's Plugins, and
            // installed from there.
            string folder = TestBundles.Lay(TestBundles.NewBase(), "New", activator: typeof(RecordingActivator));

            IBundle bundle = runtime.GetFirstOrDefaultService<IBundleManager>().InstallBundle(folder);
            bundle.Start(BundleStartOptions.General);

            Assert.Same(bundle, runtime.Framework.Bundles.GetBundleBySymbolicName("New"));
            Assert.Equal(BundleState.Active, bundle.State);
            runtime.Stop();
        }

        [Fact]
        public void AnUpgradeWaitingInUpdateFolderIsAppliedAtTheNextStart()
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "A", folder: "a-folder");
            var runtime = TestBundles.Start(baseDir);
            string update = runtime.GetFirstOrDefaultService<IBundleInstallerService>().UpdateFolder;
            TestBundles.Lay(Path.Combine(update, "A", "2.0.0.0", ".."), "A", version: "2.0.0.0", folder: "../2.0.0.0");
            runtime.Stop();

            runtime = TestBundles.Start(baseDir);

            Assert.Equal(new Version(2, 0, 0, 0), runtime.Framework.Bundles.GetBundleBySymbolicName("A").Version);
            // After the restart the upgraded bundle keeps its old folder name a-folder, and the
            // update folder's A entry is gone.
            Assert.EndsWith("a-folder", runtime.Framework.Bundles.GetBundleBySymbolicName("A").Location);
            Assert.False(Directory.Exists(Path.Combine(update, "A")));
            runtime.Stop();
        }

        [Fact]
        public void AnUninstalledBundleIsGoneAfterTheNextStart()
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "A", activator: typeof(RecordingActivator));
            var runtime = TestBundles.Start(baseDir);
            IBundle a = runtime.Framework.Bundles.GetBundleBySymbolicName("A");

            a.Uninstall();

            Assert.Equal(BundleState.Uninstalled, a.State);
            Assert.DoesNotContain("A", RecordingActivator.Started);
            Assert.Null(runtime.Framework.Bundles.GetBundle(a.BundleID));
            runtime.Stop();
            Assert.Empty(TestBundles.Start(baseDir).Framework.Bundles);
        }

        [Fact]
        public void ABundleWithoutSymbolicNameIsSkippedAndAnActivatorThatDoesNotLoadFailsItsStart()
        {
            string baseDir = TestBundles.NewBase();
            // A bundle with an empty symbolic name is not loaded, so only Broken and Good are
            // counted.
            TestBundles.Lay(baseDir, "", folder: "nameless");
            string broken = TestBundles.Lay(baseDir, "Broken");
            // The Activator element inserted before Runtime names a type that does not exist.
            File.WriteAllText(Path.Combine(broken, "Manifest.xml"), File.ReadAllText(Path.Combine(broken, "Manifest.xml"))
                .Replace("<Runtime>", "<Activator Type=\"No.Such.Activator\" /><Runtime>"));
            TestBundles.Lay(baseDir, "Good");

            var runtime = TestBundles.Start(baseDir);

            Assert.Equal(2, runtime.Framework.Bundles.Count);
            IBundle bundle = runtime.Framework.Bundles.GetBundleBySymbolicName("Broken");
            // Broken stays Resolved, and starting it throws BundleException. Good is still Active,
            // so one bundle's failure does not stop the others.
            Assert.Equal(BundleState.Resolved, bundle.State);
            Assert.Throws<BundleException>(() => bundle.Start(BundleStartOptions.Transient));
            Assert.Equal(BundleState.Active, runtime.Framework.Bundles.GetBundleBySymbolicName("Good").State);
            runtime.Stop();
        }
    }
}
