/*
 * Adapts a SharePoint web to IArcWeb, reading Id, Title and Url from the wrapped web on each
 * access. PID is assigned by callers, and ToString returns Url.
 */
using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Network.Model;
using EvroZa.Network.Utils;
using Microsoft.SharePoint.Client;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcWebWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.Web>, IArcWeb
    {
        private readonly Microsoft.SharePoint.Client.Web _web;
        public ArcWebWithClientObject(Microsoft.SharePoint.Client.Web clientObject) : base(clientObject)
        {
            _web = clientObject;
        }

        #region interface IArcWeb
        public long PID { get; set; }
        public Guid Id => _web.Id;
        /// <summary>
        /// Returns Guid.Empty when the parent web fails IsClientObjectValid, so callers get an
        /// empty id instead of reading Id from an unusable object.
        /// </summary>
        public Guid ParentWebId { get { return _web.ParentWeb.IsClientObjectValid() ? _web.ParentWeb.Id : Guid.Empty; } }
        public string Title => _web.Title;
        public string Url => _web.Url;
        #endregion
        #region Override ToString
        public override string ToString()
        {
            return Url;
        }
        #endregion
    }
}
