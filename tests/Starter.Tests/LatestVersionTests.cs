/*
 * Tests for FrmMain.LoadLatestVersionData, driven through reflection on a form whose private bll
 * field is set to a Connection. A first database registers update databases in
 * Gnr.DataBaseVersion. The form is expected to follow the newest registered name to the database
 * that holds the update rows and read the open accounting year there. It then sets tarikhNew and
 * bytes from the matching update, and the connection ends back on the first database.
 */
using Starter.BLL;
using Xunit;

namespace Starter.Tests
{
    [Collection("SqlServer")]
    public class LatestVersionTests
    {
        readonly SqlServerFixture sql;

        public LatestVersionTests(SqlServerFixture sql)
        {
            this.sql = sql;
        }

        // The first database registers updates; the newest row names the database that holds them.
        void Register(string first, string second)
        {
            sql.CreateSchema(first);
            sql.CreateSchema(second);
            sql.Exec(first, "INSERT INTO Gnr.DataBaseVersion (Id, DatabaseName) VALUES (@p0, @p1)", 1, "HesabUpdate_Old");
            // Id 2 is the newest row, so the form must resolve HesabUpdate_ plus the second
            // database's name, not HesabUpdate_Old.
            sql.Exec(first, "INSERT INTO Gnr.DataBaseVersion (Id, DatabaseName) VALUES (@p0, @p1)", 2, "HesabUpdate_" + second);
        }

        [Fact]
        public void LoadLatestVersionDataTakesTheNewestUpdateOfTheOpenYear()
        {
            Register("Main", "Updates1403");
            // chosen is 9000 bytes with a first byte of 2, so the assertion on bytes checks that
            // the whole long value comes back.
            byte[] older = { 1 }, chosen = new byte[9000], later = { 3 };
            chosen[0] = 2;
            const string insert = "INSERT INTO Gnr.DataBaseVersion (Id, DatabaseName, BackupFile) VALUES (@p0, @p1, @p2)";
            sql.Exec("Updates1403", insert, 1, "HesabUpdate_14020101", older);
            sql.Exec("Updates1403", insert, 2, "HesabUpdate_14021201", chosen);
            sql.Exec("Updates1403", insert, 3, "HesabUpdate_14050101", later);
            const string year = "INSERT INTO Gnr.AccYear (RegDate, Tag, Archived, Deleted) VALUES (@p0, @p1, @p2, @p3)";
            // Only the 1403 year has Archived 0, so it is the open year. The 1406 row is archived
            // and must be ignored.
            sql.Exec("Updates1403", year, "1403/01/01", 1, 0, 0);
            sql.Exec("Updates1403", year, "1406/01/01", 1, 1, 0);

            using (var form = new FrmMain())
            {
                var bll = new Connection(sql.ConnectionString("Main"));
                Private.Set(form, "bll", bll);
                Assert.True((bool)Private.Call(form, "LoadLatestVersionData"));
                // The open year's RegDate 1403/01/01 becomes 14030101. The update taken is the
                // newest one not later than that, 14021201, so the later 14050101 is skipped.
                Assert.Equal(14030101, Private.Get(form, "tarikhNew"));
                Assert.Equal(chosen, Private.Get(form, "bytes"));
                // After reading from Updates1403, the connection has been moved back to the
                // database it was opened on.
                Assert.Equal("Main", bll.GetCurrentDatabase());
            }
        }

        [Fact]
        public void LoadLatestVersionDataFailsWhenTheNamedDatabaseHasNoUpdate()
        {
            // NoUpdates gets the schema but no DataBaseVersion rows, so the lookup finds nothing,
            // LoadLatestVersionData returns false and tarikhNew keeps its default of 0.
            Register("Empty", "NoUpdates");
            using (var form = new FrmMain())
            {
                Private.Set(form, "bll", new Connection(sql.ConnectionString("Empty")));
                Assert.False((bool)Private.Call(form, "LoadLatestVersionData"));
                Assert.Equal(0, Private.Get(form, "tarikhNew"));
            }
        }
    }
}
