/*
 * Defines the Entity Framework contexts that map catalog tables onto one SQLite file per list id.
 * A shared base builds the connection from the folder and list id and holds the tables common to
 * both kinds. The web-level and list-level subclasses add their own DbSets and, in
 * OnModelCreating, register a SQLite.CodeFirst initializer that creates the schema when the
 * database does not yet exist. For a given folder and list id, both subclasses open the same file
 * name.
 */
using System;
using System.Data.Entity;
using System.Data.Common;
using System.Data.SQLite;
using Pellara.Office365.Exchange.Util;
using SQLite.CodeFirst;

namespace EvroZa.Db
{
    /// <summary>
    /// Web-level context: web structure plus change-token and incomplete-item tables.
    /// </summary>
    public class ArcSharePointDbContextInternal : ArcSharePointDbContextBaseInternal
    {
        internal ArcSharePointDbContextInternal(string folderName, Guid listId)
            : base(folderName, listId)
        {
        }

        public DbSet<DbModel.ArcList> ArcLists { get; set; }

        public DbSet<DbModel.ArcWeb> ArcWebs { get; set; }

        public DbSet<DbModel.ArcWebFieldsCollection> ArcWebFields { get; set; }

        public DbSet<DbModel.ArcWebFolderCollection> ArcWebFolders { get; set; }

        public DbSet<DbModel.ArcWebAvailableContentTypeCollection> ArcWebAvailableContentTypes { get; set; }

        public DbSet<DbModel.ArcWebAvailableFieldCollection> ArcWebAvailableFields { get; set; }

        public DbSet<DbModel.ArcWebContentTypeCollection> ArcWebContentTypes { get; set; }

        public DbSet<DbModel.ArcWebGroupCollection> ArcWebGroups { get; set; }

        public DbSet<DbModel.ArcWebUserCollection> ArcWebUsers { get; set; }

        public DbSet<DbModel.ArcWebRoleDefinition> ArcWebRoleDefinitions { get; set; }

        //increment update
        public DbSet<DbModel.ArcSiteChange> ArcSiteChanges { get; set; }

        public DbSet<DbModel.ArcWebChangeToken> ArcWebChanges { get; set; }

        public DbSet<DbModel.ArcWebIncomplete> ArcWebIncomplete { get; set; }

        public DbSet<DbModel.ArcListChangeToken> ArcListChanges { get; set; }

        public DbSet<DbModel.ArcListIncomplete> ArcListIncomplete { get; set; }

        public DbSet<DbModel.ArcListItemIncomplete> ArcListItemIncomplete { get; set; }

        public DbSet<DbModel.ArcFileIncomplete> ArcFileIncomplete { get; set; }
        
        /// <summary>
        /// Hands the model builder to the initializer, which creates tables from this model; a
        /// newly added DbSet therefore appears only in database files created afterwards.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new ArcSharePointDbInitialize(modelBuilder));
        }
    }

    /// <summary>
    /// List-level context: fields, views, items, attachments and files of one list.
    /// </summary>
    public class ArcSharePointListDbContextInternal : ArcSharePointDbContextBaseInternal
    {
        internal ArcSharePointListDbContextInternal(string dbFolder, Guid listId)
            : base(dbFolder, listId)
        {
        }

        public DbSet<DbModel.ArcListFieldCollection> ArcListFields { get; set; }

        public DbSet<DbModel.ArcListViewCollection> ArcListViews { get; set; }

        public DbSet<DbModel.ArcListContentTypeCollection> ArcListContentTypes { get; set; }

        public DbSet<DbModel.ArcListItem> ArcListItems { get; set; }

        public DbSet<DbModel.ArcAttachment> ArcAttachments { get; set; }

        public DbSet<DbModel.ArcListItemData> ArcListItemDatas { get; set; }

        public DbSet<DbModel.ArcFile> ArcFiles { get; set; }

        public DbSet<DbModel.ArcFileVersion> ArcFileVersions { get; set; }

        public DbSet<DbModel.ArcView> ArcViews { get; set; }


        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new ArcSharePointListDbInitialize(modelBuilder));
        }
    }

    public class ArcSharePointDbContextBaseInternal : DbContext
    {
        /// <summary>
        /// The connection string comes from GetConnectStr, and passing true hands the connection to
        /// the DbContext, which disposes it along with itself.
        /// </summary>
        protected ArcSharePointDbContextBaseInternal(string dbFolder, Guid listId)
            : base(new SQLiteConnection { ConnectionString = GetConnectStr(dbFolder, listId) }, true)
        {
            this.ListId = listId;
        }

        /// <summary>
        /// The wrappers read this for logging and for choosing the per-list lock.
        /// </summary>
        public readonly Guid ListId;

        /// <summary>
        /// 用来调试的
        /// </summary>
        /// <param name="message"></param>
        void WriteLog(string message)
        {
        }

        /// <param name="dbFolder">存储数据文件的目录</param>
        public static string GetConnectStr(string dbFolder, Guid listId)
        {
            // The file name is the list id in its default hyphenated form followed by
            // _Catalog.sqlite, so each list gets its own database file in dbFolder.
            string dbFileName = string.Format("{0}_{1}", listId, "Catalog.sqlite");
            string fileName = IOEx.PathCombine(dbFolder, dbFileName);

            // ForeignKeys turns on SQLite foreign-key enforcement for the connection; BinaryGUID =
            // false stores Guid values as text rather than 16-byte blobs.
            return new SQLiteConnectionStringBuilder
            {
                DataSource = fileName,
                ForeignKeys = true,
                BinaryGUID = false,
            }.ToString();
        }

        /// <summary>
        /// 销毁数据库连接
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(true);
        }

        /// <summary>
        /// Tables common to web and list databases: content types, fields, folders, users and
        /// groups.
        /// </summary>
        public DbSet<DbModel.ArcContentType> ArcContentTypes { get; set; }

        public DbSet<DbModel.ArcContentTypeFieldLinkCollection> ArcContentTypeFieldLinks { get; set; }

        public DbSet<DbModel.ArcContentTypeFieldCollection> ArcContentTypeFields { get; set; }

        public DbSet<DbModel.ArcField> ArcFields { get; set; }

        public DbSet<DbModel.ArcFolder> ArcFolders { get; set; }

        public DbSet<DbModel.ArcUser> ArcUsers { get; set; }

        public DbSet<DbModel.ArcGroup> ArcGroups { get; set; }

        public DbSet<DbModel.ArcUserGroupCollection> ArcUserGroups { get; set; }

        public DbSet<DbModel.ArcUserAlertCollection> ArcUserAlerts { get; set; }

        public DbSet<DbModel.ArcUserUserIdInfo> ArcUserUserIdInfos { get; set; }
    }

    /// <summary>
    /// Binds SQLite.CodeFirst schema creation to the web-level context; the second constructor
    /// passes the library's nullByteFileMeansNotExisting flag through unchanged.
    /// </summary>
    class ArcSharePointDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointDbContextInternal>
    {
        public ArcSharePointDbInitialize(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public ArcSharePointDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }
    }

    /// <summary>
    /// Same binding for the list-level context; OnModelCreating uses only the one-argument
    /// constructor.
    /// </summary>
    class ArcSharePointListDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointListDbContextInternal>
    {
        public ArcSharePointListDbInitialize(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public ArcSharePointListDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }
    }
}
