/*
 * Keeps a process-wide registry of ArcSharePointDbContextBase wrappers, keyed by ContextGuid, so
 * leaked contexts can be reported. Wrappers add themselves when built and set their Disposal flag
 * when their reference count reaches zero; entries are never removed. Output logs the total and an
 * error line for each entry not yet marked disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;

namespace EvroZa.Db
{
    public class ContextManager
    {
        /// <summary>
        /// The single shared instance the wrappers register with.
        /// </summary>
        public static ContextManager Instance = new ContextManager();

        class ContextInfor
        {
            public Guid ContextGuid;
            public ArcSharePointDbContextBase Context;
            public Guid ListId;
            public bool Disposal;
        }

        /// <summary>
        /// Guarded by locking the dictionary itself in NewContext and DisposeContext.
        /// </summary>
        Dictionary<Guid, ContextInfor> _dic = new Dictionary<Guid, ContextInfor>();

        public void NewContext(Guid contextGuid, ArcSharePointDbContextBase context, Guid listId)
        {
            lock (_dic)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("{DbContext} new", "{0}, {1}", contextGuid, listId);
                // Add throws on a duplicate key; each wrapper supplies a fresh Guid.NewGuid value.
                _dic.Add(contextGuid, new ContextInfor()
                {
                    Context = context,
                    ListId = listId,
                    ContextGuid = contextGuid,
                    Disposal = false,
                });
            }
        }

        public void DisposeContext(Guid contextGuid)
        {
            lock (_dic)
            {
                // The indexer throws KeyNotFoundException for a guid that was never registered.
                _dic[contextGuid].Disposal = true;
                Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("{DbContext} disposal", "{0}, {1}", contextGuid, _dic[contextGuid].ListId);
            }
        }

        public void Output()
        {
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("{DbContext} Count", "{0}", _dic.Count);
            foreach (var entry in _dic)
            {
                if (!entry.Value.Disposal) { Pellara.Office365.Log.LogFactory.LogInstance.WriteError("{DbContext} Not Disposal", "Context {0} ListId {1}", entry.Value.ContextGuid, entry.Value.ListId); }
            }
        }
    }
}
