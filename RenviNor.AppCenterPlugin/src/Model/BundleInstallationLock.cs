/*
 * Marks a bundle installation as running through a key in application state. The constructor sets
 * the key under the application lock only when it is absent and records whether it did. Dispose
 * removes the key only in that case, so an instance that found the mark already set never clears
 * one set by another.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace RenviNor.AppCenterPlugin.Model
{
    public class BundleInstallationLock : IDisposable
    {
        private HttpApplicationState _application;
        private bool _isLocked;

        public BundleInstallationLock(HttpApplicationState application)
        {
            _application = application;
            _application.Lock();
            if (_application[QueryProgressService.INSTALLATION_LOCK_NAME] == null)
            {
                _application[QueryProgressService.INSTALLATION_LOCK_NAME] = 1;
                _isLocked = true;
            }
            _application.UnLock();
        }

        public static bool IsBundleInstallationInProgress(HttpApplicationState application)
        {
            return application[QueryProgressService.INSTALLATION_LOCK_NAME] != null;
        }

        public void Dispose()
        {
            if (_isLocked)
            {
                _application.Remove(QueryProgressService.INSTALLATION_LOCK_NAME);
            }
        }
    }
}
