using RenviNor.OSGi;

namespace RenviNor.ConfigurationService
{
    public interface IConfigurationService
    {
        /// <summary>
        /// The value of the key in the appSettings of the bundle's Bundle.config, else the default.
        /// </summary>
        string Get(IBundle bundle, string key, string defaultValue);
    }
}
