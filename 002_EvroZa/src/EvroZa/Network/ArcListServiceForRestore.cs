/*
 * Declares an internal list service class whose only member is an empty parameterless constructor.
 */
namespace EvroZa.Network
{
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
