using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Manager;

namespace Pellara.Office365.Exchange
{
    /// <summary>
    /// Resets static objects between two calls of the host: each registered action runs once at DisposeObject,
    /// then the job-wide singletons of DisposeManager are disposed.
    /// </summary>
    public static class InitDisposeStaticObject
    {
        private static readonly List<Action> _actions = new List<Action>();

        public static void RegisterDisposeObjectAction(Action action)
        {
            lock (_actions)
            {
                _actions.Add(action);
            }
        }

        public static void DisposeObject()
        {
            List<Action> actions;
            lock (_actions)
            {
                actions = new List<Action>(_actions);
                _actions.Clear();
            }
            foreach (var action in actions)
            {
                action();
            }
            DisposeManager.DisposeAll();
        }
    }
}
