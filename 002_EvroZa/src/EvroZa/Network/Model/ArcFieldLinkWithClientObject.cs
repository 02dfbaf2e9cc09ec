/*
 * Wraps a SharePoint field link as an IArcFieldLink, adding no members beyond what
 * ClientObjectBase stores.
 */
using EvroZa.Model;
using EvroZa.Network.Model;

namespace EvroZa.Network.Model
{
    internal class ArcFieldLinkWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.FieldLink>, IArcFieldLink
    {
        public ArcFieldLinkWithClientObject(Microsoft.SharePoint.Client.FieldLink clientObject) : base(clientObject)
        {
        }
    }
}
