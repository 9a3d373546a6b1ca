namespace zentavik
{
    /// <summary>
    /// An entry of OnlinePayload.activityLog.
    /// </summary>
    public class journalProccess
    {
    }
}
