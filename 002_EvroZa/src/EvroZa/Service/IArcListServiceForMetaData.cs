using EvroZa.Model;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// List service interface for meta data
    /// which support to operate all meta data for list
    /// </summary>
    public interface IArcListServiceForMetaData
    {
        /// <summary>
        /// Load field collection
        /// </summary>
        /// <param name="list"> List </param>
        /// <returns>Field collection</returns>
        IEnumerable<IArcField> LoadListFields(IArcList list);
        /// <summary>
        /// Load view collection
        /// </summary>
        /// <param name="list">List</param>
        /// <returns>View collection</returns>
        IEnumerable<IArcView> LoadListViews(IArcList list);
        /// <summary>
        /// Load content type collection
        /// </summary>
        /// <param name="list">List</param>
        /// <returns>Content type collection</returns>
        IEnumerable<IArcContentType> LoadContentType(IArcList list);
        /// <summary>
        /// Load role assignment collection
        /// </summary>
        /// <param name="list">List</param>
        /// <returns>Role assignment collection</returns>
        IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcList list);
    }
}
