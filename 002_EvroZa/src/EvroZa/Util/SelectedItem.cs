/*
 * Plain data holders for a selected item: SelectItemForUrl keeps Url and ParentPath as strings and
 * decodes them through TypeAndPID on each call, and SelectedItem adds a Guid Id.
 */
using Pellara.Office365.SharePoint;
using EvroZa.Util;
using EvroZa.Model;
using System;
using System.Collections.Generic;

namespace EvroZa.Util
{
    public class SelectedItem : SelectItemForUrl
    {
        public Guid Id { get; set; }        
    }
    public class SelectItemForUrl
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string ParentPath { get; set; }
        public string Type { get; set; }
        public TypeAndPID GetUrl_RB()
        {
            return TypeAndPID.Deserialize_One(Url);
        }
        public List<TypeAndPID> GetParentSiteUrl_RB()
        {
            return TypeAndPID.Deserialize(ParentPath);
        }
    }
}
