/*
 * Opens a MySQL connection from the connection string named POSConnection in the application
 * configuration.
 */
using System.Configuration;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    public class CDBUtil
    {
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection conn = new MySqlConnection(
                ConfigurationManager.ConnectionStrings["POSConnection"].ConnectionString);
            conn.Open();
            // The connection is returned already open, so the caller must close or dispose it.
            return conn;
        }
    }
}
