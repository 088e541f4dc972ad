/*
 * When the bundle starts, this code stores its context and bundle in static properties. It then
 * reads a type name from the configuration service, loads that type from the bundle, and registers
 * a new instance as the IDbConnectionFactoryService. If the configuration service is not available
 * at start, registration waits for a ServiceChanged event about that service. The factory classes
 * read their connection strings through the static tracker, so Start must run before any factory
 * Create call.
 */
using System;
using System.Linq;
using RenviNor.OSGi;
using RenviNor.ConfigurationService;

namespace RenviNor.DbConnectionFactoryService
{
    public class Activator : IBundleActivator
    {
        #region Properties
        public static IBundle Bundle
        {
            get;
            private set;
        }

        public static IBundleContext Context
        {
            get;
            private set;
        }

        public static ServiceTracker<IConfigurationService> ConfigurationServiceTracker
        {
            get;
            private set;
        }
        #endregion

        #region Start and Stop
        public void Start(IBundleContext context)
        {
            Context = context;
            Bundle = context.Bundle;

            // The tracker is created before either branch, so both the event handler and
            // RegisterConnectionFactory can query it later.
            ConfigurationServiceTracker = new ServiceTracker<IConfigurationService>(context);
            if (ConfigurationServiceTracker.IsServiceAvailable)
            {
                RegisterConnectionFactory();
            }
            else
            { 
                context.ServiceChanged += context_ServiceChanged;
            }
        }

        void context_ServiceChanged(object sender, ServiceEventArgs e)
        {
            // This matches on a substring of the interface's short name, so any ServiceType text
            // containing it passes. The availability check below decides whether to register.
            if (e.ServiceType.Contains(typeof(IConfigurationService).Name))
            {
                // The handler leaves once the factory is registered, so it is registered once.
                if (ConfigurationServiceTracker.IsServiceAvailable)
                {
                    Context.ServiceChanged -= context_ServiceChanged;
                    RegisterConnectionFactory();
                }
            }
        }

        private void RegisterConnectionFactory()
        {
            // The empty default sends a missing setting to the else branch, which throws instead
            // of trying to load a type.
            string type = ConfigurationServiceTracker.DefaultOrFirstService.Get(Bundle, "DbConnectionFactory", string.Empty);
            if (!string.IsNullOrEmpty(type))
            {
                Type requestType = Bundle.LoadClass(type);
                // A type that does not implement IDbConnectionFactoryService fails as one that
                // does not load.
                if (requestType != null && typeof(IDbConnectionFactoryService).IsAssignableFrom(requestType))
                {
                    // CreateInstance needs the configured type to have a public parameterless
                    // constructor.
                    Context.AddService<IDbConnectionFactoryService>(System.Activator.CreateInstance(requestType));
                }
                else
                { 
                    throw new Exception(string.Format("Failed to load connection factory '{0}' from bundle '{1}'.", type, Bundle.SymbolicName));
                }
            }
            else
            {
                throw new Exception(string.Format("Do not define connection factory in the Bundle.config of bundle '{0}'.", Bundle.SymbolicName));
            }
        }

        public void Stop(IBundleContext context)
        {
        }
        #endregion
    }
}
