/*
 * Each test starts a database server through StandIn.Start, which is disposed when the test ends.
 * It seeds the server with plain SQL and drives a SyncManager whose elevation callback returns the
 * sa password. It then compares the live schema with a snapshot, both as sorted "name: definition"
 * strings. It also uses PermissionElevator to check that the explicit view-server-state grant for
 * user lon ends up as it was before the manager ran.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using RedGate.SQLCompare.Engine;
using Xunit;

namespace Plugin.ScriptEngine.Synchronisation.Tests
{
    public class SyncManagerTests
    {
        private static PasswordResponse Sa()
        {
            return new PasswordResponse(StandIn.SaPassword, false);
        }

        private static SyncManager Manager(string dataSource)
        {
            var manager = new SyncManager(StandIn.ConnectionString(dataSource));
            // Sa is also what HasGrant passes to PermissionElevator, so the manager and the checks
            // elevate with the same response.
            manager.ElevationProvider = Sa;
            return manager;
        }

        private static void Run(string dataSource, params string[] statements)
        {
            using (var connection = new SqlConnection(StandIn.ConnectionString(dataSource)))
            {
                connection.Open();
                foreach (string statement in statements)
                {
                    // Statements run in the given order on one open connection, and a failing
                    // statement throws before the manager is ever called.
                    new SqlCommand(statement, connection).ExecuteNonQuery();
                }
            }
        }

        private static IEnumerable<string> Objects(Database database)
        {
            // Sorting lets Assert.Equal compare schemas whatever order Objects enumerates in, and
            // a changed definition shows up as a differing string.
            return database.Objects.Select(o => o.FullyQualifiedName + ": " + o.Definition).OrderBy(s => s);
        }

        private static IEnumerable<string> LiveObjects(string dataSource)
        {
            var live = new Database();
            // The live side is read through login Lon, so it sees the database the manager has
            // just synchronised.
            live.Register(new ConnectionProperties(dataSource, "Lon", "lon", "Lon-Losen1"), null);
            return Objects(live);
        }

        private static IEnumerable<string> SnapshotObjects(SyncManager manager, string version)
        {
            var snapshot = new Database();
            // The version string is resolved to a sync point, and that point's stored schema is
            // loaded; the first test pairs 2010.1.40.0 with LevBas20101_40_0.snp.
            snapshot.LoadFromStream(manager.GetSyncPointStream(manager.FindSyncpoint(new Version(version))));
            return Objects(snapshot);
        }

        private static bool HasGrant(string dataSource)
        {
            return new PermissionElevator(dataSource, 1, Sa).DbUserHasPermissionToViewServerStateExplicit("lon", null);
        }

        [Fact]
        public void SynchronizeToTheApprovedSnapshotDropsReplacesAndKeepsThirdPartyObjects()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                Run(dataSource,
                    "CREATE PROCEDURE [dbo].[spiGammal] AS SELECT 1",
                    "CREATE PROCEDURE [dbo].[spkExtern] AS SELECT 2",
                    "CREATE TABLE [dbo].[Anstalld] ([AnstNr] int NOT NULL)");
                SyncManager manager = Manager(dataSource);

                manager.SynchronizeDatabase("LevBas20101_40_0.snp");

                // spiGammal and Anstalld must match the snapshot exactly, while spkExtern
                // survives. The expectation is therefore the snapshot plus that one line,
                // re-sorted because Append puts it last.
                var expected = SnapshotObjects(manager, "2010.1.40.0").Append("dbo.spkExtern: CREATE PROCEDURE [dbo].[spkExtern] AS SELECT 2");
                Assert.Equal(expected.OrderBy(s => s), LiveObjects(dataSource));
                // There was no grant before the sync, so none may remain after it.
                Assert.False(HasGrant(dataSource));
            }
        }

        [Fact]
        public void SynchronizeToTheNewerSnapshotPassesTheNamingCheck()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                SyncManager manager = Manager(dataSource);

                manager.SynchronizeDatabase("LevBas20102_15_0.snp");

                Assert.Equal(SnapshotObjects(manager, "2010.2.15.0"), LiveObjects(dataSource));
                // The assertion accepts any exception type for an unknown snapshot name.
                Assert.ThrowsAny<Exception>(() => manager.SynchronizeDatabase("Okand.snp"));
            }
        }

        [Fact]
        public void SaveSnapshotfileWritesTheLiveObjectsAndTakesBackOnlyItsOwnGrant()
        {
            string dataSource;
            using (StandIn.Start(StandIn.Version15, out dataSource))
            {
                Run(dataSource, "CREATE TABLE [dbo].[Foretag] ([ForetagNr] int NOT NULL)", "CREATE PROCEDURE [dbo].[spiHamta] AS SELECT 1");
                string file = Path.GetTempFileName();

                Manager(dataSource).SaveSnapshotfile(file);
                // Saving without an existing grant must leave no grant behind.
                Assert.False(HasGrant(dataSource));
                // Granting first means the second save starts with a grant already in place, which
                // it must keep.
                new PermissionElevator(dataSource, 1, Sa).GrantViewServerStateToDbUser("lon");
                Manager(dataSource).SaveSnapshotfile(file);

                var saved = new Database();
                using (var stream = File.OpenRead(file))
                {
                    saved.LoadFromStream(stream);
                }
                // The file is deleted before the asserts, so a failing assertion does not leave it
                // behind.
                File.Delete(file);
                Assert.Equal(LiveObjects(dataSource), Objects(saved));
                // The count is two, the seeded table and procedure, so the snapshot holds nothing
                // else.
                Assert.Equal(2, saved.Objects.Count);
                Assert.True(HasGrant(dataSource));
            }
        }
    }
}
