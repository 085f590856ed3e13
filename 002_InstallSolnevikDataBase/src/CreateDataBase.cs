/*
 * Runs installation steps against SQL Server using connection strings produced by
 * ConnectionSettings. It checks that the server and login work, checks whether the named database
 * exists, drops it, and runs the bundled schema script into it. The checks and the drop use
 * server-level strings, so the session is not inside the target database. Table creation connects
 * with the database-level string. Database names pass through QuoteName before being concatenated
 * into SQL inside brackets.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;

namespace InstallSolnevikDataBase
{
    /// <summary>
    /// Selects which credential keys ConnectionSettings writes; SqlServer is 0, so a settings
    /// object whose mode was never set uses SQL logins.
    /// </summary>
    public enum AuthenticateConnection { SqlServer = 0, Windows = 1 }
    
    public class CreateDataBase
    {

        string _connectionString;


        public CreateDataBase()
        {
            _connectionString = string.Empty;
        }

        public CreateDataBase(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// Doubles each closing bracket so the result can sit between [ and ] as one identifier,
        /// e.g. a]b becomes a]]b and yields [a]]b]; null becomes empty, giving [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        public void DropDataBase(ConnectionSettings settings)
        {
            try
            {
                using SqlConnection sqlCon = new SqlConnection();
                sqlCon.ConnectionString = settings.GetServerConnectionString();
                sqlCon.Open();
                // OFFLINE WITH ROLLBACK IMMEDIATE rolls back open transactions and disconnects
                // other sessions, so they cannot block the drop.
                string query = "ALTER DATABASE [" + QuoteName(settings.DataBaseName) + "] SET OFFLINE WITH ROLLBACK IMMEDIATE;";
                SqlCommand cmd = new SqlCommand(query, sqlCon);
                cmd.ExecuteNonQuery();
                // Brought back online before dropping, since DROP DATABASE on an offline database
                // leaves its data files on disk.
                cmd.CommandText = "ALTER DATABASE [" + QuoteName(settings.DataBaseName) + "] SET ONLINE;";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DROP DATABASE [" + QuoteName(settings.DataBaseName) + "];";
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool CreateTables(ConnectionSettings settings)
        {

            SqlConnection sqlCon = new SqlConnection();

            try
            {
                sqlCon.ConnectionString = settings.GetDataBaseConnectionString();
                sqlCon.Open();
                if (sqlCon.State != ConnectionState.Open)
                {
                    throw new Exception("خطاي ارتباط با سرور رخ داده است.");
                }
                // A leading USE batch switches the connection to the target database, and later
                // batches on the same connection keep that context. The script is split because GO
                // is a client batch separator, not T-SQL. It splits only where GO stands alone
                // between CRLF pairs, e.g. "USE [sadb] \r\nGO\r\n CREATE ..." becomes "USE [sadb]
                // " and " CREATE ...".
                string query = "USE [" + QuoteName(settings.DataBaseName) + "] \r\nGO\r\n " + InstallResources.SolnevikDBSqlScript;

                string[] SQLs = query.Split(new string[] { "\r\nGO\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                using (SqlCommand cmd = new SqlCommand(query, sqlCon))
                {
                    cmd.CommandType = CommandType.Text;

                    foreach (var strSQL in SQLs)
                    {
                        cmd.CommandText = strSQL;
                        // Batches run in script order; a failing batch throws and leaves the
                        // earlier batches applied.
                        cmd.ExecuteNonQuery();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The connection is closed and disposed only if it reached the open state.
                if (sqlCon.State == ConnectionState.Open)
                {
                    sqlCon.Close();
                    sqlCon.Dispose();
                }
            }

        }

        /// <summary>
        /// Returns true once Open succeeds; a failed open throws instead of returning false, so
        /// callers receive the SqlException.
        /// </summary>
        public bool CheckServerAndLogin(ConnectionSettings settings)
        {
            string connectionString = settings.GetServerConnectionString();
            SqlConnection sqlCon = new SqlConnection(connectionString);
            try
            {
                
                sqlCon.Open();

                return true;
            }
            catch (SqlException ex)
            {
                throw ex;

            }
            finally
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    sqlCon.Close();
                }

            }
        }

        /// <summary>
        /// Counts any successful open of the given string as existence. With a database key it
        /// returns false when the database is missing, the server is unreachable or the login lacks
        /// access. Null or empty input returns false without connecting.
        /// </summary>
        public bool ExistDataBase(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
                return false;

            SqlConnection sqlCon = new SqlConnection(connectionString);
            try
            {
                sqlCon.Open();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
            finally
            {
                if (sqlCon.State == ConnectionState.Open)
                {
                    sqlCon.Close();
                }
            }
        }
        public bool ExistDataBase(ConnectionSettings settings)
        {
            using SqlConnection sqlCon = new SqlConnection();
            try
            {
                sqlCon.ConnectionString = settings.GetServerConnectionString();
                sqlCon.Open();
                if (sqlCon.State != ConnectionState.Open)
                {
                    throw new Exception("خطاي ارتباط با سرور رخ داده است.");
                }
                // Matches the name against sys.databases through a parameter, so the value needs
                // no quoting; HasRows is true when a database of that name is listed.
                string query = "select name from sys.databases where name = @dbName;";
                SqlCommand cmd = new SqlCommand(query, sqlCon);
                cmd.Parameters.AddWithValue("@dbName", settings.DataBaseName).SqlDbType = SqlDbType.NVarChar;
                if (cmd.ExecuteReader().HasRows)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }
    }

}
