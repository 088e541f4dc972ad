/*
 * Checks how the page flow service picks its first page node from the PageFlowService extensions
 * of running bundles. StartWith lays the service bundle and one bundle per argument, named Z0, Z1
 * and so on, each holding the given PageNode markup. First reads FirstPageNode, which the tests
 * query again after stopping bundles to see the choice move or vanish.
 */
using System;
using System.IO;
using RenviNor.OSGi;
using RenviNor.PageFlowService;
using Xunit;

namespace RenviNor.Tests
{
    public class PageFlowServiceTests
    {
        private static BundleRuntime StartWith(params string[] nodesOfBundles)
        {
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "RenviNor.PageFlowService", activator: typeof(BundleActivator),
                assemblies: typeof(IPageFlowService).Assembly.Location);
            for (int i = 0; i < nodesOfBundles.Length; i++)
            {
                TestBundles.Lay(baseDir, "Z" + i, "<Extension Point=\"RenviNor.PageFlowService\">" + nodesOfBundles[i] + "</Extension>");
            }
            return TestBundles.Start(baseDir);
        }

        private static PageNode First(BundleRuntime runtime)
        {
            return runtime.GetFirstOrDefaultService<IPageFlowService>().FirstPageNode;
        }

        /// <summary>
        /// Z1 holds High and Tie, both at 90, and Z0 holds Low at 10. High wins the tie as the node
        /// declared first. Stopping Z1 hands the lead to Low, and stopping Z0 as well leaves no
        /// node, so FirstPageNode is null.
        /// </summary>
        [Fact]
        public void TheHighestPriorityLeadsAndStoppingItsBundleHandsTheStartOn()
        {
            var runtime = StartWith(
                "<PageNode Name=\"Low\" Value=\"low.aspx\" Priority=\"10\" />",
                "<PageNode Name=\"High\" Value=\"high.aspx\" Priority=\"90\" /><PageNode Name=\"Tie\" Value=\"tie.aspx\" Priority=\"90\" />");

            Assert.Equal("high.aspx", First(runtime).Value);
            runtime.Framework.Bundles.GetBundleBySymbolicName("Z1").Stop(BundleStopOptions.Transient);
            Assert.Equal("Low", First(runtime).Name);
            runtime.Framework.Bundles.GetBundleBySymbolicName("Z0").Stop(BundleStopOptions.Transient);
            Assert.Null(First(runtime));
            runtime.Stop();
        }

        [Fact]
        public void ANodeWithoutPriorityGetsFiftyAndOneWithoutNameOrValueIsSkipped()
        {
            // The nameless and valueless nodes at 99 would lead if kept. NoNumber's priority
            // "high" is not a number and becomes 50, so it beats Below at 49.
            var runtime = StartWith(
                "<PageNode Name=\"Below\" Value=\"b.aspx\" Priority=\"49\" /><PageNode Name=\"NoNumber\" Value=\"n.aspx\" Priority=\"high\" />"
                + "<PageNode Value=\"nameless.aspx\" Priority=\"99\" /><PageNode Name=\"Valueless\" Priority=\"99\" />");

            Assert.Equal("NoNumber", First(runtime).Name);
            Assert.Equal(50, First(runtime).Priority);
            // The runtime log lives in the test process's base folder and is shared by every test
            // in the run.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviNor.OSGi.log"));
            Assert.Contains("There is a page node 'Valueless' in bundle 'Z0' is ignored since its value is not specified.", log);
            runtime.Stop();
        }
    }
}
