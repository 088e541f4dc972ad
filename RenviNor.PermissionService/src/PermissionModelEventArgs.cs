/*
 * Carries, for a PermissionChanged event, the bundle concerned, whether its groups were added or
 * removed, and the groups affected.
 */
using System;
using System.Collections.Generic;
using RenviNor.OSGi;

namespace RenviNor.PermissionService
{
    public class PermissionModelEventArgs : EventArgs
    {
        public IBundle Bundle { get; internal set; }

        public List<PermissionGroupData> PermissionGroups { get; internal set; }

        public CollectionChangedAction Action { get; internal set; }
    }
}
