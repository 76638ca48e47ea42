namespace ESECDataProtocols
{
    /// <summary>
    /// The database that a database change checks, creates or upgrades.
    /// </summary>
    public class CheckDatabase : MaintenanceDPBase
    {
    }
}
