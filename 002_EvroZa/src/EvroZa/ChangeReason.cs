using System;

namespace EvroZa
{
    /// <summary>
    /// Each value is a distinct power of two, so reasons combine with |; for example Add | Rename
    /// is 34. Ignore is 0, so HasFlag(Ignore) is always true and it must be tested by equality.
    /// </summary>
    [Flags]
    public enum ChangeReason
    {
        /// <summary>
        /// (默认情况)无需备份或更新该节点
        /// </summary>
        Ignore = 0,

        /// <summary>
        /// 该节点被删除
        /// </summary>
        Delete = 1,

        /// <summary>
        /// 该节点需要被备份
        /// </summary>
        Add = 2,

        /// <summary>
        /// 该节点由于被恢复，需要重新备份
        /// </summary>
        RestoreAdd = 4,

        /// <summary>
        /// 该节点由于被恢复而更新了
        /// </summary>
        RestoreUpdate = 8,

        /// <summary>
        /// 该节点由于各种操作（如重命名、修改节点属性等等，如果SharePoint没有记录，那么就使用最后修改时间来判断）更新了节点
        /// </summary>
        Update = 16,
        /// <summary>
        /// 该节点被成功地重命名
        /// </summary>
        Rename = 32,

        /// <summary>
        /// 该节点是计划中的节点
        /// </summary>
        AddInPlan = 64,

        /// <summary>
        /// 在create incomplted的节点时，（该操作的意义为标记该节点不完整，不用检查该节点子节点的所有信息，例如文件。
        /// 原因：如果文件中有乱码，则获取该节点的所有信息会失败，导致备份失败）
        /// 所以，该enum会将该节点利率在节点变化的判断中无用，除非在备份日志中需要该。
        /// </summary>
        Incompleted = 128,

        /// <summary>
        /// 文件（包括附件）变为incompleted，（处理方式同Incompleted）
        /// </summary>
        FileIncompleted = 256
    }
}
