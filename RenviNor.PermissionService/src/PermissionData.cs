/*
 * Describes one permission declared by a bundle; its identity is the pair of Id and owning bundle,
 * and name and description play no part in it.
 */
using RenviNor.OSGi;
using RenviNor.OSGi.Utility;

namespace RenviNor.PermissionService
{
    public class PermissionData
    {
        /// <summary>
        /// 权限Id
        /// </summary>
        public string Id { get; internal set; }
        /// <summary>
        /// 权限名
        /// </summary>
        public string Name { get; internal set; }
        /// <summary>
        /// 权限描述
        /// </summary>
        public string Description { get; internal set; }
        /// <summary>
        /// 权限所属模块
        /// </summary>
        public IBundle Owner { get; internal set; }

        /// <summary>
        /// Asserts that this object's Id and Owner are set, then treats two permissions as equal
        /// when both Id and Owner match. The duplicate-group check relies on this through
        /// List.Contains.
        /// </summary>
        public override bool Equals(object obj)
        {
            AssertUtility.NotNull(Id,"Id");
            AssertUtility.NotNull(Owner,"Owner");
            if (obj == null || !(obj is PermissionData))
            {
                return false;
            }

            var compare = obj as PermissionData;

            return object.Equals(Id, compare.Id) && object.Equals(Owner, compare.Owner);
        }

        public override int GetHashCode()
        {
            AssertUtility.NotNull(Id, "Id");
            AssertUtility.NotNull(Owner, "Owner");
            // XOR of the Id and Owner hashes, consistent with Equals because it uses the same two
            // fields.
            return Id.GetHashCode() ^ Owner.GetHashCode();
        }
    }
}
