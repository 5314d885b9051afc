/*
 * Acts as a splash-screen launcher that picks a program folder under the startup directory and
 * starts hi.exe from it, passing the licence text and path. FrmMain_Shown drives the whole flow:
 * it loads the licence and connection-string files, then LoadLatestVersionData reads the newest
 * registered update, setting tarikhNew and bytes. If a matching Update folder already exists, it
 * is launched directly. Otherwise UnRar writes bytes to disk and extracts it with WinRAR,
 * AutoUpdate may run a database update, and the program is launched. Every path ends with
 * ApplictionExit, so the form never stays open after the decision.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Barcode.BLL;
using Starter.BLL;
using System.IO;
using System.Diagnostics;
using AlvaRen.Properties;
namespace Starter
{
    public partial class FrmMain : Form
    {
        string basePath = "";
        string licencePath = "";
        string cnnPath = "";
        string connectionString = "";
        string licence = "";
        string rarSoftPath = "";
        /// <summary>
        /// Holds RegDate digits with the '/' characters removed, parsed as an int (e.g. "12/34"
        /// becomes 1234); 0 means no usable update, which sends FrmMain_Shown to LoadDefaultExe.
        /// </summary>
        int tarikhNew = 0;
        /// <summary>
        /// Holds the BackupFile column of the chosen version row; UnRar writes it out as the .rar
        /// archive.
        /// </summary>
        byte[] bytes = null;
        /// <summary>
        /// Stays null until FrmMain_Shown has found both files; all database methods here depend on
        /// it.
        /// </summary>
        Connection bll;
        public FrmMain()
        {
            InitializeComponent();
            basePath = Application.StartupPath;
            // Builds the WinRAR path on the system drive's root, e.g. a system directory of
            // C:\Windows\system32 gives C:\Program Files\WinRAR\WinRAR.exe.
            rarSoftPath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + @"Program Files\WinRAR\WinRAR.exe";
        }


        void LoadLicence()
        {

            // Tries the file next to the executable first, then a fixed fallback location. If both
            // fail, the path and text become empty, so the File.Exists checks in FrmMain_Shown
            // reject them.
            licencePath = AppDomain.CurrentDomain.BaseDirectory + "licence.dat";
            if (File.Exists(licencePath))
            {
                licence = File.ReadAllText(licencePath);
            }
            else
            {
                try
                {
                    licencePath = @" E:\Lantebex\Projects\الكترونيكي\Hesab Iran1\licence.dat";
                    licence = File.ReadAllText(licencePath);
                }
                catch (Exception)
                {
                    licencePath = string.Empty;
                    licence = string.Empty;
                }


            }

            cnnPath = AppDomain.CurrentDomain.BaseDirectory + "cnn.dat";
            if (File.Exists(cnnPath))
            {
                connectionString = File.ReadAllText(cnnPath);
            }
            else
            {
                try
                {
                    cnnPath = @" E:\Lantebex\Projects\الكترونيكي\Hesab Iran1\cnn.dat";
                    connectionString = File.ReadAllText(cnnPath);
                }
                catch (Exception)
                {
                    cnnPath = string.Empty;
                    connectionString = string.Empty;
                }


            }
        }
        private void FrmMain_Shown(object sender, EventArgs e)
        {
            LoadLicence();

            // An empty licencePath makes File.Exists false, so the user sees the message and the
            // form closes.
            if (!File.Exists(licencePath))
            {
                MessageBox.Show(@" فایل مجوز نصب نرم افزار فاقد اعتبار است.   ");
                ApplictionExit();
                return;
            }

            licence = File.ReadAllText(licencePath);
            if (!File.Exists(cnnPath))
            {
                MessageBox.Show(@" فایل تنظیمات شبکه نصب نرم افزار فاقد اعتبار است.    ");
                ApplictionExit();
                return;
            }
            connectionString = File.ReadAllText(cnnPath);




            // The constructor opens the connection at once; every later query reuses it.
            bll = new Connection(connectionString);
            // The result is ignored, but every false return happens before tarikhNew is set, so
            // tarikhNew stays 0 and the next check falls back to LoadDefaultExe.
            if (!LoadLatestVersionData())
            {

            }

            if (!(tarikhNew > 0))
            {
                LoadDefaultExe();
                ApplictionExit();
                return;
            }
            string path = "";
            // Takes the larger of the local maximum and tarikhNew. For example, folders Update1250
            // and Update1200 with tarikhNew 1200 give Update1250. An Archive1300 folder alone
            // gives Update1300, which may not exist and then leads to extraction.
            int LocaltarikhVersion = GetMaxUpdateInFolder();
            if (LocaltarikhVersion > tarikhNew)
            {
                path = basePath + "\\Update" + LocaltarikhVersion.ToString(); // بازگشت به عقب
            }
            else
            {
                path = basePath + "\\Update" + tarikhNew.ToString(); // رفتن به نسخه جدید
            }

            // When the target folder already exists, hi.exe starts from it and no extraction or
            // database update happens.
            if (Directory.Exists(path)) // ارتقای کامل
            {
                ExecHI(path);
                ApplictionExit();
                return;
            }

            if (!File.Exists(rarSoftPath))
            {
                MessageBox.Show(string.Format(@"نرم افزار {0} بر روی سیستم نصب نمی باشد و امکان  {1} وجود ندارد", "WinRAR", "Unzip"));
                ApplictionExit();
                return;
            }

            // UnRar returns false only when tarikhNew is not positive or bytes is empty.
            if (!UnRar())
            {
                ApplictionExit();
                return;
            }


            // ReadLastestDate returns 0 when nothing is recorded, so in that case the database
            // update always runs.
            if (ReadLastestDate() < tarikhNew) // بروزرسانی دیتابیس
            {
                if (!AutoUpdate()) // در صورت بروز خطا
                {
                    ApplictionExit();
                    return;
                }
            }




            // Launches from the Updates\<number> subfolder, a different path form from the
            // Update<number> folders checked above.
            ExecHI(basePath + @"\Updates\" + tarikhNew.ToString()); // اولین بروزرسانی ، اجرا می شود
            ApplictionExit();

        }

        /// <summary>
        /// Scans the direct subfolders of basePath. Each folder's last path segment is lowercased,
        /// the words "update", "archive" and "error" are removed, and the rest is parsed. For
        /// example, Update1234 gives 1234, ErrorUpdate99 gives 99 and Logs gives 0. The method
        /// returns the largest value, or 0 when none parse.
        /// </summary>
        int GetMaxUpdateInFolder()
        {

            string[] dirs = Directory.GetDirectories(basePath);
            int maxTarikh = 0;
            foreach (string dir in dirs)
            {
                string updateName = string.Empty;
                List<string> list = dir.Split(Path.DirectorySeparatorChar).ToList();
                if (list.Any() && list.Count > 1)
                {
                    updateName = list[list.Count - 1];
                }
                else
                {
                    updateName = dir;
                }

                int tarikh = updateName.ToLower().Replace("update", "").Replace("archive", "")
                   .Replace("error", "").ToInt();
                if (tarikh > maxTarikh)
                {
                    maxTarikh = tarikh;
                }

            }

            return maxTarikh;

        }

        /// <summary>
        /// Uses the same name parsing as GetMaxUpdateInFolder but keeps the folder with the largest
        /// number, the first one found on a tie. That folder may be an Archive or Error folder.
        /// </summary>
        void LoadDefaultExe()
        {
            string[] dirs = Directory.GetDirectories(basePath);
            int maxTarikh = 0;
            string path = string.Empty;
            foreach (string dir in dirs)
            {
                string updateName = string.Empty;
                List<string> list = dir.Split(Path.DirectorySeparatorChar).ToList();
                if (list.Any() && list.Count > 1)
                {
                    updateName = list[list.Count - 1];
                }
                else
                {
                    updateName = dir;
                }

                int tarikh = updateName.ToLower().Replace("update", "").Replace("archive", "")
                   .Replace("error", "").ToInt();
                if (tarikh > maxTarikh)
                {
                    maxTarikh = tarikh;
                    path = dir;
                }

            }

            // No folder with a positive number means there is nothing to launch, so the user sees
            // a message and the form closes.
            if (!(maxTarikh > 0))
            {
                MessageBox.Show(@"فایل اجرایی نرم افزار یافت نشد ، مجدد نصب نمایید ");
                ApplictionExit();
                return;
            }

            ExecHI(path);
        }
        /// <summary>
        /// Finds the latest HesabUp version row in the current database and switches to the
        /// database it names. There it selects the newest HesabUp row whose characters 13 to 22
        /// compare, as text, at or below the active accounting year's RegDate (Tag 1, not archived
        /// or deleted). On success it restores the original database and sets tarikhNew and bytes.
        /// The earlier false returns leave the connection on hesabCurDb.
        /// </summary>
        bool LoadLatestVersionData()
        {
            string curDb = bll.GetCurrentDatabase();
            // SQL substring is 1-based, so this drops the first 12 characters of DatabaseName to
            // get the target database name.
            string query = @"SELECT        substring( DatabaseName ,13, len(DatabaseName) ) as DatabaseName
FROM            Gnr.DataBaseVersion WITH(NOLOCK) where id = 
(SELECT        max(Id) FROM            Gnr.DataBaseVersion WITH(NOLOCK) where DatabaseName like 'HesabUp%')";
            string hesabCurDb = bll.ExecuteScalarString(query);
            if (string.IsNullOrEmpty(hesabCurDb))
            {
                MessageBox.Show(@"پایگاه داده نرم افزار یافت نشد ، مجدد عملیات دسترسی به پایگاه داده را اجرا نمایید.

درصورت عدم موفقیت لطفا همراه با عکس این پیغام به پشتیبانی اطلاع دهید");
                return false;
            }
            bll.ChangeDatabase(hesabCurDb);

            string query1 = @"SELECT        count(Id) as rowCount
FROM            Gnr.DataBaseVersion WITH(NOLOCK) where DatabaseName like   'HesabUp%'";
            // count(Id) returns an int, so the exact-type unboxing in ExecuteScalarInt succeeds
            // here.
            int exitsUpdateHI = bll.ExecuteScalarInt(query1);
            if (exitsUpdateHI <= 0)
                return false;

            query1 = @"SELECT        id, DatabaseName, BackupFile ,(SELECT        RegDate FROM            Gnr.AccYear WITH(NOLOCK) where Tag = 1 and Archived = 0 and Deleted = 0) as RegDate
FROM            Gnr.DataBaseVersion WITH(NOLOCK) where id =(SELECT        max(Id) FROM   Gnr.DataBaseVersion WITH(NOLOCK) where DatabaseName like 'HesabUp%'
And substring(DatabaseName,13,10) <= (SELECT        replace(RegDate,'/','')
FROM            Gnr.AccYear WITH(NOLOCK) where Tag = 1 and Archived = 0 and Deleted = 0))";

            var dt = bll.ExecuteDataTable(query1);
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show(@"بروزرسانی جدید در سامانه ثبت ننموده اید");
                return false;
            }
            bll.ChangeDatabase(curDb);
            // tarikhNew comes from the year's RegDate, not from the version row's name.
            tarikhNew = dt.Rows[0]["RegDate"].ToString().Replace("/", "").ToInt();
            bytes = (byte[])dt.Rows[0]["BackupFile"];

            return true;
        }
        /// <summary>
        /// Runs a .rar file from the Updates folder directly as the process, and chooses which one
        /// from the row's IsArchive value (10 selects HiDb_220256.rar). It then blocks until that
        /// process exits. It returns false only if starting throws, because the exit code is not
        /// read.
        /// </summary>
        bool AutoUpdate()
        {
            // Builds a path such as basePath\Archive1234.bak, which the update process receives as
            // -bakPath.
            string pathBackup = basePath + "\\Archive" + tarikhNew + ".bak";


            // Empty or non-numeric text becomes 0 through ToInt, which selects DataUpdate.rar.
            int isArchive = bll.ExecuteScalarString("SELECT IsArchive FROM  Gnr.DataBaseVersion WITH(NOLOCK) where id = (SELECT        max(Id) FROM            Gnr.DataBaseVersion WITH(NOLOCK) where DatabaseName like 'HesabUp%' And substring(DatabaseName,13,10) <= (SELECT        replace(RegDate,'/','')   FROM            Gnr.AccYear WITH(NOLOCK) where Tag = 1 and Archived = 0 and Deleted = 0))").ToInt();

            try
            {
                Process process = new Process();
                process.StartInfo.FileName = basePath + @"\Updates" + (isArchive == 10 ? @"\HiDb_220256.rar" : @"\DataUpdate.rar");
                process.StartInfo.UseShellExecute = false;

                process.StartInfo.Arguments = " -connectionString " + connectionString + " -bakPath " + pathBackup + "  -AccountingUpdateVersion " + tarikhNew.ToString();
                process.Start();
                process.WaitForExit();

            }
            catch (Exception error)
            {
                MessageBox.Show(@"عملیات بروزرسانی با خطا مواجه شد ، با پشتیبانی نرم افزار تماس حاصل فرمایید" + Environment.NewLine + error.Message);
                return false;


            }

            return true;


        }

        /// <summary>
        /// Returns the installed update version, or 0 when the value is missing, the query fails or
        /// the text is not numeric.
        /// </summary>
        int ReadLastestDate()
        {
            string query = "SELECT AccountingUpdateVersion FROM Gnr.LastInstalledVersionInfo WITH(NOLOCK)";
            string result = bll.ExecuteScalarString(query);
            int value = 0;

            if (!string.IsNullOrEmpty(result))
            {
                try
                {
                    value = int.Parse(result);
                }
                catch (Exception)
                {
                    value = 0;
                }

            }
            return value;
        }


        /// <summary>
        /// Closing the main form ends Application.Run, so callers return right after calling this.
        /// </summary>
        void ApplictionExit()
        {
            Close();
        }



        /// <summary>
        /// Starts hi.exe without waiting for it. The arguments are the licence text, the literal
        /// word licencePath and the licence file path. A failure to start only shows a message, so
        /// callers still close the launcher.
        /// </summary>
        void ExecHI(string exePath)
        {
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = exePath + @"\hi.exe";


                process.StartInfo.Arguments = licence + " " + @"licencePath" + " " + licencePath + "   ";
                process.Start();

            }
            catch (Exception error)
            {
                MessageBox.Show(@"فایل اجرایی نرم افزار یافت نشد یا آلوده است" + Environment.NewLine + error.Message + Environment.NewLine + @"در مسیر زیر " + exePath);
            }
        }
        /// <summary>
        /// Writes bytes to basePath\Update&lt;tarikhNew&gt;.rar and has WinRAR extract it in the
        /// background into basePath, keeping folder paths and answering yes to overwrites. The form
        /// is hidden while the launcher waits for WinRAR, and the method returns true whatever
        /// WinRAR's exit code is.
        /// </summary>
        bool UnRar()
        {
            if (!(tarikhNew > 0))
            {
                MessageBox.Show(@"تاریخ آرشیو پایگاه داده درست نمی باشد");
                return false;
            }

            if (bytes == null || bytes.Length == 0)
            {
                MessageBox.Show(@"خطای کپی آرشیو پایگاه داده از نرم افزار سامانه به نرم افزار مشتری ");
                return false;
            }

            string rarPath = basePath + "\\Update" + tarikhNew.ToString() + ".rar";

            // Replaces any existing archive with the same name.
            File.WriteAllBytes(rarPath, bytes);

            this.Hide();
            Process p = new Process();
            p.StartInfo.FileName = rarSoftPath;
            p.StartInfo.Arguments = string.Format(@"x -y -ibck ""{0}"" ""{1}""", rarPath, basePath);
            p.Start();
            p.WaitForExit();
            this.Show();
            return true;

        }


    }
}
