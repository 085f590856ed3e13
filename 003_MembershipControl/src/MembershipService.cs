/*
 * Static membership API over the Entity Framework MembershipDataContext: it creates, finds,
 * validates and deletes users, creates roles, links users to roles and stores an optional profile
 * per user. Each method opens its own new context, so an entity returned by one call belongs to
 * that call's context, and methods that change data load their entities into a fresh context
 * before SaveChanges. User and role lookups lowercase both sides inside the query, which makes
 * name matching case-insensitive. Passwords pass through PasswordHash, which the create, validate
 * and change paths all use with the same salt$hash format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MembershipControl.Model;


namespace MembershipControl
{
    public class MembershipService
    {

        /// <summary>
        /// Rejects a username that already exists in any letter case, then stores the user with a
        /// freshly salted hash of the password and the local creation time; the existence check and
        /// the insert use separate contexts.
        /// </summary>
        public static void CreateUser(string username, string password, string email)
        {
            try
            {
                if (UserExists(username))
                    throw new Exception(Resources.DuplicateUsername);
                MembershipDataContext db = new MembershipDataContext();
                db.Users.Add(new User { UserName = username, Password = PasswordHash.ComputeHash(password), Email = email, DateTime = DateTime.Now });
                db.SaveChanges();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same as the three-argument overload, with Email left null.
        /// </summary>
        public static void CreateUser(string username, string password)
        {
            CreateUser(username, password, null);
        }

        /// <summary>
        /// Any and First run as two queries; when several names match without case only the first
        /// is returned, and null when none does.
        /// </summary>
        public static Role GetRole(string rolename)
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var rs = db.Roles.Where(r => r.Name.ToLower() == rolename.ToLower());
                if (rs.Any())
                    return rs.First();
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first case-insensitive match or null; the user stays tied to the context
        /// created here, and IsUserInRole and GetUserProfile read its Roles and UserProfile from
        /// it.
        /// </summary>
        public static User GetUser(string username)
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var users = db.Users.Where(u => u.UserName.ToLower() == username.ToLower());
                if (users.Any())
                    return users.First();
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Lookup by primary key, giving null when no row has this Id.
        /// </summary>
        public static User GetUser(int userId)
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var users = db.Users.Where(u => u.Id == userId);
                if (users.Any())
                    return users.First();
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static bool ValidateUser(string username, string password)
        {
            try
            {
                var user = GetUser(username);
                if (user != null)
                {
                    // The given password is hashed again with the salt taken from the stored
                    // value, so equal strings mean the password matches; an unknown user gives
                    // false, not an exception.
                    if (user.Password == PasswordHash.ComputeHash(password, user.Password))
                        return true;
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static bool RoleExists(string rolename)
        {
            try
            {
                if (GetRole(rolename) != null)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Used by CreateUser and AddUserToRole; true when GetUser finds the name in any letter
        /// case.
        /// </summary>
        public static bool UserExists(string username)
        {
            try
            {
                if (GetUser(username) != null)
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The shorter overloads pass null for the missing display name and description.
        /// </summary>
        public static void CreateRole(string rolename)
        {
            try
            {
                CreateRole(rolename, null, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void CreateRole(string rolename, string displayname)
        {
            try
            {
                CreateRole(rolename, displayname, null);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void CreateRole(string rolename, string displayname, string description)
        {
            try
            {
                // A role name already present, compared without case, raises an exception whose
                // message includes the name.
                if (RoleExists(rolename))
                    throw new Exception("نقش " + rolename + " قبلا ثبت شده است");
                MembershipDataContext db = new MembershipDataContext();
                db.Roles.Add(new Role { Name = rolename, DisplayName = displayname, Description = description });
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Removes the first user whose name matches without case; an unknown name changes nothing.
        /// </summary>
        public static void DeleteUser(string username, bool deleteAllRelatedData = true)
        {

            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var users = db.Users.Where(u => u.UserName.ToLower() == username.ToLower());
                if (users.Any())
                {
                    var user = users.First();
                    db.Users.Remove(user);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static IQueryable<User> GetAllUsers()
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                // The query is not run here; it executes when the caller enumerates it, against
                // the context created in this call.
                return db.Users.AsQueryable();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A null or empty username and an unknown user both give false; the role name is matched
        /// without case against the user's Roles collection.
        /// </summary>
        public static bool IsUserInRole(string username, string rolename)
        {
            try
            {
                if (string.IsNullOrEmpty(username))
                    return false;
                var user = GetUser(username);
                if (user == null)
                    return false;
                if (user.Roles.Any(r => r.Name.ToLower() == rolename.ToLower()))
                    return true;
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static bool ChangePassword(string username, string password, string newPassword)
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var users = db.Users.Where(u => u.UserName.ToLower() == username.ToLower());
                // False for an unknown user or a wrong current password; otherwise the new
                // password gets a new random salt and is saved through the same context that
                // loaded the user.
                if (users.Any())
                {
                    var user = users.First();
                    if (user.Password == PasswordHash.ComputeHash(password, user.Password))
                    {
                        user.Password = PasswordHash.ComputeHash(newPassword);
                        db.SaveChanges();
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Null when the user is unknown or has no profile.
        /// </summary>
        public static UserProfile GetUserProfile(string username)
        {
            try
            {
                var user = GetUser(username);
                if (user != null)
                {
                    return user.UserProfile;
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Updates the user's existing profile or attaches the given one; nothing happens when the
        /// username is not found.
        /// </summary>
        public static void AddOrUpdateUserProfile(string username, UserProfile userProfile)
        {
            try
            {
                MembershipDataContext db = new MembershipDataContext();
                var users = db.Users.Where(u => u.UserName.ToLower() == username.ToLower());
                if (users.Any())
                {
                    var user = users.First();
                    if (user.UserProfile != null)
                    {
                        // The incoming object takes the stored key so that SetValues copies only
                        // the other fields and leaves the key as it was; the caller's object is
                        // changed by this.
                        userProfile.Id = user.UserProfile.Id;
                        db.Entry(user.UserProfile).CurrentValues.SetValues(userProfile);
                        db.SaveChanges();
                    }
                    else
                    {
                        // Assigning the new profile lets SaveChanges insert it and fill
                        // UserProfileId on the user's row.
                        user.UserProfile = userProfile;
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void AddUserToRole(string username, string rolename)
        {
            try
            {
                // The conditions run left to right, so the First calls below are reached only when
                // the user and role both exist and are not yet linked; an existing link makes the
                // call do nothing.
                if (!IsUserInRole(username, rolename) && UserExists(username) && RoleExists(rolename))
                {
                    // User and role are loaded in one new context so that adding the role is
                    // tracked there and written as a row of the UserInRoles table.
                    MembershipDataContext db = new MembershipDataContext();
                    var user = db.Users.Where(u => u.UserName.ToLower() == username.ToLower()).First();
                    var role = db.Roles.Where(r => r.Name.ToLower() == rolename.ToLower()).First();
                    user.Roles.Add(role);
                    db.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Salted PBKDF2 (HMAC-SHA256) of the UTF-8 password, returned as salt$hash in Base64. With a
    /// stored value its salt is taken again, so the result equals it only for the same password.
    /// </summary>
    public static class PasswordHash
    {
        public static string ComputeHash(string str, string storedHash = null)
        {
            // A stored value is split on '$', which Base64 never contains, and its first part is
            // reused as salt; without one, a new salt is made from 16 random bytes, which is 24
            // Base64 characters.
            string salt = storedHash?.Split('$')[0] ?? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            // The salt's Base64 text, not its decoded bytes, is fed to PBKDF2 with 600000
            // iterations to give 32 bytes.
            var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(str), Encoding.UTF8.GetBytes(salt), 600000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
            // The result is 24 + 1 + 44 = 69 characters, within the 128 allowed for User.Password.
            return salt + "$" + Convert.ToBase64String(hash);
        }
    }

}
