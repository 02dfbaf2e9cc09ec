using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Pellara.Office365.Exchange.Util
{
    public enum IOExFileMode
    {
        Open,
        OpenExisting,
        Create
    }

    /// <summary>
    /// File system helpers. Paths built with '\' work on Linux too: the separators are turned into '/' there.
    /// The longPath flags asked for \\?\ prefixes on old Windows; .NET handles long paths itself, so they are kept only for the callers.
    /// </summary>
    public static class IOEx
    {
        private static string Norm(string path)
        {
            if (path == null || Path.DirectorySeparatorChar == '\\')
            {
                return path;
            }
            return path.Replace('\\', '/');
        }

        /// <summary>
        /// Makes a destination or session folder given by the host an absolute path of this machine,
        /// ending with a separator: the workflows append relative paths to it.
        /// </summary>
        public static void SetMountVolPath(ref string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Norm(path))) + Path.DirectorySeparatorChar;
            }
        }

        public static string PathCombine(string path1, string path2)
        {
            path2 = Norm(path2 ?? string.Empty).TrimStart('/', '\\');
            return Path.Combine(Norm(path1 ?? string.Empty), path2);
        }

        public static string GetParentDirectory(string path, bool longPath = true)
        {
            return Path.GetDirectoryName(Norm(path).TrimEnd('/', '\\'));
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(Norm(path));
        }

        public static bool DirectoryExist(string path, bool longPath = true)
        {
            return Directory.Exists(Norm(path));
        }

        public static void CreateDirectory(string path, bool longPath = true)
        {
            Directory.CreateDirectory(Norm(path));
        }

        public static void CreateDirectoryIfNotExist(string path, bool longPath = true)
        {
            if (!DirectoryExist(path, longPath))
            {
                CreateDirectory(path, longPath);
            }
        }

        public static void DirectoryDelete(string path, bool longPath = true)
        {
            if (Directory.Exists(Norm(path)))
            {
                Directory.Delete(Norm(path), true);
            }
        }

        /// <summary>
        /// Moves a folder; throws when the source is missing.
        /// </summary>
        public static void DirectoryMove(string from, string to, bool longPath = true)
        {
            var parent = GetParentDirectory(to);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }
            Directory.Move(Norm(from), Norm(to));
        }

        public static bool FileExist(string path, bool longPath = true)
        {
            return File.Exists(Norm(path));
        }

        public static void FileDelete(string path, bool longPath = true)
        {
            if (File.Exists(Norm(path)))
            {
                File.Delete(Norm(path));
            }
        }

        /// <summary>
        /// Copies a file; returns 1 when copied and 0 when it failed.
        /// </summary>
        public static long FileCopy(string from, string to, bool overwrite)
        {
            try
            {
                File.Copy(Norm(from), Norm(to), overwrite);
                return 1L;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.LogFactory.LogInstance.WriteWarning(string.Format("Copy [{0}] to [{1}] failed: {2}", from, to, ex.Message));
                return 0L;
            }
        }

        /// <summary>
        /// Opens (Open, OpenExisting: for reading) or creates (Create: for writing) a file; the handle is given back to be freed with SafeHandleDisposal.
        /// </summary>
        public static FileStream CreateFileStream(string path, bool longPath, out SafeFileHandle handle, IOExFileMode mode = IOExFileMode.Open, bool shareRead = true, bool writeThrough = false)
        {
            var create = mode == IOExFileMode.Create;
            var stream = new FileStream(Norm(path), create ? FileMode.Create : FileMode.Open, create ? FileAccess.ReadWrite : FileAccess.Read,
                shareRead ? FileShare.Read : FileShare.None, 4096, writeThrough ? FileOptions.WriteThrough : FileOptions.None);
            handle = stream.SafeFileHandle;
            return stream;
        }

        public static void SafeHandleDisposal(SafeFileHandle handle)
        {
            if (handle != null && !handle.IsClosed)
            {
                handle.Dispose();
            }
        }
    }
}
