/*
 * Role is an entity with a Guid key, a name, a description and a collection of Permission
 * entities; the single administrator role is recognised only by its fixed Id, and equality and
 * hashing both rest on Id alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RenviNor.RbacPermissionService.Model
{
    public class Role
    {
        public static readonly Guid AdminRoleId = Guid.Parse("C399F71A-D98C-45C6-91F0-EE2A011670BC");
        public const string AdminRoleName = "系统管理员";

        /// <summary>
        /// Every new role gets a random Id and an empty permission list, so Permissions is never
        /// null after construction.
        /// </summary>
        public Role()
        {
            Permissions = new List<Permission>();
            Id = Guid.NewGuid();
        }


        [Key]
        public Guid Id { get; set; }

        [Display(Name = "角色名称")]
        public string Name { get; set; }

        [Display(Name = "描述")]
        public string Description { get; set; }

        

        public virtual ICollection<Permission> Permissions { get; set; }

        public static Role New()
        {
            return new Role
            {
                Id=Guid.NewGuid(),
            };
        }

        /// <summary>
        /// Uses the fixed AdminRoleId, so IsAdminRole returns true for the result; its Permissions
        /// list starts empty.
        /// </summary>
        internal static Role NewAdminRole()
        {
            return new Role
            {
                Id = AdminRoleId,
                Name = AdminRoleName,
                Description = "系统管理员，拥有所有权限",
            };
        }

        public bool IsAdminRole()
        {
            return this.Id.Equals(AdminRoleId);
        }
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Role))
            {
                return false;
            }
            return Object.Equals(this.Id, (obj as Role).Id);
        }
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
