/*
 * Stores one user per row in ArcUser, with e-mail, login name, title, principal type, and the
 * admin, hidden and guest flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcUser")]
    public class ArcUser
    {
        public string Email
        {
            get; set;
        }
        /// <summary>
        /// Id comes from the application, not the database, so the value given at insert is kept
        /// and a repeated Id fails on the key.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id
        {
            get; set;
        }
        public bool IsHiddenInUI
        {
            get; set;
        }
        public bool IsShareByEmailGuestUser
        {
            get; set;
        }
        public bool IsSiteAdmin
        {
            get; set;
        }
        public string LoginName
        {
            get; set;
        }
        public string Title
        {
            get; set;
        }
        public int PrincipalType
        {
            get; set;
        }
    }
}
