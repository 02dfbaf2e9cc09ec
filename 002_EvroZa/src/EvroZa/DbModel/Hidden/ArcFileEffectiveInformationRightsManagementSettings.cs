/*
 * Maps the inherited rights-management settings to a table of its own and adds a FileId Guid
 * column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel.Hidden
{
    [Table("ArcFileEffectiveInformationRightsManagementSettings")]
    public class ArcFileEffectiveInformationRightsManagementSettings: ArcEffectiveInformationRightsManagementSettings
    {
        public Guid FileId { get; set; }
    }
}
