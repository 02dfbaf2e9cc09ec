/*
 * Adapts a SharePoint list view to IArcView. Id and Title come from the wrapped view, PID is
 * assigned by callers and starts at 0, and ToString returns Title.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcViewWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.View>, IArcView
    {
        private readonly Microsoft.SharePoint.Client.View _view;
        public ArcViewWithClientObject(Microsoft.SharePoint.Client.View clientObject) : base(clientObject)
        {
            _view = clientObject;
        }


        #region interface IArcView
        public Guid Id { get { return _view.Id; } }
        public long PID { get; set; }
        public string Title { get { return _view.Title; } }
        #endregion
        #region Override ToString
        public override string ToString()
        {
            return Title;
        }
        #endregion
    }
}
