/*
 * Stages downloads in temporary files. InsertDownloadFile maps a final path to a new GUID-named
 * file inside a per-process folder under the system temp path and returns that temp path for the
 * writer. DownloadFinished, given the temp path, copies it to the final path, reports the size and
 * deletes the temp file. JobFinished removes the whole temp folder. Two dictionaries, guarded by
 * one lock, keep the final-to-temp and temp-to-final mappings as exact mirrors of each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Util;
using Pellara.Office365.Log;

namespace EvroZa.Network.Utils.File
{
    public class FileUtil
    {
        private static object _obj = new object();

        private static object _singleThreadLock = new object();

        private static object _obj_for_dictionary = new object();

        private static Dictionary<string, string> dictionary_finalfilepath_tempfilepath = new Dictionary<string, string>();

        private static Dictionary<string, string> dictionary_tempfilepath_finalfilepath = new Dictionary<string, string>();

        private static string _tempFolderRoot;

        public static string InsertDownloadFile(string downloadFilePath)
        {
            string finalFilePath = downloadFilePath;
            string tempFilePath = null;

            lock (_obj_for_dictionary)
            {
                // A final path that was already registered and never finished has its mapping
                // dropped and both its old final and temp files deleted before a new temp path is
                // issued. Errors during this cleanup are ignored.
                if (dictionary_finalfilepath_tempfilepath.TryGetValue(finalFilePath, out tempFilePath))
                {//清理历史数据
                    try
                    {
                        dictionary_finalfilepath_tempfilepath.Remove(finalFilePath);
                        dictionary_tempfilepath_finalfilepath.Remove(tempFilePath);

                        if (IOEx.FileExist(finalFilePath))
                        {
                            IOEx.FileDelete(finalFilePath);
                        }

                        if (IOEx.FileExist(tempFilePath))
                        {
                            IOEx.FileDelete(tempFilePath);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                //根路径不会变
                tempFilePath = IOEx.PathCombine(TempFolderRoot, GetTempFileName());

                dictionary_finalfilepath_tempfilepath.Add(finalFilePath, tempFilePath);
                dictionary_tempfilepath_finalfilepath.Add(tempFilePath, finalFilePath);
            }
            return tempFilePath;
        }

        public static void DownloadFinished(string tempFilePath, out long lFileSize)
        {
            // The copy runs inside the dictionary lock, so concurrent completions and new
            // registrations wait for each other. An unknown temp path does nothing and leaves
            // lFileSize at 0.
            lock (_obj_for_dictionary)
            {
                lFileSize = 0;
                string finalFilePath;
                if (dictionary_tempfilepath_finalfilepath.TryGetValue(tempFilePath, out finalFilePath))
                {
                    SafeFileHandle handle = null;
                    SafeFileHandle handleTempFile = null;
                    FileStream f1 = null;
                    FileStream f2 = null;
                    try
                    {
                        // The mappings are removed before copying, so a failed copy still
                        // unregisters the download, and the finally block still deletes the temp
                        // file.
                        dictionary_tempfilepath_finalfilepath.Remove(tempFilePath);
                        dictionary_finalfilepath_tempfilepath.Remove(finalFilePath);

                        if (IOEx.FileExist(tempFilePath))
                        {
                            using (f1 = IOEx.CreateFileStream(tempFilePath, false, out handleTempFile, IOExFileMode.OpenExisting, true))
                            {
                                using (f2 = IOEx.CreateFileStream(finalFilePath, false, out handle, IOExFileMode.Create))
                                {
                                    f1.CopyTo(f2);
                                    // The size is the length of the destination after the copy,
                                    // which is 0 when the temp file no longer exists.
                                    lFileSize = f2.Length;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        IOEx.SafeHandleDisposal(handle);
                        IOEx.SafeHandleDisposal(handleTempFile);
                        if (IOEx.FileExist(tempFilePath))
                        {
                            IOEx.FileDelete(tempFilePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the temp folder and ignores any error, for example when the folder was never
        /// created or a file is still open.
        /// </summary>
        public static void JobFinished()
        {
            try
            {
                IOEx.DirectoryDelete(TempFolderRoot);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Created on first use as SP_ plus a GUID under Path.GetTempPath, under a double-checked
        /// lock, and reused for the rest of the process.
        /// </summary>
        private static string TempFolderRoot
        {
            get
            {
                if (String.IsNullOrEmpty(_tempFolderRoot))
                {
                    lock (_obj)
                    {
                        if (String.IsNullOrEmpty(_tempFolderRoot))
                        {
                            string root = Path.GetTempPath();
                            string folderName = "SP_" + Guid.NewGuid().ToString();

                            root = IOEx.PathCombine(root, folderName);

                            if (!IOEx.DirectoryExist(root))
                            {
                                IOEx.CreateDirectory(root);
                            }
                            _tempFolderRoot = root;
                        }
                    }
                }

                return _tempFolderRoot;
            }
        }

        private static string GetTempFileName()
        {
            string fileName = Guid.NewGuid().ToString();
            return fileName;
        }
    }
}
