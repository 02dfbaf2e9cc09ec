/*
 * Describes a field by Guid, title and internal name, plus a settable PID.
 */
using Pellara.Office365.Util;
using System;

namespace EvroZa.Model
{
    public interface IArcField : IMetaData
    {
        Guid Id { get; }
        string Title { get; }

        string InternalName { get; }

        long PID { get; set; }
    }
}
