/*
 * Permission is an entity keyed by the pair Id and BundleSymbolicName, with Id first in the
 * composite key; two instances are equal only when both strings match, and the hash XORs the two
 * parts so equal instances hash alike.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RenviNor.RbacPermissionService.Model
{
    public class Permission
    {
        [Key]
        [Column(Order = 0)]
        public string Id { get; set; }

        [Column(Order = 1)]
        [Key]
        public string BundleSymbolicName { get; set; }

        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is Permission))
            {
                return false;
            }
            var p = obj as Permission;
            return object.Equals(Id,p.Id) && object.Equals(BundleSymbolicName, p.BundleSymbolicName);
        }
        public override int GetHashCode()
        {
            // A null or empty part adds 0, so either one maps to the same hash.
            var idHash = String.IsNullOrEmpty(Id) ? 0 : Id.GetHashCode();
            var bundleSymbolicNameHash = String.IsNullOrEmpty(BundleSymbolicName) ? 0 : BundleSymbolicName.GetHashCode();
            return idHash ^ bundleSymbolicNameHash;
        }

    }
}
