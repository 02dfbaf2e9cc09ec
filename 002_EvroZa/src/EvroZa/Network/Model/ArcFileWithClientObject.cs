/*
 * Adapts a SharePoint file to IArcFile, reading identity, title, list and URL values from the
 * wrapped file on each access. PID is the only stored value, and ToString gives the
 * server-relative URL.
 */
using Microsoft.SharePoint.Client;
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcFileWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.File>, IArcFile
    {
        private readonly Microsoft.SharePoint.Client.File _file;
        public ArcFileWithClientObject(Microsoft.SharePoint.Client.File clientObject) : base(clientObject)
        {
            _file = clientObject;
        }

        #region interface IArcFile
        public Guid UniqueId { get { return _file.UniqueId; } }
        public string Title { get { return _file.Title; } }
        /// <summary>
        /// Reads through ListItemAllFields, so the file's list item must be loaded together with
        /// the file.
        /// </summary>
        public int ListItemId { get { return _file.ListItemAllFields.Id; } }
        public long PID { get; set; }
        public Guid ListId { get { return _file.ListId; } }
        public string ServerRelativeUrl { get { return _file.ServerRelativeUrl; } }
        #endregion
        #region override ToString
        public override string ToString()
        {
            return ServerRelativeUrl;
        }
        #endregion
    }
}
