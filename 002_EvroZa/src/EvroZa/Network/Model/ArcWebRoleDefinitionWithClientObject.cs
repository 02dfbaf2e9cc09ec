/*
 * Pairs a SharePoint role definition with the IArcWeb it belongs to. The role id, name, order and
 * kind come from the definition through the base ClientObject. WebId and WebPId are read from the
 * web on each access, so a PID assigned to the web later still shows here.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    public class ArcWebRoleDefinitionWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.RoleDefinition>, IArcWebRoleDefinition
    {
        private readonly IArcWeb _web;
        public ArcWebRoleDefinitionWithClientObject(IArcWeb web, Microsoft.SharePoint.Client.RoleDefinition roleDefinitionInWeb) : base(roleDefinitionInWeb)
        {
            _web = web;
        }

        #region property

        private Microsoft.SharePoint.Client.RoleDefinition RoleDefinition => ClientObject;
        #endregion
        #region interface IRoleDefinition
        public Guid WebId => _web.Id;
        public long WebPId => _web.PID;
        public int Id => RoleDefinition.Id;
        public string Name => RoleDefinition.Name;
        public int Order => RoleDefinition.Order;
        public int RoleTypeKind => (int)RoleDefinition.RoleTypeKind;
        #endregion 
    }
}
