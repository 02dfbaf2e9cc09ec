/*
 * COM-visible progress callback taking topic, key and value; SPEventSink treats a return of -100
 * as a cancel request.
 */
using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    [Guid("adc7b572-e3e1-4432-9ba6-ea247668914e"), ComVisible(true)]
    public interface ISPObserver
    {
        int OnProgress(string topic, string key, string value);
    }
}
