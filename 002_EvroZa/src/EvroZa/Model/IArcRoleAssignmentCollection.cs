/*
 * Pairs the role assignments found on a list with the groups those assignments include, both as
 * settable sequences.
 */
using System.Collections.Generic;

namespace EvroZa.Model
{
    public interface IArcRoleAssignmentCollection
    {
        /// <summary>
        /// 一个列表包括的角色
        /// </summary>
        IEnumerable<IArcRoleAssignment> RoleAssignments { get; set; }

        /// <summary>
        /// 一个列表上的角色包括所有组
        /// </summary>
        IEnumerable<IArcGroup> Groups { get; set; }
    }
}
