namespace ConfigDatabase
{
    /// <summary>
    /// The method to be performed on the database.
    /// </summary>
    public enum DBOperationType
    {
        /// <summary>
        /// Type to determine whether the database has the correct schema
        /// </summary>
        Check,

        /// <summary>
        /// Type to determine if the database is defunct and to create a new database
        /// </summary>
        Create,

        /// <summary>
        /// Type to update the database if it is found to be a prior version.
        /// </summary>
        Update
    }
}
