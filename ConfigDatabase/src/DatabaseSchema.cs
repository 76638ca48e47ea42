namespace ESECDbOperations
{
    /// <summary>
    /// The schema of the project's database in its plainest working form: one table holding the
    /// version of the schema in one row. {0} in a statement stands for the quoted database name.
    /// </summary>
    internal static class DatabaseSchema
    {
        /// <summary>The version that CreateDatabase makes and UpdateDatabase brings a database to.</summary>
        public const string CurrentVersion = "4.2";

        /// <summary>The previous version, which UpdateDatabase upgrades in place.</summary>
        public const string PreviousVersion = "300";

        public const string CreateVersionTable = "CREATE TABLE {0}.DatabaseVersion (Version VARCHAR(16) NOT NULL)";
        public const string InsertVersion = "INSERT INTO {0}.DatabaseVersion (Version) VALUES (@version)";
        public const string SelectVersion = "SELECT Version FROM {0}.DatabaseVersion";
        public const string UpdateVersion = "UPDATE {0}.DatabaseVersion SET Version = @version WHERE Version = @previous";
    }
}
