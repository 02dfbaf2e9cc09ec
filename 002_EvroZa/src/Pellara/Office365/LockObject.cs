using System.Threading;

namespace Pellara.Office365
{
    /// <summary>
    /// An object to lock on; LockNumber tells locks apart in logs.
    /// </summary>
    public class LockObject
    {
        private static int _count;

        public LockObject()
        {
            LockNumber = Interlocked.Increment(ref _count);
        }

        public int LockNumber { get; private set; }
    }
}
