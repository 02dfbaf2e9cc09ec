/*
 * Describes a web by its Guid, parent web Guid, title and URL, with a settable PID.
 */
using EvroZa.Model;
using Pellara.Office365.Util;
using System;

namespace EvroZa.Model
{
    public interface IArcWeb : IClientObject
    {
        Guid Id { get; }
        Guid ParentWebId { get; }

        string Title { get; }
        string Url { get; }

        long PID { get; set; }
    }
}
