/*
 * Opens SQL Server connections to master with sysadmin rights and uses them to grant, deny or
 * query the VIEW SERVER STATE permission for a login. DoElevateToAdmin first tries the current
 * Windows identity and checks that it is a sysadmin. If that fails for any reason, it retries as
 * sa with a password from a caller-supplied delegate, up to a set number of attempts. The password
 * response and the server major version are each fetched once per instance and reused by later
 * calls. Every public operation opens its own elevated connection and disposes it, unless the
 * caller passes one in.
 */
using System;
using System.Data.SqlClient;
using System.Text;

namespace Plugin.ScriptEngine.Synchronisation
{
    /// <summary>
    /// The default value, with a null Password and AllowByPass false, is treated by
    /// DoElevateToAdmin as the user cancelling, so a provider must return a non-default value to
    /// continue.
    /// </summary>
    public struct PasswordResponse
    {
        public bool AllowByPass;
        public string Password;
        public PasswordResponse(string Password, bool AllowByPass)
        {
            this.AllowByPass = AllowByPass;
            this.Password = Password;
        }
    }

    /// <summary>
    /// Raised only when the password provider returns the default PasswordResponse, letting callers
    /// tell cancellation apart from connection failures.
    /// </summary>
    public class ElevationException : System.Exception
    {
        public ElevationException(string message)
            : base(message)
        {
        }
    }

    public class PermissionElevator
    {
        /// <summary>
        /// Servers reporting a major version below this skip the VIEW SERVER STATE handling.
        /// </summary>
        public const int Sql2005MajorVersion = 9;
        private string m_SqlServer;
        private int m_NumberOfTries;
        private ExceptionHandlerDelegate m_ExceptionHandler;
        PasswordProviderDelegate m_PasswordProvider;
        /// <summary>
        /// Null until the provider has been called once; it serves as the "response is cached" flag
        /// for GetCachedResponse.
        /// </summary>
        PasswordProviderDelegate m_CachedProvider;
        PasswordResponse m_CachedResponse = new PasswordResponse();
        /// <summary>
        /// Int32.MinValue marks that the version has not been queried yet on this instance.
        /// </summary>
        int m_SqlVersion = Int32.MinValue;

        /// <summary>
        /// Initializes a new instance of the PermissionElevator class
        /// </summary>
        /// <param name="Server">The SQL Server database instance to create diagnostics from</param>
        /// <param name="NumberOfTries">Maximum number of times to attempt to connect as administrator,
        /// at least 1</param>
        /// <param name="PasswordProvider">An internal routine to retrieve sa passwords with</param>
        /// <param name="exceptionHandler">An internal exception handler for retrying certain exceptions.
        /// Can be null</param>
        public PermissionElevator(string Server,
            int NumberOfTries,
            PasswordProviderDelegate PasswordProvider,
            ExceptionHandlerDelegate exceptionHandler
            )
        {
            m_SqlServer = Server;

            // The provider is checked before NumberOfTries, so a null provider fails first even
            // when the retry count is also invalid.
            if (PasswordProvider == null)
                throw new System.NotSupportedException("PasswordProvider kan inte vara null");

            if (NumberOfTries <= 0)
            {
                throw new System.ArgumentException("Antalet anslutningsförsök måste vara > 0");
            }

            m_NumberOfTries = NumberOfTries;
            m_PasswordProvider = PasswordProvider;
            m_ExceptionHandler = exceptionHandler;
        }

        /// <summary>
        /// Initializes a new instance of the PermissionElevator class
        /// </summary>
        /// <param name="Server">The SQL Server database instance to create diagnostics from</param>
        /// <param name="NumberOfTries">Maximum number of times to attempt to connect as administrator,
        /// at least 1</param>
        /// <param name="PasswordProvider">An internal routine to retrieve sa passwords with</param>
        public PermissionElevator(string Server,
            int NumberOfTries,
            PasswordProviderDelegate PasswordProvider)
            : this(Server, NumberOfTries, PasswordProvider, null)
        {
        }

