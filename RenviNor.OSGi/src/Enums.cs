/*
 * Enumerations shared by the runtime: a bundle's lifecycle states and its start and stop options,
 * plugin versus fragment bundles, the runtime's own run state, framework event kinds, and whether
 * a collection entry was added or removed.
 */
namespace RenviNor.OSGi
{
    public enum BundleState
    {
        Installed,
        Resolved,
        Starting,
        Active,
        Stopping,
        Uninstalled
    }

    public enum BundleStartOptions
    {
        General,
        Transient
    }

    public enum BundleStopOptions
    {
        General,
        Transient
    }

    public enum BundleType
    {
        Plugin,
        Fragment
    }

    public enum BundleRuntimeState
    {
        STOPPED,
        STARTING,
        STARTED,
        STOPPING
    }

    public enum FrameworkEventType
    {
        Stopped
    }

    public enum CollectionChangedAction
    {
        Add,
        Remove
    }
}
