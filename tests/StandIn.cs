/*
 * Gives tests a StandInServer with a sysadmin login sa and a plain login lon, plus the SqlClient
 * data source and connection string that reach it.
 */
using System.Collections.Generic;
using SqlServerStandIn;

namespace Plugin.ScriptEngine.Synchronisation.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in in-process on a free loopback port.
    /// </summary>
    static class StandIn
    {
        public const string SaPassword = "Sa-Losen1";
        public const string Version15 = "SQL Server 2019 (RTM) - 15.0.2000.5 (X64)";

        public static StandInServer Start(string version, out string dataSource)
        {
            var server = new StandInServer(new ServerSettings
            {
                Port = 0,
                Version = version,
                Logins = new List<LoginSettings>
                {
                    new LoginSettings { Name = "sa", Password = SaPassword, Sysadmin = true },
                    new LoginSettings { Name = "lon", Password = "Lon-Losen1" }
                }
            });
            // This is SqlClient's host,port form. The caller owns the returned server and disposes
            // it to stop the listener.
            dataSource = "127.0.0.1," + server.Start();
            return server;
        }

        public static string ConnectionString(string dataSource)
        {
            // Uses the lon credentials set in Start. The server takes any catalog name, so Lon
            // needs no setup first.
            return "Data Source=" + dataSource + ";Initial Catalog=Lon;User ID=lon;Password=Lon-Losen1";
        }
    }
}
