/*
 * Adapts a SharePoint folder to IArcFolder in the same shape as the file wrapper: name, ids and
 * URL are read live, PID is set by callers, and ToString gives the server-relative URL.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcFolderWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.Folder>, IArcFolder
    {
        private Microsoft.SharePoint.Client.Folder _folder;
        public ArcFolderWithClientObject(Microsoft.SharePoint.Client.Folder clientObject) : base(clientObject)
        {
            _folder = clientObject;
        }
        #region proeprty

        public string Name { get { return _folder.Name; } }
        public long PID { get; set; }
        public Guid UniqueId { get { return _folder.UniqueId; } }
        /// <summary>
        /// Needs ListItemAllFields loaded on the folder before it is read.
        /// </summary>
        public int ListItemId { get { return _folder.ListItemAllFields.Id; } }
        public string ServerRelativeUrl { get { return _folder.ServerRelativeUrl; } }
        #endregion
        #region override ToString
        public override string ToString()
        {
            return ServerRelativeUrl;
        }
        #endregion
    }
}
