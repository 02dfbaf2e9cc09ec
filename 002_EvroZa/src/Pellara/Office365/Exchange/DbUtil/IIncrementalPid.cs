namespace Pellara.Office365.Exchange.DbUtil
{
    /// <summary>
    /// The last PIDs given out in one database file, kept as "table=pid;..." in DbIncrementStringValue.
    /// </summary>
    public interface IIncrementalPid
    {
        string DbName { get; set; }

        string DbIncrementStringValue { get; set; }
    }
}
