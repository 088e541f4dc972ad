/*
 * Looks up a setting for a bundle by reading that bundle's Bundle.config from disk on every call,
 * with no caching. It falls back to the caller's default when the file or the key is absent.
 */
using System.IO;
using System.Xml;
using RenviNor.OSGi;

namespace RenviNor.ConfigurationService
{
    /// <summary>
    /// Reads &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="..." value="..." /&gt; from the
    /// Bundle.config in each bundle's folder.
    /// </summary>
    public class BundleConfigurationService : IConfigurationService
    {
        public const string ConfigFileName = "Bundle.config";

        public string Get(IBundle bundle, string key, string defaultValue)
        {
            string path = Path.Combine(bundle.Location, ConfigFileName);
            if (!File.Exists(path))
            {
                return defaultValue;
            }
            var document = new XmlDocument();
            document.Load(path);
            // The first add element whose key matches exactly, case included, wins. A matching
            // element with no value attribute yields an empty string, not the default.
            foreach (XmlElement setting in document.SelectNodes("/configuration/appSettings/add"))
            {
                if (setting.GetAttribute("key") == key)
                {
                    return setting.GetAttribute("value");
                }
            }
            return defaultValue;
        }
    }
}
