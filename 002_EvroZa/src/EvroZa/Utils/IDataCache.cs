using EvroZa.Db;
using EvroZa.Model;
using System;
using System.Collections.Generic;

namespace EvroZa.Utils
{
    /// <summary>
    /// Data cache interface.
    /// </summary>
    internal interface IDataCache : IDisposable
    {
        /// <summary>
        /// SharePoint db access instance for backup.
        /// </summary>
        ISharePointDbAccessForBackup DbAccess { get; set; }
        /// <summary>
        /// Add web to cache.
        /// </summary>
        /// <param name="web">Web.</param>
        void AddArcWeb(IArcWeb web);
        /// <summary>
        /// Add web available content types to cache.
        /// </summary>
        /// <param name="availableContentTypes">Web available content types.</param>
        /// <param name="web">Web.</param>
        void AddWebAvailableContentTypes(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web);
        /// <summary>
        /// Add web content types to cache.
        /// </summary>
        /// <param name="availableContentTypes">Web content types.</param>
        /// <param name="web">Web.</param>
        void AddWebContentTypes(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web);
        /// <summary>
        /// Add web field to cache.
        /// </summary>
        /// <param name="fields">Web fields.</param>
        /// <param name="web">Web.</param>
        void AddWebFields(IEnumerable<IArcField> fields, IArcWeb web);
        /// <summary>
        /// Add web folder to cache.
        /// </summary>
        /// <param name="folders">Web folders.</param>
        /// <param name="web">Web.</param>
        void AddWebFolders(IEnumerable<IArcFolder> folders, IArcWeb web);
        /// <summary>
        /// Add web group to cache.
        /// </summary>
        /// <param name="groups">Web groups.</param>
        /// <param name="web">Web.</param>
        void AddWebGroups(IEnumerable<IArcGroup> groups, IArcWeb web);
        /// <summary>
        /// Add web role assignment to cache.
        /// </summary>
        /// <param name="roleAssignments">Web role assignments.</param>
        /// <param name="web">Web.</param>
        void AddWebRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web);
        /// <summary>
        /// Add web role definition to cache.
        /// </summary>
        /// <param name="roleDefinitions">Web role definitions.</param>
        /// <param name="web">Web.</param>
        void AddWebRoleDefinitions(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web);
        /// <summary>
        /// Add web user to cache.
        /// </summary>
        /// <param name="users">Web users.</param>
        /// <param name="web">Web.</param>
        void AddWebUsers(IEnumerable<IArcUser> users, IArcWeb web);
        /// <summary>
        /// Add list field to cache.
        /// </summary>
        /// <param name="fields">List fields.</param>
        /// <param name="list">List.</param>
        void AddListFields(IEnumerable<IArcField> fields, IArcList list);
        /// <summary>
        /// Add list to cache.
        /// </summary>
        /// <param name="list">List.</param>
        /// <param name="parentWeb">Parent web.</param>
        void AddArcList(IArcList list, IArcWeb parentWeb);
        /// <summary>
        /// Add list content type to cache.
        /// </summary>
        /// <param name="contentTypes">List content types.</param>
        /// <param name="list">List.</param>
        void AddListContentTypes(IEnumerable<IArcContentType> contentTypes, IArcList list);
        /// <summary>
        /// Add list role assignment to cache.
        /// </summary>
        /// <param name="roleAssignments">List role assignments.</param>
        /// <param name="list">List.</param>
        void AddListRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list);
        /// <summary>
        /// Add list view to cache.
        /// </summary>
        /// <param name="views">List views.</param>
        /// <param name="list">List.</param>
        void AddListViews(IEnumerable<IArcView> views, IArcList list);
        /// <summary>
        /// Add web list template to cache.
        /// </summary>
        /// <param name="listTemplates">List templates.</param>
        /// <param name="web">Web.</param>
        void AddWebListTempates(IEnumerable<IArcListTemplate> listTemplates, IArcWeb web);
        /// <summary>
        /// Add web change token to cache.
        /// </summary>
        /// <param name="web">Web.</param>
        void AddWebChangeToken(IArcWeb web);
        /// <summary>
        /// Add list change token to cache.
        /// </summary>
        /// <param name="list">List.</param>
        void AddListChangeToken(IArcList list);
    }
}
