/*
 * Adds settable field values, relative URL and relative directory URL, all as strings, to a list
 * item.
 */
using EvroZa.Model;

namespace EvroZa.Model
{
    public interface IArcListItemEx : IArcListItem, IClientObject
    {
        string FieldValues { get; set; }
        string RelativeUrl { get; set; }
        string RelativeDirUrl { get; set; }
    }
}
