/*
 * Describes a folder by name, unique Guid and list item id, plus a settable PID.
 */
using System;

namespace EvroZa.Model
{
    public interface IArcFolder
    {
        string Name { get; }

        Guid UniqueId { get; }
        int ListItemId {get;}

        long PID {get; set; }
    }
}
