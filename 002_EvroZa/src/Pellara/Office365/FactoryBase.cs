/*
 * Gives the folder of the product's assemblies, the base for default paths such as the log folder.
 */
using System;
using System.IO;

namespace Pellara.Office365
{
    public class FactoryBase
    {
        /// <summary>
        /// Folder of the product's assemblies.
        /// </summary>
        public static string LibPath
        {
            get
            {
                // Location is empty for an assembly loaded without a file; the application's base
                // folder is used then.
                var location = typeof(FactoryBase).Assembly.Location;
                return string.IsNullOrEmpty(location) ? AppContext.BaseDirectory : Path.GetDirectoryName(location);
            }
        }
    }
}
