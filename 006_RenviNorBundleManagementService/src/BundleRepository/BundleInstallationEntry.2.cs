using System;
using RenviNor.OSGi;

namespace RenviNor.BundleManagementService.BundleRepository
{
    public class BundleInstallationEntry
    {
        public string Name { get; set; }
        public string SymbolicName { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public string PluginsDirectory { get; set; }
        public bool Installed { get; set; }
        public bool Upgraded { get; set; }
        public IBundle InstalledBundle { get; set; }
    }
}
