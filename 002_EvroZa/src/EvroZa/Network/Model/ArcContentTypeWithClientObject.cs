/*
 * Wraps a SharePoint content type as an IArcContentType. ContentTypeId and Name read the wrapped
 * object on each access, so both must be loaded before use. PID and FieldLinks are plain values
 * that callers assign.
 */
using EvroZa.Model;
using EvroZa.Network.Model;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace EvroZa.Network.Model
{
    internal class ArcContentTypeWithClientObject : ClientObjectBase<Microsoft.SharePoint.Client.ContentType>, IArcContentType
    {
        private readonly Microsoft.SharePoint.Client.ContentType _contentType;
        public ArcContentTypeWithClientObject(Microsoft.SharePoint.Client.ContentType clientObject) : base(clientObject)
        {
            _contentType = clientObject;
        }
        #region property
        /// <summary>
        /// StringValue is the text form of the content type's id.
        /// </summary>
        public string ContentTypeId => _contentType.Id.StringValue;
        public string Name { get { return _contentType.Name; } }
        #endregion
        #region interface IArcContentType
        /// <summary>
        /// the primary key in database. the field will be set when save itself info into database
        /// </summary>
        public long PID { get; set; }

        #endregion
        #region interface IContentType

        /// <summary>
        /// Not filled from the content type; it stays null until a caller assigns the links.
        /// </summary>
        public IEnumerable<IArcFieldLink> FieldLinks { get; set; }
        #endregion
        #region override ToString
        public override string ToString()
        {
            return Name;
        }
        #endregion
    }
}
