/*
 * Thrown when downloading one file version fails. It wraps the cause and carries the file,
 * version, list item, list and web ids so a caller can act on the failed item.
 */
using Pellara.Office365.Exchange.Ex;
using System;

namespace EvroZa.Ex
{
    public class SharePointDownloadFileVersionException : Exception
    {
        /// <summary>
        /// fileTitle appears only in the message text; no property keeps it.
        /// </summary>
        public SharePointDownloadFileVersionException(Guid fileId, string fileTitle, int versionId, int listItemId, Guid parentListId, Guid parentWebId, Exception innerException)
            : base(string.Format("download version [{0}] file [{1}][{2}] in web [{3}] list [{4}] listItem[{5}] failed.", versionId, fileTitle, fileId, parentWebId, parentListId, listItemId), innerException)
        {
            this.FileId = fileId;
            this.WebId = parentWebId;
            this.ListId = parentListId;
            this.ListItemId = listItemId;
            this.VersionId = versionId;
        }

        public Guid WebId { get; private set; }

        public Guid ListId { get; private set; }

        public int ListItemId { get; private set; }

        public Guid FileId { get; private set; }

        public int VersionId { get; private set; }
    }
}
