/*
 * Tests code that needs no database: parsing source/zoom/x/y tile keys, building connection
 * strings from ConnectionSettings, and fetching a tile over HTTP from a local HttpListener. The
 * class never calls StandIn.Ensure.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using DbCache.Model;
using InstallSolnevikDataBase;
using MapEntity.Model;
using Xunit;

namespace Tests
{
    public class OfflineTests
    {
        [Fact]
        public void TileTypeParsReadsKeysAndRejectsBadOnes()
        {
            // Pars splits the key on '/' into source, zoom, X and Y; a key with three parts or a
            // non-numeric part yields null instead of throwing.
            var tile = TileType.Pars("osm/12/2200/1343");
            Assert.Equal(("osm", 12, 2200, 1343), (tile.SourceName, tile.ZoomLevel, tile.X, tile.Y));
            Assert.Null(TileType.Pars("osm/12/2200"));
            Assert.Null(TileType.Pars("osm/12/x/1343"));
        }

        [Fact]
        public void ConnectionSettingsBuildsConnectionStrings()
        {
            var sql = new ConnectionSettings("srv", "u", "p", "db", AuthenticateConnection.SqlServer, true);
            Assert.True(sql.NewDataBase);
            // SQL Server authentication uses server, user and pwd keys; only
            // GetDataBaseConnectionString adds database, and its argument overrides the stored
            // name.
            Assert.Equal("server=srv;user=u;pwd=p", sql.GetServerConnectionString());
            Assert.Equal("server=srv;database=db;user=u;pwd=p", sql.GetDataBaseConnectionString());
            Assert.Equal("server=srv;database=other;user=u;pwd=p", sql.GetDataBaseConnectionString("other"));
            var windows = new ConnectionSettings("srv", null, null, "db", AuthenticateConnection.Windows, false);
            Assert.False(windows.NewDataBase);
            // Windows authentication puts Trusted_Connection=True in place of user and pwd, so the
            // null credentials are never used.
            Assert.Equal("server=srv;Trusted_Connection=True;", windows.GetServerConnectionString());
            Assert.Equal("server=srv;database=db;Trusted_Connection=True;", windows.GetDataBaseConnectionString());
            Assert.Equal("server=srv;database=other;Trusted_Connection=True;", windows.GetDataBaseConnectionString("other"));

            // A parameterless instance points LocalConnectionString at .\SQLEXPRESS.
            var defaults = new ConnectionSettings();
            Assert.Contains(@"Data Source=.\SQLEXPRESS;", defaults.LocalConnectionString);
            // The reset to defaults switches the instance to .\SQLEXPRESS2K8R2 and makes the
            // database string equal GetDefaultConnectionString.
            defaults.SetConnectionSettingsToDefault();
            Assert.Equal(defaults.GetDefaultConnectionString(), defaults.GetDataBaseConnectionString());
            Assert.Equal(@"server=.\SQLEXPRESS2K8R2;database=sadb_map;user=sa;pwd=YOUR_PASSWORD", defaults.GetDefaultMapConnectionString());
            Assert.StartsWith(@"Data Source=.\SQLEXPRESS2K8R2;AttachDbFilename=", defaults.LocalConnectionString);
        }

        [Fact]
        public void DownloadTileGivesTheServedBytesOrNull()
        {
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:14341/");
            listener.Start();
            // The background task answers exactly one request with the three bytes; GetContext
            // blocks until DownloadTile connects.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.ContentLength64 = 3;
                context.Response.OutputStream.Write(new byte[] { 7, 8, 9 });
                context.Response.Close();
            });
            Assert.Equal(new byte[] { 7, 8, 9 }, TileLoad.DownloadTile(new Uri("http://127.0.0.1:14341/12/2200/1343.png")));
            // No listener is started on port 14342, so the failed request must come back as null
            // rather than an exception.
            Assert.Null(TileLoad.DownloadTile(new Uri("http://127.0.0.1:14342/12/2200/1343.png")));
        }
    }
}
