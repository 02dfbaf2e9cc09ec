using System;
using System.Threading;

namespace Pellara.Office365
{
    public static class ReadWriteLockExtension
    {
        /// <summary>
        /// Runs action holding the lock of lockObj; the returned object ends the span (the lock is already released then).
        /// </summary>
        public static IDisposable LockWhile(object lockObj, Action action)
        {
            Monitor.Enter(lockObj);
            try
            {
                action();
            }
            finally
            {
                Monitor.Exit(lockObj);
            }
            return new Done();
        }

        private class Done : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
