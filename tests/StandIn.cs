using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the SQL Server stand-in once, on the port that App.config names.</summary>
    static class StandIn
    {
        public const string Server = "127.0.0.1,14339", User = "sa", Password = "Test-Passw0rd";

        static StandIn()
        {
            var folder = Path.Combine(Path.GetTempPath(), "standin-tests-" + Path.GetRandomFileName());
            SqlServerStandIn.Server.Start(14339, User, Password, folder);
        }

        public static void Ensure() { }
    }
}
