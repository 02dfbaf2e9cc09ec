/*
 * Fixed numeric codes for item kinds; only DocLib sits outside the 8000 range.
 */
namespace SharePointCom
{
    public enum DisplayItemType
    {
        None = 8000,
        RootSite = 8001,
        SubSite = 8002,
        Folder = 8003,
        DocLib = 101,
        Other = 8004
    }
}
