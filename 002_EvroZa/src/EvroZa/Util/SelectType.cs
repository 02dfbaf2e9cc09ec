namespace EvroZa.Util
{
    /// <summary>
    /// Select type of object which is used for backup selection or restore selection.
    /// </summary>
    public enum SelectType
    {
        /// <summary>
        /// Display data without select type.
        /// </summary>
        None = 0,
        /// <summary>
        /// Unselected.
        /// </summary>
        UnSelect,
        /// <summary>
        /// Its child selected.
        /// </summary>
        ItsChildSelected,
        /// <summary>
        /// Its parent selected.
        /// </summary>
        ItsParentSelected,
        /// <summary>
        /// Directly selected.
        /// </summary>
        DirectSelect
    }
}
