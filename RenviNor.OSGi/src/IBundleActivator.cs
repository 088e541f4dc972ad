namespace RenviNor.OSGi
{
    /// <summary>
    /// Started and stopped by the runtime with the bundle it is declared in.
    /// </summary>
    public interface IBundleActivator
    {
        void Start(IBundleContext context);

        void Stop(IBundleContext context);
    }
}
