/*
 * Holds one version of a list item: its field values, version number, item id and file Guid, all
 * settable.
 */
using System;

namespace EvroZa.Model
{
    public interface IArcVersionListItem
    {
        string FieldValues { get; set; }
        int VersionId { get; set; }
        int ListItemId { get; set; }
        Guid FileId { get; set; }
    }
}
