/*
 * Wraps a SharePoint ClientContext in a disposable object.
 */
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;

namespace EvroZa.Network
{
    public interface ISharePointContext : IDisposable
    {
        ClientContext Context { get; }
    }
}
