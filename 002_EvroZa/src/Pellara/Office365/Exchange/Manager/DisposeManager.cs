/*
 * Collects job-wide objects and disposes them in reverse order of registration when DisposeAll
 * runs. The list is copied and cleared under the lock, so objects registered during disposal wait
 * for the next call.
 */
using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.Manager
{
    /// <summary>
    /// Keeps the job-wide singletons to dispose when the job ends (DisposeAll, last registered first).
    /// </summary>
    public static class DisposeManager
    {
        private static readonly List<object> _instances = new List<object>();

        /// <summary>
        /// Null is ignored; an object registered twice is disposed twice.
        /// </summary>
        public static void RegisterInstance(object instance)
        {
            if (instance == null)
            {
                return;
            }
            lock (_instances)
            {
                _instances.Add(instance);
            }
        }

        public static void DisposeAll()
        {
            List<object> instances;
            lock (_instances)
            {
                instances = new List<object>(_instances);
                _instances.Clear();
            }
            // A failing Dispose is logged as a warning and the rest still run; objects that are
            // not IDisposable are skipped.
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                try
                {
                    (instances[i] as IDisposable)?.Dispose();
                }
                catch (Exception ex)
                {
                    Log.LogFactory.LogInstance.WriteException(Log.LogLevel.Warning, "Dispose failed", ex);
                }
            }
        }
    }
}
