// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: users, groups and roles, served from the site file (see SiteStore).
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Principal : ClientObject
    {
        public string Title { get => G<string>(); set => S(value); }
        public string LoginName { get => G<string>(); set => S(value); }
        public bool IsHiddenInUI { get => G<bool>(); set => S(value); }
        public int Id => G<int>();
        public PrincipalType PrincipalType => G<PrincipalType>(this is Group ? PrincipalType.SharePointGroup : PrincipalType.User);
    }

    public class User : Principal
    {
        public string Email { get => G<string>(); set => S(value); }
        public bool IsSiteAdmin { get => G<bool>(); set => S(value); }
        public bool IsShareByEmailGuestUser { get => G<bool>(); set => S(value); }
    }

    public class Group : Principal
    {
        public string Description { get => G<string>(); set => S(value); }
        public string OwnerTitle { get => G<string>(); set => S(value); }
        public string RequestToJoinLeaveEmailSetting { get => G<string>(); set => S(value); }
        public bool AllowMembersEditMembership { get => G<bool>(); set => S(value); }
        public bool AllowRequestToJoinLeave { get => G<bool>(); set => S(value); }
        public bool AutoAcceptRequestToJoinLeave { get => G<bool>(); set => S(value); }
        public bool CanCurrentUserEditMembership { get => G<bool>(); set => S(value); }
        public bool CanCurrentUserManageGroup { get => G<bool>(); set => S(value); }
        public bool CanCurrentUserViewMembership { get => G<bool>(); set => S(value); }
        public bool OnlyAllowMembersViewMembership { get => G<bool>(); set => S(value); }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
    }

    public class RoleDefinition : ClientObject
    {
        public string Name { get => G<string>(); set => S(value); }
        public string Description { get => G<string>(); set => S(value); }
        public int Order { get => G<int>(); set => S(value); }
        public bool Hidden { get => G<bool>(); set => S(value); }
        public int Id => G<int>();
        public RoleType RoleTypeKind => G<RoleType>();
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
    }

    public class RoleAssignment : ClientObject
    {
        public int PrincipalId => G<int>();
        public Principal Member
        {
            get
            {
                lock (SiteStore.Sync)
                {
                    // Member is rebuilt from the site file on every read, under SiteStore.Sync, as
                    // a Group when the principal sits in a Groups array and as a User otherwise;
                    // in CSOM it holds what the last ExecuteQuery loaded.
                    var node = Sp.UserById(J?.Root as JObject, PrincipalId);
                    return node?.Parent?.Parent is JProperty p && p.Name == "Groups" ? (Principal)Make<Group>(Ctx, node) : Make<User>(Ctx, node);
                }
            }
        }
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
    }
}
