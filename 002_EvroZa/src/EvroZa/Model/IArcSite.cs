/*
 * Describes a site by its Guid and its change token string.
 */
using EvroZa.Model;
using System;

namespace EvroZa.Model
{
    public interface IArcSite : IClientObject
    {
        Guid Id { get; }

        string ChangeToken { get; }
    }
}
