/*
 * COM-creatable list of SharePointObject values read through an internal cursor. AddItem appends,
 * GetNext returns the item at Position and advances it, and ResetPosition rewinds to the start.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    /// <summary>
    /// ClassInterfaceType.None exposes no class interface, so COM clients reach it only through
    /// ISharePointObjectCollection.
    /// </summary>
    [ProgId("SharePointCom.SharePointObjectCollection"), Guid("71d7dc0f-088f-42b6-9697-00549fa9850b"), ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class SharePointObjectCollection : ISharePointObjectCollection
    {
        private int Position = 0;
        private List<SharePointObject> AllSharePointObject = new List<SharePointObject>();

        public SharePointObjectCollection()
        {
        }

        public void AddItem(SharePointObject obj)
        {
            this.AllSharePointObject.Add(obj);
        }

        public void ResetPosition()
        {
            Position = 0;
        }

        public int GetCount()
        {
            return AllSharePointObject.Count;
        }

        public SharePointObject GetNext()
        {
            if (Position >= AllSharePointObject.Count)
            {
                // Past the end, a default struct with all fields null is returned instead of
                // throwing.
                return new SharePointObject();
            }

            return AllSharePointObject[Position++];
        }
    }

}
