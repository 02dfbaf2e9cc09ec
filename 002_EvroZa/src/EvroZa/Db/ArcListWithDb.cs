/*
 * Holds a list's Guid, parent web Guid, title, template number, PID and hidden flag as settable
 * properties, next to the ArcList record inherited from DbModelBase, so it can serve as an
 * IArcList.
 */
using Pellara.Office365.SharePoint;
using Pellara.Office365.Util;
using EvroZa.DbModel;
using EvroZa.Model;
using EvroZa.Network;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using System;

namespace EvroZa.Db
{
    public class ArcListWithDb : DbModelBase<ArcList>, IArcList
    {
        public Guid Id { get; set; }

        public Guid ParentWebId { get; set; }

        public string Title { get; set; }

        public int BaseTemplate { get; set; }

        public long PID { get; set; }

        public bool Hidden { get; set; }
    }
}
