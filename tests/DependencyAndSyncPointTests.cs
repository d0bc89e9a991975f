/*
 * Tests the table dependency text of DatabaseDependencyGenerator, the sync points of a SyncManager
 * built with "UNITTEST", and that manager's TestShouldBeSynchronized answers. The dependency test
 * looks for the whole Anstalld block and for single Lonerad lines, so other text around them does
 * not fail it. The sync point test expects two versions in ascending order and lookups that need
 * an exact four-part version. It also expects a null stream, not an exception, for a sync point
 * the manager does not list.
 */
using System;
using Plugin.ScriptEngine.Synchronisation;
using RedGate.SQLCompare.Engine;
using Xunit;

namespace Plugin.ScriptEngine.Synchronisation.Tests
{
    public class DependencyAndSyncPointTests
    {
        [Fact]
        public void TableDependenciesOfTheCleanPointListIndexesOwnAndIncomingKeys()
        {
            // Line endings are brought to "\n" so that the expected text, joined with "\n",
            // matches whichever ending the generator writes.
            string text = DatabaseDependencyGenerator.GetTableDependencies().Replace("\r\n", "\n");

            Assert.Contains(string.Join("\n",
                "[OBJEKT]=Anstalld",
                "[Index]",
                "Primary,PK_Anstalld,clustered,Unique,ForetagNr;AnstNr",
                "[Index End]",
                "[Refererar fält]",
                "FK_Anstalld_Foretag,ForetagNr,Foretag.ForetagNr",
                "[Refererar fält End]",
                "[Refererande fält]",
                "FK_Lonerad_Anstalld,Lonerad.ForetagNr;AnstNr,ForetagNr;AnstNr",
                "FK_Lonerad_Attestant,Lonerad.ForetagNr;AttestantNr,ForetagNr;AnstNr",
                "[Refererande fält End]",
                "[OBJEKT END]=Anstalld"), text);
            // The "\n" on both sides makes each of these a whole-line match rather than a
            // substring of a longer line.
            Assert.Contains("\nIndex,IX_Lonerad_Anstalld,nonclustered,Non-unique,AnstNr;ForetagNr\n", text);
            Assert.Contains("\nFK_Lonerad_Anstalld,ForetagNr;AnstNr,Anstalld.ForetagNr;AnstNr\n", text);
            Assert.Contains("\nFK_Lonerad_Attestant,ForetagNr;AttestantNr,Anstalld.ForetagNr;AnstNr\n", text);
        }

        [Fact]
        public void SyncPointsAreSortedAndFoundByExactVersion()
        {
            var manager = new SyncManager("UNITTEST");

            Assert.Equal(new[] { new Version("2010.1.40.0"), new Version("2010.2.15.0") },
                manager.SyncPoints.ConvertAll(sp => sp.Version));
            SyncPoint found = manager.FindSyncpoint(new Version("2010.1.40.0"));
            Assert.Equal("LevBas20101_40_0.snp", found.Filename);
            // new Version("2010.1.40") leaves Revision at -1, so it is not equal to 2010.1.40.0,
            // and no sync point is expected.
            Assert.False(manager.HasSyncpoint(new Version("2010.1.40")));
            using (var stream = manager.GetSyncPointStream(found))
            {
                Assert.NotNull(stream);
            }
            Assert.Null(manager.GetSyncPointStream(new SyncPoint("Okand.snp", new Version("1.0"))));
        }

        [Theory]
        [InlineData("dbo.spkExtern", ObjectType.StoredProcedure, false)]
        [InlineData("dbo.fnkExtern", ObjectType.SqlTableValuedFunction, false)]
        [InlineData("dbo.fnkExtern", ObjectType.Function, true)]
        [InlineData("dbo.spRapport_EGEN_Lon", ObjectType.StoredProcedure, false)]
        [InlineData("dbo.spRapport_egen_Lon", ObjectType.Table, true)]
        [InlineData("ALWAR.TMP_Import", ObjectType.Table, false)]
        [InlineData("dbo.TMP_Import", ObjectType.Table, true)]
        [InlineData("[dbo].[spkExtern]", ObjectType.StoredProcedure, false)]
        [InlineData("alwar", ObjectType.Role, true)]
        [InlineData("lonadmin", ObjectType.Role, false)]
        [InlineData("dbo.Anstalld", ObjectType.ExtendedProperty, false)]
        [InlineData("dbo.Anstalld", ObjectType.Table, true)]
        public void ShouldBeSynchronizedFollowsTheExclusionRules(string name, ObjectType type, bool expected)
        {
            // The rows show the answer depends on the type as well as the name, as with
            // dbo.fnkExtern: false as SqlTableValuedFunction, true as Function. It also depends on
            // the schema, as with ALWAR.TMP_Import (false) against dbo.TMP_Import (true).
            Assert.Equal(expected, new SyncManager("UNITTEST").TestShouldBeSynchronized(name, type));
        }
    }
}
