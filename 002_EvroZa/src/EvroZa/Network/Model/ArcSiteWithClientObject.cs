/*
 * Adapts a SharePoint site to IArcSite, exposing its Id and the string form of its current change
 * token. Both are read from the wrapped site, which must have them loaded.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcSiteWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.Site>, IArcSite
    {
        private readonly Microsoft.SharePoint.Client.Site _site;
        public ArcSiteWithClientObject(Microsoft.SharePoint.Client.Site clientObject) : base(clientObject)
        {
            _site = clientObject;
        }


        #region interface IArcSite
        public Guid Id => _site.Id;
        public string ChangeToken => _site.CurrentChangeToken.StringValue;
        #endregion
    }
}
