using Pellara.Office365.Util;
using Pellara.Office365.WorkItems;

namespace EvroZa.Model
{
    public interface IArcGroup : IPermission, IMetaData
    {
        int Id { get; }

        string Title { get; }
    }
}
