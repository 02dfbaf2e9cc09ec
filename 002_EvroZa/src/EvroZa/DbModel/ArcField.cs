/*
 * Catalog row for one field, mapped by Entity Framework data annotations to the ArcField table,
 * with one column per property. It holds no behavior: a field is kept as its text properties, its
 * flags and its full SchemaXml.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcField")]
    public class ArcField
    {
        /// <summary>
        /// PID is the row's own catalog key, separate from the field's Guid Id.
        /// </summary>
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// The index on Id is not declared unique, so it speeds lookups by Guid but does not stop
        /// two rows from sharing one Id.
        /// </summary>
        [Index]
        public Guid Id { get; set; }
        public Guid ClientSideComponentId { get; set; }
        /// <summary>
        /// FieldTypeKind and ShowInFiltersPane are plain ints, so an enum value is stored as its
        /// number and has to be cast back when read.
        /// </summary>
        public int FieldTypeKind { get; set; }
        public int ShowInFiltersPane { get; set; }
        public string ClientSideComponentProperties { get; set; }
        public string CustomFormatter { get; set; }
        public string DefaultFormula { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public string Direction { get; set; }
        public string EntityPropertyName { get; set; }
        public string Group { get; set; }
        public string InternalName { get; set; }
        public string JSLink { get; set; }
        public string SchemaXml { get; set; }
        public string SchemaXmlWithResourceTokens { get; set; }
        public string Scope { get; set; }
        public string StaticName { get; set; }
        public string Title { get; set; }
        public string TypeAsString { get; set; }
        public string TypeDisplayName { get; set; }
        public string TypeShortDescription { get; set; }
        public string ValidationFormula { get; set; }
        public string ValidationMessage { get; set; }
        public bool AutoIndexed { get; set; }
        public bool CanBeDeleted { get; set; }
        public bool EnforceUniqueValues { get; set; }
        public bool Filterable { get; set; }
        public bool FromBaseType { get; set; }
        public bool Hidden { get; set; }
        public bool Indexed { get; set; }
        public bool NoCrawl { get; set; }
        public bool PinnedToFiltersPane { get; set; }
        public bool ReadOnlyField { get; set; }
        public bool Required { get; set; }
        public bool Sealed { get; set; }
        public bool Sortable { get; set; }
    }
}
