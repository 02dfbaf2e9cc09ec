/*
 * Records group owners. PrincipalType is part of the key, so the same GroupId and GroupOwnerId
 * pair may appear once for each principal type.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Permission
{
    [Table("ArcGroupOwner")]
    public class ArcGroupOwner
    {
        [Key]
        [Column(Order = 0)]
        public int GroupId
        {
            get; set;
        }
        [Key]
        [Column(Order = 1)]
        public int GroupOwnerId
        {
            get; set;
        }

        [Key]
        [Column(Order = 2)]
        public int PrincipalType
        {
            get; set;
        }
    }
}
