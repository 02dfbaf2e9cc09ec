/*
 * Copies archived SharePoint files and attachments from a local backup session folder into a new
 * timestamped folder on disk. Restore opens catalog access for the session, then RestoreFile walks
 * each selected web, list, item, file or folder through the archive database. It gathers a
 * deduplicated list of source and destination paths, and only after all are gathered does it copy
 * them. The restore option chooses all versions, the current one, or the latest major version.
 * Folder items and file versions are read once per list and then cached.
 */
using Pellara.Office365;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint;
using EvroZa.Model;
using EvroZa.Util;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace EvroZa
{
	public class RestoreToDiskWorkFlow
	{
		/// <summary>
		/// One planned copy: a source path inside the session folder and a destination path under
		/// the restore folder.
		/// </summary>
		public class CopyFileInfo
		{
			public string m_From;

			public string m_To;

			public string m_strVersion;
		}

		public string m_LocalSession;

		public string m_LocalDestFolder;

		public List<CopyFileInfo> m_listRestoreFilesFromTo = new List<CopyFileInfo>();

		public Restore.RestoreOption m_RestoreOption;

		public Util.SelectedItemInUrlCollection m_SelectItems;

		/// <summary>
		/// Set when any copy returns 0. It is never cleared, so it reports whether any failure
		/// happened during the run.
		/// </summary>
		public bool isHasErrorWhenCopyFile;

		/// <summary>
		/// Distinct list Ids touched by the selection. Their count is reported to progress at the
		/// end of RestoreFile.
		/// </summary>
		public List<Guid> m_RestoreListGuid = new List<Guid>();

		public static string m_strDBFileName = "Catalog.sqlite";

		private Db.ISharePointDbAccessForRestore DbAccess
		{
			get;
			set;
		}

		/// <summary>
		/// List Id, then file PID, then that file's archived versions. Each list is filled in full
		/// on its first request.
		/// </summary>
		private Dictionary<Guid, Dictionary<long, List<DbModel.ArcFileVersion>>> _fileVersionCache = new Dictionary<Guid, Dictionary<long, List<DbModel.ArcFileVersion>>>();

		/// <summary>
		/// List Id, then folder item Id, then folder item. Used to walk up folder chains when
		/// building paths.
		/// </summary>
		private Dictionary<Guid, Dictionary<int, DbModel.ArcListItem>> _folderIdToFolderItem = new Dictionary<Guid, Dictionary<int, DbModel.ArcListItem>>();

		public RestoreToDiskWorkFlow(string localSession, string localDestFolder, Restore.RestoreOption restoreOption, Util.SelectedItemInUrlCollection selectItems)
		{
			// Server-relative URLs begin with '/', so trimming the trailing backslash avoids a
			// doubled separator. For example, "C:\S\" becomes "C:\S", then "C:\S/sites/a" becomes
			// "C:\S\sites\a" after slash replacement.
			m_LocalSession = localSession.TrimEnd('\\');
			// The stamp has one-second resolution, so two runs started in the same second target
			// the same folder.
			m_LocalDestFolder = localDestFolder + "\\Restore_" + DateTime.Now.ToString("yyyyMMddHHmmss");
			m_RestoreOption = restoreOption;
			m_SelectItems = selectItems;
		}

		private void LogRestoreFiles()
		{
			LogFactory.LogInstance.WriteInfo("Need restore below files:");
			LogFactory.LogInstance.WriteInfo("******");
			foreach (CopyFileInfo item in m_listRestoreFilesFromTo)
			{
				LogFactory.LogInstance.WriteInfo(string.Format("src:{0}, dest:{1}", item.m_From, item.m_To));
			}
			LogFactory.LogInstance.WriteInfo("******");
		}

		public void Restore()
		{
			LogFactory.LogInstance.WriteInfo(string.Format("Restore start"));
			// RestoreFile and every lookup it calls use DbAccess, so it must be set before
			// RestoreFile runs.
			DbAccess = new Db.ISharePointDbAccessForRestore(m_LocalSession);
			RestoreFile();
			LogFactory.LogInstance.WriteInfo(string.Format("Restore end"));
		}

		public void RestoreFile()
		{
			try
			{
				LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile start"));
				foreach (Util.SelectItemForUrl item in m_SelectItems)
				{
					Util.ProgressManager.Instance.IsJobCanceled();
					Util.ExceptionHandlerFactory.Instance.IsCanceled();
					TypeAndPID url_RB = item.GetUrl_RB();
					// Selected types other than web, list, file, list item and folder add nothing.
					if (url_RB.Type == SPItemType.Web)
					{
						GetFilesInWeb(url_RB.Pid);
					}
					else if (url_RB.Type == SPItemType.List)
					{
						GetFilesInList(url_RB.ListId, url_RB.Pid);
					}
					else if (url_RB.Type == SPItemType.File || url_RB.Type == SPItemType.ListItem || url_RB.Type == SPItemType.Folder)
					{
						GetFileInItem(url_RB.ListId, url_RB.Pid);
					}
				}
				LogRestoreFiles();
				// Copying starts only after every selection has been gathered and deduplicated.
				foreach (CopyFileInfo copyFileInfo in m_listRestoreFilesFromTo)
				{
					Util.ProgressManager.Instance.IsJobCanceled();
					Util.ExceptionHandlerFactory.Instance.IsCanceled();
					string parentDirectory = IOEx.GetParentDirectory(copyFileInfo.m_To);
					if (!IOEx.DirectoryExist(parentDirectory))
					{
						IOEx.CreateDirectory(parentDirectory);
					}
					LogFactory.LogInstance.WriteInfo(string.Format("Copy file start, {0}", copyFileInfo.m_From));
					// A zero result marks the run as having errors, but the loop goes on with the
					// remaining files.
					if (0L == IOEx.FileCopy(copyFileInfo.m_From, copyFileInfo.m_To, false))
					{
						isHasErrorWhenCopyFile = true;
					}
					LogFactory.LogInstance.WriteInfo(string.Format("Copy file end, {0}", copyFileInfo.m_From));
				}
				LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile end"));
				Util.ProgressManager.Instance.RestoreListItems_RestoreListCount(m_RestoreListGuid.Count().ToString());
			}
			catch (Exception ex)
			{
				// Cancellation is rethrown without an error log. Other exceptions are logged
				// first, then rethrown.
				if (ex is OperationCanceledException)
				{
					throw;
				}
				LogFactory.LogInstance.WriteException(LogLevel.Error, "RestoreFile Error!!!", ex);
				throw;
			}
		}

		private void GetFilesInWeb(long webPid)
		{
			// Sub-webs are visited recursively before this web's lists, so the whole subtree is
			// collected.
			foreach (DbModel.ArcWeb subWeb in DbAccess.GetSubWebs(webPid))
			{
				GetFilesInWeb(subWeb.PID);
			}
			foreach (DbModel.ArcList subList in DbAccess.GetSubLists(webPid))
			{
				GetFilesInList(subList.Id, subList.PID);
			}
		}

		private void GetFilesInList(Guid listId, long listPid)
		{
			// Both queries run once per list. Each file item is then matched to its archived files
			// by ListItemId.
			IEnumerable<DbModel.ArcListItem> listItemsWhichIsFile = DbAccess.GetListItemsWhichIsFile(listId, listPid, (int)FileSystemObjectType.File);
			IEnumerable<DbModel.ArcFile> arcFilesByListPid = DbAccess.GetArcFilesByListPid(listId, listPid);
			foreach (DbModel.ArcListItem listItemInDb in listItemsWhichIsFile)
			{
				foreach (DbModel.ArcFile item in arcFilesByListPid.Where((DbModel.ArcFile m) => m.ListItemId == listItemInDb.Id))
				{
					AddFileInfo_For_FileWithVersion(item, listItemInDb);
				}
			}
			// Attachments are collected for the whole list, independent of the file-item loop
			// above.
			foreach (DbModel.ArcAttachment listItemAttachment in DbAccess.GetListItemAttachments(listId, listPid))
			{
				AddFileInfo_For_Attachment(listItemAttachment);
			}
			if (!m_RestoreListGuid.Contains(listId))
			{
				m_RestoreListGuid.Add(listId);
			}
		}

		private void GetFileInItem(Guid listId, long listItemPid)
		{
			foreach (DbModel.ArcListItem item in DbAccess.GetListItemsByItemPid(listId, listItemPid))
			{
				// For a folder, the files of each item the folder query returns are added. The
				// folder item itself is passed on, so its FileUrl becomes the directory for all of
				// them.
				if (item.FileSystemObjectType == (int)FileSystemObjectType.Folder)
				{
					foreach (DbModel.ArcListItem itemInFolder in DbAccess.GetArcListItemsInFolderByFileUrl(item.ParentListId, item))
					{
						foreach (DbModel.ArcFile arcFile in DbAccess.GetArcFileByListPidAndListItemId(item.ParentListId, itemInFolder.ParentListPId, itemInFolder.Id))
						{
							AddFileInfo_For_FileWithVersion(arcFile, item);
						}
					}
					continue;
				}
				// Items that are neither folder nor file are skipped. Attachments are gathered
				// only for file items here.
				if (item.FileSystemObjectType != (int)FileSystemObjectType.File)
				{
					continue;
				}
				foreach (DbModel.ArcFile arcFile in DbAccess.GetArcFileByListPidAndListItemId(item.ParentListId, item.ParentListPId, item.Id))
				{
					AddFileInfo_For_FileWithVersion(arcFile, item);
				}
				foreach (DbModel.ArcAttachment attachment in DbAccess.GetListItemAttachmentsByListPidAndListItemId(item.ParentListId, item.ParentListPId, item.Id))
				{
					AddFileInfo_For_Attachment(attachment);
				}
			}
			if (!m_RestoreListGuid.Contains(listId))
			{
				m_RestoreListGuid.Add(listId);
			}
		}

		private IEnumerable<DbModel.ArcFileVersion> GetFileVersions(Guid listId, long filePid)
		{
			// The first request for a list groups all of its versions by FilePId. A file with no
			// entries gets a fresh empty list.
			if (!_fileVersionCache.TryGetValue(listId, out var versionsOfList))
			{
				versionsOfList = new Dictionary<long, List<DbModel.ArcFileVersion>>();
				foreach (DbModel.ArcFileVersion fileVersion in DbAccess.GetFileVersionsOfList(listId))
				{
					if (!versionsOfList.TryGetValue(fileVersion.FilePId, out var versionsOfFile))
					{
						versionsOfFile = new List<DbModel.ArcFileVersion>(8);
						versionsOfList.Add(fileVersion.FilePId, versionsOfFile);
					}
					versionsOfFile.Add(fileVersion);
				}
				_fileVersionCache.Add(listId, versionsOfList);
			}
			if (!versionsOfList.TryGetValue(filePid, out var fileVersions))
			{
				return new List<DbModel.ArcFileVersion>(0);
			}
			return fileVersions;
		}

		private DbModel.ArcListItem GetListItem(Guid listId, int listItemId)
		{
			// The indexer throws KeyNotFoundException if listItemId is not a folder of that list.
			if (!_folderIdToFolderItem.TryGetValue(listId, out var folders))
			{
				folders = CollectionUtil.Dic_ConvertToDictionary(DbAccess.GetArcListItemByType(listId, (int)FileSystemObjectType.Folder), (DbModel.ArcListItem m) => m.Id);
				_folderIdToFolderItem.Add(listId, folders);
			}
			return folders[listItemId];
		}

		protected string GetListItemDirUrl(DbModel.ArcListItem listItemInDb)
		{
			// A FolderPId of 0 marks an item at list root, which uses its stored FileDirUrl.
			// Otherwise the directory is the parent folder's full URL.
			if (listItemInDb.FolderPId == 0)
			{
				return listItemInDb.FileDirUrl;
			}
			return GetListItemFileUrl(GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId));
		}

		protected string GetListItemFileUrl(DbModel.ArcListItem listItemInDb)
		{
			string dirUrl;
			// This recurses up the folder chain. For example, folder "F" at root with FileDirUrl
			// "/s/Docs" gives "/s/Docs/F", so item "b.docx" inside it gives "/s/Docs/F/b.docx".
			if (listItemInDb.FolderPId == 0)
			{
				dirUrl = listItemInDb.FileDirUrl;
			}
			else
			{
				DbModel.ArcListItem listItem = GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId);
				dirUrl = GetListItemFileUrl(listItem);
			}
			return $"{dirUrl}/{listItemInDb.FileName}";
		}

		private void AddFileInfo_For_FileWithVersion(DbModel.ArcFile arcFile, DbModel.ArcListItem arcListItem)
		{
			string fileName = arcFile.Name;
			string fileDir;
			// Only GetFileInItem passes a folder item here; its FileUrl is the directory holding
			// the file.
			if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
			{
				fileDir = arcListItem.FileUrl;
			}
			else
			{
				fileDir = GetListItemDirUrl(arcListItem);
			}
			List<double> listAllVersions = new List<double>();
			List<CopyFileInfo> listAllFiles = new List<CopyFileInfo>();
			List<CopyFileInfo> listLatestFiles = new List<CopyFileInfo>();
			List<CopyFileInfo> listLatestMajorFiles = new List<CopyFileInfo>();
			// Archived versions come first, then the current UIVersionLabel is appended. Labels
			// are parsed culture-invariantly, so "2.1" gives 2.1.
			foreach (DbModel.ArcFileVersion fileVersion in GetFileVersions(arcFile.ListId, arcFile.PID))
			{
				string versionLabel = fileVersion.VersionLabel;
				listAllFiles.Add(GetCopyFileInfo(fileDir, fileName, versionLabel));
				listAllVersions.Add(XmlConvert.ToDouble(versionLabel));
			}
			string currentVersionLabel = arcFile.UIVersionLabel;
			CopyFileInfo copyFileInfo = GetCopyFileInfo(fileDir, fileName, currentVersionLabel);
			listAllFiles.Add(copyFileInfo);
			listLatestFiles.Add(copyFileInfo);
			listAllVersions.Add(XmlConvert.ToDouble(currentVersionLabel));
			// Returns -1 when no label is a whole number, and in that case LatestMajor adds
			// nothing.
			double latestMajorVersion = GetLatestMajorVersion(listAllVersions);
			if (latestMajorVersion != -1.0)
			{
				// A latest major of 3 produces the label "3.0", matching how whole-version files
				// are named.
				listLatestMajorFiles.Add(GetCopyFileInfo(fileDir, fileName, $"{latestMajorVersion}.0"));
			}
			// Any other VersionOption value adds no files for this item.
			if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.All)
			{
				foreach (CopyFileInfo item in listAllFiles)
				{
					AddToRestoreFilesList(item);
				}
			}
			else if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.Latest)
			{
				foreach (CopyFileInfo item in listLatestFiles)
				{
					AddToRestoreFilesList(item);
				}
			}
			else if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.LatestMajor)
			{
				foreach (CopyFileInfo item in listLatestMajorFiles)
				{
					AddToRestoreFilesList(item);
				}
			}
		}

		private CopyFileInfo GetCopyFileInfo(string fileDir, string fileName, string fileVersion)
		{
			CopyFileInfo copyFileInfo = new CopyFileInfo();
			// For example, session "C:\S", fileDir "/sites/a/Docs", version "1.0" and name
			// "r.docx" give "C:\S\sites\a\Docs\1.0_r.docx".
			copyFileInfo.m_From = $"{m_LocalSession}{fileDir}\\{fileVersion}_{fileName}";
			copyFileInfo.m_To = $"{m_LocalDestFolder}{fileDir}\\{fileVersion}_{fileName}";
			copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
			copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");
			return copyFileInfo;
		}

		private double GetLatestMajorVersion(List<double> listAllVersions)
		{
			// Fractional versions are removed from the caller's list in place, and i advances only
			// when nothing was removed. For example, [1.0, 1.5, 2.0] leaves [1.0, 2.0] and returns
			// 2.0.
			double latestMajorVersion = -1.0;
			int majorVersion = 0;
			int i = 0;
			while (i < listAllVersions.Count)
			{
				double version = listAllVersions[i];
				majorVersion = (int)version;
				if (version - majorVersion > 0.0)
				{
					listAllVersions.Remove(version);
				}
				else
				{
					if (version > latestMajorVersion)
					{
						latestMajorVersion = version;
					}
					i++;
				}
			}
			return latestMajorVersion;
		}

		private void AddFileInfo_For_Attachment(DbModel.ArcAttachment attachment)
		{
			CopyFileInfo copyFileInfo = new CopyFileInfo();
			string serverRelativeUrl = attachment.ServerRelativeUrl;
			copyFileInfo.m_From = $"{m_LocalSession}{serverRelativeUrl}";
			copyFileInfo.m_To = $"{m_LocalDestFolder}{serverRelativeUrl}";
			copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
			copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");
			// The item-id folder in the destination is replaced by the item's display name; the
			// source keeps the archived path.
			copyFileInfo.m_To = ChangePathFromItemIdToItemDisplayName(copyFileInfo.m_To, attachment);
			AddToRestoreFilesList(copyFileInfo);
		}

		private string ChangePathFromItemIdToItemDisplayName(string fileFullPath, DbModel.ArcAttachment attachment)
		{
			string path = fileFullPath;
			// The last matching item wins. The file name and its parent folder are dropped, then
			// displayName and the attachment's FileName are appended. So "...\Attachments\5\a.txt"
			// becomes "...\Attachments\Title\a.txt". With no match, the path is returned
			// unchanged.
			foreach (DbModel.ArcListItem item in DbAccess.GetListItemsByListPidAndItelId(attachment.ListId, attachment.ListPId, attachment.ListItemId))
			{
				string displayName = item.DisplayName;
				string fileName = attachment.FileName;
				path = IOEx.GetParentDirectory(fileFullPath);
				int lastSeparator = path.LastIndexOfAny(new[] { '\\', '/' });
				path = path.Remove(lastSeparator + 1);
				path = $"{path}{displayName}\\{fileName}";
			}
			return path;
		}

		private void AddToRestoreFilesList(CopyFileInfo copyFileInfo)
		{
			// A linear scan. A pair counts as a duplicate only when both source and destination
			// match, and the first occurrence keeps its place.
			bool isListed = false;
			foreach (CopyFileInfo item in m_listRestoreFilesFromTo)
			{
				if (item.m_From == copyFileInfo.m_From && item.m_To == copyFileInfo.m_To)
				{
					isListed = true;
				}
			}
			if (!isListed)
			{
				m_listRestoreFilesFromTo.Add(copyFileInfo);
			}
		}
	}
}
