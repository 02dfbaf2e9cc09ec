/*
 * Declares an empty class; it has no members or behavior.
 */
using Pellara.Office365.Exchange.Util;
using System.IO;

namespace EvroZa.Network.Utils.File
{
    public class DirectoryUtil
    {
    }
}
