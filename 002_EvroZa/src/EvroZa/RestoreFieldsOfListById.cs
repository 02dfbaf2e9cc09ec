/*
 * Maps SharePoint fields by their Guid Id so a list's fields can be restored. It caches the
 * server's field collections as dictionaries on first use. GetAvailableField and
 * GetDicFieldOfListInServer share the list-field cache, so whichever runs first fills it for the
 * other.
 */
using Pellara.Office365;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;

namespace EvroZa
{
    class RestoreFieldsOfListById : RestoreFieldsOfListBase<Guid>
    {
        /// <summary>
        /// Caches keyed by field Id. Each stays null until first requested, then is reused for the
        /// life of this object.
        /// </summary>
        private Dictionary<Guid, Field> _dicFieldOfListInServer, _dicAvailableFieldOfWebInServer, _dicFieldOfWebInServer;

        public RestoreFieldsOfListById(Db.ISharePointDbAccessForRestore dbAccess, List parentListInServer, DbModel.ArcList parentListInDb, Web parentWebInServer, Restore.IListServiceNetWorkForRestore listService)
            : base(dbAccess, parentListInServer, parentListInDb, parentWebInServer, listService)
        {
        }

        protected override Field GetAvailableField(Guid addField)
        {
            // Both web dictionaries are built together, so checking one of them is enough to know
            // whether the other exists.
            if (_dicAvailableFieldOfWebInServer == null)
            {
                _dicFieldOfWebInServer = CollectionUtil.Dic_ConvertToDictionary<Guid, Field>(ParentWebInServer.Fields, f => f.Id);
                _dicAvailableFieldOfWebInServer = CollectionUtil.Dic_ConvertToDictionary<Guid, Field>(ParentWebInServer.AvailableFields, f => f.Id);
            }
            if (_dicFieldOfListInServer == null)
            {
                _dicFieldOfListInServer = CollectionUtil.Dic_ConvertToDictionary<Guid, Field>(ParentListInServer.Fields, f => f.Id);
            }
            Field fieldInWeb;
            // The list's own field wins over the web's available fields, which win over the web's
            // fields. An Id found in none of the three returns null.
            if (_dicFieldOfListInServer.TryGetValue(addField, out fieldInWeb)
                || _dicAvailableFieldOfWebInServer.TryGetValue(addField, out fieldInWeb)
                || _dicFieldOfWebInServer.TryGetValue(addField, out fieldInWeb))
            {
                return fieldInWeb;
            }
            return null;
        }

        protected override Dictionary<Guid, DbModel.ArcField> GetDicFieldOfListInDb(IEnumerable<DbModel.ArcField> fieldsInDb)
        {
            return CollectionUtil.Dic_ConvertToDictionary<Guid, DbModel.ArcField>(fieldsInDb, f => f.Id);
        }

        protected override Dictionary<Guid, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer)
        {
            // Once the cache is set, later calls ignore fieldsInServer and return the first
            // dictionary built.
            if (_dicFieldOfListInServer == null)
            {
                _dicFieldOfListInServer = CollectionUtil.Dic_ConvertToDictionary<Guid, Field>(fieldsInServer, f => f.Id);
            }
            return _dicFieldOfListInServer;
        }
    }
}
