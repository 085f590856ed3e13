/*
 * Turns a cache key into the source name, zoom level and tile coordinates used for database
 * lookups, and can also carry image bytes for a save.
 */
using System;

namespace DbCache.Model
{
    public class TileType
    {
        public int ZoomLevel { get; set; }
        public String SourceName { get; set; }
        public int X { get; set; }
        public byte[] Image { get; set; }
        public int Y { get; set; }

        /// <summary>
        /// For example, "osm/5/10/12" gives SourceName "osm", ZoomLevel 5, X 10 and Y 12, and any
        /// parts after the fourth are ignored. Fewer than four parts, or a part that is not a
        /// number, makes it return null. A null key throws, because Split runs before the try.
        /// </summary>
        public static TileType Pars(string key)
        {
            var keys = key.Split('/');
            try
            {
                return new TileType()
                {
                    SourceName = keys[0],
                    ZoomLevel = int.Parse(keys[1]),
                    X = int.Parse(keys[2]),
                    Y = int.Parse(keys[3])
                };
            }
            catch
            {
                return null;
            }
        }
    }
}
