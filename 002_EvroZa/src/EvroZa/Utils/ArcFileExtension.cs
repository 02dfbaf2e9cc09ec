/*
 * Builds local disk paths from SharePoint server-relative URLs by turning '/' into '\', trimming
 * edge separators and prefixing a root folder. A file's local name is its UIVersionLabel and Name
 * joined by '_'.
 */
using System;
using Pellara.Office365.Exchange.Util;

namespace EvroZa.Utils
{
    public static class ArcFileExtension
    {
        public static string GetFileLocalPath(this DbModel.ArcFile file, string fileRelativeUrl, string rootFolder, out string strParentFolder)
        {
            string tempUrl = fileRelativeUrl.Replace('/', '\\').Trim('\\');
            // The root is concatenated directly, so rootFolder must end with a separator.
            strParentFolder = string.Format("{0}{1}", rootFolder, tempUrl);
            strParentFolder = IOEx.GetParentDirectory(strParentFolder);
            return IOEx.PathCombine(strParentFolder, string.Format("{0}_{1}", file.UIVersionLabel, file.Name));
        }

        public static string GetFolderLocalPath(this string folderRelativeUrl, string rootFolder)
        {
            string tempUrl = folderRelativeUrl.Replace('/', '\\').Trim('\\');
            return string.Format("{0}{1}", rootFolder, tempUrl);
        }

        public static string GetRelativeName(string url)
        {
            // Returns everything before the last '/', so "a/b/c" gives "a/b". A URL with no '/'
            // makes Substring throw ArgumentOutOfRangeException.
            return url.Substring(0, url.LastIndexOf("/"));
        }
    }
}
