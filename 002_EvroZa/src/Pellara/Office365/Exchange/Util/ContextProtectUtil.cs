using System;

namespace Pellara.Office365.Exchange.Util
{
    public interface IContext : IDisposable
    {
    }

    /// <summary>
    /// Marks the span of a job (or of the component's life). Nothing on this platform needs guarding
    /// for that span, so the context only has to be disposable.
    /// </summary>
    public static class ContextProtectUtil
    {
        public static IContext Protect()
        {
            return new ProtectContext();
        }

        private class ProtectContext : IContext
        {
            public void Dispose()
            {
            }
        }
    }
}
