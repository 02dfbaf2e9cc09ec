/*
 * Describes a list item by integer id and parent list Guid, with its title, flags for attachments
 * and a file, and a file-system type number.
 */
using EvroZa.Model;
using System;

namespace EvroZa.Model
{
    public interface IArcListItem : IClientObject
    {
        int Id { get; }
        Guid ParentListId { get; }
        string Client_Title { get; }
        bool HasAttachments { get; }
        bool HasFile { get; }
        int FileSystemType { get; }
    }
}
