using EvroZa.Model;
using Pellara.Office365.SharePoint.Model;
using EvroZa.Network.Model;
using EvroZa.SharePoint.Model;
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

        Pellara.Office365.SharePoint.Model.IClientObject IArcRoleAssignments.ClientObject { get ; set ; }
    }
}
