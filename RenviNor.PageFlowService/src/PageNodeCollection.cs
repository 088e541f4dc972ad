/*
 * A locked list of page nodes in insertion order. Nodes are added one at a time and removed a
 * whole bundle at a time, and FirstPageNode scans the list for the highest Priority.
 */
using System.Collections.Generic;
using RenviNor.OSGi;

namespace RenviNor.PageFlowService
{
    /// <summary>
    /// The page nodes of the started bundles, in the order they were declared.
    /// </summary>
    public class PageNodeCollection
    {
        private readonly List<PageNode> _nodes = new List<PageNode>();

        public void AddPageNodeDefinition(PageNode node)
        {
            lock (_nodes)
            {
                _nodes.Add(node);
            }
        }

        public void RemovePageNodeDefinitions(IBundle bundle)
        {
            lock (_nodes)
            {
                // Bundles are compared by reference, so every node whose Bundle is this exact
                // object goes.
                _nodes.RemoveAll(n => n.Bundle == bundle);
            }
        }

        public PageNode FirstPageNode
        {
            get
            {
                lock (_nodes)
                {
                    PageNode first = null;
                    foreach (var node in _nodes)
                    {
                        // The strict > keeps the earliest node on ties. For example, priorities 2,
                        // 5, 5 pick the first 5, and an empty list gives null.
                        if (first == null || node.Priority > first.Priority)
                        {
                            first = node;
                        }
                    }
                    return first;
                }
            }
        }
    }
}
