namespace SharePointCom
{
    /// <summary>
    /// An implementation behind the COM class PellaraSharePoint (PellaraSharePointNew, PellaraSharePointOld).
    /// </summary>
    public interface IPellaraSharePointBase : ISharePoint, ISPEventSink
    {
    }
}
