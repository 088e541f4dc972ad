namespace RenviNor.OSGi
{
    /// <summary>
    /// Follows the services of type T registered in the runtime.
    /// </summary>
    public class ServiceTracker<T> where T : class
    {
        private IBundleContext _context;

        public ServiceTracker(IBundleContext context)
        {
            _context = context;
        }

        public bool IsServiceAvailable
        {
            get { return DefaultOrFirstService != null; }
        }

        public T DefaultOrFirstService
        {
            get { return _context.GetFirstOrDefaultService<T>(); }
        }
    }
}
