/*
 * Plain data record pairing a bundle's descriptive strings with its installation state.
 */
using System;

namespace RenviNor.BundleManagementService
{
    public class BundleInstallationEntry
    {
        public string Name, SymbolicName, Version, Path, PluginsDirectory;
        /// <summary>
        /// Both flags start false; this class never sets them.
        /// </summary>
        public bool Installed = false, Upgraded = false;
        public RenviNor.OSGi.IBundle InstalledBundle = null;
    }
}
