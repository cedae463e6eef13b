/*
 * Builds one SQLite connection string from a file path and returns new, already opened connections
 * that have foreign key enforcement turned on.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using AllaLia.Core.Interfaces;

namespace AllaLia.Data.Database
{
    public class SqliteConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        public SqliteConnectionFactory(string databasePath)
        {
            // ReadWriteCreate creates the file on first open, and Shared cache lets connections in
            // this process share one page cache.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            _connectionString = builder.ToString();
        }

        public IDbConnection CreateOpenConnection()
        {
            SqliteConnection conn = new SqliteConnection(_connectionString);
            conn.Open();
            using (var pragma = conn.CreateCommand())
            {
                // SQLite keeps foreign_keys per connection and off by default, so it is switched
                // on for every connection returned.
                pragma.CommandText = "PRAGMA foreign_keys = ON;";
                pragma.ExecuteNonQuery();
            }
            return conn;
        }
    }
}
