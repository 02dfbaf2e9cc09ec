/*
 * Holds one group per row in the ArcGroup table, with its membership rules, visibility flags and
 * display data. The Id key is supplied by the application, not by the database, so each row keeps
 * the identifier it is given.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcGroup")]
    public class ArcGroup
    {
        public bool AllowMembersEditMembership
        {
            get; set;
        }
        public bool AllowRequestToJoinLeave
        {
            get; set;
        }
        public bool AutoAcceptRequestToJoinLeave
        {
            get; set;
        }
        public bool CanCurrentUserEditMembership
        {
            get; set;
        }
        public bool CanCurrentUserManageGroup
        {
            get; set;
        }
        public bool CanCurrentUserViewMembership
        {
            get; set;
        }
        public string Description
        {
            get; set;
        }
        /// <summary>
        /// DatabaseGeneratedOption.None turns off EF's identity default for an int key, so
        /// inserting two rows with the same Id fails on the primary key.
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
        public string LoginName
        {
            get; set;
        }
        public bool OnlyAllowMembersViewMembership
        {
            get; set;
        }
        public string OwnerTitle
        {
            get; set;
        }
        public string RequestToJoinLeaveEmailSetting
        {
            get; set;
        }
        public string Title
        {
            get; set;
        }
        /// <summary>
        /// Stored as a plain int; ArcUser and RoleAssignmentMember carry a column of the same name
        /// and type.
        /// </summary>
        public int PrincipalType
        {
            get; set;
        }
    }
}
