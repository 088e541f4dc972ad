namespace RenviNor.OSGi.Core.Service
{
    public interface IBundleManager
    {
        /// <summary>
        /// Adds the bundle whose Manifest.xml is in the folder; it is installed, not started.
        /// </summary>
        IBundle InstallBundle(string folder);
    }
}
