/*
 * Adapts a SharePoint field to IArcField. Id, Title and InternalName read the wrapped field on
 * each access, and ToString returns Title.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using System;

namespace EvroZa.Network.Model
{
    internal class ArcFieldWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.Field>, IArcField
    {
        private readonly Microsoft.SharePoint.Client.Field _field;
        public ArcFieldWithClientObject(Microsoft.SharePoint.Client.Field clientObject) : base(clientObject)
        {
            _field = clientObject;
        }

        #region property
        public Guid Id { get { return _field.Id; } }
        public string Title { get { return _field.Title; } }
        public string InternalName { get { return _field.InternalName; } }

        /// <summary>
        /// Not read from the field; it stays 0 until a caller assigns it.
        /// </summary>
        public long PID { get; set; }
        #endregion
        #region override ToString
        public override string ToString()
        {
            return Title;
        }
        #endregion
    }
}
