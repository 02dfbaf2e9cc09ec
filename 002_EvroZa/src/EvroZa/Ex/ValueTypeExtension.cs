/*
 * Overloads that copy des into source only when the two differ and return whether a write
 * happened, so a caller can OR the results into a changed flag. des is passed by ref but is never
 * written.
 */
namespace EvroZa.Ex
{
    using System;

    public static class ValueTypeExtension
    {
        public static bool CompareAndSet(ref bool source, ref bool des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        public static bool CompareAndSet(ref int source, ref int des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        public static bool CompareAndSet(ref long source, ref long des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        /// <summary>
        /// String == compares contents, so equal text held in different instances counts as
        /// unchanged; two nulls also return false.
        /// </summary>
        public static bool CompareAndSet(ref string source, ref string des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        /// <summary>
        /// DateTime == compares ticks only, so two values with equal ticks but a different Kind
        /// count as equal and are not copied.
        /// </summary>
        public static bool CompareAndSet(ref DateTime source, ref DateTime des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }

        public static bool CompareAndSet(ref Guid source, ref Guid des)
        {
            if (source == des)
            {
                return false;
            }
            source = des;
            return true;
        }
    }
}
