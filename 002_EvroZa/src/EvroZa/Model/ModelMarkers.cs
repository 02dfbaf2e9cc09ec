namespace EvroZa.Model
{
    /// <summary>
    /// a web, list or list item of a site, as read from the server or kept in the catalog
    /// </summary>
    public interface IClientObject
    {
    }

    /// <summary>
    /// metadata of a web or list: field, content type, view, user, group, role
    /// </summary>
    public interface IMetaData
    {
    }

    /// <summary>
    /// permission object: user, group, role definition, role assignment
    /// </summary>
    public interface IPermission
    {
    }

    /// <summary>
    /// field link of a content type, as read from the server
    /// </summary>
    public interface IArcFieldLink
    {
    }

    /// <summary>
    /// version of a file, as read from the server
    /// </summary>
    public interface IArcFileVersion
    {
    }
}
