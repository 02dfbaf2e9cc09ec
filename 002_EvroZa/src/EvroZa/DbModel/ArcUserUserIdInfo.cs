/*
 * Stores the NameId and NameIdIssuer values for a user, one row per UserId. UserId is supplied by
 * the application rather than generated.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcUserUserIdInfo")]
    public class ArcUserUserIdInfo
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int UserId
        {
            get; set;
        }
        public string NameId
        {
            get; set;
        }
        public string NameIdIssuer
        {
            get; set;
        }
    }
}
