/*
 * Hands out increasing PIDs for rows written in bulk to SQLite, tracked per database name and per
 * table in one static map guarded by a lock on itself. InitIncrementPID loads the map from stored
 * "table=pid" strings. BatchInsert reads and advances the map while inserting. UpdateIncrementPID
 * turns the map back into strings and passes new and changed records to a writer the caller
 * supplies. Calling Init before the inserts and Update after them makes the PIDs of one run the
 * floor for the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace Pellara.Office365.Exchange.DbUtil
{
    /// <summary>
    /// Gives out the PIDs of rows written in bulk, per database file and table, so that PIDs go on growing across runs.
    /// </summary>
    public static class TableInformationForSqlite
    {
        /// <summary>
        /// Record made here only for databases that have no stored entry yet; UpdateIncrementPID
        /// hands these to addItems as new items.
        /// </summary>
        private class IncrementalPid : IIncrementalPid
        {
            public string DbName { get; set; }
            public string DbIncrementStringValue { get; set; }
        }

        // database name -> table -> last PID given out
        private static readonly Dictionary<string, Dictionary<string, long>> _lastPids = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces the whole map with what getDbAccessFunc returns. Entries that are not
        /// "name=number" are skipped silently, e.g. "Mail=12;Bad;Cal=x" keeps only Mail=12.
        /// </summary>
        public static void InitIncrementPID(Func<IEnumerable<IIncrementalPid>> getDbAccessFunc)
        {
            lock (_lastPids)
            {
                _lastPids.Clear();
                foreach (var item in getDbAccessFunc())
                {
                    // Registers the database even when its string is null or empty, so it still
                    // takes part in the later write-back.
                    var tables = GetTables(item.DbName);
                    foreach (var pair in (item.DbIncrementStringValue ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] parts = pair.Split('=');
                        long pid;
                        if (parts.Length == 2 && long.TryParse(parts[1], out pid))
                        {
                            // SetLastPid keeps the larger value, so a table listed twice, as in
                            // "A=5;A=3", ends at 5.
                            SetLastPid(tables, parts[0], pid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each database in the map is joined into "table=pid" pairs separated by ';' and matched
        /// to a stored record by name, ignoring case. Unknown names become new records, changed
        /// ones are overwritten in place and passed as updates, and unchanged ones are left out.
        /// addItems runs inside the lock, so no insert can move a PID while the records are
        /// written. Stored records for databases missing from the map are neither passed nor
        /// removed.
        /// </summary>
        public static void UpdateIncrementPID(Func<IEnumerable<IIncrementalPid>> getDbAccessFunc, Action<IEnumerable<IIncrementalPid>, IEnumerable<IIncrementalPid>> addItems)
        {
            lock (_lastPids)
            {
                var itemsInDb = getDbAccessFunc().ToList();
                var newItems = new List<IIncrementalPid>();
                var updateItems = new List<IIncrementalPid>();
                foreach (var db in _lastPids)
                {
                    // The result is compared as text, so the same pairs in another order count as
                    // a change.
                    string value = string.Join(";", db.Value.Select(t => t.Key + "=" + t.Value));
                    var item = itemsInDb.FirstOrDefault(m => string.Equals(m.DbName, db.Key, StringComparison.OrdinalIgnoreCase));
                    if (item == null)
                    {
                        newItems.Add(new IncrementalPid { DbName = db.Key, DbIncrementStringValue = value });
                    }
                    else if (item.DbIncrementStringValue != value)
                    {
                        item.DbIncrementStringValue = value;
                        updateItems.Add(item);
                    }
                }
                addItems(newItems, updateItems);
            }
        }

        /// <summary>
        /// Inserts the items into the table; if isSetPid, each gets the next PID of the table, written back to the item.
        /// </summary>
        public static void BatchInsert<T>(SQLiteConnection connection, string tableName, string dbName, IEnumerable<T> items, bool isSetPid)
        {
            // Items are materialized once because they are enumerated twice, to stamp PIDs and
            // then to insert, and the stamped objects must be the ones inserted.
            items = items as IList<T> ?? items.ToList();
            // Columns are the public read-write properties without NotMapped whose type GetDbType
            // can map; any other property is left out of the insert.
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null && GetDbType(p.PropertyType).HasValue)
                .ToList();
            PropertyInfo pidProperty = typeof(T).GetProperty("PID");

            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }

            // The next PID is the larger of the map's last value and the table's current max(PID),
            // so PIDs of rows already in the table are not reused. With map 10, table max 14 and
            // three items, the items get 15, 16 and 17, and the map becomes 17.
            long lastPid;
            lock (_lastPids)
            {
                var tables = GetTables(dbName);
                // lastPid stays 0 when the table is not in the map.
                tables.TryGetValue(tableName, out lastPid);
                using (var command = new SQLiteCommand(string.Format("select max(PID) from [{0}]", tableName), connection))
                {
                    object max = command.ExecuteScalar();
                    if (max != null && max != DBNull.Value)
                    {
                        lastPid = Math.Max(lastPid, Convert.ToInt64(max));
                    }
                }

                // Without isSetPid nothing is stamped and the map is unchanged, though max(PID) is
                // still read.
                if (isSetPid)
                {
                    foreach (var item in items)
                    {
                        pidProperty.SetValue(item, ++lastPid);
                    }
                    SetLastPid(tables, tableName, lastPid);
                }
            }

            // Only PID reservation happens under the lock. One command is reused for every row,
            // with its parameters added in the order of properties, so Parameters[i] matches
            // properties[i].
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = string.Format("insert into [{0}] ({1}) values ({2})", tableName,
                    string.Join(", ", properties.Select(p => "[" + p.Name + "]")),
                    string.Join(", ", properties.Select(p => "@" + p.Name)));
                foreach (var property in properties)
                {
                    command.Parameters.Add(new SQLiteParameter("@" + property.Name, GetDbType(property.PropertyType).Value));
                }
                foreach (var item in items)
                {
                    for (int i = 0; i < properties.Count; i++)
                    {
                        // Null property values are sent as DBNull.
                        command.Parameters[i].Value = properties[i].GetValue(item) ?? DBNull.Value;
                    }
                    // Each row runs as its own ExecuteNonQuery; this method opens no transaction.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the table map of dbName, adding an empty one first; every caller already holds
        /// the lock on _lastPids.
        /// </summary>
        private static Dictionary<string, long> GetTables(string dbName)
        {
            Dictionary<string, long> tables;
            if (!_lastPids.TryGetValue(dbName, out tables))
            {
                tables = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                _lastPids.Add(dbName, tables);
            }
            return tables;
        }

        /// <summary>
        /// Only raises a table's PID and never lowers it.
        /// </summary>
        private static void SetLastPid(Dictionary<string, long> tables, string tableName, long pid)
        {
            long old;
            if (!tables.TryGetValue(tableName, out old) || old < pid)
            {
                tables[tableName] = pid;
            }
        }

        /// <summary>
        /// Maps a CLR type, with Nullable unwrapped, to a DbType: enums go as Int32 and float as
        /// Double. Null means the property is not a column.
        /// </summary>
        private static DbType? GetDbType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum || type == typeof(int)) return DbType.Int32;
            if (type == typeof(long)) return DbType.Int64;
            if (type == typeof(short)) return DbType.Int16;
            if (type == typeof(byte)) return DbType.Byte;
            if (type == typeof(bool)) return DbType.Boolean;
            if (type == typeof(string)) return DbType.String;
            if (type == typeof(Guid)) return DbType.Guid;
            if (type == typeof(DateTime)) return DbType.DateTime;
            if (type == typeof(double) || type == typeof(float)) return DbType.Double;
            if (type == typeof(decimal)) return DbType.Decimal;
            if (type == typeof(byte[])) return DbType.Binary;
            return null;
        }
    }
}
