namespace ESECDataProtocols
{
    /// <summary>
    /// The connection values of a database operation: the server, the database on it and the
    /// account that connects.
    /// </summary>
    public abstract class MaintenanceDPBase
    {
        public string Server { get; set; }
        public string DatabaseName { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }
}
