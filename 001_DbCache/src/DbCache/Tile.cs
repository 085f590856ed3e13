/*
 * Defines the Entity Framework code-first model for cached tiles and the context that maps it to
 * the database. A Tile belongs to one Provider and points at one ImageTileSource row holding its
 * bytes, and each of those can have many tiles. The context creates the database when it is
 * missing and runs a seed SQL script.
 */
using MapEntity.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace DbCache
{
    /// <summary>
    /// Holds image bytes apart from tile rows, so several tiles can reference the same row through
    /// ImageTileSourceId.
    /// </summary>
    public class ImageTileSource
    {
        [Key]
        public int Id { get; set; }
        public byte[] Image { get; set; }

        public virtual ICollection<Tile> Tiles { get; set; }
    }
    /// <summary>
    /// One tile source, looked up by SourceName when keys are resolved. Required and MaxLength map
    /// to non-null columns with length limits, such as 100 characters for SourceName.
    /// </summary>
    public class Provider
    {
        [Key]
        public int Id { get; set; }
        [Required, MaxLength(100)]
        public String SourceName { get; set; }
        [Required, MaxLength(256)]
        public string TileSource { get; set; }
        [MaxLength(500)]
        public string Description { get; set; }
        public int MinZoomLevel { get; set; }
        public int MaxZoomLevel { get; set; }
        public int MaxParallelDownloads { get; set; }
        public bool HasDarkBackground { get; set; }
        public virtual ICollection<Tile> Tiles { get; set; }
    }
    /// <summary>
    /// A tile is identified by provider, zoom level, X and Y, but the model sets no unique
    /// constraint on them, so duplicates can exist.
    /// </summary>
    public class Tile
    {
        [Key]
        public int Id { get; set; }
        [Required]
        public int ZoomLevel { get; set; }
        [Required]
        public int X { get; set; }
        [Required]
        public int Y { get; set; }
        [Required]
        public DateTime Date { get; set; }
        [Required]
        public int ProviderId { get; set; }
        [Required]
        public int ImageTileSourceId { get; set; }

        [ForeignKey("ProviderId")]
        public virtual Provider Provider { get; set; }

        /// <summary>
        /// The ForeignKey attributes bind these navigation properties to the integer Id columns
        /// above, which the service sets directly when it inserts.
        /// </summary>
        [ForeignKey("ImageTileSourceId")]
        public virtual ImageTileSource ImageTileSource { get; set; }
    }
    /// <summary>
    /// Uses the connection string named TilesDataContext from the application configuration.
    /// </summary>
    public class TilesDataContext : DbContext
    {
        public DbSet<Tile> Tiles { get; set; }
        public DbSet<Provider> Providers { get; set; }
        public DbSet<ImageTileSource> ImageTileSources { get; set; }

        public TilesDataContext() : base("name=TilesDataContext")
        {
            // The initializer is registered again each time a context is constructed. It takes
            // effect when the database is first used.
            Database.SetInitializer(new TilesDataContextInitializer());


        }
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }


        /// <summary>
        /// Runs only when it has created a new database. The seed executes the SQL text stored in
        /// the ResourceDbCache.SqlQueries resource.
        /// </summary>
        public class TilesDataContextInitializer : CreateDatabaseIfNotExists<TilesDataContext>
        {
            protected override void Seed(TilesDataContext context)
            {
                context.Database.ExecuteSqlCommand(ResourceDbCache.SqlQueries);
                base.Seed(context);
            }
        }
    }

}
