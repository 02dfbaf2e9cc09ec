using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Util;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// Web service interface for client data
    /// which support to operate all client data for web
    /// </summary>
    public interface IArcWebServiceForClientData
    {
        /// <summary>
        /// Load sub webs
        /// </summary>
        /// <param name="url">Web url</param>
        /// <param name="selectType">Select type of web</param>
        /// <param name="parentWeb">Parent web</param>
        /// <returns>Sub webs</returns>
        IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType);
        /// <summary>
        /// Load lists
        /// </summary>
        /// <param name="url">Web url</param>
        /// <param name="selectType">Select type of web</param>
        /// <param name="parentWeb">Parent web</param>
        /// <returns>Lists</returns>
        IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType);
        /// <summary>
        /// Load web
        /// </summary>
        /// <param name="webUrl">Web url</param>
        /// <param name="selectType">Select type of web</param>
        /// <param name="parentWeb">Parent web</param>
        /// <returns>Web</returns>
        IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType);
        /// <summary>
        /// Load folders
        /// </summary>
        /// <param name="parentWeb">Web</param>
        /// <returns>Folders</returns>
        IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb);
        /// <summary>
        /// Load site
        /// </summary>
        /// <param name="site">Site url</param>
        /// <returns>Site</returns>
        IArcSite LoadSite(UriEx site);
    }
}
