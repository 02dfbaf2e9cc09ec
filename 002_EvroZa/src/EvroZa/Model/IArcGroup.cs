/*
 * Describes a group by integer id and title, as both permission and metadata.
 */
using Pellara.Office365.Util;

namespace EvroZa.Model
{
    public interface IArcGroup : IPermission, IMetaData
    {
        int Id { get; }

        string Title { get; }
    }
}
