/*
 * A permission group is a permission that also holds permissions and nested groups, and it offers
 * recursive lookup and flattening over that tree.
 */
using System.Collections.Generic;

namespace RenviNor.PermissionService
{
    /// <summary>
    /// 权限分组，权限分组之后允许嵌套权限分组
    /// </summary>
    public class PermissionGroupData : PermissionData
    {
        /// <summary>
        /// 权限组所拥有的权限
        /// </summary>
        public List<PermissionData> Permissions { get; internal set; }
        /// <summary>
        /// 子权限分组
        /// </summary>
        public List<PermissionGroupData> Children { get; internal set; }

        /// <summary>
        /// Both lists start empty, so the parser can add to them without null checks.
        /// </summary>
        public PermissionGroupData()
        {
            Permissions = new List<PermissionData>();
            Children = new List<PermissionGroupData>();
        }

        /// <summary>
        /// Checks this group's own permissions first and then each child group depth-first, so a
        /// match at any depth returns true; the group's own Id is not compared.
        /// </summary>
        public bool Exist(string permissionId)
        {
            var result = Permissions.Exists(p => p.Id.Equals(permissionId));

            if (!result)
            {
                result = Children.Exists(g => g.Exist(permissionId));
            }
            return result;
        }

        /// <summary>
        /// Flattens in order: own permissions first, then each child's flattened list. For example,
        /// own [P1] with child [P2] and grandchild [P3] gives [P1, P2, P3].
        /// </summary>
        public List<PermissionData> AllPermissions()
        {
            var result = new List<PermissionData>();
            result.AddRange(Permissions);
            Children.ForEach(g =>
            {
                result.AddRange(g.AllPermissions());
            });
            return result;
        }
    }
}
