-- The tables of the accounting database that FrmMain reads. Run with sqlcmd (GO ends each batch).
CREATE SCHEMA Gnr
GO
CREATE TABLE Gnr.DataBaseVersion (Id int NOT NULL PRIMARY KEY, DatabaseName nvarchar(100) NOT NULL, BackupFile varbinary(max) NULL, IsArchive nvarchar(10) NULL)
GO
CREATE TABLE Gnr.AccYear (RegDate nvarchar(10) NOT NULL, Tag int NOT NULL, Archived bit NOT NULL, Deleted bit NOT NULL)
GO
CREATE TABLE Gnr.LastInstalledVersionInfo (AccountingUpdateVersion nvarchar(20) NULL)
GO
