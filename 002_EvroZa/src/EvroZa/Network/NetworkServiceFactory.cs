/*
 * Creates the network service objects from a root URL, handing back a new concrete instance on
 * each call behind an interface. DefaultArcWebServiceForBackup serves both the client-data and the
 * metadata web-service interfaces. DefaultArcListServiceForBackup does the same for the two
 * list-service interfaces. Callers can therefore hold different interfaces that come from one
 * implementation class.
 */
using Pellara.Office365.Util;
using EvroZa.Service;
using EvroZa.Model;

namespace EvroZa.Network
{
    public class NetworkServiceFactory
    {
        public static IArcWebService NewWebServiceForTree(UriEx rootUrl)
        {
            return new DefaultArcWebServiceForTree(rootUrl);
        }
        public static IArcWebServiceForClientData NewArcWebServiceForBackupClientdata(UriEx rootUrl)
        {
            return new DefaultArcWebServiceForBackup(rootUrl);
        }
        public static IArcListServiceForMetaData NewArcListServiceForBackupMetadata(UriEx rootUrl)
        {
            return new DefaultArcListServiceForBackup(rootUrl);
        }
        /// <summary>
        /// Internal, and the only factory method that needs no root URL, because the converter is
        /// built without one.
        /// </summary>
        internal static IDataConvertToArc NewDataConvertForArc()
        {
            return new DataConvertToArc();
        }
        public static IArcListServiceForClientData NewArcListServiceForBackupClientdata(UriEx rootUrl)
        {
            return new DefaultArcListServiceForBackup(rootUrl);
        }
        public static IArcWebServiceForMetaData NewArcWebServiceForBackupMetadata(UriEx rootUrl)
        {
            return new DefaultArcWebServiceForBackup(rootUrl);
        }
        /// <summary>
        /// The list-item file service is the only one that also needs a root folder, which it
        /// receives alongside the URL.
        /// </summary>
        public static IArcListItemFileServiceForBackup NewArcListItemFileServiceForBackup(UriEx rootUrl, string rootFolder)
        {
            return new DefaultArcListItemFileServiceForBackup(rootUrl, rootFolder);
        }
    }
}
