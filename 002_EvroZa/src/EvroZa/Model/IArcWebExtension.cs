using EvroZa.Model;
using System;

namespace EvroZa.Model
{
    /// <summary>
    /// Extension methods on IArcWeb.
    /// </summary>
    public static class IArcWebExtension {
        /// <summary>
        /// check the specified web is support
        /// </summary>
        /// <param name="web"></param>
        /// <param name="rootUrl"></param>
        /// <param name="adminName"></param>
        /// <returns>if current web doesn't in the current site, return false</returns>
        public static bool IsSupport(this IArcWeb web,Pellara.Office365.Util.UriEx rootUrl, string adminName) {
            // Plain substring test: any web whose url contains the root url counts as supported,
            // and adminName plays no part.
            if (web.Url.IndexOf(rootUrl) < 0)
            {
                return false;
            }

            return true;
        }
    }
}
