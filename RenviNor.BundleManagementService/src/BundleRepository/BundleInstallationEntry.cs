/*
 * Plain mutable record describing one bundle to install, with flags, false by default, plus the
 * resulting installed bundle.
 */
using System;
using RenviNor.OSGi;

namespace RenviNor.BundleManagementService.BundleRepository
{
    public class BundleInstallationEntry
	{
		public string Name;

		public string SymbolicName;

		public string Version;

		public string Path;

		public string PluginsDirectory;

		public bool Installed = false;

		public bool Upgraded = false;

		public IBundle InstalledBundle;
	}
}
