using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Util;

namespace EvroZa.Service
{
    /// <summary>
    /// Web service interface
    /// </summary>
    public interface IArcWebService
    {
        /// <summary>
        /// Web service interface which support to operate all client data for web
        /// </summary>
        IArcWebServiceForClientData ServiceForClientData { get; }
        /// <summary>
        /// Do for web
        /// used by bcp backup service is extraction service
        /// </summary>
        /// <param name="currentWeb">Web</param>
        /// <param name="isRootWeb">True means web is root web, otherwise means it's a sub web</param>
        /// <param name="selectType">Select type of web</param>
        void DoForWeb(IArcWeb currentWeb, bool isRootWeb, SelectType selectType);
        /// <summary>
        /// Do for site
        /// used by bcp backup service is extraction service
        /// </summary>
        /// <param name="site">Site url</param>
        void DoForSite(UriEx site);
    }
}
