/*
 * Contract for checking a bundle's permission by id and for login, logout and the current user's
 * identity.
 */
using System;
using RenviNor.OSGi;

namespace RenviNor.PermissionService
{
    public interface IPermissionService
    {
        bool Check(IBundle bundle, string permissionId);

        Guid CurrentUserId { get;}

        string CurrentUserName { get;}

        bool Login(string name, string password);

        bool Logout();
    }
}
