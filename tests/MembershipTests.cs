/*
 * Exercises MembershipService's users, passwords, roles and profiles on the sadb database that
 * MembershipDataContext builds from its model. A static Lazy runs once per process: it drops sadb
 * without recreating it, then forces the EF initializer, so all tests here share one freshly built
 * database. Nothing is reset between tests, so each test uses its own user and role names to stay
 * independent.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using MembershipControl;
using MembershipControl.Model;
using Xunit;

namespace Tests
{
    /// <summary>Runs on the membership database as EF creates it itself.</summary>
    public class MembershipTests
    {
        /// <summary>
        /// Initialize(true) runs the initializer even if it already ran in this AppDomain; after
        /// the drop, EF must create the database itself.
        /// </summary>
        static readonly Lazy<bool> created = new Lazy<bool>(() =>
        {
            InstallerTests.Recreate("sadb", false);
            new MembershipDataContext().Database.Initialize(true);
            return true;
        });

        /// <summary>
        /// xUnit makes a new instance per test; only the first reads trigger the build, later ones
        /// get the cached true.
        /// </summary>
        public MembershipTests() { StandIn.Ensure(); _ = created.Value; }

        [Fact]
        public void UsersAreCreatedFoundAndDeleted()
        {
            MembershipService.CreateUser("Ali", "pw1", "ali@example.org");
            MembershipService.CreateUser("reza", "pw2");
            // Lookup by name ignores case: "ALI" finds the user stored as "Ali", and the stored
            // casing comes back unchanged.
            var ali = MembershipService.GetUser("ALI");
            Assert.Equal(("Ali", "ali@example.org"), (ali.UserName, ali.Email));
            // Email is optional and reads back null when omitted.
            Assert.Null(MembershipService.GetUser("reza").Email);
            Assert.Equal("Ali", MembershipService.GetUser(ali.Id).UserName);
            Assert.True(MembershipService.UserExists("ali"));
            Assert.Contains("reza", MembershipService.GetAllUsers().Select(u => u.UserName).ToList());
            // A name differing only in case counts as taken and throws a plain Exception whose
            // message is Resources.DuplicateUsername.
            var duplicate = Assert.Throws<Exception>(() => MembershipService.CreateUser("ali", "other"));
            Assert.Equal(Resources.DuplicateUsername, duplicate.Message);

            MembershipService.CreateRole("ali-role");
            MembershipService.AddUserToRole("ali", "ali-role");
            Assert.True(MembershipService.IsUserInRole("ali", "ali-role"));
            // Deleting the user must also delete its role links; ali.Id was captured earlier, so
            // the raw query can check UserInRoles for leftover rows.
            MembershipService.DeleteUser("ali");
            Assert.False(MembershipService.UserExists("ali"));
            Assert.Equal(0, new MembershipDataContext().Database.SqlQuery<int>(
                "SELECT COUNT(*) FROM UserInRoles WHERE User_Id = @id", new SqlParameter("@id", ali.Id)).Single());
        }

        [Fact]
        public void PasswordsValidateAndChange()
        {
            MembershipService.CreateUser("sara", "old");
            Assert.True(MembershipService.ValidateUser("sara", "old"));
            // Wrong password and unknown user both give false, and a failed ChangePassword leaves
            // the old password valid.
            Assert.False(MembershipService.ValidateUser("sara", "wrong"));
            Assert.False(MembershipService.ValidateUser("nobody", "old"));
            Assert.False(MembershipService.ChangePassword("sara", "wrong", "new"));
            Assert.True(MembershipService.ChangePassword("sara", "old", "new"));
            Assert.True(MembershipService.ValidateUser("sara", "new"));
            Assert.False(MembershipService.ValidateUser("sara", "old"));

            // Non-ASCII passwords must round-trip, and two users with the same password must store
            // different Password values.
            MembershipService.CreateUser("parisa", "سلام");
            MembershipService.CreateUser("leila", "سلام");
            Assert.True(MembershipService.ValidateUser("parisa", "سلام"));
            Assert.False(MembershipService.ValidateUser("parisa", "درود"));
            Assert.NotEqual(MembershipService.GetUser("parisa").Password, MembershipService.GetUser("leila").Password);
        }

        [Fact]
        public void RolesAreCreatedAndGiven()
        {
            MembershipService.CreateRole("admin");
            // Display name and description are optional arguments of CreateRole.
            MembershipService.CreateRole("editor", "Editor");
            MembershipService.CreateRole("viewer", "Viewer", "Reads only");
            // Role lookup ignores case, like user lookup.
            Assert.True(MembershipService.RoleExists("ADMIN"));
            var viewer = MembershipService.GetRole("viewer");
            Assert.Equal(("Viewer", "Reads only"), (viewer.DisplayName, viewer.Description));
            Assert.Equal("Editor", MembershipService.GetRole("editor").DisplayName);
            // Creating "Admin" when "admin" exists throws; the expected message includes the name
            // as passed, Admin.
            Assert.Equal("نقش Admin قبلا ثبت شده است", Assert.Throws<Exception>(() => MembershipService.CreateRole("Admin")).Message);

            MembershipService.CreateUser("maryam", "pw");
            MembershipService.CreateUser("hamid", "pw");
            MembershipService.AddUserToRole("maryam", "admin");
            Assert.True(MembershipService.IsUserInRole("maryam", "admin"));
            Assert.False(MembershipService.IsUserInRole("hamid", "admin"));
            // An empty user name yields false rather than an exception.
            Assert.False(MembershipService.IsUserInRole("", "admin"));
        }

        [Fact]
        public void ProfilesAreAddedThenUpdatedInPlace()
        {
            MembershipService.CreateUser("nima", "pw");
            MembershipService.AddOrUpdateUserProfile("nima", new UserProfile { SiteUserName = "n1", SitePassword = "p1" });
            var added = MembershipService.GetUserProfile("nima");
            Assert.Equal(("n1", "p1"), (added.SiteUserName, added.SitePassword));
            // The second call overwrites the existing profile row: its Id stays the same while
            // SiteUserName and SitePassword change to n2 and p2.
            MembershipService.AddOrUpdateUserProfile("nima", new UserProfile { SiteUserName = "n2", SitePassword = "p2" });
            var updated = MembershipService.GetUserProfile("nima");
            Assert.Equal((added.Id, "n2", "p2"), (updated.Id, updated.SiteUserName, updated.SitePassword));
        }
    }
}
