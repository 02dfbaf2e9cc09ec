/*
 * Merges two SelectType values by keeping whichever has the larger underlying integer, so argument
 * order does not matter.
 */
using System;
using System.Linq;
namespace EvroZa.Util
{
    public static class SelectTypeUtil
    {
        public static SelectType GetSelectTypeResult(this SelectType oldSelectType, SelectType newSelectType)
        {
            return (SelectType)Math.Max((int)oldSelectType, (int)newSelectType);
        }
    }
}
