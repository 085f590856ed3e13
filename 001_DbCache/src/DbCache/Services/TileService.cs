/*
 * Reads, writes and deletes map tiles in the database, using one TilesDataContext per service
 * instance. Most entry points take a "source/zoom/x/y" key that TileType.Pars turns into a lookup,
 * and a tile matches on provider source name, zoom level, X and Y. Image bytes live in
 * ImageTileSource rows that several tiles may share. Writes therefore give a tile its own image
 * row before changing a shared one, and deletes remove only image rows used by a single tile,
 * before the tiles themselves. Errors are caught, written as trace warnings and returned as false
 * or null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;

namespace DbCache.Services
{
    public class TileService
    {
        private TilesDataContext db = new TilesDataContext();

        /// <summary>
        /// Returns false for a null argument and also when the query throws, so false covers both a
        /// missing tile and a database error.
        /// </summary>
        public bool ExistTile(Model.TileType tileType)
        {
            if (tileType == null)
            {
                return false;
            }
            else
            {
                try
                {

                    if (db.Tiles.Where(t => t.X == tileType.X && t.Y == tileType.Y
                    && t.ZoomLevel == tileType.ZoomLevel && t.Provider.SourceName == tileType.SourceName).Any())
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception err)
                {
                    Trace.TraceWarning("Gyet tile failed : {0}", err.Message);

                    return false;
                }
            }
        }
        /// <summary>
        /// The query is only built here and runs when the caller enumerates it. Database errors
        /// from running it therefore surface at the caller, not in this catch.
        /// </summary>
        public IQueryable<Tile> GetTiles(Model.TileType tileType)
        {
            try
            {
                var tiles = db.Tiles.Where(t => t.Provider.SourceName == tileType.SourceName
              && t.ZoomLevel == tileType.ZoomLevel && t.X == tileType.X && t.Y == tileType.Y);

                return tiles;

            }
            catch (Exception err)
            {
                Trace.TraceWarning("Get Tile from database failed : {0}", err.Message);

                return null;
            }
        }
        /// <summary>
        /// Runs two queries, Any and then First. When duplicates exist, one of the matching rows is
        /// returned.
        /// </summary>
        public Tile GetTile(Model.TileType tileType)
        {
            try
            {
                var tiles = db.Tiles.Where(t => t.Provider.SourceName == tileType.SourceName
               && t.ZoomLevel == tileType.ZoomLevel && t.X == tileType.X && t.Y == tileType.Y);
                if (tiles.Any())
                {
                    return tiles.First();
                }
                else
                {
                    return null;
                }


            }
            catch (Exception err)
            {
                Trace.TraceWarning("Get Tile from database failed : {0}", err.Message);

                return null;
            }
        }

        public Tile GetTile(string key)
        {
            var tileType = Model.TileType.Pars(key);
            if (tileType == null)
            {
                return null;
            }
            else
            {
                return GetTile(tileType);
            }
        }
        /// <summary>
        /// Reading ImageTileSource loads the linked image row through the navigation property, so
        /// this makes a further database query after the tile lookup.
        /// </summary>
        public byte[] GetTileImage(string key)
        {
            var item = GetTile(key);
            if (item == null)
            {
                return null;
            }

            return item.ImageTileSource.Image;
        }

        /// <summary>
        /// Writes or replaces the image for the tile named by the key. It returns false for a bad
        /// key, an unknown source name or any database error.
        /// </summary>
        public bool SetTile(string key, byte[] image)
        {
            var tile = new Tile();
            var tileType = Model.TileType.Pars(key);
            if (tileType == null)
            {
                return false;
            }
            else
            {
                try
                {

                    var tiles = GetTiles(tileType);
                    if (tiles != null)
                    {
                        // Count and First query the database again on each pass, and each removal
                        // is saved before the next count. For example, three matching tiles lead
                        // to two removals, which leaves one.
                        while (tiles.Count() > 1)
                        {
                            db.Tiles.Remove(tiles.First());
                            db.SaveChanges();
                        }
                    }
                    // After the cleanup at most one matching tile remains; an existing one gets a
                    // new image row when other tiles point at its ImageTileSource row, so their
                    // images stay as they are.
                    var tileOnDb = GetTile(tileType);
                    if(tileOnDb!=null)
                    {
                        // When the image row is shared, the tile is pointed at a fresh
                        // ImageTileSource, which SaveChanges inserts. The other tiles keep the old
                        // bytes.
                        if (tileOnDb.ImageTileSource.Tiles.Count > 1)
                            tileOnDb.ImageTileSource = new ImageTileSource();
                        tileOnDb.ImageTileSource.Image = image;
                        tileOnDb.Date = DateTime.Now;
                        db.SaveChanges();
                        return true;
                    }


                    var imageTileSource = new ImageTileSource
                    {
                        Image = image
                    };
                    // First throws when no provider has this source name. The catch turns that
                    // into false, and no tile is added.
                    tile.ProviderId = db.Providers.Where(p => p.SourceName == tileType.SourceName).First().Id;
                    tile.ZoomLevel = tileType.ZoomLevel;
                    tile.X = tileType.X;
                    tile.Y = tileType.Y;
                    tile.Date = DateTime.Now;

                    // The image row is saved first so that its generated Id exists before it is
                    // copied into the tile's foreign key.
                    db.ImageTileSources.Add(imageTileSource);
                    db.SaveChanges();
                    tile.ImageTileSourceId = imageTileSource.Id;

                    db.Tiles.Add(tile);
                    db.SaveChanges();


                    return true;
                }
                catch (Exception err)
                {
                    Trace.TraceWarning("Save Tile to database failed : {0}", err.Message);

                    return false;
                }
            }
        }

        /// <summary>
        /// A zoomLevel above zero limits the delete to that zoom level, and zero or below deletes
        /// across all zoom levels of the provider. An unknown source name makes FirstOrDefault
        /// return null, so reading Id throws and the method returns false.
        /// </summary>
        public bool RemovTileByCreatedDate(DateTime from, DateTime to, string sourceName, int zoomLevel = 0)
        {
            try
            {
                var pId = db.Providers.Where(p => p.SourceName == sourceName).FirstOrDefault().Id;
                if (zoomLevel > 0)
                {
                    // Images go before tiles because the join needs the tile rows still present;
                    // only images of tiles in the range that no other tile uses are deleted. Both
                    // queries use exclusive bounds, so tiles dated exactly at from or to are kept.
                    db.Database.ExecuteSqlCommand(@"delete from ImageTileSources where Id in (
select i.Id from [dbo].[ImageTileSources] as i
inner join dbo.Tiles as t on i.Id = t.ImageTileSourceId
where i.Id in (select ImageTileSourceId from dbo.Tiles where [Date] > @from and [Date] < @to and ZoomLevel = @zoomLevel and ProviderId = @pId)  group by i.Id having(COUNT(i.id)=1));",
                   new SqlParameter("from", from),
                   new SqlParameter("to", to),
                   new SqlParameter("pId", pId),
                   new SqlParameter("zoomLevel", zoomLevel));


                    db.Database.ExecuteSqlCommand(@"Delete From Tiles 
                        Where [Date] > @from and [Date] < @to and providerId = @pId and ZoomLevel = @zoomLevel;",
                    new SqlParameter("from", from),
                    new SqlParameter("to", to),
                    new SqlParameter("pId", pId),
                    new SqlParameter("zoomLevel", zoomLevel));
                }
                else
                {
                    // The join counts every tile that uses an image, not only the tiles in the
                    // date range. For example, an image used by tile A inside the range and tile B
                    // outside it has a count of 2, so it is kept for B while A is deleted.
                    db.Database.ExecuteSqlCommand(@"delete from ImageTileSources where Id in (
select i.Id from [dbo].[ImageTileSources] as i
inner join dbo.Tiles as t on i.Id = t.ImageTileSourceId
where i.Id in (select ImageTileSourceId from dbo.Tiles where [Date] > @from and [Date] < @to and ProviderId = @pId)  group by i.Id having(COUNT(i.id)=1));",
                          new SqlParameter("from", from),
                          new SqlParameter("to", to),
                          new SqlParameter("pId", pId));


                    db.Database.ExecuteSqlCommand(@"Delete From Tiles 
                        Where [Date] > @from and [Date] < @to and providerId = @pId ;",
                    new SqlParameter("from", from),
                    new SqlParameter("to", to),
                    new SqlParameter("pId", pId));

                }
                return true;
            }
            catch (Exception err)
            {
                Trace.TraceWarning("Remove Tile from database failed : {0}", err.Message);

                return false;
            }
        }

        /// <summary>
        /// A bad key or unknown source throws inside the try, so false is returned.
        /// </summary>
        public bool RemovTile(string key)
        {
            try
            {
                var tileType = Model.TileType.Pars(key);
                var pId = db.Providers.Where(p => p.SourceName == tileType.SourceName).FirstOrDefault().Id;
                // The image delete must run before the tile delete, because it finds images
                // through the tile rows. An image shared with another tile is kept.
                db.Database.ExecuteSqlCommand(@"delete from ImageTileSources where Id in (
select i.Id from [dbo].[ImageTileSources] as i
inner join dbo.Tiles as t on i.Id = t.ImageTileSourceId
where i.Id in (select ImageTileSourceId from dbo.Tiles where X = @x and Y = @y and ZoomLevel = @z and ProviderId = @pId)  group by i.Id having(COUNT(i.id)=1));",
                 new SqlParameter("x", tileType.X),
                 new SqlParameter("y", tileType.Y),
                 new SqlParameter("pId", pId),
                 new SqlParameter("z", tileType.ZoomLevel));


                // Deletes every matching tile, including duplicates.
                db.Database.ExecuteSqlCommand(@"Delete From Tiles 
                        where X = @x and Y = @y and ZoomLevel = @z and ProviderId = @pId ;",
                  new SqlParameter("x", tileType.X),
                  new SqlParameter("y", tileType.Y),
                  new SqlParameter("pId", pId),
                  new SqlParameter("z", tileType.ZoomLevel));

                // The row counts from ExecuteSqlCommand are not read, so true is returned even
                // when no tile matched.
                return true;
            }
            catch (Exception err)
            {
                Trace.TraceWarning("Remove Tile from database failed : {0}", err.Message);

                return false;
            }
        }

        /// <summary>
        /// Inserts a tile, or updates the first matching one when update is true. With update
        /// false, an existing tile is left alone and the result is false.
        /// </summary>
        public bool AddOrUpdateTile(Model.TileType tileType, bool update = true)
        {

            var tile = new Tile();
            // The null-conditional lets this image object be built before the null check. The
            // update path reuses it as the replacement for a shared image row.
            var image = new ImageTileSource
            {
                Image = tileType?.Image
            };
            if (tileType == null)
            {
                return false;
            }
            else
            {
                try
                {


                    var tiles = db.Tiles.Where(t => t.X == tileType.X && t.Y == tileType.Y
                    && t.ZoomLevel == tileType.ZoomLevel && t.Provider.SourceName == tileType.SourceName);

                    if (tiles.Any())
                    {
                        if (update)
                        {
                            tile = tiles.First();
                            tile.Date = DateTime.Now;
                            // A shared image row is swapped for the new row before the bytes are
                            // set, so other tiles that used the old row keep their images.
                            if (tile.ImageTileSource.Tiles.Count > 1)
                                tile.ImageTileSource = image;
                            tile.ImageTileSource.Image = tileType.Image;
                            db.SaveChanges();
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                    // As in SetTile, an unknown source name makes First throw, and the catch
                    // returns false.
                    tile.ProviderId = db.Providers.Where(p => p.SourceName == tileType.SourceName).First().Id;
                    tile.ZoomLevel = tileType.ZoomLevel;
                    tile.X = tileType.X;
                    tile.Y = tileType.Y;
                    tile.Date = DateTime.Now;


                    db.ImageTileSources.Add(image);
                    db.SaveChanges();
                    tile.ImageTileSourceId = image.Id;

                    db.Tiles.Add(tile);
                    db.SaveChanges();


                    return true;
                }
                catch (Exception err)
                {
                    Trace.TraceWarning("Save Tile to database failed : {0}", err.Message);

                    return false;
                }

            }
        }

        /// <summary>
        /// Attaches the bytes to the parsed key and always takes the update path of the overload
        /// above. A key that does not parse returns false.
        /// </summary>
        public bool AddOrUpdateTile(string key, byte[] image)
        {
            var tileType = Model.TileType.Pars(key);
            if (tileType == null)
            {
                return false;
            }
            else
            {
                tileType.Image = image;
                return AddOrUpdateTile(tileType);

            }
        }
    }
}
