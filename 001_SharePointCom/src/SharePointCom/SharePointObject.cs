/*
 * COM-visible value type describing one SharePoint object by its Url, Title, Type and
 * ParentSiteUrl strings, with paired helpers that pack structured data into those strings. SetUrl
 * and GetUrl round-trip a root URL and Guid through UrlAndGuid, while the _RB variants store
 * TypeAndPID values instead, so a Url must be read with the getter that matches how it was
 * written. Whole objects round-trip through JSON via Newtonsoft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EvroZa.Util;
using System.Diagnostics;
using Newtonsoft.Json;

namespace SharePointCom
{
    /// <summary>
    /// Sequential layout with Unicode strings fixes how the fields marshal across COM, so field
    /// order is significant.
    /// </summary>
    [Guid("3aeb43b4-5de1-497e-961c-c0b9bc0c1420"), ComVisible(true)]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SharePointObject
    {
        public string Url; //since old version : Url format: {siteId};{webId};{listId};{itemId}
        //example: WEB = 100e265c-43ab-448c-8601-47c5ee588c11;83710c65-2d43-4da0-95e2-4a5b11f42aba
        //           LIST = 100e265c-43ab-448c-8601-47c5ee588c11;83710c65-2d43-4da0-95e2-4a5b11f42aba;0cbd0ef6-bb01-4d69-a030-9ab015c0da80
        //           ITEM = 100e265c-43ab-448c-8601-47c5ee588c11;83710c65-2d43-4da0-95e2-4a5b11f42aba;0cbd0ef6-bb01-4d69-a030-9ab015c0da80;11
        //since 7.3 version : Url format: http://<root-site-url>;{site:siteId;web:webId;list:listId;item:itemId}
        public string Title;
        public string Type;
        public string ParentSiteUrl; // since old version: aaaa-bbbb-cccc;eeee-ffff-gggg;hhhh-iiii-jjjj  ; 
        // since 7.3 version : site:aaaa-bbbb-cccc;web:eeee-ffff-gggg;list:hhhh-iiii-jjjj(for itemobject may be: list:hhhh-iiii-jjjj;item:1024)
        public void SetUrl(UrlAndGuid urlAndGuid)
        {
            Url = urlAndGuid.Serialize();
            Debug.WriteLine(Url);
        }

        /// <summary>
        /// Url must hold the UrlAndGuid form written by SetUrl; the Guid is returned and the root
        /// URL comes back through the out parameter.
        /// </summary>
        public Guid GetUrl(out string rootUrl)
        {
            var val = UrlAndGuid.Deserialize(Url);
            rootUrl = val.RootUrl;
            return val.Guid;
        }

        public void SetParentSiteUrl(List<Guid> parentGuids)
        {
            // Guids are joined with semicolons in list order, so two guids give "g1;g2" and an
            // empty list gives an empty string.
            ParentSiteUrl = string.Join(";", parentGuids);
        }

        public string GetParentSiteUrl()
        {
            // Returns the raw joined string without parsing it back into guids.
            return ParentSiteUrl;
        }


        public void SetUrl_RB(TypeAndPID typeAndPIDs)
        {
            this.Url = TypeAndPID.Serialize_One(typeAndPIDs);
        }

        public TypeAndPID GetUrl_RB()
        {
            return TypeAndPID.Deserialize_One(this.Url);
        }

        public void SetParentSiteUrl_RB(List<TypeAndPID> typeAndPIDs)
        {
            this.ParentSiteUrl = TypeAndPID.Serialize(typeAndPIDs);
        }

        public List<TypeAndPID> GetParentSiteUrl_RB()
        {
           return TypeAndPID.Deserialize(this.ParentSiteUrl);
        }


        public string Serialize()
        {
            // Only the four public fields end up in the JSON; the helper methods add nothing to
            // it.
            return JsonConvert.SerializeObject(this);
        }

        public static SharePointObject Deserialize(string val)
        {
            // Fields absent from the JSON stay null.
            return JsonConvert.DeserializeObject<SharePointObject>(val);
        }
    }
}
