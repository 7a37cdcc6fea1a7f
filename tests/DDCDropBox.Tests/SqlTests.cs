/*
 * Runs the central database jobs against a local SQL Server on a port, which the "servers"
 * collection shares across tests. Tests put one success and one failed report into a profile's
 * cache with WriteReports. For engine mode they also move the reports to TempFileServer with Pend,
 * as a finished run would. They then start a DropBoxSQLInsertion loader, poll the database with
 * WaitFor, and stop the loader in a finally block. Engine mode finds its databases through
 * dbinfo.dat and the profile XML files that ForEngine writes under Host.OutDir. Each test uses its
 * own profile and database names, and Fresh clears cache folders left from earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using XMLManager;

namespace DDCDropBox.Tests
{
    /// <summary>
    /// The central database jobs against the SQL Server stand-in: creating it, loading the report
    /// cache in DLL and engine mode, and the re-/de-classification jobs.
    /// </summary>
    [Collection("servers")]
    public class SqlTests
    {
        /// <summary>
        /// The shared server fixture, which xUnit passes to the constructor through the collection.
        /// </summary>
        readonly SqlStandIn sql;

        public SqlTests(SqlStandIn sql)
        {
            this.sql = sql;
        }

        /// <summary>
        /// All profiles use the same token and template id and differ only in their name and in the
        /// database their connection setting names.
        /// </summary>
        Profile NewProfile(string name, string database)
        {
            return Host.NewProfile(name, DropboxStandIn.Token, DropboxStandIn.TemplateId, sql.Setting(database));
        }

        /// <summary>A success and a failed record as the scan writes them to the profile's cache.</summary>
        static void WriteReports(string profileName, string path)
        {
            // The success record goes through strSuccessfileStack and is written to a file at
            // once. The failed record then goes the same way through strFailedfileStack, which is
            // passed by ref. Each call leaves one success file and one failed file in the
            // profile's cache.
            DDCDropBoxMain main = new DDCDropBoxMain { m_ProfileName = profileName };
            main.SuccessReportTempfuntionForDB(new DropBoxFileDetail
            {
                strServerName = "team.example", strProfileID = 7, strLastClassifyTime = "2026-01-02 03:04:05", strFileName = "a.txt", strFilePath = path + "/a.txt",
                strFolderName = "docs", strFolderPath = path, strPatternList = "'Card;", strTemplateList = "PCI;", RLT = "5", MVT = "100", COUNT = "1",
                strTagSting = "<ps><p><n>Card</n><rl>5</rl><c>1</c><cn>High</cn><mv>100</mv></p></ps>"
            });
            DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(main.strSuccessfileStack, profileName);
            main.FailedReportTempfuntionForDB(new FailedDataTable
            {
                ProfileId = 7, ClassifierType = "On Demand", AgentServer = "NA", FilePath = path + "/tool.exe", FolderPath = "docs", FileName = "tool.exe",
                ObjectType = "File", ErrorMessage = "File type is not supported.", ErrorTime = "2026-01-02 03:04:05", Criticality = "NA", ServerName = "team.example"
            }, ref main.strFailedfileStack);
            DropBoxDbManager.LoadDropBoxFailedDataIntoFile(main.strFailedfileStack, profileName);
        }

        /// <summary>Removes what an earlier run left in the profile's report cache.</summary>
        static void Fresh(string profileName)
        {
            // The profile's own cache and its pending copy under TempFileServer are both deleted
            // with everything in them.
            foreach (string dir in new[] { Path.Combine(Host.CacheRoot, profileName), Path.Combine(Host.CacheRoot, "TempFileServer", profileName) })
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
        }

        /// <summary>
        /// StartDropBoxClassification, with the profile's report loader marked as running: the
        /// tests start and stop their loaders themselves, so that none outlives its test.
        /// </summary>
        static bool Start(Profile profile)
        {
            // The folder is created first because the marker file lives inside it.
            Directory.CreateDirectory(Path.Combine(Host.CacheRoot, profile.Name));
            File.WriteAllText(Path.Combine(Host.CacheRoot, profile.Name, "SQLInstanceRunning.txt"), "");
            return new DDCDropBoxMain().StartDropBoxClassification(profile);
        }

        [Fact]
        public void StartingAClassificationCreatesTheDatabaseThenStopsAtTheLicence()
        {
            // Start returns false at the licence check, yet the database now holds all three
            // tables and the sensitive data table is empty. So creating the database and tables
            // comes before the licence check.
            Assert.False(Start(NewProfile("StartSql", "StartDb")));
            Assert.Equal(3L, Convert.ToInt64(sql.Scalar("StartDb", "SELECT COUNT(*) FROM sys.tables WHERE name IN ('tblDropBoxSensitiveData', 'tblDropboxErrorInfo', 'DropboxServerDetails')")));
            Assert.Equal(0L, Convert.ToInt64(sql.Scalar("StartDb", "SELECT COUNT(*) FROM tblDropBoxSensitiveData")));
        }

        [Fact]
        public void DllModeLoadsTheProfilesReportsAndTheyAreReadBack()
        {
            Profile profile = NewProfile("DllLoad", "DllDb");
            // The database exists before Start, so the tables are created in it.
            sql.CreateDatabase("DllDb");
            Start(profile);
            WriteReports(profile.Name, "/dll");

            // The constructor that takes a profile runs the loader in DLL mode on that profile's
            // own cache. Loading happens on a background pass, which is why the checks poll.
            DropBoxSQLInsertion loader = new DropBoxSQLInsertion(profile);
            try
            {
                Assert.Equal("'Card;", sql.WaitFor("DllDb", "SELECT ClassificationType FROM tblDropBoxSensitiveData WHERE FilePath = '/dll/a.txt'"));
                Assert.Equal("File type is not supported.", sql.WaitFor("DllDb", "SELECT ErrorMessage FROM tblDropBoxErrorInfo WHERE FilePath = '/dll/tool.exe'"));
                // The record's server name is also stored in DropBoxServerDetails.
                Assert.Equal("team.example", sql.Scalar("DllDb", "SELECT DropBoxServer FROM DropBoxServerDetails"));
            }
            finally
            {
                loader.StopSQLInsertion();
            }
            // Once loaded, the success files are removed from the cache.
            Assert.Empty(Directory.GetFiles(Path.Combine(Host.CacheRoot, profile.Name, "Success")));

            DropBoxREDEClassification rede = new DropBoxREDEClassification();
            // ExecuteCommand_GetData runs after ClassifySelectedDropbox on the same object. It
            // returns the row's ReservedStr2 as existingTag, which holds the stored star-semicolon
            // tag.
            rede.ClassifySelectedDropbox(new List<DropBoxDeclassification> { Selected("/dll/a.txt", "team.example") }, new Lazy<List<Profile>>(() => new List<Profile> { profile }));
            Assert.Equal("*ps;*p;*n;Card*/n;*rl;5*/rl;*c;1*/c;*cn;High*/cn;*mv;100*/mv;*/p;*/ps;",
                rede.ExecuteCommand_GetData("select ReservedStr2 from tblDropBoxSensitiveData where FilePath = '/dll/a.txt'").existingTag);
        }

        [Fact]
        public void DllModeLoadsMoreThanTwentyReportsInItsFirstPass()
        {
            Profile profile = NewProfile("DllMany", "DllManyDb");
            // Leftovers are cleared so that the row count can be exactly 25.
            Fresh(profile.Name);
            sql.CreateDatabase("DllManyDb");
            Start(profile);
            // There are 25 reports, more than twenty, and all must land in one pass. Twelve tries
            // of 500 ms give about six seconds.
            for (int i = 0; i < 25; i++)
                WriteReports(profile.Name, "/many" + i);

            DropBoxSQLInsertion loader = new DropBoxSQLInsertion(profile);
            try
            {
                // The passes are 10 s apart, so these few seconds see only the first one.
                Assert.NotNull(sql.WaitFor("DllManyDb", "SELECT 1 WHERE (SELECT COUNT(*) FROM tblDropBoxSensitiveData) = 25", 12));
            }
            finally
            {
                loader.StopSQLInsertion();
            }
        }

        [Fact]
        public void EngineModeLoadsTempFileServerReportsAndKeepsAnIdleFolderWithPendingOnes()
        {
            Profile profile = NewProfile("EngineLoad", "EngineDb");
            sql.CreateDatabase("EngineDb");
            Start(profile);
            // dbinfo.dat names EngineDb, and the profile is saved under Profiles, so the engine
            // loader can match the pending folder to it.
            ForEngine("EngineDb", profile);
            WriteReports(profile.Name, "/engine");
            // Pend moves the reports to TempFileServer, and the folder's write time is set 70
            // minutes back. The folder looks idle but still has pending reports, and these must
            // still be loaded.
            Directory.SetLastWriteTime(Pend(profile.Name), DateTime.Now.AddMinutes(-70));

            // The parameterless constructor runs engine mode, which reads TempFileServer instead
            // of a single profile's folder.
            DropBoxSQLInsertion loader = new DropBoxSQLInsertion();
            try
            {
                Assert.Equal("/engine/a.txt", sql.WaitFor("EngineDb", "SELECT FilePath FROM tblDropBoxSensitiveData WHERE FilePath = '/engine/a.txt'"));
                Assert.Equal("File type is not supported.", sql.WaitFor("EngineDb", "SELECT ErrorMessage FROM tblDropBoxErrorInfo WHERE FilePath = '/engine/tool.exe'"));
            }
            finally
            {
                loader.StopSQLInsertion();
            }
        }

        /// <summary>
        /// The engine's dbinfo.dat, naming the database, and the profiles' files in the Profiles
        /// folder; no report is pending from an earlier run, whose databases are gone.
        /// </summary>
        void ForEngine(string database, params Profile[] profiles)
        {
            // The whole TempFileServer tree is removed, so no report left from an earlier run
            // points at a database that is gone.
            if (Directory.Exists(Path.Combine(Host.CacheRoot, "TempFileServer")))
                Directory.Delete(Path.Combine(Host.CacheRoot, "TempFileServer"), true);
            Directory.CreateDirectory(Path.Combine(Host.OutDir, "Profiles"));
            foreach (Profile profile in profiles)
                using (StreamWriter writer = new StreamWriter(Path.Combine(Host.OutDir, "Profiles", profile.Name + ".xml")))
                    new XmlSerializer(typeof(Profile)).Serialize(writer, profile);
            // Six CRLF-separated lines in UTF-16: a name, the server, "0", the user, the encrypted
            // password and the database.
            File.WriteAllText(Path.Combine(Host.OutDir, "dbinfo.dat"), string.Join("\r\n", "test", sql.Server, "0", "sa", SqlStandIn.EncryptedPassword, database), Encoding.Unicode);
        }

        /// <summary>StartDropBoxClassification's last step: the run's reports move to TempFileServer.</summary>
        static string Pend(string profileName)
        {
            // Both subfolders are created even when one gets no files. Every file in the profile's
            // Success and Failed cache folders is moved into them.
            string pending = Path.Combine(Host.CacheRoot, "TempFileServer", profileName);
            foreach (string kind in new[] { "Success", "Failed" })
            {
                Directory.CreateDirectory(Path.Combine(pending, kind));
                foreach (string file in Directory.GetFiles(Path.Combine(Host.CacheRoot, profileName, kind)))
                    File.Move(file, Path.Combine(pending, kind, Path.GetFileName(file)));
            }
            return pending;
        }

        [Fact]
        public void EngineModeLoadsEachProfilesReportsIntoItsDatabaseAndLeavesAFolderWithoutProfile()
        {
            // dbinfo.dat names only EngineADb, yet each profile's reports must reach the database
            // its own connection setting names.
            Profile a = NewProfile("EngineA", "EngineADb"), b = NewProfile("EngineB", "EngineBDb");
            ForEngine("EngineADb", a, b);
            foreach (Profile profile in new[] { a, b })
            {
                Fresh(profile.Name);
                // profile.Name + "Db" gives the same database names as those passed to NewProfile
                // above.
                sql.CreateDatabase(profile.Name + "Db");
                Start(profile);
                WriteReports(profile.Name, "/" + profile.Name);
                Pend(profile.Name);
            }
            // EngineOrphan has reports but no profile file under Profiles.
            Fresh("EngineOrphan");
            WriteReports("EngineOrphan", "/orphan");
            string orphan = Pend("EngineOrphan");

            DropBoxSQLInsertion loader = new DropBoxSQLInsertion();
            try
            {
                // A pass loads the error rows after all the folders' reports.
                Assert.NotNull(sql.WaitFor("EngineADb", "SELECT ErrorMessage FROM tblDropBoxErrorInfo WHERE FilePath = '/EngineA/tool.exe'"));
                Assert.NotNull(sql.WaitFor("EngineBDb", "SELECT ErrorMessage FROM tblDropBoxErrorInfo WHERE FilePath = '/EngineB/tool.exe'"));
                // The error rows arrive after the success rows of the same pass, so a single query
                // is enough here.
                Assert.NotNull(sql.Scalar("EngineADb", "SELECT FilePath FROM tblDropBoxSensitiveData WHERE FilePath = '/EngineA/a.txt'"));
                Assert.NotNull(sql.Scalar("EngineBDb", "SELECT FilePath FROM tblDropBoxSensitiveData WHERE FilePath = '/EngineB/a.txt'"));
                // Two files, the orphan's success and failed reports, stay in place because no
                // profile matches their folder.
                Assert.Equal(2, Directory.GetFiles(orphan, "*", SearchOption.AllDirectories).Length);
            }
            finally
            {
                loader.StopSQLInsertion();
            }
        }

        [Fact]
        public void DllModeKeepsReportsWhileItsTablesAreMissingAndLoadsThemOnceCreated()
        {
            Profile profile = NewProfile("DllKeep", "DllKeepDb");
            Fresh(profile.Name);
            sql.CreateDatabase("DllKeepDb");
            Start(profile);
            DropBoxSQLInsertion loader = new DropBoxSQLInsertion(profile);
            try
            {
                // The tables are dropped after the loader has started. The reports are written
                // afterwards, so the loader's bulk copy fails.
                sql.Scalar("DllKeepDb", "DROP TABLE tblDropBoxSensitiveData; DROP TABLE tblDropboxErrorInfo");
                // The path contains an ampersand, which has to pass through the XML cache files
                // and back.
                WriteReports(profile.Name, "/R&D");
                // The error rows, written back after the failed bulk copy, end the pass.
                for (int i = 0; i < 60 && Directory.GetFiles(Path.Combine(Host.CacheRoot, profile.Name, "Failed"), "*.txt").Length == 0; i++)
                    Thread.Sleep(500);
                // The success report is kept in the cache instead of being lost.
                Assert.Single(Directory.GetFiles(Path.Combine(Host.CacheRoot, profile.Name, "Success")));

                // Starting again recreates the tables, and the same loader then loads the kept
                // reports.
                Start(profile);
                Assert.NotNull(sql.WaitFor("DllKeepDb", "SELECT FilePath FROM tblDropBoxSensitiveData WHERE FilePath = '/R&D/a.txt'"));
                Assert.NotNull(sql.WaitFor("DllKeepDb", "SELECT ErrorMessage FROM tblDropBoxErrorInfo WHERE FilePath = '/R&D/tool.exe'"));
                // Exactly one error row shows that the written-back failed report is loaded once
                // and not twice.
                Assert.Equal(1L, Convert.ToInt64(sql.Scalar("DllKeepDb", "SELECT COUNT(*) FROM tblDropBoxErrorInfo")));
            }
            finally
            {
                loader.StopSQLInsertion();
            }
        }

        static DropBoxDeclassification Selected(string path, string server)
        {
            // The profile id "7" matches the profile id of the records written by WriteReports.
            return new DropBoxDeclassification { FilePath = path, FileName = Path.GetFileName(path), FolderName = "docs", FolderPath = "/docs", ServerName = server, ProfileId = "7", FileId = 0, ContentType = "Card", ObjectType = "File" };
        }

        [Fact]
        public void ReAndDeClassificationStopAtTheLicenceOrReportNoMatchingProfile()
        {
            Profile profile = NewProfile("Rede", "RedeDb");
            sql.CreateDatabase("RedeDb");
            Start(profile);
            Lazy<List<Profile>> profiles = new Lazy<List<Profile>>(() => new List<Profile> { profile });
            DropBoxREDEClassification rede = new DropBoxREDEClassification();

            // With a server the profile matches, both jobs stop at the licence: no error row is
            // written and no Success cache folder appears.
            rede.ClassifySelectedDropbox(new List<DropBoxDeclassification> { Selected("/rede/a.txt", "team.example") }, profiles);
            rede.DeClassifyODDropBox(new List<DropBoxDeclassification> { Selected("All", "team.example") }, profiles);
            Assert.Equal(0L, Convert.ToInt64(sql.Scalar("RedeDb", "SELECT COUNT(*) FROM tblDropboxErrorInfo")));
            Assert.False(Directory.Exists(Path.Combine(Host.CacheRoot, profile.Name, "Success")));

            // A server name that no profile matches writes an error row for that file path with
            // this fixed message.
            rede.ClassifySelectedDropbox(new List<DropBoxDeclassification> { Selected("/rede/a.txt", "other.example") }, profiles);
            Assert.Equal("Could not reclassify: No matching profile found", sql.Scalar("RedeDb", "SELECT ErrorMessage FROM tblDropboxErrorInfo WHERE FilePath = '/rede/a.txt'"));
        }
    }
}
