/*
 * Carries out the per-site and per-web work of a backup: it loads a web's metadata and folders
 * from SharePoint and writes each piece into the shared data cache. Two network services are built
 * for the same root URL. One serves client data (the site and folders), and the other serves
 * metadata (fields, content types, users, groups, role definitions and role assignments).
 * DoForSite records the site's change token in the cache's database. DoForWeb runs a fixed
 * load-then-save sequence for one web. The public Load and Save methods are thin pass-throughs
 * that can also be called on their own.
 */
using Pellara.Office365.Util;
using EvroZa.Model;
using EvroZa.Network;
using EvroZa.Service;
using EvroZa.Utils;
using EvroZa.Util;
using System.Collections.Generic;

namespace EvroZa
{
    internal class DefaultArcWebServiceForBackup : IArcWebService, IArcWebServiceForBackup
    {
        /// <summary>
        /// The URL the two services were built for, stored exactly as it was passed in.
        /// </summary>
        public readonly UriEx RootUri;
        public DefaultArcWebServiceForBackup(UriEx rootUrl)
        {
            ServiceForClientData = NetworkServiceFactory.NewArcWebServiceForBackupClientdata(rootUrl);
            ServiceForMetaData = NetworkServiceFactory.NewArcWebServiceForBackupMetadata(rootUrl);
            // Starts with the process-wide cache instance; the public setter lets a caller replace
            // it, and each Save method writes to whatever cache is held at call time.
            DataCache = Utils.DataCache.Instance;
            RootUri = rootUrl;
        }

        public IArcWebServiceForClientData ServiceForClientData { get; private set; }

        public IArcWebServiceForMetaData ServiceForMetaData { get; private set; }

        public IDataCache DataCache { get; set; }

        public virtual void DoForSite(UriEx site)
        {
            IArcSite arcSite = ServiceForClientData.LoadSite(site);
            // The token is stored against the site URL passed in, not against a URL read back from
            // the loaded site.
            DataCache.DbAccess.UpdateWebChangeToken(site, arcSite.ChangeToken);
        }

        public virtual void DoForWeb(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            // Saves the web itself and its change token before its contents; there is no error
            // handling, so if a later load throws, the items already saved stay in the cache and
            // the remaining steps are skipped.
            SaveWebToCache(web);
            SaveWebChangeToken(web);

            var fields = LoadWebFields(web);
            SaveFieldToCache(fields, web);

            // Folders come from the client-data service; every other load in this method uses the
            // metadata service.
            var folders = LoadWebFolders(web);
            SaveFolderToCache(folders, web);

            var availableContentTypes = LoadWebAvailableContentTypes(web);
            SaveAvailableContentTypesToCache(availableContentTypes, web);

            var contentTypes = LoadWebContentTypes(web);
            SaveContentTypesToCache(contentTypes, web);

            var allUserValues = LoadWebUsers(web);
            SaveUsersToCache(allUserValues, web);

            var allGroupValues = LoadWebGroups(web);
            SaveGroupsToCache(allGroupValues, web);

            var roleDefinitions = LoadWebRoleDefinitions(web);
            SaveRoleDefinitionsToCache(roleDefinitions, web);

            var roleAssignments = LoadRoleAssignments(web);
            SaveRoleAssignmentToCache(roleAssignments, web);
        }

        private void SaveWebChangeToken(IArcWeb web)
        {
            DataCache.AddWebChangeToken(web);
        }

        #region Normal - Common API
        /// <summary>
        /// Each Load method forwards to one service and returns its result unchanged; none of them
        /// touches the cache.
        /// </summary>
        public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb web)
        {
            return ServiceForMetaData.LoadRoleAssignments(web);
        }

        public IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebAvailableContentTypes(web);
        }

        public IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebContentTypes(web);
        }

        public IEnumerable<IArcField> LoadWebFields(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebFields(web);
        }

        public IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebListTemplates(web);
        }

        public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb web)
        {
            return ServiceForClientData.LoadWebFolders(web);
        }

        public IEnumerable<IArcGroup> LoadWebGroups(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebGroups(web);
        }

        public IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebRoleDefinitions(web);
        }

        public IEnumerable<IArcUser> LoadWebUsers(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebUsers(web);
        }
        #endregion

        #region Normal - Save data to cache

        /// <summary>
        /// Each Save method passes the collection and its web to a single DataCache call, so what
        /// happens with duplicate or empty collections is decided by the cache.
        /// </summary>
        public void SaveWebToCache(IArcWeb web)
        {
            DataCache.AddArcWeb(web);
        }

        public void SaveWebListTemplates(IEnumerable<IArcListTemplate> listTemplates, IArcWeb web)
        {
            DataCache.AddWebListTempates(listTemplates, web);
        }

        public void SaveAvailableContentTypesToCache(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web)
        {
            DataCache.AddWebAvailableContentTypes(availableContentTypes, web);
        }

        public void SaveContentTypesToCache(IEnumerable<IArcContentType> contentTypes, IArcWeb web)
        {
            DataCache.AddWebContentTypes(contentTypes, web);
        }

        public void SaveFieldToCache(IEnumerable<IArcField> fields, IArcWeb web)
        {
            DataCache.AddWebFields(fields, web);
        }

        public void SaveFolderToCache(IEnumerable<IArcFolder> folders, IArcWeb web)
        {
            DataCache.AddWebFolders(folders, web);
        }

        public void SaveGroupsToCache(IEnumerable<IArcGroup> groups, IArcWeb web)
        {
            DataCache.AddWebGroups(groups, web);
        }

        public void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web)
        {
            DataCache.AddWebRoleAssignments(roleAssignments, web);
        }

        public void SaveRoleDefinitionsToCache(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web)
        {
            DataCache.AddWebRoleDefinitions(roleDefinitions, web);
        }

        public void SaveUsersToCache(IEnumerable<IArcUser> users, IArcWeb web)
        {
            DataCache.AddWebUsers(users, web);
        }
        #endregion
    }
}
