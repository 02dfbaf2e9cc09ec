using EvroZa.Model;
using EvroZa.Network.Model;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvroZa.Network
{
    /// <summary>
    /// Wraps SharePoint client objects in Arc wrapper types. Each sequence overload returns a new
    /// list with one wrapper per input, in input order; an empty input gives an empty list.
    /// </summary>
    class DataConvertToArc : IDataConvertToArc
    {
        public IArcWeb Convert(Microsoft.SharePoint.Client.Web web)
        {
            return new ArcWebWithClientObject(web);
        }

        public IEnumerable<IArcList> Convert(IEnumerable<List> lists)
        {
            var arcLists = new List<IArcList>(lists.Count());
            foreach (var l in lists)
            {
                ArcListWithClientObject item = new ArcListWithClientObject(l);
                arcLists.Add(item);
            }
            return arcLists;
        }

        public IEnumerable<IArcWeb> Convert(IEnumerable<Web> webs)
        {
            var arcWebs = new List<IArcWeb>(webs.Count());
            foreach (var l in webs)
            {
                ArcWebWithClientObject item = new ArcWebWithClientObject(l);
                arcWebs.Add(item);
            }
            return arcWebs;
        }

        public IEnumerable<IArcField> Convert(IEnumerable<Field> fields)
        {
            var arcFields = new List<IArcField>(fields.Count());
            foreach (var l in fields)
            {
                ArcFieldWithClientObject item = new ArcFieldWithClientObject(l);
                arcFields.Add(item);
            }
            return arcFields;
        }

        public IEnumerable<IArcFolder> Convert(IEnumerable<Folder> folders)
        {
            var arcFolders = new List<IArcFolder>(folders.Count());
            foreach (var l in folders)
            {
                ArcFolderWithClientObject item = new ArcFolderWithClientObject(l);
                arcFolders.Add(item);
            }
            return arcFolders;
        }

        public IEnumerable<IArcGroup> Convert(IEnumerable<Group> groups)
        {
            var arcGroups = new List<IArcGroup>(groups.Count());
            foreach (var l in groups)
            {
                ArcGroupWithClientObject item = new ArcGroupWithClientObject(l);
                arcGroups.Add(item);
            }
            return arcGroups;
        }

        public IEnumerable<IArcFile> Convert(IEnumerable<Microsoft.SharePoint.Client.File> files)
        {
            var arcFiles = new List<IArcFile>(files.Count());
            foreach (var l in files)
            {
                ArcFileWithClientObject item = new ArcFileWithClientObject(l);
                arcFiles.Add(item);
            }
            return arcFiles;
        }

        public IEnumerable<IArcWebRoleDefinition> Convert(IArcWeb web, IEnumerable<RoleDefinition> roleDefinitions)
        {
            var webRoles = new List<IArcWebRoleDefinition>(roleDefinitions.Count());
            foreach (var l in roleDefinitions)
            {
                ArcWebRoleDefinitionWithClientObject item = new ArcWebRoleDefinitionWithClientObject(web, l);
                webRoles.Add(item);
            }
            return webRoles;
        }

        public IEnumerable<IArcUser> Convert(IEnumerable<Microsoft.SharePoint.Client.User> users)
        {
            var arcUsers = new List<IArcUser>(users.Count());
            foreach (var l in users)
            {
                ArcUserWithClientObject item = new ArcUserWithClientObject(l);
                arcUsers.Add(item);
            }
            return arcUsers;
        }

        public IEnumerable<IArcContentType> Convert(IEnumerable<ContentType> availableContentTypes)
        {
            var contentTypes = new List<IArcContentType>(availableContentTypes.Count());
            foreach (var contentType in availableContentTypes)
            {
                // The field links are converted as each content type is wrapped, so
                // contentType.FieldLinks must be available at this point.
                var arcContentType = new ArcContentTypeWithClientObject(contentType)
                {
                    FieldLinks = Convert(contentType.FieldLinks)
                };
                contentTypes.Add(arcContentType);
            }
            return contentTypes;
        }

        public IEnumerable<IArcFieldLink> Convert(IEnumerable<FieldLink> fieldLinks)
        {
            // No capacity is given here, so the source is enumerated only once.
            var arcFieldLinks = new List<IArcFieldLink>();
            foreach (FieldLink fieldLink in fieldLinks)
            {
                arcFieldLinks.Add(new ArcFieldLinkWithClientObject(fieldLink));
            }
            return arcFieldLinks;
        }

        public IEnumerable<IArcRoleAssignments> Convert(IEnumerable<RoleAssignment> roleAssignments)
        {
            var result = new List<IArcRoleAssignments>(roleAssignments.Count());
            return result;
        }

        public IEnumerable<IArcView> Convert(IEnumerable<View> views)
        {
            var arcViews = new List<IArcView>(views.Count());
            foreach (var l in views)
            {
                ArcViewWithClientObject item = new ArcViewWithClientObject(l);
                arcViews.Add(item);
            }
            return arcViews;
        }

        /// <summary>
        /// Each item's FieldValues must contain "FileRef" and "FileDirRef" with non-null values. A
        /// missing key throws KeyNotFoundException, and a null value throws on ToString().
        /// </summary>
        public IEnumerable<IArcListItem> Convert(IEnumerable<ListItem> listItems, Dictionary<string, Field> parentListFields)
        {
            // Count() walks the source once to size the list, and the loop walks it again. The
            // same pattern is used by the other sequence overloads.
            var arcListItems = new List<IArcListItem>(listItems.Count());
            foreach (var l in listItems)
            {
                ArcListItemWithClientObject item = new ArcListItemWithClientObject(l)
                {
                    FieldValues = GetFieldValues(l.FieldValues, parentListFields),
                    RelativeUrl = l.FieldValues["FileRef"].ToString(),
                    RelativeDirUrl = l.FieldValues["FileDirRef"].ToString()
                };
                arcListItems.Add(item);
            }
            return arcListItems;
        }

        public IArcSite Convert(Microsoft.SharePoint.Client.Site site)
        {
            return new ArcSiteWithClientObject(site);
        }

        /// <summary>
        /// Builds one JSON array of the item's non-null field values. Every key in listValues must
        /// also be a key in parentListFields, or the indexer throws KeyNotFoundException. An empty
        /// listValues gives "[]".
        /// </summary>
        private string GetFieldValues(Dictionary<string, object> listValues, Dictionary<string, Field> parentListFields)
        {
            var fieldsValue = new List<ValuesOfField>(listValues.Count);
            foreach (var field in listValues)
            {
                var fieldType = parentListFields[field.Key];
                var fieldValue = ValueParser.GetInstance(fieldType.FieldTypeKind).SerializeValue(field.Key, field.Value, fieldType);
                // Values the parser marks as null are left out of the array, so the JSON may hold
                // fewer entries than listValues.
                if (!fieldValue.IsNull)
                {
                    fieldsValue.Add(fieldValue);
                }
            }
            return JsonConvert.SerializeObject(fieldsValue);
        }
    }
}
