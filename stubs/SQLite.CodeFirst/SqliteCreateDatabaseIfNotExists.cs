// Stands in for SQLite.CodeFirst (not served by any registry): SqliteCreateDatabaseIfNotExists creates the tables,
// primary keys and indexes of an EF6 model in a new SQLite file and leaves an existing file alone.
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace SQLite.CodeFirst
{
    public class SqliteCreateDatabaseIfNotExists<TContext> : IDatabaseInitializer<TContext> where TContext : DbContext
    {
        private const string IndexAnnotationName = "http://schemas.microsoft.com/ado/2013/11/edm/customannotation:Index";

        protected DbModelBuilder ModelBuilder { get; private set; }

        private readonly bool _nullByteFileMeansNotExisting;

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder)
            : this(modelBuilder, false)
        {
        }

        public SqliteCreateDatabaseIfNotExists(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
        {
            // The builder is stored but never read here. Tables come from the context's
            // store-space metadata, whereas the library builds its model from this builder.
            ModelBuilder = modelBuilder;
            _nullByteFileMeansNotExisting = nullByteFileMeansNotExisting;
        }

        public virtual void InitializeDatabase(TContext context)
        {
            string fileName = new SQLiteConnectionStringBuilder(context.Database.Connection.ConnectionString).DataSource;
            FileInfo file = new FileInfo(fileName);
            if (file.Exists && (!_nullByteFileMeansNotExisting || file.Length > 0))
            {
                return;
            }
            if (file.Directory != null && !file.Directory.Exists)
            {
                file.Directory.Create();
            }

            MetadataWorkspace workspace = ((IObjectContextAdapter)context).ObjectContext.MetadataWorkspace;
            StringBuilder sql = new StringBuilder();
            foreach (EntitySet set in workspace.GetItems<EntityContainer>(DataSpace.SSpace).SelectMany(c => c.EntitySets))
            {
                AppendTable(sql, set);
            }
            context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, sql.ToString());
        }

        private static void AppendTable(StringBuilder sql, EntitySet set)
        {
            string table = set.Table ?? set.Name;
            EntityType type = set.ElementType;
            List<string> keys = type.KeyProperties.Select(p => p.Name).ToList();
            bool identityKey = keys.Count == 1 && type.KeyProperties[0].StoreGeneratedPattern == StoreGeneratedPattern.Identity;

            List<string> columns = new List<string>();
            foreach (EdmProperty property in type.Properties)
            {
                if (identityKey && property.Name == keys[0])
                {
                    columns.Add(string.Format("[{0}] INTEGER PRIMARY KEY AUTOINCREMENT", property.Name));
                }
                else
                {
                    columns.Add(string.Format("[{0}] {1}{2}", property.Name, property.TypeName, property.Nullable ? "" : " NOT NULL"));
                }
            }
            if (!identityKey && keys.Count > 0)
            {
                columns.Add(string.Format("PRIMARY KEY ({0})", string.Join(", ", keys.Select(k => "[" + k + "]"))));
            }
            // No FOREIGN KEY clauses are written for associations, unlike SQLite.CodeFirst, which
            // adds foreign key constraints to the tables it creates.
            sql.AppendFormat("CREATE TABLE [{0}] ({1});\n", table, string.Join(", ", columns));

            var indexColumns = from property in type.Properties
                               from annotation in property.MetadataProperties.Where(m => m.Name == IndexAnnotationName)
                               let indexes = annotation.Value as IndexAnnotation
                               where indexes != null
                               from index in indexes.Indexes
                               select new { Column = property.Name, Index = index };
            foreach (var index in indexColumns.GroupBy(i => i.Index.Name ?? i.Column))
            {
                string[] names = index.OrderBy(i => i.Index.Order).Select(i => "[" + i.Column + "]").ToArray();
                sql.AppendFormat("CREATE {0}INDEX [IX_{1}_{2}] ON [{1}] ({3});\n",
                    index.Any(i => i.Index.IsUnique) ? "UNIQUE " : "", table, index.Key, string.Join(", ", names));
            }
        }
    }
}
