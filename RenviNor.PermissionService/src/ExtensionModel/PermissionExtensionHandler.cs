/*
 * Builds and keeps up to date a per-bundle model of permissions from the XML data that bundles
 * contribute to the "RenviNor.PermissionService" extension point. The constructor first loads
 * every existing extension and then follows extension changes. When an extension is added, each
 * top-level node is parsed into a group, with nested groups and permissions attached recursively.
 * The bundle's flat permission list is then rebuilt and PermissionChanged is raised. When an
 * extension is removed, the bundle's groups and flat list are dropped and the event reports the
 * removed groups. Both dictionaries are internal so that the model service can read them directly.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RenviNor.OSGi;
using RenviNor.OSGi.Collection;
using RenviNor.OSGi.Utility;

namespace RenviNor.PermissionService.ExtensionModel
{
    public class PermissionExtensionHandler
    {
        private const string PermissionNodeName = "Permission";
        private const string PermissionGroupNodeName = "PermissionGroup";
        private const string IdAttribute = "Id";
        private const string NameAttribute = "Name";
        private const string DescriptionAttribute = "Description";
        /// <summary>
        /// Placeholder {0} receives the attribute name and {1} receives the owning bundle.
        /// </summary>
        private const string EmptyAttrWarnInfo = "The attribute '{0}' is empty in RenviNor.PermissionService extension for bundle '{1}'.";

        public const string PermissionExtensionPoint = "RenviNor.PermissionService";

        /// <summary>
        /// Raised after an add with the bundle's current stored group list, and after a removal
        /// with the groups that were taken out.
        /// </summary>
        internal event EventHandler<PermissionModelEventArgs> PermissionChanged;
        
        /// <summary>
        /// Keyed by owning bundle; each list holds only top-level groups, while nested groups are
        /// reachable through Children.
        /// </summary>
        internal ThreadSafeDictionary<IBundle, List<PermissionGroupData>> _permissionGroups = new ThreadSafeDictionary<IBundle, List<PermissionGroupData>>();
        /// <summary>
        /// Flattened permissions of each bundle's whole group tree; ResetPermissions always
        /// replaces a list whole rather than editing it.
        /// </summary>
        internal ThreadSafeDictionary<IBundle, List<PermissionData>> _permissions = new ThreadSafeDictionary<IBundle, List<PermissionData>>();

        private IBundleContext _context;

        public PermissionExtensionHandler(IBundleContext context)
        {
            _context = context;
            // Existing extensions are read before subscribing, so the initial model does not
            // depend on any change event arriving.
            InitializeExtensions();
            _context.ExtensionChanged += OnExtensionChanged;
        }

        public void InitializeExtensions()
        {
            var extensions = _context.GetExtensions(PermissionExtensionPoint);

            foreach (var extension in extensions)
            {
                AddPermissionGroupsForExtension(extension);
            }
        }

        public void OnExtensionChanged(object sender, ExtensionEventArgs args)
        {
            // Changes reported while the runtime is stopped are ignored, so the model is left as
            // it was.
            if (BundleRuntime.Instance.State == OSGi.BundleRuntimeState.STOPPED)
            {
                return;
            }
            if (args.ExtensionPoint.Equals(PermissionExtensionPoint))
            {
                // Any action other than Add is handled as a removal of the owner's groups.
                if (args.Action == CollectionChangedAction.Add)
                {
                    AddPermissionGroupsForExtension(args.Extension);
                }
                else
                {
                    RemovePermissionGroupsForExtension(args.Extension);
                }
            }         
        }

        private void AddPermissionGroupsForExtension(Extension extension)
        {
            // The element name of a top-level node is not checked, so any element with an Id and a
            // Name becomes a group.
            foreach (XmlNode topNode in extension.Data)
            {
                var topPermissionGroup = XmlNodeToPermission<PermissionGroupData>(extension.Owner, topNode);
                
                if (topPermissionGroup == null)
                {
                    // An invalid top-level node (a comment, or one lacking Id or Name) is skipped.
                    continue;
                }

                // Children are attached before the group is stored, so the stored group is already
                // complete.
                AddChildPermissionGroup(extension.Owner, topPermissionGroup, topNode);
                AddPermissionGroup(topPermissionGroup);
            }

            // The flat list is rebuilt from all of the owner's stored groups, not only this
            // extension's, so several extensions from one bundle merge.
            ResetPermissions(extension.Owner);

            if (PermissionChanged != null)
            {
                // The event is raised while the lock is held, and handlers receive the live stored
                // list rather than a copy.
                using (var locker = _permissionGroups.Lock())
                {
                    if (locker.ContainsKey(extension.Owner))
                    {
                        PermissionChanged(this, new PermissionModelEventArgs()
                        {
                            Bundle = extension.Owner,
                            Action = CollectionChangedAction.Add,
                            PermissionGroups = locker[extension.Owner]
                        });
                    }
                }                
            }
        }

        /// <summary>
        /// Replaces the bundle's flat list with its groups' permissions, or drops the entry when
        /// the bundle has no groups. For example, group A holding P1 with child group B holding P2
        /// gives [P1, P2]; group ids themselves are not included.
        /// </summary>
        private void ResetPermissions(IBundle bundle)
        {
            using (var locker = _permissionGroups.Lock())
            {
                if (locker.ContainsKey(bundle))
                {
                    var permissions = new List<PermissionData>();
                    locker[bundle].ForEach(g => permissions.AddRange(g.AllPermissions()));
                    // Locks are taken in the order groups, then permissions.
                    using (var innerLocker = _permissions.Lock())
                    {
                        innerLocker[bundle] = permissions;
                    }
                    
                }
                else
                {
                    _permissions.Remove(bundle);
                }
            }
        }

        /// <summary>
        /// GetAttribute trims values, so a whitespace-only Id or Name also counts as empty, is
        /// logged and yields null. Description may be empty.
        /// </summary>
        private T XmlNodeToPermission<T>(IBundle owner, XmlNode node) where T : PermissionData
        {
            if (node is XmlComment) return null;
            var id = GetAttribute(node, IdAttribute);
            if (string.IsNullOrEmpty(id))
            {
                FileLogUtility.Warn(string.Format(EmptyAttrWarnInfo, IdAttribute, owner));
                return null;
            }

            var name = GetAttribute(node, NameAttribute);
            if (string.IsNullOrEmpty(name))
            {
                FileLogUtility.Warn(string.Format(EmptyAttrWarnInfo, NameAttribute, owner));
                return null;
            }

            var description = GetAttribute(node, DescriptionAttribute);

            // The object created depends only on whether T is PermissionGroupData, so T must be
            // PermissionData or PermissionGroupData for the cast below to hold.
            PermissionData permission = typeof(T).Equals(typeof(PermissionGroupData)) ? new PermissionGroupData() : new PermissionData();
            permission.Id = id;
            permission.Name = name;
            permission.Description = description;
            permission.Owner = owner;

            return (T)permission;
        }

        /// <summary>
        /// Recurses through child nodes: PermissionGroup elements become nested groups and
        /// Permission elements become permissions, while other names are ignored. An invalid group
        /// is dropped together with its whole subtree, and duplicates inside a group are not
        /// checked.
        /// </summary>
        private void AddChildPermissionGroup(IBundle owner, PermissionGroupData topPermissionGroup, XmlNode topNode)
        {
            foreach (XmlNode node in topNode.ChildNodes)
            {
                if (node is XmlComment) continue;
                var nodeName = node.LocalName;
                switch (nodeName)
                {
                    case PermissionGroupNodeName:
                        var childPermissionGroup = XmlNodeToPermission<PermissionGroupData>(owner, node);
                        if (childPermissionGroup == null) break;
                        topPermissionGroup.Children.Add(childPermissionGroup);
                        AddChildPermissionGroup(owner, childPermissionGroup, node);
                        break;
                    case PermissionNodeName:
                        var permission = XmlNodeToPermission<PermissionData>(owner,node);
                        if (permission == null) break;
                        topPermissionGroup.Permissions.Add(permission);
                        break;
                    default: break;
                }
            }

        }

        private void AddPermissionGroup(PermissionGroupData permissionGroup)
        {
            using (var locker = _permissionGroups.Lock())
            {
                if (!locker.ContainsKey(permissionGroup.Owner))
                {
                    locker[permissionGroup.Owner] = new List<PermissionGroupData>();
                }

                // Contains uses PermissionData.Equals (same Id and Owner), so a second top-level
                // group with an existing Id is logged and discarded, and its contents are not
                // merged.
                if (locker[permissionGroup.Owner].Contains(permissionGroup))
                {
                    FileLogUtility.Warn(string.Format("There is a duplicated permission group '{0}' in bundle '{1}'.",
                                                 permissionGroup.Id, permissionGroup.Owner));
                }
                else
                {
                    locker[permissionGroup.Owner].Add(permissionGroup);
                }
            }
            
        }

        private void RemovePermissionGroupsForExtension(Extension extension)
        {
            var removedPermissionGroups = new List<PermissionGroupData>();

            using (var locker = _permissionGroups.Lock())
            {
                if (locker.ContainsKey(extension.Owner))
                {
                    // The stored list reference is kept before the entry is removed, so it can
                    // still be reported in the event.
                    removedPermissionGroups = locker[extension.Owner];
                }
            }
            _permissionGroups.Remove(extension.Owner);
            // With the groups entry gone, ResetPermissions takes its else branch and removes the
            // flat list as well.
            ResetPermissions(extension.Owner);

            // The event is raised even for a bundle that had no groups, and in that case it
            // carries an empty list.
            if (PermissionChanged != null)
            {
                PermissionChanged(this, new PermissionModelEventArgs()
                {
                    Bundle = extension.Owner,
                    Action = CollectionChangedAction.Remove,
                    PermissionGroups = removedPermissionGroups
                });
            }
        }

        

        /// <summary>
        /// Returns the attribute's trimmed value, or an empty string when the attribute is absent.
        /// </summary>
        private string GetAttribute(XmlNode node, string attribute)
        {
            XmlAttribute xmlAttribute = node.Attributes[attribute];

            if (xmlAttribute != null)
            {
                return xmlAttribute.Value.Trim();
            }
            return string.Empty;
        }

         
    }
}
