/*
 * Declares the conversion of SharePoint client objects into this code's Arc model interfaces,
 * covering webs, sites, lists, role assignments, fields, folders, groups, files, views, role
 * definitions, users, content types and list items. The overload is chosen by argument type. The
 * web and site overloads map one object to one result, and every other overload maps a sequence to
 * a sequence.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using EvroZa.Model;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;
using System.Collections.Generic;

namespace EvroZa.Network
{
    interface IDataConvertToArc
    {
        IArcWeb Convert (Microsoft.SharePoint.Client.Web web);

        IArcSite Convert(Microsoft.SharePoint.Client.Site site);

        IEnumerable<IArcList> Convert(IEnumerable<List> lists);

        IEnumerable<IArcRoleAssignments> Convert(IEnumerable<RoleAssignment> roleAssignments);

        IEnumerable<IArcWeb> Convert(IEnumerable<Web> webs);

        IEnumerable<IArcField> Convert(IEnumerable<Field> fields);

        IEnumerable<IArcFolder> Convert(IEnumerable<Folder> folders);

        IEnumerable<IArcGroup> Convert(IEnumerable<Group> groups);
        
        IEnumerable<IArcFile> Convert(IEnumerable<Microsoft.SharePoint.Client.File> files);

        IEnumerable<IArcView> Convert(IEnumerable<View> views);

        /// <summary>
        /// Role definitions are converted together with the IArcWeb they belong to, giving
        /// web-scoped definitions that carry that web's Guid.
        /// </summary>
        IEnumerable<IArcWebRoleDefinition> Convert(IArcWeb web, IEnumerable<RoleDefinition> roleDefinitionsInWeb);

        IEnumerable<IArcUser> Convert(IEnumerable<User> users);

        IEnumerable<IArcContentType> Convert(IEnumerable<ContentType> availableContentTypes);

        /// <summary>
        /// List items are converted together with the parent list's fields, passed as a dictionary
        /// keyed by string.
        /// </summary>
        IEnumerable<IArcListItem> Convert(IEnumerable<ListItem> listItems, Dictionary<string, Field> parentListFields);
    }
}
