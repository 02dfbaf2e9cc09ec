/*
 * Restores document-library files from an archive back into a SharePoint list, one version at a
 * time, using copies kept under a local session folder. BeforeUpdateListItems must run first: it
 * loads the list's archived files and file versions from the database and indexes them by
 * list-relative URL. UpdateExistItems and AddNewListItem then look files up in those indexes. Both
 * routes call UpdateFileOfListItem, which applies the conflict option (append, overwrite or skip)
 * and passes the chosen versions to RestoreFileWithVersionOption. That method uploads them in
 * order through ResotreOneFile, chaining each uploaded file into the next call and counting upload
 * failures in FailedCount.
 */
using Pellara.Office365;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using EvroZa.Network;
using EvroZa.Network.Utils.File;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Restore
{
    class RestoreListItemFile : RestoreListItem
    {
        /// <summary>
        /// Archived file record per list-relative file URL. It is null until BeforeUpdateListItems
        /// fills it, and the indexer lookups below throw KeyNotFoundException for a URL that has no
        /// archived file.
        /// </summary>
        private Dictionary<UriEx, ArcFile> _dictFileUrl2FileDic;
        /// <summary>
        /// Earlier archived versions per list-relative file URL. A file without earlier versions
        /// has no entry, so callers fall back to an empty list.
        /// </summary>
        private Dictionary<UriEx, List<ArcFileVersion>> _dictFileUrl2FileVersionDic;
        
        public RestoreListItemFile(Web parentWeb, List parentList, ArcList listInDb, Boolean isNewList, RestoreOption restoreOption, string localSessionRootFolder)
            : base(parentWeb, parentList, listInDb, isNewList, restoreOption, localSessionRootFolder)
        {
            // The option and session root passed to the base are also kept in these fields, which
            // the conflict, version and local-path logic below reads.
            this.m_RestoreOption = restoreOption;
            this.m_LocalSessionRootFolder = localSessionRootFolder;
        }

        /// <summary>
        /// Restores only items that pass _SelectItems.IsValid, are not in _CreatedFolders and are
        /// of FileSystemObjectType.File. The server item dictionary is passed on so the conflict
        /// option can see what is already there.
        /// </summary>
        protected override void UpdateExistItems(List<UriEx> existListItemUris, Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb, Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer)
        {
            if (this.IsNewList)
            {
                // No need to process exsit items if list is new.
                return;
            }
            foreach (var eachListItemUri in existListItemUris)
            {
                // This indexer runs before the selection check, so every existing URI must have an
                // archived item or a KeyNotFoundException is thrown.
                var itemInDb = dictListItemUri2ListItemInDb[eachListItemUri];
                if (_SelectItems.IsValid(eachListItemUri))
                {
                    if (!_CreatedFolders.Contains(eachListItemUri))
                    {
                        if (itemInDb.FileSystemObjectType == (int)FileSystemObjectType.File)
                        {
                            var fileUrl = "";
                            ArcFile fileInDb = null;
                            List<ArcFileVersion> fileVersionInDb = null;
                            // The archived file URL is reduced to list-relative form so it matches
                            // the keys built in BeforeUpdateListItems.
                            fileUrl = this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetListItemFileUrl(itemInDb), true);
                            fileInDb = _dictFileUrl2FileDic[new UriEx(fileUrl)];
                            if (!_dictFileUrl2FileVersionDic.TryGetValue(new UriEx(fileUrl), out fileVersionInDb))
                            {
                                // A file with no earlier archived versions still gets its current
                                // version restored, since GetLocalFileInfoDict always adds that
                                // one.
                                fileVersionInDb = new List<ArcFileVersion>(0);
                            }
                            UpdateFileOfListItem(itemInDb, fileInDb, fileVersionInDb, this.ParentListInServer, dictListitemUri2listItemInServer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// New items get no server dictionary, so UpdateFileOfListItem treats the file as absent:
        /// append starts from no file, overwrite deletes nothing and skip always uploads. Any
        /// exception, including a missing archived file, is logged with the item's FileUrl and
        /// counted, and the rest of the list continues.
        /// </summary>
        protected override void AddNewListItem(ArcListItem addListInDb, string newListItemParentFolderUrl)
        {
            try
            {
                var fileUrl = "";
                ArcFile fileInDb = null;
                List<ArcFileVersion> fileVersionInDb = null;

                fileUrl = this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetListItemFileUrl(addListInDb), true);
                fileInDb = _dictFileUrl2FileDic[new UriEx(fileUrl)];
                if (!_dictFileUrl2FileVersionDic.TryGetValue(new UriEx(fileUrl), out fileVersionInDb))
                {
                    fileVersionInDb = new List<ArcFileVersion>(0);
                }
                UpdateFileOfListItem(addListInDb, fileInDb, fileVersionInDb, this.ParentListInServer);
            }
            catch (Exception ex)
            {
                FailedCount++;
                Pellara.Office365.Log.LogFactory.LogInstance.WriteException(
                    Pellara.Office365.Log.LogLevel.Error, string.Format("Add item [{0}] failed", addListInDb.FileUrl), ex, true, false);
            }
        }

        /// <summary>
        /// Loads every archived file and file version of the list in two calls. It groups the
        /// versions under their file's list-relative URL, going through a PID lookup because a
        /// version carries only FilePId. A version whose FilePId has no matching file makes the
        /// indexer throw.
        /// </summary>
        protected override void BeforeUpdateListItems()
        {
            var allFilesInDb = DbAccess.GetListItemFiles(ParentListInDb.Id, ParentListInDb.PID);
            this._dictFileUrl2FileDic = allFilesInDb.Dic_ConvertToDictionary(l => new UriEx(_listUriEx.GetListItemRelativeUrlWithoutList(GetFileUrl(l), true).ToString()));

            var listFileDic = allFilesInDb.Dic_ConvertToDictionary(l => l.PID);

            var allFileVersionsInDb = DbAccess.GetListItemFileVersions(ParentListInDb.Id, ParentListInDb.PID);

            // Sized to the file count, because each key is the URL of one of those files.
            this._dictFileUrl2FileVersionDic = new Dictionary<UriEx, List<ArcFileVersion>>(this._dictFileUrl2FileDic.Count);
            foreach (var eachFileVersion in allFileVersionsInDb)
            {
                var file = listFileDic[eachFileVersion.FilePId];
                var fileUrl = this._listUriEx.GetListItemRelativeUrlWithoutList(GetFileUrl(file), true);

                List<ArcFileVersion> listFileVersions = null;
                if (!this._dictFileUrl2FileVersionDic.TryGetValue(new UriEx(fileUrl), out listFileVersions))
                {
                    listFileVersions = new List<ArcFileVersion>(4);
                    this._dictFileUrl2FileVersionDic.Add(new UriEx(fileUrl), listFileVersions);
                }
                listFileVersions.Add(eachFileVersion);
            }
        }

        /// <summary>
        /// Returns the file from the last upload. It returns null when skip leaves an existing
        /// server item alone, or when the conflict option matches none of the three branches. Local
        /// paths for all version options are built up front, before the branch is chosen.
        /// </summary>
        private File UpdateFileOfListItem(ArcListItem listItemInDb, ArcFile fileInDb,
                                         IEnumerable<ArcFileVersion> listItemFileVersionsInDb, List parentList,
                                         Dictionary<UriEx, ListItem> dictItemUrlToItemInServer = null)
        {

            File fileInServer = null;
            var fileServerRelativeUrl = _listUriEx.ConvertRelativeUrlFromDbToServer(this.GetFileUrl(fileInDb));
            var parentFolderRelativeUrl = this.GetListItemDirUrl(listItemInDb);
            var parentFolderServerRelativeUrl = this._listUriEx.ConvertRelativeUrlFromDbToServer(parentFolderRelativeUrl);
            var dictLocalFile = this.GetLocalFileInfoDict(fileInDb, listItemFileVersionsInDb);

            // Restore File
            if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.Append)
            {
                // Append新版本，首先检查服务器端是否已经有相应文件,如果没有，则新建，否则在已有文件上添加新版本文件。
                File fileExistInServer = null;
                var listItemRelativeUrlInServer = _listUriEx.GetListItemRelativeUrlWithoutList(GetListItemFileUrl(listItemInDb), true);
                if (dictItemUrlToItemInServer != null)
                {
                    // The indexer assumes the item exists on the server, which holds for the
                    // existing items passed in from UpdateExistItems. The archived versions are
                    // then uploaded on top of that file.
                    fileExistInServer = dictItemUrlToItemInServer[new UriEx(listItemRelativeUrlInServer)].File;
                }

                fileInServer = this.RestoreFileWithVersionOption(parentList, fileServerRelativeUrl,
                    parentFolderServerRelativeUrl, dictLocalFile, fileExistInServer,
                    (listItemOfFile) =>
                    {
                        this.UpdateListItem(ParentListInServer, listItemOfFile, listItemInDb);
                    });
            }
            else if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.OverWrite)
            {
                // Overwrite老版本，首先删除服务器端已有文件，然后创建新文件并添加所有版本。
                // Delete file
                if (dictItemUrlToItemInServer != null)
                {
                    // Deletion comes first so the upload below starts with no existing file. A
                    // failed delete is logged inside DeleteExistFileInServer, and the upload still
                    // runs.
                    this.DeleteExistFileInServer(parentList, listItemInDb, fileInDb, dictItemUrlToItemInServer);
                }

                // Add file to server
                fileInServer = this.RestoreFileWithVersionOption(parentList, fileServerRelativeUrl,
                    parentFolderServerRelativeUrl, dictLocalFile, null,
                    (listItemOfFile) =>
                    {
                        this.UpdateListItem(ParentListInServer, listItemOfFile, listItemInDb);

                        if (listItemOfFile["HTML_x0020_File_x0020_Type"] != null &&
                            listItemOfFile["HTML_x0020_File_x0020_Type"].ToString() == "OneNote.Notebook")
                        {
                            this.UpdateOneNoteParentFolderModifyTime(listItemInDb,
                                                                    listItemOfFile["Modified"],
                                                                    dictItemUrlToItemInServer);
                        }
                    });
            }
            else if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.Skip)
            {
                // 跳过原始备份节点的重名文件，如果服务器端已有文件，则不做任何操作，如果服务器端没有相应文件，则添加文件。
                var isExsit = false;
                if (dictItemUrlToItemInServer != null)
                {
                    string listItemRelativeUrlInServer = _listUriEx.GetListItemRelativeUrlWithoutList(GetListItemFileUrl(listItemInDb), true);
                    // An item already present at the same list-relative URL is left untouched;
                    // with no dictionary, as for new items, the file is always uploaded.
                    isExsit = dictItemUrlToItemInServer.ContainsKey(new UriEx(listItemRelativeUrlInServer));
                }
                if (!isExsit)
                {
                    fileInServer = this.RestoreFileWithVersionOption(parentList, fileServerRelativeUrl,
                        parentFolderServerRelativeUrl, dictLocalFile, null,
                        (listItemOfFile) =>
                        {
                            this.UpdateListItem(ParentListInServer, listItemOfFile, listItemInDb);
                        });
                }                

            }

            return fileInServer;
        }

        private void UpdateOneNoteParentFolderModifyTime(ArcListItem listItemInDb,
                                                        object modifiedTime,
                                                        Dictionary<UriEx, ListItem> itemUrlToItemInServer)
        {
            if (listItemInDb.FolderPId != null)
            {
            }
        }

        /// <summary>
        /// Picks the version list built by GetLocalFileInfoDict, which always holds all three keys.
        /// An unhandled VersionOption keeps the empty list, uploads nothing and returns
        /// existFileInServer unchanged. Example: with three versions, versionCount is 3, so the
        /// first two uploads run without the callback. The third, where IndexTmp is 2, gets it, so
        /// the list item fields are written once, on the newest version.
        /// </summary>
        public File RestoreFileWithVersionOption(List list, string fileServerRelativeUrl,
                                                string parentFolderServerRelativeUrl,
                                                Dictionary<string, List<LocalFileInfo>> dictLocalFile,
                                                File existFileInServer,
                                                Action<ListItem> updateListItemForLastVersion)
        {
            List<LocalFileInfo> versions = new List<LocalFileInfo>();
            if (this.m_RestoreOption.VersionOption == RestoreVersionOption.All)
            {
                dictLocalFile.TryGetValue("all", out versions);
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.Latest)
            {
                dictLocalFile.TryGetValue("latest", out versions);
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.LatestMajor)
            {
                dictLocalFile.TryGetValue("latestmajor", out versions);
            }

            int versionCount = versions.Count;
            int IndexTmp = 0;
            foreach (var version in versions)
            {
                if (IndexTmp++ == versionCount - 1)
                {
                    // Each upload's result feeds the next call, so later versions are checked out
                    // and added on top of earlier ones. After a failure the result is null, and
                    // the next version is uploaded without a check-out.
                    existFileInServer = ResotreOneFile(list, fileServerRelativeUrl, parentFolderServerRelativeUrl, existFileInServer, version, updateListItemForLastVersion);
                }
                else
                {
                    existFileInServer = ResotreOneFile(list, fileServerRelativeUrl, parentFolderServerRelativeUrl, existFileInServer, version);
                }

            }

            return existFileInServer;
        }

        /// <summary>
        /// Uploads one version, then sets its Modified time and a major or minor check-in from the
        /// local file info. On any exception it reports the failure, counts it and returns null, so
        /// the caller's chain continues from no file.
        /// </summary>
        private File ResotreOneFile(List list,
                                    string fileServerRelativeUrl,
                                    string parentFolderServerRelativeUrl,
                                    File existFileInServer,
                                    LocalFileInfo localfile,
                                    Action<ListItem> updateListItemForLastVersion = null)
        {
            try
            {
                ProgressManager.Instance.RestoreOneFile_Start(list.Title, fileServerRelativeUrl, localfile.m_LocalFilePath, localfile.m_LocalFileName);
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(
                    this.ParentWeb.Url,
                    (ctx) =>
                    {
                        // An existing file is checked out, and the check-out sent, before new
                        // content is uploaded over it.
                        if (existFileInServer != null)
                        {
                            existFileInServer.CheckOut();
                            ctx.ExecuteQuery();
                        }

                        Folder parentFolderInServer = null;
                        // When the parent folder is missing from _existFolders,
                        // parentFolderInServer is null for the upload.
                        this._existFolders.TryGetValue(new UriEx(parentFolderServerRelativeUrl), out parentFolderInServer);
                        existFileInServer = FileUploadAndDownloadService.UploadFile_3(ctx, list, fileServerRelativeUrl, parentFolderInServer, localfile, 10);

                        // The list item is loaded and fetched here so that the callback and the
                        // field writes below work on its server values.
                        ctx.Load(existFileInServer.ListItemAllFields);
                        ctx.ExecuteQuery();

                        if (updateListItemForLastVersion != null)
                        {
                            updateListItemForLastVersion(existFileInServer.ListItemAllFields);
                        }
                        // Modified is written after the callback, so the archived version's own
                        // time is the value set for that field even if the callback also touched
                        // it.
                        existFileInServer.ListItemAllFields["Modified"] = localfile.m_Modified;
                        existFileInServer.ListItemAllFields.Update();
                        existFileInServer.CheckIn("", localfile.IsMajorVersion() ? CheckinType.MajorCheckIn : CheckinType.MinorCheckIn);

                    },
                    "ResotreOneFile list:{0} fileServerRelativeUrl:{1}, length:{2}, localfile:{3}, version:{4}",
                    list.Title, fileServerRelativeUrl, fileServerRelativeUrl.Length, localfile.m_LocalFilePath, localfile.m_Version);
                ProgressManager.Instance.RestoreOneFile_End(list.Title, fileServerRelativeUrl, localfile.m_LocalFilePath, localfile.m_LocalFileName);
            }
            catch (Exception)
            {
                ProgressManager.Instance.RestoreOneFile_Failed(list.Title, fileServerRelativeUrl, localfile.m_LocalFilePath, localfile.m_LocalFileName);
                existFileInServer = null;
                this.FailedCount++;
            }
            return existFileInServer;
        }

        private Dictionary<string, List<LocalFileInfo>> GetLocalFileInfoDict(ArcFile arcFileInDb, IEnumerable<ArcFileVersion> arcFileVersionInDb)
        {
            Dictionary<string, List<LocalFileInfo>> dictLocalFileInfoList = new Dictionary<string, List<LocalFileInfo>>();
            List<LocalFileInfo> listAllVersions = new List<LocalFileInfo>();
            List<LocalFileInfo> latestVersion = new List<LocalFileInfo>();
            List<LocalFileInfo> latestMajorVersion = new List<LocalFileInfo>();

            var fileId = arcFileInDb.PID;
            var fileName = arcFileInDb.Name;
            var fileUrl = this.GetFileUrl(arcFileInDb);
            var latestVerLabel = arcFileInDb.UIVersionLabel;
            List<double> listAllVersionNumbers = new List<double>();
            double latestMajorVersionNumber = -1;

            // Convert every version from db to local file
            String localFileFolder = this.GetLocalFileFolder(fileUrl);

            foreach (ArcFileVersion arcFileVersion in arcFileVersionInDb)
            {
                LocalFileInfo localFileInfo = new LocalFileInfo();
                // Versions belonging to other files are skipped by comparing FilePId with this
                // file's PID.
                if (arcFileVersion.FilePId == fileId)
                {
                    // The path is the local folder, the label, an underscore and the file name,
                    // for example the folder followed by 1.0_why.docx.
                    var localFilePath = string.Format("{0}{1}_{2}", localFileFolder, arcFileVersion.VersionLabel, fileName);
                    localFileInfo.m_LocalFilePath = localFilePath;
                    localFileInfo.m_Version = arcFileVersion.VersionLabel;
                    localFileInfo.m_Modified = arcFileVersion.Created.ToUniversalTime();

                    // All
                    listAllVersions.Add(localFileInfo);
                    listAllVersionNumbers.Add(System.Xml.XmlConvert.ToDouble(arcFileVersion.VersionLabel));
                }
            }
            // Add latest version
            listAllVersionNumbers.Add(System.Xml.XmlConvert.ToDouble(latestVerLabel));
            // The current version comes from the file record itself, using UIVersionLabel and
            // TimeLastModified, and always goes last in 'all'.
            LocalFileInfo myLatestVersion = new LocalFileInfo();
            myLatestVersion.m_LocalFilePath = string.Format("{0}{1}_{2}", localFileFolder, latestVerLabel, fileName);
            myLatestVersion.m_Version = latestVerLabel;
            myLatestVersion.m_Modified = arcFileInDb.TimeLastModified.ToUniversalTime();
            listAllVersions.Add(myLatestVersion);

            dictLocalFileInfoList["all"] = listAllVersions;

            // Latest
            latestVersion.Add(myLatestVersion);
            dictLocalFileInfoList["latest"] = latestVersion;

            // Latest Major File
            latestMajorVersionNumber = GetLatestMajorVersion(listAllVersionNumbers);

            // Example: labels 1.0, 1.1 and 2.0 with current 2.3 give numbers 1, 1.1, 2 and 2.3.
            // GetLatestMajorVersion keeps 1 and 2 and returns 2, so the label becomes 2.0 and the
            // path ends in 2.0_ plus the name. With only minor labels such as 0.1 and 0.2, the
            // result is -1 and 'latestmajor' stays empty, so that option uploads nothing.
            if (latestMajorVersionNumber != -1)
            {
                LocalFileInfo latestMajorLocalFileInfo = new LocalFileInfo();
                var latestMajorVersionStr = string.Format("{0}.0", latestMajorVersionNumber);
                latestMajorLocalFileInfo.m_LocalFilePath = string.Format("{0}{1}_{2}", localFileFolder, latestMajorVersionStr, fileName);
                latestMajorLocalFileInfo.m_Version = latestMajorVersionStr;
                // Modified is copied from the entry in 'all' with the same label; if none matches,
                // it keeps its default value.
                foreach (var ver in listAllVersions)
                {
                    if (ver.m_Version == latestMajorLocalFileInfo.m_Version)
                    {
                        latestMajorLocalFileInfo.m_Modified = ver.m_Modified.ToUniversalTime();
                    }
                }

                latestMajorVersion.Add(latestMajorLocalFileInfo);
            }
            dictLocalFileInfoList["latestmajor"] = latestMajorVersion;

            return dictLocalFileInfoList;
        }

        /// <summary>
        /// Keeps the URL up to and including its last slash, prefixes the session root and switches
        /// to backslashes, then collapses one level of doubled separators. For example, root C:\s\
        /// and /site4_documents/why.docx give C:\s\\site4_documents\ and then
        /// C:\s\site4_documents\. A URL with no slash yields the root folder alone.
        /// </summary>
        private string GetLocalFileFolder(string fileServerRelativeUrl)
        {
            // FileServerRelativeUrl
            //  E.g.,
            //      /sites/MySC1/site4_documents/why.docx
            //  return in db :
            //      /site4_documents/why.docx_88
            //  then the localfile.m_LocalFilePath will be
            //      $(SessionRootFolder)/site4_documents/
            //

            int lastIndex = fileServerRelativeUrl.LastIndexOf("/");
            string folder = fileServerRelativeUrl.Substring(0, lastIndex + 1);
            return string.Format("{0}{1}", this.m_LocalSessionRootFolder, folder).Replace("/", "\\").Replace("\\\\", "\\");
        }

        /// <summary>
        /// Removes minor entries from the given list in place, moving the index forward only when
        /// an entry is kept, so the caller's list is changed. It returns the largest whole number
        /// left, or -1 when none remains. For example, [1.0, 1.1, 2.0, 2.3] becomes [1.0, 2.0] and
        /// 2 is returned.
        /// </summary>
        private double GetLatestMajorVersion(List<double> listAllVersions)
        {
            double latestMajorVersionNumber = -1;
            int majorVersionNumber = 0;

            for (int i = 0; i < listAllVersions.Count;)
            {
                var versionNumber = listAllVersions[i];
                majorVersionNumber = (int)versionNumber;
                if (versionNumber - majorVersionNumber > 0) // It is minor number
                {
                    listAllVersions.Remove(versionNumber);
                }
                else
                {
                    if (versionNumber > latestMajorVersionNumber)
                    {
                        latestMajorVersionNumber = versionNumber;
                    }
                    i++; // Next to find larger one
                }
            }

            return latestMajorVersionNumber;
        }

        /// <summary>
        /// Deletes the server item at the archived item's list-relative URL when the dictionary has
        /// one, and does nothing otherwise. Errors are logged as critical and swallowed, and unlike
        /// upload failures they are not added to FailedCount.
        /// </summary>
        public void DeleteExistFileInServer(List list, ArcListItem listItemInDb, ArcFile fileInDb, Dictionary<UriEx, ListItem> dictItemUrlToItemInServer)
        {
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(
                    this.ParentWeb.Url,
                    (context) =>
                    {
                        var listItemRelativeUrlInServer = _listUriEx.GetListItemRelativeUrlWithoutList(GetListItemFileUrl(listItemInDb), true);
                        if (dictItemUrlToItemInServer.TryGetValue(new UriEx(listItemRelativeUrlInServer), out var listItemInServer))
                        {
                            listItemInServer.DeleteObject();
                            context.ExecuteQuery();
                        }
                    },
                    "DeleteExistFileInServer list:{0} listItemID:{1}, itemName:{2}",
                    list.Title, listItemInDb.Id, fileInDb.Name
                );
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteException(Pellara.Office365.Log.LogLevel.Critical, ex.Message, ex, true, false);
            }
        }

    }
}
