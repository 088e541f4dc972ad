// Stand-in for the remote bundle repository (the real one can't be had here): answers the bundle
// management service's SOAP calls from the zips in data/, one zip per bundle with its Manifest.xml
// at the root, and lets them be downloaded from data/.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using RenviNor.BundleManagementService.BundleRepository;

namespace BundleRepositoryStub
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(Name = "BasicHttpBinding_IBundleRepositoryBrowserService", Namespace = "http://tempuri.org/")]
    public class BundleRepositoryBrowserService : WebService
    {
        private const string BundleNamespace = "http://schemas.datacontract.org/2004/07/RenviNor.obviVik.OpenAPI";

        [WebMethod]
        [SoapDocumentMethod("http://tempuri.org/IBundleRepositoryBrowserService/GetAllBundles", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray(IsNullable = true)]
        [return: XmlArrayItem(Namespace = BundleNamespace)]
        public BundleDetails[] GetAllBundles()
        {
            return ReadBundles().Select(b => b.Value).ToArray();
        }

        /// <summary>
        /// Each requested bundle that data/ holds at the requested version is Resolved with its
        /// DownloadUrl; any other is not Resolved.
        /// </summary>
        [WebMethod]
        [SoapDocumentMethod("http://tempuri.org/IBundleRepositoryBrowserService/ResolveBundles", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray(IsNullable = true)]
        [return: XmlArrayItem(Namespace = BundleNamespace)]
        public ResolvedBundle[] ResolveBundles(
            [XmlArray(IsNullable = true)] [XmlArrayItem(Namespace = BundleNamespace)] InstalledBundle[] installedBundles,
            [XmlArray(IsNullable = true)] [XmlArrayItem(Namespace = BundleNamespace)] RequestBundle[] requestBundles)
        {
            var bundles = ReadBundles();
            return (requestBundles ?? new RequestBundle[0]).Select(request =>
            {
                var held = bundles.FirstOrDefault(b => b.Value.SymbolicName == request.SymbolicName && b.Value.Version == request.Version);
                return new ResolvedBundle
                {
                    Name = held.Value == null ? request.Name : held.Value.Name,
                    SymbolicName = request.SymbolicName,
                    Version = request.Version,
                    Resolved = held.Value != null,
                    DownloadUrl = held.Value == null ? null : new Uri(Context.Request.Url, "data/" + Path.GetFileName(held.Key)).ToString(),
                    DefaultPluginsDirectory = held.Value == null ? null : "Plugins"
                };
            }).ToArray();
        }

        /// <summary>
        /// The bundles in data/, keyed by their zip's path; their details come from the manifest.
        /// </summary>
        private List<KeyValuePair<string, BundleDetails>> ReadBundles()
        {
            string data = Server.MapPath("~/data");
            var bundles = new List<KeyValuePair<string, BundleDetails>>();
            if (!Directory.Exists(data))
            {
                return bundles;
            }
            foreach (var zip in Directory.GetFiles(data, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
            {
                using (var archive = ZipFile.OpenRead(zip))
                {
                    var entry = archive.GetEntry("Manifest.xml");
                    if (entry == null)
                    {
                        continue;
                    }
                    var manifest = new XmlDocument();
                    using (var stream = entry.Open())
                    {
                        manifest.Load(stream);
                    }
                    XmlElement root = manifest.DocumentElement;
                    bundles.Add(new KeyValuePair<string, BundleDetails>(zip, new BundleDetails
                    {
                        BundleID = bundles.Count + 1,
                        BundleIDSpecified = true,
                        SymbolicName = root.GetAttribute("SymbolicName"),
                        Name = root.HasAttribute("Name") ? root.GetAttribute("Name") : root.GetAttribute("SymbolicName"),
                        Version = root.GetAttribute("Version"),
                        DefaultPluginsDirectory = "Plugins",
                        UpdateDate = File.GetLastWriteTime(zip),
                        UpdateDateSpecified = true
                    }));
                }
            }
            return bundles;
        }
    }
}
