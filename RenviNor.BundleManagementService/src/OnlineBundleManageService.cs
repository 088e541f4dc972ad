/*
 * Gives callers a thin facade over bundle management: each method forwards to the
 * BundleManagementServiceImpl that the runtime has registered as IBundleManagementService.
 * Listing, resolution and installation therefore follow that service's rules.
 */
using System.Collections.Generic;
using System.Linq;
using RenviNor.OSGi;
using RenviNor.BundleManagementService.Impl;
using RenviNor.OpenAPI.Facility;
using RenviNor.BundleManagementService.BundleRepository;

namespace RenviNor.BundleManagementService
{
    /// <summary>
    /// Leverage to bundle management service.
    /// </summary>
    public class OnlineBundleManageService
    {
        private BundleManagementServiceImpl _impl;
        private BundleRepositoryBrowserService _repository;

        #region .ctor

        public OnlineBundleManageService()
        {
            // The as cast yields null when the registered service is a different implementation.
            _impl = BundleRuntime.Instance.GetFirstOrDefaultService<IBundleManagementService>() as BundleManagementServiceImpl;
            _repository = new BundleRepositoryBrowserService();
        }

        #endregion

        public List<InstalledBundle> GetInstalledBundles()
        {
            return _impl.GetInstalledBundles();
        }

        /// <summary>
        /// Get all bundles(except bundles installed) from repository
        /// </summary>
        public List<BundleDetails> GetRepositoryBundles()
        {
            return _impl.GetRepositoryBundles();
        }

        public List<ResolvedBundle> ResolvedBundle(List<InstalledBundle> installedBundle, List<RequestBundle> requestBundles)
        {
            return _impl.ResolvedBundle(installedBundle, requestBundles);
        }

        /// <summary>
        /// Installation runs synchronized on the implementation object, and progress goes to
        /// report, which may be null.
        /// </summary>
        public void InstallBundles(List<RequestBundle> requestBundles, IInstallationProgressReport report)
        {
            _impl.InstallBundles(requestBundles, report);
        }
    }
}
