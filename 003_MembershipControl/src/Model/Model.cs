/*
 * Entity Framework code-first model for membership: a context exposing users, profiles and roles,
 * the mapping of their relationships, and an initializer that adds an index when the database is
 * first created. Users and roles are linked many-to-many, and a user may point to at most one
 * profile through a nullable foreign key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace MembershipControl.Model
{
    public class MembershipDataContext : DbContext
    {
        public DbSet<User> Users { get; set; }
        public DbSet<UserProfile> UserProfiles { get; set; }
        public DbSet<Role> Roles { get; set; }

        /// <summary>
        /// The name= form makes Entity Framework read the connection string from the application
        /// configuration; the initializer is registered again on each construction.
        /// </summary>
        public MembershipDataContext() : base("name=Solnevik.Properties.Settings.sanadbConnectionString")
        {
            Database.SetInitializer(new MembershipDataContextInitializer());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Role>()
                .HasMany(r => r.Users)
                .WithMany(u => u.Roles)
                .Map(m =>
                {
                    m.ToTable("UserInRoles");
                });

            // Mapped as optional with WithMany, so the model alone allows several users per
            // profile; the unique index created in Seed limits each profile to one user.
            modelBuilder.Entity<User>()
                .HasOptional(p => p.UserProfile)
                .WithMany()
                .HasForeignKey(u => u.UserProfileId);
            base.OnModelCreating(modelBuilder);
        }

        public class MembershipDataContextInitializer : CreateDatabaseIfNotExists<MembershipDataContext>
        {
            protected override void Seed(MembershipDataContext context)
            {
                // Filtering out nulls lets any number of users have no profile. Seed runs only
                // when CreateDatabaseIfNotExists creates the database, so an existing database
                // does not get this index.
                context.Database.ExecuteSqlCommand("CREATE UNIQUE NONCLUSTERED INDEX idx_UserProfileId_NotNull ON Users(UserProfileId) WHERE UserProfileId IS NOT NULL");
                base.Seed(context);
            }
        }

    }
    public class User
    {
        [Key]
        public int Id { get; set; }
        public int? UserProfileId { get; set; }
        [Required]
        [MaxLength(256)]
        public string UserName { get; set; }
        /// <summary>
        /// Holds the 69-character salt$hash string from PasswordHash.
        /// </summary>
        [Required]
        [MaxLength(128)]
        public string Password { get; set; }
        [MaxLength(256)]
        public string Email { get; set; }
        [Required]
        public DateTime DateTime { get; set; }


        [ForeignKey("UserProfileId")]
        public virtual UserProfile UserProfile { get; set; }
        public virtual ICollection<Role> Roles { get; set; }
    }

    public class Role
    {
        [Key]
        public int Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public virtual ICollection<User> Users { get; set; }
    }

    public class UserProfile : IDisposable
    {
        [Key]
        public int Id { get; set; }
        public string SiteUserName { get; set; }
        public string SitePassword { get; set; }
        /// <summary>
        /// Releases nothing; it only calls GC.SuppressFinalize.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
