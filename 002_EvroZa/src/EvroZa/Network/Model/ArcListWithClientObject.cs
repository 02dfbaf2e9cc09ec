/*
 * Adapts a SharePoint list to IArcList, reading ids, title, template, hidden flag and parent web
 * URL from the wrapped list on each access. PID is set by callers, and ToString shows
 * ArcDisplayUrl.
 */
using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcListWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.List>, IArcList
    {
        private Microsoft.SharePoint.Client.List _list;
        public ArcListWithClientObject(Microsoft.SharePoint.Client.List clientObject) : base(clientObject)
        {
            _list = clientObject;
        }

        #region property

        public long PID { get; set; }
        public Guid Id { get { return _list.Id; } }
        /// <summary>
        /// Reads through ParentWeb, which must be loaded along with the list.
        /// </summary>
        public Guid ParentWebId { get { return _list.ParentWeb.Id; } }
        public string Title { get { return _list.Title; } }
        public int BaseTemplate { get { return _list.BaseTemplate; } }
        public string ParentWebUrl { get { return _list.ParentWebUrl; } }
        /// <summary>
        /// Joins the parent web URL to the list Title through UriEx.Combine, so this display value
        /// is built from the title rather than from the list's own URL path.
        /// </summary>
        public string ArcDisplayUrl
        {
            get
            {
                return UriEx.Combine(_list.ParentWebUrl, Title);
            }
        }
        public bool Hidden => _list.Hidden;

        #endregion
        #region override ToString
        public override string ToString()
        {
            return ArcDisplayUrl;
        }
        #endregion
    }
}
