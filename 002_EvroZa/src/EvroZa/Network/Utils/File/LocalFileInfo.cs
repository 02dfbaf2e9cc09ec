/*
 * Holds the path, name, version text and modified time of a local copy of a file, decides from the
 * version text whether it is a major version, and formats byte counts as readable sizes.
 */
using Pellara.Office365.Log;
using System;

namespace EvroZa.Network.Utils.File
{
    public class LocalFileInfo
    {
        public string m_LocalFilePath;

        public string m_Version;

        public string m_LocalFileName;

        public DateTime m_Modified;

        /// <summary>
        /// Reads the part after the last dot: "3.0" gives 0 and counts as major, while "3.2" gives
        /// 2 and does not. With no dot, LastIndexOf returns -1, so the whole text is parsed and "4"
        /// is not major. Text that is not a number counts as major. A null version throws inside
        /// the try, is logged and returns false.
        /// </summary>
        public bool IsMajorVersion()
        {
            bool bMajor = false;
            try
            {
                int start = m_Version.LastIndexOf('.');
                string temp = m_Version.Substring(start + 1);
                int i = -1;
                if (int.TryParse(temp, out i))
                {
                    if (i == 0)
                    {
                        bMajor = true;
                    }
                    else
                    {
                        bMajor = false;
                    }
                }
                else
                {
                    bMajor = true;
                }
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteError("IsMajorCheckIn exception, ex.Message:{0}", e.Message);
                bMajor = false;
            }
            return bMajor;
        }
    }

    /// <summary>
    /// Integer division picks the unit: 1500 bytes gives 1500/1024 = 1, so it is not Bytes, but
    /// 1500/1048576 = 0, so it is KB, printed as 1500/1024f with n1 as "1.5 KB". Negative input
    /// always lands in Bytes, and n1 uses the current culture's separators.
    /// </summary>
    public class ConvertByte
    {
        //1 byte=8bit 
        //1 KB=1024 byte 
        //1 MB=1024 KB 
        //1 G=1024 M

        public static string Convert(long int64Byte)
        {
            string result = null;
            if ((int64Byte / 1024) == 0)
            {
                result = int64Byte.ToString() + " Bytes";
            }
            else if ((int64Byte / (1024 * 1024)) == 0)
            {
                result = string.Format("{0:n1} KB", (int64Byte / 1024f));
            }
            else if ((int64Byte / (1024 * 1024 * 1024)) == 0)
            {
                result = string.Format("{0:n1} MB", ((int64Byte / 1024f) / 1024));
            }
            else
            {
                result = string.Format("{0:n1} GB", (((int64Byte / 1024f) / 1024) / 1024));
            }
            return result;
        }
    }
}
