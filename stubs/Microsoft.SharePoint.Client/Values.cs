// Stand-in for the SharePoint client object model (CSOM) and SharePoint Online: enumerations and field value types (Microsoft.SharePoint.Client, .Taxonomy).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// FieldUserValue here has no static FromUser factory; in CSOM, FieldUserValue.FromUser builds
    /// a value from a login name or email.
    /// </summary>
    public enum FieldType
    {
        Invalid = 0, Integer = 1, Text = 2, Note = 3, DateTime = 4, Counter = 5, Choice = 6, Lookup = 7, Boolean = 8, Number = 9, Currency = 10,
        URL = 11, Computed = 12, Threading = 13, Guid = 14, MultiChoice = 15, GridChoice = 16, Calculated = 17, File = 18, Attachments = 19,
        User = 20, Recurrence = 21, CrossProjectLink = 22, ModStat = 23, Error = 24, ContentTypeId = 25, PageSeparator = 26, ThreadIndex = 27,
        WorkflowStatus = 28, AllDayEvent = 29, WorkflowEventType = 30, Geolocation = 31, OutcomeChoice = 32, Location = 33, Thumbnail = 34,
        MaxItems = 35, Unknown = 36
    }

    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }
    public enum ChangeType { NoChange = 0, Add = 1, Update = 2, DeleteObject = 3, Rename = 4, MoveAway = 5, MoveInto = 6, Restore = 7 }
    [Flags]
    public enum ViewType { None = 0, Html = 1, Grid = 2048, Calendar = 524288, Recurrence = 8193, Chart = 131072, Gantt = 67108864 }
    public enum ListTemplateType
    {
        InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105,
        Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109, DataSources = 110, WebTemplateCatalog = 111, UserInformation = 112,
        WebPartCatalog = 113, ListTemplateCatalog = 114, XMLForm = 115, MasterPageCatalog = 116, NoCodeWorkflows = 117, WorkflowProcess = 118,
        WebPageLibrary = 119, CustomGrid = 120, SolutionCatalog = 121, NoCodePublic = 122, ThemeCatalog = 123, DesignCatalog = 124, AppDataCatalog = 125,
        DataConnectionLibrary = 130, WorkflowHistory = 140, GanttTasks = 150, HelpLibrary = 151, AccessRequest = 160, TasksWithTimelineAndHierarchy = 171,
        MaintenanceLogs = 175, Meetings = 200, Agenda = 201, MeetingUser = 202, Decision = 204, MeetingObjective = 207, TextBox = 210, ThingsToBring = 211,
        HomePageLibrary = 212, Posts = 301, Comments = 302, Categories = 303, Facility = 402, Whereabouts = 403, CallTrack = 404, Circulation = 405,
        Timecard = 420, Holidays = 421, IMEDic = 499, ExternalList = 600, MySiteDocumentLibrary = 700, IssueTracking = 1100, AdminTasks = 1200,
        HealthRules = 1220, HealthReports = 1221, DeveloperSiteDraftApps = 1230
    }
    public enum QuickLaunchOptions { Off = 0, On = 1, DefaultValue = 2 }
    [Flags]
    public enum AddFieldOptions { DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32 }
    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }
    public enum ViewScope { DefaultValue = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }
    public enum DraftVisibilityType { Reader = 0, Author = 1, Approver = 2 }
    public enum ListExperience { Auto = 0, NewExperience = 1, ClassicExperience = 2 }
    public enum ShowInFiltersPaneStatus { Auto = 0, Pinned = 1, Removed = 2 }
    public enum FileLevel { Published = 1, Draft = 2, Checkout = 255 }
    public enum CustomizedPageStatus { None = 0, Uncustomized = 1, Customized = 2 }
    public enum ListPageRenderType { Undefined = 0, MultipeWePart = 1, HasBusinessDataWebPart = 2, IsSlideShowView = 3, HasExternalList = 4, Modern = 5 }
    public enum CheckOutType { Online = 0, Offline = 1, None = 2 }
    public enum BrowserFileHandling { Permissive = 0, Strict = 1 }
    public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }
    public enum CommentsDisabledScope { None = 0, Item = 1, Tenant = 2, Site = 3 }
    public enum RoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }
    [Flags]
    public enum PrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public class FieldLookupValue : ClientValueObject
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
        public string Email { get; set; }

    }

    public class FieldUrlValue : ClientValueObject
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class FieldGeolocationValue : ClientValueObject
    {
        public double Altitude { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Measure { get; set; }
    }

    public class FieldRatingScaleQuestionAnswer : ClientValueObject
    {
        public string Question { get; set; }
        public int Answer { get; set; }
    }
}

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyFieldValue : ClientValueObject
    {
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public int WssId { get; set; }
    }

    /// <summary>
    /// Only enumeration over an internal list is offered, and outside code cannot add to it. The
    /// CSOM collection also has Count, an indexer, PopulateFromLabelGuidPairs and a constructor
    /// taking a context, a string and a field.
    /// </summary>
    public class TaxonomyFieldValueCollection : ClientValueObject, IEnumerable<TaxonomyFieldValue>
    {
        internal readonly List<TaxonomyFieldValue> Values = new List<TaxonomyFieldValue>();

        public IEnumerator<TaxonomyFieldValue> GetEnumerator() => Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
