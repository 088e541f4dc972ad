/*
 * Exposes the model built by the PermissionExtensionHandler that it creates, reading the handler's
 * two dictionaries directly and forwarding event subscriptions to it. Per-bundle queries take the
 * dictionary lock, and queries across all bundles iterate every entry into a new list.
 */
using System;
using System.Collections.Generic;
using RenviNor.OSGi;
using RenviNor.OSGi.Collection;

namespace RenviNor.PermissionService.ExtensionModel
{
    public class PermissionExtensionModelService : IPermissionExtensionModelService
    {
        private PermissionExtensionHandler _handler;

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers that change it alter the model
        /// itself.
        /// </summary>
        public ThreadSafeDictionary<IBundle, List<PermissionGroupData>> PermissionGroups
        {
            get
            {
                return _handler._permissionGroups;
            }
        }

        public ThreadSafeDictionary<IBundle, List<PermissionData>> Permissions
        {
            get
            {
                return _handler._permissions;
            }
        }

        /// <summary>
        /// Subscriptions are forwarded, so handlers attached here are called when the handler
        /// raises its event.
        /// </summary>
        public event EventHandler<PermissionModelEventArgs> PermissionChanged
        {
            add
            {
                _handler.PermissionChanged += value;
            }
            remove
            {
                _handler.PermissionChanged -= value;
            }
        }

        /// <summary>
        /// Creating the handler loads existing extensions, so the model is populated once the
        /// constructor returns.
        /// </summary>
        public PermissionExtensionModelService(IBundleContext context)
        {
            _handler = new PermissionExtensionHandler(context);
        }



        /// <summary>
        /// Collects only the top-level groups of every bundle; nested groups can be reached only
        /// through Children.
        /// </summary>
        public List<PermissionGroupData> GetAllPermissionGroups()
        {
            var result = new List<PermissionGroupData>();
            _handler._permissionGroups.ForEach(pair => result.AddRange(pair.Value.ToArray()));
            return result;
        }

        /// <summary>
        /// Concatenates every bundle's flat list, so an Id declared by two bundles appears twice.
        /// </summary>
        public List<PermissionData> GetAllPermissions()
        {
            var result = new List<PermissionData>();
            _handler._permissions.ForEach(pair => result.AddRange(pair.Value.ToArray()));
            return result;
        }

        public List<PermissionGroupData> GetPermissionGroups(IBundle bundle)
        {
            using (var locker = _handler._permissionGroups.Lock())
            {
                if (locker.ContainsKey(bundle))
                {
                    // A copy is returned, so later changes to the model do not alter it.
                    return new List<PermissionGroupData>(locker[bundle]);
                }
            }
            // An unknown bundle yields a new empty list, never null.
            return new List<PermissionGroupData>();
        }

        public List<PermissionData> GetPermissions(IBundle bundle)
        {
            using (var locker = _handler._permissions.Lock())
            {
                if (locker.ContainsKey(bundle))
                {
                    // Unlike groups, the stored list is returned directly: it is only ever replaced,
                    // never changed in place.
                    return locker[bundle];
                }                
            }
            return new List<PermissionData>();
        }

        /// <summary>
        /// Searches the bundle's whole group tree for a permission with this Id using a
        /// case-sensitive comparison; group ids themselves never match. For example, "Edit" nested
        /// two groups deep gives true, while "edit" gives false.
        /// </summary>
        public bool Exists(IBundle bundle, string permissionId)
        {
            using (var locker = _handler._permissionGroups.Lock())
            {
                if (locker.ContainsKey(bundle))
                {
                    return locker[bundle].Exists(g => g.Exist(permissionId));                    
                }
            }
            return false;            
        }
    }
}
