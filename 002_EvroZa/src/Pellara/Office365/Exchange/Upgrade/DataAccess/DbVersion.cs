using System.IO;

namespace Pellara.Office365.Exchange.Upgrade.DataAccess
{
    /// <summary>
    /// Version of the backup catalog, kept in Version.log of the catalog folder (0: catalogs without Version.log).
    /// </summary>
    public static class DbVersion
    {
        public const string VersionFileName = "Version.log";
        public const int NewestDbVersion = 1;

        public static void WriteNewestDbVersionToFile(string versionFile)
        {
            File.WriteAllText(versionFile, NewestDbVersion.ToString());
        }

        internal static int ReadDbVersionFromFolder(string catalogFolder)
        {
            string versionFile = Path.Combine(catalogFolder, VersionFileName);
            return File.Exists(versionFile) ? int.Parse(File.ReadAllText(versionFile).Trim()) : 0;
        }
    }
}
