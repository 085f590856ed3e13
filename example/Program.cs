/*
 * Runs the setup steps once, from top to bottom. The named connection string is broken into data
 * source, user, password and catalog for ConnectionSettings. An existing database is dropped only
 * when ExistDataBase reports it and NewDataBase is set. The database is then created here with a
 * plain CREATE DATABASE, and CreateTables runs after it.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;
using InstallSolnevikDataBase;
using MembershipControl;

namespace Example
{
    /// <summary>
    /// Installs the membership database, adds a user and a role, and stores a map tile, against the
    /// server that App.config names. A failing step stops the program with the server's error.
    /// </summary>
    class Program
    {
        static void Main()
        {
            var membership = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Solnevik.Properties.Settings.sanadbConnectionString"].ConnectionString);
            var settings = new ConnectionSettings(membership.DataSource, membership.UserID, membership.Password, membership.InitialCatalog, AuthenticateConnection.SqlServer, true);
            var installer = new CreateDataBase();
            Console.WriteLine("CheckServerAndLogin: " + installer.CheckServerAndLogin(settings));
            if (installer.ExistDataBase(settings) && settings.NewDataBase)
            {
                installer.DropDataBase(settings);
            }
            using (var connection = new SqlConnection(settings.GetServerConnectionString()))
            {
                connection.Open();
                // If the drop was skipped because NewDataBase is not set and the database already
                // exists, this statement throws and the program stops here.
                new SqlCommand("CREATE DATABASE [" + settings.DataBaseName + "]", connection).ExecuteNonQuery();
            }
            Console.WriteLine("CreateTables: " + installer.CreateTables(settings));

            MembershipService.CreateUser("admin", "secret", "admin@example.org");
            MembershipService.CreateRole("administrators", "Administrators");
            MembershipService.AddUserToRole("admin", "administrators");
            Console.WriteLine("ValidateUser: " + MembershipService.ValidateUser("admin", "secret"));
            Console.WriteLine("IsUserInRole: " + MembershipService.IsUserInRole("admin", "administrators"));

            var cache = new Caching.DbCache();
            cache.Set("osm/12/2200/1343", new byte[] { 137, 80, 78, 71 }, null);
            // Get returns object, so the value is cast back to the byte array that Set stored; a
            // key with nothing stored would make Length throw.
            Console.WriteLine("Tile length: " + ((byte[])cache.Get("osm/12/2200/1343")).Length);
            Console.WriteLine("Tile date: " + cache.GetCacheItem("osm/12/2200/1343").Value);
        }
    }
}