        /// <summary>
        /// Used to cache password provider response. Obviously
        /// this will not work if you provide a new password provider
        /// between the calls
        /// </summary>
        /// <returns>The cached password response.</returns>
        private PasswordResponse GetCachedResponse()
        {
            // The flag is set only after the provider returns, so a provider that throws is called
            // again next time. Every later call, including each retry in DoElevateToAdmin, gets
            // the same cached password.
            if (m_CachedProvider == null)
            {
                m_CachedResponse = m_PasswordProvider();
                m_CachedProvider = m_PasswordProvider;
            }
            return m_CachedResponse;

        }
        private int GetServerMajorVersion(SqlConnection connection)
        {
            // The first connection's answer is reused for the lifetime of the instance; this holds
            // because m_SqlServer never changes.
            if (m_SqlVersion == Int32.MinValue)
                m_SqlVersion = GetSqlMajorVersion(connection);

            return m_SqlVersion;

        }
        public static int GetSqlMajorVersion(SqlConnection connection)
        {
            using (SqlCommand cmd = new SqlCommand("select @@VERSION", connection))
            {
                string version = cmd.ExecuteScalar().ToString();
                // @@VERSION is cut after the first " - " and then up to the next dot. For text
                // like "... - 9.00.x ..." that leaves "9", which gives 9. Text lacking either
                // marker makes Substring or ToInt32 throw.
                version = version.Substring(version.IndexOf(" - ") + 3);
                version = version.Substring(0, version.IndexOf("."));
                return System.Convert.ToInt32(version.Trim());
            }
        }
        private SqlConnection DoElevateToAdmin()
        {
            SqlConnection sqlconnection = null;


            // Pooling is off so each elevated connection is a separate physical login, not one
            // reused from a pool opened with other credentials.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder();
            sb.InitialCatalog = "master";
            sb.DataSource = m_SqlServer;
            sb.IntegratedSecurity = true;
            sb.Pooling = false;

            try
            {
                sqlconnection = new SqlConnection(sb.ConnectionString);
                sqlconnection.Open();
                //Verify that we have a sysadmin login
                using (SqlCommand cmdVerify = new SqlCommand("select IS_SRVROLEMEMBER('sysadmin') AS ISADMIN", sqlconnection))
                {
                    string isAdmin = cmdVerify.ExecuteScalar().ToString();
                    // A result of "0" means the Windows login is not a sysadmin. Throwing here
                    // sends control to the catch block, which falls back to the sa login exactly
                    // as for a failed Open.
                    if ((isAdmin == null) || (isAdmin == "0"))
                        throw new System.Exception("Kan inte använda windows inloggning. Användaren är inte sysadmin");
                }

            }
            catch (System.Exception e)
            {
                // The half-opened Windows connection is disposed before the fallback replaces the
                // variable.
                if (sqlconnection != null)
                    sqlconnection.Dispose();
                int attemptNdx = 0;
                System.Exception outer_e = e;
                while (attemptNdx < m_NumberOfTries)
                {
                    sb = new SqlConnectionStringBuilder();
                    sb.InitialCatalog = "master";
                    sb.DataSource = m_SqlServer;
                    sb.UserID = "sa";
                    PasswordResponse myResponse = GetCachedResponse();
                    // Struct Equals compares both fields, so only a response with a null Password
                    // and AllowByPass false aborts. This exits at once, bypassing the retry limit.
                    if (myResponse.Equals(new PasswordResponse()))
                        throw new ElevationException("Användaren avbröt inloggningen");
                    sb.Password = myResponse.Password;
                    sb.Pooling = false;
                    sqlconnection = new SqlConnection(sb.ConnectionString);
                    try
                    {
                        sqlconnection.Open();
                        return sqlconnection;
                    }
                    catch (System.Exception ae)
                    {
                        outer_e = ae;
                        // Without a handler every failure is retried until m_NumberOfTries is
                        // reached. A handler returning false stops retrying early.
                        if (m_ExceptionHandler != null && m_ExceptionHandler(outer_e) == false)
                            break;
                        attemptNdx++;
                    }
                }
                // The wrapped exception is the last error seen: the sa login failure if any
                // attempt ran, otherwise the original Windows-login error.
                throw new System.Exception(String.Format("Det gick inte att ansluta som systemadministratör till {0}", m_SqlServer), outer_e);
            }

            // Reached only when the Windows login opened and is a sysadmin. The caller owns the
            // returned connection and must dispose it.
            return sqlconnection;
        }

