/*
 * Holds the plugin's bundle, context and the two services it depends on in static members that the
 * pages read. Start caches the context and looks up each service, then subscribes to
 * service-change events. The handler looks the matching service up again whenever its type name is
 * reported, so each cached reference follows that service registering or leaving. Pages can use
 * these members only after Start has run.
 */
using RenviNor.BundleManagementService;
using RenviNor.OSGi;
using RenviNor.PageFlowService;

namespace RenviNor.AppCenterPlugin
{
    public class Activator : IBundleActivator
    {
        private static IBundleManagementService _BundleManagementService;
        private static IPageFlowService _PageFlowService;

        public static IBundle Bundle
        {
            get;
            set;
        }

        public static IBundleContext Context
        {
            get;
            set;
        }

        /// <summary>
        /// The getter throws ServiceNotAvailableException instead of returning null, so a caller
        /// gets either a service or an exception naming the service type and this bundle.
        /// </summary>
        public static IBundleManagementService BundleManagementService
        {
            get
            {
                if (_BundleManagementService == null)
                {
                    throw new ServiceNotAvailableException(typeof(IBundleManagementService).FullName, Bundle);
                }
                return _BundleManagementService;
            }
            set
            {
                _BundleManagementService = value;
            }
        }

        public static IPageFlowService PageFlowService
        {
            get
            {
                if (_PageFlowService == null)
                {
                    throw new ServiceNotAvailableException(typeof(IPageFlowService).FullName, Bundle);
                }
                return _PageFlowService;
            }
            set
            {
                _PageFlowService = value;
            }
        }

        public void Start(IBundleContext context)
        {
            Context = context;
            Bundle = context.Bundle;
            BundleManagementService = Context.GetFirstOrDefaultService<BundleManagementService.IBundleManagementService>();
            PageFlowService = Context.GetFirstOrDefaultService<IPageFlowService>();
            Context.ServiceChanged += new System.EventHandler<ServiceEventArgs>(ContextServiceChanged);
        }

        /// <summary>
        /// Compares the event's type name with each interface's full name; an event for any other
        /// type leaves both cached services as they are.
        /// </summary>
        private void ContextServiceChanged(object sender, ServiceEventArgs e)
        {
            if (e.ServiceType.Equals(typeof(IBundleManagementService).FullName))
            {
                BundleManagementService = Context.GetFirstOrDefaultService<IBundleManagementService>();
            }

            if (e.ServiceType.Equals(typeof(PageFlowService.IPageFlowService).FullName))
            {
                PageFlowService = Context.GetFirstOrDefaultService<PageFlowService.IPageFlowService>();
            }
        }

        public void Stop(IBundleContext context)
        {

        }
    }
}
