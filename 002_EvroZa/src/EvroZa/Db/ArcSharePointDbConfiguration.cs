using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace EvroZa.Db
{
    /// <summary>
    /// Registers the SQLite provider of the catalog; EF finds it in the assembly of the catalog contexts.
    /// </summary>
    public class ArcSharePointDbConfiguration : DbConfiguration
    {
        public ArcSharePointDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }
}
