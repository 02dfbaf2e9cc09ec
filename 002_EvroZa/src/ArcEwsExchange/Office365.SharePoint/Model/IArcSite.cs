using Pellara.Office365.SharePoint.Model;
using System;

namespace EvroZa.Model
{
    public interface IArcSite : IClientObject
    {
        Guid Id { get; }

        string ChangeToken { get; }
    }
}
