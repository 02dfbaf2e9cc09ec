/*
 * Adapts a SharePoint group to IArcGroup, exposing its numeric Id and Title straight from the
 * wrapped group; ToString returns the Title.
 */
using EvroZa.Model;
using EvroZa.Network.Model;

namespace EvroZa.Network.Model
{
    internal class ArcGroupWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.Group>, IArcGroup
    {
        private Microsoft.SharePoint.Client.Group _group;
        public ArcGroupWithClientObject(Microsoft.SharePoint.Client.Group clientObject) : base(clientObject)
        {
            _group = clientObject;
        }
        #region property
        public int Id { get { return _group.Id; } }
        public string Title { get { return _group.Title; } }
        #endregion
        #region override ToString
        public override string ToString()
        {
            return Title;
        }

        #endregion

    }
}
