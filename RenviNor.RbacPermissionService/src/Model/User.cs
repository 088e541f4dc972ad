/*
 * Defines a user account entity with login and display names, a group, an optional role id and two
 * permission collections. The password is stored only in its encrypted form in SecurityPassword,
 * and the unmapped Password property converts through EncryptoUtility on each get and set.
 * Equality and hashing follow Name, while admin status follows Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using RenviNor.RbacPermissionService.Security;

namespace RenviNor.RbacPermissionService.Model
{
    public class User
    {

        public User()
        {
            // Collections and Id are filled at construction, so a new user can take permissions
            // right away.
            IncludePermissions = new List<Permission>();
            ExcludePermissions = new List<Permission>();
            Id = Guid.NewGuid();
        }
        /// <summary>
        /// 默认系统管理员账户
        /// </summary>
        public const string DefaultSystemManager = "admin";

        /// <summary>
        /// IsAdminUser compares Id against this fixed value, so the account named admin counts as
        /// administrator only if it carries exactly this Id.
        /// </summary>
        public static readonly Guid DefaultSystemManagerGuid = new Guid("32FC0C6F-AEC2-4854-BFEE-912EB2D8CAF9");

        [Key]
        public Guid Id { get; set; }
        [Display(Name = "登录名")]
        public string Name { get; set; }

        [Display(Name = "姓名")]
        public string DisplayName { get; set; }

        public string SecurityPassword { get; set; }
        [Display(Name = "登录密码")]
        [NotMapped]
        public string Password
        {
            get
            {
                return EncryptoUtility.DecryptText(SecurityPassword);
            }
            set
            {
                SecurityPassword = EncryptoUtility.EncryptText(value);
            }
        }

        [Display(Name = "班组")]
        public string Group { get; set; }

        public Guid? RoleId { get; set; }

        public bool IsAdminUser()
        {
            return Guid.Equals(DefaultSystemManagerGuid,Id);
        }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is User))
            {
                return false;
            }
            // Id is ignored here, so two users with the same Name are equal, and so are two with
            // null Names.
            return String.Equals(Name, (obj as User).Name);
        }

        public override int GetHashCode()
        {
            // Null and empty Names both hash to 0.
            if (String.IsNullOrEmpty(Name))
                return 0;
            return Name.GetHashCode();
        }
        public virtual ICollection<Permission> IncludePermissions { get; set; }    
        public virtual ICollection<Permission> ExcludePermissions { get; set; }
    }
}
