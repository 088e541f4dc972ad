using System;
using System.IO;

namespace RenviNor.OSGi.WebExtension
{
    /// <summary>
    /// The web application that hosts the bundle runtime.
    /// </summary>
    public interface IBundleRuntimeHttpHost
    {
        /// <summary>
        /// Answers the current request with the page that writeMessage writes, then unloads the
        /// application so that the next request starts a fresh runtime.
        /// </summary>
        void RestartAppDomain(Action<StreamWriter> writeMessage);
    }
}
