/*
 * Tests for how FrmMain finds and starts programs under its base folder. Each test gets a fresh
 * temporary basePath, and the form reads its licence state before any test body runs. Copies of
 * Recorder.exe stand in for hi.exe and the updaters, so a test can read back the arguments each
 * start received from the log beside the copy. AutoUpdate also reads the fixture's database
 * through a Connection set on the form. Dispose removes the folder after each test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Windows.Forms;
using Starter.BLL;
using Xunit;

namespace Starter.Tests
{
    [Collection("SqlServer")]
    public class LaunchTests : IDisposable
    {
        readonly SqlServerFixture sql;
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random folder
        /// under the temp path.
        /// </summary>
        readonly string basePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string recorder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recorder.exe");
        readonly FrmMain form = new FrmMain();

        public LaunchTests(SqlServerFixture sql)
        {
            this.sql = sql;
            Directory.CreateDirectory(basePath);
            // basePath is set before LoadLicence is called.
            Private.Set(form, "basePath", basePath);
            Private.Call(form, "LoadLicence");
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(basePath, true);
        }

        void Install(string folder, string name)
        {
            Directory.CreateDirectory(Path.Combine(basePath, folder));
            File.Copy(recorder, Path.Combine(basePath, folder, name));
        }

        // The arguments of each start of the recorder named file, waiting for a start that need not be awaited.
        static string[] Starts(string file)
        {
            // The form starts programs without waiting for them. This polls every 100 ms, up to
            // 100 times (about 10 s), for the log to appear. ReadAllLines then throws if it never
            // did.
            for (int tries = 0; !File.Exists(file + ".log") && tries < 100; tries++)
                Thread.Sleep(100);
            return File.ReadAllLines(file + ".log");
        }

        // Calls a method of the form that shows a message box, closing the box once it is open.
        object Answered(string method)
        {
            // A Windows Forms timer ticks through the thread's message loop, which the modal
            // message box runs. That lets the tick close the box, so the reflected call below
            // returns instead of blocking.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    foreach (Form open in Application.OpenForms)
                        if (open.Modal)
                        {
                            // Only the first modal form found is closed on each tick.
                            open.Close();
                            break;
                        }
                };
                timer.Start();
                return Private.Call(form, method);
            }
        }

        [Fact]
        public void GetMaxUpdateInFolderFindsTheLargestNumber()
        {
            // Folders with a number after Update, Archive or Error all count. Other and the bare
            // Update carry no number and are skipped, so the largest, 14030101, comes from the
            // Archive folder.
            foreach (string folder in new[] { "Update14020101", "Archive14030101", "Error14010101", "Other", "Update" })
                Directory.CreateDirectory(Path.Combine(basePath, folder));
            Assert.Equal(14030101, Private.Call(form, "GetMaxUpdateInFolder"));
        }

        [Fact]
        public void LoadDefaultExeStartsTheNewestFolderProgram()
        {
            Install("Update14020101", "hi.exe");
            Install("Error14030101", "hi.exe");
            Private.Call(form, "LoadDefaultExe");
            // Error14030101 outnumbers Update14020101, so only its hi.exe is started, and the
            // recorded line is the single argument licencePath.
            Assert.Equal(new[] { "licencePath" }, Starts(Path.Combine(basePath, "Error14030101", "hi.exe")));
            Assert.False(File.Exists(Path.Combine(basePath, "Update14020101", "hi.exe.log")));
        }

        [Fact]
        public void UnRarExtractsTheUpdateThatExecHIThenStarts()
        {
            var archive = new MemoryStream();
            // The ZipArchive must be disposed before ToArray, because its central directory is
            // written on dispose.
            using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(recorder, "Updates/14030101/hi.exe");
                zip.CreateEntryFromFile(recorder, "Updates/DataUpdate.rar");
            }
            Private.Set(form, "tarikhNew", 14030101);
            Private.Set(form, "bytes", archive.ToArray());
            // rarSoftPath points at a WinRAR.exe placed beside the test binaries.
            Private.Set(form, "rarSoftPath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinRAR.exe"));
            // A newly created delegate with the same target and method compares equal to the one
            // the form subscribed, so -= removes the form's FrmMain_Shown handler from Shown.
            form.Shown -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), form, "FrmMain_Shown");

            Assert.True((bool)Private.Call(form, "UnRar"));
            // UnRar first writes the bytes unchanged as Update<tarikhNew>.rar in basePath, then
            // extracts them there.
            Assert.Equal(archive.ToArray(), File.ReadAllBytes(Path.Combine(basePath, "Update14030101.rar")));
            Assert.True(File.Exists(Path.Combine(basePath, "Updates", "DataUpdate.rar")));
            // ExecHI is handed the extracted version folder and starts the hi.exe inside it.
            Private.Call(form, "ExecHI", basePath + @"\Updates\" + "14030101");
            Assert.Equal(new[] { "licencePath" }, Starts(Path.Combine(basePath, "Updates", "14030101", "hi.exe")));
        }

        [Fact]
        public void AutoUpdateStartsTheUpdaterOfTheInstalledVersion()
        {
            // The installed version is 14020101, the open year 14030101, and one registered update
            // has IsArchive "0".
            sql.CreateSchema("Installed");
            sql.Exec("Installed", "INSERT INTO Gnr.LastInstalledVersionInfo (AccountingUpdateVersion) VALUES (@p0)", "14020101");
            sql.Exec("Installed", "INSERT INTO Gnr.AccYear (RegDate, Tag, Archived, Deleted) VALUES (@p0, @p1, @p2, @p2)", "14030101", 1, 0);
            sql.Exec("Installed", "INSERT INTO Gnr.DataBaseVersion (Id, DatabaseName, IsArchive) VALUES (@p0, @p1, @p2)", 1, "HesabUpdate_14030101", "0");
            Install("Updates", "DataUpdate.rar");
            Install("Updates", "HiDb_220256.rar");
            Private.Set(form, "bll", new Connection(sql.ConnectionString("Installed")));
            Private.Set(form, "connectionString", sql.ConnectionString("Installed"));
            Private.Set(form, "tarikhNew", 14030101);

            // ReadLastestDate returns the installed version from Gnr.LastInstalledVersionInfo as
            // an int.
            Assert.Equal(14020101, Private.Call(form, "ReadLastestDate"));
            // With IsArchive "0", AutoUpdate starts DataUpdate.rar. After IsArchive becomes "10",
            // it starts HiDb_220256.rar instead.
            Assert.True((bool)Private.Call(form, "AutoUpdate"));
            // Mono hands the arguments on through a shell-like parser that drops the unquoted backslash before Archive.
            Action<string> started = updater =>
            {
                // Each updater writes its own log, so exactly one line means that updater was
                // started once.
                string line = Assert.Single(File.ReadAllLines(Path.Combine(basePath, "Updates", updater + ".log")));
                Assert.StartsWith("-connectionString " + sql.ConnectionString("Installed") + " -bakPath " + basePath, line);
                Assert.EndsWith("Archive14030101.bak -AccountingUpdateVersion 14030101", line);
            };
            started("DataUpdate.rar");

            sql.Exec("Installed", "UPDATE Gnr.DataBaseVersion SET IsArchive = @p0", "10");
            Assert.True((bool)Private.Call(form, "AutoUpdate"));
            started("HiDb_220256.rar");

            // With the HiDb_220256.rar updater gone, AutoUpdate shows a message box and returns
            // false. Answered closes the box.
            File.Delete(Path.Combine(basePath, "Updates", "HiDb_220256.rar"));
            Assert.False((bool)Answered("AutoUpdate"));
        }
    }
}
