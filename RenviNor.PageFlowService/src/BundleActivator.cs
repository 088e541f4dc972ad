/*
 * When the bundle starts, registers one PageFlowServiceImpl under IPageFlowService. Stop removes
 * nothing itself.
 */
using RenviNor.OSGi;

namespace RenviNor.PageFlowService
{
    public class BundleActivator : IBundleActivator
    {
        public void Start(IBundleContext context)
        {
            context.AddService<IPageFlowService>(new PageFlowServiceImpl(context));
        }

        public void Stop(IBundleContext context)
        {
        }
    }
}
