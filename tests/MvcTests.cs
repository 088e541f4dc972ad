/*
 * Runs the HelloWorldPlugin2 MVC plugin inside a WebHost and checks the bundle-aware view engines.
 * HelloHost extracts the plugin's zip from the stub repository into the host's Plugins folder, and
 * xUnit shares that one host across all MvcTests. The tests therefore create their own movies
 * rather than depend on one another. ViewEngineTests builds ControllerContexts with and without a
 * "plugin" route value and checks that BundleViewEngine and BundleRuntimeViewEngine answer only
 * for an active, matching bundle.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using RenviNor.OSGi;
using RenviNor.OSGi.MvcWebExtension;
using Xunit;

namespace RenviNor.Tests
{
    /// <summary>
    /// The web host with HelloWorldPlugin2 laid into its Plugins from the repository's zip.
    /// </summary>
    public sealed class HelloHost : IDisposable
    {
        /// <summary>
        /// The callback receives the host's root folder and unpacks the plugin under
        /// root/Plugins/HelloWorldPlugin2.
        /// </summary>
        public readonly WebHost Host = new WebHost(root => ZipFile.ExtractToDirectory(
            Path.Combine(WebHost.Top, "stubs", "BundleRepository", "data", "HelloWorldPlugin2_1.0.0.0.zip"),
            Path.Combine(root, "Plugins", "HelloWorldPlugin2")));

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture makes xUnit build one HelloHost for the whole class and dispose it after the
    /// last test, so movie data persists between tests.
    /// </summary>
    public class MvcTests : IClassFixture<HelloHost>
    {
        private const string Hello = "/HelloWorldPlugin2/Hello/";
        private readonly WebHost _host;

        public MvcTests(HelloHost fixture)
        {
            _host = fixture.Host;
        }

        /// <summary>
        /// Saves a new movie through CreateNew's form and gives its Id.
        /// </summary>
        private string CreateMovie(string name)
        {
            string form = _host.Get(Hello + "CreateNew");
            Assert.Contains("action=\"/HelloWorldPlugin2/Hello/SaveNewMovie\"", form);
            // The new movie's Id is taken from the hidden Id field that CreateNew renders, then
            // sent back with the form so the saved movie carries that Id.
            string id = Regex.Match(form, "name=\"Id\" type=\"hidden\" value=\"(\\d+)\"").Groups[1].Value;
            _host.Get(Hello + "SaveNewMovie", form: new NameValueCollection { { "Id", id }, { "Name", name }, { "Rating", "3" } });
            return id;
        }

        [Fact]
        public void IndexListsTheMovies()
        {
            string index = _host.Get(Hello + "Index");
            // The application is expected to start with a movie M3 whose edit link ends in
            // /EditMovie/3. No test in this class deletes it.
            Assert.Contains("<td>M3</td>", index);
            Assert.Contains("/HelloWorldPlugin2/Hello/EditMovie/3", index);
        }

        [Fact]
        public void ANewMovieIsSavedAndListed()
        {
            string id = CreateMovie("Created");
            // The match includes the view's newline and indentation between cells, so changing the
            // row markup's whitespace breaks it.
            Assert.Contains("<td>" + id + "</td>\n                <td>Created</td>", _host.Get(Hello + "Index"));
        }

        [Fact]
        public void EditMovieChangesNameAndRating()
        {
            string id = CreateMovie("Before");
            Assert.Contains("value=\"Before\"", _host.Get(Hello + "EditMovie/" + id));
            _host.Get(Hello + "EditMovie/" + id, form: new NameValueCollection { { "Id", id }, { "Name", "After" }, { "Rating", "9" } });
            Assert.Contains("<td>After</td>\n                <td>9</td>", _host.Get(Hello + "Index"));
        }

        [Fact]
        public void DeleteMovieRemovesIt()
        {
            string id = CreateMovie("Doomed");
            _host.Get(Hello + "DeleteMovie/" + id);
            Assert.DoesNotContain("Doomed", _host.Get(Hello + "Index"));
        }

        [Fact]
        public void APluginThatNamesNoActiveBundleIsRefused()
        {
            // The refusal comes back HTML-encoded, with the apostrophes written as &#39;.
            Assert.Contains("The bundle &#39;Nope&#39; is not active yet.", _host.Get("/Nope/Hello/Index", false));
        }
    }

    public class ViewEngineTests
    {
        /// <summary>
        /// Provides an HttpContextBase with no overrides, so any member the engines touch on it
        /// throws NotImplementedException.
        /// </summary>
        private class NoHttpContext : HttpContextBase
        {
        }

        /// <summary>
        /// Builds a context routed to controller "Hello". The "plugin" route value is added only
        /// when a name is given, so a null name checks how the engines behave without one.
        /// </summary>
        private static ControllerContext Routed(string plugin)
        {
            var route = new RouteData();
            route.Values["controller"] = "Hello";
            if (plugin != null)
            {
                route.Values["plugin"] = plugin;
            }
            return new ControllerContext(new NoHttpContext(), route, new EmptyController());
        }

        private class EmptyController : Controller
        {
        }

        [Fact]
        public void EnginesAnswerOnlyForTheirOwnActiveBundle()
        {
            string baseDir = TestBundles.NewBase();
            // Points the AppDomain's ".appPath" entry at the base folder the bundle is laid in.
            AppDomain.CurrentDomain.SetData(".appPath", baseDir + "/");
            TestBundles.Lay(baseDir, "A");
            var runtime = TestBundles.Start(baseDir);
            IBundle a = runtime.Framework.Bundles.GetBundleBySymbolicName("A");

            var own = new BundleViewEngine(a);
            // An engine tied to bundle A searches no locations for plugin B, nor for a route
            // without a plugin value.
            Assert.Empty(own.FindView(Routed("B"), "Index", null, false).SearchedLocations);
            Assert.Empty(own.FindPartialView(Routed(null), "Index", false).SearchedLocations);
            // In this format {1} is the controller and {0} the view name, under Plugins/A.
            Assert.Contains("~\\Plugins/A/Views/{1}/{0}.cshtml", own.ViewLocationFormats);

            var engines = new BundleRuntimeViewEngine();
            Assert.Empty(engines.FindView(Routed(null), "Index", null, false).SearchedLocations);
            a.Stop(BundleStopOptions.Transient);
            // Once A is stopped, the combined engine must refuse a route naming A with this exact
            // message.
            Assert.Equal("The bundle 'A' is not active yet.", Assert.ThrowsAny<Exception>(() => engines.FindView(Routed("A"), "Index", null, false)).Message);
            a.Start(BundleStartOptions.Transient);
            // After A restarts, FindView may succeed or fail for other reasons, such as
            // NoHttpContext, but not with the inactive-bundle message. Record.Exception returns
            // null on success, which ?.Message turns into null.
            Assert.NotEqual("The bundle 'A' is not active yet.", Record.Exception(() => engines.FindView(Routed("A"), "Index", null, false))?.Message);
            runtime.Stop();
        }
    }
}
