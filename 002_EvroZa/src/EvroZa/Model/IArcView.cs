/*
 * Describes a view by Guid and title, with a settable PID.
 */
using System;

namespace EvroZa.Model
{
    public interface IArcView : IMetaData
    {
        Guid Id { get; }

        string Title { get; }

        long PID { get; set; }
    }
}
