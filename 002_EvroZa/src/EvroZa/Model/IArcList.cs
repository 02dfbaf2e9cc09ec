/*
 * Describes a list by Guid, parent web Guid, title, template number and hidden flag, with a
 * settable PID.
 */
using EvroZa.Model;
using System;

namespace EvroZa.Model
{
    public interface IArcList : IClientObject
    {
        Guid Id { get; }

        Guid ParentWebId { get; }
        string Title { get; }
        int BaseTemplate {get;}

        long PID { get; set; }

        bool Hidden { get; }
    }
}
