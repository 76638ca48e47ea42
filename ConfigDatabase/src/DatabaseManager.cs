using System;
using ESECDataProtocols;
using MySqlConnector;

namespace ESECDbOperations
{
    /// <summary>
    /// The outcome of a database operation.
    /// </summary>
    public enum returnCodes
    {
        Success,
        DatabaseDoesntExist,
        DBOperationFailed,
        ConnectionFailed
    }

    /// <summary>
    /// Checks, creates and upgrades the project's database (see DatabaseSchema) on a MariaDB or
    /// MySQL server.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// Reads the version of the database's schema.
        /// </summary>
        /// <param name="checkExists">When true a missing database gives DatabaseDoesntExist;
        /// otherwise only the schema is read, and a missing database gives DBOperationFailed.</param>
        /// <param name="version">The version stored in the schema, or "" when it can't be read.</param>
        public returnCodes CheckDatabase(MaintenanceDPBase dbCheck, bool checkExists, out string version)
        {
            version = "";
            MySqlConnection connection = Connect(dbCheck);
            if (connection == null) return returnCodes.ConnectionFailed;

            using (connection)
            {
                try
                {
                    if (checkExists && !Exists(connection, dbCheck.DatabaseName)) return returnCodes.DatabaseDoesntExist;

                    using (MySqlCommand command = new MySqlCommand(Statement(DatabaseSchema.SelectVersion, dbCheck), connection))
                    {
                        object value = command.ExecuteScalar();
                        if (value == null || value == DBNull.Value) return returnCodes.DBOperationFailed;
                        version = (string)value;
                        return returnCodes.Success;
                    }
                }
                catch (MySqlException x)
                {
                    GfiLogging.GFILog.LogError(x.Message);
                    return returnCodes.DBOperationFailed;
                }
            }
        }

        /// <summary>
        /// Creates the database with the schema at the current version; fails when it exists.
        /// </summary>
        public returnCodes CreateDatabase(MaintenanceDPBase dbCheck)
        {
            MySqlConnection connection = Connect(dbCheck);
            if (connection == null) return returnCodes.ConnectionFailed;

            using (connection)
            {
                try
                {
                    using (MySqlCommand command = new MySqlCommand("CREATE DATABASE " + QuoteName(dbCheck.DatabaseName), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    using (MySqlCommand command = new MySqlCommand(Statement(DatabaseSchema.CreateVersionTable, dbCheck), connection))
                    {
                        command.ExecuteNonQuery();
                    }
                    using (MySqlCommand command = new MySqlCommand(Statement(DatabaseSchema.InsertVersion, dbCheck), connection))
                    {
                        command.Parameters.AddWithValue("@version", DatabaseSchema.CurrentVersion);
                        command.ExecuteNonQuery();
                    }
                    return returnCodes.Success;
                }
                catch (MySqlException x)
                {
                    GfiLogging.GFILog.LogError(x.Message);
                    return returnCodes.DBOperationFailed;
                }
            }
        }

        /// <summary>
        /// Brings a database of the previous version to the current one; any other version fails.
        /// </summary>
        public returnCodes UpdateDatabase(MaintenanceDPBase dbCheck)
        {
            MySqlConnection connection = Connect(dbCheck);
            if (connection == null) return returnCodes.ConnectionFailed;

            using (connection)
            {
                try
                {
                    using (MySqlCommand command = new MySqlCommand(Statement(DatabaseSchema.UpdateVersion, dbCheck), connection))
                    {
                        command.Parameters.AddWithValue("@version", DatabaseSchema.CurrentVersion);
                        command.Parameters.AddWithValue("@previous", DatabaseSchema.PreviousVersion);
                        return command.ExecuteNonQuery() > 0 ? returnCodes.Success : returnCodes.DBOperationFailed;
                    }
                }
                catch (MySqlException x)
                {
                    GfiLogging.GFILog.LogError(x.Message);
                    return returnCodes.DBOperationFailed;
                }
            }
        }

        /// <summary>
        /// Success when the database exists, DatabaseDoesntExist when it doesn't.
        /// </summary>
        public returnCodes CheckIfDatabaseExists(MaintenanceDPBase dbCheck)
        {
            MySqlConnection connection = Connect(dbCheck);
            if (connection == null) return returnCodes.ConnectionFailed;

            using (connection)
            {
                try
                {
                    return Exists(connection, dbCheck.DatabaseName) ? returnCodes.Success : returnCodes.DatabaseDoesntExist;
                }
                catch (MySqlException x)
                {
                    GfiLogging.GFILog.LogError(x.Message);
                    return returnCodes.DBOperationFailed;
                }
            }
        }

        /// <summary>
        /// An open connection to the server (no database selected), or null when it can't be made.
        /// </summary>
        private static MySqlConnection Connect(MaintenanceDPBase dbCheck)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = dbCheck.Server;
            builder.UserID = dbCheck.User;
            builder.Password = dbCheck.Password;

            MySqlConnection connection = new MySqlConnection(builder.ConnectionString);
            try
            {
                connection.Open();
                return connection;
            }
            catch (Exception x)
            {
                GfiLogging.GFILog.LogError(x.Message);
                connection.Dispose();
                return null;
            }
        }

        private static bool Exists(MySqlConnection connection, string databaseName)
        {
            using (MySqlCommand command = new MySqlCommand("SELECT COUNT(*) FROM information_schema.SCHEMATA WHERE SCHEMA_NAME = @name", connection))
            {
                command.Parameters.AddWithValue("@name", databaseName);
                return Convert.ToInt64(command.ExecuteScalar()) > 0;
            }
        }

        private static string Statement(string sql, MaintenanceDPBase dbCheck)
        {
            return string.Format(sql, QuoteName(dbCheck.DatabaseName));
        }

        /// <summary>
        /// A database name quoted as an identifier (a name can't be a parameter).
        /// </summary>
        private static string QuoteName(string databaseName)
        {
            return "`" + databaseName.Replace("`", "``") + "`";
        }
    }
}
