/*
 * Kinds of site object; their lowercase names mark the type in the TypeAndPID and UrlAndGuid text
 * forms.
 */
namespace EvroZa.Model
{
    public enum SPItemType
    {
        Web,
        List,
        ListItem,
        Folder,
        File
    }
}
