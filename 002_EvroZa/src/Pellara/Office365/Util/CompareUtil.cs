using System;
using System.Collections.Generic;

namespace Pellara.Office365.Util
{
    public static class CompareUtil
    {
        /// <summary>
        /// Runs onDifferent when the values differ; returns whether they differ.
        /// </summary>
        public static bool Compare<T>(T current, T expected, Action onDifferent)
        {
            if (EqualityComparer<T>.Default.Equals(current, expected))
            {
                return false;
            }
            if (onDifferent != null)
            {
                onDifferent();
            }
            return true;
        }
    }
}
