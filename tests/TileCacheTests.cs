/*
 * Tests tile storage in the TilesDataContext database through the Caching.DbCache wrapper and
 * TileService. Tiles are keyed source/zoom/x/y. Several tiles can reference one ImageTileSource
 * row, and the tests check that replacing or removing one tile leaves a shared image intact for
 * the others. Nothing is reset between tests, so each test after the first uses its own X values
 * (100 to 114) and counts rows by X. An osm provider row must already exist, or the Single lookups
 * throw.
 */
using System;
using System.Linq;
using DbCache;
using DbCache.Model;
using DbCache.Services;
using Xunit;

namespace Tests
{
    public class TileCacheTests
    {
        public TileCacheTests() { StandIn.Ensure(); }

        /// <summary>
        /// Every key here is osm, Y 7 and zoom 5 unless given, so X alone tells the tests' tiles
        /// apart.
        /// </summary>
        static TileType Key(int x, int zoom = 5) => new TileType { SourceName = "osm", ZoomLevel = zoom, X = x, Y = 7 };

        /// <summary>
        /// Counts rows at that X across all sources and zooms, which is exact only because no two
        /// tests share an X.
        /// </summary>
        static int Rows(int x) => new TilesDataContext().Tiles.Count(t => t.X == x);

        /// <summary>Adds tiles osm/5/x/7, osm/5/(x+1)/7, ... dated as given, all pointing at one image [1].</summary>
        static void AddSharing(int x, params DateTime[] dates)
        {
            var db = new TilesDataContext();
            var provider = db.Providers.Single(p => p.SourceName == "osm");
            // This single image object is attached to every new tile, so SaveChanges inserts one
            // image row they all reference; AddSharing(106, now, now) gives tiles 106 and 107 one
            // shared image.
            var image = new ImageTileSource { Image = new byte[] { 1 } };
            foreach (var date in dates)
                db.Tiles.Add(new Tile { X = x++, Y = 7, ZoomLevel = 5, Date = date, Provider = provider, ImageTileSource = image });
            db.SaveChanges();
        }

