namespace EvroZa.Network
{
    using Pellara.Office365.SharePoint.Util;
    using EvroZa.Model.ModelFactory;
    using EvroZa.Network.Model;
    using EvroZa.Service;
    using EvroZa.Util;
    using Microsoft.SharePoint.Client;
    using System.Linq.Expressions;

    class ArcListServiceForRestore
    {
        public ArcListServiceForRestore()
        {

        }
    }
}
