/*
 * Restores the field set of one SharePoint list from archived field records stored in the
 * database. RestoreListFields reads the db fields, reloads the server list and keys both sides
 * through the subclass hooks. It then adds fields missing on the server, and for a new list only
 * it also removes server-only fields and pushes db properties onto shared fields, using
 * SetFieldProperties as the update callback. The result maps each db internal name to the field
 * object now on the server. RestoreFieldsOfListByInternalName matches the two sides by internal
 * name and always recreates missing fields from schema XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using EvroZa.Db;
using EvroZa.Restore;
using EvroZa.Util;
using EvroZa.Model;
using EvroZa.DbModel;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365;
using Pellara.Office365.Log;
using Pellara.Office365.Util;

namespace EvroZa
{
    /// <summary>
    /// T is the matching key; both dictionary hooks must produce keys of the same kind so the
    /// comparison can pair a server field with its db record.
    /// </summary>
    abstract class RestoreFieldsOfListBase<T>
    {
        protected abstract Dictionary<T, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer);

        protected abstract Dictionary<T, ArcField> GetDicFieldOfListInDb(IEnumerable<ArcField> fieldsInDb);

        /// <summary>
        /// Returns an existing field to add to the list for a missing key, or null to have the
        /// field built from the db schema XML instead.
        /// </summary>
        protected abstract Field GetAvailableField(T addField);

        protected RestoreFieldsOfListBase(ISharePointDbAccessForRestore dbAccess, List parentListInServer, ArcList parentListInDb, Web parentWebInServer, IListServiceNetWorkForRestore listService)
        {
            DbAccess = dbAccess;
            ListServiceNetWork = listService;
            ParentListInServer = parentListInServer;
            ParentListInDb = parentListInDb;
            ParentWebInServer = parentWebInServer;
        }

        public ISharePointDbAccessForRestore DbAccess { get; private set;  }
        public IListServiceNetWorkForRestore ListServiceNetWork { get; private set; }

        public List ParentListInServer { get; private set; }

        public ArcList ParentListInDb { get; private set; }

        public Web ParentWebInServer { get; private set; }

        /// <summary>
        /// parentObjs must be non-empty and end with the ArcWeb of this list, whose Url appears in
        /// warnings. newFields holds ids of fields created by content types, which are left
        /// unchanged. isNew gates deletion and property updates. Example: db fields A and B, server
        /// fields B and C, isNew true: A is added, C deleted, B updated, and the result holds A and
        /// B.
        /// </summary>
        public Dictionary<string, Field> RestoreListFields(IEnumerable<IClientObject> parentObjs, HashSet<Guid> newFields, bool isNew)
        {
            var toBeReturned = new Dictionary<string, Field>();
            // Archived fields are looked up by both the Id and the PID of the db list.
            var fieldsInDb = DbAccess.GetListFields(ParentListInDb.Id, ParentListInDb.PID);
            //query list fields
            ParentListInServer = ListServiceNetWork.LoadList(ParentListInServer);
            var fieldsOfListInServer = GetDicFieldOfListInServer(ParentListInServer.Fields);
            //Get fields of list in db
            var fieldsOfListInDb = GetDicFieldOfListInDb(fieldsInDb);
            // as yields null when the last element is not an ArcWeb, and Count() and ElementAt
            // throw on an empty sequence.
            var dbWeb = parentObjs.ElementAt(parentObjs.Count() - 1) as ArcWeb;

            //update common fields, add fields in db

            CollectionUtil.Dic_CompareTwoDictionary(fieldsOfListInServer, fieldsOfListInDb.Keys,
                out List<T> commonBetweenTwo, out List<T> onlyInOtherCollection, out List<T> onlyInDic);

            // These keys are read from the db dictionary, so they are the db fields that have no
            // server counterpart.
            foreach (var addField in onlyInOtherCollection)
            {
                var f = GetAvailableField(addField);
                Field newField = null;
                var fieldInDb = fieldsOfListInDb[addField];
                if (f == null)
                {
                    newField = ListServiceNetWork.AddFieldToListWithXml(ParentListInServer, fieldInDb.SchemaXmlWithResourceTokens);
                }
                else
                {
                    newField = ListServiceNetWork.AddFieldToList(ParentListInServer, f);
                }

                // The server may give the new field a different internal name; this is only
                // logged, and the map below stays keyed by the db name so callers can still find
                // it.
                if (newField.InternalName != fieldInDb.InternalName)
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("Field {0} of List [{1}] is not same field in db [{2}].", newField.InternalName, ParentListInServer.Title, fieldInDb.InternalName));
                }

                // Add throws if the same db internal name is already present in the map.
                toBeReturned.Add(fieldInDb.InternalName, newField);
            }

            if(isNew)
            {
                // Server-only fields are deleted only for a new list, so an existing list keeps
                // fields that the archive lacks.
                foreach (var deleteField in onlyInDic)
                {
                    var field = fieldsOfListInServer[deleteField];
                    ListServiceNetWork.DeleteField(field);
                }
            }

            // Common fields are mapped whether or not isNew is set.
            foreach (var commonField in commonBetweenTwo)
            {
                var field = fieldsOfListInServer[commonField];
                var fieldInDb = fieldsOfListInDb[commonField];
                toBeReturned.Add(fieldInDb.InternalName, field);
            }

            if (isNew == true)
            {
                foreach (var commonField in commonBetweenTwo)
                {
                    var field = fieldsOfListInServer[commonField];
                    ArcField fieldInDb = fieldsOfListInDb[commonField];
                    // skip update sealed field
                    if (fieldInDb.Sealed)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] in List [{1}] of Web [{2}] is sealed in db, can't update.",
                            fieldInDb.InternalName, ParentListInServer.Title, dbWeb.Url));
                    }
                    else if (field.Sealed)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] in List [{1}] of Web [{2}] is sealed in server, can't update.",
                            fieldInDb.InternalName, ParentListInServer.Title, dbWeb.Url));
                    }
                    // skip field is create by content type
                    else if (newFields.Contains(fieldInDb.Id))
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] is created in content type, not need update.",
                            fieldInDb.InternalName, ParentListInServer.Title, dbWeb.Url));
                    }
                    else
                    {
                        // The callback receives the server field; SetFieldProperties returns the
                        // OR of all its Compare results.
                        ListServiceNetWork.UpdateFieldOfList(field, f => SetFieldProperties(f, fieldInDb, ParentListInServer));
                    }
                }
                
            }
            return toBeReturned;
        }

        /// <summary>
        /// Each Compare call gets the server value, the db value and a setter that copies the db
        /// value onto f; the results are OR-ed, so the method returns true if any call returned
        /// true.
        /// </summary>
        private bool SetFieldProperties(Field f, ArcField fieldInDb, List newList)
        {
            var isChanged = false;
            isChanged |= CompareUtil.Compare(f.Indexed, fieldInDb.Indexed, () => { f.Indexed = fieldInDb.Indexed; });
            isChanged |= CompareUtil.Compare(f.JSLink, fieldInDb.JSLink, () => { f.JSLink = fieldInDb.JSLink; });
            isChanged |= CompareUtil.Compare(f.ReadOnlyField, fieldInDb.ReadOnlyField, () => { f.ReadOnlyField = fieldInDb.ReadOnlyField; });
            isChanged |= CompareUtil.Compare(f.Required, fieldInDb.Required, () => { f.Required = fieldInDb.Required; });
            isChanged |= CompareUtil.Compare(f.SchemaXml, fieldInDb.SchemaXml, () => { f.SchemaXml = fieldInDb.SchemaXml; });
            isChanged |= CompareUtil.Compare(f.StaticName, fieldInDb.StaticName, () => { f.StaticName = fieldInDb.StaticName; });
            isChanged |= CompareUtil.Compare(f.Title, fieldInDb.Title, () => { f.Title = fieldInDb.Title; });
            // FieldTypeKind is stored as an int in the db, so the enum is cast for the comparison
            // and cast back for the assignment; ShowInFiltersPane below is handled the same way.
            isChanged |= CompareUtil.Compare((int)f.FieldTypeKind, fieldInDb.FieldTypeKind, () => { f.FieldTypeKind = (FieldType)fieldInDb.FieldTypeKind; });
            isChanged |= CompareUtil.Compare(f.TypeAsString, fieldInDb.TypeAsString, () => { f.TypeAsString = fieldInDb.TypeAsString; });
            isChanged |= CompareUtil.Compare(f.Hidden, fieldInDb.Hidden, () => { f.Hidden = fieldInDb.Hidden; });
            isChanged |= CompareUtil.Compare(f.Group, fieldInDb.Group, () => { f.Group = fieldInDb.Group; });
            // Validation formula and message are neither compared nor copied for Note (multi-line
            // text) fields.
            if (f.FieldTypeKind != FieldType.Note)
            {
                isChanged |= CompareUtil.Compare(f.ValidationFormula, fieldInDb.ValidationFormula, () => { f.ValidationFormula = fieldInDb.ValidationFormula; });
                isChanged |= CompareUtil.Compare(f.ValidationMessage, fieldInDb.ValidationMessage, () => { f.ValidationMessage = fieldInDb.ValidationMessage; });
            }
            isChanged |= CompareUtil.Compare(f.Description, fieldInDb.Description, () => { f.Description = fieldInDb.Description; });
            isChanged |= CompareUtil.Compare(f.Direction, fieldInDb.Direction, () => { f.Direction = fieldInDb.Direction; });
            isChanged |= CompareUtil.Compare(f.EnforceUniqueValues, fieldInDb.EnforceUniqueValues, () => { f.EnforceUniqueValues = fieldInDb.EnforceUniqueValues; });

            isChanged |= CompareUtil.Compare(f.DefaultValue, fieldInDb.DefaultValue, () => { f.DefaultValue = fieldInDb.DefaultValue; });

            // These properties are handled only when the configuration does not mark the target as
            // a local SharePoint server.
            if (!CloudConfig.Instance.SharePointLocalServer)
            {
                isChanged |= CompareUtil.Compare(f.NoCrawl, fieldInDb.NoCrawl, () => { f.NoCrawl = fieldInDb.NoCrawl; });
                isChanged |= CompareUtil.Compare(f.PinnedToFiltersPane, fieldInDb.PinnedToFiltersPane, () => { f.PinnedToFiltersPane = fieldInDb.PinnedToFiltersPane; });
                isChanged |= CompareUtil.Compare((int)f.ShowInFiltersPane, fieldInDb.ShowInFiltersPane, () => { f.ShowInFiltersPane = (ShowInFiltersPaneStatus)fieldInDb.ShowInFiltersPane; });
                isChanged |= CompareUtil.Compare(f.ClientSideComponentProperties, fieldInDb.ClientSideComponentProperties, () => { f.ClientSideComponentProperties = fieldInDb.ClientSideComponentProperties; });
                isChanged |= CompareUtil.Compare(f.CustomFormatter, fieldInDb.CustomFormatter, () => { f.CustomFormatter = fieldInDb.CustomFormatter; });
                isChanged |= CompareUtil.Compare(f.DefaultFormula, fieldInDb.DefaultFormula, () => { f.DefaultFormula = fieldInDb.DefaultFormula; });
                isChanged |= CompareUtil.Compare(f.ClientSideComponentId, fieldInDb.ClientSideComponentId, () => { f.ClientSideComponentId = fieldInDb.ClientSideComponentId; });

            }
            return isChanged;
        }
    }

    class RestoreFieldsOfListByInternalName : RestoreFieldsOfListBase<string>
    {

        public RestoreFieldsOfListByInternalName(ISharePointDbAccessForRestore dbAccess, List parentListInServer, 
            ArcList parentListInDb, Web parentWebInServer, IListServiceNetWorkForRestore listService) 
            : base(dbAccess, parentListInServer, parentListInDb, parentWebInServer, listService)
        {
        }
        /// <summary>
        /// Always null, so every missing field is recreated from its SchemaXmlWithResourceTokens.
        /// </summary>
        protected override Field GetAvailableField(string addField)
        {
            return null;
        }

        /// <summary>
        /// Both sides are keyed by InternalName, so a field whose internal name differs between db
        /// and server counts as one field to add plus one server-only field.
        /// </summary>
        protected override Dictionary<string, ArcField> GetDicFieldOfListInDb(IEnumerable<ArcField> fieldsInDb)
        {
            return CollectionUtil.Dic_ConvertToDictionary(fieldsInDb, f => f.InternalName);
        }

        protected override Dictionary<string, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer)
        {
            return CollectionUtil.Dic_ConvertToDictionary(fieldsInServer, f => f.InternalName);
        }
    }
}
