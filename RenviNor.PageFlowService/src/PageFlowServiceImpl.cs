/*
 * Keeps a PageNodeCollection in step with the RenviNor.PageFlowService extension point. The
 * constructor builds nodes from the extensions already present, then follows later additions and
 * removals through the context's ExtensionChanged event. FirstPageNode is answered from that
 * collection.
 */
using RenviNor.OSGi;

namespace RenviNor.PageFlowService
{
    /// <summary>
    /// Builds page nodes from every RenviNor.PageFlowService extension and follows the bundles
    /// that declare them as they start and stop.
    /// </summary>
    public class PageFlowServiceImpl : IPageFlowService
    {
        public const string PageFlowExtensionPoint = "RenviNor.PageFlowService";

        private readonly PageNodeCollection _nodes = new PageNodeCollection();

        public PageFlowServiceImpl(IBundleContext context)
        {
            context.GetExtensions(PageFlowExtensionPoint).ForEach(e => PageNode.BuildPageNode(e, _nodes));
            context.ExtensionChanged += OnExtensionChanged;
        }

        public PageNode FirstPageNode
        {
            get { return _nodes.FirstPageNode; }
        }

        private void OnExtensionChanged(object sender, ExtensionEventArgs e)
        {
            if (e.ExtensionPoint != PageFlowExtensionPoint)
            {
                return;
            }
            // An added extension's nodes are built into the shared collection.
            if (e.Action == CollectionChangedAction.Add)
            {
                PageNode.BuildPageNode(e.Extension, _nodes);
            }
            else
            {
                // Removal goes by bundle, so every node the removed extension's owning bundle
                // declared is dropped at once.
                _nodes.RemovePageNodeDefinitions(e.Bundle);
            }
        }
    }
}
