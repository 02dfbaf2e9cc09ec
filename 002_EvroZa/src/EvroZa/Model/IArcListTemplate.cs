/*
 * Describes a list template by Guid and name.
 */
using System;

namespace EvroZa.Model
{
    public interface IArcListTemplate
    {
        Guid Id { get; }
        string Name { get; }
    }
}
