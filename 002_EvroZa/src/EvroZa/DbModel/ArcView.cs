/*
 * Entity class for the catalog table of list views: PID is the catalog key and Id, the server's
 * view id, is indexed. The view's query, field lists and schema texts are all kept as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.DbModel
{
    [Table("ArcView")]
    public class ArcView
    {
        [Key]
        public long PID { get; set; }
        [Index]
        public Guid Id { get; set; }
        public string Title { get; set; }
        public int PageRenderType { get; set; }
        public int Scope { get; set; }
        /// <summary>
        /// Not mapped; reads and writes go through RowLimitValue. Any uint fits in a long, so a
        /// value set here reads back unchanged. A stored value outside the uint range would be cut
        /// by the cast: for example, -1 comes back as 4294967295 in the default unchecked context.
        /// </summary>
        [NotMapped]
        public uint RowLimit { get { return (uint)RowLimitValue; } set { RowLimitValue = value; } }
        // EF6 maps no uint: the row limit is kept in this column
        [Column("RowLimit")]
        public long RowLimitValue { get; set; }
        public string ViewProjectedFields { get; set; }
        public string ViewQuery { get; set; }
        public string ModerationType { get; set; }
        public string ServerRelativeUrl { get; set; }
        public string DecodedServerRelativePath { get; set; }
        public string StyleId { get; set; }
        public string Toolbar { get; set; }
        public string ToolbarTemplateName { get; set; }
        public string ViewType { get; set; }
        public string ViewData { get; set; }
        public string ViewFieldsSchemaXml { get; set; }
        public string ViewFields { get; set; }
        public string Method { get; set; }
        public string Aggregations { get; set; }
        public string AggregationsStatus { get; set; }
        /// <summary>
        /// BaseViewId and ContentTypeId are kept as plain text.
        /// </summary>
        public string BaseViewId { get; set; }
        public string ContentTypeId { get; set; }
        public string Formats { get; set; }
        public string HtmlSchemaXml { get; set; }
        public string ImageUrl { get; set; }
        public string ViewJoins { get; set; }
        public string JSLink { get; set; }
        public string ListViewXml { get; set; }
        public bool OrderedView { get; set; }
        public bool Paged { get; set; }
        public bool PersonalView { get; set; }
        public bool ReadOnlyView { get; set; }
        public bool RequiresClientIntegration { get; set; }
        public bool TabularView { get; set; }
        public bool Threaded { get; set; }
        public bool MobileView { get; set; }
        public bool DefaultView { get; set; }
        public bool MobileDefaultView { get; set; }
        public bool EditorModified { get; set; }
        public bool DefaultViewForContentType { get; set; }
        public bool IncludeRootFolder { get; set; }
        public bool Hidden { get; set; }
    }
}
