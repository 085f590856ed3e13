/*
 * Checks the CreateDataBase installer against the SQL Server that StandIn starts. The tests cover
 * login checking, existence checks, table creation and dropping. Settings builds every
 * ConnectionSettings with SQL Server authentication. Recreate resets a named database before a
 * test uses it, so results do not depend on what earlier tests left behind. Recreate is internal
 * because MembershipTests also calls it to clear sadb.
 */
using System.Data.SqlClient;
using InstallSolnevikDataBase;
using MembershipControl;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Referring to StandIn runs its static constructor once per process, so the server is
        /// listening before any test here connects.
        /// </summary>
        public InstallerTests() { StandIn.Ensure(); }

        /// <summary>
        /// A non-default password gives settings the server must reject; the trailing true sets
        /// NewDataBase, as OfflineTests confirms.
        /// </summary>
        static ConnectionSettings Settings(string database, string password = StandIn.Password) =>
            new ConnectionSettings(StandIn.Server, StandIn.User, password, database, AuthenticateConnection.SqlServer, true);

        /// <summary>
        /// Drops the database if present, then, only when create is true, makes it anew and empty;
        /// with false the name is left free for code that builds the database itself.
        /// </summary>
        internal static void Recreate(string database, bool create)
        {
            var installer = new CreateDataBase();
            if (installer.ExistDataBase(Settings(database))) installer.DropDataBase(Settings(database));
            if (!create) return;
            // The server connection string has no database key, so this connection opens even
            // while the target database does not exist.
            using var connection = new SqlConnection(Settings(database).GetServerConnectionString());
            connection.Open();
            new SqlCommand("CREATE DATABASE [" + database + "]", connection).ExecuteNonQuery();
        }

        /// <summary>
        /// Opens a fresh connection per call and returns the first column of the first row as
        /// object, which callers compare with int literals.
        /// </summary>
        static object Scalar(string connectionString, string sql)
        {
            using var connection = new SqlConnection(connectionString);
            connection.Open();
            return new SqlCommand(sql, connection).ExecuteScalar();
        }

        [Fact]
        public void CheckServerAndLoginAcceptsTheLoginOnly()
        {
            Assert.True(new CreateDataBase().CheckServerAndLogin(Settings("master")));
            // A wrong password must raise SqlException with server error number 18456 rather than
            // return false.
            var error = Assert.Throws<SqlException>(() => new CreateDataBase().CheckServerAndLogin(Settings("master", "wrong")));
            Assert.Equal(18456, error.Number);
        }

        [Fact]
        public void ExistDataBaseTellsWhichDatabasesAreThere()
        {
            Recreate("sadb_exists", true);
            var installer = new CreateDataBase();
            Assert.True(installer.ExistDataBase(Settings("sadb_exists")));
            Assert.False(installer.ExistDataBase(Settings("sadb_missing")));
            // The string overload must agree with the settings overload.
            Assert.True(installer.ExistDataBase(Settings("sadb_exists").GetDataBaseConnectionString()));
            // For a missing database it must return false, not throw; ConnectRetryInterval=1 sets
            // the retry interval to one second for that failing connection.
            Assert.False(installer.ExistDataBase(Settings("sadb_missing").GetDataBaseConnectionString() + ";ConnectRetryInterval=1"));
        }

        [Fact]
        public void CreateTablesInstallsTheMembershipDatabase()
        {
            Recreate("sadb", true);
            var settings = Settings("sadb");
            // Runs on the empty database Recreate just made; the count then requires exactly the
            // four membership tables.
            Assert.True(new CreateDataBase().CreateTables(settings));
            Assert.Equal(4, Scalar(settings.GetDataBaseConnectionString(),
                "SELECT Count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('Users', 'UserProfiles', 'Roles', 'UserInRoles')"));
            // The schema must work for MembershipService: a user created here must validate with
            // its password.
            MembershipService.CreateUser("installed", "secret");
            Assert.True(MembershipService.ValidateUser("installed", "secret"));
            // A second run is not idempotent: it throws SqlException 2714 instead of skipping
            // tables that already exist.
            var error = Assert.Throws<SqlException>(() => new CreateDataBase().CreateTables(settings));
            Assert.Equal(2714, error.Number);
        }

        [Fact]
        public void DropDataBaseRemovesTheDatabase()
        {
            Recreate("sadb_drop", true);
            var settings = Settings("sadb_drop");
            // SELECT 1 proves the database accepts connections before the drop, and again after
            // recreation, so a dropped name can be reused.
            Assert.Equal(1, Scalar(settings.GetDataBaseConnectionString(), "SELECT 1"));
            new CreateDataBase().DropDataBase(settings);
            Assert.False(new CreateDataBase().ExistDataBase(settings));
            Recreate("sadb_drop", true);
            Assert.Equal(1, Scalar(settings.GetDataBaseConnectionString(), "SELECT 1"));
        }
    }
}
