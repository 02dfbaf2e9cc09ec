/*
 * Describes a file by unique Guid and title, and by the list and item that hold it.
 */
using System;

namespace EvroZa.Model
{
    public interface IArcFile
    {
        Guid UniqueId { get; }

        string Title { get; }
        int ListItemId { get; }
        Guid ListId { get; }
    }
}
