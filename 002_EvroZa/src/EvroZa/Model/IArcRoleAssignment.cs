/*
 * Describes one role assignment: the role definitions it grants, plus the principal's id,
 * PrincipleType number, login name and title, all settable.
 */
using Pellara.Office365.Util;
using System.Collections.Generic;

namespace EvroZa.Model
{
    public interface IArcRoleAssignment : IPermission, IMetaData
    {
        IEnumerable<IArcRoleDefinition> RoleDefinitions { get; set; }

        int PrincipalId { get; set; }

        int PrincipleType { get; set; }

        string LoginName { get; set; }

        string Title { get; set; }
    }
}
