/*
 * Entity classes for the catalog tables that hold content types and their ties to fields.
 * ArcContentType rows carry the server's content type properties under a catalog PID.
 * ArcContentTypeFieldLinkCollection inherits the field link properties of ArcFieldLink and adds
 * its own PID, the owning content type's PID and id, and a position. ArcContentTypeFieldCollection
 * pairs a content type PID with a field PID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    /// <summary>
    /// PID is the catalog key, while ContentTypeId is the server's id string, indexed so rows can
    /// be found by it; ParentContentTypeId holds the parent's id in the same form.
    /// </summary>
    [Table("ArcContentType")]
    public class ArcContentType
    {
        [Key]
        public long PID { get; set; }
        [Index]
        public string ContentTypeId { get; set; }
        public string ParentContentTypeId { get; set; }
        public string StringId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Scope { get; set; }
        public string SchemaXml { get; set; }
        public string SchemaXmlWithResourceTokens { get; set; }
        public string JSLink { get; set; }
        public string NewFormUrl { get; set; }
        public string NewFormTemplateName { get; set; }
        public string EditFormUrl { get; set; }
        public string EditFormTemplateName { get; set; }
        public string DisplayFormUrl { get; set; }
        public string DisplayFormTemplateName { get; set; }
        public string MobileNewFormUrl { get; set; }
        public string MobileEditFormUrl { get; set; }
        public string MobileDisplayFormUrl { get; set; }
        public string DocumentTemplate { get; set; }
        public string DocumentTemplateUrl { get; set; }
        public bool Sealed { get; set; }
        public bool ReadOnly { get; set; }
        public bool Hidden { get; set; }
    }

    /// <summary>
    /// field link of a content type, as read from the server
    /// </summary>
    public class ArcFieldLink
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public bool ShowInDisplayForm { get; set; }
    }

    [Table("ArcContentTypeFieldLinkCollection")]
    public class ArcContentTypeFieldLinkCollection : ArcFieldLink
    {
        [Key]
        public long PID { get; set; }
        /// <summary>
        /// Indexed so the links of one content type can be read by its PID; OrderN keeps their
        /// order within that content type.
        /// </summary>
        [Index]
        public long ContentTypePId { get; set; }
        public string ContentTypeId { get; set; }
        public int OrderN { get; set; }
    }

    [Table("ArcContentTypeFieldCollection")]
    public class ArcContentTypeFieldCollection
    {
        /// <summary>
        /// The two-column key lets each pair of content type and field appear only once.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public long ContentTypePId { get; set; }
        [Key]
        [Column(Order = 1)]
        public long FieldPId { get; set; }
    }
}
