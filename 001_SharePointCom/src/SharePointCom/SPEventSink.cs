/*
 * Keeps a list of observers for each topic and fans progress notifications out to them.
 * addObserver creates a topic's list on first use and skips an observer that is already in it, so
 * an observer appears at most once per topic. notifyObserver calls every observer of the topic in
 * list order and asks ExceptionHandlerFactory to cancel the task whenever one returns -100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvroZa.Util;

namespace SharePointCom
{
    public class SPEventSink : ISPEventSink
    {
        Dictionary<string, List<ISPObserver>> dictSink = new Dictionary<string, List<ISPObserver>>();
        public void addObserver(string topic, ISPObserver observer)
        {
            List<ISPObserver> list = null;
            int found = 0;

            if (!dictSink.TryGetValue(topic, out list))
            {
                list = new List<ISPObserver>();

                dictSink.Add(topic, list);
                found = 0;
            }
            else
            {
                // Interface == is reference comparison, so only the same observer instance counts
                // as a duplicate.
                found = list.Where(m => m == observer).Count();
            }

            if (found == 0)
            {
                list.Add(observer);
            }
        }

        public void removeObserver(string topic, ISPObserver observer)
        {
            List<ISPObserver> list = null;
            if (dictSink.TryGetValue(topic, out list))
            {
                list.Remove(observer);
            }
        }

        public int notifyObserver(string topic, string key, string value)
        {
            List<ISPObserver> list = null;
            int rc = 0;

            if (dictSink.TryGetValue(topic, out list))
            {
                foreach (var observer in list)
                {
                    rc = observer.OnProgress(topic, key, value);
                    // Cancellation is requested but the loop keeps notifying the remaining
                    // observers.
                    if (rc == -100)
                    {
                        ExceptionHandlerFactory.Instance.CancelTask();
                    }
                }
            }
            // Returns 0 for an unknown or empty topic, otherwise only the last observer's code,
            // even if an earlier one returned -100.
            return rc;
        }

        public ISPObserver[] getObserver(string topic)
        {
            List<ISPObserver> list = null;

            if (dictSink.TryGetValue(topic, out list))
            {
                // ToArray gives a copy, so callers cannot change the registered list through it;
                // an unknown topic yields an empty array, not null.
                return list.ToArray();
            }
            return new ISPObserver[0];
        }
    }
}
