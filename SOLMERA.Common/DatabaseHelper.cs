using System;
using MySqlConnector;

namespace SOLMERA.Common
{
    /// <summary>
    /// Opens connections to the MySQL/MariaDB database that config.ini's DATABASE section names.
    /// </summary>
    public class DatabaseHelper
    {
        private readonly string _connectionString;
        private readonly Logger _logger;

        public DatabaseHelper(string host, int port, string database, string username, string password, Logger logger)
        {
            _connectionString = new MySqlConnectionStringBuilder
            {
                Server = host,
                Port = (uint)port,
                Database = database,
                UserID = username,
                Password = password
            }.ConnectionString;
            _logger = logger;
        }

        /// <summary>
        /// Returns an opened connection; the caller disposes it.
        /// </summary>
        public MySqlConnection GetConnection()
        {
            var conn = new MySqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Opens and closes one connection; a failure is logged and answered with false.
        /// </summary>
        public bool TestConnection()
        {
            try
            {
                using (GetConnection())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Veritabanına bağlanılamadı", ex);
                return false;
            }
        }
    }
}
