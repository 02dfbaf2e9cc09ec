/*
 * Moves file content between local disk and SharePoint through the client object model.
 * UploadFile_3 sends a local file in one Files.Add request when it fits in one block. Otherwise it
 * runs a chunked session of StartUpload, ContinueUpload and FinishUpload calls tied together by
 * one upload id. The three download methods mirror the server-relative URL under a local root
 * folder, run the transfer inside SharePointContextPool.ExecuteQuery, report progress to
 * ProgressManager and wrap failures in SharePointDownloadFileVersionException.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using EvroZa.Ex;
using EvroZa.Model;
using EvroZa.Util;
using Microsoft.SharePoint.Client;
using System;
using System.IO;

namespace EvroZa.Network.Utils.File
{
    public class FileUploadAndDownloadService
    {
        /// <summary>
        /// Returns the created file after a single-request upload, or the file looked up again by
        /// strFileServerRelativeUrl after a chunked upload. It returns null if the read loop ends
        /// before the uploaded total reaches the file size.
        /// </summary>
        public static Microsoft.SharePoint.Client.File UploadFile_3(Microsoft.SharePoint.Client.ClientContext ctx, Microsoft.SharePoint.Client.List parentList, string strFileServerRelativeUrl, Microsoft.SharePoint.Client.Folder parentFolder, LocalFileInfo localFileAndVersion, int fileChunkSizeInMB = 10)
        {
            string strLocalFileOfUpload = localFileAndVersion.m_LocalFilePath;

            // One id per call. StartUpload, each ContinueUpload and FinishUpload pass this same
            // value, so the server treats the chunks as one session.
            Guid uploadId = System.Guid.NewGuid();
            Microsoft.SharePoint.Client.File file;

            string strFileRef = string.Empty;
            // For example, the URL /sites/a/Docs/x/r.docx with folder /sites/a/Docs/x leaves
            // /r.docx. That result then goes through IOEx.GetFileName to become the Url passed to
            // Files.Add.
            if (parentFolder != null) strFileRef = strFileServerRelativeUrl.Replace(parentFolder.ServerRelativeUrl, string.Empty);
            else strFileRef = strFileServerRelativeUrl;
            strFileRef = IOEx.GetFileName(strFileRef);

            // With the default of 10 this is 10 * 1024 * 1024 = 10,485,760 bytes.
            // fileChunkSizeInMB must stay below 2048 for the product to fit in an int.
            int blockSize = fileChunkSizeInMB * 1024 * 1024; // Allow to upload every block with fileChunkSizeInMB MB size

            Microsoft.Win32.SafeHandles.SafeFileHandle fileHold = null;
            System.IO.FileStream LocalFileSourceStream = IOEx.CreateFileStream(strLocalFileOfUpload, false, out fileHold, IOExFileMode.Open, true, false);
            try
            {
                long fileSize = LocalFileSourceStream.Length;
                LogFactory.LogInstance.WriteInfo(string.Format("UploadFile_3, localfile:{0}, filesize:{1}", strLocalFileOfUpload, fileSize));
                // A file of exactly blockSize bytes still takes this single-request path; one byte
                // more sends it down the chunked path.
                if (fileSize <= blockSize)
                {
                    #region  small file upload 
                    FileCreationInformation fileInfo = new FileCreationInformation();
                    fileInfo.ContentStream = LocalFileSourceStream;
                    fileInfo.Url = strFileRef;
                    fileInfo.Overwrite = true;

                    // Without a parent folder the file goes to the list's root folder. Overwrite
                    // replaces an existing file of that name, and Load plus ExecuteQuery sends the
                    // add and fills in the returned file.
                    if (parentFolder != null) file = parentFolder.Files.Add(fileInfo);
                    else file = parentList.RootFolder.Files.Add(fileInfo);
                    ctx.Load(file);
                    ctx.ExecuteQuery();
                    return file;
                    #endregion
                } 

            // The chunked path is reached only when fileSize > blockSize. For example, with 10 MB
            // blocks a 25 MB file is read as 10, 10 and 5 MB. Those reads drive StartUpload,
            // ContinueUpload and FinishUpload in turn.
            using (BinaryReader br = new BinaryReader(LocalFileSourceStream))
            {
                byte[] buffer = new byte[blockSize];
                byte[] lastBuffer = null;
                long offset = 0;
                long uploaded = 0;
                int currentSize = 0;
                bool first = true;
                bool last = false;

                while ((currentSize = br.Read(buffer, 0, buffer.Length)) > 0)
                {
                    uploaded += currentSize;
                    // When the running total reaches fileSize, this read is the final one. Its
                    // bytes are copied into an array of exactly currentSize because buffer still
                    // holds older bytes beyond that length.
                    if (uploaded == fileSize)
                    {
                        last = true;
                        //We've reached the end of the file, save the bytes from the last stream for
                        //use later (so we can merge with last chunk's bytes)
                        lastBuffer = new byte[currentSize];
                        Array.Copy(buffer, 0, lastBuffer, 0, currentSize);
                    }

                    //checking is first block if first request StartUpload displayed at the bottom of the loop
                    if (first)
                    {
                        // The first chunk creates an empty file with Files.Add and opens the
                        // upload session on it. Both requests go out in the one ExecuteQuery
                        // below.
                        using (System.IO.MemoryStream contentStream = new System.IO.MemoryStream())
                        {
                            FileCreationInformation fileInfo = new FileCreationInformation() { ContentStream = contentStream, Overwrite = true, Url = strFileRef };
                            if (parentFolder != null) file = parentFolder.Files.Add(fileInfo);
                            else file = parentList.RootFolder.Files.Add(fileInfo);

                            using (System.IO.MemoryStream x = new System.IO.MemoryStream(buffer))
                            {
                                ClientResult<long> bytesUploaded = file.StartUpload(uploadId, x);
                                ctx.ExecuteQuery();

                                // The byte count the server reports becomes the offset that the
                                // next ContinueUpload or FinishUpload must pass.
                                offset = bytesUploaded.Value;
                            }
                            first = false;
                        }
                    }
                    else
                    {
                        //Get Reference to file and initiate upload
                        file = ctx.Web.GetFileByServerRelativeUrl(strFileServerRelativeUrl);
                        // Later chunks find the file by its full server-relative URL, so that URL
                        // must match where the first chunk's Files.Add placed it. The final chunk
                        // sends only lastBuffer's bytes.
                        if (last)
                        {
                            //Is Last Block One to return the file
                            using (System.IO.MemoryStream fs = new System.IO.MemoryStream(lastBuffer))
                            {
                                file = file.FinishUpload(uploadId, offset, fs);
                                ctx.ExecuteQuery();
                                return ctx.Web.GetFileByServerRelativeUrl(strFileServerRelativeUrl);
                            }
                        }
                        else
                        {
                            using (System.IO.MemoryStream fs = new System.IO.MemoryStream(buffer))
                            {
                                ClientResult<long> bytesUploaded = file.ContinueUpload(uploadId, offset, fs);
                                ctx.ExecuteQuery();
                                offset = bytesUploaded.Value;
                            }
                        }
                    }
                }
                }
            }
            finally
            {
                // Disposes the stream and then the handle from IOEx.CreateFileStream. This runs on
                // every path, including the early return after a small-file upload.
                if (LocalFileSourceStream != null)
                {
                    LocalFileSourceStream.Dispose();
                    LocalFileSourceStream = null;
                }
                
                if (fileHold != null)
                { 
                    fileHold.Dispose();
                    fileHold = null;
                }
            }

            // Reached only when the loop finishes without the running total ever equalling
            // fileSize.
            return null;
        }

        public static void DownloadFile_OneVersion(ClientContext cxt, FileVersion version, ListItem listItem, string strRootFolder, IArcList parentList, IArcWeb parentWeb)
        {
            // For example, /sites/a/Docs/r.docx becomes sites\a\Docs\r.docx. It is appended to
            // strRootFolder without a separator, so the root should end with one, and the parent
            // directory of the combined path is then created.
            string filename = listItem.File.ServerRelativeUrl.Replace('/', '\\').Trim('\\');
            string strParentFolder = string.Format("{0}{1}", strRootFolder, filename);
            strParentFolder = IOEx.GetParentDirectory(strParentFolder);
            IOEx.CreateDirectoryIfNotExist(strParentFolder);

            try
            {
                // The transfer runs as an action handed to SharePointContextPool.ExecuteQuery
                // together with a message template and its arguments.
                SharePointContextPool.ExecuteQuery(cxt, new Action<ClientContext>((context) =>
                {
                    ClientResult<System.IO.Stream> fileStream = null;
                    Microsoft.Win32.SafeHandles.SafeFileHandle fileHold = null;
                    string strDestFileName = null;
                    try
                    {
                        ProgressManager.Instance.FileDownloadStart(listItem.File.ServerRelativeUrl);
                        // fileStream.Value is filled only once context.ExecuteQuery has run.
                        fileStream = version.OpenBinaryStream();
                        context.ExecuteQuery();

                        // For example, version 2.0 of r.docx is written as 2.0_r.docx. Any
                        // existing file of that name is deleted first.
                        strDestFileName = IOEx.PathCombine(strParentFolder, string.Format("{0}_{1}", version.VersionLabel, listItem.File.Name));
                        if (IOEx.FileExist(strDestFileName))
                            IOEx.FileDelete(strDestFileName);
                        using (System.IO.FileStream destStream = IOEx.CreateFileStream(strDestFileName, false, out fileHold, Pellara.Office365.Exchange.Util.IOExFileMode.Create, false, false))
                        {
                            fileStream.Value.CopyTo(destStream);
                        }
                        ProgressManager.Instance.FileDownloadSuccess(listItem.File.ServerRelativeUrl, version.VersionLabel, version.Length, version.Size);
                    }
                    finally
                    {
                        // Disposes the downloaded stream and the local file handle even when the
                        // copy throws.
                        if (fileStream != null && fileStream.Value != null) fileStream.Value.Dispose();
                        if (fileHold != null) fileHold.Dispose();
                    }

                    return;
                }), @"Downloading [{0}] [{1}] file [{2}]'s version [{3}], length:[{4}]", parentList.Title, listItem.Id, listItem.File.Name, version.VersionLabel, ConvertByte.Convert(version.Length));
            }
            catch (Exception exx)
            {
                // Cancellation passes through unchanged. Any other error is wrapped with the file,
                // version, item, list and web ids.
                if (exx is System.OperationCanceledException)
                    throw;
    
                throw new SharePointDownloadFileVersionException(listItem.File.UniqueId, listItem.File.Title, version.ID, listItem.Id, parentList.Id, parentWeb.Id, exx);
            }
        }

        /// <summary>
        /// Uses the same folder layout as DownloadFile_OneVersion but reads the current content
        /// directly and names the copy after UIVersionLabel. Failures are wrapped with version id
        /// -1.
        /// </summary>
        public static void DownloadFile_LatestVersion(ClientContext cxt, ListItem listItem, string strRootFolder, IArcList parentList, IArcWeb parentWeb)
        {
            string filename = listItem.File.ServerRelativeUrl.Replace('/', '\\').Trim('\\');
            string strParentFolder = string.Format("{0}{1}", strRootFolder, filename);
            strParentFolder = IOEx.GetParentDirectory(strParentFolder);
            IOEx.CreateDirectoryIfNotExist(strParentFolder);

            try
            {
                SharePointContextPool.ExecuteQuery(cxt, new Action<ClientContext>((context) =>
                {
                    Microsoft.Win32.SafeHandles.SafeFileHandle fileHold = null;
                    string strDestFileName = null;
                    Microsoft.SharePoint.Client.FileInformation fi = null;
                    try
                    {
                        ProgressManager.Instance.FileDownloadStart(listItem.File.ServerRelativeUrl);
                        var fileRef = listItem.File.ServerRelativeUrl;
                        // Queued requests on cxt are executed before OpenBinaryDirect, which
                        // fetches the file with its own request outside the batch.
                        if (cxt.HasPendingRequest)
                            cxt.ExecuteQuery();
                        // Only '#' is escaped: /Docs/a#1.txt becomes /Docs/a%231.txt, so the
                        // character is not read as the start of a URL fragment.
                        fileRef = fileRef.Replace("#", "%23");
                        fi = Microsoft.SharePoint.Client.File.OpenBinaryDirect(cxt, fileRef);

                        strDestFileName = IOEx.PathCombine(strParentFolder, string.Format("{0}_{1}", listItem.File.UIVersionLabel, listItem.File.Name));
                        if (IOEx.FileExist(strDestFileName))
                            IOEx.FileDelete(strDestFileName);
                        using (System.IO.FileStream destStream = IOEx.CreateFileStream(strDestFileName, false, out fileHold, Pellara.Office365.Exchange.Util.IOExFileMode.Create, false, false))
                        {
                            fi.Stream.CopyTo(destStream);
                        }
                        // The size argument is 0 here, whereas the version download reports
                        // version.Size.
                        ProgressManager.Instance.FileDownloadSuccess(listItem.File.ServerRelativeUrl, listItem.File.UIVersionLabel, listItem.File.Length, 0);
                    }
                    finally
                    {
                        if (fi != null) fi.Stream.Dispose();
                        if (fileHold != null) fileHold.Dispose();
                    }

                    return;
                }), @"Downloading [{0}] [{1}] file [{2}]'s latest version, length:[{3}]", parentList.Title, listItem.Id, listItem.File.ServerRelativeUrl, ConvertByte.Convert(listItem.File.Length));
            }
            catch (Exception exx)
            {
                if (exx is System.OperationCanceledException)
                    throw;

                throw new SharePointDownloadFileVersionException(listItem.File.UniqueId, listItem.File.Title, -1, listItem.Id, parentList.Id, parentWeb.Id, exx);
            }
        }


        /// <summary>
        /// Saves an attachment under its own FileName, with no version prefix, in a folder that
        /// mirrors its server-relative path.
        /// </summary>
        public static void DownloadFile_Attachment(ClientContext cxt, Attachment attachment, string strRootFolder)
        {
            string filename = attachment.ServerRelativeUrl.Replace('/', '\\').Trim('\\');
            string strParentFolder = string.Format("{0}{1}", strRootFolder, filename);
            strParentFolder = IOEx.GetParentDirectory(strParentFolder);
            IOEx.CreateDirectoryIfNotExist(strParentFolder);

            // These are declared outside the action and captured by it, so fileRef keeps its
            // escaped form if the action runs again. Repeating the replace does no harm because
            // %23 contains no '#'.
            Microsoft.Win32.SafeHandles.SafeFileHandle fileHold = null;
            Microsoft.SharePoint.Client.FileInformation fi = null;
            System.IO.FileStream destStream = null;
            var fileRef = attachment.ServerRelativeUrl;
            try
            {
                SharePointContextPool.ExecuteQuery(cxt, new Action<ClientContext>((context) =>
                {
                    try
                    {
                        ProgressManager.Instance.FileDownloadStart(attachment.ServerRelativeUrl);

                        if (cxt.HasPendingRequest)
                            cxt.ExecuteQuery();

                        fileRef = fileRef.Replace("#", "%23");
                        fi = Microsoft.SharePoint.Client.File.OpenBinaryDirect(cxt, fileRef);
                        string strDestFileName = IOEx.PathCombine(strParentFolder, attachment.FileName);
                        if (IOEx.FileExist(strDestFileName))
                            IOEx.FileDelete(strDestFileName);
                        destStream = IOEx.CreateFileStream(strDestFileName, false, out fileHold, Pellara.Office365.Exchange.Util.IOExFileMode.Create, false, false);
                        fi.Stream.CopyTo(destStream);
                        // Reports "NULL(attachment)" as the version label and the written local
                        // file's length as the size.
                        ProgressManager.Instance.FileDownloadSuccess(attachment.ServerRelativeUrl, "NULL(attachment)", destStream.Length, 0);
                    }
                    finally
                    {
                        // The destination stream is closed before its handle is disposed.
                        if (destStream != null) destStream.Close();
                        if (fi != null) fi.Stream.Dispose();
                        if (fileHold != null) fileHold.Dispose();
                    }

                    return;
                }), @"Downloading attachment file:{0}", attachment.ServerRelativeUrl);
            }
            catch (Exception ex)
            {
                // Unlike the other two downloads, every error here is reported to ProgressManager
                // as a failure and wrapped, OperationCanceledException included. The wrapper gets
                // empty Guids and -1 for the ids.
                ProgressManager.Instance.FileDownloadFailed(attachment.ServerRelativeUrl, ex);
                throw new SharePointDownloadFileVersionException(System.Guid.Empty, attachment.FileName, -1, -1, System.Guid.Empty, System.Guid.Empty, ex);
            }
        }
    }
}
