/*
 * Browser-level tests of the app center pages, run against a WebHost. Pages are fetched with Get
 * and driven with PostBack, which is given the last page and name and value pairs, and results are
 * checked by matching the returned HTML. Two xunit class fixtures each build one host that every
 * test in their class shares. One host has the built bundles, a Disposable bundle and a one-bundle
 * repository; the other has the built bundles and a 21-bundle repository. So a change one test
 * makes, such as an uninstall and restart, stays for the others.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace RenviNor.Tests
{
    /// <summary>
    /// The web host with the built bundles, a bundle to uninstall, and the repository stand-in
    /// holding HelloWorldPlugin2.
    /// </summary>
    public sealed class AppCenterHost : IDisposable
    {
        /// <summary>
        /// The first callback receives the web root and lays the built RenviNor bundles plus a
        /// Disposable test bundle into it. The second receives the repository's data folder and
        /// gives it a single zip, so the browser lists one bundle.
        /// </summary>
        public readonly WebHost Host = new WebHost(root =>
        {
            LayBundles(root);
            TestBundles.Lay(root, "Disposable");
        }, data =>
        {
            Directory.CreateDirectory(data);
            File.Copy(Path.Combine(WebHost.Top, "stubs", "BundleRepository", "data", "HelloWorldPlugin2_1.0.0.0.zip"), Path.Combine(data, "HelloWorldPlugin2_1.0.0.0.zip"));
        });

        /// <summary>
        /// Copies each RenviNor.* folder of the built web/Plugins into the root's Plugins folder
        /// under the same name. The large-repository host reuses it.
        /// </summary>
        public static void LayBundles(string root)
        {
            foreach (var bundle in Directory.GetDirectories(Path.Combine(WebHost.Top, "web", "Plugins"), "RenviNor.*"))
            {
                RenviNor.OSGi.BundleRuntime.CopyFolder(bundle, Path.Combine(root, "Plugins", Path.GetFileName(bundle)));
            }
        }

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// The web host with the built bundles and a repository of 21 bundles, B01 to B21.
    /// </summary>
    public sealed class LargeRepositoryHost : IDisposable
    {
        public readonly WebHost Host = new WebHost(AppCenterHost.LayBundles,
            BundleManagementServiceTests.Repository(Enumerable.Range(1, 21).SelectMany(i => new[] { "B" + i.ToString("00"), "1.0.0.0" }).ToArray()));

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// All tests here share one AppCenterHost, so the uninstall-and-reboot test leaves the host
    /// restarted without Disposable for any test that runs after it.
    /// </summary>
    public class AppCenterTests : IClassFixture<AppCenterHost>
    {
        public const string Management = "/Plugins/RenviNor.AppCenterPlugin/BundleManagement.aspx";
        public const string Browser = "/Plugins/RenviNor.AppCenterPlugin/BundleRepositoryBrowser.aspx";
        private readonly WebHost _host;

        public AppCenterTests(AppCenterHost fixture)
        {
            _host = fixture.Host;
        }

        /// <summary>
        /// The name of a control (or a link button's postback target) in the page's row of the
        /// bundle, or anywhere in the page; null when there is none.
        /// </summary>
        public static string Control(string page, string row, string control)
        {
            // With a row given, the search is narrowed to the first table row that has a cell
            // exactly equal to row. The (?:(?!</tr>).)* parts keep the match inside one row, and
            // Singleline lets the dots cross line breaks.
            string scope = row == null ? page : Regex.Match(page, "<tr>(?:(?!</tr>).)*<td>" + row + "</td>(?:(?!</tr>).)*</tr>", RegexOptions.Singleline).Value;
            // Matches a name ending in $control either in a name attribute or between &#39;
            // quotes, because a link button's __doPostBack target appears HTML-encoded. For
            // example, name="ctl00$Grid$ctl03$StopImageButton" gives
            // ctl00$Grid$ctl03$StopImageButton.
            Match name = Regex.Match(scope, "(?:name=\"|&#39;)([^\"&]*\\$" + control + ")(?:\"|&#39;)");
            return name.Success ? name.Groups[1].Value : null;
        }

        private string Click(string path, string page, string imageButton)
        {
            // An image button click is posted as the button's name with .x and .y coordinates,
            // which is how ASP.NET detects it; 1,1 is just some point on the image.
            return _host.PostBack(path, page, imageButton + ".x", "1", imageButton + ".y", "1");
        }

        /// <summary>
        /// Polls the progress service as the page's script does, until an item reaches 100.
        /// </summary>
        public static string Progress(WebHost host)
        {
            // Each response is appended, so the result holds every percentage seen, not only the
            // last one.
            string progress = "";
            // Polls at most 60 times, half a second apart, for about 30 seconds in all. The quotes
            // are escaped because the percentage arrives inside a JSON string in the response.
            for (int i = 0; i < 60 && !progress.Contains("\\\"Percentage\\\":100"); i++)
            {
                Thread.Sleep(500);
                var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + host.Port + "/Plugins/RenviNor.AppCenterPlugin/Model/QueryProgressService.asmx/QueryProgressItem");
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                using (var body = request.GetRequestStream())
                {
                    // The body is the empty JSON object {}, as the web method is called with JSON
                    // and takes no arguments.
                    body.Write(new byte[] { (byte)'{', (byte)'}' }, 0, 2);
                }
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    progress += reader.ReadToEnd();
                }
            }
            return progress;
        }

        [Fact]
        public void DefaultOpensTheAppCenter()
        {
            string page = _host.Get("/Plugins/RenviNor.AppCenterPlugin/default.aspx");
            // The app center heading and a link to the repository browser must both appear.
            Assert.Contains("<h1>应用中心</h1>", page);
            Assert.Contains("BundleRepositoryBrowser.aspx", page);
        }

        [Fact]
        public void ManagementListsTheLocalBundlesAndPages()
        {
            string page = _host.Get(Management);
            Assert.Contains("<span id=\"Label_applicationCount\">8</span>", page);
            Assert.Contains("<td>RenviNor.PageFlowService</td><td>1.0.0.0</td><td>启动</td>", page);
            Assert.DoesNotContain("RenviNor.AppCenterPlugin", page);
            // The Message query value is shown HTML-encoded, so 1 < 2 comes back as 1 &lt; 2.
            Assert.Contains(">1 &lt; 2<", _host.Get(Management + "?Message=1%20%3C%202"));

            // The pager link is found anywhere in the page, since no row is given. On the next
            // page the AppCenterPlugin row has neither a Stop nor an Uninstall button, which
            // Control reports as null.
            string next = _host.PostBack(Management, page, "__EVENTTARGET", Control(page, null, "LinkButton_Next"));
            Assert.Contains("<td>RenviNor.AppCenterPlugin</td>", next);
            Assert.Null(Control(next, "RenviNor.AppCenterPlugin", "StopImageButton"));
            Assert.Null(Control(next, "RenviNor.AppCenterPlugin", "UninstallImageButton"));
            string first = _host.PostBack(Management, next, "__EVENTTARGET", Control(next, null, "LinkButton_First"));
            Assert.DoesNotContain("<td>RenviNor.AppCenterPlugin</td>", first);

            // The postback names the drop-down both as the event target and as a field with value
            // 10, so both bundles end up on one page.
            string pageSize = Control(page, null, "DropDownList_PageSize");
            string all = _host.PostBack(Management, page, "__EVENTTARGET", pageSize, pageSize, "10");
            Assert.Contains("<td>RenviNor.AppCenterPlugin</td>", all);
            Assert.Contains("<td>RenviNor.PageFlowService</td>", all);
        }

        [Fact]
        public void StopAndStartChangeABundlesState()
        {
            string page = _host.Get(Management);
            // Each click posts back the page returned by the previous step, so the start button is
            // looked up in the page that shows the stopped state.
            string stopped = Click(Management, page, Control(page, "RenviNor.PermissionService", "StopImageButton"));
            Assert.Contains("停止应用成功", stopped);
            Assert.Contains("<td>RenviNor.PermissionService</td><td>1.0.0.0</td><td>停止</td>", stopped);

            string started = Click(Management, stopped, Control(stopped, "RenviNor.PermissionService", "StartImageButton"));
            Assert.Contains("启动应用成功", started);
            Assert.Contains("<td>RenviNor.PermissionService</td><td>1.0.0.0</td><td>启动</td>", started);
        }

        [Fact]
        public void UninstallAsksForARebootThatRestartsWithoutTheBundle()
        {
            string page = _host.Get(Management);
            // The button name is kept so it can be clicked again on the stale page after the
            // bundle is gone, which yields the already-uninstalled message.
            string uninstall = Control(page, "Disposable", "UninstallImageButton");
            string uninstalled = Click(Management, page, uninstall);
            // The uninstall removes the row and brings up a Reboot button, and a reboot stays
            // pending until that button is clicked.
            Assert.Contains("name=\"RebootImageButton\"", uninstalled);
            Assert.DoesNotContain("<td>Disposable</td>", uninstalled);
            Assert.Contains("应用已经被卸载，无法操作", Click(Management, page, uninstall));

            // While a reboot is pending, the browser shows the must-reboot message and no Install
            // button.
            string browser = _host.Get(Browser);
            Assert.Contains("系统要求重启，必须重启后才能安装新应用", browser);
            Assert.DoesNotContain("name=\"InstallImageButton\"", browser);

            Assert.Contains("操作已成功，请关闭浏览器重新访问。", Click(Management, uninstalled, "RebootImageButton"));
            Thread.Sleep(5000); // a request sent while the old application unloads is never answered
            string restarted = _host.Get(Management);
            // After the restart the Disposable bundle is not loaded and no reboot is pending any
            // more.
            Assert.DoesNotContain("Disposable", restarted);
            Assert.DoesNotContain("name=\"RebootImageButton\"", restarted);
        }

        [Fact]
        public void TheRepositoryBrowserInstallsSelectedBundlesInTheBackground()
        {
            string page = _host.Get(Browser);
            Assert.Contains("<span id=\"Label_applicationCount\">1</span>", page);
            // Installing with nothing selected answers with the select-first message.
            Assert.Contains("请先选择要下载安装的应用", Click(Browser, page, "InstallImageButton"));
            // The first checkbox in the page, which is the single repository bundle's row.
            string selected = Regex.Match(page, "name=\"([^\"]*SelectedCheckBox)\"").Groups[1].Value;

            // Between the two lock.aspx requests, the install postback is answered with the
            // in-progress script call instead of starting an install.
            _host.Get("/lock.aspx?hold=1");
            Assert.Contains("installationInProgress('系统正在安装应用，请稍等再尝试！')", _host.PostBack(Browser, page, selected, "on", "InstallImageButton.x", "1", "InstallImageButton.y", "1"));
            _host.Get("/lock.aspx");

            // The same postback, sent after the lock is released, starts the background install
            // and makes the page begin polling.
            string installing = _host.PostBack(Browser, page, selected, "on", "InstallImageButton.x", "1", "InstallImageButton.y", "1");
            Assert.Contains("queryProgress();", installing);
            string progress = Progress(_host);
            // Progress must pass through 5 and reach 100. The polling loop stops once 100 appears.
            Assert.Contains("\\\"Percentage\\\":5", progress);
            Assert.Contains("\\\"Percentage\\\":100", progress);

            // Rebinding after the install lists no repository bundles, and the main page then
            // shows the M1 cell.
            string rebound = _host.PostBack(Browser, installing, "__EVENTTARGET", "ReBindDataButton", "ReBindDataButton", "刷新");
            Assert.Contains("<span id=\"Label_applicationCount\">0</span>", rebound);
            Assert.Contains("<td>M1</td>", Click(Browser, rebound, "GoToMainPage"));
        }
    }

    public class RepositoryBrowserTests : IClassFixture<LargeRepositoryHost>
    {
        private const string Browser = AppCenterTests.Browser;
        private readonly WebHost _host;

        public RepositoryBrowserTests(LargeRepositoryHost fixture)
        {
            _host = fixture.Host;
        }

        [Fact]
        public void NextLastAndBackPageThroughTheRepository()
        {
            string page = _host.Get(Browser);
            Assert.Contains(">B10<", page);

            // Pager links are found anywhere in the page, since no row is given.
            string next = _host.PostBack(Browser, page, "__EVENTTARGET", AppCenterTests.Control(page, null, "LinkButton_Next"));
            Assert.Contains(">B11<", next);
            string last = _host.PostBack(Browser, next, "__EVENTTARGET", AppCenterTests.Control(next, null, "LinkButton_Last"));
            Assert.Contains(">B21<", last);
            string back = _host.PostBack(Browser, last, "__EVENTTARGET", AppCenterTests.Control(last, null, "LinkButton_Back"));
            Assert.Contains(">B20<", back);
        }

        [Fact]
        public void AnInstallationThatFailsEndsItsProgressAndTheHostGoesOn()
        {
            string page = _host.Get(Browser);
            string selected = Regex.Match(page, "name=\"([^\"]*SelectedCheckBox)\"").Groups[1].Value;
            // Every call to BundleRepositoryBrowserService opens each *.zip in data/, and this
            // file is not a zip, so the repository's calls fail while it is present.
            string broken = Path.Combine(_host.Root, "repository", "data", "Broken.zip");
            File.WriteAllText(broken, "not a zip");
            try
            {
                _host.PostBack(Browser, page, selected, "on", "InstallImageButton.x", "1", "InstallImageButton.y", "1");

                // The failed install still ends its progress, with Failed set to true, and the
                // host keeps serving pages afterwards.
                Assert.Contains("\\\"Failed\\\":true", AppCenterTests.Progress(_host));
                Assert.Contains("<h1>应用中心</h1>", _host.Get("/Plugins/RenviNor.AppCenterPlugin/default.aspx"));
            }
            finally
            {
                // Deleted in finally so the class's other test sees a working repository.
                File.Delete(broken);
            }
        }
    }
}
