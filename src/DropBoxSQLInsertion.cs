/*
 * Copies cached DropBox records from disk into SQL Server in a background loop that runs a pass
 * every 10 seconds until StopSQLInsertion clears its flag. The Profile constructor (Dll mode)
 * serves one profile's folders with that profile's connection string, while the parameterless one
 * (Engine mode) walks every profile folder and points m_DBInfo at each folder's profile before
 * handling its files. Success .DBxtmp files are queued by path, turned into parameterised upsert
 * batches and deleted once those batches run. Failed files are loaded into m_ODFailedDataTable and
 * bulk-copied, and rows the copy rejects are written back to Failed files for a later pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Xml.Serialization;
using SysazoDDCPro;
using DataAccessLayer;
using XMLManager;

namespace DDCDropBox
{
    public class DropBoxSQLInsertion
    {
        /// <summary>
        /// The worker whose DoWork runs the pass loop. RunWorkerCompleted starts it again whenever
        /// a run ends while m_bIsThreadRunning is still true.
        /// </summary>
        private BackgroundWorker _bgWorkerInsertToSql;
        /// <summary>
        /// Result of the probe connection made in a constructor. It is set only in the
        /// constructors, and only the Dll branch of the worker reads it, where it decides between
        /// inserting and writing buffered error rows back to disk.
        /// </summary>
        private bool m_bIsCentralSQLRunning = false;
        /// <summary>
        /// Loop flag for both the worker and the drain in InsertSuccessDBxDataToSQL.
        /// StopSQLInsertion clears it, and both loops test it only between steps, so a stop takes
        /// effect after the current file or after the current 10-second sleep.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        /// <summary>
        /// This flag and the next record whether the error and data tables answered a SELECT
        /// COUNT(*) probe. They are set by the constructors and again by CreateDestinationDB, and
        /// the worker consults them only in Dll mode.
        /// </summary>
        private bool m_bIsODFailedTableExist = false;
        private bool m_bIsODSuccessTableExist = false;
        Logs objErrorLogDropBox = new Logs();
        private int iEnumerateResidueDumpsCount = 0;
        private DataTable m_ODSuccessDataTable = new DataTable();
        /// <summary>
        /// Queue of cache-file paths. ReadSuccessDumpDBxData adds to it and
        /// InsertSuccessDBxDataToSQL removes from it, each under a lock on the queue object itself.
        /// Lazy creates the queue on the first access to Value.
        /// </summary>
        private Lazy<WaitingQueue<string>> _insertQueryWaitingList;
        /// <summary>
        /// In-memory buffer of error rows, with the 16 columns from
        /// CreateColumnInDBxFailedDataTable. ReadFailedDumpDBxData fills it and
        /// BulkErrorInfoInsertInMainDB or DumpFailedData empties it, all while holding
        /// Locker_Failed.
        /// </summary>
        private DataTable m_ODFailedDataTable = new DataTable();
        private string m_DllFolderPath = "";
        /// <summary>
        /// Used only for the constructor's probe. MakeSQLConnection replaces it with a freshly
        /// opened connection, which is closed again when the probe succeeds; every later step opens
        /// its own connection.
        /// </summary>
        SqlConnection m_ObjSqlConnection = new SqlConnection();

        /// <summary>
        /// Set by the Profile constructor. It chooses the Dll branch in the worker,
        /// ReadSuccessDumpDBxData, ReadFailedDumpDBxData and DumpFailedData, and its false value
        /// means Engine mode in each of them.
        /// </summary>
        private bool m_CallFromDll = false;
        private bool m_CallFromExt = false;

        string m_LogFolderpath = "";
        private string m_ComponentName = "";
        Profile m_ObjProfile = null;

        /// <summary>
        /// Guards m_ODFailedDataTable. The lock statement is re-entrant for the owning thread, so
        /// ReadFailedDumpDBxData can hold it while calling BulkErrorInfoInsertInMainDB, which takes
        /// it again and may call DumpFailedData, which takes it a third time.
        /// </summary>
        object Locker_Failed = new object();
        /// <summary>
        /// Dll mode queues files from this Success folder, and reads and writes error files in the
        /// Failed folder below.
        /// </summary>
        private string m_ODSuccessFilePath = "";
        private string m_ODFailedFilePath = "";
        /// <summary>
        /// Folder holding the &lt;profile name&gt;.xml files. It starts empty and is set to the
        /// assembly folder plus \Profiles the first time an Engine pass needs it.
        /// </summary>
        string m_ProfilePath = "";
        /// <summary>
        /// Root of the per-profile folders, each named after its profile; Engine passes enumerate
        /// its sub-folders.
        /// </summary>
        string m_ClassifiedDataPath = "";
        /// <summary>
        /// Both constructors set this to *.DBxtmp, so other files in a Success folder are never
        /// queued.
        /// </summary>
        private string m_Extension = "";
        /// <summary>
        /// The current target database. Every ReadDBInfo call replaces it, so in Engine mode it
        /// follows the folder being processed, and every connection built later reads whatever was
        /// loaded last.
        /// </summary>
        private DatabaseInfo m_DBInfo = new DatabaseInfo();
        /// <summary>
        /// Database name seen by the last InsertSuccessDBxDataToSQL call. When the current name
        /// differs, that method first creates the tables in the new database.
        /// </summary>
        private string m_OldDBName = "";        
        /// <summary>
        /// Last write time of dbinfo.dat as last seen. bIsFileUpdate compares against it and moves
        /// it forward when the file changes.
        /// </summary>
        DateTime m_FileLastUpdateTime = default(DateTime);

        /// <summary>
        /// Used for Engine mode. It serves every profile folder under DropBoxCache\TempFileServer,
        /// reading the connection from dbinfo.dat. The worker starts once every field it uses is
        /// set.
        /// </summary>
        public DropBoxSQLInsertion()
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                objErrorLogDropBox.LogFile("DropBoxDB_SQLInsertion", "DropboxDB");
                // All fixed folders below derive from the folder of the executing assembly, not
                // from the current directory.
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                } 
                
                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    // m_ObjProfile is still null in this constructor, so the TempFileServer branch
                    // is the one taken.
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\" + m_ObjProfile.Name;
                    }
                } 
                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }         
                
                // Engine mode starts from the connection in dbinfo.dat. Later passes replace
                // m_DBInfo with each profile folder's own connection.
                ReadDBInfo();
                // Because the starting name is recorded here, InsertSuccessDBxDataToSQL runs
                // CreateDestinationDB only when a later name differs from this one.
                m_OldDBName = m_DBInfo.DatabaseName;
                // Baseline for bIsFileUpdate. FileInfo reports a fixed default time for a missing
                // file instead of throwing, so the constructor continues even without dbinfo.dat.
                m_FileLastUpdateTime = new FileInfo(m_DllFolderPath + "\\dbinfo.dat").LastWriteTime;
                // Probe connection. Its result gates the table checks below and, in Dll mode,
                // every insert pass of the worker.
                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                objErrorLogDropBox.LogFile("Central SQL Running : " + m_bIsCentralSQLRunning.ToString(), "DropboxDB");

                // Stopping goes through m_bIsThreadRunning; DoWork does not check
                // CancellationPending.
                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);

                m_Extension = "*.DBxtmp";

                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();

                // The error buffer's columns must exist before the worker starts, since
                // ReadFailedDumpDBxData writes rows by column name.
                CreateColumnInDBxFailedDataTable();

                // In this mode the Success and Failed folders come from Macro paths under the
                // assembly folder.
                m_ODSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\" + Macro.DropBoxSUCCESSPATH;
                if (!Directory.Exists(m_ODSuccessFilePath))
                {
                    Directory.CreateDirectory(m_ODSuccessFilePath);
                }
                m_ODFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\" + Macro.DropBoxFAILEDPATH;
                if (!Directory.Exists(m_ODFailedFilePath))
                {
                    Directory.CreateDirectory(m_ODFailedFilePath);
                }

                // The tables are probed only when the connection opened; otherwise both flags stay
                // false.
                if (m_bIsCentralSQLRunning)
                {
                    m_bIsODSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, Macro.DropBoxSUCCESSTABLENAME);
                    m_bIsODFailedTableExist = CheckTableExistance(m_ObjSqlConnection, Macro.DropBoxFAILEDTABLENAME);
                    // The probe connection is closed only here; when MakeSQLConnection failed, the
                    // unopened connection is left as it is.
                    CloseSQLConnection(m_ObjSqlConnection);
                }


                m_CallFromExt = true;
                _bgWorkerInsertToSql.RunWorkerAsync();
                objErrorLogDropBox.LogFile("DropBox Component Intialize : " , "DropboxDB");
            }
            catch (Exception ex)
            {
                // Any exception above is only logged. The object is still created, and if the
                // failure came before RunWorkerAsync the worker never runs.
                objErrorLogDropBox.LogFile("Function Name : SQLInsertion , Error :" + ex.Message,"DropboxDB");
            }
        }

       /// <summary>
       /// Dll mode serves one profile. Its database comes from ObjProfile.DBConnectionString and
       /// its folders are DropBoxCache\&lt;profile name&gt;\Success and \Failed under the
       /// assembly's DDCModule folder. The profile object is kept and read again on every pass. A
       /// null ObjProfile throws when the Success path is built, and because that is only logged
       /// the worker never starts.
       /// </summary>
       public DropBoxSQLInsertion(Profile ObjProfile)
        {
            try
            {
                System.Threading.Thread.Sleep(1000);
                m_ObjProfile = ObjProfile;
                objErrorLogDropBox.LogFile("DropBoxDB_SQLInsertion", "DropboxDB");
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\" + m_ObjProfile.Name;
                    }
                }
                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }  

                // Parses the profile's tagged connection string. A parse failure leaves m_DBInfo
                // as it was and is not logged.
                ReadDBInfo(ObjProfile);
                m_OldDBName = m_DBInfo.DatabaseName;
                // The dbinfo.dat timestamp is taken in this mode too, so bIsFileUpdate keeps
                // watching that file even though the connection comes from the profile.
                m_FileLastUpdateTime = new FileInfo(m_DllFolderPath + "\\dbinfo.dat").LastWriteTime;
                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                objErrorLogDropBox.LogFile("Central SQL Running : " + m_bIsCentralSQLRunning.ToString(), "DropboxDB");

                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);

                m_Extension = "*.DBxtmp";

                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();

                CreateColumnInDBxFailedDataTable();

                // Unlike Engine mode, the Success and Failed folders sit under this profile's own
                // cache folder.
                m_ODSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\" + ObjProfile.Name + "\\Success";
                if (!Directory.Exists(m_ODSuccessFilePath))
                {
                    Directory.CreateDirectory(m_ODSuccessFilePath);
                }
                m_ODFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\" + ObjProfile.Name + "\\Failed";
                if (!Directory.Exists(m_ODFailedFilePath))
                {
                    Directory.CreateDirectory(m_ODFailedFilePath);
                }

                if (m_bIsCentralSQLRunning)
                {
                    m_bIsODSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, Macro.DropBoxSUCCESSTABLENAME);
                    m_bIsODFailedTableExist = CheckTableExistance(m_ObjSqlConnection, Macro.DropBoxFAILEDTABLENAME);
                    CloseSQLConnection(m_ObjSqlConnection);
                }


                // The mode flag must be set before RunWorkerAsync, because the worker's first pass
                // already branches on it.
                m_CallFromDll = true;
                _bgWorkerInsertToSql.RunWorkerAsync();

                objErrorLogDropBox.LogFile("DropBox Component Intialize : ", "DropboxDB");
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : SQLInsertion , Error :" + ex.Message, "DropboxDB");
            }
        }     

        /// <summary>
        /// Gives m_ODSuccessDataTable a two-column schema, with Id as Int32 and _When as Object.
        /// Adding a column name the table already has throws, and the catch only logs it.
        /// </summary>
        private bool CreateColumnInSPSuccessDataTable()
        {
            bool blnIsColumnCreated = true;
            try
            {

                    m_ODSuccessDataTable.TableName = "tblDropBoxSensitiveData";
                    DataColumn column = new DataColumn("Id");
                    column.DataType = System.Type.GetType("System.Int32");
                    m_ODSuccessDataTable.Columns.Add(column);
                    column = new DataColumn("_When");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODSuccessDataTable.Columns.Add(column);
                    blnIsColumnCreated = true;
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateColumnInODDataTable , Error :" + ex.Message,"DropboxDB");
            }
            return blnIsColumnCreated;
        }

        /// <summary>
        /// Builds the 16-column schema of m_ODFailedDataTable, all typed Object so any value is
        /// stored without conversion. The order matches the first 16 columns of tblDropboxErrorInfo
        /// in CreateDestinationDB, with FolderPath standing where that table has FolderName.
        /// BulkErrorInfoInsertInMainDB sets no column mappings, so SqlBulkCopy pairs columns by
        /// position, and reordering here would shift values into the wrong database columns.
        /// </summary>
        private bool CreateColumnInDBxFailedDataTable()
        {
            bool blnIsColumnCreated = true;
            try
            {
                    // TableName doubles as the destination table of the bulk copy.
                    m_ODFailedDataTable.TableName = Macro.DropBoxFAILEDTABLENAME;
                    // Id is never filled, so it stays DBNull. Without the KeepIdentity option,
                    // SqlBulkCopy lets the server assign an identity column's value, as with the
                    // Id of tblDropboxErrorInfo.
                    DataColumn column = new DataColumn("Id");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ProfileId");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ServerName");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ClassifierType");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("AgentServer");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("FileName");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("FolderPath");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("FilePath");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("FileNameId");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("SiteCollectionURL");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("WebURL");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ListName");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ObjectType");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ErrorMessage");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("ErrorTime");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    column = new DataColumn("Criticality");
                    column.DataType = System.Type.GetType("System.Object");
                    m_ODFailedDataTable.Columns.Add(column);

                    blnIsColumnCreated = true;
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateColumnInSPFailedDataTable , Error :" + ex.Message, "DropboxDB");
            }
            return blnIsColumnCreated;
        }

        private void InsertDBxFailedDataInTable(DateTime _When, string MailPath, string ClassificationType, string AgentServer, string AbsolutePath, DateTime ListItemName, string ListItemId, string SiteCollectionURL, string WebURL, string ListName, int ObjectType, string ObjectName, DateTime ErrorTime, string ReservedStr1, string ErrorMessage, int ReservedInt1, int ReservedInt2, DateTime ReservedDateTime)
        {
            try
            {
                DataRow dr = m_ODFailedDataTable.NewRow();
                dr["ProfileId"] = _When;
                dr["CentralAdminURL"] = MailPath;
                dr["ClassifierType"] = ClassificationType;
                dr["AgentServer"] = AgentServer;
                dr["AbsolutePath"] = AbsolutePath;
                dr["ListItemName"] = ListItemName;
                dr["ListItemId"] = ListItemId;
                dr["SiteCollectionURL"] = SiteCollectionURL;
                dr["WebURL"] = WebURL;
                dr["ListName"] = ListName;
                dr["ObjectType"] = ObjectType;
                dr["ObjectName"] = ObjectName;
                dr["ErrorMessage"] = ErrorMessage;
                dr["ErrorTime"] = ErrorTime;
                m_ODSuccessDataTable.Rows.Add(dr);
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : InsertSPErrorDataInTable , Error :" + ex.Message,"DropboxDB");
            }
        }

        /// <summary>
        /// Parses objProfile.DBConnectionString, which holds five tagged values in the order
        /// server, database, user, encrypted password and authentication flag. Splitting on "&lt;/"
        /// and then keeping the text after the last "&gt;" of each piece extracts each value: for
        /// "&lt;a&gt;S&lt;/a&gt;&lt;b&gt;D&lt;/b&gt;…" the first piece "&lt;a&gt;S" gives S and the
        /// second piece "a&gt;&lt;b&gt;D" gives D. An auth value of 0 selects SQL authentication
        /// with the decrypted password; any other integer selects Windows authentication.
        /// </summary>
        private bool ReadDBInfo(Profile objProfile)
        {
            bool blnReadDBInfo = false;
            try
            {
                string src = objProfile.DBConnectionString;
                string[] sstr = Regex.Split(src, "</");

                string svr = Regex.Split(sstr[0], ">").LastOrDefault();
                string db = Regex.Split(sstr[1], ">").LastOrDefault();
                string un = Regex.Split(sstr[2], ">").LastOrDefault();
                string pwd = Regex.Split(sstr[3], ">").LastOrDefault();
                string auth = Regex.Split(sstr[4], ">").LastOrDefault();

                // m_DBInfo is replaced only after all five values were extracted, so a string with
                // fewer than five pieces leaves the previous connection in place.
                m_DBInfo = new DatabaseInfo();
                m_DBInfo.ServerName = svr;
                // Windows authentication is the default; the user and password are set only in the
                // SQL-authentication branch.
                m_DBInfo.WindowsAuthentication = true;

                if (int.Parse(auth) == 0)
                {
                    m_DBInfo.WindowsAuthentication = false;
                    m_DBInfo.UserName = un;
                    m_DBInfo.Password = SysazoEncryption.DecryptString(pwd);
                }
                m_DBInfo.DatabaseName = db;

                blnReadDBInfo = true;
            }
            catch (Exception)
            {
            }
            // Any failure returns false without logging: a null profile, too few pieces or a
            // non-numeric auth flag. ReadFailedDumpDBxData uses this false result to skip folders
            // that have no profile.
            return blnReadDBInfo;
        }
        /// <summary>
        /// Loads the connection from a UTF-16 text file, dbinfo.dat beside the assembly when no
        /// path is given. At least six lines are required: index 1 is the server, 2 the auth flag
        /// (0 means SQL authentication), 3 the user, 4 the encrypted password and 5 the database,
        /// while index 0 is not read. With five lines or fewer it returns false and leaves m_DBInfo
        /// unchanged without logging.
        /// </summary>
        private bool ReadDBInfo(string DataBaseInfoPath = "")
        {
            bool blnReadDBInfo = false;
            try
            {
                if (DataBaseInfoPath == "")
                {
                    DataBaseInfoPath = m_DllFolderPath + "\\dbinfo.dat";
                }
                string[] dbInfoEntries = File.ReadAllLines(DataBaseInfoPath, System.Text.Encoding.Unicode);
                
                if (dbInfoEntries.Length > 5)
                {
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = dbInfoEntries[1];
                    m_DBInfo.WindowsAuthentication = true;
                    if (int.Parse(dbInfoEntries[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = dbInfoEntries[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(dbInfoEntries[4]);
                    }
                    m_DBInfo.DatabaseName = dbInfoEntries[5];
                    blnReadDBInfo = true;
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadDBInfo , Error :" + ex.Message,"DropboxDB");
            }
            return blnReadDBInfo;
        }

        /// <summary>
        /// Opens a connection from m_DBInfo and returns it through the ref parameter. It returns
        /// false, and logs, on any failure. The opened connection uses ConnectTimeout 120.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool blnMakeSQLConnection = false;
            try
            {                
                SqlConnectionStringBuilder objConnBuilder = new SqlConnectionStringBuilder();
                objConnBuilder.DataSource = m_DBInfo.ServerName;
                objConnBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                objConnBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                objConnBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                objConnBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                objConnBuilder.ConnectTimeout = 120;
                // SecurityProtocol is a process-wide setting. ORing keeps any protocols already
                // enabled and adds these four, and this runs on every connection attempt.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                string connectionString1 = objConnBuilder.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    // The builder writes Integrated Security=True; this swaps in the equivalent
                    // SSPI keyword.
                    connectionString1 = connectionString1.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                // The ref parameter is replaced before Open. If Open fails, the caller holds this
                // new, unopened connection, and the object it passed in is not closed here.
                ObjSqlConnection = new SqlConnection(connectionString1);

                ObjSqlConnection.Open();
                blnMakeSQLConnection = true;
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : MakeSQLConnection , Error :" + ex.Message,"DropboxDB");
            }
            return blnMakeSQLConnection;
        }

        /// <summary>
        /// Any failure of SELECT COUNT(*) on the table reads as absence, so a closed connection,
        /// missing rights or a timeout also return false and log the same message. The connection
        /// must already be open.
        /// </summary>
        private bool CheckTableExistance (SqlConnection ObjSqlConnection, string TableName)
        {
            bool bIsTableExist = false;
            string SelectTableRows = "SELECT COUNT(*) FROM " + TableName;
            try
            {
                    using (SqlCommand cmdSelectTableRows = new SqlCommand(SelectTableRows, ObjSqlConnection))
                    {
                        cmdSelectTableRows.ExecuteScalar();
                        bIsTableExist = true;
                    }
                }
                catch
                {
                bIsTableExist = false;
                objErrorLogDropBox.LogFile(TableName + "SQL Table ont exist." , "DropboxDB");
            }
            return bIsTableExist;
        }
        /// <summary>
        /// Bulk-copies every buffered error row to the database in m_DBInfo through a fresh
        /// connection with a 300-second connect timeout. On success the buffer is cleared. If the
        /// copy or the connection fails, DumpFailedData first writes the rows to Failed files and
        /// the buffer is then cleared, so rows go back to disk rather than staying in memory. In
        /// Engine mode the call must follow the ReadDBInfo of the folder whose rows are buffered,
        /// because m_DBInfo decides the target.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB()
        {
            bool blnResultOdFailedBulkErrorInfoInsertInMainDB = false;
            try
            {
                SqlConnectionStringBuilder objSCB = new SqlConnectionStringBuilder();
                objSCB.DataSource = m_DBInfo.ServerName;
                objSCB.InitialCatalog = m_DBInfo.DatabaseName;
                objSCB.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                objSCB.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                objSCB.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                string connectionString = objSCB.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                string conString = connectionString.TrimEnd(';') + ";Connection TimeOut=300";

                using (SqlConnection con = new SqlConnection(conString))
                {
                    // A new SqlConnection starts closed, so this branch always opens it.
                    if (con.State == ConnectionState.Closed)
                    {
                        con.Open();
                    }

                    using (SqlBulkCopy objSBC = new SqlBulkCopy(con))
                    {
                        objSBC.DestinationTableName = m_ODFailedDataTable.TableName;
                        try
                        {
                            lock (Locker_Failed)
                            {
                                // With an empty buffer WriteToServer copies nothing and still
                                // reaches the success line, so the per-folder flush in
                                // ReadFailedDumpDBxData returns true when there are no rows.
                                objSBC.WriteToServer(m_ODFailedDataTable);
                                blnResultOdFailedBulkErrorInfoInsertInMainDB = true;
                                m_ODFailedDataTable.Clear();
                            }

                        }
                        catch (Exception exBulk)
                        {
                            lock (Locker_Failed)
                            {
                                // The Clear that follows empties the buffer even when
                                // DumpFailedData stopped before reaching its own Clear.
                                DumpFailedData();
                                m_ODFailedDataTable.Clear();
                            }
                            objErrorLogDropBox.LogFile("Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + exBulk.Message,"DropboxDB");
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Reached when building the connection string or opening the connection fails; the
                // rows go to disk the same way.
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_ODFailedDataTable.Clear();
                }
                objErrorLogDropBox.LogFile("Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message,"DropboxDB");
            }
            return blnResultOdFailedBulkErrorInfoInsertInMainDB;
        }

        /// <summary>
        /// Drains the file queue into the database in m_DBInfo, one cache file at a time, over a
        /// single connection. For each file GetQuery runs the full batches and returns the
        /// remainder, which runs here. An upsert of the file's server name into
        /// DropBoxServerDetails follows, and the file is deleted only if neither statement threw. A
        /// stop request or a change to dbinfo.dat ends the drain early, and the rest of the queue
        /// waits for a later call.
        /// </summary>
        private void InsertSuccessDBxDataToSQL()
        {
            int iInsertToSql = 0;
            try
            {
                    objErrorLogDropBox.LogFile("InsertSuccessSPDataToSQL","DropboxDB");
                    // In Engine mode each profile folder can point at a different database, so the
                    // first drain after a switch creates the three tables there. The constructor
                    // stores the starting name, so the initial database is not set up this way.
                    if (m_OldDBName != m_DBInfo.DatabaseName)
                    {
                        CreateDestinationDB();
                        m_OldDBName = m_DBInfo.DatabaseName;
                        objErrorLogDropBox.LogFile("Central Database IP : " + m_DBInfo.ServerName, "DropboxDB");
                        objErrorLogDropBox.LogFile("Central Database Name  : " + m_DBInfo.DatabaseName, "DropboxDB");
                    }

                    SqlConnectionStringBuilder objSCB = new SqlConnectionStringBuilder();
                    objSCB.DataSource = m_DBInfo.ServerName;
                    objSCB.InitialCatalog = m_DBInfo.DatabaseName;
                    objSCB.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    objSCB.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                    objSCB.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;

                    string myConnectionString = objSCB.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                    bool blnRunQueries = true;

                    // The connection is opened lazily inside the loop, so an empty queue never
                    // connects, and the Close at the end then does nothing.
                    using (SqlConnection myConnection = new SqlConnection(myConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {

                        while (_insertQueryWaitingList.Value.Count > 0)
                        {
                            iInsertToSql = iInsertToSql + 1;
                            objErrorLogDropBox.LogFile(iInsertToSql.ToString(), "DropboxDB");
                            using (SqlCommand cmd = new SqlCommand())
                            {
                                cmd.Connection = myConnection;
                                // The 180-second timeout applies to every batch GetQuery runs on
                                // this command as well as to the two statements below.
                                cmd.CommandTimeout = 180;
                                // Tested before each file is dequeued, so a stop never interrupts
                                // a file this loop has already started.
                                if (!m_bIsThreadRunning) break;
                                // Every 21 files the loop checks whether dbinfo.dat has changed
                                // since the loader started or last saw it change, and stops the
                                // drain if so.
                                if (iInsertToSql > 20)
                                {
                                    iInsertToSql = 0;

                                    if (bIsFileUpdate())
                                    {
                                        break;
                                    }
                                }

                                if (myConnection.State != ConnectionState.Open)
                                {
                                    myConnection.Open();
                                }

                                string strCacheFilePath = string.Empty;
                                // Same lock object that ReadSuccessDumpDBxData takes while adding
                                // paths.
                                lock (_insertQueryWaitingList.Value)
                                {
                                    strCacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                                }

                                // Reset for every file. A file that yields no record leaves it
                                // empty and both statements below are skipped, so an empty cache
                                // file runs nothing and is still deleted.
                                string strServerName = string.Empty;

                                // GetQuery may already have run full batches of 100 on this
                                // command. What it returns here is only the remainder, or null
                                // when one of those batches failed, and strServerName holds the record's
                                // ServerName, or stays empty when nothing was read.
                                cmd.CommandText = GetQuery(strCacheFilePath, cmd, ref strServerName);
                                try
                                {
                                    // GetQuery added the remainder's parameters to cmd, so the
                                    // remainder must run on this same command before the Clear
                                    // below.
                                    if (!string.IsNullOrEmpty(strServerName))
                                        cmd.ExecuteNonQuery();
                                }
                                catch (Exception exp)
                                {                                    
                                    objErrorLogDropBox.LogFile("ExecuteNonQuery 1 Catch : Error : " + exp.Message, "DropboxDB");
                                    blnRunQueries = false;
                                }

                                // Drops the data parameters so the server-name statement carries
                                // only @DropBoxServer.
                                cmd.Parameters.Clear();
                                // Only the last record's ServerName from the file is recorded.
                                // DropboxServer is the table's primary key with IGNORE_DUP_KEY
                                // off, so the existence test keeps a repeat insert from failing.
                                cmd.CommandText = @"if not Exists(select DropBoxServer from DropBoxServerDetails where DropBoxServer = @DropBoxServer)
                                                                begin
                                                                insert into DropBoxServerDetails([DropBoxServer]) Values(@DropBoxServer)
                                                                end";
                                cmd.Parameters.AddWithValue("@DropBoxServer", strServerName ?? string.Empty);


                                try
                                {
                                    if (!string.IsNullOrEmpty(strServerName))
                                        cmd.ExecuteNonQuery();
                                }
                                catch (Exception exp)
                                {                                    
                                    objErrorLogDropBox.LogFile("ExecuteNonQuery 2 Catch : Error : " + exp.Message, "DropboxDB");
                                    // A failure of this server-name insert, or of the data batch
                                    // above, keeps the cache file on disk for the next pass.
                                    blnRunQueries = false;
                                }

                                // A queued path can already be gone, for example when a file was
                                // queued on two passes and its first entry has been processed.
                                // GetQuery then returns null with no server name, nothing runs,
                                // and this check skips the delete.
                                if (File.Exists(strCacheFilePath))
                                {
                                    if (blnRunQueries)
                                    {
                                        File.Delete(strCacheFilePath);
                                        objErrorLogDropBox.LogFile("Processed File Name : " + strCacheFilePath, "DropboxDB");
                                    }
                                }
                                // Reset so the next file starts from success.
                                blnRunQueries = true;

                                System.GC.Collect();
                            }
                        }

                        myConnection.Close();
                    }
                
            }
            catch (Exception ex)
            {
                // Any exception outside the two guarded executions, such as a failed Open, ends
                // this drain. The file being handled stays on disk and the remaining paths stay in
                // the queue.
                objErrorLogDropBox.LogFile("Function Name : InsertSuccessSPDataToSQL , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Queues every .DBxtmp file from the Success folders, oldest first. Files are sorted by
        /// day of year and then time of day, which ignores the year, so files from different years
        /// interleave. Files still on disk are queued again on each pass until they are deleted.
        /// In Engine mode each profile folder's files are inserted as soon as they are queued,
        /// while m_DBInfo holds that profile's database.
        /// </summary>
        private void ReadSuccessDumpDBxData()
        {
            try
            {
                iEnumerateResidueDumpsCount++;
                objErrorLogDropBox.LogFile("ReadSuccessDumpSPData","DropboxDB");
                if (m_CallFromDll)
                {
                    // Dll mode reloads m_DBInfo from the stored profile object on every pass, so a
                    // changed connection string in that object takes effect on the next drain.
                    ReadDBInfo(m_ObjProfile);
                    if (Directory.Exists(m_ODSuccessFilePath))
                    {                        
                            DirectoryInfo d1 = new DirectoryInfo(m_ODSuccessFilePath);
                            FileInfo[] Files1 = d1.GetFiles(m_Extension);
                            // For example, a file created at 10:00 on day 40 goes before one
                            // created at 09:00 on day 41.
                            var listSuccess = Files1.OrderBy(file => file.CreationTime.DayOfYear)
                                              .ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                            foreach (FileInfo file in listSuccess)
                            {
                                lock (_insertQueryWaitingList.Value)
                                {
                                    // Paths still queued after an interrupted drain are added
                                    // again. The insert loop tolerates this because a processed
                                    // file is already gone when its second entry is reached.
                                    _insertQueryWaitingList.Value.Enqueue(file.FullName);
                                }
                            }

                            if (iEnumerateResidueDumpsCount > 30)
                            {
                                iEnumerateResidueDumpsCount = 0;
                            }
                        
                    }
                }
                else
                {
                    // Engine mode: every sub-folder of the cache root is taken to be named after a
                    // profile whose XML lives at Profiles\<name>.xml beside the assembly.
                    string[] strAllDirectories = Directory.GetDirectories(m_ClassifiedDataPath);
                    for (int i = 0; i < strAllDirectories.Count(); i++)
                    {
                        try
                        {
                            Profile objProfile = null;
                            DirectoryInfo di = new DirectoryInfo(strAllDirectories[i]);
                            // m_ProfilePath starts empty, so the first folder sets it; after that
                            // the check keeps the value.
                            if (!m_ProfilePath.EndsWith("Profiles"))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            string ProfileFilePath = m_ProfilePath + "\\" + di.Name + ".xml";

                            if (File.Exists(ProfileFilePath))
                            {
                                objProfile = (Profile)XMLParser.ParseXML(ProfileFilePath, typeof(Profile));
                            }


                            // If no profile XML exists, objProfile stays null and this throws. The
                            // catch then skips the folder, whose files have no database to go to.
                            if (objProfile.Dataset.Component != "Dropbox")
                            {
                                // Profiles for other components are skipped before the clean-up
                                // below, so their folders are never deleted by this pass.
                                continue;
                            }
                            //delete empty profile directories
                            TimeSpan difference = DateTime.Now - di.LastWriteTime;
                            // A folder idle for more than 5 minutes is deleted only when no file
                            // is left anywhere under it, Success and Failed included.
                            if (difference.TotalMinutes > 5)
                            {
                                string[] RemainedFiles = Directory.GetFiles(di.FullName, "*", SearchOption.AllDirectories);
                                if (RemainedFiles.Count() == 0)
                                {
                                    // The recursive delete also removes empty Success and Failed
                                    // sub-folders. The loop then continues with this folder, and
                                    // its missing Success folder is skipped below.
                                    Directory.Delete(di.FullName, true);
                                }
                            }

                            //check db connenction, if exists
                            ReadDBInfo(objProfile);
                            // This is a probe connection for each profile, used only to check that
                            // the target table exists, and it is closed straight away. ReadDBInfo
                            // also sets m_DBInfo to this profile's database, which the insert
                            // below uses for this folder's files.
                            SqlConnection objSqlConnection = new SqlConnection();
                            bool _bIsCentralSQLRunning = MakeSQLConnection(ref objSqlConnection);
                            if (_bIsCentralSQLRunning)
                            {
                                bool _bIsODSuccessTableExist = CheckTableExistance(objSqlConnection, Macro.DropBoxSUCCESSTABLENAME);
                                CloseSQLConnection(objSqlConnection);
                                if (!_bIsODSuccessTableExist)
                                {
                                    // A missing table skips only this folder, and its files wait
                                    // for a later pass.
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception in these checks skips only this folder; the remaining
                            // folders are still processed.
                            continue;
                        }

                        string strODSuccessFilePath = strAllDirectories[i] + "\\Success";
                        if (Directory.Exists(strODSuccessFilePath))
                        {
                            DirectoryInfo d1 = new DirectoryInfo(strODSuccessFilePath);
                            FileInfo[] Files1 = d1.GetFiles(m_Extension);
                            var listSuccess = Files1.OrderBy(file => file.CreationTime.DayOfYear)
                                              .ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                            foreach (FileInfo file in listSuccess)
                            {
                                lock (_insertQueryWaitingList.Value)
                                {
                                    _insertQueryWaitingList.Value.Enqueue(file.FullName);
                                }
                            }
                            InsertSuccessDBxDataToSQL();
                            if (iEnumerateResidueDumpsCount > 30)
                            {
                                iEnumerateResidueDumpsCount = 0;
                            }

                        }

                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message,"DropboxDB");
            }
        }

        /// <summary>
        /// Loads error files into m_ODFailedDataTable and deletes each file once its records are in
        /// the buffer. Each file is a run of record fragments: text without &lt;TV&gt; is wrapped
        /// in it so XmlSerializer sees one root, then line breaks are removed and &amp; is escaped
        /// before parsing. When the buffer passes 50 rows it is flushed through
        /// BulkErrorInfoInsertInMainDB, so 120 records flush at the 51st and the 102nd and leave 18
        /// for the flush that follows. Any exception ends the whole pass, leaving the current file
        /// and the ones after it in place.
        /// </summary>
        private void ReadFailedDumpDBxData()
        {
            try
            {
                IEnumerable<string> files = null;
                if (m_CallFromDll)
                {
                    // Dll mode reads every file in its own Failed folder whatever its extension,
                    // including the .txt files DumpFailedData writes there.
                    files = Directory.EnumerateFiles(m_ODFailedFilePath);
                    objErrorLogDropBox.LogFile("ReadFailedDumpDBxData","DropboxDB");

                    // The lock is held across all files, so no other thread can add to or clear
                    // the buffer during the pass; nested flushes re-enter it on this thread.
                    lock (Locker_Failed)
                    {
                        foreach (var currentFile in files)
                        {
                            string SPFailedData = File.ReadAllText(currentFile);
                            if (string.IsNullOrEmpty(SPFailedData))
                            {
                                continue;
                            }
                            else
                            {
                                if (SPFailedData.IndexOf("<TV>") == -1)
                                {
                                    SPFailedData = "<TV>" + SPFailedData + "</TV>";
                                }

                                PatternDRxTotalValue items = null;
                                XmlRootAttribute root = new XmlRootAttribute();
                                SPFailedData = SPFailedData.Replace("\n", "");
                                SPFailedData = SPFailedData.Replace("\r", "");
                                SPFailedData = SPFailedData.Replace("&", "&amp;");
                                root.ElementName = "TV";
                                root.IsNullable = true;

                                XmlSerializer Listserializer = new XmlSerializer(typeof(PatternDRxTotalValue), root);
                                using (StringReader ListTxtStreamReader = new StringReader(SPFailedData))
                                {

                                    items = (PatternDRxTotalValue)Listserializer.Deserialize(ListTxtStreamReader);


                                    foreach (PatternDRxCollection patterns in items.PatternCollection)
                                    {
                                        DataRow dr = m_ODFailedDataTable.NewRow();
                                        DateTime dtCentralDBUpdate = DateTime.Now;
                                        // Built piece by piece as yyyy-MM-dd HH:mm:ss in 24-hour
                                        // form from the reload time, so ErrorTime records when the
                                        // row was loaded into the buffer.
                                        string CentralDBUpdateTime = dtCentralDBUpdate.ToString("yyyy") + "-" + dtCentralDBUpdate.ToString("MM") + "-" + dtCentralDBUpdate.ToString("dd") + " " + dtCentralDBUpdate.ToString("HH") + ":" + dtCentralDBUpdate.ToString("mm") + ":" + dtCentralDBUpdate.ToString("ss");

                                        m_ODFailedDataTable.TableName = Macro.DropBoxFAILEDTABLENAME;
                                        dr["ProfileId"] = patterns.ProfileId;
                                        dr["ServerName"] = patterns.ServerName;
                                        // The four columns without a source in the file record get
                                        // the placeholder NA.
                                        dr["ClassifierType"] = "NA";
                                        dr["AgentServer"] = patterns.AgentServer;
                                        dr["FileName"] = patterns.FileName.ToString();
                                        dr["FolderPath"] = patterns.FolderPath.ToString();
                                        dr["FilePath"] = patterns.FilePath.ToString();
                                        dr["FileNameId"] = patterns.FileNameId;
                                        dr["SiteCollectionURL"] = "NA";
                                        dr["WebURL"] = "NA";
                                        dr["ListName"] = "NA";
                                        dr["ObjectType"] = patterns.ObjectType.ToString();
                                        dr["ErrorMessage"] = patterns.ErrorMessage;
                                        dr["ErrorTime"] = CentralDBUpdateTime;
                                        dr["Criticality"] = patterns.Criticality;

                                        m_ODFailedDataTable.Rows.Add(dr);
                                        if (m_ODFailedDataTable.Rows.Count > 50)
                                        {
                                            BulkErrorInfoInsertInMainDB();
                                        }
                                    }

                                }
                            }
                            // The file is deleted once all its records are buffered, before they
                            // reach the database; a later failed copy writes them to a new file
                            // through DumpFailedData.
                            File.Delete(currentFile);
                        }
                    }
                }
                else //Engine
                {
                    // Engine mode handles each profile folder with that profile's own connection.
                    // Unlike the Success pass, folders are not filtered by component here.
                    string[] strAllDirectories = Directory.GetDirectories(m_ClassifiedDataPath);
                    for (int i = 0; i < strAllDirectories.Count(); i++)
                    {
                        try
                        {
                            Profile objProfile = null;
                            DirectoryInfo di = new DirectoryInfo(strAllDirectories[i]);
                            if (!m_ProfilePath.EndsWith("Profiles"))
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            string ProfileFilePath = m_ProfilePath + "\\" + di.Name + ".xml";

                            if (File.Exists(ProfileFilePath))
                            {
                                objProfile = (Profile)XMLParser.ParseXML(ProfileFilePath, typeof(Profile));
                            }
                            //delete empty profile directories

                            TimeSpan difference = DateTime.Now - di.LastWriteTime;
                            if (difference.TotalMinutes > 5)
                            {
                                string[] RemainedFiles = Directory.GetFiles(di.FullName, "*", SearchOption.AllDirectories);
                                if (RemainedFiles.Count() == 0)
                                {
                                    Directory.Delete(di.FullName, true);
                                }
                            }
                            //check db connenction, if exists
                            if (!ReadDBInfo(objProfile))
                            {
                                // A folder with no profile XML is skipped here, because ReadDBInfo
                                // returns false for a null profile.
                                continue;
                            }
                            SqlConnection objSqlConnection = new SqlConnection();
                            bool _bIsCentralSQLRunning = MakeSQLConnection(ref objSqlConnection);
                            if (_bIsCentralSQLRunning)
                            {
                                bool _bIsODFailedTableExist = CheckTableExistance(objSqlConnection, Macro.DropBoxFAILEDTABLENAME);
                                CloseSQLConnection(objSqlConnection);
                                if (!_bIsODFailedTableExist)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                continue;
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        // In Engine mode each profile directory's own Failed folder is read.
                        string strODFailedFilePath = strAllDirectories[i] + "\\Failed";
                        // A missing Failed folder yields no files, yet the flush below still runs
                        // for this folder.
                        files = Directory.Exists(strODFailedFilePath) ? Directory.EnumerateFiles(strODFailedFilePath) : new string[0];
                        objErrorLogDropBox.LogFile("ReadFailedDumpDBxData","DropboxDB");

                        lock (Locker_Failed)
                        {
                            foreach (var currentFile in files)
                            {
                                string SPFailedData = File.ReadAllText(currentFile);
                                if (string.IsNullOrEmpty(SPFailedData))
                                {
                                    continue;
                                }
                                else
                                {
                                    if (SPFailedData.IndexOf("<TV>") == -1)
                                    {
                                        SPFailedData = "<TV>" + SPFailedData + "</TV>";
                                    }

                                    PatternDRxTotalValue items = null;
                                    XmlRootAttribute root = new XmlRootAttribute();
                                    SPFailedData = SPFailedData.Replace("\n", "");
                                    SPFailedData = SPFailedData.Replace("\r", "");
                                    SPFailedData = SPFailedData.Replace("&", "&amp;");
                                    root.ElementName = "TV";
                                    root.IsNullable = true;

                                    XmlSerializer Listserializer = new XmlSerializer(typeof(PatternDRxTotalValue), root);
                                    using (StringReader ListTxtStreamReader = new StringReader(SPFailedData))
                                    {

                                        items = (PatternDRxTotalValue)Listserializer.Deserialize(ListTxtStreamReader);


                                        foreach (PatternDRxCollection patterns in items.PatternCollection)
                                        {
                                            DataRow dr = m_ODFailedDataTable.NewRow();
                                            DateTime dtCentralDBUpdate = DateTime.Now;
                                            string CentralDBUpdateTime = dtCentralDBUpdate.ToString("yyyy") + "-" + dtCentralDBUpdate.ToString("MM") + "-" + dtCentralDBUpdate.ToString("dd") + " " + dtCentralDBUpdate.ToString("HH") + ":" + dtCentralDBUpdate.ToString("mm") + ":" + dtCentralDBUpdate.ToString("ss");

                                            m_ODFailedDataTable.TableName = Macro.DropBoxFAILEDTABLENAME;
                                            dr["ProfileId"] = patterns.ProfileId;
                                            dr["ServerName"] = patterns.ServerName;
                                            dr["ClassifierType"] = "NA";
                                            dr["AgentServer"] = patterns.AgentServer;
                                            dr["FileName"] = patterns.FileName.ToString();
                                            dr["FolderPath"] = patterns.FolderPath.ToString();
                                            dr["FilePath"] = patterns.FilePath.ToString();
                                            dr["FileNameId"] = patterns.FileNameId;
                                            dr["SiteCollectionURL"] = "NA";
                                            dr["WebURL"] = "NA";
                                            dr["ListName"] = "NA";
                                            dr["ObjectType"] = patterns.ObjectType.ToString();
                                            dr["ErrorMessage"] = patterns.ErrorMessage;
                                            dr["ErrorTime"] = CentralDBUpdateTime;
                                            dr["Criticality"] = patterns.Criticality;

                                            m_ODFailedDataTable.Rows.Add(dr);
                                            if (m_ODFailedDataTable.Rows.Count > 50)
                                            {
                                                BulkErrorInfoInsertInMainDB();
                                            }
                                        }


                                    }
                                }
                                File.Delete(currentFile);
                            }
                        }
                        // Flushing after each folder, while m_DBInfo still holds this folder's
                        // connection, keeps one profile's rows out of another profile's database.
                        // With an empty buffer it copies nothing.
                        BulkErrorInfoInsertInMainDB();
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadFailedDumpSPData , Error :" + ex.Message,"DropboxDB");
            }
        }

        

        /// <summary>
        /// Writes in-memory error rows back to the Failed folder as &lt;pfs&gt; XML fragments, so a
        /// later ReadFailedDumpDBxData pass can reload them. Dll mode writes all rows to one file in
        /// its Failed folder; Engine mode writes each profile's rows to one file in that profile's
        /// own Failed folder, which is where they were read from.
        /// </summary>
        private bool DumpFailedData()
        {
            bool blnDumpFailedData = true;
            try
            {
                lock (Locker_Failed)
                {
                    string str = "";
                    // With an empty buffer nothing is written and the result stays true.
                    if (m_ODFailedDataTable.Rows.Count > 0)
                    {
                        if (m_CallFromDll) //Console
                        {     
                            foreach (DataRow dr in m_ODFailedDataTable.Rows)
                            {
                                string s_ProfileId = dr["ProfileId"].ToString();
                                string s_ServerName = dr["ServerName"].ToString();
                                string s_ClassifierType = dr["ClassifierType"].ToString();
                                string s_AgentServer = dr["AgentServer"].ToString();
                                string s_FilePath = dr["FilePath"].ToString();
                                string s_FolderPath = dr["FolderPath"].ToString();
                                string s_FileNameId = dr["FileNameId"].ToString();
                                string s_SiteCollectionURL = dr["SiteCollectionURL"].ToString();
                                string s_WebURL = dr["WebURL"].ToString();
                                string s_ListName = dr["ListName"].ToString();
                                string s_ObjectType = dr["ObjectType"].ToString();
                                string s_FileName = dr["FileName"].ToString();
                                string s_ErrorMessage = dr["ErrorMessage"].ToString();
                                string s_ErrorTime = dr["ErrorTime"].ToString();
                                string s_Criticality = dr["Criticality"].ToString();

                                // Values are inserted without XML escaping, and fragments are
                                // concatenated with no root element. ReadFailedDumpDBxData adds
                                // the <TV> root and escapes & when it reads the file back.
                                str = str + string.Format("<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><fp>{3}</fp><fop>{4}</fop><fni>{5}</fni><scu>{6}</scu><wu>{7}</wu><ln>{8}</ln><obt>{9}</obt><fn>{10}</fn><em>{11}</em><et>{12}</et><cri>{13}</cri><sn>{14}</sn></pfs>", s_ProfileId, s_ClassifierType, s_AgentServer, s_FilePath, s_FolderPath, s_FileNameId, s_SiteCollectionURL, s_WebURL, s_ListName, s_ObjectType, s_FileName, s_ErrorMessage, s_ErrorTime, s_Criticality, s_ServerName);
                            }
                            // The file name is the current tick count. AppendAllText adds to an
                            // existing file of the same name instead of overwriting it, and the
                            // extra fragments still parse after wrapping.
                            File.AppendAllText(m_ODFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", str);

                            m_ODFailedDataTable.Clear();
                        }
                        else //Engine
                        {
                            // Engine mode routes each row back to the Failed folder of the profile
                            // folder whose profile XML has the same ProfileID, which is the folder
                            // ReadFailedDumpDBxData reads for that profile.
                            string[] strAllDirectories = Directory.GetDirectories(m_ClassifiedDataPath);
                            for (int i = 0; i < strAllDirectories.Count(); i++)
                            {
                                try
                                {
                                    Profile objProfile = null;
                                    DirectoryInfo di = new DirectoryInfo(strAllDirectories[i]);
                                    if (!m_ProfilePath.EndsWith("Profiles"))
                                    {
                                        m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                        m_ProfilePath = m_DllFolderPath + "\\Profiles";
                                    }

                                    string ProfileFilePath = m_ProfilePath + "\\" + di.Name + ".xml";

                                    if (File.Exists(ProfileFilePath))
                                    {
                                        objProfile = (Profile)XMLParser.ParseXML(ProfileFilePath, typeof(Profile));
                                    }
                                    if (objProfile != null)
                                    {
                                        str = "";
                                        foreach (DataRow dr in m_ODFailedDataTable.Rows)
                                        {
                                            // Rows of other profiles are left for their own
                                            // folder's turn in this loop.
                                            if (dr["ProfileId"].ToString() != objProfile.ProfileID.ToString())
                                            {
                                                continue;
                                            }
                                            string s_ProfileId = dr["ProfileId"].ToString();
                                            string s_ServerName = dr["ServerName"].ToString();
                                            string s_ClassifierType = dr["ClassifierType"].ToString();
                                            string s_AgentServer = dr["AgentServer"].ToString();
                                            string s_FilePath = dr["FilePath"].ToString();
                                            string s_FolderPath = dr["FolderPath"].ToString();
                                            string s_FileNameId = dr["FileNameId"].ToString();
                                            string s_SiteCollectionURL = dr["SiteCollectionURL"].ToString();
                                            string s_WebURL = dr["WebURL"].ToString();
                                            string s_ListName = dr["ListName"].ToString();
                                            string s_ObjectType = dr["ObjectType"].ToString();
                                            string s_FileName = dr["FileName"].ToString();
                                            string s_ErrorMessage = dr["ErrorMessage"].ToString();
                                            string s_ErrorTime = dr["ErrorTime"].ToString();
                                            string s_Criticality = dr["Criticality"].ToString();

                                            str = str + string.Format("<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><fp>{3}</fp><fop>{4}</fop><fni>{5}</fni><scu>{6}</scu><wu>{7}</wu><ln>{8}</ln><obt>{9}</obt><fn>{10}</fn><em>{11}</em><et>{12}</et><cri>{13}</cri><sn>{14}</sn></pfs>", s_ProfileId, s_ClassifierType, s_AgentServer, s_FilePath, s_FolderPath, s_FileNameId, s_SiteCollectionURL, s_WebURL, s_ListName, s_ObjectType, s_FileName, s_ErrorMessage, s_ErrorTime, s_Criticality, s_ServerName);
                                        }
                                        // A profile with no rows in the buffer gets no file.
                                        if (str != "")
                                        {
                                            File.AppendAllText(strAllDirectories[i] + "\\Failed\\" + DateTime.Now.Ticks.ToString() + ".txt", str);
                                        }
                                    }
                                }


                                catch (Exception)
                                {

                                }
                            }
                            // The buffer is cleared after all folders have been visited, whether
                            // or not every row found a matching folder.
                            m_ODFailedDataTable.Clear();

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : DumpFailedData , Error :" + ex.Message,"DropboxDB");
                blnDumpFailedData = false;
            }
            return blnDumpFailedData;
        }

        /// <summary>
        /// Runs passes until m_bIsThreadRunning is false, sleeping 10 seconds after each. Dll mode
        /// gates its work on the flags set at construction: with a connection it queues and drains
        /// Success files and loads and flushes Failed files, each only when its table answered, and
        /// without one it writes buffered error rows back to disk. Engine mode always runs both
        /// folder passes, which make their own per-folder checks, and then flushes any rows left in
        /// the buffer.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                objErrorLogDropBox.LogFile("Eneter in  : bgWorkerSqlHelper_DoWork ", "DropboxDB");
                while (m_bIsThreadRunning)
                {
                    if (m_CallFromDll)
                    {
                        if (m_bIsCentralSQLRunning)
                        {
                            if (m_bIsODSuccessTableExist)
                            {
                                ReadSuccessDumpDBxData();
                                // In Dll mode queuing and draining are separate calls, while in
                                // Engine mode ReadSuccessDumpDBxData drains each folder itself.
                                InsertSuccessDBxDataToSQL();
                            }
                            if (m_bIsODFailedTableExist)
                            {
                                ReadFailedDumpDBxData();
                                // Dll mode's failed pass flushes only past 50 rows, so the
                                // remaining rows are sent here.
                                if (m_ODFailedDataTable.Rows.Count > 0)
                                {
                                    BulkErrorInfoInsertInMainDB();
                                }
                            }
                        }
                        else
                        {
                            if (m_ODFailedDataTable.Rows.Count > 0)
                            {
                                DumpFailedData();
                            }
                        }
                    }
                    //Engine
                    else
                    {
                        ReadSuccessDumpDBxData();
                        ReadFailedDumpDBxData();
                        if (m_ODFailedDataTable.Rows.Count > 0)
                        {
                            BulkErrorInfoInsertInMainDB();
                        }
                    }
                    // The sleep also bounds how long a stop request waits once a pass is done.
                    System.Threading.Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the loop, and RunWorkerCompleted then starts a new run
                // because the flag is still true.
                objErrorLogDropBox.LogFile("Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Reads one cached .DBxtmp file and turns each record into parameterised SQL. It returns
        /// null when the file is missing or a full batch fails to run, an empty string when the
        /// file is empty, and otherwise the batch left over after the full batches have run. It
        /// also reports the last record's ServerName through strServerName.
        /// </summary>
        private string GetQuery(string cacheFilePath,SqlCommand sqlComm,ref string strServerName)
        {
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            string strQuery = string.Empty;
            // Parameter prefix counter: the first record of a batch uses @q1_0 to @q1_17, the
            // second uses @q2_…, and the counter returns to 1 after each executed batch.
            int iQueryIndex = 1;

            try
            {
                string DBxData = System.IO.File.ReadAllText(cacheFilePath);
                if (string.IsNullOrEmpty(DBxData))
                {
                    return string.Empty;
                }

                PatternDRxTotalValue items = null;
                XmlRootAttribute root = new XmlRootAttribute();
                DBxData = DBxData.Replace("\n", "");
                DBxData = DBxData.Replace("\r", "");
                // Bare ampersands would break the XmlSerializer, so they are escaped before
                // parsing. ReadFailedDumpDBxData escapes error files the same way.
                DBxData = DBxData.Replace("&", "&amp;");
                root.ElementName = "TV";
                root.IsNullable = true;
                XmlSerializer serializer = new XmlSerializer(typeof(PatternDRxTotalValue), root);

                using (StringReader TxtStreamReader = new StringReader(DBxData))
                {
                    items = (PatternDRxTotalValue)serializer.Deserialize(TxtStreamReader);
                    foreach (PatternDRxCollection patterns in items.PatternCollection)
                    {
                        strServerName = patterns.ServerName;
                        // The inner GetQuery is an iterator, so its body runs, adding its
                        // parameters to sqlComm, only when this foreach pulls its single string.
                        foreach (string itemQuery in GetQuery(patterns, sqlComm, iQueryIndex))
                        {
                            strQuery += itemQuery + Environment.NewLine;
                            iQueryIndex++;
                            // After every 100 records the batch runs on the caller's connection
                            // and the parameters are cleared. This keeps the number of parameters
                            // in one command bounded, at 18 per record. If that execution throws,
                            // the file's reading stops and null is returned, so that the caller's
                            // execution fails too and the file is kept for the next pass.
                            if (iQueryIndex > 100)
                            {
                                // Worked count: after the 100th record the index reaches 101, so
                                // each batch carries 100 records and 1,800 parameters, below SQL
                                // Server's limit of 2,100 parameters per request.
                                sqlComm.CommandText = strQuery;
                                try
                                {
                                    objErrorLogDropBox.LogFile(sqlComm.CommandText, "DropboxDB");
                                    sqlComm.ExecuteNonQuery();
                                    sqlComm.CommandText = string.Empty;
                                    sqlComm.Parameters.Clear();
                                    strQuery = string.Empty;
                                    // Restarting at 1 works only because Parameters was cleared
                                    // just above, so names such as @q1_0 can be reused by the next
                                    // batch.
                                    iQueryIndex = 1;
                                }
                                catch
                                {
                                    strQuery = null;
                                    throw;
                                }
                            }
                        }
                    }
                }
                return strQuery;
            }
            catch (Exception ex)
            {
                // A parse failure ends here and returns what has been built so far. If it comes
                // before the first record, that is the empty string and strServerName is left
                // untouched.
                objErrorLogDropBox.LogFile("Function Name : GetQuery , Error :" + ex.Message,"DropboxDB");
            }
            return strQuery;
        }

        IEnumerable<string> GetQuery(PatternDRxCollection patterns, SqlCommand sqlComm, int queryIndex)
        {

            string strQuery = "";
            DateTime dtNow = DateTime.Now;
            // InsertionTime text with zero padding, so 7:03:09 in the morning becomes 07:03:09.
            string strCurrentDate = string.Format("{0}-{1}-{2} {3}:{4}:{5}", dtNow.Year, dtNow.Month.ToString("00"), dtNow.Day.ToString("00"), dtNow.Hour.ToString("00"), dtNow.Minute.ToString("00"), dtNow.Second.ToString("00"));
            try
            {
                // Positions follow the insert column list: 0 _When, 1 ServerName, 2
                // ClassificationType, 3 PropertyValue, 4 DataOwner, 5 InsertionTime, 6 Confidence
                // (always empty), 7 ProfileId, 8 LastAccessTime, 9 FilePath, 10 FileName, 11
                // FileNameId, 12 FolderName, 13 ObjectType (always "file"), and 14 to 17
                // ReservedInt1, ReservedInt2, ReservedStr1 and ReservedStr2.
                object[] queryValues = new object[] { patterns.LastClassifyTime, patterns.ServerName, patterns.PatternNameList, patterns.RLT
                                    , patterns.DataOwner.ToString(), strCurrentDate, "", patterns.ProfileId
                                    , patterns.LastModificationTime.ToString(), patterns.FilePath.ToString(), patterns.FileName.ToString()
                                    , patterns.FileNameId, patterns.FolderName, "file", patterns.COUNT, patterns.MVT
                                    , patterns.TemplateList, patterns.FULLTAG };

                string[] parameterNames = new string[queryValues.Length];
                for (int i = 0; i < queryValues.Length; i++)
                {
                    // For queryIndex 3 the names run from @q3_0 to @q3_17.
                    parameterNames[i] = "@q" + queryIndex.ToString() + "_" + i.ToString();
                }

                        strQuery = string.Format(@" 
                                    if exists 
                                    (
                                     select ID from tblDropBoxSensitiveData 
                                     where  (FolderName = {12} 
                                    and ServerName = {1}
                                    and FileNameId = {11}  
                                    and FilePath = {9} 
                                    and FileName = {10} 
                                     ) 
                                     )
                                    begin
	                                    if not exists 
	                                    (
		                                    select ID from tblDropBoxSensitiveData 
		                                    where  (FolderName = {12} 
		                                    and ServerName = {1} and FileNameId = {11} 
		                                    and FilePath = {9}
		                                    and FileName = {10} and _when = {0} and Confidence = {6}) 
	                                    ) 
		                                    begin try
			                                    update tblDropBoxSensitiveData set  
					                                    ClassificationType = {2},FolderName = {12},
					                                    ServerName = {1}, FileNameId = {11}, 
					                                    FilePath = {9} , 
					                                    FileName  =  {10},PropertyValue = {3},_when = {0},Confidence = {6}, ProfileId = {7} , 
					                                    ReservedInt1 = {14}, ReservedInt2 = {15}, ReservedStr1 = {16}, ReservedStr2 = {17}
					                                    where  (FolderName = {12} 
					                                    and ServerName = {1} and FileNameId = {11}
					                                    and FilePath = {9} 
					                                    and FileName  =  {10})
		                                    end try
	                                    begin catch
	                                    end catch
                                    end
                                    else
                                    begin 
                                     begin try
	                                    Insert Into [tblDropBoxSensitiveData] 
	                                    (_When,ServerName,ClassificationType,PropertyValue,DataOwner,InsertionTime,
	                                    Confidence,ProfileId,LastAccessTime,FilePath,FileName,FileNameId,
	                                    FolderName,ObjectType, ReservedInt1, ReservedInt2, ReservedStr1,ReservedStr2)
                                        Values ({0},{1}, {2}, {3}, {4}, 
                                        {5}, {6},{7},{8},{9},{10},{11},{12},
                                        {13},{14},{15},{16},{17});	
                                     end try
                                     begin catch
                                     end catch
                                    end
                                    ", parameterNames);

                for (int i = 0; i < queryValues.Length; i++)
                {
                    // Every value goes in as text through Convert.ToString, and SQL Server
                    // converts it to the column's type, such as datetime or int, when comparing or
                    // storing it.
                    sqlComm.Parameters.AddWithValue(parameterNames[i], Convert.ToString(queryValues[i]));
                }
            }
            catch (Exception)
            {
            }

            // If building the values throws, for example on a null field whose ToString is called,
            // the empty string is yielded and no parameters are added, yet the caller still counts
            // the record toward the batch of 100.
            yield return strQuery;
        }

        /// <summary>
        /// Restarts the worker when a run ends while the stop flag is still true. DoWork never sets
        /// Cancel, so e.Cancelled is false here.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled && m_bIsThreadRunning)
                {
                    _bgWorkerInsertToSql.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("RunWorkerCompleted Catch : Error : " + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Only clears the loop flag and does not wait. The current file or step finishes first,
        /// and the worker then ends without a restart because RunWorkerCompleted sees the flag as
        /// false.
        /// </summary>
        public void StopSQLInsertion()
        {
            try
            {
                m_bIsThreadRunning = false;
            }
            catch(Exception Ex)
            {
                objErrorLogDropBox.LogFile("Function Name : StopSQLInsertion , Error :" + Ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Closes and disposes the connection. It returns true in every case, and failures are only
        /// logged.
        /// </summary>
        private bool CloseSQLConnection(SqlConnection ObjSqlConnection)
        {
            bool blnCloseSQLConnection = true;
            try
            {
                ObjSqlConnection.Close();
                ObjSqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CloseSQLConnection , Error :" + ex.Message,"DropboxDB");
            }
            return blnCloseSQLConnection;
        }

        /// <summary>
        /// Function to Check wheather there is change in DB Setting
        /// </summary>
        /// <returns></returns>
        private bool bIsFileUpdate()
        {
            bool blnCheckDBUpdate = false;
            try
            {
                FileInfo fi = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");

                // Moving the stored time forward makes one change report true only once: the next
                // call returns false until the file is written again. A missing file gets
                // FileInfo's fixed default time, which also counts as a change.
                if (m_FileLastUpdateTime != fi.LastWriteTime)
                {
                    m_FileLastUpdateTime = fi.LastWriteTime;
                    blnCheckDBUpdate = true;
                }

            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : bIsFileUpdate , Error :" + ex.Message,"DropboxDB");
            }
            return blnCheckDBUpdate;
        }
        /// <summary>
        /// Makes sure tblDropBoxSensitiveData, tblDropboxErrorInfo and DropboxServerDetails exist
        /// in the database named by m_DBInfo, then refreshes the two table flags. It connects with
        /// that database as the initial catalog, so the database itself must already exist, and an
        /// open failure is only logged. Each CREATE runs in its own try, so one failing statement
        /// does not stop the others.
        /// </summary>
        private void CreateDestinationDB()
        {
            try
            {
                // Falls back to dbinfo.dat only when no server is known yet.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo();
                }
                if (m_DBInfo != null)
                {
                    #region Db_Creation

                    SqlConnectionStringBuilder objSCB = new SqlConnectionStringBuilder();
                    objSCB.DataSource = m_DBInfo.ServerName;
                    objSCB.InitialCatalog = m_DBInfo.DatabaseName;
                    objSCB.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    objSCB.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                    objSCB.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;


                    string connectionString = objSCB.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                    using (SqlConnection objConnection = new SqlConnection(connectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = objConnection;
                            cmd.CommandTimeout = 180;
                            // A new connection starts closed, so this branch always runs the three
                            // CREATEs.
                            if (objConnection.State != ConnectionState.Open)
                            {
                                objConnection.Open();
                                string strTableName = "tblDropBoxSensitiveData";
                                #region DefineTable1 tblDropBoxSensitiveData
                                try
                                {

                                    // sysobjects with uid 1 limits the check to the dbo schema. If
                                    // the table already exists, the whole batch is skipped,
                                    // including the index creation.
                                    string strquery1 = @"IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strTableName + @"' AND uid = 1 ) 
BEGIN 
CREATE TABLE [dbo].[" + strTableName + @"] ([Id] [int] IDENTITY(1,1) NOT NULL, 
 [_When][datetime] NULL,     [ServerName]  [nvarchar](256) NULL,      [ClassificationType]  [nvarchar](max) NULL,    [PropertyValue]  [nvarchar](2048) NULL,    [DataOwner] [nvarchar](256) NULL,    [InsertionTime]  [datetime] NULL,     [Confidence]  [nvarchar](50) NULL,    [ProfileId] [int] NULL, 
 [LastAccessTime]  [datetime] NULL,     [FileName]  [nvarchar](256) NULL,    [FolderName]  [nvarchar](450) NULL,    [FilePath]  [nvarchar](450) NULL,    [FileNameId] [int] NULL, 
 [SiteCollectionURL]  [nvarchar](256) NULL,    [WebURL] nvarchar(450) NULL ,   [ObjectType] nvarchar(256) NULL ,   [ReservedStr1] nvarchar(max) NULL ,   [ReservedStr2] nvarchar(max) NULL ,   [ReservedInt1] int NULL ,   [ReservedInt2] bigint NULL ,   [ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + strTableName + @"] PRIMARY KEY CLUSTERED 
( 
[Id] ASC 
) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) 
) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FileNameId ON tblDropboxSensitiveData ([FileNameId]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_SiteCollection ON tblDropboxSensitiveData ([SiteCollectionURL]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_WebURL ON tblDropboxSensitiveData ([WebURL]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FileName ON tblDropboxSensitiveData ([FileName]) INCLUDE(FilePath) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FilePath ON tblDropboxSensitiveData ([FilePath]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FolderPath ON tblDropboxSensitiveData ([FolderName]) 
END 

";
                                    cmd.CommandText = strquery1;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }
                                #endregion


                                #region DefineTable2 tblDropboxErrorInfo
                                try
                                {
                                    strTableName = "tblDropboxErrorInfo";
                                    string str2 = @"IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strTableName + @"' AND uid = 1 ) 
BEGIN 
CREATE TABLE [" + strTableName + @"] ([Id] [int] IDENTITY(1,1) NOT NULL, 
[ProfileId] [int] NULL, 
[ServerName]  [nvarchar](256) NULL,     [ClassifierType] [nvarchar](50) NULL, 
[AgentServer] [nvarchar](256) NULL, 
 [FileName]  [nvarchar](256) NULL,    [FolderName]  [nvarchar](450) NULL,    [FilePath]  [nvarchar](450) NULL,    [FileNameId] [int] NULL, 
[SiteCollectionURL]  [nvarchar](256) NULL,   [WebURL]  [nvarchar](450) NULL,   [ListName]  [nvarchar](256) NULL,   [ObjectType]  [nvarchar](256) NULL,   [ErrorMessage] [nvarchar](4000) NULL, 
[ErrorTime] [datetime] NULL, 
[Criticality] [nvarchar](50) NULL, 
[ReservedInt1] [int] NULL, 
[ReservedInt2] [int] NULL, 
[ReservedStr1] [nvarchar](2048) NULL, 
[ReservedStr2] [nvarchar](max) NULL, 
[ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + strTableName + @"] PRIMARY KEY CLUSTERED 
( 
[Id] ASC 
) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) 
) 
CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_FileNamemId ON tblDropboxErrorInfo ([FileNameId])CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_SiteCollection ON tblDropboxErrorInfo ([SiteCollectionURL]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_WebURL ON tblDropboxErrorInfo ([WebURL]) 
CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_FileName ON tblDropboxErrorInfo ([FileName]) INCLUDE(FilePath)END 

";
                                    cmd.CommandText = str2;
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }
                                #endregion

                                #region Define Table 3 - DropboxServerDetails

                                try
                                {
                                    strTableName = "DropboxServerDetails";
                                    // Checked against sys.tables rather than sysobjects. The
                                    // single nvarchar column is the clustered primary key, so each
                                    // server name can appear only once.
                                    cmd.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'"+ strTableName + "')" +
                                        "   begin CREATE TABLE [dbo].["+ strTableName + "](" +
                                        "   [DropboxServer] [nvarchar](1024) NOT NULL," +
                                        "  CONSTRAINT [PK_"+ strTableName + "] PRIMARY KEY CLUSTERED " +
                                        "( [DropboxServer] ASC ) WITH " +
                                        "  (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        "  ON [PRIMARY]) ON [PRIMARY] End";
                                    cmd.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }
                                
                                #endregion

                            }
                        }
                        // The flags are refreshed on the connection still open from the CREATEs,
                        // so after a database switch Dll mode sees the new tables.
                        m_bIsODSuccessTableExist = CheckTableExistance(objConnection, Macro.DropBoxSUCCESSTABLENAME);
                        m_bIsODFailedTableExist = CheckTableExistance(objConnection, Macro.DropBoxFAILEDTABLENAME);

                    }


                    #endregion
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateDestinationDB , Error :" + ex.Message, "DropboxDB");
            }
        }
    }
}
