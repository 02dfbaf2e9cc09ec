namespace EvroZa.DbModel.Hidden
{
    /// <summary>
    /// effective IRM settings of a file (not kept in the catalog)
    /// </summary>
    public class ArcEffectiveInformationRightsManagementSettings
    {
    }
}
