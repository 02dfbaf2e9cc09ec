/*
 * Describes a content type by its id string and name, with a settable PID and a settable set of
 * field links.
 */
using Pellara.Office365.Util;
using System.Collections.Generic;

namespace EvroZa.Model
{
    public interface IArcContentType : IMetaData
    {
        string ContentTypeId { get; }

        string Name { get; }

        long PID { get; set; }

        IEnumerable<IArcFieldLink> FieldLinks { get; set; }
    }
}
