namespace RenviNor.OSGi.Core.Service
{
    /// <summary>
    /// Upgrades wait in UpdateFolder as &lt;SymbolicName&gt;/&lt;Version&gt;/ folders; the runtime
    /// applies them at its next start.
    /// </summary>
    public interface IBundleInstallerService
    {
        string UpdateFolder { get; }
    }
}
