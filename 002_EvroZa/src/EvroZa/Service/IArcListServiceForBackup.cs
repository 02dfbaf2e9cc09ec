using EvroZa.Model;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// List service interface for backup
    /// which support to for client data and metadata access 
    /// </summary>
    public interface IArcListServiceForBackup
    {
        /// <summary>
        /// List service interface which support to do for client data access action.
        /// </summary>
        IArcListServiceForClientData ListServiceForClientData { get; set; }
        /// <summary>
        /// List service interface which support to do for meta data access action.
        /// </summary>
        IArcListServiceForMetaData ListServiceForMetaData { get; set; }
        /// <summary>
        /// Save filed collection related to specific list to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="fields">Filed collection</param>
        /// <param name="list">List</param>
        void SaveFieldToCache(IEnumerable<IArcField> fields, IArcList list);
        /// <summary>
        /// Save view collection related to specific list to meta data
        /// used by bcp incremental backup service
        /// </summary>
        /// <param name="views">View collection</param>
        /// <param name="list">List</param>
        void SaveViewToCache(IEnumerable<IArcView> views, IArcList list);
        /// <summary>
        /// Save content type collection related to specific list to meta data
        /// used by bcp incremental backup service
        /// </summary>
        /// <param name="contentTypes">content type collection</param>
        /// <param name="list">List</param>
        void SaveContentTypeToCache(IEnumerable<IArcContentType> contentTypes, IArcList list);
        /// <summary>
        /// Save list to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="list">List</param>
        /// <param name="parentWeb">Parent web</param>
        void SaveList(IArcList list, IArcWeb parentWeb);

        /// <summary>
        /// Save the role assignment collection related to a specific list to meta data, as the
        /// web-level overload does for a web. The collection has the same type that
        /// ListServiceForMetaData.LoadRoleAssignments returns for a list, so that result can be
        /// passed here together with the same list.
        /// </summary>
        void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list);
    }
}
