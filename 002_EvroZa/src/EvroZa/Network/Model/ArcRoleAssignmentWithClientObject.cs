/*
 * Adapts a SharePoint role assignment to IArcRoleAssignment. The principal id, type, login name
 * and title come from the assignment's Member on each read, and callers fill in RoleDefinitions.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace EvroZa.Network.Model
{
    internal class ArcRoleAssignmentWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.RoleAssignment>, IArcRoleAssignment
    {
        public readonly Microsoft.SharePoint.Client.RoleAssignment _roleAssignment;
        public ArcRoleAssignmentWithClientObject(Microsoft.SharePoint.Client.RoleAssignment clientObject) : base(clientObject)
        {
            _roleAssignment = clientObject;
        }

        #region property
        public IEnumerable<IArcRoleDefinition> RoleDefinitions { get; set; }
        #endregion
        #region interface IRoleAssignment
        /// <summary>
        /// The setters are empty, so values written through the interface are dropped and reads
        /// always return the wrapped assignment's data. PrincipleType is the integer value of
        /// Member.PrincipalType.
        /// </summary>
        public int PrincipalId { get=>_roleAssignment.PrincipalId; set { } }
        public int PrincipleType { get=>(int)_roleAssignment.Member.PrincipalType; set { } }
        public string LoginName { get => _roleAssignment.Member.LoginName; set { } }
        public string Title { get => _roleAssignment.Member.Title; set { } }
        #endregion

        #region Override ToString
        public override string ToString()
        {
            return Title;
        }
        #endregion
    }
}
