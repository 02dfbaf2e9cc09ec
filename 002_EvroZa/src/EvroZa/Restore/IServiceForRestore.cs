namespace EvroZa.Restore
{
    /// <summary>
    /// Explicit numbers keep each option's value stable even if the members are reordered.
    /// </summary>
    public enum RestoreConflictOption
    {
        /// <summary>
        /// 文件/文件夹冲突时的覆盖选项之 ：追加
        /// </summary>
        Append = 0,

        /// <summary>
        /// 文件/文件夹冲突时的覆盖选项之 ：覆盖
        /// </summary>
        OverWrite = 1,

        /// <summary>
        /// 文件/文件夹冲突时的覆盖选项之 ：跳过
        /// </summary>
        Skip = 2,
    }

    public enum RestoreVersionOption
    {
        All = 0,
        Latest = 1,
        LatestMajor = 2,
    }
}
