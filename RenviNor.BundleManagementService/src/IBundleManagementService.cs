using System.Collections.Generic;
using RenviNor.BundleManagementService.BundleRepository;
using RenviNor.OSGi;

namespace RenviNor.BundleManagementService
{
    public interface IBundleManagementService
    {
        bool IsBundleAllowedToStart(long bundleID);

        bool IsBundleAllowedToStop(long bundleID);

        bool IsBundleAllowedToUninstall(long bundleID);

        List<IBundle> GetLocalBundles();

        IBundle GetLocalBundle(long bundleID);

        /// <summary>
        /// The repository's bundles less those installed at the same or a newer version.
        /// </summary>
        List<BundleDetails> GetRepositoryBundles();

        void InstallBundles(List<RequestBundle> requestBundles, IInstallationProgressReport report);
    }

    public interface IInstallationProgressReport
    {
        void ClearProgressReport();

        void AppendProgressItem(ProgressReportItem item);
    }

    /// <summary>
    /// What a bundle's RenviNor.BundleManagementOptions extension allows; all by default.
    /// </summary>
    [System.Flags]
    public enum BundleManagementOption
    {
        None = 0,
        AllowToStopped = 1,
        AllowToUninstalled = 2,
        AllowToStarted = 4
    }
}
