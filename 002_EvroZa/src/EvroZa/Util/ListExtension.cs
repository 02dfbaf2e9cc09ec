using System.Collections.Generic;

namespace EvroZa.Util
{
    /// <summary>
    /// List base templates (ListTemplateType) that are backed up, and those that are document libraries.
    /// System lists and catalogs (user information, galleries, workflow history...) are not supported.
    /// </summary>
    public static class ListExtension
    {
        // DocumentLibrary, PictureLibrary, XMLForm, WebPageLibrary, DataConnectionLibrary, MySiteDocumentLibrary, PublishingPages, AssetLibrary
        private static readonly HashSet<int> _documentTemplates = new HashSet<int> { 101, 109, 115, 119, 130, 700, 850, 851 };

        // GenericList, Survey, Links, Announcements, Contacts, Events, Tasks, DiscussionBoard, CustomGrid, GanttTasks, PromotedLinks, TasksWithTimelineAndHierarchy, IssueTracking
        private static readonly HashSet<int> _listTemplates = new HashSet<int> { 100, 102, 103, 104, 105, 106, 107, 108, 120, 150, 170, 171, 1100 };

        /// <summary>
        /// Any BaseTemplate missing from both sets returns false, including unknown future
        /// templates. Only the raw number is compared.
        /// </summary>
        public static bool IsSupport(this int baseTemplate)
        {
            return _listTemplates.Contains(baseTemplate) || _documentTemplates.Contains(baseTemplate);
        }

        /// <summary>
        /// Every document template is also in the supported set, so IsDocument true implies
        /// IsSupport true.
        /// </summary>
        public static bool IsDocument(this int baseTemplate)
        {
            return _documentTemplates.Contains(baseTemplate);
        }
    }
}
