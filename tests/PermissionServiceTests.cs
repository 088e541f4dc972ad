/*
 * Checks the permission service's model built from PermissionService extensions. The declaration
 * nests groups and includes entries with missing Id or Name attributes plus a comment node. The
 * test asserts which groups and permissions survive, which log messages appear, and that stopping
 * and restarting the declaring bundle removes and re-adds its groups with matching
 * PermissionChanged events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenviNor.OSGi;
using RenviNor.PermissionService;
using Xunit;

namespace RenviNor.Tests
{
    public class PermissionServiceTests
    {
        /// <summary>
        /// Courses holds View and an Edit subgroup with Add and NoName, which has no Name. It also
        /// holds a group without an Id containing Hidden. Reports holds Print.
        /// </summary>
        private const string Declaration = "<Extension Point=\"RenviNor.PermissionService\"><!-- 权限 -->"
            + "<PermissionGroup Id=\"Courses\" Name=\"课程\"><Permission Id=\"View\" Name=\"查看\" />"
            + "<PermissionGroup Id=\"Edit\" Name=\"编辑\"><Permission Id=\"Add\" Name=\"添加\" /><Permission Id=\"NoName\" /></PermissionGroup>"
            + "<PermissionGroup Name=\"NoId\"><Permission Id=\"Hidden\" Name=\"隐藏\" /></PermissionGroup></PermissionGroup>"
            + "<PermissionGroup Id=\"Reports\" Name=\"报表\"><Permission Id=\"Print\" Name=\"打印\" /></PermissionGroup></Extension>";

        [Fact]
        public void ADeclaringBundleFillsTheModelWhileItRuns()
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "RenviNor.PermissionService", activator: typeof(BundleActivator),
                assemblies: typeof(IPermissionExtensionModelService).Assembly.Location);
            TestBundles.Lay(baseDir, "Declaring", Declaration);
            var runtime = TestBundles.Start(baseDir);
            var model = runtime.GetFirstOrDefaultService<IPermissionExtensionModelService>();
            IBundle declaring = runtime.Framework.Bundles.GetBundleBySymbolicName("Declaring");

            // Only the two top-level groups are listed, in declaration order; nested groups are
            // not flattened in.
            Assert.Equal(new[] { "Courses", "Reports" }, model.GetAllPermissionGroups().Select(g => g.Id));
            // NoName is dropped for lacking a Name, and Hidden is dropped along with its group,
            // which lacks an Id. That leaves View, Add and Print, the three that GetAllPermissions
            // counts.
            Assert.Equal(new[] { "View", "Add", "Print" }, model.GetPermissions(declaring).Select(p => p.Id));
            Assert.Equal(3, model.GetAllPermissions().Count);
            // The group without an Id is left out of Courses' Children, so Edit is its only child.
            Assert.Equal("Edit", model.GetPermissionGroups(declaring)[0].Children.Single().Id);
            Assert.True(model.Exists(declaring, "Add"));
            Assert.False(model.Exists(declaring, "Hidden"));
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviNor.OSGi.log"));
            Assert.Contains("The attribute 'Id' is empty in RenviNor.PermissionService extension for bundle 'Declaring'.", log);
            Assert.Contains("The attribute 'Name' is empty in RenviNor.PermissionService extension for bundle 'Declaring'.", log);

            var events = new List<string>();
            // The handler is attached after the runtime started, so the initial load raises no
            // recorded event. Each event records its action and its top-level group count: 2 for
            // Courses and Reports.
            model.PermissionChanged += (s, e) => events.Add(e.Action + " " + e.PermissionGroups.Count);
            declaring.Stop(BundleStopOptions.Transient);
            Assert.Empty(model.GetAllPermissions());
            Assert.False(model.Exists(declaring, "Add"));
            declaring.Start(BundleStartOptions.Transient);
            Assert.Equal(new[] { "Remove 2", "Add 2" }, events);
            runtime.Stop();
        }
    }
}
