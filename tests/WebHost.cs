/*
 * Starts a real web server process for end-to-end tests. The constructor copies the built web root
 * into a fresh temporary folder, lets the caller add files, optionally prepares a repository web
 * application beside it, launches start.sh with ports and folders passed as environment variables,
 * and then polls until the site answers. Get and PostBack send requests that share one cookie
 * container, so session state carries across calls on one host. Dispose sends SIGTERM to the
 * script process and waits for it. Top, the folder holding RenviNor.sln, is found once when the
 * class is first used.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenviNor.Tests
{
    /// <summary>
    /// Runs the README's start command on loopback ports, serving a copy of the built web root
    /// that the test may add bundles and pages to.
    /// </summary>
    public sealed class WebHost : IDisposable
    {
        public static readonly string Top = FindTop();
        private readonly Process _process;
        /// <summary>
        /// Shared by every request from this host, so cookies set by one response go out with later
        /// requests.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();

        /// <summary>
        /// With layRepository, the repository stand-in is served too, from a copy whose data folder
        /// layRepository fills.
        /// </summary>
        public WebHost(Action<string> lay = null, Action<string> layRepository = null)
        {
            // Root doubles as a bundle base, so it already holds an empty Plugins folder that lay
            // can fill through TestBundles.Lay.
            Root = TestBundles.NewBase();
            // The site, its FastCGI backend, the repository site and its backend each get their
            // own port from FreePort.
            Port = FreePort();
            RepositoryPort = FreePort();
            File.Copy(Path.Combine(Top, "web", "Global.asax"), Path.Combine(Root, "Global.asax"));
            // The copied Web.config has its fixed repository endpoint rewritten to RepositoryPort,
            // so the site talks to the repository this host starts.
            File.WriteAllText(Path.Combine(Root, "Web.config"),
                File.ReadAllText(Path.Combine(Top, "web", "Web.config")).Replace("127.0.0.1:8081", "127.0.0.1:" + RepositoryPort));
            RenviNor.OSGi.BundleRuntime.CopyFolder(Path.Combine(Top, "web", "bin"), Path.Combine(Root, "bin"));
            // Every file in tests/WebHost is copied flat into the root, giving tests their own
            // pages to request.
            foreach (var page in Directory.GetFiles(Path.Combine(Top, "tests", "WebHost")))
            {
                File.Copy(page, Path.Combine(Root, Path.GetFileName(page)));
            }
            // lay runs after the built files are in place, so it can add to or overwrite them
            // before the server starts.
            if (lay != null)
            {
                lay(Root);
            }
            var start = new ProcessStartInfo("bash", Path.Combine(Top, "start.sh")) { UseShellExecute = false };
            start.EnvironmentVariables["WEB_ROOT"] = Root;
            start.EnvironmentVariables["RUN_DIR"] = Path.Combine(Root, "run");
            start.EnvironmentVariables["PORT"] = Port.ToString();
            start.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["REPO_PORT"] = RepositoryPort.ToString();
            start.EnvironmentVariables["REPO_FCGI_PORT"] = FreePort().ToString();
            start.EnvironmentVariables["REPO_ROOT"] = Path.Combine(Root, "repository");
            // REPO_ROOT is always set, but the folder is only filled when layRepository is given.
            if (layRepository != null)
            {
                string repository = Path.Combine(Root, "repository");
                RenviNor.OSGi.BundleRuntime.CopyFolder(Path.Combine(Top, "stubs", "BundleRepository", "bin"), Path.Combine(repository, "bin"));
                File.Copy(Path.Combine(Top, "stubs", "BundleRepository", "Web.config"), Path.Combine(repository, "Web.config"));
                File.Copy(Path.Combine(Top, "stubs", "BundleRepository", "BundleRepositoryBrowserService.asmx"), Path.Combine(repository, "BundleRepositoryBrowserService.asmx"));
                layRepository(Path.Combine(repository, "data"));
            }
            _process = Process.Start(start);
            // Up to 120 tries half a second apart, about a minute, until Global.asax gets a reply
            // other than Bad Gateway; no reply at all counts as Bad Gateway, and after the last
            // try the constructor returns anyway.
            for (int i = 0; i < 120 && (Get("/Global.asax", false) ?? "Bad Gateway").Contains("Bad Gateway"); i++)
            {
                Thread.Sleep(500);
            }
        }

        public string Root { get; private set; }

        public int Port { get; private set; }

        public int RepositoryPort { get; private set; }

        /// <summary>
        /// GETs a page (keeping cookies); with form fields, POSTs them. Null when nothing answers.
        /// </summary>
        public string Get(string path, bool mustAnswer = true, NameValueCollection form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            request.CookieContainer = _cookies;
            request.Timeout = 60000;
            // No connection is reused between requests.
            request.KeepAlive = false;
            try
            {
                if (form != null)
                {
                    var body = new StringBuilder();
                    foreach (string key in form)
                    {
                        // Each pair becomes key=value& with both parts escaped; a null value is
                        // sent empty and the trailing & is kept.
                        body.Append(Uri.EscapeDataString(key)).Append('=').Append(Uri.EscapeDataString(form[key] ?? "")).Append('&');
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                // With mustAnswer false, no response gives null and an error status gives its
                // body; with mustAnswer true, no response rethrows and an error status throws with
                // the body as message.
                if (e.Response == null && !mustAnswer)
                {
                    return null;
                }
                if (e.Response == null)
                {
                    throw;
                }
                using (var reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    string text = reader.ReadToEnd();
                    if (mustAnswer)
                    {
                        throw new Exception(text, e);
                    }
                    return text;
                }
            }
        }

        /// <summary>
        /// Posts a page back with its hidden fields (view state, event validation) and the given
        /// name/value pairs.
        /// </summary>
        public string PostBack(string path, string page, params string[] fields)
        {
            var form = new NameValueCollection();
            // The pattern needs the attributes in the order type, name, id, value, as ASP.NET
            // writes its hidden fields; decoded values are sent back unchanged.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                form[WebUtility.HtmlDecode(hidden.Groups[1].Value)] = WebUtility.HtmlDecode(hidden.Groups[2].Value);
            }
            // fields alternate name and value, so ("Box", "x") sets Box to x and overrides a
            // hidden field of that name; an odd count throws.
            for (int i = 0; i < fields.Length; i += 2)
            {
                form[fields[i]] = fields[i + 1];
            }
            return Get(path, form: form);
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port; the listener stops right away so the
            // caller can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindTop()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one parent at a time from the test output folder; TrimEnd makes
            // GetDirectoryName drop a whole folder rather than only a trailing slash.
            while (!File.Exists(Path.Combine(folder, "RenviNor.sln")))
            {
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            }
            return folder;
        }

        public void Dispose()
        {
            // The signal goes to the bash process running start.sh; up to ten more seconds are
            // then allowed for it to exit.
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
            _process.WaitForExit(10000);
        }
    }
}