        [Fact]
        public void DbCacheStoresGetsAndRemovesTiles()
        {
            var cache = new Caching.DbCache();
            cache.Set("osm/12/2200/1343", new byte[] { 1, 2, 3 }, null);
            cache.Set("osm/12/2200/1344", new byte[] { 4, 5 }, null);
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])cache.Get("osm/12/2200/1343"));
            Assert.Equal(new byte[] { 4, 5 }, (byte[])cache.Get("osm/12/2200/1344"));
            // GetCacheItem returns the tile's date, not its image: Key is "Date" and Value a
            // DateTime that, for a tile stored now, falls on today.
            var item = cache.GetCacheItem("osm/12/2200/1343");
            Assert.Equal("Date", item.Key);
            Assert.Equal(DateTime.Today, ((DateTime)item.Value).Date);
            cache.Set("osm/12/2200/1343", new byte[] { 9 }, null);
            Assert.Equal(new byte[] { 9 }, (byte[])cache.Get("osm/12/2200/1343"));
            Assert.Equal(true, cache.Remove("osm/12/2200/1343"));
            // After Remove, Get returns null, just as it does for a key that fails to parse.
            Assert.Null(cache.Get("osm/12/2200/1343"));
            Assert.Null(cache.Get("osm/12/x"));
            Assert.Throws<NotSupportedException>(() => cache.GetCount());
            // Storing tiles adds no provider rows; osm stays the only one.
            Assert.Equal("osm", new TilesDataContext().Providers.Single().SourceName);
        }

        [Fact]
        public void AddOrUpdateTileAddsUpdatesOrLeavesATile()
        {
            var service = new TileService();
            Assert.True(service.AddOrUpdateTile("osm/5/100/7", new byte[] { 1 }));
            Assert.True(service.AddOrUpdateTile("osm/5/100/7", new byte[] { 2 }));
            // This overload with false leaves an existing tile alone and returns false, so the
            // image stays {2}.
            Assert.False(new TileService().AddOrUpdateTile(new TileType { SourceName = "osm", ZoomLevel = 5, X = 100, Y = 7, Image = new byte[] { 3 } }, false));
            Assert.Equal(new byte[] { 2 }, new TileService().GetTileImage("osm/5/100/7"));
            // Three calls on one key still leave one row: updates never add rows.
            Assert.Equal(1, Rows(100));
            // An unknown source yields false.
            Assert.False(service.AddOrUpdateTile("nosuch/5/100/7", new byte[] { 1 }));

            AddSharing(106, DateTime.Now, DateTime.Now);
            // Tiles 106 and 107 share one image; updating 106 gives it {2} while 107 keeps {1}, so
            // the shared image row is not overwritten in place.
            Assert.True(new TileService().AddOrUpdateTile("osm/5/106/7", new byte[] { 2 }));
            Assert.Equal(new byte[] { 2 }, new TileService().GetTileImage("osm/5/106/7"));
            Assert.Equal(new byte[] { 1 }, new TileService().GetTileImage("osm/5/107/7"));
        }

        [Fact]
        public void LookUpsFindStoredTilesOnly()
        {
            var service = new TileService();
            // Before anything is stored, every lookup reports absence: false, null, null.
            Assert.False(service.ExistTile(Key(101)));
            Assert.Null(service.GetTile(Key(101)));
            Assert.Null(service.GetTileImage("osm/5/101/7"));
            // After SetTile, lookups by TileType and by key string both find the tile, and
            // GetTiles yields exactly one.
            Assert.True(service.SetTile("osm/5/101/7", new byte[] { 5, 6 }));
            Assert.True(service.ExistTile(Key(101)));
            Assert.Equal(101, service.GetTile(Key(101)).X);
            Assert.Equal(5, service.GetTile("osm/5/101/7").ZoomLevel);
            Assert.Single(service.GetTiles(Key(101)).ToList());
            Assert.Equal(new byte[] { 5, 6 }, service.GetTileImage("osm/5/101/7"));
        }

        [Fact]
        public void SetTileReducesDuplicatesToOneRow()
        {
            var db = new TilesDataContext();
            var provider = db.Providers.Single(p => p.SourceName == "osm");
            // Three rows for osm/5/102/7, each with its own image, are inserted straight through
            // the context; SetTile must leave one row holding {8}.
            for (int i = 0; i < 3; i++)
                db.Tiles.Add(new Tile { X = 102, Y = 7, ZoomLevel = 5, Date = DateTime.Now, Provider = provider, ImageTileSource = new ImageTileSource { Image = new byte[] { 1 } } });
            db.SaveChanges();
            Assert.True(new TileService().SetTile("osm/5/102/7", new byte[] { 8 }));
            Assert.Equal(1, Rows(102));
            Assert.Equal(new byte[] { 8 }, new TileService().GetTileImage("osm/5/102/7"));
            Assert.False(new TileService().SetTile("nosuch/5/102/7", new byte[] { 8 }));

            AddSharing(108, DateTime.Now, DateTime.Now);
            // The same shared-image rule as AddOrUpdateTile: 108 gets {2}, 109 keeps {1}.
            Assert.True(new TileService().SetTile("osm/5/108/7", new byte[] { 2 }));
            Assert.Equal(new byte[] { 2 }, new TileService().GetTileImage("osm/5/108/7"));
            Assert.Equal(new byte[] { 1 }, new TileService().GetTileImage("osm/5/109/7"));
        }

        [Fact]
        public void RemovTileByCreatedDateRemovesTilesInTheRange()
        {
            var service = new TileService();
            foreach (var key in new[] { "osm/6/103/7", "osm/7/103/7", "osm/6/104/7" })
                Assert.True(service.SetTile(key, new byte[] { 1 }));
            var db = new TilesDataContext();
            // Back-dating X 104 by ten days puts it outside the one-hour window used below.
            db.Tiles.Single(t => t.X == 104).Date = DateTime.Now.AddDays(-10);
            db.SaveChanges();
            var from = DateTime.Now.AddHours(-1);
            // With zoom 6 only osm/6/103/7 goes; the zoom 7 tile at X 103 stays.
            Assert.True(new TileService().RemovTileByCreatedDate(from, DateTime.Now.AddHours(1), "osm", 6));
            Assert.Equal(new[] { 7 }, new TilesDataContext().Tiles.Where(t => t.X == 103).Select(t => t.ZoomLevel).ToArray());
            // Without a zoom every osm zoom in the window is cleared, leaving only back-dated 104.
            Assert.True(new TileService().RemovTileByCreatedDate(from, DateTime.Now.AddHours(1), "osm"));
            Assert.Equal(0, Rows(103));
            Assert.Equal(1, Rows(104));
            // An unknown provider gives false.
            Assert.False(new TileService().RemovTileByCreatedDate(from, DateTime.Now, "nosuch"));

            // A tile dated at a bound stays whole, and so does one outside the range that shares an image.
            var day = DateTime.Today.AddDays(-30);
            AddSharing(110, day);
            AddSharing(111, day.AddHours(1), day.AddDays(-5));
            // Tile 110, dated exactly at the lower bound, survives. Tile 111, at day plus one
            // hour, is removed. Tile 112, five days earlier, shares 111's image, so the image
            // stays and 112 still reads {1}.
            Assert.True(new TileService().RemovTileByCreatedDate(day, day.AddDays(1), "osm", 5));
            Assert.Equal(new byte[] { 1 }, new TileService().GetTileImage("osm/5/110/7"));
            Assert.Equal(0, Rows(111));
            Assert.Equal(new byte[] { 1 }, new TileService().GetTileImage("osm/5/112/7"));
        }

        [Fact]
        public void RemovTileRemovesTheTileAndItsImage()
        {
            Assert.True(new TileService().SetTile("osm/5/105/7", new byte[] { 1 }));
            // The image id is read before removal so the test can confirm that RemovTile also
            // deletes an image no other tile uses.
            var imageId = new TileService().GetTile("osm/5/105/7").ImageTileSourceId;
            Assert.True(new TileService().RemovTile("osm/5/105/7"));
            Assert.Equal(0, Rows(105));
            Assert.Null(new TilesDataContext().ImageTileSources.Find(imageId));

            AddSharing(113, DateTime.Now, DateTime.Now);
            // Here 113 shares its image with 114, so removing 113 keeps the image for 114.
            Assert.True(new TileService().RemovTile("osm/5/113/7"));
            Assert.Equal(0, Rows(113));
            Assert.Equal(new byte[] { 1 }, new TileService().GetTileImage("osm/5/114/7"));
        }
    }
}
