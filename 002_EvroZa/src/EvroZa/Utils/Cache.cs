/*
 * Defines one cache per kind of archived site object. Each class only gives CacheBase the function
 * that reads a dictionary key from the source object, and CacheBase does all the storing,
 * converting and lookup. Webs, lists, fields and views are keyed by their Guid Id, folders by
 * UniqueId, groups and users by their int Id, and content types by the ContentTypeId string. The
 * constructors are internal, so these caches are built inside the assembly, as DataCache does.
 */
using EvroZa.DbModel;
using EvroZa.Model;
using System;
using System.Linq;

namespace EvroZa.Utils
{
    public class WebCache : CacheBase<IArcWeb, ArcWeb, Guid>
    {
        internal WebCache() : base((iArcWeb) =>
        {
            return iArcWeb.Id;
        })
        {
        }
    }
    public class ListCache : CacheBase<IArcList, ArcList, Guid>
    {
        internal ListCache() : base((iArcList) =>
        {
            return iArcList.Id;
        })
        {
        }
    }

    public class ContentTypeCache : CacheBase<IArcContentType, ArcContentType, string>
    {
        internal ContentTypeCache() : base((iArcContentType) =>
        {
            return iArcContentType.ContentTypeId;
        })
        {
        }
    }
    public class FieldCache : CacheBase<IArcField, ArcField, Guid>
    {
        internal FieldCache() : base((iArcField) =>
        {
            return iArcField.Id;
        })
        {
        }
    }
    public class FolderCache : CacheBase<IArcFolder, ArcFolder, Guid>
    {
        internal FolderCache() : base((iArcFolder) =>
        {
            return iArcFolder.UniqueId;
        })
        {
        }
    }

    public class GroupCache : CacheBase<IArcGroup, ArcGroup, int>
    {
        internal GroupCache() : base((iArcGroup) =>
        {
            return iArcGroup.Id;
        })
        {
        }
    }
    public class WebRoleDefinitionCache : CacheBase<IArcWebRoleDefinition, ArcWebRoleDefinition, string>
    {
        internal WebRoleDefinitionCache() : base((iArcWebRoleDefinition) =>
        {
            // Role definitions use a composite text key, so the same Id with a different WebId or
            // Order is a separate entry. For example, WebId w, Id 5 and Order 2 give "w_5_2".
            return string.Format("{0}_{1}_{2}", iArcWebRoleDefinition.WebId,iArcWebRoleDefinition.Id,iArcWebRoleDefinition.Order);
        })
        {
        }
    }
    public class UserCache : CacheBase<IArcUser, ArcUser, int>
    {
        internal UserCache() : base((iArcUser) =>
        {
            return iArcUser.Id;
        })
        {
        }
    }
    public class ViewCache : CacheBase<IArcView, ArcView, Guid>
    {
        internal ViewCache() : base((iArcView) =>
        {
            return iArcView.Id;
        })
        {
        }
    }
}
