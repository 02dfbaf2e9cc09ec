/*
 * Describes a role definition by integer id, name, order and role-type number.
 */
using Pellara.Office365.Util;

namespace EvroZa.Model
{
    public interface IArcRoleDefinition : IPermission, IMetaData
    {
        int Id { get; }

        string Name { get; }

        int Order { get; }

        int RoleTypeKind { get; }
    }
}
