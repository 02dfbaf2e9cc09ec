using Microsoft.SharePoint.Client;

namespace EvroZa
{
    /// <summary>
    /// 变化的基类实现
    /// </summary>
    public class ChangeWithReason
    {
        /// <summary>
        /// 变化对象
        /// </summary>
        public readonly Change Change;
        /// <summary>
        /// 变化原因
        /// </summary>
        public readonly ChangeReason Reason;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="reason"></param>
        protected ChangeWithReason(ChangeReason reason)
        {
            // Change stays null on this path, so readers of Change must allow for null.
            Reason = reason;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="change"></param>
        /// <param name="reason"></param>
        public ChangeWithReason(Change change, ChangeReason reason)
        {
            // Both fields are readonly and fixed once built.
            Change = change;
            Reason = reason;
        }
    }
}
