/*
 * Reclassifies and declassifies files in a Dropbox team account against the scanning profiles
 * passed in, and records the results in a central SQL Server database and in local text logs. Each
 * pass groups the selected entries by file path and finds the profile by id and share-folder
 * server. It stores that profile in m_ObjProfile and opens a Chilkat REST session and a Dropbox
 * client with the profile's token. Files are filtered by the profile's extension mask, then
 * rescanned or stripped of patterns, tagged through Tagging, and reported through ErrorReport or a
 * success temp file. Every SQL helper builds its connection string from m_ObjProfile, so that
 * field must be set before any database call.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Chilkat;
using Dropbox.Api;
using DDEngine;
using XMLManager;
using System.Xml.Serialization;
using SysazoDDCPro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.CSharp;
using System.Runtime.CompilerServices;

namespace DDCDropBox
{
    /// <summary>
    /// Calls on one instance share m_ObjProfile. Each group in a pass overwrites it, and every SQL
    /// helper reads it, so the database used always follows the most recently matched profile.
    /// </summary>
    public class DropBoxREDEClassification
    {

        #region Variables

        
        /// <summary>
        /// Profile of the group being processed. GetCentralDbConnString reads its
        /// DBConnectionString. While it is null, the connection string is empty, so every SQL call
        /// fails inside its helper and is only logged.
        /// </summary>
        private XMLManager.Profile m_ObjProfile;

        #endregion

        #region Methods

        #region CreateAndModifyEncryption
        /// <summary>
        /// Reverses the input, then reads it two characters at a time as hex bytes. Each byte is
        /// XORed with 9000 and cast back to byte. Only the low eight bits of 9000 (0x28) survive
        /// the cast, so hex "41" (65) gives 65 ^ 9000 = 9065 = 0x2369, and the byte kept is 0x69
        /// (105). Each byte becomes one char directly, with no code page involved. A non-hex pair
        /// throws FormatException to the caller.
        /// </summary>
        internal static string DecryptString(string input)
        {
            // Reversing first means the pairs are read from the end of the original string, with
            // the two digits of each pair swapped: "1A2B" becomes "B2A1" and is read as B2, then
            // A1.
            input = new string(input.Reverse().ToArray());
            string text = "";
            while (input.Length > 0)
            {
                // When only one character is left, as with an odd-length input, it is parsed on
                // its own, so a final "7" yields byte 7.
                string text2 = (input.Length > 1) ? input.Substring(0, 2) : input;
                input = ((input.Length > 2) ? input.Substring(2) : "");
                // Convert.ToByte with base 16 accepts upper- or lower-case digits and rejects
                // anything outside 0-9 and A-F.
                byte b = Convert.ToByte(text2, 16);
                int num2 = (int)b;
                // The XOR is done on an int, so the full 9000 takes part. The narrowing cast below
                // keeps only the low byte, and in the default unchecked context it raises no
                // overflow.
                num2 ^= 9000;
                byte b2 = (byte)num2;
                // Each byte adds one char through string concatenation, which builds a new string
                // every time, so the cost grows with the square of the length.
                text = text + (char)b2;
            }
            return text;
        }
        #endregion CreateAndModifyEncryption

        #region WriteErrorLog
        
        /// <summary>
        /// Appends one timestamped line to &lt;fileName&gt;.txt in the log folder. It then deletes
        /// every .txt file in that folder larger than 1 MB, including the one just written. Nothing
        /// is written when the folder does not exist, because the folder is not created here. Any
        /// exception is swallowed, so a logging failure never reaches the caller.
        /// </summary>
        public void WriteErrorLog(string fileName, string Error, string LogFolderpath = "", bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    string exepath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    // The default folder is Logs\DropboxLog beside the executing assembly. For
                    // example, C:\App\bin\Lib.dll gives C:\App\bin\Logs\DropboxLog. Trailing
                    // backslashes are trimmed first so the separator is not doubled.
                    LogFolderpath = exepath.TrimEnd('\\') + @"\Logs\DropboxLog";

                }
                if (Directory.Exists(LogFolderpath))
                {

                    // Each line starts with DateTime.Now in the current culture's default format,
                    // followed by six spaces and the message.
                    File.AppendAllText(LogFolderpath + "\\" + fileName + ".txt", System.DateTime.Now.ToString() + "      " + Error + Environment.NewLine);

                    // The size check runs on every write. A log that passes 1 MB is removed whole
                    // rather than trimmed, and the next write to that name starts a new file.
                    IEnumerable<string> logList = Directory.EnumerateFiles(LogFolderpath, "*.txt");

                    foreach (string file in logList)
                    {
                        if (File.Exists(file))
                        {
                            // The test is strictly greater than 1. A file of exactly 1,048,576
                            // bytes is 1.0 MB and is kept.
                            if (GetFileSizeInMB(file) > 1)
                            {
                                File.Delete(file);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the file size in megabytes, computed as bytes / 1024 / 1024. For example,
        /// 1,572,864 bytes gives 1.5. A missing file or any other error returns 0, which the log
        /// cleanup treats as small.
        /// </summary>
        private double GetFileSizeInMB(string str_FilePath)
        {
            double double_FileSize = 0;
            try
            {
                FileInfo finfo = new FileInfo(str_FilePath);
                long sizeBytes = finfo.Length;
                // The float constants make this single-precision floating-point division, so
                // fractions are kept. The result is widened to double only on assignment.
                double_FileSize = sizeBytes /1024.0f/1024.0f;
            }
            catch (Exception ex)
            {
            }
            return double_FileSize;
        }
        #endregion

        #region GetCurrentPath
        /// <summary>
        /// Returns the folder that holds the entry assembly. A backslash is appended to the
        /// assembly's file path, so GetParent treats the file itself as a directory and .Parent
        /// steps up one level. C:\App\bin\Tool.exe becomes C:\App\bin\Tool.exe\, then
        /// C:\App\bin\Tool.exe, then C:\App\bin.
        /// </summary>
        internal static string GetCurrentPath
        {
            get
            {
                string path = Assembly.GetEntryAssembly().Location;
                // TrimEnd strips any trailing backslashes, so the next line always adds exactly
                // one.
                path = path.TrimEnd('\\');
                return Directory.GetParent(path.EndsWith("\\") ? path : path + "\\").Parent.FullName;
            }
        }
        #endregion

        #region DecryptString2
        /// <summary>
        /// Uses the same reverse, hex-pair and XOR-with-9000 steps as DecryptString. Each resulting
        /// byte is then passed through Encoding.Convert from the system default code page to
        /// UTF-16, and the first byte of that output becomes the char. Any error ends decoding and
        /// returns the characters built so far. That includes a null input (empty result) and an
        /// odd-length input, where Substring(0, 2) on the last lone character throws.
        /// </summary>
        internal static string DecryptString2(string inputString)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                string temp = "";
                // Reverses one char at a time by concatenation. The result is the same string that
                // DecryptString gets from Reverse().ToArray().
                foreach (char c in inputString.Reverse<char>())
                {
                    temp += c;
                }
                while (temp.Length > 0)
                {
                    string t = temp.Substring(0, 2);
                    temp = temp.Substring(2);
                    byte b = Convert.ToByte(t, 16);

                    int utf8Byte = Convert.ToInt32(b);
                    utf8Byte ^= 9000;
                    byte[] s = { (byte)utf8Byte };
                    // Encoding.Unicode is little-endian UTF-16, so uni[0] is the low eight bits of
                    // the converted code unit.
                    var uni = Encoding.Convert(Encoding.Default, Encoding.Unicode, s);
                    sb.Append(Convert.ToChar(uni[0]));
                }
            }
            catch
            {

            }

            return sb.ToString();
        }
        #endregion

        #region DB Connection
        /// <summary>
        /// Builds a SQL Server connection string from the profile's DBConnectionString. That text
        /// is read as five consecutive XML-like elements in fixed order: server, database, user,
        /// encrypted password and authentication type. Splitting on "&lt;/" and keeping the text
        /// after the last "&gt;" of each piece yields each value. For example,
        /// "&lt;S&gt;srv&lt;/S&gt;&lt;D&gt;db&lt;/D&gt;..." splits into "&lt;S&gt;srv",
        /// "S&gt;&lt;D&gt;db", ..., giving "srv", "db" and so on. Returns an empty string when no
        /// profile is set.
        /// </summary>
        private string GetCentralDbConnString()
        {
            string centralDBConnString = string.Empty;
            SqlConnectionStringBuilder objCentralDBConnection = new SqlConnectionStringBuilder();

            if (m_ObjProfile != null)
            {
                string schema = m_ObjProfile.DBConnectionString.ToString();
                var split = Regex.Split(schema, "</");
                var DBServer = Regex.Split(split[0], ">").LastOrDefault();
                var DBName = Regex.Split(split[1], ">").LastOrDefault();
                var Username = Regex.Split(split[2], ">").LastOrDefault();
                var Password = Regex.Split(split[3], ">").LastOrDefault();
                // With fewer than five pieces, this indexing throws IndexOutOfRangeException. The
                // exception propagates to the calling SQL helper, which logs it.
                var AuthType = Regex.Split(split[4], ">").LastOrDefault();
                if (split.Length > 3)
                {

                    objCentralDBConnection.DataSource = DBServer;
                    // Windows authentication is the default. Only an authentication type of
                    // exactly 0 switches to a SQL login. A non-numeric type makes int.Parse throw
                    // FormatException.
                    objCentralDBConnection.IntegratedSecurity = true;
                    if (int.Parse(AuthType) == 0)
                    {
                        objCentralDBConnection.IntegratedSecurity = false;
                        objCentralDBConnection.UserID = Username;
                        // The stored password is decrypted with SysazoEncryption.DecryptString,
                        // not with the decoding helpers in this class.
                        objCentralDBConnection.Password = SysazoEncryption.DecryptString(Password);
                    }
                    objCentralDBConnection.InitialCatalog = DBName;
                }

                // The builder writes "Integrated Security=True" or "Integrated Security=False".
                // The first is rewritten to the SSPI form, and the second is removed from the
                // text.
                return objCentralDBConnection.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI").Replace("Integrated Security=False", "");
            }

            return centralDBConnString;
        }

        /// <summary>
        /// Runs one parameterized non-query on a new connection to the central database, rebuilding
        /// the connection string from m_ObjProfile on every call. Errors, including connection
        /// failures, are logged to DropBoxSQL.txt and not rethrown, so callers cannot tell whether
        /// the statement ran.
        /// </summary>
        private void ExecuteCommand(string sqlCommand, params SqlParameter[] sqlParameters)
        {
            try
            {

                string centralDBConnString = GetCentralDbConnString();
                using (SqlConnection dbConnection = new SqlConnection(centralDBConnString))
                {
                    using (SqlCommand dbCommand = new SqlCommand(sqlCommand, dbConnection))
                    {
                        // A SqlParameter can sit in only one command's collection at a time. Every
                        // call site builds new parameter objects, so none is shared between
                        // commands.
                        dbCommand.Parameters.AddRange(sqlParameters);
                        dbConnection.Open();
                        dbCommand.ExecuteNonQuery();
                        dbConnection.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The SQL text and the parameter values are
                // not recorded.
                WriteErrorLog("DropBoxSQL", "Error " + ex.Message, "", false, false);
            }
        }

        /// <summary>
        /// Overload for a query with no parameters. It uses the same reader path and returns only
        /// the ReservedStr2 column.
        /// </summary>
        public DropBoxFileData ExecuteCommand_GetData(string sqlCommand)
        {
            return ExecuteCommand_GetData(sqlCommand, new SqlParameter[0]);
        }

        /// <summary>
        /// Runs a query and copies its ReservedStr2 column into existingTag. With several rows, the
        /// last row read wins. With no rows, or on a failure (logged to DropBoxSQL.txt),
        /// existingTag keeps the value a new DropBoxFileData starts with. The query must return a
        /// ReservedStr2 column, or the indexer throws and is logged.
        /// </summary>
        private DropBoxFileData ExecuteCommand_GetData(string sqlCommand, params SqlParameter[] sqlParameters)
        {
            DropBoxFileData dropBoxFileData = new DropBoxFileData();
            try
            {

                string centralDBConnString = GetCentralDbConnString();
                using (SqlConnection dbConnection = new SqlConnection(centralDBConnString))
                {
                    using (SqlCommand dbCommand = new SqlCommand(sqlCommand, dbConnection))
                    {
                        dbCommand.Parameters.AddRange(sqlParameters);
                        dbConnection.Open();
                        using (SqlDataReader dbReader = dbCommand.ExecuteReader())
                        {
                            while (dbReader.Read())
                            {
                                // A DBNull value turns into an empty string through ToString.
                                dropBoxFileData.existingTag = dbReader["ReservedStr2"].ToString();
                            }
                            dbConnection.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("DropBoxSQL", "Error " + ex.Message, "", false, false);

            }
            return dropBoxFileData;
        }

        #endregion DB

        #region DropBoxFileInfo
        /// <summary>
        /// Asks the Dropbox get_metadata endpoint about one path, acting as the team admin. It
        /// returns the server_modified time, converted to local time, as "yyyy-MM-dd HH:mm:ss".
        /// Callers treat an empty result as "file not found". A failed request, any status other
        /// than 200, and a parse or conversion error all return empty.
        /// </summary>
        public string GetFileLastModifyTime(Chilkat.Rest rest, string strFilePath, string lAuthenticationString)
        {
            string lFileModifyTime = string.Empty;
            try
            {
                rest.ClearAllHeaders();
                // The admin member id is needed for the Dropbox-API-Select-Admin header. That call
                // clears the shared Rest headers and sets its own, so the headers for this request
                // are added only after it returns.
                string strTeamMemberID = GetUserTeamMemberID_ForREAndDE(rest, lAuthenticationString);
                JsonObject jsonReqBody = new JsonObject();

                jsonReqBody.UpdateString("path", strFilePath);
                jsonReqBody.UpdateBool("include_media_info", false);
                jsonReqBody.UpdateBool("include_deleted", false);
                jsonReqBody.UpdateBool("include_has_explicit_shared_members", false);

                rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                rest.AddHeader("Content-Type", "application/json");
                // The looked-up admin id is sent as is. When the lookup failed, an empty id is
                // still sent.
                rest.AddHeader("Dropbox-API-Select-Admin", strTeamMemberID);

                // A transport failure and a non-200 status both return empty, so callers cannot
                // tell a missing path from a network or permission error.
                string strRpCont = rest.FullRequestString("POST", "/2/files/get_metadata", jsonReqBody.Emit());

                if (!rest.LastMethodSuccess)
                {
                    return string.Empty;
                }

                int myRespStatusCode = rest.ResponseStatusCode;
                if (myRespStatusCode != 200)
                {
                    return string.Empty;
                }


                // The response is parsed as JSON, and server_modified is read by name through
                // dynamic access. Text that is not JSON throws and ends in the empty result.
                dynamic metadata = Newtonsoft.Json.Linq.JObject.Parse(strRpCont);
                string server_modified = metadata.server_modified;
                // The parsed time is converted to the agent machine's local time, so the returned
                // string depends on that machine's time zone.
                var serverTime = Convert.ToDateTime(server_modified).ToLocalTime();
                // The '-', ' ' and ':' separators are literal strings, so they do not follow the
                // culture's date and time separators. HH gives a 24-hour clock with two digits,
                // e.g. hour 9 prints as 09.
                lFileModifyTime = serverTime.ToString("yyyy") + "-" + serverTime.ToString("MM") + "-" + serverTime.ToString("dd") + " " + serverTime.ToString("HH") + ":" + serverTime.ToString("mm") + ":" + serverTime.ToString("ss");

            }
            catch (Exception ex)
            {
            }
            return lFileModifyTime;
        }

        #endregion

        #region Tag Method
        /// <summary>
        /// Calls team/token/get_authenticated_admin with the given bearer token. It cuts the id out
        /// of the raw response text: the text after the literal {"team_member_id": " up to the next
        /// quote followed by a comma. It depends on that exact layout, including the space after
        /// the colon. Returns an empty string when the text is not found or the call throws.
        /// </summary>
        public string GetUserTeamMemberID_ForREAndDE(Chilkat.Rest rest, string authenticationString)
        {
            string strTeamMemberID = "";
            try
            {
                // Clearing first keeps headers left by an earlier request on the shared Rest
                // object out of this call.
                rest.ClearAllHeaders();

                rest.AddHeader("Authorization", "Bearer " + authenticationString);
                Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
                rest.FullRequestNoBodySb("POST", "/2/team/token/get_authenticated_admin", sbResponse);

                strTeamMemberID = sbResponse.GetAfterBetween("{\"team_member_id\": \"", "", "\",");

            }
            catch (Exception ex)
            {
            }
            return strTeamMemberID;

        }

        /// <summary>
        /// Unlocks the Chilkat bundle for this process. Returns true only when UnlockBundle reports
        /// success. A false result is logged with a fixed message to DropBox-UnBlockApi.txt, an
        /// exception is logged with its message, and both return false.
        /// </summary>
        public bool UnBlockApi_ForREAndDE()
        {
            try
            {
                Chilkat.Global UnblockAssembly = new Chilkat.Global();

                bool UnlockBundle = UnblockAssembly.UnlockBundle("YOUR_CHILKAT_UNLOCK_CODE");

                if (UnlockBundle != true)
                {
                    string ErrorMessage = "Error: Chilkat Licensing Error";
                    WriteErrorLog("DropBox-UnBlockApi", ErrorMessage, "", false, false);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                WriteErrorLog("DropBox-UnBlockApi", ex.Message.ToString(), "", false, false);
                return false;
            }
        }

        /// <summary>
        /// Re-scans the selected files against their profile and writes a new tag for each one.
        /// Successful records are collected into "strSuccessfileStack" and written to a ".DBxtmp" file once all
        /// files in a group are done. Failed or missing files get an error row, and their stored
        /// sensitive data row is deleted.
        /// </summary>
        public void ClassifySelectedDropbox(List<DropBoxDeclassification> pDropBoxReclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            // The entry line is written before the try, so it is logged even when the list
            // argument is null. WriteErrorLog swallows its own errors.
            WriteErrorLog("DropBox-Reclassification","Reclassification function entered","",false,false);
            try
            {
                // Success records from SuccessReportTempfuntionForDBRE accumulate here through a
                // ref argument. They are flushed to a .DBxtmp file after each group's file loop,
                // and the variable is then reset.
                var strSuccessfileStack = "";
                if (pDropBoxReclassificationDetail.Count > 0)
                {
                    string ServerName = string.Empty;
                    string FilePath = string.Empty;
                    string pProfileId = string.Empty;

                    int nProfileId = 0;
                    string DatasetName = "";

                    #region Get Blocks At a Time


                    // Entries are grouped by FilePath, so several selected content types for the
                    // same file form one group and the file is rescanned only once.
                    var GroupbyFilePath = pDropBoxReclassificationDetail.ToList().GroupBy(x => x.FilePath);
                    // The profile id and server for every group come from the first entry of the
                    // whole list, not from the group. All groups in one pass therefore use the
                    // same profile and server.
                    WriteErrorLog("DropBox-Reclassification", "Profile ID: " + pDropBoxReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pDropBoxReclassificationDetail.Count, "", false, false);

                    foreach (var item in GroupbyFilePath)
                    {
                        FilePath = item.FirstOrDefault().FilePath;
                        pProfileId = pDropBoxReclassificationDetail.FirstOrDefault().ProfileId;

                        // This int.Parse sits outside the per-group try. A non-numeric id throws
                        // to the outermost handler and silently ends the whole pass, not just this
                        // group.
                        nProfileId =int.Parse(pProfileId);

                        ServerName = pDropBoxReclassificationDetail.FirstOrDefault().ServerName;

                        WriteErrorLog("DropBox-Reclassification", "File Path: " + FilePath, "", false, false);
                        WriteErrorLog("DropBox-Reclassification", "Objects under the above Folder: " + item.Count(), "", false, false);

                        bool isProfileFound = false;

                        List<DropBoxDeclassification> NewlistOfClassifyObjectDetail = new List<DropBoxDeclassification>();

                        // Copies each entry field by field into new objects, so later processing
                        // works on a list separate from the caller's entries.
                        for (int i = 0; i < item.Count(); i++)
                        {
                            DropBoxDeclassification objofClassifyObjFileDetail = new DropBoxDeclassification();
                            objofClassifyObjFileDetail.ContentType = item.ElementAt(i).ContentType;
                            objofClassifyObjFileDetail.FileId = item.ElementAt(i).FileId;
                            objofClassifyObjFileDetail.FolderName = item.ElementAt(i).FolderName;
                            objofClassifyObjFileDetail.ProfileId = item.ElementAt(i).ProfileId;                      
                            objofClassifyObjFileDetail.FolderPath = item.ElementAt(i).FolderPath;
                            objofClassifyObjFileDetail.FilePath = item.ElementAt(i).FilePath;
                            objofClassifyObjFileDetail.ServerName = item.ElementAt(i).ServerName;
                            objofClassifyObjFileDetail.FileName = item.ElementAt(i).FileName;
                            objofClassifyObjFileDetail.ObjectType = item.ElementAt(i).ObjectType;

                            NewlistOfClassifyObjectDetail.Add(objofClassifyObjFileDetail);
                        }

                        try
                        {
                            // Profiles are matched on the numeric id. If ids repeat,
                            // FirstOrDefault takes the first match in list order.
                            var matchingProfiles = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == nProfileId);
                            var objProfile = matchingProfiles.FirstOrDefault();

                            // Set before any ErrorReport or ExecuteCommand in this group, because
                            // those connect with this profile's database settings. When no profile
                            // matches, it becomes null, and the error rows written below fail and
                            // are only logged.
                            m_ObjProfile = objProfile;

                            if (objProfile != null)
                            {
                                DatasetName = objProfile.Name;
                                var sharefolders = objProfile.Dataset.Sharefolders;
                                // A profile counts as found only if one of its share folders names
                                // the same server as the first entry, compared with case-sensitive
                                // string equality. A null Server on any folder throws, and the
                                // group is skipped by the catch at its end.
                                var matchingFolders = sharefolders.Where(x => x.Server.Equals(ServerName));
                                if (matchingFolders.Count() != 0)
                                {
                                    isProfileFound = true;
                                }
                            }

                            if (isProfileFound)
                            {
                                WriteErrorLog("DropBox-Reclassification", "Profile Found with Folder selected in it","",false,false);
                                // One DataDiscovery built from the profile is shared by every file
                                // rescanned in this group.
                                DataDiscovery dataDiscovery = new DataDiscovery(objProfile);


                                if(pDropBoxReclassificationDetail.Count > 0)
                                {
                                    // The dataset's Username value holds the access token. It is
                                    // used for both the Chilkat REST session and the
                                    // DropboxClient.
                                    var strAccessToken = objProfile.Dataset.Username;
                                    WriteErrorLog("DropBox-Reclassification", "Access Token retrieved","",false,false);
                                    var strTemplateID = string.Empty;
                                    try
                                    {
                                        // strTemplateID is always empty at this point, so the
                                        // template id is simply copied from the profile. The catch
                                        // reads the same property again.
                                        if (string.IsNullOrEmpty(strTemplateID))
                                        {
                                            strTemplateID = objProfile.Dataset.TemplateId;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        strTemplateID = objProfile.Dataset.TemplateId;
                                    }
                                    WriteErrorLog("DropBox-Reclassification", "Template ID:" + strTemplateID,"",false,false);

                                    try
                                    {
                                        DDCDropBoxMain objDropBoxMain = new DDCDropBoxMain();
                                        DropBoxFileDetail dropBoxFileDetail = new DropBoxFileDetail();

                                        // When ConnectDropBoxApp returns null, the group is
                                        // skipped with no log line and no error row.
                                        Chilkat.Rest rest = objDropBoxMain.ConnectDropBoxApp(strAccessToken);
                                        if (rest != null)
                                        {
                                            // The Dropbox SDK client is created once per group and
                                            // disposed in the finally block below.
                                            var dbx = new DropboxClient(strAccessToken);
                                            try
                                            {
                                                WriteErrorLog("DropBox-Reclassification", "Connection Created Successfully","",false,false);
                                                // Regrouping the copied list by FilePath yields one
                                                // group, because every copied entry already shares
                                                // the outer group's path. The loop below therefore
                                                // runs once per outer group.
                                                var GroupbyFilePath1 = NewlistOfClassifyObjectDetail.ToList().GroupBy(x => x.FilePath);

                                                foreach (var item2 in GroupbyFilePath1)
                                                {

                                                    FilePath = item2.FirstOrDefault().FilePath;
                                                    // Folder and file names come from the first entry
                                                    // for the path. Other entries for the same path only
                                                    // mattered for grouping.
                                                    string strFolderName = item2.ElementAt(0).FolderName;
                                                    string strFileName = item2.ElementAt(0).FileName;
                                                    WriteErrorLog("DropBox-Reclassification", "Processing File Name: " + strFileName,"",false,false);
                                                    #region mask

                                                    // The extension is everything from the last '.',
                                                    // lower-cased. For example, /Docs/Q1.Report.PDF
                                                    // gives ".pdf". A path with no '.' makes Substring
                                                    // throw, and the catch below logs it and ends this
                                                    // group.
                                                    dropBoxFileDetail.strFileExtention = FilePath.Substring(FilePath.LastIndexOf('.')).ToLower();
                                                    dropBoxFileDetail.strFolderName = strFolderName;
                                                    dropBoxFileDetail.strFolderPath = strFolderName;
                                                    dropBoxFileDetail.strFilePath = FilePath;
                                                    dropBoxFileDetail.strFileName = strFileName;
                                                    dropBoxFileDetail.strTemplateID = strTemplateID;
                                                    dropBoxFileDetail.strServerName = ServerName;
                                                    // The profile id is parsed again from the first list
                                                    // entry. It equals nProfileId, which was used to
                                                    // find objProfile.
                                                    dropBoxFileDetail.strProfileID = int.Parse(pProfileId);
                                                    // These characters mark a mask entry as a wildcard
                                                    // pattern rather than a plain extension. The
                                                    // IndexOfAny search starts at index 1, so a leading
                                                    // '*' as in "*.pdf" does not count.
                                                    string WildCardString = "&?[]!-#*%";
                                                    List<string> LWildCard = new List<string>();
                                                    List<string> maskExtensions = new List<string>();

                                                    // Each mask entry is normalized to start with '.':
                                                    // "*.pdf" becomes ".pdf", ".docx" stays, and "txt"
                                                    // becomes ".txt". Wildcard entries are collected as
                                                    // written and removed with Except, which compares
                                                    // exact strings. So ".x?" is dropped, while "a*b"
                                                    // becomes ".a*b" and stays.
                                                    if (objProfile.FileMask.Mode == Macro.INCLUDE)
                                                    {
                                                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                                                        foreach (string value in objProfile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (value.StartsWith("*."))
                                                            {
                                                                maskExtensions.Add(value.TrimStart('*'));
                                                            }
                                                            else if (value.StartsWith("."))
                                                            {
                                                                maskExtensions.Add(value);
                                                            }
                                                            else
                                                            {
                                                                maskExtensions.Add("." + value);
                                                            }
                                                        }

                                                        maskExtensions = maskExtensions.Except(LWildCard).ToList();
                                                        
                                                    }
                                                    else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                                                    {
                                                        // The exclude list is built exactly like the include
                                                        // list. The two differ only in how the extension
                                                        // check below uses the list.
                                                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                                                        foreach (string value in objProfile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (value.StartsWith("*."))
                                                            {
                                                                maskExtensions.Add(value.TrimStart('*'));
                                                            }
                                                            else if (value.StartsWith("."))
                                                            {
                                                                maskExtensions.Add(value);
                                                            }
                                                            else
                                                            {
                                                                maskExtensions.Add("." + value);
                                                            }
                                                        }
                                                        maskExtensions = maskExtensions.Except(LWildCard).ToList();
                                                    }

                                                    // With OCR disabled in the profile, files with these
                                                    // image extensions are skipped. ".pcx" and ".ska"
                                                    // are listed twice, which does not change the
                                                    // FindIndex lookups.
                                                    List<string> ImageFileExtention = new List<string>();
                                                    ImageFileExtention.Add(".png");
                                                    ImageFileExtention.Add(".jpg");
                                                    ImageFileExtention.Add(".bmp");
                                                    ImageFileExtention.Add(".tif");
                                                    ImageFileExtention.Add(".gif");
                                                    ImageFileExtention.Add(".ico");
                                                    ImageFileExtention.Add(".tga");
                                                    ImageFileExtention.Add(".pcx");
                                                    ImageFileExtention.Add(".wbmp");
                                                    ImageFileExtention.Add(".wmf");
                                                    ImageFileExtention.Add(".jp2");
                                                    ImageFileExtention.Add(".jpc");
                                                    ImageFileExtention.Add(".pgx");
                                                    ImageFileExtention.Add(".pnm");
                                                    ImageFileExtention.Add(".ras");
                                                    ImageFileExtention.Add(".mng");
                                                    ImageFileExtention.Add(".ska");
                                                    ImageFileExtention.Add(".raw");
                                                    ImageFileExtention.Add(".psd");
                                                    ImageFileExtention.Add(".tiff");
                                                    ImageFileExtention.Add(".jpeg");
                                                    ImageFileExtention.Add(".pcx");
                                                    ImageFileExtention.Add(".ska");
                                                    ImageFileExtention.Add(".emf");

                                                    if (!string.IsNullOrEmpty(FilePath))
                                                    {
                                                        // contentType keeps the dot so it can be compared
                                                        // with the normalized mask list. fileExtension drops
                                                        // the dot for the numeric test below.
                                                        var contentType = FilePath.Substring(FilePath.LastIndexOf('.')).ToLower();
                                                        var fileExtension = FilePath.Substring(FilePath.LastIndexOf('.') + 1).ToLower();
                                                        int refIntValue = 0;
                                                        // A purely numeric extension such as ".001" bypasses
                                                        // the include and exclude mask. It still passes
                                                        // through the OCR image check below.
                                                        bool isNumberExtension = Int32.TryParse(fileExtension, out refIntValue);
                                                        if (!isNumberExtension)
                                                        {
                                                            // INCLUDE keeps only extensions found in the list
                                                            // and skips the rest. EXCLUDE skips extensions found
                                                            // in the list. Any other mode applies no mask. Both
                                                            // comparisons ignore case, and a skipped file gets
                                                            // no error row and no further log line.
                                                            if (objProfile.FileMask.Mode == Macro.INCLUDE)
                                                            {
                                                                if (maskExtensions.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {

                                                                }
                                                                else
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                            else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                                                            {
                                                                if (maskExtensions.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                        }
                                                        // OCREnabled is compared with 0 here and with 1
                                                        // below. Any other value neither skips images nor
                                                        // turns OCR on.
                                                        if (objProfile.FileMask.OCREnabled == 0)
                                                        {
                                                            if (ImageFileExtention.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    #endregion mask

                                                    bool isOCR = false;
                                                    if (objProfile.FileMask.OCREnabled == 1)
                                                    {
                                                        isOCR = true;
                                                    }

                                                    // The rescan returns a detail object that replaces
                                                    // the local one. The result and error fields read
                                                    // below come from that returned object.
                                                    dropBoxFileDetail = objDropBoxMain.ProcessValidFile_Main_RE(rest, objProfile, dataDiscovery, dbx, dropBoxFileDetail, strAccessToken, isOCR);

                                                    if (!dropBoxFileDetail.bIsSuccess)
                                                    {
                                                        // The success flag is reset here. The failure is
                                                        // recorded instead by the log line, the error row
                                                        // and the row deletion that follow.
                                                        dropBoxFileDetail.bIsSuccess = true;
                                                        WriteErrorLog("DropBox-Reclassification", dropBoxFileDetail.strErrorMessage.ToString() + dropBoxFileDetail.strFilePath,"",false,false);
                                                        ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not reclassify: " + dropBoxFileDetail.strErrorMessage, "Low");

                                                        // Deleting the stored sensitive-data row means a
                                                        // file that fails rescanning keeps no earlier
                                                        // findings in tblDropBoxSensitiveData.
                                                        string sqlCommandOfDeletePreviousSensitiveData = @"DELETE FROM [tblDropBoxSensitiveData]
                                                                WHERE FilePath = @FilePath";

                                                        ExecuteCommand(sqlCommandOfDeletePreviousSensitiveData, new SqlParameter("@FilePath", FilePath));
                                                    }
                                                    else
                                                    {


                                                        // The profile checksum is passed to TagIntoFile as
                                                        // the old checksum.
                                                        string OldChecksum = objProfile.ProfileChecksum.ToString();
                                                        // A metadata lookup confirms the file still exists.
                                                        // An empty result deletes the path's row and writes
                                                        // a not-found error row.
                                                        string strCreationTime = GetFileLastModifyTime(rest, FilePath, strAccessToken);
                                                        if(string.IsNullOrEmpty(strCreationTime))
                                                        {
                                                            string sqlCommandOfDeletePreviousSensitiveData = @"DELETE FROM [tblDropBoxSensitiveData]
                                                                WHERE FilePath = @FilePath";
                                                            ExecuteCommand(sqlCommandOfDeletePreviousSensitiveData, new SqlParameter("@FilePath", FilePath));
                                                            WriteErrorLog("DropBox-Reclassification", "Could not reclassify: Object could not be found  " + dropBoxFileDetail.strFilePath,"",false,false);
                                                            ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not reclassify: file could not be found.", "Low");


                                                        }
                                                        else if (!string.IsNullOrEmpty(dropBoxFileDetail.strFilePath) && !string.IsNullOrEmpty(dropBoxFileDetail.strTagSting) && !string.IsNullOrEmpty(dropBoxFileDetail.strTagCompliance) && !string.IsNullOrEmpty(dropBoxFileDetail.strDBTag) && !String.IsNullOrEmpty(OldChecksum) && !string.IsNullOrEmpty(strCreationTime))
                                                        {
                                                            // Tagging goes ahead only when all of these are
                                                            // non-empty: the path, the tag string, the
                                                            // compliance text, the database tag from the rescan,
                                                            // and the old checksum. Otherwise the file is left
                                                            // as it is, with no log line or error row.
                                                            WriteErrorLog("DropBox-Reclassification", "classified file path:  " + dropBoxFileDetail.strFilePath,"",false,false);
                                                            using (Tagging objTagfunc = new Tagging())
                                                            {
                                                                // The modify time is fetched again right before
                                                                // tagging. An empty result reports the file as not
                                                                // found and moves to the next path without touching
                                                                // the database.
                                                                string strModifyTime = GetFileLastModifyTime(rest, dropBoxFileDetail.strFilePath, strAccessToken);
                                                                if (string.IsNullOrEmpty(strModifyTime))
                                                                {
                                                                    WriteErrorLog("DropBox-Reclassification", "File not found","",false,false);
                                                                    ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not reclassify: file could not be found.", "Low");

                                                                    continue;
                                                                }
                                                                // The returned detail object replaces the current
                                                                // one before TagIntoFile and the success report read
                                                                // it.
                                                                dropBoxFileDetail = objDropBoxMain.GetDropBoxTagsCompressionfuntionForDB(dropBoxFileDetail);

                                                                DateTime dtobj = Convert.ToDateTime(strCreationTime);
                                                                // The new checksum is the Ticks value of the parsed
                                                                // modify time, so a file modified one second later
                                                                // gets a value 10,000,000 larger. The string is
                                                                // parsed back with the current culture.
                                                                string NewChecksum = dtobj.Ticks.ToString();

                                                                // The totals are packed as "<COUNT><MVT><RLT>": a
                                                                // count of 3, a monetary value of 150 and a risk
                                                                // level of 12 give "<3><150><12>". Only a true
                                                                // result leads to a success record.
                                                                if (objTagfunc.TagIntoFile(rest, dropBoxFileDetail, dropBoxFileDetail.strProfileID.ToString(), OldChecksum, NewChecksum, "<" + dropBoxFileDetail.COUNT + "><" + dropBoxFileDetail.MVT + "><" + dropBoxFileDetail.RLT + ">", strAccessToken))
                                                                {
                                                                    var currentTime1 = DateTime.Now;
                                                                    // Uses the same fixed "yyyy-MM-dd HH:mm:ss" layout
                                                                    // as the other timestamps here, in local time.
                                                                    dropBoxFileDetail.strLastClassifyTime = currentTime1.ToString("yyyy") + "-" + currentTime1.ToString("MM") + "-" + currentTime1.ToString("dd") + " " + currentTime1.ToString("HH") + ":" + currentTime1.ToString("mm") + ":" + currentTime1.ToString("ss");
                                                                    // Appends this file's success record to
                                                                    // strSuccessfileStack through the ref parameter and
                                                                    // returns the updated detail object.
                                                                    dropBoxFileDetail = objDropBoxMain.SuccessReportTempfuntionForDBRE(dropBoxFileDetail, ref strSuccessfileStack);
                                                                    WriteErrorLog("DropBox-Reclassification", "Reclassification data saved in local folder","",false,false);

                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                if (!string.IsNullOrEmpty(strSuccessfileStack))
                                                {
                                                    // Written once per group, after its file loop.
                                                    // Clearing the stack keeps the next group from
                                                    // writing these records again.
                                                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, DatasetName, ".DBxtmp");
                                                    strSuccessfileStack = string.Empty;
                                                    WriteErrorLog("DropBox-Reclassification", "Success records processed","",false,false);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // An error here is logged with the current path and
                                                // stops the rest of this group. The finally block
                                                // still disposes the client.
                                                WriteErrorLog("DropBox-Reclassification", "Error " + ex.Message + " " + FilePath, "", false, false);
                                            }


                                            finally
                                            {
                                                // The Dropbox client is disposed even when
                                                // processing throws. The exception itself is only
                                                // logged.
                                                dbx.Dispose();
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                }

                            }
                            else
                            {
                                // With no usable profile, one error row is written per distinct
                                // folder name in the group, taken from that folder's first entry.
                                // Entries sharing a folder get a single row.
                                var folderGroups = item.ToList().GroupBy(x => x.FolderName);

                                WriteErrorLog("DropBox-Reclassification", "No profile found with the same id or with the same Folder selected","",false,false);
                                foreach (var itemName in folderGroups)
                                {
                                    string serverName = itemName.ElementAt(0).ServerName;
                                    string fileName = itemName.ElementAt(0).FileName;
                                    string filePath = itemName.ElementAt(0).FilePath;
                                    string folderName = itemName.ElementAt(0).FolderName;
                                    string Id = itemName.ElementAt(0).FileId.ToString();
                                    ErrorReport(nProfileId, serverName, fileName, folderName, filePath, Id, "Could not reclassify: No matching profile found", "Low");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Same flow as ClassifySelectedDropbox, but it calls ProcessValidFile_Main and passes the
        /// raw modify-time string as the new checksum instead of its ticks.
        /// </summary>
        public void ClassifySelectedDropbox_test(List<DropBoxDeclassification> pDropBoxReclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
             // Logs under the same DropBox-Reclassification name as ClassifySelectedDropbox, so
             // both passes write to one log file.
             WriteErrorLog("DropBox-Reclassification","Reclassification function entered","",false,false);
            try
            {
                if (pDropBoxReclassificationDetail.Count > 0)
                {


                    string ServerName = string.Empty;
                    string FilePath = string.Empty;
                    string pProfileId = string.Empty;

                    int nProfileId = 0;
                    string DatasetName = "";
                    // The success stack is declared inside the non-empty branch here. It is still
                    // flushed and reset after each group.
                    var strSuccessfileStack = "";

                    #region Get Blocks At a Time

                    
                    // Grouping by path and taking the profile id and server from the list's first
                    // entry work as in the other pass, so every group uses those first-entry
                    // values.
                    var GroupbyFilePath = pDropBoxReclassificationDetail.ToList().GroupBy(x => x.FilePath);
                    WriteErrorLog("DropBox-Reclassification", "Profile ID: " + pDropBoxReclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: " + pDropBoxReclassificationDetail.Count, "", false, false);

                    foreach (var item in GroupbyFilePath)
                    {
                        FilePath = item.FirstOrDefault().FilePath;
                        pProfileId = pDropBoxReclassificationDetail.FirstOrDefault().ProfileId;

                        // A non-numeric profile id throws here, outside the per-group try, and the
                        // outermost catch ends the pass without logging.
                        nProfileId =int.Parse(pProfileId);

                        ServerName = pDropBoxReclassificationDetail.FirstOrDefault().ServerName;

                        WriteErrorLog("DropBox-Reclassification", "File Path: " + FilePath, "", false, false);
                        WriteErrorLog("DropBox-Reclassification", "Objects under the above Folder: " + item.Count(), "", false, false);

                        bool isProfileFound = false;

                        List<DropBoxDeclassification> NewlistOfClassifyObjectDetail = new List<DropBoxDeclassification>();

                        // Each entry of the group is copied field by field into a new list before
                        // processing.
                        for (int i = 0; i < item.Count(); i++)
                        {
                            DropBoxDeclassification objofClassifyObjFileDetail = new DropBoxDeclassification();
                            objofClassifyObjFileDetail.ContentType = item.ElementAt(i).ContentType;
                            objofClassifyObjFileDetail.FileId = item.ElementAt(i).FileId;
                            objofClassifyObjFileDetail.FolderName = item.ElementAt(i).FolderName;
                            objofClassifyObjFileDetail.ProfileId = item.ElementAt(i).ProfileId;                           
                            objofClassifyObjFileDetail.FolderPath = item.ElementAt(i).FolderPath;
                            objofClassifyObjFileDetail.FilePath = item.ElementAt(i).FilePath;
                            objofClassifyObjFileDetail.ServerName = item.ElementAt(i).ServerName;
                            objofClassifyObjFileDetail.FileName = item.ElementAt(i).FileName;
                            objofClassifyObjFileDetail.ObjectType = item.ElementAt(i).ObjectType;

                            NewlistOfClassifyObjectDetail.Add(objofClassifyObjFileDetail);
                        }

                        try
                        {
                            var matchingProfiles = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == nProfileId);
                            var objProfile = matchingProfiles.FirstOrDefault();

                            // Set before any ErrorReport or ExecuteCommand in this group, because
                            // those connect with this profile's database settings.
                            m_ObjProfile = objProfile;

                            if (objProfile != null)
                            {
                                DatasetName = objProfile.Name;
                                var sharefolders = objProfile.Dataset.Sharefolders;
                                // Same case-sensitive server match on the profile's share folders
                                // as in the other pass. A null Server throws, and the group is
                                // skipped.
                                var matchingFolders = sharefolders.Where(x => x.Server.Equals(ServerName));
                                if (matchingFolders.Count() != 0)
                                {
                                    isProfileFound = true;
                                }
                            }

                            if (isProfileFound)
                            {
                                WriteErrorLog("DropBox-Reclassification", "Profile Found with Folder selected in it","",false,false);
                                DataDiscovery dataDiscovery = new DataDiscovery(objProfile);


                                if(pDropBoxReclassificationDetail.Count > 0)
                                {
                                    // The dataset's Username value is used as the access token for
                                    // both clients.
                                    var strAccessToken = objProfile.Dataset.Username;
                                    var strTemplateID = string.Empty;
                                    try
                                    {
                                        // Read directly, with no emptiness check. A failure reads
                                        // the same property again in the catch.
                                        strTemplateID = objProfile.Dataset.TemplateId;
                                    }
                                    catch (Exception ex)
                                    {
                                        strTemplateID = objProfile.Dataset.TemplateId;
                                    }

                                    try
                                    {
                                        DDCDropBoxMain objDropBoxMain = new DDCDropBoxMain();
                                        DropBoxFileDetail dropBoxFileDetail = new DropBoxFileDetail();

                                        // A null REST session skips the group without a log line
                                        // or an error row.
                                        Chilkat.Rest rest = objDropBoxMain.ConnectDropBoxApp(strAccessToken);
                                        if (rest != null)
                                        {
                                            var dbx = new DropboxClient(strAccessToken);
                                            try
                                            {
                                                WriteErrorLog("DropBox-Reclassification", "Connection Created Successfully","",false,false);
                                                // Produces one group, because every copied entry
                                                // already shares a single path.
                                                var GroupbyFilePath1 = NewlistOfClassifyObjectDetail.ToList().GroupBy(x => x.FilePath);

                                                foreach (var item2 in GroupbyFilePath1)
                                                {

                                                    FilePath = item2.FirstOrDefault().FilePath;
                                                    string strFolderName = item2.ElementAt(0).FolderName;
                                                    string strFileName = item2.ElementAt(0).FileName;
                                                    WriteErrorLog("DropBox-Reclassification", "Processing File Name: " + strFileName,"",false,false);
                                                    #region mask

                                                    // The extension is everything from the last '.',
                                                    // lower-cased. A path without a '.' throws, and the
                                                    // catch below ends the group without logging.
                                                    dropBoxFileDetail.strFileExtention = FilePath.Substring(FilePath.LastIndexOf('.')).ToLower();
                                                    dropBoxFileDetail.strFolderName = strFolderName;
                                                    dropBoxFileDetail.strFolderPath = strFolderName;
                                                    dropBoxFileDetail.strFilePath = FilePath;
                                                    dropBoxFileDetail.strFileName = strFileName;
                                                    dropBoxFileDetail.strTemplateID = strTemplateID;
                                                    dropBoxFileDetail.strServerName = ServerName;
                                                    dropBoxFileDetail.strProfileID = int.Parse(pProfileId);
                                                    // A mask entry with one of these characters after
                                                    // its first position is treated as a wildcard and
                                                    // kept out of the extension list.
                                                    string WildCardString = "&?[]!-#*%";
                                                    List<string> LWildCard = new List<string>();
                                                    List<string> maskExtensions = new List<string>();

                                                    // Normalization matches the other pass: "*.pdf"
                                                    // becomes ".pdf" and "txt" becomes ".txt". Except
                                                    // removes only wildcard entries whose written form
                                                    // equals their normalized form, such as ".x?".
                                                    if (objProfile.FileMask.Mode == Macro.INCLUDE)
                                                    {
                                                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                                                        foreach (string value in objProfile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (value.StartsWith("*."))
                                                            {
                                                                maskExtensions.Add(value.TrimStart('*'));
                                                            }
                                                            else if (value.StartsWith("."))
                                                            {
                                                                maskExtensions.Add(value);
                                                            }
                                                            else
                                                            {
                                                                maskExtensions.Add("." + value);
                                                            }
                                                        }

                                                        maskExtensions = maskExtensions.Except(LWildCard).ToList();
                                                        
                                                    }
                                                    else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                                                    {
                                                        // The exclude list is built the same way. Only its
                                                        // use in the check below differs.
                                                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                                                        foreach (string value in objProfile.FileMask.Masks.FileTypes)
                                                        {
                                                            if (value.StartsWith("*."))
                                                            {
                                                                maskExtensions.Add(value.TrimStart('*'));
                                                            }
                                                            else if (value.StartsWith("."))
                                                            {
                                                                maskExtensions.Add(value);
                                                            }
                                                            else
                                                            {
                                                                maskExtensions.Add("." + value);
                                                            }
                                                        }
                                                        maskExtensions = maskExtensions.Except(LWildCard).ToList();
                                                    }

                                                    // Image extensions are checked only when OCR is off.
                                                    // This pass does not compute an OCR flag or pass one
                                                    // to the rescan.
                                                    List<string> ImageFileExtention = new List<string>();
                                                    ImageFileExtention.Add(".png");
                                                    ImageFileExtention.Add(".jpg");
                                                    ImageFileExtention.Add(".bmp");
                                                    ImageFileExtention.Add(".tif");
                                                    ImageFileExtention.Add(".gif");
                                                    ImageFileExtention.Add(".ico");
                                                    ImageFileExtention.Add(".tga");
                                                    ImageFileExtention.Add(".pcx");
                                                    ImageFileExtention.Add(".wbmp");
                                                    ImageFileExtention.Add(".wmf");
                                                    ImageFileExtention.Add(".jp2");
                                                    ImageFileExtention.Add(".jpc");
                                                    ImageFileExtention.Add(".pgx");
                                                    ImageFileExtention.Add(".pnm");
                                                    ImageFileExtention.Add(".ras");
                                                    ImageFileExtention.Add(".mng");
                                                    ImageFileExtention.Add(".ska");
                                                    ImageFileExtention.Add(".raw");
                                                    ImageFileExtention.Add(".psd");
                                                    ImageFileExtention.Add(".tiff");
                                                    ImageFileExtention.Add(".jpeg");
                                                    ImageFileExtention.Add(".pcx");
                                                    ImageFileExtention.Add(".ska");
                                                    ImageFileExtention.Add(".emf");

                                                    if (!string.IsNullOrEmpty(FilePath))
                                                    {
                                                        // contentType keeps the dot for the mask comparison,
                                                        // and fileExtension drops it for the numeric test.
                                                        var contentType = FilePath.Substring(FilePath.LastIndexOf('.')).ToLower();
                                                        var fileExtension = FilePath.Substring(FilePath.LastIndexOf('.') + 1).ToLower();
                                                        int refIntValue = 0;
                                                        // A numeric extension such as ".001" skips the mask
                                                        // check but still reaches the OCR image check.
                                                        bool isNumberExtension = Int32.TryParse(fileExtension, out refIntValue);
                                                        if (!isNumberExtension)
                                                        {
                                                            // INCLUDE skips extensions missing from the list,
                                                            // and EXCLUDE skips those in it. Comparisons ignore
                                                            // case, and skipped files leave no error row.
                                                            if (objProfile.FileMask.Mode == Macro.INCLUDE)
                                                            {
                                                                if (maskExtensions.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {

                                                                }
                                                                else
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                            else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                                                            {
                                                                if (maskExtensions.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                                {
                                                                    continue;
                                                                }
                                                            }
                                                        }
                                                        // Only an OCREnabled of exactly 0 skips image files.
                                                        if (objProfile.FileMask.OCREnabled == 0)
                                                        {
                                                            if (ImageFileExtention.FindIndex(x => x.Equals(contentType, StringComparison.OrdinalIgnoreCase)) != -1)
                                                            {
                                                                continue;
                                                            }
                                                        }
                                                    }
                                                    #endregion mask

                                                    // ProcessValidFile_Main takes no OCR flag, unlike
                                                    // the call in the other pass.
                                                    dropBoxFileDetail = objDropBoxMain.ProcessValidFile_Main(rest, objProfile, dataDiscovery, dbx, dropBoxFileDetail, strAccessToken);

                                                    // A failed rescan writes an error row with a fixed
                                                    // not-found message. Unlike the other pass, the
                                                    // stored sensitive-data row is kept and no log line
                                                    // is written.
                                                    if (!dropBoxFileDetail.bIsSuccess)
                                                    {
                                                        dropBoxFileDetail.bIsSuccess = true;
                                                        ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not reclassify: file could not be found.", "Low");

                                                    }
                                                    else
                                                    {

                                                        // The profile checksum serves as the old checksum
                                                        // for TagIntoFile.
                                                        string OldChecksum = objProfile.ProfileChecksum.ToString();
                                                        // A single modify-time lookup. Its result is both
                                                        // the existence check and the value later passed to
                                                        // TagIntoFile.
                                                        string strCreationTime = GetFileLastModifyTime(rest, FilePath, strAccessToken);
                                                        if(string.IsNullOrEmpty(strCreationTime))
                                                        {
                                                            // A file that no longer answers the metadata request
                                                            // loses its stored row and gets a not-found error
                                                            // row.
                                                            string sqlCommandOfDeletePreviousSensitiveData = @"DELETE FROM [tblDropBoxSensitiveData]
                                                                WHERE FilePath = @FilePath";
                                                            ExecuteCommand(sqlCommandOfDeletePreviousSensitiveData, new SqlParameter("@FilePath", FilePath));
                                                            ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not reclassify: file could not be found.", "Low");


                                                        }
                                                        else if (!string.IsNullOrEmpty(dropBoxFileDetail.strFilePath) && !string.IsNullOrEmpty(dropBoxFileDetail.strTagSting) && !string.IsNullOrEmpty(dropBoxFileDetail.strTagCompliance) && !string.IsNullOrEmpty(dropBoxFileDetail.strDBTag) && !String.IsNullOrEmpty(OldChecksum) && !string.IsNullOrEmpty(strCreationTime))
                                                        {
                                                            // Tagging happens only when the path, the tag
                                                            // string, the compliance text, the database tag and
                                                            // the old checksum are all non-empty.
                                                            WriteErrorLog("DropBox-Reclassification", "classified file path:  " + dropBoxFileDetail.strFilePath,"",false,false);
                                                            using (Tagging objTagfunc = new Tagging())
                                                            {

                                                                // No second modify-time lookup is made before
                                                                // tagging here. The earlier strCreationTime is
                                                                // reused.
                                                                dropBoxFileDetail = objDropBoxMain.GetDropBoxTagsCompressionfuntionForDB(dropBoxFileDetail);

                                                                // Totals are packed as "<COUNT><MVT><RLT>", as in
                                                                // the other pass. Only a true result creates a
                                                                // success record.
                                                                if (objTagfunc.TagIntoFile(rest, dropBoxFileDetail, dropBoxFileDetail.strProfileID.ToString(), OldChecksum, strCreationTime, "<" + dropBoxFileDetail.COUNT + "><" + dropBoxFileDetail.MVT + "><" + dropBoxFileDetail.RLT + ">", strAccessToken))
                                                                {
                                                                    var currentTime1 = DateTime.Now;
                                                                    // Fixed "yyyy-MM-dd HH:mm:ss" layout in local time,
                                                                    // with literal separators.
                                                                    dropBoxFileDetail.strLastClassifyTime = currentTime1.ToString("yyyy") + "-" + currentTime1.ToString("MM") + "-" + currentTime1.ToString("dd") + " " + currentTime1.ToString("HH") + ":" + currentTime1.ToString("mm") + ":" + currentTime1.ToString("ss");
                                                                    // Adds this file's record to the stack through the
                                                                    // ref parameter.
                                                                    dropBoxFileDetail = objDropBoxMain.SuccessReportTempfuntionForDBRE(dropBoxFileDetail, ref strSuccessfileStack);
                                                                    WriteErrorLog("DropBox-Reclassification", "Reclassification data saved in local folder","",false,false);

                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                if (!string.IsNullOrEmpty(strSuccessfileStack))
                                                {
                                                    // Flushed once per group, then cleared so the
                                                    // records are not written twice.
                                                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, DatasetName, ".DBxtmp");
                                                    strSuccessfileStack = string.Empty;
                                                    WriteErrorLog("DropBox-Reclassification", "Success records processed","",false,false);
                                                }

                                            }
                                            catch (Exception ex)
                                            {

                                            }
                                            finally
                                            {
                                                // Disposed even when processing threw. In this pass
                                                // the exception is neither logged nor rethrown.
                                                dbx.Dispose();
                                            }

                                        }
                                    }
                                    catch (Exception ex)
                                    {

                                    }
                                }

                            }
                            else
                            {
                                // No usable profile: one error row per distinct folder name in the
                                // group.
                                var folderGroups = item.ToList().GroupBy(x => x.FolderName);

                                WriteErrorLog("DropBox-Reclassification", "No profile found with the same id or with the same Folder selected","",false,false);

                                foreach (var itemName in folderGroups)
                                {
                                    string serverName = itemName.ElementAt(0).ServerName;
                                    string fileName = itemName.ElementAt(0).FileName;
                                    string filePath = itemName.ElementAt(0).FilePath;
                                    string folderName = itemName.ElementAt(0).FolderName;
                                    string Id = itemName.ElementAt(0).FileId.ToString();
                                    ErrorReport(nProfileId, serverName, fileName, folderName, filePath, Id, "Could not reclassify: No matching profile found", "Low");
                                }

                            }
                        }
                        catch (Exception ex)
                        {

                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Appends the 24 image extensions used by the OCR checks to the given list without
        /// clearing it, so a second call doubles the entries. ".pcx" and ".ska" are added twice
        /// each.
        /// </summary>
        public void FillImageFileExtention(ref List<string> ImageFileExtention)
        {
            ImageFileExtention.Add(".png");
            ImageFileExtention.Add(".jpg");
            ImageFileExtention.Add(".bmp");
            ImageFileExtention.Add(".tif");
            ImageFileExtention.Add(".gif");
            ImageFileExtention.Add(".ico");
            ImageFileExtention.Add(".tga");
            ImageFileExtention.Add(".pcx");
            ImageFileExtention.Add(".wbmp");
            ImageFileExtention.Add(".wmf");
            ImageFileExtention.Add(".jp2");
            ImageFileExtention.Add(".jpc");
            ImageFileExtention.Add(".pgx");
            ImageFileExtention.Add(".pnm");
            ImageFileExtention.Add(".ras");
            ImageFileExtention.Add(".mng");
            ImageFileExtention.Add(".ska");
            ImageFileExtention.Add(".raw");
            ImageFileExtention.Add(".psd");
            ImageFileExtention.Add(".tiff");
            ImageFileExtention.Add(".jpeg");
            ImageFileExtention.Add(".pcx");
            ImageFileExtention.Add(".ska");
            ImageFileExtention.Add(".emf");
        }
        #endregion
        public string ErrorString = "";
        /// <summary>
        /// Inserts one row into tblDropBoxErrorInfo for a file that could not be processed.
        /// ClassifierType, SiteCollectionURL, WebURL, ListName and ObjectType are written as empty
        /// Unicode literals. AgentServer is this machine's name, and ErrorTime is local time as
        /// "yyyy-MM-dd HH:mm:ss" text. Database errors are logged by ExecuteCommand under
        /// DropBoxSQL. This catch only sees failures before that call and logs them under ODSQL.
        /// </summary>
        private void ErrorReport(int nProfileId, string pServerName, string pFileName, string pFolderName, string pFilePath, string pId, string ErrorMsg, string Criticality)
        {
            try
            {
                System.DateTime dt = System.DateTime.Now;
                // The separators are literal strings, so the stored text does not depend on the
                // culture's date or time separators.
                string strErrorTime = dt.ToString("yyyy") + "-" + dt.ToString("MM") + "-" + dt.ToString("dd") + " " + dt.ToString("HH") + ":" + dt.ToString("mm") + ":" + dt.ToString("ss");

                string sqlstr2 = "INSERT INTO [tblDropBoxErrorInfo] (ProfileId,ServerName,ClassifierType,AgentServer,FileName,FolderName,FilePath,FileNameId,SiteCollectionURL,WebURL,ListName,ObjectType,ErrorMessage,ErrorTime,Criticality) Values (@ProfileId, @ServerName, N'', @AgentServer, @FileName, @FolderName, @FilePath, @FileNameId, N'', N'', N'', N'', @ErrorMessage, @ErrorTime, @Criticality)";
                // Values are bound as parameters, so quotes in file or folder names need no
                // escaping. A null string argument leaves a parameter with a null value, which
                // ADO.NET does not send as DBNull, so the insert fails and is only logged.
                ExecuteCommand(sqlstr2,
                    new SqlParameter("@ProfileId", nProfileId),
                    new SqlParameter("@ServerName", pServerName),
                    new SqlParameter("@AgentServer", System.Environment.MachineName),
                    new SqlParameter("@FileName", pFileName),
                    new SqlParameter("@FolderName", pFolderName),
                    new SqlParameter("@FilePath", pFilePath),
                    new SqlParameter("@FileNameId", pId),
                    new SqlParameter("@ErrorMessage", ErrorMsg),
                    new SqlParameter("@ErrorTime", strErrorTime),
                    new SqlParameter("@Criticality", Criticality));


            }
            catch (Exception ex)
            {
                WriteErrorLog("ODSQL", "Error " + ex.Message,"",false,false);
            }
        }

        /// <summary>
        /// Splits a semicolon-separated list exactly as written, keeping empty items and spaces:
        /// "a;b;" gives "a", "b" and "". A null input throws inside the try and returns an empty
        /// list.
        /// </summary>
        public List<string> GetPatternInList(string strPatternList)
        {
            List<string> result = new List<string>();
            try
            {
                result = strPatternList.Split(';').ToList();
            }
            catch (Exception ex)
            {
            }

            return result;
        }

        /// <summary>
        /// Removes the selected patterns from each file's stored classification. For each path it
        /// reads the file's tags and its stored ReservedStr2 tag, and drops every pattern named in
        /// the selected content types. It recomputes the totals from the patterns that remain, then
        /// retags the file and updates its database row. When no pattern remains, it deletes the
        /// row and writes a tag with empty values instead. Exceptions are swallowed per group or
        /// for the whole pass.
        /// </summary>
        public void DeClassifyODDropBox(List<DropBoxDeclassification> pDropBoxDeclassificationDetail, Lazy<List<Profile>> pProfileList)
        {
            try
            {
                WriteErrorLog("DropBox-Declassification", "Declassification function entered","",false,false);

                if (pDropBoxDeclassificationDetail.Count > 0)
                {
                    // FirstOrDefault is safe here because the count was checked above.
                    WriteErrorLog("DropBox-Declassification", "Profile ID: " + pDropBoxDeclassificationDetail.FirstOrDefault().ProfileId + " and Object Count: "+ pDropBoxDeclassificationDetail.Count,"",false,false);
                    // One group per file path, so all content types selected for a file are
                    // removed in a single retagging.
                    var GroupbyFilePath = pDropBoxDeclassificationDetail.ToList().GroupBy(x => x.FilePath);

                    foreach (var item in GroupbyFilePath)
                    {
                        var FilePath = item.FirstOrDefault().FilePath;
                        WriteErrorLog("DropBox-Declassification", "File Path: " + FilePath,"",false,false);
                        WriteErrorLog("DropBox-Declassification", "Objects under the above Folder: " + item.Count(),"",false,false);
                        // Server and profile id come from the list's first entry for every group,
                        // not from the group's own entries.
                        string ServerName = pDropBoxDeclassificationDetail.FirstOrDefault().ServerName;
                        string pProfileId = pDropBoxDeclassificationDetail.FirstOrDefault().ProfileId;

                        // A non-numeric id throws outside the per-group try and silently ends the
                        // whole pass.
                        int nProfileId = int.Parse(pProfileId);
                        bool isProfileFound = false;

                        List<DropBoxDeclassification> NewlistOfClassifyObjectDetail = new List<DropBoxDeclassification>();

                        // Copies the group's entries into new objects before they are regrouped
                        // and processed.
                        for (int i = 0; i < item.Count(); i++)
                        {
                            DropBoxDeclassification objofClassifyObjFileDetail = new DropBoxDeclassification();
                            objofClassifyObjFileDetail.ContentType = item.ElementAt(i).ContentType;
                            objofClassifyObjFileDetail.FileId = item.ElementAt(i).FileId;
                            objofClassifyObjFileDetail.FolderName = item.ElementAt(i).FolderName;
                            objofClassifyObjFileDetail.ProfileId = item.ElementAt(i).ProfileId;
                            objofClassifyObjFileDetail.ServerName = item.ElementAt(i).ServerName;
                            objofClassifyObjFileDetail.FilePath = item.ElementAt(i).FilePath;
                            objofClassifyObjFileDetail.FolderPath = item.ElementAt(i).FolderPath;
                            objofClassifyObjFileDetail.FileName = item.ElementAt(i).FileName;
                            objofClassifyObjFileDetail.ObjectType = item.ElementAt(i).ObjectType;
                            NewlistOfClassifyObjectDetail.Add(objofClassifyObjFileDetail);
                        }

                        try
                        {
                            // The profile is matched on the numeric id. FirstOrDefault takes the
                            // first match if ids repeat.
                            var matchingProfiles = pProfileList.Value.AsEnumerable().Where(profile => profile.ProfileID == nProfileId);
                            var objProfile = matchingProfiles.FirstOrDefault();

                            if (objProfile != null)
                            {
                                var sharefolders = objProfile.Dataset.Sharefolders;
                                // Same case-sensitive server comparison as in the reclassification
                                // passes.
                                var matchingFolders = sharefolders.Where(x => x.Server.Equals(ServerName));
                                if (matchingFolders.Count() != 0)
                                {
                                    isProfileFound = true;
                                    WriteErrorLog("DropBox-Declassification", "Profile found with File selected in it","",false,false);
                                }
                            }

                            // Fallback search: every profile is scanned for a share folder whose
                            // FolderPath equals the file path exactly and case-sensitively. The
                            // first such profile is used. A share folder that merely contains the
                            // file does not match.
                            if (!isProfileFound)
                            {
                                var allProfiles = pProfileList.Value.AsEnumerable();
                                WriteErrorLog("DropBox-Declassification", "Profile with above ID and Folder selected not found. Fetching in other profiles","",false,false);
                                foreach (var profile in allProfiles)
                                {
                                    // Stops scanning profiles once one has matched. The inner
                                    // break only leaves the folder loop.
                                    if (isProfileFound)
                                        break;
                                    foreach (var folder in profile.Dataset.Sharefolders)
                                    {
                                        if (folder.FolderPath == FilePath)
                                        {
                                            //based on folder path
                                            objProfile = profile;
                                            isProfileFound = true;
                                            WriteErrorLog("DropBox-Declassification", "Folder selected in another profile with ID: " + profile.ProfileID,"",false,false);
                                            break;
                                        }
                                    }
                                }

                            }
                            // The matched profile, or the one the fallback search found, is
                            // stored in a field because GetCentralDbConnString reads its
                            // connection settings from there. This must happen before any
                            // database call in this group.
                            m_ObjProfile = objProfile;

                            // When neither search finds a profile, the group ends with no log line
                            // beyond the ones above and no error row.
                            if (isProfileFound)
                            {

                                WriteErrorLog("DropBox-Declassification", "Profile matched","",false,false);
                                // The dataset's Username value is used as the access token.
                                var strAccessToken = objProfile.Dataset.Username;
                                var strTemplateID = string.Empty;
                                try
                                {
                                    // Whether or not the id contains "ptid:", and also in the
                                    // catch, the same TemplateId property is read, so the result
                                    // is always the profile's template id.
                                    strTemplateID = objProfile.Dataset.TemplateId;
                                    if (!strTemplateID.Contains("ptid:"))
                                    {
                                        strTemplateID = objProfile.Dataset.TemplateId;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    strTemplateID = objProfile.Dataset.TemplateId;
                                }
                                WriteErrorLog("DropBox-Declassification", "Password: " + strTemplateID,"",false,false);
                                DDCDropBoxMain objDropBoxMain = new DDCDropBoxMain();
                                DropBoxFileDetail dropBoxFileDetail = new DropBoxFileDetail();

                                // A null REST session skips the group silently.
                                Chilkat.Rest rest = objDropBoxMain.ConnectDropBoxApp(strAccessToken);
                                if (rest != null)
                                {
                                    WriteErrorLog("DropBox-Declassification", "Connection created Successfully","",false,false);
                                    // Produces one group, because all copied entries share one
                                    // path.
                                    var GroupbyFilePath1 = NewlistOfClassifyObjectDetail.ToList().GroupBy(x => x.FilePath);

                                    foreach (var item2 in GroupbyFilePath1)
                                    {
                                        // A new detail object is created for each path, so no
                                        // values carry over from an earlier file.
                                        dropBoxFileDetail = new DropBoxFileDetail();
                                        string strFilePath = item2.ElementAt(0).FilePath;
                                        string strFileName = item2.ElementAt(0).FileName;
                                        WriteErrorLog("Dropbox-Declassification", "Declassifying: " + strFileName,"",false,false);
                                        dropBoxFileDetail.strFileID = item2.ElementAt(0).FileId;
                                        dropBoxFileDetail.strFileName = item2.ElementAt(0).FileName;
                                        dropBoxFileDetail.strFilePath = item2.ElementAt(0).FilePath;
                                        dropBoxFileDetail.strFolderName = item2.ElementAt(0).FolderName;                                        
                                        dropBoxFileDetail.strServerName = item2.ElementAt(0).ServerName;
                                        dropBoxFileDetail.strTemplateID = strTemplateID;
                                        dropBoxFileDetail.strProfileID = objProfile.ProfileID;
                                        List<string> selectedContentTypes = new List<string>();
                                        List<string> templateNames = new List<string>();
                                        List<string> remainingPatternNames = new List<string>();
                                        Dictionary<string, string> fileTags = new Dictionary<string, string>();

                                        // Every entry for the path adds its ContentType. These
                                        // names are the patterns to drop from the file's tag.
                                        for (int counti = 0; counti < item2.Count(); counti++)
                                        {
                                            selectedContentTypes.Add(item2.ElementAt(counti).ContentType);
                                        }
                                        using (Tagging objTagfunc = new Tagging())
                                        {
                                            string existingTag = "";

                                            // A missing file is reported, its stored row is
                                            // deleted, and the loop moves to the next path.
                                            string strModifyTime = GetFileLastModifyTime(rest, dropBoxFileDetail.strFilePath, strAccessToken);
                                            if (string.IsNullOrEmpty(strModifyTime))
                                            {
                                                WriteErrorLog("DropBox-Declassification", "File not found","",false,false);
                                                ErrorReport(nProfileId, dropBoxFileDetail.strServerName, dropBoxFileDetail.strFileName, dropBoxFileDetail.strFolderName, FilePath, dropBoxFileDetail.strFileID.ToString(), "Could not declassify: file could not be found.", "Low");
                                                string sqlCommandOfDeletePreviousSensitiveData = @"DELETE FROM [tblDropBoxSensitiveData]
                                                                WHERE FilePath = @FilePath";

                                                // Deletes by the outer group's FilePath. That equals
                                                // this entry's path, because both groupings use
                                                // FilePath.
                                                ExecuteCommand(sqlCommandOfDeletePreviousSensitiveData, new SqlParameter("@FilePath", FilePath));
                                                continue;
                                            }

                                            try
                                            {
                                                // Tags are read from the file itself. The SysazoTag3
                                                // entry among them is used below as a counter.
                                                fileTags = objTagfunc.GetTagFromFile(rest, dropBoxFileDetail, strAccessToken);
                                                // The stored row is matched on folder name, server,
                                                // file id, path and file name together. If any of
                                                // them has changed, no row is found, existingTag
                                                // stays empty, and the file is skipped further down.
                                                var sqlCommandOfSensitiveData = @"select ReservedStr2 from tblDropBoxSensitiveData 
		                                                           where  (FolderName = @FolderName 
		                                                           and ServerName = @ServerName and FileNameId = @FileNameId 
		                                                           and FilePath = @FilePath
		                                                           and FileName = @FileName )";

                                                DropBoxFileData storedData = ExecuteCommand_GetData(sqlCommandOfSensitiveData,
                                                    new SqlParameter("@FolderName", dropBoxFileDetail.strFolderName),
                                                    new SqlParameter("@ServerName", dropBoxFileDetail.strServerName),
                                                    new SqlParameter("@FileNameId", dropBoxFileDetail.strFileID),
                                                    new SqlParameter("@FilePath", dropBoxFileDetail.strFilePath),
                                                    new SqlParameter("@FileName", dropBoxFileDetail.strFileName));
                                                existingTag = storedData.existingTag;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Any failure while reading the file tags or the
                                                // stored row deletes the path's row and skips the
                                                // file.
                                                var sqlstr = "delete from [tblDropBoxSensitiveData] where FilePath = @FilePath";
                                                ExecuteCommand(sqlstr, new SqlParameter("@FilePath", strFilePath));
                                                continue;

                                            }

                                            // Counter taken from SysazoTag3. It stays 0 when the
                                            // tag value is empty or not a number.
                                            long lTempOldNoLevel = 0;

                                            string pTempField3 = string.Empty;
                                            // The indexer throws KeyNotFoundException if the file
                                            // has no SysazoTag3 entry. The outer try then skips
                                            // the whole remaining group.
                                            if (!string.IsNullOrEmpty(fileTags["SysazoTag3"].ToString()))
                                            {
                                                pTempField3 = fileTags["SysazoTag3"];
                                                try
                                                {
                                                    // A SysazoTag3 value that is not a number resets the
                                                    // counter to 0.
                                                    lTempOldNoLevel = long.Parse(pTempField3);
                                                }
                                                catch (Exception ex)
                                                {
                                                    lTempOldNoLevel = 0;
                                                }
                                            }
                                            else
                                            {
                                                pTempField3 = string.Empty;
                                            }

                                            WriteErrorLog("Dropbox-Declassification", "Existing Tag retrieved","",false,false);
                                            // The stored tag may carry text before the pattern
                                            // set. Only the part from "*ps" onward is kept, so
                                            // that GetDBxTag receives the pattern block. A file
                                            // with no stored row or no pattern set is skipped.
                                            if (string.IsNullOrEmpty(existingTag) || existingTag.IndexOf("*ps") < 0)
                                                continue;
                                            // For "xyz*ps<data>", IndexOf returns 3 and the kept
                                            // text is "*ps<data>". Only the first "*ps" counts.
                                            existingTag = existingTag.Substring(existingTag.IndexOf("*ps"));

                                            // GetDBxTag's result is the XML that the serializer
                                            // below reads.
                                            string tag = objTagfunc.GetDBxTag(existingTag);
                                            string strTaggingCompliance = "";
                                            string strTagging = null;

                                            PatternDRxDDCSet pts = null;
                                            Dictionary<string, PatternElement> tempPatterns = new Dictionary<string, PatternElement>();

                                            XmlRootAttribute xRoot = new XmlRootAttribute();
                                            // Line breaks are removed before deserializing. The
                                            // XML root element must be named "ps" to match the
                                            // root attribute set below.
                                            tag = tag.Replace("\n", "");
                                            tag = tag.Replace("\r", "");

                                            xRoot.ElementName = "ps";
                                            xRoot.IsNullable = true;
                                            List<PatternDRxDDC> allPatterns;

                                            // A serializer with a custom root is built for every
                                            // file. XML that does not fit PatternDRxDDCSet throws
                                            // InvalidOperationException, and the group catch ends
                                            // processing of this path.
                                            XmlSerializer serializer = new XmlSerializer(typeof(PatternDRxDDCSet), xRoot);
                                            using (StringReader reader = new StringReader(tag))
                                            {
                                                pts = (PatternDRxDDCSet)serializer.Deserialize(reader);
                                                allPatterns = pts.PatternsSP.ToList();
                                                // Iterate over a copy of the pattern list so that
                                                // removing from allPatterns inside the loop does not
                                                // disturb the enumeration. A pattern whose name is
                                                // among the selected content types is dropped. Every
                                                // other pattern's name is recorded in remainingPatternNames and
                                                // later joined into ClassificationType.
                                                foreach (var item3 in pts.PatternsSP.ToList())
                                                {
                                                    // The comparison is exact and case-sensitive against
                                                    // the selected ContentType strings.
                                                    if (selectedContentTypes.Contains(item3.Name))
                                                    {
                                                        allPatterns.Remove(item3);
                                                    }
                                                    else
                                                    {
                                                        remainingPatternNames.Add(item3.Name);
                                                    }
                                                }
                                            }
                                            // Risk and monetary totals are weighted by each
                                            // pattern's count, while the count total is a plain
                                            // sum.
                                            long TotalRiskLevel = 0;
                                            long TotalMonetaryValue = 0;
                                            long TotalCount = 0;
                                            // One PatternElement variable is reused for every
                                            // pattern. It is a struct, so each dictionary entry
                                            // holds its own copy of that pattern's values.
                                            PatternElement patternElement = new PatternElement();

                                            foreach (var item3 in allPatterns)
                                            {
                                                if (!string.IsNullOrEmpty(item3.Name))
                                                {
                                                    patternElement.RiskLevel = item3.RiskLevel;
                                                    patternElement.Confidence = item3.Confidence;
                                                    patternElement.count = item3.Count;
                                                    patternElement.Monetary = item3.Monetary;

                                                    // A repeated pattern name keeps only its first
                                                    // entry, and only that entry adds to the totals. A
                                                    // pattern with an empty name is ignored.
                                                    if (!tempPatterns.ContainsKey(item3.Name))
                                                    {
                                                        tempPatterns.Add(item3.Name, patternElement);
                                                        // Patterns A (risk 2, count 3, monetary 10) and B
                                                        // (risk 5, count 1, monetary 0) give a risk total of
                                                        // 2×3 + 5×1 = 11, a monetary total of 3×10 = 30 and
                                                        // a count total of 4.
                                                        TotalRiskLevel = TotalRiskLevel + (patternElement.RiskLevel * patternElement.count);
                                                        TotalMonetaryValue = TotalMonetaryValue + (patternElement.Monetary * patternElement.count);
                                                        TotalCount += patternElement.count;
                                                    }
                                                }
                                            }

                                            // When every pattern was removed, no tag string is
                                            // built. The row is deleted, and the file is retagged
                                            // with an empty new checksum and empty totals text.
                                            if (tempPatterns.Count != 0)
                                            {
                                                strTagging = objTagfunc.GetSerializeString(tempPatterns, false);
                                            }
                                            else
                                            {
                                                // Deletes by the group path, which is the same value
                                                // as strFilePath.
                                                var sqlstr = "DELETE FROM [tblDropBoxSensitiveData]\r\n                                                                WHERE FilePath = @FilePath";
                                                ExecuteCommand(sqlstr, new SqlParameter("@FilePath", FilePath));

                                                using (Tagging objTagfunc1 = new Tagging())
                                                {
                                                    var OldChecksum = objProfile.ProfileChecksum;
                                                    // Only the log line depends on TagIntoFile's result.
                                                    // The file is skipped either way.
                                                    if (objTagfunc1.TagIntoFile(rest, dropBoxFileDetail, dropBoxFileDetail.strProfileID.ToString(), OldChecksum.ToString(), "", "", strAccessToken))
                                                        WriteErrorLog("DropBox-Declassification", "Delete Tag","",false,false);
                                                }
                                                WriteErrorLog("DropBox-Declassification", "Delete File","",false,false);

                                                continue;

                                            }

                                            string strTemplateTags = "";
                                            string strTemplateNames = "";
                                            string checksum = objProfile.ProfileChecksum.ToString();
                                            // A template is listed once if any pattern in any of
                                            // its tags is still present. The break after the first
                                            // hit leaves only the pattern loop. The Contains check
                                            // on strTemplateTags keeps a name from being added
                                            // twice across tags.
                                            foreach (var template in objProfile.Templates.TemplateList)
                                            {
                                                foreach (var tag2 in template.Tags.TagList)
                                                {
                                                    foreach (var pattern in tag2.Patterns.PatternList)
                                                    {
                                                        if (tempPatterns.ContainsKey(pattern.Name))
                                                        {
                                                            var templateName =
                                                                "<t>" + template.Name + "</t>";
                                                            if (!strTemplateTags.Contains(templateName))
                                                            {
                                                                strTemplateTags += templateName;
                                                                templateNames.Add(template.Name);

                                                            }
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            // Templates T1 and T2 give "T1;T2". The remaining
                                            // pattern names are joined the same way on the next
                                            // line.
                                            strTemplateNames = String.Join(";", templateNames);
                                            // remainingPatternNames holds every pattern that was
                                            // not selected, in tag order, including repeated names
                                            // that tempPatterns stored only once.
                                            strTaggingCompliance = String.Join(";", remainingPatternNames);
                                            dropBoxFileDetail.COUNT = TotalCount.ToString();
                                            dropBoxFileDetail.MVT = TotalMonetaryValue.ToString();
                                            dropBoxFileDetail.RLT = TotalRiskLevel.ToString();

                                            #region Tagging

                                            // The counter read from SysazoTag3 is advanced twice.
                                            // For example, a stored 5 becomes 7, and that value is
                                            // passed to TagIntoFile as the new checksum.
                                            lTempOldNoLevel++;
                                            pTempField3 = lTempOldNoLevel.ToString();
                                            WriteErrorLog("DropBox-Declassification", "OldChecksum:" + pTempField3, "", false, false);
                                            lTempOldNoLevel++;
                                            pTempField3 = lTempOldNoLevel.ToString();
                                            WriteErrorLog("DropBox-Declassification", "NewChecksum:" + pTempField3, "", false, false);
                                            WriteErrorLog("DropBox-Declassification", "Modified tag prepared","",false,false);
                                            using (Tagging objTagfunc2 = new Tagging())
                                            {
                                                // The old checksum is the profile checksum, and the
                                                // new one is the advanced counter. The database row
                                                // is updated only when the file tag was written.
                                                if (objTagfunc2.TagIntoFile(rest, dropBoxFileDetail, dropBoxFileDetail.strProfileID.ToString(), checksum, pTempField3, "<" + dropBoxFileDetail.COUNT + "><" + dropBoxFileDetail.MVT + "><" + dropBoxFileDetail.RLT + ">", strAccessToken))
                                                {
                                                    // The update runs inside a T-SQL TRY/CATCH with an
                                                    // empty CATCH block. Most errors raised by the
                                                    // update are therefore caught on the server, never
                                                    // reach ExecuteCommand, and are not logged.
                                                    var sqlCommand1 = @" 
                                                                    begin try
			                                                                    update tblDropBoxSensitiveData set  
					                                                                    ClassificationType = @ClassificationType, 
					                                                                    PropertyValue = @PropertyValue, 
					                                                                    ReservedInt1 = @ReservedInt1,
                                                                                        ReservedInt2 = @ReservedInt2, 
                                                                                        ReservedStr1 = @ReservedStr1,
                                                                                        ReservedStr2 = @ReservedStr2
					                                                                    where  (FilePath = @FilePath)
		                                                                    end try
	                                                                    begin catch
	                                                                    end catch";
                                                    // PropertyValue gets the risk total as text,
                                                    // ReservedInt1 the count, ReservedInt2 the monetary
                                                    // total and ReservedStr1 the template names.
                                                    // ReservedStr2 gets the tag re-encoded by
                                                    // GetDBxTag2. Rows are matched on FilePath alone.
                                                    ExecuteCommand(sqlCommand1,
                                                        new SqlParameter("@ClassificationType", strTaggingCompliance),
                                                        new SqlParameter("@PropertyValue", TotalRiskLevel.ToString()),
                                                        new SqlParameter("@ReservedInt1", TotalCount),
                                                        new SqlParameter("@ReservedInt2", TotalMonetaryValue),
                                                        new SqlParameter("@ReservedStr1", strTemplateNames),
                                                        new SqlParameter("@ReservedStr2", objTagfunc.GetDBxTag2(strTagging)),
                                                        new SqlParameter("@FilePath", strFilePath));
                                                    WriteErrorLog("DropBox-Declassification", "Compleated","",false,false);
                                                }
                                            }
                                            #endregion Tagging
                                        }
                                    }
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }

            catch (Exception ex)
            {

            }
        }
        #endregion
    }
}
