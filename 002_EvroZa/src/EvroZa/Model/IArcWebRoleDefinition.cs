/*
 * Adds the owning web's Guid to a role definition.
 */
using Pellara.Office365.Util;
using EvroZa.DbModel;
using System;

namespace EvroZa.Model
{
    public interface IArcWebRoleDefinition : IArcRoleDefinition
    {
        Guid WebId { get; }
    }
}