        private static string QuoteName(string name)
        {
            // Brackets the name and doubles any ']' so it stays one identifier, e.g. a]b becomes
            // [a]]b]. Null becomes [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        public void GrantViewServerStateToDbUser(string dbUser)
        {

            // GRANT is issued without a version check, unlike the deny path below.
            using (SqlConnection connection = DoElevateToAdmin())
            {
                using (SqlCommand cmdGrant = new SqlCommand(String.Format("GRANT VIEW SERVER STATE TO {0}", QuoteName(dbUser)), connection))
                {
                    cmdGrant.ExecuteNonQuery();

                }
            }
        }


        public void DenyViewServerStateToDbUser(string dbUser)
        {
            using (SqlConnection connection = DoElevateToAdmin())
            {
                //2000 does not have View Server state 
                if (GetServerMajorVersion(connection) < Sql2005MajorVersion)
                    return;
            }


            // A second elevated connection is opened for the DENY; the cached password means no
            // further prompt is needed.
            using (SqlConnection connection = DoElevateToAdmin())
            {
                using (SqlCommand cmdDeny = new SqlCommand(String.Format("DENY VIEW SERVER STATE TO {0}", QuoteName(dbUser)), connection))
                {
                    cmdDeny.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns true if db user has view server state
        /// </summary> 
        /// <param name="dbUser">The database user to check</param>
        /// <param name="connection">An active sqlconnection, can be null. If null
        /// a new elevated connection is created</param>
        private bool DbUserHasExplicitDenyOrGrantPermissionToViewServerState(string dbUser, SqlConnection connection)
        {
            bool bNeedsConnection = false;
            // When no connection is supplied, one is opened here and disposed in the finally
            // block; a supplied connection is left open for the caller.
            if (connection == null)
            {
                connection = DoElevateToAdmin();
                bNeedsConnection = true;
            }

            try
            {
                // On major version 9 and above the answer comes from the query below. For older
                // servers the method returns true without querying.
                if (GetServerMajorVersion(connection) >= Sql2005MajorVersion)
                {
                    StringBuilder query = new StringBuilder(255);
                    // http://msdn.microsoft.com/en-us/library/ms179867(089b3581-e06d-45c8-842c-1a77061a5d7d).aspx
                    query.AppendLine("select p.* from sys.sql_logins l");
                    query.AppendLine("		inner join sys.server_permissions p");
                    query.AppendLine("			on l.principal_id = p.grantee_principal_id");
                    // Only sys.sql_logins is joined, so only SQL logins with a GRANT row can
                    // match. The login name is passed as the @user parameter rather than spliced
                    // into the text.
                    query.AppendLine("where l.name = @user and p.permission_name = 'VIEW SERVER STATE' and p.state_desc = 'GRANT'");
                    using (SqlCommand sqlQuery = new SqlCommand(query.ToString(), connection))
                    {
                        SqlParameter userParm = new SqlParameter("@user", dbUser);
                        sqlQuery.Parameters.Add(userParm);
                        // ExecuteScalar returns null when no row matches, so any matching row
                        // yields true.
                        if (sqlQuery.ExecuteScalar() != null)
                            return true;
                    }
                    return false;
                }
                // Else must be sql server 2000
                return true;
            }
            finally
            {
                if (bNeedsConnection)
                    connection.Dispose();
            }


        }
        /// <summary>
        /// Delegates to the same check as the Explicit variant below, so both return identical
        /// results for the same arguments.
        /// </summary>
        public bool DbUserHasPermissionToViewServerState(string dbUser, SqlConnection connection)
        {
            return DbUserHasExplicitDenyOrGrantPermissionToViewServerState(dbUser, connection);

        }
        public bool DbUserHasPermissionToViewServerStateExplicit(string dbUser, SqlConnection connection)
        {
            return DbUserHasExplicitDenyOrGrantPermissionToViewServerState(dbUser, connection);

        }

    }



}
