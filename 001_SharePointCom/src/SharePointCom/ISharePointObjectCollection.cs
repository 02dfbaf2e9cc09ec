/*
 * COM-visible sequential collection of SharePointObject values: items are appended, the read
 * position rewound, items read one at a time with GetNext, and the count queried.
 */
using System;
using System.Runtime.InteropServices;

namespace SharePointCom
{
    [Guid("24985499-69aa-4626-b664-cc99987d2683"), ComVisible(true)]
    public interface ISharePointObjectCollection
    {
        void AddItem(SharePointObject obj);
        void ResetPosition();
        SharePointObject GetNext();
        int GetCount();
    }
}
