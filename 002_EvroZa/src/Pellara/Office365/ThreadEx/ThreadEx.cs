/*
 * A shared instance pools AutoResetEvents: a loan takes any event from a thread-safe bag or
 * creates an unsignaled one, and a return resets the event before bagging it.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace Pellara.Office365.ThreadEx
{
    public enum ThreadTerminateReason
    {
        UnKnown,
        ExistThread
    }

    /// <summary>
    /// Reuses AutoResetEvents: loaned events come back reset.
    /// </summary>
    public class AutoResetEventPool
    {
        public static AutoResetEventPool Instance { get; } = new AutoResetEventPool();

        private readonly ConcurrentBag<AutoResetEvent> _events = new ConcurrentBag<AutoResetEvent>();

        public AutoResetEvent LoanAutoResetEvent()
        {
            AutoResetEvent ev;
            return _events.TryTake(out ev) ? ev : new AutoResetEvent(false);
        }

        public void GiveAutoResetEventBack(AutoResetEvent ev)
        {
            if (ev != null)
            {
                // Resetting clears a signal left by the last user, so a later loan starts
                // unsignaled.
                ev.Reset();
                _events.Add(ev);
            }
        }
    }
}
