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

		public bool isHasErrorWhenCopyFile;

		public List<Guid> m_RestoreListGuid = new List<Guid>();

		public static string m_strDBFileName = "Catalog.sqlite";

		private Db.ISharePointDbAccessForRestore DbAccess
		{
			get;
			set;
		}

		private Dictionary<Guid, Dictionary<long, List<DbModel.ArcFileVersion>>> _fileVersionCache = new Dictionary<Guid, Dictionary<long, List<DbModel.ArcFileVersion>>>();

		private Dictionary<Guid, Dictionary<int, DbModel.ArcListItem>> _folderIdToFolderItem = new Dictionary<Guid, Dictionary<int, DbModel.ArcListItem>>();

		public RestoreToDiskWorkFlow(string localSession, string localDestFolder, Restore.RestoreOption restoreOption, Util.SelectedItemInUrlCollection selectItems)
		{
			m_LocalSession = localSession.TrimEnd(new char[1] { '\\' });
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
				foreach (CopyFileInfo item2 in m_listRestoreFilesFromTo)
				{
					Util.ProgressManager.Instance.IsJobCanceled();
					Util.ExceptionHandlerFactory.Instance.IsCanceled();
					string parentDirectory = IOEx.GetParentDirectory(item2.m_To);
					if (!IOEx.DirectoryExist(parentDirectory))
					{
						IOEx.CreateDirectory(parentDirectory);
					}
					LogFactory.LogInstance.WriteInfo(string.Format("Copy file start, {0}", item2.m_From));
					if (0L == IOEx.FileCopy(item2.m_From, item2.m_To, false))
					{
						isHasErrorWhenCopyFile = true;
					}
					LogFactory.LogInstance.WriteInfo(string.Format("Copy file end, {0}", item2.m_From));
				}
				LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile end"));
				Util.ProgressManager.Instance.RestoreListItems_RestoreListCount(m_RestoreListGuid.Count().ToString());
			}
			catch (Exception ex)
			{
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
			IEnumerable<DbModel.ArcListItem> listItemsWhichIsFile = DbAccess.GetListItemsWhichIsFile(listId, listPid, 0);
			IEnumerable<DbModel.ArcFile> arcFilesByListPid = DbAccess.GetArcFilesByListPid(listId, listPid);
			foreach (DbModel.ArcListItem listItemInDb in listItemsWhichIsFile)
			{
				foreach (DbModel.ArcFile item in arcFilesByListPid.Where((DbModel.ArcFile m) => m.ListItemId == listItemInDb.Id))
				{
					AddFileInfo_For_FileWithVersion(item, listItemInDb);
				}
			}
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
				if (item.FileSystemObjectType == 1)
				{
					foreach (DbModel.ArcListItem item2 in DbAccess.GetArcListItemsInFolderByFileUrl(item.ParentListId, item))
					{
						foreach (DbModel.ArcFile item3 in DbAccess.GetArcFileByListPidAndListItemId(item.ParentListId, item2.ParentListPId, item2.Id))
						{
							AddFileInfo_For_FileWithVersion(item3, item);
						}
					}
					continue;
				}
				if (item.FileSystemObjectType != 0)
				{
					continue;
				}
				foreach (DbModel.ArcFile item4 in DbAccess.GetArcFileByListPidAndListItemId(item.ParentListId, item.ParentListPId, item.Id))
				{
					AddFileInfo_For_FileWithVersion(item4, item);
				}
				foreach (DbModel.ArcAttachment item5 in DbAccess.GetListItemAttachmentsByListPidAndListItemId(item.ParentListId, item.ParentListPId, item.Id))
				{
					AddFileInfo_For_Attachment(item5);
				}
			}
			if (!m_RestoreListGuid.Contains(listId))
			{
				m_RestoreListGuid.Add(listId);
			}
		}

		private IEnumerable<DbModel.ArcFileVersion> GetFileVersions(Guid listId, long filePid)
		{
			if (!_fileVersionCache.TryGetValue(listId, out var value))
			{
				value = new Dictionary<long, List<DbModel.ArcFileVersion>>();
				foreach (DbModel.ArcFileVersion fileVersionsOfList in DbAccess.GetFileVersionsOfList(listId))
				{
					if (!value.TryGetValue(fileVersionsOfList.FilePId, out var value2))
					{
						value2 = new List<DbModel.ArcFileVersion>(8);
						value.Add(fileVersionsOfList.FilePId, value2);
					}
					value2.Add(fileVersionsOfList);
				}
				_fileVersionCache.Add(listId, value);
			}
			if (!value.TryGetValue(filePid, out var value3))
			{
				return new List<DbModel.ArcFileVersion>(0);
			}
			return value3;
		}

		private DbModel.ArcListItem GetListItem(Guid listId, int listItemId)
		{
			if (!_folderIdToFolderItem.TryGetValue(listId, out var value))
			{
				value = CollectionUtil.Dic_ConvertToDictionary(DbAccess.GetArcListItemByType(listId, 1), (DbModel.ArcListItem m) => m.Id);
				_folderIdToFolderItem.Add(listId, value);
			}
			return value[listItemId];
		}

		protected string GetListItemDirUrl(DbModel.ArcListItem listItemInDb)
		{
			if (listItemInDb.FolderPId == 0)
			{
				return listItemInDb.FileDirUrl;
			}
			return GetListItemFileUrl(GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId));
		}

		protected string GetListItemFileUrl(DbModel.ArcListItem listItemInDb)
		{
			string text;
			if (listItemInDb.FolderPId == 0)
			{
				text = listItemInDb.FileDirUrl;
			}
			else
			{
				DbModel.ArcListItem listItem = GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId);
				text = GetListItemFileUrl(listItem);
			}
			return $"{text}/{listItemInDb.FileName}";
		}

		private void AddFileInfo_For_FileWithVersion(DbModel.ArcFile arcFile, DbModel.ArcListItem arcListItem)
		{
			string fileName = arcFile.Name;
			string fileDir;
			if (arcListItem.FileSystemObjectType == 1)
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
			double latestMajorVersion = GetLatestMajorVersion(listAllVersions);
			if (latestMajorVersion != -1.0)
			{
				listLatestMajorFiles.Add(GetCopyFileInfo(fileDir, fileName, $"{latestMajorVersion}.0"));
			}
			if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.All)
			{
				foreach (CopyFileInfo item in listAllFiles)
				{
					AddToRestoreFilesList(item);
				}
			}
			else if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.Latest)
			{
				foreach (CopyFileInfo item2 in listLatestFiles)
				{
					AddToRestoreFilesList(item2);
				}
			}
			else if (m_RestoreOption.VersionOption == EvroZa.Restore.RestoreVersionOption.LatestMajor)
			{
				foreach (CopyFileInfo item3 in listLatestMajorFiles)
				{
					AddToRestoreFilesList(item3);
				}
			}
		}

		private CopyFileInfo GetCopyFileInfo(string fileDir, string fileName, string fileVersion)
		{
			CopyFileInfo copyFileInfo = new CopyFileInfo();
			copyFileInfo.m_From = $"{m_LocalSession}{fileDir}\\{fileVersion}_{fileName}";
			copyFileInfo.m_To = $"{m_LocalDestFolder}{fileDir}\\{fileVersion}_{fileName}";
			copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
			copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");
			return copyFileInfo;
		}

		private double GetLatestMajorVersion(List<double> listAllVersions)
		{
			double num = -1.0;
			int num2 = 0;
			int i = 0;
			while (i < listAllVersions.Count)
			{
				double num3 = listAllVersions[i];
				num2 = (int)num3;
				if (num3 - (double)num2 > 0.0)
				{
					listAllVersions.Remove(num3);
				}
				else
				{
					if (num3 > num)
					{
						num = num3;
					}
					i++;
				}
			}
			return num;
		}

		private void AddFileInfo_For_Attachment(DbModel.ArcAttachment attachment)
		{
			CopyFileInfo copyFileInfo = new CopyFileInfo();
			string text = attachment.ServerRelativeUrl;
			text.LastIndexOf('/');
			copyFileInfo.m_From = $"{m_LocalSession}{text}";
			copyFileInfo.m_To = $"{m_LocalDestFolder}{text}";
			copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
			copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");
			copyFileInfo.m_To = ChangePathFromItemIdToItemDisplayName(copyFileInfo.m_To, attachment);
			AddToRestoreFilesList(copyFileInfo);
		}

		private string ChangePathFromItemIdToItemDisplayName(string fileFullPath, DbModel.ArcAttachment attachment)
		{
			string text = fileFullPath;
			foreach (DbModel.ArcListItem item in DbAccess.GetListItemsByListPidAndItelId(attachment.ListId, attachment.ListPId, attachment.ListItemId))
			{
				string displayName = item.DisplayName;
				string fileName = attachment.FileName;
				text = IOEx.GetParentDirectory(fileFullPath);
				int num = text.LastIndexOfAny(new char[2] { '\\', '/' });
				text = text.Remove(num + 1);
				text = $"{text}{displayName}\\{fileName}";
			}
			return text;
		}

		private void AddToRestoreFilesList(CopyFileInfo copyFileInfo)
		{
			bool flag = false;
			foreach (CopyFileInfo item in m_listRestoreFilesFromTo)
			{
				if (item.m_From == copyFileInfo.m_From && item.m_To == copyFileInfo.m_To)
				{
					flag = true;
				}
			}
			if (!flag)
			{
				m_listRestoreFilesFromTo.Add(copyFileInfo);
			}
		}
	}
}
