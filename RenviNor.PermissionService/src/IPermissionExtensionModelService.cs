/*
 * Contract for reading the per-bundle permission model, both as group trees and as flat lists, for
 * checking whether a permission exists, and for being told when a bundle's groups are added or
 * removed.
 */
using System;
using System.Collections.Generic;
using RenviNor.OSGi;
using RenviNor.OSGi.Collection;

namespace RenviNor.PermissionService
{
    public interface IPermissionExtensionModelService
    {
        ThreadSafeDictionary<IBundle, List<PermissionGroupData>> PermissionGroups { get; }

        ThreadSafeDictionary<IBundle, List<PermissionData>> Permissions { get; }

        List<PermissionGroupData> GetAllPermissionGroups();

        List<PermissionData> GetAllPermissions();

        List<PermissionGroupData> GetPermissionGroups(IBundle bundle);

        List<PermissionData> GetPermissions(IBundle bundle);

        bool Exists(IBundle bundle, string permissionId);

        event EventHandler<PermissionModelEventArgs> PermissionChanged;
    }
}
