/*
 * Declares a disposable object that also carries a settable success flag.
 */
using System;

namespace EvroZa.Db
{
    public interface IDisposalUtil : IDisposable
    {
        bool IsSuccess { get; set; }
    }
}
