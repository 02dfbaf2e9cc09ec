using EvroZa.Model;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// Web service interface for backup
    /// which support to for client data and metadata operate
    /// </summary>
    public interface IArcWebServiceForBackup
    {
        /// <summary>
        /// Web service interface which support to operate all client data for backup
        /// </summary>
        IArcWebServiceForClientData ServiceForClientData { get; }
        /// <summary>
        /// Web service interface which support to operate all meta data for backup
        /// </summary>
        IArcWebServiceForMetaData ServiceForMetaData { get; }
        /// <summary>
        /// Save field collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="fields">Field collection</param>
        /// <param name="web">Web</param>
        void SaveFieldToCache(IEnumerable<IArcField> fields, IArcWeb web);
        /// <summary>
        /// Save folder collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="folders">Folder collection</param>
        /// <param name="web">Web</param>
        void SaveFolderToCache(IEnumerable<IArcFolder> folders, IArcWeb web);
        /// <summary>
        /// Save available content type collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="availableContentTypes">Available content type collection</param>
        /// <param name="web">Web</param>
        void SaveAvailableContentTypesToCache(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web);
        /// <summary>
        /// Save content type collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="contentTypes">Content type collection</param>
        /// <param name="web">Web</param>
        void SaveContentTypesToCache(IEnumerable<IArcContentType> contentTypes, IArcWeb web);
        /// <summary>
        /// Save user collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="users">User collection</param>
        /// <param name="web">Web</param>
        void SaveUsersToCache(IEnumerable<IArcUser> users, IArcWeb web);
        /// <summary>
        /// Save group collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="groups">Group collection</param>
        /// <param name="web">Web</param>
        void SaveGroupsToCache(IEnumerable<IArcGroup> groups, IArcWeb web);
        /// <summary>
        /// Save role definition collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="roleDefinitions">Role definition collection</param>
        /// <param name="web">Web</param>
        void SaveRoleDefinitionsToCache(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web);
        /// <summary>
        /// Save role assignment collection related to specific web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="roleAssignments">Role assignment collection</param>
        /// <param name="web">Web</param>
        void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web);
        /// <summary>
        /// Save web to meta data
        /// used by bcp backup service
        /// </summary>
        /// <param name="web">Web</param>
        void SaveWebToCache(IArcWeb web);
    }
}
