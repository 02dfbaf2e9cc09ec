/*
 * Links a permission metadata entry to the client object it belongs to.
 */
using EvroZa.Model;
using Pellara.Office365.Util;

namespace EvroZa.Model
{
    public interface IArcRoleAssignments : IPermission, IMetaData
    {
        IClientObject ClientObject { get; set; }
    }
}
