/*
 * Adapts a SharePoint user to IArcUser with Id and Title read from the wrapped user on each
 * access; ToString returns the Title.
 */
using EvroZa.Model;
using EvroZa.Network.Model;

namespace EvroZa.Network.Model
{
    internal class ArcUserWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.User>, IArcUser
    {
        private readonly Microsoft.SharePoint.Client.User _user;
        public ArcUserWithClientObject(Microsoft.SharePoint.Client.User clientObject) : base(clientObject)
        {
            _user = clientObject;
        }

        #region property
        public int Id => _user.Id;
        public string Title => _user.Title;
        #endregion
        #region override ToString
        public override string ToString()
        {
            return Title;
        }
        #endregion
    }
}
