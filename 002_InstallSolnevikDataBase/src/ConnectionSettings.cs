/*
 * Holds the server, database, login and authentication choices for installing the database and
 * turns them into SQL Server connection strings. Server-level strings leave out the database, so a
 * caller can connect before the database exists. Database-level strings add it. Both kinds branch
 * on the authentication mode, writing either a trusted connection or user and password keys. A
 * separate template builds a user-instance string that attaches a data file from the data
 * directory. Every string is built from the current field values when it is requested, so setters
 * and constructors may run in any order.
 */
namespace InstallSolnevikDataBase
{
    public class ConnectionSettings
    {
        /// <summary>
        /// Composite format template whose only placeholder {0} receives the server name; the
        /// parameterless constructor sets it, and the other constructor chains to that one.
        /// </summary>
        string _localConnectionString;
        string server, dataBaseName, userName, password;
        AuthenticateConnection authenticate;
        bool newDataBase = false;
        string membershipName,membershipPassword;
        public string LocalConnectionString
        {
            get
            {
                // A null or empty server falls back to the .\SQLEXPRESS instance, e.g. server null
                // gives Data Source=.\SQLEXPRESS;AttachDbFilename=...
                if (!string.IsNullOrEmpty(this.server))
                    return string.Format(_localConnectionString, this.server);
                else
                    return string.Format(_localConnectionString, @".\SQLEXPRESS");
            }
        }

        public ConnectionSettings()
        {
            _localConnectionString = @"Data Source={0};AttachDbFilename=|DataDirectory|\Data\sadb.mdf;Integrated Security=True;Connect Timeout=30;User Instance=True";
        }

        /// <summary>
        /// MembershipName and MembershipPassword are left null here.
        /// </summary>
        public ConnectionSettings(string server, string userName, string password, string dataBaseName, AuthenticateConnection authentication, bool newDatabase) : this()
        {
            // The chained parameterless constructor has already filled the local template before
            // these assignments run.
            this.server = server;
            this.userName = userName;
            this.password = password;
            this.dataBaseName = dataBaseName;
            this.authenticate = authentication;
            this.newDataBase = newDatabase;
        }


        /// <summary>
        /// Builds a string with no database key, for work against the server rather than one
        /// database. The SqlServer format skips placeholder {1}, so dataBaseName never appears,
        /// e.g. server .\X, user u, password p gives server=.\X;user=u;pwd=p. Any enum value other
        /// than the two handled yields an empty string.
        /// </summary>
        public string GetServerConnectionString()
        {
            switch (authenticate)
            {
                case AuthenticateConnection.Windows:
                    return string.Format(@"server={0};Trusted_Connection=True;", server, dataBaseName);
                case AuthenticateConnection.SqlServer:
                    return string.Format(@"server={0};user={2};pwd={3}",
                        server, dataBaseName, userName, password);
            }
            return string.Empty;
        }
        /// <summary>
        /// Sets the same server, login and database that GetDefaultConnectionString hard-codes;
        /// NewDataBase, IsLocalDB and the membership values keep what they held.
        /// </summary>
        public void SetConnectionSettingsToDefault()
        {
            this.server = @".\SQLEXPRESS2K8R2";
            this.userName ="sa";
            this.password = "YOUR_PASSWORD";
            this.dataBaseName = "sadb";
            this.authenticate = AuthenticateConnection.SqlServer;

        }
        public string GetDefaultConnectionString()
        {

            return @"server=.\SQLEXPRESS2K8R2;database=sadb;user=sa;pwd=YOUR_PASSWORD";
        }

        public string GetDefaultMapConnectionString()
        {

            // Identical to the default string except that the database is sadb_map.
            return @"server=.\SQLEXPRESS2K8R2;database=sadb_map;user=sa;pwd=YOUR_PASSWORD";
        }
        /// <summary>
        /// Windows mode gives e.g. server=.\X;database=sadb;Trusted_Connection=True; SqlServer mode
        /// writes user and pwd in its place; an unhandled mode returns an empty string.
        /// </summary>
        public string GetDataBaseConnectionString()
        {
            switch (authenticate)
            {
                case AuthenticateConnection.Windows:
                    return string.Format(@"server={0};database={1};Trusted_Connection=True;", server, dataBaseName);
                case AuthenticateConnection.SqlServer:
                    return string.Format(@"server={0};database={1};user={2};pwd={3}",
                        server, dataBaseName, userName, password);
            }
            return string.Empty;
        }
        /// <summary>
        /// Same branches as the parameterless overload, but the passed name replaces the
        /// DataBaseName field, which stays unchanged.
        /// </summary>
        public string GetDataBaseConnectionString(string databaseName)
        {
            switch (authenticate)
            {
                case AuthenticateConnection.Windows:
                    return string.Format(@"server={0};database={1};Trusted_Connection=True;", server, databaseName);
                case AuthenticateConnection.SqlServer:
                    return string.Format(@"server={0};database={1};user={2};pwd={3}",
                        server, databaseName, userName, password);
            }
            return string.Empty;
        }

        public bool IsLocalDB { get; set; }
        public string Server
        {
            get { return server; }
            set { server = value; }
        }
        
        public string DataBaseName
        {
            get { return dataBaseName; }
            set { dataBaseName = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        public AuthenticateConnection Authenticate
        {
            get { return authenticate; }
            set { authenticate = value; }
        }

        public bool NewDataBase
        {
            get { return newDataBase; }
            set { newDataBase = value; }
        }

        public string MembershipName
        {
            get { return membershipName; }
            set { membershipName = value; }
        }

        public string MembershipPassword
        {
            get { return membershipPassword; }
            set { membershipPassword = value; }
        }
    }
}
