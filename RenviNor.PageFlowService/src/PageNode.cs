using System;
using System.Xml;
using RenviNor.OSGi;
using RenviNor.OSGi.Utility;

namespace RenviNor.PageFlowService
{
    /// <summary>
    /// Represents a page declaration with its priority, name and the value.
    /// </summary>
    public class PageNode
    {
        private int priority;
        private string name;
        private string value;
        private IBundle bundle;

        private const string NAME_ATTRIBUTE = "Name";
        private const string VALUE_ATTRIBUTE = "Value";
        private const string PRIORITY_ATTRIBUTE = "Priority";
        private const int DEFAULT_PRIORITY = 50;

        /// <summary>
        /// Gets or sets the priority of the page declaration.
        /// </summary>
        /// <value>
        /// The priority.
        /// </value>
        public int Priority
        {
            get { return priority; }
            set { priority = value; }
        }

        /// <summary>
        /// Gets or sets the name of the page declaration.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the value of the page declaration.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }

        /// <summary>
        /// Gets or sets the bundle which the page node is declared.
        /// </summary>
        /// <value>
        /// The bundle.
        /// </value>
        public IBundle Bundle
        {
            get { return bundle; }
            set { bundle = value; }
        }

        /// <summary>
        /// Builds the page node.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <param name="nodes">The nodes.</param>
        public static void BuildPageNode(Extension extension, PageNodeCollection nodes)
        {
            PageNode node;
            string name, value;
            int priority;

            foreach (var root in extension.Data)
            {
                // Comment nodes have no attribute collection, so indexing Attributes on one would
                // throw. They are skipped before any attribute is read.
                if (root is XmlComment)
                {
                    continue;
                }

                // These are reset for every element so that a name or value from the previous
                // element cannot carry over.
                name = String.Empty;
                value = String.Empty;
                priority = 0;
                if (root.Attributes[NAME_ATTRIBUTE] != null)
                {
                    name = root.Attributes[NAME_ATTRIBUTE].Value;
                }

                // A missing or empty Name drops the whole element, and Value and Priority are not
                // read.
                if (String.IsNullOrEmpty(name))
                {
                    FileLogUtility.Warn(String.Format(
                        "There is a page node in bundle '{0}' is ignored since its name is not specified.",
                        extension.Owner.SymbolicName));

                    continue;
                }

                if (root.Attributes[VALUE_ATTRIBUTE] != null)
                {
                    value = root.Attributes[VALUE_ATTRIBUTE].Value;
                }

                // A missing or empty Value also drops the element after it is logged.
                if (String.IsNullOrEmpty(value))
                {
                    FileLogUtility.Warn(String.Format(
                        "There is a page node '{1}' in bundle '{0}' is ignored since its value is not specified.",
                        extension.Owner.SymbolicName, name));

                    continue;
                }

                // A missing or non-integer priority, such as "high" or "3.5", falls back to 50.
                // TryParse leaves priority at 0 when it fails, so this assignment is needed to get
                // the default.
                if (root.Attributes[PRIORITY_ATTRIBUTE] == null ||
                    !Int32.TryParse(root.Attributes[PRIORITY_ATTRIBUTE].Value, out priority))
                {
                    priority = DEFAULT_PRIORITY;
                }

                node = new PageNode();
                node.Name = name;
                node.Priority = priority;
                node.Value = value;
                // The node records the bundle that owns the extension that declared it.
                node.Bundle = extension.Owner;

                // Nodes with duplicate names are not checked here and are all passed to the
                // collection.
                nodes.AddPageNodeDefinition(node);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return String.Format("Name: {0}, Priority: {1}, Value: {2}", this.Name, this.Priority, this.Value);
        }
    }
}
