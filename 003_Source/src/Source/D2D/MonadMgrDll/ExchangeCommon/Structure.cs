/*
 * Holds a database count and a fixed 1000-slot inline DatabaseInfo array for interop marshaling.
 */
using System.Runtime.InteropServices;

public struct DatabaseInfoArray
{
    public int DBCount;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1000)]
    public DatabaseInfo[] DBInfo_Array;

    public DatabaseInfoArray(int num)
    {
        DBCount = 0;
        DBInfo_Array = new DatabaseInfo[num];
    }
};
