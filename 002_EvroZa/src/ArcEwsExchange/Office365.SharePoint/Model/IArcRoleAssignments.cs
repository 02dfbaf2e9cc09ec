using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using Pellara.Office365.WorkItems;

namespace EvroZa.Model
{
    public interface IArcRoleAssignments : IPermission, IMetaData
    {
        IClientObject ClientObject { get; set; }
    }
}
