/*
 * Parses newline-separated restore option text into a RestoreOption that holds the conflict
 * handling, the version selection and a new-name flag, matching each line by its prefix and
 * looking its value up in a fixed table.
 */
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Restore
{
    public class RestoreOption
    {
        private static char[] _split = "\n".ToCharArray();
        private static char[] _optionNameValueSplit = ":".ToCharArray();

        private static string _optionNameConflict = "ConflictOption:";
        private static string _optionNameRestoreVersion = "RestoreVersion:";
        private static string _optionNameNewName = "RestoreWithNewName:";

        /// <summary>
        /// Keys are exact lowercase values, and 'replace' maps to OverWrite.
        /// </summary>
        private static Dictionary<string, RestoreConflictOption> _conflictDic = new Dictionary<string, RestoreConflictOption>()
        {
            {"append", RestoreConflictOption.Append}
            ,{"replace", RestoreConflictOption.OverWrite}
            ,{"skip", RestoreConflictOption.Skip}
        };

        private static Dictionary<string, RestoreVersionOption> _versionOptionDic = new Dictionary<string, RestoreVersionOption>()
        {
            {"all", RestoreVersionOption.All}
            ,{"latest", RestoreVersionOption.Latest}
            ,{"latestmajor", RestoreVersionOption.LatestMajor}
        };

        /// <summary>
        /// Parse options string which is sent from the backup console.
        /// </summary>
        /// <param name="options">Options string, one option per line. E.g., ConflictOption:replace and RestoreVersion:all</param>
        public static RestoreOption GetFromString(string options)
        {
            // Splits on '\n' only and drops empty lines. Example:
            // 'ConflictOption:replace\nRestoreVersion:latest' gives two lines, OverWrite and
            // Latest, and optCount 2. Options that are not given keep their default values.
            var vSplit = options.Split(_split, StringSplitOptions.RemoveEmptyEntries);
            var restoreOpt = new RestoreOption();
            int optCount = 0;
            foreach (var item in vSplit)
            {
                // Prefixes are tested in this order, so a line that contains more than one prefix
                // is taken as a conflict option.
                if (item.IndexOf(_optionNameConflict) >= 0)
                {
                    // Conflict option
                    try
                    {
                        // Replace removes the prefix wherever it appears in the line. A value that
                        // is not an exact key, such as 'Replace' or one ending in a carriage
                        // return, throws KeyNotFoundException and falls back to Append.
                        restoreOpt.ConflictOption = _conflictDic[item.Replace(_optionNameConflict, string.Empty)];
                    }
                    catch (Exception)
                    {
                        restoreOpt.ConflictOption = RestoreConflictOption.Append;
                        LogFactory.LogInstance.WriteWarning("Parse ConflictOption exception, use default Append");
                    }
                }
                else if (item.IndexOf(_optionNameRestoreVersion) >= 0)
                {
                    // Version option
                    try
                    {
                        // Same exact-key rule as above, with All as the fallback.
                        restoreOpt.VersionOption = _versionOptionDic[item.Replace(_optionNameRestoreVersion, string.Empty)];
                    }
                    catch (Exception)
                    {
                        restoreOpt.VersionOption = RestoreVersionOption.All;
                        LogFactory.LogInstance.WriteWarning("Parse VersionOption exception, use default All");
                    }
                }
                else if (item.IndexOf(_optionNameNewName) >= 0)
                {
                    // Convert.ToBoolean accepts 'true' or 'false' in any letter case and ignores
                    // surrounding whitespace. Any other value throws a FormatException, which is
                    // not caught here.
                    restoreOpt.RestoreWithNewName = Convert.ToBoolean(item.Replace(_optionNameNewName, string.Empty));
                }
                else
                {
                    // Any line with no known prefix rejects the whole string.
                    throw new NotSupportedException();
                }
                optCount++;

            }
            // Text with no non-empty line reaches this check with optCount 0 and is rejected.
            if (optCount >= 1)
            {
                return restoreOpt;
            }
            throw new NotSupportedException("Option count not right.");
        }
        public RestoreConflictOption ConflictOption { get; set; }
        public RestoreVersionOption VersionOption { get; set; }
        public bool RestoreWithNewName { get; set; }
    }

}
