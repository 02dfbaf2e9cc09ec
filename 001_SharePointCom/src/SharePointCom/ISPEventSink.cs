/*
 * COM-visible contract for adding, removing and listing observers per string topic, where
 * implementations keep a separate observer list for each topic.
 */
using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    [Guid("8f3a4e9f-79d6-4eb9-8a53-99e0f8562acc"), ComVisible(true)]
    public interface ISPEventSink
    {
        void addObserver(string topic, ISPObserver observer);
        void removeObserver(string topic, ISPObserver observer);
        ISPObserver[] getObserver(string topic);
    }
}
