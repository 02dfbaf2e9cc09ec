namespace EvroZa.Util
{
    /// <summary>
    /// Task type, mainly used for log.
    /// </summary>
    public enum TaskType
    {
        /// <summary>
        /// Enum site tree.
        /// </summary>
        EnumSiteTree = 0,
        /// <summary>
        /// Web.
        /// </summary>
        Site,
        /// <summary>
        /// List.
        /// </summary>
        List,
        /// <summary>
        /// List item.
        /// </summary>
        ListItem,
        /// <summary>
        /// Document downloading.
        /// </summary>
        DocumentDownloading,
    }
}
