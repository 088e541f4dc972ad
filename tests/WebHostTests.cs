/*
 * Checks end to end that the hosted site starts a runtime over its Plugins folder and, after a
 * restart request, serves a new runtime with the bundle active again.
 */
using RenviNor.OSGi;
using Xunit;

namespace RenviNor.Tests
{
    public class WebHostTests
    {
        [Fact]
        public void TheHostStartsTheRuntimeOnItsPluginsAndRestartsIt()
        {
            using (var host = new WebHost(root => TestBundles.Lay(root, "Hosted")))
            {
                string first = host.Get("/state.aspx");
                Assert.Contains("Hosted:Active;", first);

                Assert.Contains("restarting", host.Get("/restart.aspx"));
                System.Threading.Thread.Sleep(5000); // a request sent while the old application unloads is never answered

                string second = host.Get("/state.aspx");
                Assert.Contains("Hosted:Active;", second);
                // Differing state output shows the second answer came from the new runtime.
                Assert.NotEqual(first, second);
            }
        }
    }
}
