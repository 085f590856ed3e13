/*
 * Serves tile images from the database through the System.Runtime.Caching ObjectCache API. Each
 * supported call creates a new TileService, which passes the key on and parses it as
 * "source/zoom/x/y". Only Get, GetCacheItem, Remove and the Set overload taking a CacheItemPolicy
 * do any work, and all other members throw NotSupportedException. Region names and policies are
 * accepted but never read.
 */
using DbCache;
using DbCache.Services;
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace Caching
{
    public class DbCache : ObjectCache
    {
        public override object AddOrGetExisting(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override CacheItem AddOrGetExisting(CacheItem value, CacheItemPolicy policy)
        {
            throw new NotSupportedException();
        }

        public override object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override bool Contains(string key, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override DefaultCacheCapabilities DefaultCacheCapabilities => throw new NotSupportedException();

        /// <summary>
        /// Returns the tile's image bytes. It returns null when the key does not parse or no tile
        /// matches.
        /// </summary>
        public override object Get(string key, string regionName = null)
        {
            TileService tileService = new TileService();
            return tileService.GetTileImage(key);
         }

        /// <summary>
        /// Returns the tile's stored date rather than its image, wrapped in a CacheItem whose key
        /// is the literal "Date". It returns null when the key does not parse, no tile matches or
        /// the lookup fails.
        /// </summary>
        public override CacheItem GetCacheItem(string key, string regionName = null)
        {
            TileService tileService = new TileService();
            global::DbCache.Tile tile= tileService.GetTile(key);
            if (tile!= null)
            {
                return new CacheItem("Date", tile.Date);
            }
            else
            {
                return null;
            }
        }

        public override long GetCount(string regionName = null)
        {
            throw new NotSupportedException();
        }

        protected override IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        public override IDictionary<string, object> GetValues(IEnumerable<string> keys, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override string Name => throw new NotSupportedException();

        /// <summary>
        /// The result is RemovTile's bool, boxed. It is true once both delete commands have run,
        /// even if nothing matched, and false when the key, the provider or a command fails.
        /// </summary>
        public override object Remove(string key, string regionName = null)
        {
            TileService tileService = new TileService();
            return tileService.RemovTile(key);
        }

        /// <summary>
        /// A value that is not a byte array reaches SetTile as null. SetTile's bool result is
        /// discarded, so a failed save leaves only its trace warning.
        /// </summary>
        public override void Set(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            TileService tileService = new TileService();
            tileService.SetTile(key, value as byte[]);
        }

        public override void Set(CacheItem item, CacheItemPolicy policy)
        {
            throw new NotSupportedException();
        }

        public override void Set(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            throw new NotSupportedException();
        }

        public override object this[string key] { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        TilesDataContext db = new TilesDataContext();
    }
}
