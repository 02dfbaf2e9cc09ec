/*
 * Holds a SharePoint role assignment collection together with lists of IArcRoleAssignment and
 * IArcGroup that callers assign.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System.Collections.Generic;

namespace EvroZa.Network.Model
{
    internal class ArcRoleAssignmentsWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.RoleAssignmentCollection>, IArcRoleAssignments
    {
        public ArcRoleAssignmentsWithClientObject(Microsoft.SharePoint.Client.RoleAssignmentCollection clientObject) : base(clientObject)
        {
        }
        #region property

        public IEnumerable<IArcRoleAssignment> RoleAssignments { get; set; }
        public IEnumerable<IArcGroup> Groups { get; set; }
        #endregion

        /// <summary>
        /// This explicit interface property has its own storage. Reading ClientObject through
        /// IArcRoleAssignments returns whatever was assigned through that interface, not the
        /// collection passed to the constructor.
        /// </summary>
        EvroZa.Model.IClientObject IArcRoleAssignments.ClientObject { get ; set ; }
    }
}
