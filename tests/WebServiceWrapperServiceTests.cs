/*
 * Tests the service that exposes types over .NET remoting. One test lays the wrapper bundle plus a
 * bundle declaring services in its extension, then checks that a valid declaration answers,
 * malformed ones are logged and stopping the declaring bundle removes the service; the other
 * drives RemotingWebServiceWrapperService directly. EchoService is the remoted type, and Call
 * reaches it through a client proxy on loopback built from a port and a name.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using RenviNor.OSGi;
using RenviNor.WebServiceWrapperService;
using RenviNor.WebServiceWrapperService.Impl;
using Xunit;

namespace RenviNor.Tests
{
    /// <summary>
    /// Deriving from MarshalByRefObject makes remoting hand out a proxy, so Echo runs in the
    /// server's object.
    /// </summary>
    public class EchoService : MarshalByRefObject
    {
        public string Echo(string text)
        {
            return "echo " + text;
        }
    }

    public class WebServiceWrapperServiceTests
    {
        static WebServiceWrapperServiceTests()
        {
            // The type initializer runs once, so the client channel is registered only once;
            // registering it twice would throw.
            ChannelServices.RegisterChannel(new HttpClientChannel(), false);
        }

        private static string Call(int port, string name)
        {
            // GetObject only builds a proxy; nothing goes over the network until Echo is invoked,
            // so failures surface there.
            var proxy = (EchoService)System.Activator.GetObject(typeof(EchoService), string.Format("http://127.0.0.1:{0}/{1}", port, name));
            return proxy.Echo("hi");
        }

        [Fact]
        public void ADeclaredServiceIsCalledOverRemotingUntilItsBundleStops()
        {
            int port = WebHost.FreePort();
            string baseDir = TestBundles.NewBase();
            TestBundles.Lay(baseDir, "RenviNor.WebServiceWrapperService", activator: typeof(RenviNor.WebServiceWrapperService.Activator),
                assemblies: typeof(IWebServiceWrapperService).Assembly.Location);
            // Four declarations: one complete, one without Name, one without Type, and one with a
            // non-numeric Port; only the first can be served.
            TestBundles.Lay(baseDir, "Serving", "<Extension Point=\"RenviNor.WebServiceWrapperService.WebService\">"
                + "<WebService Name=\"Echo\" Type=\"" + typeof(EchoService).FullName + "\" Port=\"" + port + "\" />"
                + "<WebService Type=\"" + typeof(EchoService).FullName + "\" />"
                + "<WebService Name=\"Typeless\" />"
                + "<WebService Name=\"BadPort\" Type=\"" + typeof(EchoService).FullName + "\" Port=\"eighty\" /></Extension>");
            var runtime = TestBundles.Start(baseDir);

            Assert.Equal("echo hi", Call(port, "Echo"));
            // The runtime writes its log to the test output folder; each malformed declaration
            // should leave one line naming the bundle and the attribute at fault.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenviNor.OSGi.log"));
            Assert.Contains("Wrap ther service failed for bundle 'Serving, 1.0.0.0' since the Name attribute of service is not specified.", log);
            Assert.Contains("Wrap ther service failed for bundle 'Serving, 1.0.0.0' since the Type attribute of service is not specified.", log);
            Assert.Contains("Wrap ther service failed for bundle 'Serving, 1.0.0.0' since the Port attribute of service must be a number.", log);

            // A transient stop of the declaring bundle must unwrap its service, so the next call
            // fails.
            runtime.Framework.Bundles.GetBundleBySymbolicName("Serving").Stop(BundleStopOptions.Transient);
            Assert.ThrowsAny<Exception>(() => Call(port, "Echo"));
            runtime.Stop();
        }

        [Fact]
        public void WrappingTheSameNameAndPortTwiceThrowsAndOtherNamesShareThePort()
        {
            int port = WebHost.FreePort();
            using (var service = new RemotingWebServiceWrapperService())
            {
                service.WrapWebService(port, "Twice", typeof(EchoService));
                // The same name on the same port throws, and so does a type not derived from
                // MarshalByRefObject.
                Assert.Throws<Exception>(() => service.WrapWebService(port, "Twice", typeof(EchoService)));
                Assert.Throws<Exception>(() => service.WrapWebService(port, "NotRemotable", typeof(string)));

                service.WrapWebService(port, "Other", typeof(EchoService));
                // Removing one name leaves another name on the same port working.
                service.UnWrapWebService(port, "Twice");
                Assert.Equal("echo hi", Call(port, "Other"));
            }
        }
    }
}
