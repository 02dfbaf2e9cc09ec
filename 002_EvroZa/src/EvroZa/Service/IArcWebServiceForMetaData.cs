using EvroZa.Model;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;

namespace EvroZa.Service
{
    /// <summary>
    /// Web service interface for meta data
    /// which support to operate all meta data for web
    /// </summary>
    public interface IArcWebServiceForMetaData
    {
        /// <summary>
        /// Load field collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Field collection</returns>
        IEnumerable<IArcField> LoadWebFields(IArcWeb web);
        /// <summary>
        /// Load folder collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Folder collection</returns>
        IEnumerable<IArcFolder> LoadWebFolders(IArcWeb web);
        /// <summary>
        /// Load available content type collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Available Content type collection</returns>
        IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb web);
        /// <summary>
        /// Load content type collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Content type collection</returns>
        IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb web);
        /// <summary>
        /// Load user collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>User collection</returns>
        IEnumerable<IArcUser> LoadWebUsers(IArcWeb web);
        /// <summary>
        /// Load group collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Group collection</returns>
        IEnumerable<IArcGroup> LoadWebGroups(IArcWeb web);
        /// <summary>
        /// Load role definition collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Role definition collection</returns>
        IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb web);
        /// <summary>
        /// Load role assignment collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>Role assignment collection</returns>
        IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb web);
        /// <summary>
        /// Load web listtempate collection
        /// </summary>
        /// <param name="web">Web</param>
        /// <returns>List template collection</returns>
        IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb web);
    }
}
