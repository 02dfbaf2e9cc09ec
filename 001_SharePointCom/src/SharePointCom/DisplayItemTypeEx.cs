/*
 * Converts DisplayItemType values to type strings and tests type strings against them. A type
 * string is the enum's integer value written in decimal. The set of site type strings is built
 * lazily on first use. Building it is guarded by double-checked locking on _obj.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace SharePointCom
{
    public static class DisplayItemTypeEx
    {
        public static readonly string FolderTypeStr = DisplayItemType.Folder.GetTypeString();

        private static HashSet<string> _siteTypeHash = null;

        /// <summary>
        /// Returns the decimal integer rather than the enum name, so IsSite and IsFolder only match
        /// strings in that numeric form.
        /// </summary>
        public static string GetTypeString(this DisplayItemType type)
        {
            return ((int)type).ToString();
        }

        public static HashSet<string> SiteTypeHash
        {
            get
            {
                if (_siteTypeHash == null)
                {
                    lock (_obj)
                    {
                        // This is checked again inside the lock so only one thread builds the set,
                        // and the set is filled in a local before being assigned, so readers never
                        // see it half-filled.
                        if (_siteTypeHash == null)
                        {
                            HashSet<string> siteTypeHash = new HashSet<string>();
                            siteTypeHash.Add(DisplayItemType.RootSite.GetTypeString());
                            siteTypeHash.Add(DisplayItemType.SubSite.GetTypeString());
                            _siteTypeHash = siteTypeHash;
                        }
                    }
                }
                return _siteTypeHash;
            }
        }

        public static bool IsSite(this string typeStr)
        {
            return SiteTypeHash.Contains(typeStr);
        }


        public static bool IsFolder(this string typeStr)
        {
            return FolderTypeStr == typeStr;
        }

        private static Object _obj = new object();

        public static bool IsInValidListBaseTemplate(this int baseTemplateType)
        {
            // This is strictly greater than, so 8000 itself returns false.
            return baseTemplateType > 8000;
        }

    }
}
