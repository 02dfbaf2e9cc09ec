using System;
using System.IO;

namespace Pellara.Office365.Exchange.Util
{
    public enum PlanType
    {
        Disk = 1
    }

    /// <summary>
    /// Local temporary folders of a job. A backup writes its catalog in a temporary folder and copies it to the destination at the end.
    /// </summary>
    public static class TempFolderObj
    {
        /// <summary>
        /// The trailing * also matches files that share the catalog's name, such as
        /// "X_Catalog.sqlite-journal", so they move together with the catalog.
        /// </summary>
        private const string CatalogFilePattern = "*_Catalog.sqlite*";

        private static string _rootTempFolder;

        public static void SetRootTempFolderName(PlanType planType)
        {
            // PlanType.Disk gives "<temp path>\Pellara\SP365_Disk", since the enum adds its name,
            // not its number.
            _rootTempFolder = Path.Combine(Path.GetTempPath(), "Pellara", "SP365_" + planType);
        }

        public static TempFolderForBackupObj NewBackupTempFolderObj()
        {
            // A root that was never set falls back to the Disk plan.
            if (_rootTempFolder == null)
            {
                SetRootTempFolderName(PlanType.Disk);
            }
            // The name is "Backup_" plus 14 digits of local time plus 32 hex digits, so jobs
            // started in the same second still get their own folders.
            return new TempFolderForBackupObj(Path.Combine(_rootTempFolder, string.Format("Backup_{0:yyyyMMddHHmmss}_{1:N}", DateTime.Now, Guid.NewGuid())));
        }

        public class TempFolderForBackupObj
        {
            private readonly string _folder;

            public TempFolderForBackupObj(string folder)
            {
                _folder = folder;
            }

            public string GetCurrentCatalogTempFolder()
            {
                // CreateDirectory works whether or not the folder exists, so every call returns
                // the same path.
                return Directory.CreateDirectory(Path.Combine(_folder, "Catalog")).FullName;
            }

            /// <summary>
            /// Copies the catalog of the last backup from the destination folder into the temporary catalog folder.
            /// </summary>
            public void CopyLastCatalogToTempFolder(string destFolder)
            {
                string catalogFolder = GetCurrentCatalogTempFolder();
                foreach (var file in Directory.GetFiles(destFolder, CatalogFilePattern))
                {
                    // Overwriting lets a second call replace files copied earlier into the same
                    // folder.
                    File.Copy(file, Path.Combine(catalogFolder, Path.GetFileName(file)), true);
                }
            }

            /// <summary>
            /// Copies the temporary catalog to the destination folder; returns the bytes copied.
            /// </summary>
            public long CopyTempToCurrentCatalog(string destFolder, bool overwrite, bool deleteTempFolder)
            {
                long totalSize = 0;
                // Creating the destination first means the first backup to a new folder does not
                // fail.
                Directory.CreateDirectory(destFolder);
                foreach (var file in Directory.GetFiles(GetCurrentCatalogTempFolder(), CatalogFilePattern))
                {
                    File.Copy(file, Path.Combine(destFolder, Path.GetFileName(file)), overwrite);
                    totalSize += new FileInfo(file).Length;
                }
                if (deleteTempFolder)
                {
                    // Removes the whole job folder, not only Catalog; a later call to
                    // GetCurrentCatalogTempFolder would make a new, empty Catalog folder.
                    Directory.Delete(_folder, true);
                }
                return totalSize;
            }
        }
    }
}
