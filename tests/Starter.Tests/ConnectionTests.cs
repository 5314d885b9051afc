/*
 * Tests for the Connection wrapper, run against the shared SQL Server fixture. Each test creates
 * the Gnr tables in a database of its own, seeds rows through the fixture's Exec and builds a
 * Connection from that database's connection string. They check that Execute reports whether rows
 * changed, that the scalar readers and ExecuteDataTable fall back to an empty value, zero or null
 * when a query fails, with the error text left in LastOperationResult, and that ChangeDatabase
 * moves the open connection to another catalog.
 */
using Starter.BLL;
using Xunit;

namespace Starter.Tests
{
    [Collection("SqlServer")]
    public class ConnectionTests
    {
        readonly SqlServerFixture sql;

        public ConnectionTests(SqlServerFixture sql)
        {
            this.sql = sql;
        }

        [Fact]
        public void ExecuteTellsWhetherRowsChanged()
        {
            sql.CreateSchema("Exec");
            sql.Exec("Exec", "INSERT INTO Gnr.AccYear (RegDate, Tag, Archived, Deleted) VALUES (@p0, @p1, @p2, @p2)", "14030101", 1, 0);
            var bll = new Connection(sql.ConnectionString("Exec"));
            // The single seeded row has Tag 1 and Archived 0, so this update changes one row and
            // Execute returns true.
            Assert.True(bll.Execute("UPDATE Gnr.AccYear SET Archived = Tag"));
            // Deleted is 0 and Tag is 1, so no row matches. Execute returns false, but this is not
            // an error, so LastOperationResult stays null.
            Assert.False(bll.Execute("DELETE FROM Gnr.AccYear WHERE Deleted = Tag"));
            Assert.Null(bll.LastOperationResult);
            // A missing table is an error. Execute also returns false, and only
            // LastOperationResult, which carries the server message, tells this apart from the
            // no-rows case above.
            Assert.False(bll.Execute("DELETE FROM Gnr.NoSuchTable"));
            Assert.Contains("NoSuchTable", bll.LastOperationResult);
        }

        [Fact]
        public void ScalarsReadTheirValueAndFallBackOnError()
        {
            sql.CreateSchema("Scalar");
            sql.Exec("Scalar", "INSERT INTO Gnr.LastInstalledVersionInfo (AccountingUpdateVersion) VALUES (@p0)", "14030101");
            var bll = new Connection(sql.ConnectionString("Scalar"));
            Assert.Equal("14030101", bll.ExecuteScalarString("SELECT AccountingUpdateVersion FROM Gnr.LastInstalledVersionInfo"));
            Assert.Equal(1, bll.ExecuteScalarInt("SELECT count(AccountingUpdateVersion) FROM Gnr.LastInstalledVersionInfo"));
            Assert.Equal(1.0F, bll.ExecuteScalarFloat("SELECT CAST(count(AccountingUpdateVersion) AS real) FROM Gnr.LastInstalledVersionInfo"));

            // count returns an int, and ExecuteScalarString does not take it as a string. It falls
            // back to the empty string and records a message.
            Assert.Equal(string.Empty, bll.ExecuteScalarString("SELECT count(AccountingUpdateVersion) FROM Gnr.LastInstalledVersionInfo"));
            Assert.NotNull(bll.LastOperationResult);
            Assert.Equal(0, bll.ExecuteScalarInt("SELECT Missing FROM Gnr.LastInstalledVersionInfo"));
            Assert.Contains("Missing", bll.LastOperationResult);
            Assert.Equal(0.0F, bll.ExecuteScalarFloat("SELECT Lost FROM Gnr.LastInstalledVersionInfo"));
            Assert.Contains("Lost", bll.LastOperationResult);
        }

        [Fact]
        public void ExecuteDataTableReadsRowsOrNullOnError()
        {
            sql.CreateSchema("Table");
            byte[] backup = { 1, 2, 3 };
            sql.Exec("Table", "INSERT INTO Gnr.DataBaseVersion (Id, DatabaseName, BackupFile) VALUES (@p0, @p1, @p2)", 1, "HesabUpdate_14030101", backup);
            var bll = new Connection(sql.ConnectionString("Table"));

            var dt = bll.ExecuteDataTable("SELECT Id, DatabaseName, BackupFile FROM Gnr.DataBaseVersion");
            Assert.Equal(1, dt.Rows[0]["Id"]);
            Assert.Equal("HesabUpdate_14030101", dt.Rows[0]["DatabaseName"]);
            Assert.Equal(backup, dt.Rows[0]["BackupFile"]);
            Assert.Null(bll.ExecuteDataTable("SELECT Id FROM Gnr.Missing"));
            Assert.Contains("Missing", bll.LastOperationResult);
        }

        [Fact]
        public void ChangeDatabaseMovesTheConnection()
        {
            sql.CreateSchema("Second");
            sql.Exec("Second", "INSERT INTO Gnr.LastInstalledVersionInfo (AccountingUpdateVersion) VALUES (@p0)", "14040101");
            // First gets no schema. Only its name is read before the connection moves to Second,
            // where the version row lives.
            var bll = new Connection(sql.ConnectionString("First"));
            Assert.Equal("First", bll.GetCurrentDatabase());
            bll.ChangeDatabase("Second");
            Assert.Equal("Second", bll.GetCurrentDatabase());
            Assert.Equal("14040101", bll.ExecuteScalarString("SELECT AccountingUpdateVersion FROM Gnr.LastInstalledVersionInfo"));
        }
    }
}
