namespace EvroZa.DbModel
{
    /// <summary>
    /// a web or list kept in the catalog
    /// </summary>
    public interface IDbClientObject
    {
    }
}
