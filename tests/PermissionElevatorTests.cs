/*
 * Runs PermissionElevator against an in-process StandInServer that holds the sa and lon logins,
 * with a password provider that counts its calls or always gives one answer. The tests cover a
 * grant followed by a deny, a provider response built with no arguments, and a wrong password
 * whose error handler asks either to go on or to stop. They also cover a version banner with extra
 * numbers ahead of the version, and a server that reports version 8.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace Plugin.ScriptEngine.Synchronisation.Tests
{
    public class PermissionElevatorTests
    {
        [Fact]
        public void GrantThenDenyIsSeenByTheCheck()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                int asked = 0;
                var elevator = new PermissionElevator(dataSource, 3, () => { asked++; return new PasswordResponse(StandIn.SaPassword, false); });

                elevator.GrantViewServerStateToDbUser("lon");
                Assert.True(elevator.DbUserHasPermissionToViewServerState("lon", null));
                elevator.DenyViewServerStateToDbUser("lon");
                Assert.False(elevator.DbUserHasPermissionToViewServerStateExplicit("lon", null));
                // Four calls on the same elevator are expected to ask the provider for the sa
                // password only once.
                Assert.Equal(1, asked);
            }
        }

        [Fact]
        public void CancelledProviderFailsAtOnce()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                int asked = 0;
                // The response built with no arguments is expected to end the operation at once
                // with ElevationException, after a single ask.
                var elevator = new PermissionElevator(dataSource, 3, () => { asked++; return new PasswordResponse(); });

                Assert.Throws<ElevationException>(() => elevator.GrantViewServerStateToDbUser("lon"));
                Assert.Equal(1, asked);
            }
        }

        [Fact]
        public void WrongPasswordIsRetriedUntilTheHandlerOrTheTriesStop()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                int handled = 0;
                var retrying = new PermissionElevator(dataSource, 3, () => new PasswordResponse("fel", false), e => { handled++; return true; });
                // Assert.Throws matches the exact type, so the failure must come out as a plain
                // Exception. Its inner SqlException carries 18456, which the StandInServer sends
                // for a bad login before closing the connection.
                var error = Assert.Throws<Exception>(() => retrying.GrantViewServerStateToDbUser("lon"));
                Assert.Equal(18456, Assert.IsType<SqlException>(error.InnerException).Number);
                // A handler that returns true lets all three tries run, so it is called three
                // times; the handler below returns false and is called once.
                Assert.Equal(3, handled);

                handled = 0;
                var stopping = new PermissionElevator(dataSource, 3, () => new PasswordResponse("fel", false), e => { handled++; return false; });
                Assert.Throws<Exception>(() => stopping.GrantViewServerStateToDbUser("lon"));
                Assert.Equal(1, handled);
            }
        }

        [Fact]
        public void CumulativeUpdateBannerGivesTheMajorVersion()
        {
            string dataSource;
            // The banner holds KB5027702 ahead of 15.0.4322.2, and the StandInServer takes 15, 0
            // and 4322 from the first dotted triple for its LOGINACK. Nothing was granted, so lon
            // is expected to lack the permission.
            using (StandIn.Start("Microsoft SQL Server 2019 (RTM-CU22) (KB5027702) - 15.0.4322.2 (X64)", out dataSource))
            {
                var elevator = new PermissionElevator(dataSource, 1, () => new PasswordResponse(StandIn.SaPassword, false));

                Assert.False(elevator.DbUserHasPermissionToViewServerState("lon", null));
            }
        }

        [Fact]
        public void BeforeVersion9DenyDoesNothingAndTheCheckAnswersTrue()
        {
            string dataSource;
            // From "8.00.2039" the StandInServer reports major 8, minor 0 and build 2039.
            using (StandIn.Start("SQL Server 2000 - 8.00.2039 (Intel X86)", out dataSource))
            {
                var elevator = new PermissionElevator(dataSource, 1, () => new PasswordResponse(StandIn.SaPassword, false));

                elevator.DenyViewServerStateToDbUser("lon");
                Assert.True(elevator.DbUserHasPermissionToViewServerState("lon", null));
                // A separate connection, as lon and not sa, reads the major version directly.
                using (var connection = new SqlConnection(StandIn.ConnectionString(dataSource)))
                {
                    connection.Open();
                    Assert.Equal(8, PermissionElevator.GetSqlMajorVersion(connection));
                }
            }
        }
    }
}
