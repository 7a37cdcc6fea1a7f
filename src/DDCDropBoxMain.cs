/*
 * Scans the content of Dropbox team folders named in a classification profile.
 * StartDropBoxClassification sets up the extension lists, the SQL database and a connected Chilkat
 * Rest. ClassificationStartWithParallelTasking then walks each folder through the recursive,
 * cursor-paged EnumerateAllfilesAndSubFolders. ClassifySelectedFile downloads, scans and re-tags a
 * file when the profile checksum is higher than, or its server-modified time differs from, the
 * values in its LAS_Tags property group. Results become text records in success and failed stacks,
 * which are written to .DBxtmp files in batches and again at the end of the run.
 * StopDropBoxClassification clears bContinueLooping, which each stage of the walk checks.
 */
#region Used NameSpace
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using XMLManager;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Reflection;
using SysazoDDCPro;
using Chilkat;
using System.Threading.Tasks;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.Sharing;
using Dropbox.Api.Users;
using Dropbox.Api.FileProperties;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Dropbox.Api.Team;
#endregion

namespace DDCDropBox
{
    #region Class

    /// <summary>
    /// Class to create DDCDropbox Dll.
    /// </summary>
    public class DDCDropBoxMain
    {
        #region Global Variables Defining Section

        /// <summary>
        /// Holds the detail of the file being handled by EnumerateAllfilesAndSubFolders. A new
        /// instance is assigned for each file with an extension and passed on to
        /// ClassifySelectedFile. The whole folder walk runs inside the Locker_Box lock, so only one
        /// walk writes this field at a time.
        /// </summary>
        DropBoxFileDetail objDropBoxFileDetail = null;

        /// <summary>
        /// Profile name, set in StartDropBoxClassification. It keys the log file, names the
        /// per-profile cache folder and is passed to DropBoxDbManager when report stacks are
        /// flushed. Calls made before that method runs log under an empty name.
        /// </summary>
        public string m_ProfileName = string.Empty;
        Logs log = new Logs();
        /// <summary>
        /// Public error text. It receives connection failures from ValidateAndConnectDropBoxApp and
        /// is passed by ref through the folder walk, where only the top-level listing call of a
        /// folder writes a failure into it.
        /// </summary>
        public string strErrorMsg = string.Empty;
        /// <summary>
        /// Summary error for the caller. A stop sets it to the "Last scan stopped" text, and a
        /// failed folder listing ends with "One or more folders failed to scan."
        /// </summary>
        public string strErrorString = string.Empty;
        /// <summary>
        /// Folder paths to scan, with one Parallel.ForEach item per entry; the empty string stands
        /// for the Dropbox root. StartDropBoxClassification appends to this list and does not clear
        /// it.
        /// </summary>
        private System.Collections.Generic.List<string> ListFolderCollection = new List<string>();
        /// <summary>
        /// Profile checksum kept as a number, and in m_strProfilechecksum as text. Both are copied
        /// from objProfile.ProfileChecksum at the start of a run.
        /// </summary>
        private long m_lProfileCheckSum = 0;
        /// <summary>
        /// Concatenated &lt;pfs&gt; success records waiting to be written.
        /// SuccessReportTempfuntionForDB appends to it and flushes it in batches, and
        /// StartDropBoxClassification flushes whatever remains after the scan.
        /// </summary>
        public string strSuccessfileStack = string.Empty;
        /// <summary>
        /// Failed-file counterpart of strSuccessfileStack. It is filled through
        /// FailedReportTempfuntionForDB by ref and flushed in the same way.
        /// </summary>
        public string strFailedfileStack = string.Empty;
        /// <summary>
        /// Stop flag, checked before each folder, file and listing page. Only
        /// StopDropBoxClassification changes it, setting it to false. Nothing in this class sets it
        /// back to true, so an instance that has been stopped starts no further folder walks.
        /// </summary>
        public bool bContinueLooping = true;
        /// <summary>
        /// Counts the Parallel.ForEach iterations that found the stop flag cleared.
        /// ClassificationStartWithParallelTasking resets it to 0 and calls state.Stop once it
        /// passes 10.
        /// </summary>
        public int iLoopCount = 0;
        /// <summary>
        /// Success records added since the last flush. SuccessReportTempfuntionForDB writes the
        /// stack out when this goes above 10 and resets it to 0. The RE variant shares this counter
        /// and uses a threshold of 100.
        /// </summary>
        public int iLocalSuccessFileCount = 0;
        /// <summary>
        /// Failed records added since the last flush. The failed stack is written out when this
        /// goes above 100.
        /// </summary>
        public int iLocalFailedFileCount = 0;
        private string m_strProfilechecksum = string.Empty;
        /// <summary>
        /// Lock taken around the whole processing of one folder in
        /// ClassificationStartWithParallelTasking. Folder walks share rest_main,
        /// objDropBoxFileDetail and the report stacks, and this lock makes them run one at a time.
        /// </summary>
        private object Locker_Box = new object();
        /// <summary>
        /// Characters that mark a file-type mask as a wildcard pattern. The search starts at index
        /// 1, so the leading '*' of '*.pdf' does not count, while the '-' and '*' of 'report-*.doc'
        /// do.
        /// </summary>
        private string WildCardString = @"&?[]!-#*%";
        /// <summary>
        /// Masks from the profile that contain a wildcard character after their first position.
        /// ProcessDropBoxFolders removes entries equal to these from m_FileEx.
        /// </summary>
        private List<string> LWildCard = new List<string>();
        /// <summary>
        /// Extensions from the profile mask, each normalised to start with a dot.
        /// ProcessSelectedFileMain matches a file's extension against this list, ignoring case, to
        /// decide whether the file is included or excluded.
        /// </summary>
        private List<string> m_FileEx = new List<string>();
        /// <summary>
        /// Extensions that ProcessSelectedFileMain sends to the failed report instead of
        /// downloading, whatever the mask mode.
        /// </summary>
        private List<string> NotSupportedFileExtention = new List<string>();
        /// <summary>
        /// Property template id copied into each file detail. StartDropBoxClassification sets it
        /// from the profile's dataset, and GetTemplateIDForClassification overwrites it with the id
        /// it finds or creates.
        /// </summary>
        public string strTemplateID = string.Empty;
        /// <summary>
        /// Shared Rest connection. StartDropBoxClassification replaces it with the one returned by
        /// ValidateAndConnectDropBoxApp and passes it to the listing, metadata and tagging calls of
        /// the folder walk. GetTemplateIDForClassification also hands it to CreateNewTemplate.
        /// </summary>
        public Rest rest_main = new Rest();
        /// <summary>
        /// Image extensions filled by FillImageExtention. Together with OCRFileExtention they make
        /// up OCRImageFileExtention.
        /// </summary>
        private List<string> ImageFileExtention = new List<string>();
        private List<string> OCRFileExtention = new List<string>();
        /// <summary>
        /// Union built in StartDropBoxClassification by appending the document list and then the
        /// image list.
        /// </summary>
        private List<string> OCRImageFileExtention = new List<string>();
        /// <summary>
        /// Passed to GetItemContentDB as its OCR switch. It is set to true when the profile's
        /// OCREnabled is 1, and nothing in this class sets it back to false.
        /// </summary>
        private bool m_bOCREnable = false;
        private List<string> CustColToAdd = new List<string>();
        /// <summary>
        /// Profile of the current run, saved in StartDropBoxClassification and used there to build
        /// the cache folder paths.
        /// </summary>
        XMLManager.Profile m_ObjProfile = null;
        /// <summary>
        /// Directory of the executing assembly, which is the root of the DDCModule\DropBoxCache
        /// folders used for reports and the run marker file.
        /// </summary>
        private string m_DllFolderPath = "";
        /// <summary>
        /// SQL Server target, read from the profile by ReadDBInfo and used by CreateDestinationDB.
        /// </summary>
        private DataAccessLayer.DatabaseInfo m_DBInfo = new DataAccessLayer.DatabaseInfo();
        #endregion Global Variables

        #region Constructor

        /// <summary>
        /// Fills the list of extensions that ProcessSelectedFileMain routes to the failed report
        /// instead of downloading.
        /// </summary>
        public DDCDropBoxMain()
        {
            NotSupportedFileExtention.Add(".exe");
            NotSupportedFileExtention.Add(".mp3");
            NotSupportedFileExtention.Add(".dds");
            NotSupportedFileExtention.Add(".dll");
            NotSupportedFileExtention.Add(".rar");

        }

        #endregion Constructor

        #region Public Methods
        /// <summary>
        /// Unlocks the Chilkat bundle through a Global object and returns true on success. Several
        /// Rest-based entry points call this first and give up when it returns false. Failures and
        /// exceptions are logged and reported as false.
        /// </summary>
        public bool UnBlockApi()
        {
            try
            {
                using (Global glob = new Global())
                {
                    Boolean success;
                    string strErrorMSG;
                    string strTime;

                    success = glob.UnlockBundle("CHILKAT_UNLOCK_CODE");
                    if (success == false)
                    {
                        strErrorMSG = "Error: Chilkat Licensing Error";
                        log.LogFile("Error: UnBlockApi " + strErrorMSG, "");
                        strTime = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                        strErrorMSG = "Data Collection failed on : " + strTime + "." +
                                     "\n Reason : Rest Dependent Component Licensing Error";
                        return false;
                    }

                    log.LogFile("Unblocked Succesfully!", "");

                    return true;
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error: UnBlockApi " + ex.Message.ToString(), "");
                return false;
            }
        }

        /// <summary>
        /// Opens a TLS connection to api.dropboxapi.com twice, the second time after the JSON and
        /// bearer headers are set, and returns true when the second connect succeeds. The Rest
        /// object is created and released here, so nothing is kept for later requests.
        /// </summary>
        public bool ValidateDropBoxApp(string lAuthenticationString, ref string strErrorMsg)
        {
            // Nothing is attempted when the unlock fails; the method then returns false without
            // setting strErrorMsg.
            if (UnBlockApi())
            {
                try
                {
                    using (Rest rest = new Rest())
                    {
                        // Connect using TLS.
                        bool bAutoReconnect = true;
                        int port = 443;
                        bool bTls = true;
                        // First connect on port 443 with TLS and auto-reconnect. A failure here
                        // ends the method with false and puts the Chilkat error text in
                        // strErrorMsg.
                        bool success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                        if (success != true)
                        {
                            log.LogFile("Error: ConnectDropBoxApp " + rest.LastErrorText, "");
                            strErrorMsg = "Error: ConnectDropBoxApp " + rest.LastErrorText;
                            rest.Disconnect(1000);
                            rest.Dispose();
                            return false;
                        }

                        // Provide the authorization.

                        rest.AddHeader("Content-Type", "application/json");
                        rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);


                        // The result of this second connect decides the return value. If it fails,
                        // control leaves the using block and reaches the final return false, with
                        // strErrorMsg left as it was.
                        if (rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                        {
                            log.LogFile("App Connected Successfully!", "");
                            rest.Disconnect(1000);
                            rest.Dispose();
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + ex.Message, "");
                    strErrorMsg = "Error: ConnectDropBoxApp " + ex.Message;
                    return false;
                }
            }

            return false;
        }

        #region Functions For Classification

        /// <summary>
        /// Rebuilds the image extension list from scratch, so calling it again does not add a
        /// second copy of the set.
        /// </summary>
        private void FillImageExtention()
        {
            try
            {

                ImageFileExtention = new List<string>();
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
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Rebuilds the list of document extensions. StartDropBoxClassification merges it with the
        /// image list into OCRImageFileExtention.
        /// </summary>
        private void FillOCRExtention()
        {
            try
            {

                OCRFileExtention = new List<string>();
                OCRFileExtention.Add(".csv");
                OCRFileExtention.Add(".dot");
                OCRFileExtention.Add(".doc");
                OCRFileExtention.Add(".docx");
                OCRFileExtention.Add(".dotx");
                OCRFileExtention.Add(".dotm");
                OCRFileExtention.Add(".docm");
                OCRFileExtention.Add(".dif");
                OCRFileExtention.Add(".dbf");
                OCRFileExtention.Add(".html");
                OCRFileExtention.Add(".pot");
                OCRFileExtention.Add(".ppa");
                OCRFileExtention.Add(".ppam");
                OCRFileExtention.Add(".pps");
                OCRFileExtention.Add(".ppsm");
                OCRFileExtention.Add(".pptm");
                OCRFileExtention.Add(".potx");
                OCRFileExtention.Add(".pdf");
                OCRFileExtention.Add(".ppt");
                OCRFileExtention.Add(".pptx");
                OCRFileExtention.Add(".mht");
                OCRFileExtention.Add(".mhtml");
                OCRFileExtention.Add(".odg");
                OCRFileExtention.Add(".otg");
                OCRFileExtention.Add(".ott");
                OCRFileExtention.Add(".otp");
                OCRFileExtention.Add(".ots");
                OCRFileExtention.Add(".odt");
                OCRFileExtention.Add(".odp");
                OCRFileExtention.Add(".sxw");
                OCRFileExtention.Add(".stw");
                OCRFileExtention.Add(".uot");
                OCRFileExtention.Add(".sxi");
                OCRFileExtention.Add(".sti");
                OCRFileExtention.Add(".sxc");
                OCRFileExtention.Add(".stc");
                OCRFileExtention.Add(".xlm");
                OCRFileExtention.Add(".xml");
                OCRFileExtention.Add(".xlr");
                OCRFileExtention.Add(".xlsm");
                OCRFileExtention.Add(".xps");
                OCRFileExtention.Add(".xls");
                OCRFileExtention.Add(".xlsx");
                OCRFileExtention.Add(".xlsb");
                OCRFileExtention.Add(".tex");
                OCRFileExtention.Add(".rtf");
                OCRFileExtention.Add(".wks");
                OCRFileExtention.Add(".wps");
                OCRFileExtention.Add(".wpd");
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// This method is to initialize Chilkat Rest.
        /// </summary>
        /// <param name="lAuthenticationString"></param>
        /// <returns></returns>
        public Rest ValidateAndConnectDropBoxApp(string lAuthenticationString, ref bool validate, ref string strErrorMsg)
        {
            //This is main Object Which will serve API request.
            Rest rest = new Rest();

            // Result rules: when the unlock fails, an unconnected Rest is returned and validate is
            // left unchanged. An exception returns null with validate false. A successful second
            // connect returns the connected Rest with validate true. StartDropBoxClassification
            // passes validate in as false, so any path other than success counts as a failure
            // there.
            if (UnBlockApi())
            {
                try
                {

                    // Connect using TLS.
                    bool bAutoReconnect = true;
                    int port = 443;
                    bool bTls = true;
                    // A failed first connect sets validate to false but does not return. Headers
                    // are still added and a second connect is tried, which can still set validate
                    // back to true.
                    bool success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                    if (success != true)
                    {
                        log.LogFile("Error: ConnectDropBoxApp " + rest.LastErrorText, "");
                        strErrorMsg = "Error: ConnectDropBoxApp " + rest.LastErrorText;
                        validate = false;

                    }

                    // Provide the authorization.

                    rest.AddHeader("Content-Type", "application/json");
                    rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);


                    if (rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))

                    {
                        log.LogFile("App Connected Successfully!", "");

                        // The caller owns the returned connection, which already carries the JSON
                        // and bearer headers. StartDropBoxClassification keeps it in rest_main for
                        // the whole scan.
                        validate = true;
                        return rest;
                    }

                }
                catch (Exception ex)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + ex.Message, "");

                    strErrorMsg = "Error: ConnectDropBoxApp " + ex.Message;
                    validate = false;
                    return null;
                }
            }
            return rest;

        }

        /// <summary>
        /// Runs the same two-step connect as ValidateAndConnectDropBoxApp and, once the second
        /// connect succeeds, returns the template id from GetTemplateIDForClassification. It
        /// returns null after an exception, and an empty string when the unlock or the second
        /// connect fails. validate follows the same rules as in ValidateAndConnectDropBoxApp.
        /// </summary>
        public string ValidateAndGetTemplateIDForClassification(string lAuthenticationString, ref bool validate, ref string strErrorMsg)
        {
            //This is main Object Which will serve API request.
            Rest rest = new Rest();
            // Local result, separate from the strTemplateID field; the field is still assigned
            // inside GetTemplateIDForClassification.
            string strTemplateID = string.Empty;

            if (UnBlockApi())
            {
                try
                {
                    // Connect using TLS.
                    bool bAutoReconnect = true;
                    int port = 443;
                    bool bTls = true;
                    bool success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                    if (success != true)
                    {
                        log.LogFile("Error: ConnectDropBoxApp " + rest.LastErrorText, "");
                        strErrorMsg = "Error: ConnectDropBoxApp " + rest.LastErrorText;
                        validate = false;
                    }

                    // Provide the authorization.

                    rest.AddHeader("Content-Type", "application/json");
                    rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);


                    if (rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                    {

                        log.LogFile("App Connected Successfully!", "");
                        validate = true;
                        // GetTemplateIDFromDropbox disconnects and disposes this Rest before
                        // returning, so the connection is closed after this call.
                        strTemplateID = GetTemplateIDForClassification(rest, lAuthenticationString);

                        return strTemplateID;
                    }
                }
                catch (Exception ex)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + ex.Message, "");

                    strErrorMsg = "Error: ConnectDropBoxApp " + ex.Message;
                    validate = false;
                    return null;
                }
            }
            return strTemplateID;

        }

        /// <summary>
        /// This method will search template of LAS_Tag if not available then create.
        /// </summary>
        /// <param name="strAccessToken"></param>
        /// <returns>template id of LAS_Tag properties</returns>
        /// 
        public string GetTemplateIDForClassification(Rest rest, string strAccessToken)
        {
            // Returns the id that was found or created. The result is empty when both the lookup
            // and the creation yield nothing, or when an exception is thrown.
            string strTempID = string.Empty;
            try
            {
                // Looks for an existing template first. That call disconnects and disposes the
                // passed Rest, which is why creation below goes through rest_main.
                strTempID = GetTemplateIDFromDropbox(rest, strAccessToken);
                log.LogFile(" Old Template ID : " + strTempID, m_ProfileName);
                if (string.IsNullOrEmpty(strTempID))
                {
                    // CreateNewTemplate connects rest_main itself, so this step does not depend on
                    // the connection that the lookup closed.
                    strTempID = CreateNewTemplate(rest_main, strAccessToken);
                    log.LogFile("New Template ID : " + strTempID, m_ProfileName);
                }

                // Stores the id, which may be empty, in the field that
                // EnumerateAllfilesAndSubFolders copies into each file detail.
                strTemplateID = strTempID;
            }
            catch (Exception ex)
            {
                log.LogFile("GetTemplateIDForClassification Error : " + ex.Message, "");
                strTempID = string.Empty;
            }

            return strTempID;
        }
        /// <summary>
        /// This method will fetch TemplateID if available else return empty.
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strAccessToken"></param>
        /// <returns>template id of LAS_Tag properties</returns>
        public string GetTemplateIDFromDropbox(Rest rest, string strAccessToken)
        {
            string strTempID = string.Empty;
            // Get the response JSON
            //{
            //    "template_ids": [
            //        "ptid:1a5n2i6d3OYEAAAAAAAAAQ"
            //    ]
            //}
            try
            {
                // Clears headers left by earlier calls, such as Dropbox-API-Select-Admin or
                // Dropbox-API-Arg, before setting the two headers this request needs.
                rest.ClearAllHeaders();
                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + strAccessToken);

                // Create JSON like this:
                // {
                // }
                Chilkat.JsonObject json = new Chilkat.JsonObject();


                string responseStr;
                // Get the final response string.
                responseStr = rest.FullRequestString("POST", "/2/file_properties/templates/list_for_team", json.Emit());

                string[] jsonresult = null;
                // Reads the body as a map of string arrays. The loop keeps the array of the last
                // key, which for a body like the one shown above is the template_ids list. A body
                // that does not fit this shape throws, and the catch returns an empty id.
                var obj = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(responseStr);
                if (obj != null)
                {
                    foreach (var item in obj)
                    {
                        jsonresult = item.Value;
                    }

                    if (jsonresult != null)
                    {
                        // Takes the first listed id whose template mentions LAS_Tags. For ids A
                        // and B where only B qualifies, two template lookups run and B is
                        // returned.
                        foreach (string id in jsonresult)
                        {
                            if (isSysazoTemplate(rest, id))
                            {
                                strTempID = id;
                                // Each way out of this method disconnects and disposes the Rest
                                // passed in, so callers cannot send further requests on it.
                                rest.Disconnect(1000);
                                rest.Dispose();
                                return strTempID;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strTempID = string.Empty;
                log.LogFile("GetTemplateIDFromDropbox Error : " + ex.Message, "");
            }

            rest.Disconnect(1000);
            rest.Dispose();
            return strTempID;
        }

        /// <summary>
        /// Fetches one template and returns true when the raw response text contains "LAS_Tags"
        /// anywhere, whether in its name, description or elsewhere. It relies on the Authorization
        /// header the caller has already set on the Rest, and adds only Content-Type.
        /// </summary>
        public Boolean isSysazoTemplate(Rest rest, string strTempID)
        {
            Boolean b_SysazoTemplate = false;
            // Create JSON like this:
            // {
            //      "template_id": "ptid:1a5n2i6d3OYEAAAAAAAAAQ"
            // }

            Chilkat.JsonObject json = new Chilkat.JsonObject();
            json.UpdateString("template_id", strTempID);

            // Add the authorization header
            rest.AddHeader("Content-Type", "application/json");

            // Get the final response string.
            string responseStr;
            responseStr = rest.FullRequestString("POST", "/2/team/properties/template/get", json.Emit());
            if (responseStr.Contains("LAS_Tags"))
            {
                b_SysazoTemplate = true;
            }
            return b_SysazoTemplate;
        }
        /// <summary>
        /// This method will add a new template in dropbox with properties.
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="strAccessToken"></param>
        /// <returns>template id</returns>
        public string CreateNewTemplate(Rest rest, string strAccessToken)
        {
            {
                Chilkat.StringBuilder sbRequestBody = new Chilkat.StringBuilder();
                Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();
                string TempID = string.Empty;
                try
                {
                    // The passed Rest is unlocked and connected here before use, so a Rest with no
                    // open connection can be passed in. An unlock failure leaves TempID empty.
                    if (UnBlockApi())
                    {

                        bool success;

                        // This example uses TLS.
                        bool bAutoReconnect = true;
                        int port = 443;
                        bool bTls = true;
                        // A failed connect logs the Chilkat fail reason and error text and returns
                        // an empty id.
                        success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                        if (success != true)
                        {
                            log.LogFile("ConnectFailReason: " + Convert.ToString(rest.ConnectFailReason), "");

                            log.LogFile(rest.LastErrorText, "");
                            return string.Empty;
                        }

                        // Provide the access token in the authorization header:
                        rest.AddHeader("Authorization", "Bearer " + strAccessToken);

                        // Builds the template body: the name LAS_Tags, a description and four
                        // string fields. Chilkat paths such as fields[0].name create the array
                        // entries.
                        Chilkat.JsonObject json = new Chilkat.JsonObject();

                        // API for Add Template of Properties refer to:
                        // https://www.dropbox.com/developers/documentation/http/documentation#file_properties-templates-add

                        json.UpdateString("name", "LAS_Tags");
                        json.UpdateString("description", "These properties describe how confidential this file or folder is.");
                        // The template defines four string fields, SysazoTag1 to SysazoTag4.
                        // GetTagFromFile reads exactly these four by position, and SysazoTag2 and
                        // SysazoTag3 hold the checksum and the modified ticks.
                        json.UpdateString("fields[0].name", "SysazoTag1");
                        json.UpdateString("fields[0].description", "This is the security policy(A)of the file.");
                        json.UpdateString("fields[0].type", "string");

                        json.UpdateString("fields[1].name", "SysazoTag2");
                        json.UpdateString("fields[1].description", "This is the security policy(B) of the file.");
                        json.UpdateString("fields[1].type", "string");
                        json.UpdateString("fields[2].name", "SysazoTag3");
                        json.UpdateString("fields[2].description", "This is the security policy(c) of the file.");
                        json.UpdateString("fields[2].type", "string");
                        json.UpdateString("fields[3].name", "SysazoTag4");
                        json.UpdateString("fields[3].description", "This is the security policy(D) of the file.");
                        json.UpdateString("fields[3].type", "string");

                        // Specify the Content-Type to be JSON if you want to get a JSON response.
                        rest.AddHeader("Content-Type", "application/json");

                        // StringBuilders are a special kind of string used as
                        // input/output params for better performance.
                        json.EmitSb(sbRequestBody);

                        // The FullRequestSb method takes 2 StringBuilders as params.
                        // The first StringBuilder contains the request body.
                        // The 2nd StringBuilder is the output param that will get the response body.
                        success = rest.FullRequestSb("POST", "/2/team/properties/template/add", sbRequestBody, sbResponseBody);

                        // A transport failure, where no response was read, returns an empty id and
                        // logs the Chilkat error.
                        if (success != true)
                        {
                            log.LogFile(rest.LastErrorText, "");
                            return string.Empty;
                        }

                        int respStatusCode = rest.ResponseStatusCode;

                        // Any status of 400 or above logs the status, headers and body and returns
                        // an empty id. Lower codes go on to read the id from the body.
                        if (respStatusCode >= 400)
                        {
                            log.LogFile("Response Status Code = " + Convert.ToString(respStatusCode), "");

                            log.LogFile("Response Header:", "");
                            log.LogFile(rest.ResponseHeader, "");
                            log.LogFile("Response Body:", "");
                            log.LogFile(sbResponseBody.GetAsString(), "");
                            return string.Empty;
                        }



                        // Cuts the id out of the text between {"template_id": " and "}, so a body
                        // of {"template_id": "ptid:X"} gives ptid:X. The match depends on this
                        // exact spacing in the response text.
                        TempID = sbResponseBody.GetAfterBetween("{\"template_id\": \"", "", "\"}");
                    }
                }
                catch (Exception ex)
                {

                    // Exceptions are logged, and the method returns whatever TempID held, normally
                    // an empty string.
                    log.LogFile("Response Header:" + ex, "");
                }
                return TempID;
            }
        }

        /// <summary>
        /// This method will connect to the DropBox app.
        /// </summary>
        /// <param name="lAuthenticationString"></param>
        /// <returns></returns>
        public Rest ConnectDropBoxApp(string lAuthenticationString)
        {
            //This is main Object Which will serve API request.
            if (UnBlockApi())
            {
                // Results: a Rest that failed its first connect is returned as it is, without
                // headers. A Rest whose second connect succeeds is returned with the JSON and
                // bearer headers. An unlock failure, an exception or a failed second connect gives
                // null. ScanAllRootFilesAndFolders checks only for null.
                try
                {
                    Rest rest = new Rest();

                    // Connect using TLS.
                    bool bAutoReconnect = true;
                    int port = 443;
                    bool bTls = true;
                    bool success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                    if (success != true)
                    {
                        log.LogFile("Error: ConnectDropBoxApp " + rest.LastErrorText, "");

                        return rest;
                    }

                    // Provide the authorization.

                    rest.AddHeader("Content-Type", "application/json");
                    rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);


                    if (rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect))
                    {
                        log.LogFile("App Connected Successfully!", "");

                        return rest;
                    }

                }
                catch (Exception ex)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + ex.Message, "");
                    return null;
                }
            }
            return null;

        }

        /// <summary>
        /// Connects to the API host and sets the JSON and bearer headers, without the Chilkat
        /// unlock step. A failed first connect ends with null returned, as does any exception;
        /// otherwise the Rest is returned after a second connect.
        /// </summary>
        public Rest GetConnection(string strAccessToken)
        {
            //This is main Object Which will serve API request.
            Rest rest = new Rest();

            try
            {
                // This example uses TLS.
                bool bAutoReconnect = true;
                int port = 443;
                bool bTls = true;
                bool success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
                if (success != true)
                {
                    log.LogFile("Error: ConnectDropBoxApp " + rest.LastErrorText, "");
                    rest = null;
                }
                // Provide the access token in the authorization header:
                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + strAccessToken);
                rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);
            }
            catch (Exception ex)
            {
                log.LogFile("Error: ConnectDropBoxApp " + ex.Message, "");
                return null;
            }
            return rest;

        }

        #endregion Functions For Classification

        #region Function For Enumeration

        /// <summary>
        /// Root folder listing has a special syntax when calling /files/list_folder. It is "" (empty string) instead of "/". 
        /// For example to list the contents of root folder, you will do below API call.
        /// </summary>
        /// <param name="lAuthenticationString"></param>
        public void ScanAllRootFilesAndFolders(string lAuthenticationString)
        {
            // Lists the first page of the root folder and logs one line per entry. Nothing is
            // returned, and errors are only logged.
            try
            {
                Rest rest = ConnectDropBoxApp(lAuthenticationString);
                if (rest != null)
                {
                    // Create JSON like this:
                    // {
                    //    "path": "",
                    //    "recursive": false,
                    //    "include_media_info": false,
                    //    "include_deleted": false,
                    //    "include_has_explicit_shared_members": false,
                    // }

                    Chilkat.JsonObject json = new Chilkat.JsonObject();
                    json.AppendString("path", "");
                    json.AppendBool("recursive", false);
                    json.AppendBool("include_media_info", false);
                    json.AppendBool("include_deleted", false);
                    json.AppendBool("include_has_explicit_shared_members", false);

                    // Get the response JSON
                    //{
                    //    "entries": [
                    //        {
                    //            ".tag": ,
                    //            "name": ,
                    //            "path_lower": ,
                    //            "path_display":,
                    //            "id": ,
                    //            "client_modified": ,
                    //            "server_modified": ,
                    //            "rev": ,
                    //            "size":
                    //        },
                    //        {
                    //            ".tag": ,
                    //            "name": ,
                    //            "path_lower": ,
                    //            "path_display": ,
                    //            "id": 
                    //        }
                    //    ],
                    //    "cursor": ,
                    //    "has_more": false
                    //}

                    string responseStr;
                    // Get the final response string.
                    responseStr = rest.FullRequestString("POST", "/2/files/list_folder", json.Emit());

                    // LastMethodSuccess covers transport failures; the status check below covers
                    // error responses that did arrive.
                    if (rest.LastMethodSuccess == false)
                    {
                        log.LogFile("Error: EnumerateAllFilesAndFolders " + rest.LastErrorText, "");

                        return;
                    }
                    // Any status other than 200 logs the full response for diagnosis and stops.
                    if (rest.ResponseStatusCode != 200)
                    {

                        log.LogFile("Error: EnumerateAllFilesAndFolders ", "");

                        log.LogFile("response status code = " + Convert.ToString(rest.ResponseStatusCode), "");

                        log.LogFile("response status text = " + rest.ResponseStatusText, "");


                        log.LogFile("response header: " + rest.ResponseHeader, "");

                        log.LogFile("response body (if any): " + responseStr, "");
                        log.LogFile("---", "");

                        log.LogFile("LastRequestStartLine: " + rest.LastRequestStartLine, "");

                        return;
                    }

                    // Parse the JSON response.
                    Chilkat.JsonObject json2 = new Chilkat.JsonObject();
                    json2.Load(responseStr);
                    json2.EmitCompact = false;

                    // Iterate over the entries...
                    int i;
                    int count_i;
                    string strTag;
                    count_i = json2.SizeOfArray("entries");
                    i = 0;
                    strTag = string.Empty;
                    // The header line is logged only when the page has at least one entry.
                    if (i < count_i)
                    {
                        log.LogFile("----Root Files and Folders----", "");
                    }
                    while (i < count_i)
                    {
                        json2.I = i;

                        // Any tag other than file or folder is logged as object.
                        if (json2.StringOf("entries[i].\".tag\"") == "file")
                        {
                            strTag = "file";
                        }
                        else if (json2.StringOf("entries[i].\".tag\"") == "folder")
                        {
                            strTag = "folder";

                        }
                        else
                        {
                            strTag = "object";
                        }

                        log.LogFile(strTag + " path : " + json2.StringOf("entries[i].path_lower"), "");

                        i = i + 1;
                    }

                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error: EnumerateAllFilesAndFolders " + ex.Message, "");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="bisOnline"></param>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="strFilePath"></param>
        /// <param name="strAccessToken"></param>
        /// <param name="strError"></param>
        public void ProcessDropBoxFile(bool bisOnline, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, string strFilePath, string strAccessToken, ref string strError)
        {
            try
            {
                // Downloads one file with its own Rest and writes the body and the
                // dropbox-api-result metadata to the console. Nothing happens once the stop flag
                // is cleared.
                if (bContinueLooping)
                {
                    //Content-Type header must not be set.
                    using Rest rest = new Rest();
                    // Downloads go to the content host rather than the API host used elsewhere in
                    // this class.
                    bool success = rest.Connect("content.dropboxapi.com", 443, true, true);
                    if (success != true)
                    {
                        Console.WriteLine(rest.LastErrorText);
                        return;
                    }

                    // Provide the access token in the authorization header:
                    rest.AddHeader("Authorization", "Bearer " + strAccessToken);

                    JsonObject json = new JsonObject();
                    json.AppendString("path", strFilePath);
                    // The download call has no request body, so its argument, {"path": ...},
                    // travels as JSON in the Dropbox-API-Arg header.
                    rest.AddHeader("Dropbox-API-Arg", json.Emit());


                    string responseStr;
                    // Get the final response string.
                    responseStr = rest.FullRequestNoBody("POST", "/2/files/download");

                    if (rest.LastMethodSuccess == false)
                    {
                        Console.WriteLine(rest.LastErrorText);
                        return;
                    }
                    // A non-200 response prints its details and ends the method.
                    if (rest.ResponseStatusCode != 200)
                    {

                        Console.WriteLine("response status code = " + Convert.ToString(rest.ResponseStatusCode));

                        Console.WriteLine("response status text = " + rest.ResponseStatusText);


                        Console.WriteLine("response header: " + rest.ResponseHeader);

                        Console.WriteLine("response body (if any): " + responseStr);
                        Console.WriteLine("---");

                        Console.WriteLine("LastRequestStartLine: " + rest.LastRequestStartLine);

                        return;
                    }

                    // The /files/download API returns the file bytes in the HTTP response body.
                    Console.WriteLine(responseStr);
                    Console.WriteLine("----");


                    // The file metadata is returned in
                    // the dropbox-api-result header as a JSON object.
                    string hdrValue;
                    // The body holds the raw file bytes, so the metadata is read from this header
                    // instead.
                    hdrValue = rest.ResponseHdrByName("dropbox-api-result");

                    Console.WriteLine(hdrValue);

                    Chilkat.JsonObject json2 = new Chilkat.JsonObject();
                    json2.EmitCompact = false;
                    json2.Load(hdrValue);
                    Console.WriteLine(json2.Emit());

                    int iSize = json2.IntOf("size");
                    Console.WriteLine("size = " + Convert.ToString(iSize));
                    string rev = json2.StringOf("rev");
                    Console.WriteLine("rev = " + rev);
                    string strClientLastModified = json2.StringOf("client_modified");
                    Chilkat.CkDateTime dt = new Chilkat.CkDateTime();
                    // Prints day/month/year hour:minute from the UTC parts of client_modified
                    // without zero padding. For example, day 9, month 12 and 05:59 UTC print as
                    // 9/12/<year> 5:59.
                    dt.SetFromTimestamp(strClientLastModified);
                    bool bUtc = true;
                    Chilkat.DtObj dtObj = dt.GetDtObj(bUtc);
                    Console.WriteLine(Convert.ToString(dtObj.Day) + "/" + Convert.ToString(dtObj.Month) + "/" + Convert.ToString(dtObj.Year) + " " +
                        Convert.ToString(dtObj.Hour) + ":" + Convert.ToString(dtObj.Minute));

                    return;



                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned through strError, while the HTTP failures above only
                // print to the console.
                strError = ex.Message;

            }
        }



        #endregion Function For Enumeration

        #region ClassificationFunctions

        /// <summary>
        /// 
        /// </summary>
        /// <param name="objProfile"></param>
        /// <returns></returns>
        public bool StartDropBoxClassification(XMLManager.Profile objProfile)
        {
            // A null profile returns false before anything is logged or created.
            if (objProfile == null)
            {
                return false;
            }

            // The OCR switch is only turned on here; a profile without OCR leaves any earlier true
            // value in place.
            if (objProfile.FileMask.OCREnabled == 1)
            {
                m_bOCREnable = true;
            }

            FillImageExtention();
            FillOCRExtention();

            // AddRange appends, so after this call the combined list holds the document extensions
            // followed by the image extensions.
            OCRImageFileExtention.AddRange(OCRFileExtention);
            OCRImageFileExtention.AddRange(ImageFileExtention);

            m_ObjProfile = objProfile;
            m_ProfileName = objProfile.Name.ToString();
            log.LogFile("Start DropBox Classification. ", m_ProfileName);
            log.LogFile("AgentHost : " + objProfile.AgentHost.ToString(), m_ProfileName);
            log.LogFile("Checksum : " + objProfile.Checksum.ToString(), m_ProfileName);
            log.LogFile("ClassifyNow : " + objProfile.ClassifyNow.ToString(), m_ProfileName);

            log.LogFile("DropBox Dataset Start : ", m_ProfileName);

            string strServerName = "";

            // Copied into fields before any folder is walked. ClassifySelectedFile and
            // checkNewOrModifiedMain read objProfile.ProfileChecksum directly when they compare
            // and tag.
            m_lProfileCheckSum = objProfile.ProfileChecksum;
            m_strProfilechecksum = m_lProfileCheckSum.ToString();

            string strCompType = objProfile.Dataset.Component;

            bool bPolicy = true;
            // Extension for flushed report files. The same value is hard-coded in the report
            // methods and is used below to pick which cache files to move.
            string strTempFileExtention = ".DBxtmp";
            log.LogFile("DropBox Component Type : " + objProfile.Dataset.Component.ToString(), m_ProfileName);
            // Lower-cased before it is compared with Macro.DropBox in the switch below.
            strCompType = strCompType.ToLower();

            m_DllFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Per-profile cache folder, for example <dll folder>\DDCModule\DropBoxCache\Finance
            // for a profile named Finance. Reports and the run marker file are kept under it.
            String strDropBoxCacheFolderPath = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ProfileName;

            //If directory is not exist then create it.
            if (!System.IO.Directory.Exists(strDropBoxCacheFolderPath))
            {
                System.IO.Directory.CreateDirectory(strDropBoxCacheFolderPath + "\\");
            }
            // SQLInstanceRunning.txt acts as a marker during a run. When it is absent, a
            // DropBoxSQLInsertion is constructed for the profile and the empty marker is created.
            // The end of this method deletes the marker, so the next run constructs
            // DropBoxSQLInsertion again.
            if (!System.IO.File.Exists(strDropBoxCacheFolderPath + "\\SQLInstanceRunning.txt"))
            {
                DropBoxSQLInsertion objDropBoxSQLInsertion = new DropBoxSQLInsertion(objProfile);
                System.IO.File.AppendAllText(strDropBoxCacheFolderPath + "\\SQLInstanceRunning.txt", "");
            }
            // Reads the SQL target first. CreateDestinationDB then creates the database and tables
            // when they are missing, and rereads the target itself if ServerName is still null.
            bool bReadDBInfo = ReadDBInfo(objProfile);
            CreateDestinationDB(objProfile);

            switch (strCompType)
            {
                case Macro.DropBox:
                    // The server name of the first share folder labels the whole run in the
                    // reports.
                    strServerName = objProfile.Dataset.Sharefolders[0].Server;
                    string strAccessToken = string.Empty;
                    // The dataset's Username field carries the access token, which is masked in
                    // the log below.
                    strAccessToken = objProfile.Dataset.Username;
                    log.LogFile("Access Token: ********", m_ProfileName);

                    // Turns each share folder into a path to scan: "All" becomes the empty root
                    // path, and any other value, such as /Projects, is used as given.
                    for (int i = 0; i < objProfile.Dataset.Sharefolders.Count(); i++)
                    {
                        try
                        {
                            // Scan from root Folder
                            if (objProfile.Dataset.Sharefolders[i].FolderPath == "All")
                            {
                                ListFolderCollection.Add("");
                                log.LogFile("Selected Folder : " + objProfile.Dataset.Sharefolders[i].FolderPath, m_ProfileName);
                            }
                            else
                            {
                                ListFolderCollection.Add(objProfile.Dataset.Sharefolders[i].FolderPath);
                                log.LogFile("Selected Folder : " + objProfile.Dataset.Sharefolders[i].FolderPath, m_ProfileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            strErrorString = ex.Message;
                        }
                    }
                    log.LogFile("DropBox Dataset End : ", m_ProfileName);

                    log.LogFile("Description : " + objProfile.Description.ToString(), m_ProfileName);
                    log.LogFile("Name : " + objProfile.Name.ToString(), m_ProfileName);
                    log.LogFile("ProfileChecksum : " + objProfile.ProfileChecksum.ToString(), m_ProfileName);
                    log.LogFile("Total Templates : " + objProfile.Templates.TemplateList.Count.ToString(), m_ProfileName);
                    bool bIsConnectionSuccessful = false;
                    // Connects the shared Rest. On failure the run stops with the reason in
                    // strErrorString, and no folder is scanned.
                    rest_main = ValidateAndConnectDropBoxApp(strAccessToken, ref bIsConnectionSuccessful, ref strErrorMsg);
                    if (bIsConnectionSuccessful == false)
                    {
                        log.LogFile("Classification Stop! Reason: " + strErrorMsg, m_ProfileName);
                        strErrorString = strErrorMsg;
                        return false;
                    }

                    log.LogFile("Tagging DLL : Connencted", m_ProfileName);
                    log.LogFile("Rest : Connencted", m_ProfileName);

                    try
                    {
                        // The template id comes from the profile's dataset. It is copied into each
                        // file detail and used to filter the property groups read by
                        // GetTagFromFile.
                        strTemplateID = objProfile.Dataset.TemplateId;
                    }
                    catch (Exception ex)
                    {
                        strTemplateID = objProfile.Dataset.TemplateId;
                    }
                    log.LogFile("Template ID : " + strTemplateID, m_ProfileName);

                    // One DataDiscovery serves the whole run and is disposed at the end of this
                    // case.
                    DDEngine.DataDiscovery objDataDiscovery = new DDEngine.DataDiscovery(objProfile);
                    // Blocks until every folder has been walked or the loop has been stopped.
                    ClassificationStartWithParallelTasking(rest_main, strServerName, bPolicy, objProfile, objDataDiscovery, ListFolderCollection, strAccessToken);

                    // Writes out records left below the batch thresholds, so none stay in memory
                    // after the run.
                    if (!string.IsNullOrEmpty(strSuccessfileStack))
                    {
                        DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, m_ProfileName, strTempFileExtention);
                        strSuccessfileStack = string.Empty;
                    }
                    if (!string.IsNullOrEmpty(strFailedfileStack))
                    {
                        DropBoxDbManager.LoadDropBoxFailedDataIntoFile(strFailedfileStack, m_ProfileName, strTempFileExtention);
                        strFailedfileStack = string.Empty;
                    }

                    // Report folder paths: flushed .DBxtmp files in the profile's Success and
                    // Failed cache folders are moved into the matching folders under
                    // TempFileServer.
                    String StrSuccessTempfileDir = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\TempFileServer\\" + m_ObjProfile.Name + "\\Success";
                    String StrSuccessCachefileDir = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ObjProfile.Name + "\\Success";

                    String StrFailedTempfileDir = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\TempFileServer\\" + m_ObjProfile.Name + "\\Failed";
                    String StrFailedCachefileDir = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ObjProfile.Name + "\\Failed";
                    string strFilePath = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ObjProfile.Name + "\\SQLInstanceRunning.txt";

                    try
                    {
                        if (!System.IO.Directory.Exists(StrSuccessTempfileDir))
                        {
                            System.IO.Directory.CreateDirectory(StrSuccessTempfileDir + "\\");
                        }
                        if (System.IO.Directory.Exists(StrSuccessCachefileDir))
                        {
                            DirectoryInfo objDir = new DirectoryInfo(StrSuccessCachefileDir);
                            // Moves files ordered by the day of the year and then the time of day
                            // of their creation, without the year. A file made on day 365
                            // therefore sorts after one made on day 1 of the following year.
                            var allFiles = objDir.GetFiles("*" + strTempFileExtention).OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();

                            foreach (var file in allFiles)
                            {
                                // File.Move throws when a file with the same name already exists
                                // in the target, which sends control to the catch below.
                                System.IO.File.Move(file.FullName, StrSuccessTempfileDir + "\\" + file.Name);
                            }
                        }
                        if (!System.IO.Directory.Exists(StrFailedTempfileDir))
                        {
                            System.IO.Directory.CreateDirectory(StrFailedTempfileDir + "\\");
                        }

                        if (System.IO.Directory.Exists(StrFailedCachefileDir))
                        {
                            DirectoryInfo objDir = new DirectoryInfo(StrFailedCachefileDir);
                            var allFiles = objDir.GetFiles("*" + strTempFileExtention).OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                            foreach (var file in allFiles)
                            {
                                System.IO.File.Move(file.FullName, StrFailedTempfileDir + "\\" + file.Name);
                            }
                        }
                        // Deleting the marker lets the next run construct DropBoxSQLInsertion
                        // again.
                        if (System.IO.File.Exists(strFilePath))
                        {
                            System.IO.File.Delete(strFilePath);
                        }

                    }
                    catch (Exception ex)
                    {
                        // The marker is deleted on the error path as well.
                        System.IO.File.Delete(strFilePath);

                    }
                    objDataDiscovery.Dispose();
                    break;
                default:
                    break;
            }

            // True is also returned for component types other than DropBox, which do nothing here,
            // and after a run that was stopped.
            return true;
        }

        #region Userlimit

        /// <summary>
        /// This method will get count of users.
        /// </summary>
        /// <param name="authenticationString"></param>
        /// <returns>users count</returns> 
        public int GetUsersCount(string authenticationString)
        {
            // Counts active team members from the members list. A failed request gives an empty
            // string, which JObject.Parse rejects, so the result is 0.
            int userCount = 0;
            try
            {
                string jsonText = GetUsersDetail(authenticationString);


                userCount = GetActiveUserCount(jsonText);
            }
            catch (Exception)
            {
                userCount = 0;
            }

            return userCount;

        }

        /// <summary>
        /// This method will fetch users list.
        /// </summary>
        /// <param name="authenticationString"></param>
        /// <returns>json string</returns>
        public string GetUsersDetail(string authenticationString)
        {
            // This is main Object Which will serve API request.
            string strResult = "";
            // Returns the raw JSON of one /2/team/members/list call. The result is an empty string
            // when the unlock or connect fails, the status is not 200, the text starts with Error,
            // or an exception is thrown.
            try
            {
                using (Chilkat.Rest rest = new Chilkat.Rest())
                {
                    try
                    {
                        if (UnBlockApi())
                        {
                            // Connect using TLS.
                            bool bAutoReconnect = true;
                            int nPort = 443;
                            bool bTls = true;
                            bool success = rest.Connect("api.dropboxapi.com", nPort, bTls, bAutoReconnect);
                            if (success == true)
                            {

                                // Create JSON like this:
                                // {
                                // }
                                Chilkat.JsonObject json = new Chilkat.JsonObject();
                                // Provide the access token in the authorization header:
                                rest.AddHeader("Content-Type", "application/json");
                                rest.AddHeader("Authorization", "Bearer " + authenticationString);

                                // Get the final response string.
                                string responseStr = rest.FullRequestString("POST", "/2/team/members/list", json.Emit());
                                int respStatusCode = rest.ResponseStatusCode;
                                if ((responseStr != null) && (!responseStr.StartsWith("Error")))
                                {
                                    if (respStatusCode == 200)
                                    {
                                        strResult = responseStr;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
            return strResult;
        }

        /// <summary>
        /// This method will get count of active users.
        /// </summary>
        /// <param name="jsonText"></param>
        /// <returns>user count</returns>
        public int GetActiveUserCount(string jsonText)
        {
            int userCount = 0;
            // Renames the .tag key to dotTag before parsing, so the status can be read with plain
            // indexers. A member whose profile.status tag is active is counted, so statuses
            // active, invited and active give 2.
            jsonText = jsonText.Replace(".tag", "dotTag");
            // Parsing sits outside the try, so malformed text throws to the caller; GetUsersCount
            // turns that into 0.
            JObject jsons = JObject.Parse(jsonText);
            try
            {
                // A member missing profile or status throws inside the lambda, and the catch then
                // leaves the count at 0.
                userCount = jsons["members"].Where(evt => (string)evt["profile"]["status"]["dotTag"] == "active").Count();
            }
            catch (Exception)
            {
            }
            return userCount;
        }

        #endregion

        /// <summary>
        /// 
        /// </summary>
        public void StopDropBoxClassification()
        {
            // Clears the stop flag that the folder loop, the folder walk and per-file processing
            // check. Work stops at the next check rather than in the middle of a request. It also
            // sets the summary error text that the caller reads.
            try
            {
                bContinueLooping = false;
                strErrorString = "Last scan stopped before completion";
                log.LogFile("Classification End", m_ProfileName);
            }
            catch (Exception ex)
            {
                log.LogFile("Classification End " + ex.Message, m_ProfileName);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strServerName"></param>
        /// <param name="bIsForOnline"></param>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="ListFolderCollection"></param>
        /// <param name="strAccessToken"></param>
        public void ClassificationStartWithParallelTasking(Rest rest, string strServerName, bool bIsForOnline, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, System.Collections.Generic.List<string> ListFolderCollection, string strAccessToken)
        {
            try
            {
                // Runs up to 10 iterations at once, but each body holds Locker_Box for its whole
                // folder, so folders are walked one after another. Only the stop branch before the
                // lock runs without waiting.
                Parallel.ForEach(ListFolderCollection, new ParallelOptions { MaxDegreeOfParallelism = 10 }, (strFolderPath, state) =>
                {
                    // Once StopDropBoxClassification clears bContinueLooping, each remaining
                    // iteration calls Break and returns. After more than 10 of them, Stop is
                    // called so that no further folders start.
                    if (!bContinueLooping)
                    {
                        iLoopCount++;
                        strErrorMsg = "Last scan stopped before completion ";
                        log.LogFile("Stop Working ! ", m_ProfileName);

                        state.Break();
                        if (iLoopCount > 10)
                        {
                            iLoopCount = 0;
                            try
                            {
                                state.Stop();
                            }
                            catch (Exception ex)
                            {
                                strErrorString = ex.Message;
                            }
                        }
                        return;
                    }
                    lock (Locker_Box)
                    {
                        log.LogFile("Folder : " + strFolderPath + " enter in Parallel Tasking  ", m_ProfileName);
                        // A fresh DropboxClient is made for each folder and disposed after it. The
                        // Rest connection, by contrast, is shared across folders.
                        using (var dbx = new DropboxClient(strAccessToken))
                        {
                            // strErrorMsg goes in by ref. It is cleared when the folder's listing
                            // starts and set when that top-level listing fails.
                            ProcessDropBoxFolders(rest, dbx, objProfile, objDataDiscovery, strFolderPath, strAccessToken, strServerName, ref strErrorMsg);

                            if (!string.IsNullOrEmpty(strErrorMsg))
                            {
                                // The raw error is logged, and the summary field ends up with the
                                // generic folder-failure text.
                                strErrorString = strErrorMsg;
                                log.LogFile(strErrorMsg, m_ProfileName);
                                strErrorString = "One or more folders failed to scan.";
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // An exception from the loop, such as one thrown inside a body, is logged with its
                // message, and folders not yet started are not walked.
                strErrorMsg = ex.Message;
                log.LogFile("Error in ClassificationStartWithParallelTasking, Error: " + strErrorMsg, m_ProfileName);
            }
            GC.Collect();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="strFolderPath"></param>
        /// <param name="lAuthenticationString"></param>
        /// <param name="strServerName"></param>
        /// <param name="strError"></param>
        public void ProcessDropBoxFolders(Rest rest, DropboxClient dbx, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, string strFolderPath, string lAuthenticationString, string strServerName, ref string strError)
        {
            string TempFolderName = string.Empty;
            try
            {
                if (bContinueLooping)
                {
                    // Rebuilds the extension list from the profile mask for each folder. For
                    // example, masks *.docx, pdf and .xls give .docx, .pdf and .xls. Except
                    // returns distinct entries, so when a later folder appends the list again it
                    // still holds each extension once.
                    if (objProfile.FileMask.Mode == Macro.INCLUDE)
                    {
                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                        foreach (var includeFileType in objProfile.FileMask.Masks.FileTypes)
                        {
                            if (includeFileType.StartsWith("*."))
                            {
                                m_FileEx.Add(includeFileType.TrimStart('*'));
                            }
                            else if (includeFileType.StartsWith("."))
                            {
                                m_FileEx.Add(includeFileType);
                            }
                            else
                            {
                                m_FileEx.Add("." + includeFileType);
                            }
                            log.LogFile("INCLUDE : " + includeFileType, m_ProfileName);
                        }
                        m_FileEx = m_FileEx.Except(LWildCard).ToList();
                    }
                    else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                    {
                        // Same normalisation as for INCLUDE; here the list names the extensions to
                        // skip.
                        LWildCard = objProfile.FileMask.Masks.FileTypes.FindAll(x => x.IndexOfAny(WildCardString.ToCharArray(), 1) != -1);

                        foreach (var excludeFileType in objProfile.FileMask.Masks.FileTypes)
                        {
                            if (excludeFileType.StartsWith("*."))
                            {
                                m_FileEx.Add(excludeFileType.TrimStart('*'));
                            }
                            else if (excludeFileType.StartsWith("."))
                            {
                                m_FileEx.Add(excludeFileType);
                            }
                            else
                            {
                                m_FileEx.Add("." + excludeFileType);
                            }
                            log.LogFile("EXCLUDE : " + excludeFileType, m_ProfileName);
                        }
                        m_FileEx = m_FileEx.Except(LWildCard).ToList();
                    }
                    else
                    {
                        // Any other mode leaves m_FileEx as it is, and ProcessSelectedFileMain
                        // then accepts every extension except the unsupported ones.
                        log.LogFile("All file Type ", m_ProfileName);
                    }

                    // Short folder label: the root becomes (/), and /Projects/2021 becomes
                    // Projects, its first path segment.
                    if (strFolderPath == "")
                    {
                        TempFolderName = "(/)";
                    }
                    else
                    {
                        TempFolderName = strFolderPath.Substring(1);
                        if (TempFolderName.IndexOf("/") > 0)
                        {
                            TempFolderName = TempFolderName.Substring(0, TempFolderName.IndexOf("/"));
                        }
                    }
                    string strUserTeamMemberID = string.Empty;
                    // Looked up once per folder. The id is sent as Dropbox-API-Select-Admin on
                    // listing and metadata calls and is used for the admin download.
                    strUserTeamMemberID = GetUserTeamMemberID(rest, lAuthenticationString);
                    // Starts the walk as the top-level call: bRoot is true so failures reach
                    // strError, there is no cursor, and the list_folder endpoint is used.
                    EnumerateAllfilesAndSubFolders(rest, objProfile, dbx, strFolderPath, lAuthenticationString, objDataDiscovery, true, lAuthenticationString, strServerName, TempFolderName, true, ref strError, strUserTeamMemberID, false, string.Empty, "/2/files/list_folder");

                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This method will fetch User Team MemberID
        /// </summary>
        /// <param name="authenticationString"></param>
        /// <returns></returns>
        public string GetUserTeamMemberID(Rest rest, string authenticationString)
        {
            // Asks which admin the team token belongs to and cuts the id from the text between
            // {"team_member_id": " and the next ",. A body starting {"team_member_id": "X", gives
            // X. An exception gives an empty string.
            string strUserTeamMemberID = "";
            try
            {
                // Clears all headers on the shared Rest, including Content-Type, so this bodiless
                // call goes out with the bearer header only. Later requests set their own headers
                // again.
                rest.ClearAllHeaders();
                rest.AddHeader("Authorization", "Bearer " + authenticationString);

                Chilkat.JsonObject json = new Chilkat.JsonObject();

                // Get the final response string.
                bool success;
                Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
                success = rest.FullRequestNoBodySb("POST", "/2/team/token/get_authenticated_admin", sbResponse);
                var respStatusCode = rest.ResponseStatusCode;
                strUserTeamMemberID = sbResponse.GetAfterBetween("{\"team_member_id\": \"", "", "\",");
            }
            catch (Exception)
            {

            }
            return strUserTeamMemberID;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="objProfile"></param>
        /// <param name="dbx"></param>
        /// <param name="strFolderPath"></param>
        /// <param name="lAuthenticationString"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="bRootFolder"></param>
        /// <param name="strAccessToken"></param>
        /// <param name="strServerName"></param>
        /// <param name="TempFolderName"></param>
        /// <param name="bRoot"></param>
        /// <param name="strError"></param>
        public void EnumerateAllfilesAndSubFolders(Chilkat.Rest rest, XMLManager.Profile objProfile, DropboxClient dbx, string strFolderPath, string lAuthenticationString, DDEngine.DataDiscovery objDataDiscovery, bool bRootFolder, string strAccessToken, string strServerName, string TempFolderName, bool bRoot, ref string strError, string strUserTeamMemberID, bool has_more, string cursor, string strlinkPath)
        {
            // Handles one listing page. Files with an extension are classified in order, each
            // subfolder is walked by a nested call, and a further page is fetched by another
            // nested call with the cursor. Nesting depth therefore grows with folder depth and
            // with the number of pages.
            try
            {
                if (bContinueLooping)
                {
                    // Cleared on entry. Only a call with bRoot true writes a failure into it, so
                    // the top-level caller learns of its own listing failure but not of failures
                    // in subfolders or later pages.
                    strError = string.Empty;
                    if (rest != null)
                    {
                        // Create JSON like this:
                        // {
                        //    "path": "",
                        //    "recursive": false,
                        //    "include_media_info": false,
                        //    "include_deleted": false,
                        //    "include_has_explicit_shared_members": false,
                        // }
                        Chilkat.JsonObject json = new Chilkat.JsonObject();
                        // A continuation request carries only the cursor; the path and option
                        // fields are sent only on the first request for a folder.
                        if (has_more)
                        {
                            if (!string.IsNullOrEmpty(cursor))
                            {
                                json.UpdateString("cursor", cursor);
                            }
                            rest.ClearAllHeaders();
                            rest.AddHeader("Content-Type", "application/json");
                            rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                            // Lets the team token act as the admin member whose id was looked up
                            // for this folder.
                            rest.AddHeader("Dropbox-API-Select-Admin", strUserTeamMemberID);
                        }
                        else
                        {
                            rest.ClearAllHeaders();
                            rest.AddHeader("Content-Type", "application/json");
                            rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                            rest.AddHeader("Dropbox-API-Select-Admin", strUserTeamMemberID);
                            json.AppendString("path", strFolderPath);
                            json.AppendBool("recursive", false);
                            json.AppendBool("include_media_info", false);
                            json.AppendBool("include_deleted", false);
                            json.AppendBool("include_has_explicit_shared_members", false);
                        }
                        // Get the response JSON
                        //{
                        //    "entries": [
                        //        {
                        //            ".tag": ,
                        //            "name": ,
                        //            "path_lower": ,
                        //            "path_display":,
                        //            "id": ,
                        //            "client_modified": ,
                        //            "server_modified": ,
                        //            "rev": ,
                        //            "size":
                        //        },
                        //        {
                        //            ".tag": ,
                        //            "name": ,
                        //            "path_lower": ,
                        //            "path_display": ,
                        //            "id": 
                        //        }
                        //    ],
                        //    "cursor": ,
                        //    "has_more": false
                        //}

                        string responseStr;
                        // Get the final response string.
                        responseStr = rest.FullRequestString("POST", strlinkPath, json.Emit());

                        // A transport failure ends this call; a top-level call also reports the
                        // Chilkat error text.
                        if (rest.LastMethodSuccess == false)
                        {
                            log.LogFile("Error: EnumerateAllFilesAndFolders " + rest.LastErrorText, "");
                            if (bRoot)
                            {
                                strError = rest.LastErrorText;
                            }
                            return;
                        }
                        // An error status ends this call. A top-level call reports the status
                        // text, and the rest of the response is logged.
                        if (rest.ResponseStatusCode != 200)
                        {
                            log.LogFile("Error: EnumerateAllFilesAndFolders ", "");
                            log.LogFile("response status code = " + Convert.ToString(rest.ResponseStatusCode), "");
                            log.LogFile("response status text = " + rest.ResponseStatusText, "");
                            if (bRoot)
                            {
                                strError = rest.ResponseStatusText;
                            }
                            log.LogFile("response header: " + rest.ResponseHeader, "");
                            log.LogFile("response body (if any): " + responseStr, "");
                            log.LogFile("---", "");
                            log.LogFile("LastRequestStartLine: " + rest.LastRequestStartLine, "");
                            return;
                        }

                        // Parse the JSON response.
                        Chilkat.JsonObject json2 = new Chilkat.JsonObject();
                        json2.Load(responseStr);
                        json2.EmitCompact = false;

                        int i;
                        int count_i;
                        string strTag;
                        count_i = json2.SizeOfArray("entries");
                        i = 0;
                        strTag = string.Empty;
                        string strFullPath = string.Empty;
                        if (i < count_i)
                        {
                            log.LogFile("----Root Files and Folders----", "");
                        }

                        while (i < count_i)
                        {
                            json2.I = i;

                            if (json2.StringOf("entries[i].\".tag\"") == "file")
                            {
                                strTag = "file";
                                string strFilePath = json2.StringOf("entries[i].path_lower");
                                string strFileName = json2.StringOf("entries[i].name");
                                string strServerModified = string.Empty;
                                string strClientModified = string.Empty;
                                strServerModified = json2.StringOf("entries[i].server_modified");
                                strClientModified = json2.StringOf("entries[i].client_modified");
                                // Times are stored as local text in yyyy-MM-dd HH:mm:ss form. For
                                // example, a server time of 12:24:42Z on a machine at UTC+05:30
                                // becomes 17:54:42 on the same day.
                                var dtServerModified = Convert.ToDateTime(strServerModified);
                                var dtServerLocal = dtServerModified.ToLocalTime();

                                var dtClientModified = Convert.ToDateTime(strClientModified);
                                var dtClientLocal = dtClientModified.ToLocalTime();

                                string strdateServertime = dtServerLocal.ToString("yyyy") + "-" + dtServerLocal.ToString("MM") + "-" + dtServerLocal.ToString("dd") + " " + dtServerLocal.ToString("HH") + ":" + dtServerLocal.ToString("mm") + ":" + dtServerLocal.ToString("ss");
                                string strdateClientTime = dtClientLocal.ToString("yyyy") + "-" + dtClientLocal.ToString("MM") + "-" + dtClientLocal.ToString("dd") + " " + dtClientLocal.ToString("HH") + ":" + dtClientLocal.ToString("mm") + ":" + dtClientLocal.ToString("ss");

                                // Entries whose path has no dot, such as /docs/readme, are skipped
                                // and appear in neither report. /docs/report.pdf goes on with the
                                // extension .pdf.
                                if (strFilePath.LastIndexOf('.') > 0)
                                {
                                    log.LogFile(strTag + " path : " + strFilePath, m_ProfileName);

                                    // A new detail for each file. It carries the listing's folder
                                    // path, the two local times, the template id and the admin
                                    // member id into the checks and reports.
                                    objDropBoxFileDetail = new DropBoxFileDetail();

                                    objDropBoxFileDetail.strFolderPath = strFolderPath;
                                    objDropBoxFileDetail.strFilePath = strFilePath;
                                    objDropBoxFileDetail.strFileExtention = strFilePath.Substring(strFilePath.LastIndexOf('.')).ToLower();
                                    objDropBoxFileDetail.strFileName = strFileName;
                                    objDropBoxFileDetail.strServerName = strServerName;
                                    // Derived from the file path, for example /projects/a/b.docx
                                    // gives projects; see GetRootFolderName.
                                    objDropBoxFileDetail.strFolderName = GetRootFolderName(strFilePath, bRoot);
                                    objDropBoxFileDetail.strProfileID = objProfile.ProfileID;
                                    objDropBoxFileDetail.LastModifyServerTime = strdateServertime;
                                    objDropBoxFileDetail.LastModifyClientTime = strdateClientTime;
                                    objDropBoxFileDetail.strTemplateID = strTemplateID;
                                    objDropBoxFileDetail.strUserTeamMemberID = strUserTeamMemberID;

                                    ClassifySelectedFile(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, lAuthenticationString, bRoot);
                                }
                            }
                            else if (json2.StringOf("entries[i].\".tag\"") == "folder")
                            {
                                strTag = "folder";
                                strFullPath = json2.StringOf("entries[i].path_lower");
                                log.LogFile(strTag + " path : " + strFullPath, "");
                                string strLocalError = string.Empty;
                                // The nested call starts a fresh listing of the subfolder with
                                // bRoot false and a local error string, so its failures are only
                                // logged.
                                EnumerateAllfilesAndSubFolders(rest, objProfile, dbx, strFullPath, lAuthenticationString, objDataDiscovery, false, lAuthenticationString, strServerName, TempFolderName, false, ref strLocalError, strUserTeamMemberID, false, string.Empty, "/2/files/list_folder");
                                strFullPath = string.Empty;
                            }
                            else
                            {
                                strTag = "object";
                                log.LogFile(strTag + " path : " + json2.StringOf("entries[i].path_lower"), "");
                            }

                            i = i + 1;
                        }
                        // After every entry on this page is handled, a true has_more sends the
                        // cursor to the /continue endpoint. That endpoint takes only the cursor;
                        // the folder being listed goes with it for the next page's reports.
                        if (i == count_i)
                        {
                            has_more = json2.BoolOf("has_more");

                            if (has_more)
                            {
                                string strLocalError = string.Empty;
                                cursor = json2.StringOf("cursor");
                                EnumerateAllfilesAndSubFolders(rest, objProfile, dbx, strFolderPath, lAuthenticationString, objDataDiscovery, false, lAuthenticationString, strServerName, TempFolderName, false, ref strLocalError, strUserTeamMemberID, has_more, cursor, "/2/files/list_folder/continue");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends this call, including the rest of the page and any later pages,
                // and is only logged.
                log.LogFile("Error: EnumerateAllFilesAndFolders " + ex.Message, "");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="dbx"></param>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="strAccessToken"></param>
        /// <returns></returns>
        public DropBoxFileDetail ClassifySelectedFile(Rest rest, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken, bool bRoot)
        {
            // The tag check runs outside the try. checkNewOrModifiedMain catches its own errors
            // and answers false on failure, so such a file is skipped for this run.
            bool bIsNewOrModifiedFile = false;
            bIsNewOrModifiedFile = checkNewOrModifiedMain(rest, objProfile, objDropBoxFileDetail, strAccessToken);
            try
            {
                if (bIsNewOrModifiedFile)
                {
                    // ProcessSelectedFileMain and the methods it calls fill this same detail
                    // object, so the tag strings they set are visible below.
                    ProcessSelectedFileMain(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken, bRoot);
                    String LCheckSum = objProfile.ProfileChecksum.ToString();
                    // LastModifyServerTime is the local text built during listing. Parsing it back
                    // gives seconds-precision ticks, the same value checkNewOrModifiedMain
                    // computes, so an unchanged file compares equal on the next scan.
                    var dtServerModified = Convert.ToDateTime(objDropBoxFileDetail.LastModifyServerTime);
                    // The server-modified time, as ticks, is written back as a tag. On the next
                    // scan, checkNewOrModifiedMain compares the same value against SysazoTag3 to
                    // skip unchanged files.
                    long lServerTicks = dtServerModified.Ticks;

                    string strTicks = lServerTicks.ToString();
                    // Tagging happens only when scanning produced all three tag strings. A file
                    // whose content could not be fetched leaves them empty and gets neither tags
                    // nor a success record.
                    if (!string.IsNullOrEmpty(objDropBoxFileDetail.strFilePath) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strTagSting) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strTagCompliance) &&
                        !string.IsNullOrEmpty(objDropBoxFileDetail.strDBTag) &&
                        !string.IsNullOrEmpty(LCheckSum) &&
                        !string.IsNullOrEmpty(strTicks))
                    {



                        log.LogFile("classified file path:  " + objDropBoxFileDetail.strFilePath, m_ProfileName);

                        Tagging objTagging = new Tagging();
                        try
                        {
                            // Parses the pattern XML and the compliance text into strPatternList,
                            // strTemplateList, COUNT, MVT and RLT. It must run before
                            // SuccessReportTempfuntionForDB, which rewrites the angle brackets in
                            // strTagSting.
                            objDropBoxFileDetail = GetDropBoxTagsCompressionfuntionForDB(objDropBoxFileDetail);

                            if (!string.IsNullOrEmpty(objDropBoxFileDetail.strPatternList) &&
                                  !string.IsNullOrEmpty(objDropBoxFileDetail.COUNT) &&
                                  !string.IsNullOrEmpty(objDropBoxFileDetail.MVT) &&
                                  !string.IsNullOrEmpty(objDropBoxFileDetail.RLT))
                            {
                                // The last tag value packs the three counts in angle brackets:
                                // COUNT 3, MVT 1 and RLT 2 give <3><1><2>. The success record is
                                // added only when TagIntoFile reports success.
                                if (objTagging.TagIntoFile(rest, objDropBoxFileDetail, objDropBoxFileDetail.strProfileID.ToString(), LCheckSum, strTicks, "<" + objDropBoxFileDetail.COUNT + "><" + objDropBoxFileDetail.MVT + "><" + objDropBoxFileDetail.RLT + ">", strAccessToken))
                                {
                                    var dtNow = DateTime.Now;
                                    // Classification time in local yyyy-MM-dd HH:mm:ss form,
                                    // written into both the lmdt and the ct fields of the record.
                                    string strLastClassifyTime = dtNow.ToString("yyyy") + "-" + dtNow.ToString("MM") + "-" + dtNow.ToString("dd") + " " + dtNow.ToString("HH") + ":" + dtNow.ToString("mm") + ":" + dtNow.ToString("ss");
                                    objDropBoxFileDetail.strLastClassifyTime = strLastClassifyTime;

                                    objDropBoxFileDetail = SuccessReportTempfuntionForDB(objDropBoxFileDetail);

                                }
                            }
                        }
                        finally
                        {
                            objTagging.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the file path, and the detail is returned as far as it
                // was filled.
                log.LogFile("Error in ClassifySelectedFile, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
            }
            return objDropBoxFileDetail;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="rest"></param>
        /// <param name="objProfile"></param>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="lAuthenticationString"></param>
        /// <returns></returns>
        private bool checkNewOrModifiedMain(Chilkat.Rest rest, XMLManager.Profile objProfile, DropBoxFileDetail objDropBoxFileDetail, string lAuthenticationString)
        {
            // Examples with a profile checksum of 5: a stored 4 gives true; a stored 5 with equal
            // ticks gives false; a stored 6 with equal ticks also gives false, because only a
            // higher profile checksum counts.
            bool bIsNewOrModifiedFile = false;
            try
            {
                var dtServerModified = Convert.ToDateTime(objDropBoxFileDetail.LastModifyServerTime);
                long lServerModifiedTicks = dtServerModified.Ticks;

                long SysazoCheckSum = objProfile.ProfileChecksum;
                Dictionary<String, String> dicDropboxTags = new Dictionary<String, String>();
                dicDropboxTags = GetTagFromFile(rest, objDropBoxFileDetail, lAuthenticationString);

                long lStoredChecksum = 0;
                long lStoredModifiedTicks = 0;
                string strStoredChecksum = string.Empty;
                string LastModifyString = string.Empty;
                
                // The dictionary holds tags only when the file carries the property group. Reading
                // the keys directly assumes GetTagFromFile stored all four SysazoTag fields
                // together.
                if (dicDropboxTags.Count > 0)
                {
                    strStoredChecksum = dicDropboxTags["SysazoTag2"];
                    LastModifyString = dicDropboxTags["SysazoTag3"];
                }

                if (!string.IsNullOrEmpty(strStoredChecksum))
                {
                    // Unlike the ticks below, a non-numeric checksum is not caught locally. It
                    // reaches the outer catch and the method returns false, so the file is
                    // skipped.
                    lStoredChecksum = Convert.ToInt64(strStoredChecksum);
                }
                if (!string.IsNullOrEmpty(LastModifyString))
                {
                    try
                    {
                        // A stored value that is not a number leaves lStoredModifiedTicks at 0. That differs
                        // from any real tick count, so the file is classified again.
                        lStoredModifiedTicks = long.Parse(LastModifyString);
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // A file is treated as new or modified when the profile checksum is higher than
                // the one stored in SysazoTag2. It is also treated that way when the
                // server-modified ticks differ from the ticks stored in SysazoTag3. A file with
                // no tags reads both values as 0, so it always qualifies unless its modified time
                // is exactly 0 ticks.
                if (SysazoCheckSum > lStoredChecksum || lServerModifiedTicks != lStoredModifiedTicks)
                {
                    bIsNewOrModifiedFile = true;
                }
            }
            catch (Exception ex)
            {
                // On any error the answer is false, and the file is not classified in this run.
                log.LogFile("Error in checkNewOrModifiedMain, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
            }
            return bIsNewOrModifiedFile;
        }



        /// <summary>
        /// 
        /// </summary>
        /// <param name="path"></param>
        /// <param name="bRoot"></param>
        /// <returns></returns>
        public string GetRootFolderName(string path, bool bRoot)
        {
            // Returns the first segment of a path that has at least two slashes, so
            // /projects/a/b.docx gives projects. A path with one slash, such as /b.docx, and an
            // empty path give (/). A non-empty path without a slash, or null, gives an empty
            // string.
            string strRootFolderPath;
            strRootFolderPath = string.Empty;

            try
            {
                // for Scanning Entire Root Folder.
                var nSlash = 0;
                nSlash = path.Count(x => x == '/');
                if (nSlash == 1)
                {
                    strRootFolderPath = "(/)";
                    return strRootFolderPath;
                }

                if (!string.IsNullOrEmpty(path))
                {
                    if (path.IndexOf("/") >= 0)
                    {
                        string strAfterFirstSlash = path.Substring((path.IndexOf("/") + 1));

                        int iSlash = strAfterFirstSlash.IndexOf("/");
                        if (iSlash > 0)
                        {
                            strRootFolderPath = path.Substring(path.IndexOf("/") + 1, iSlash);
                        }

                    }
                }
                else
                {
                    strRootFolderPath = "(/)";
                }
            }
            catch (Exception)
            {
            }
            return strRootFolderPath;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="lAuthenticationString"></param>
        public Dictionary<String, String> GetTagFromFile(Rest rest, DropBoxFileDetail objDropBoxFileDetail, string lAuthenticationString)
        {
            // Asks get_metadata for the file with only the template's property group included, and
            // turns the group's first four fields into name/value pairs, such as SysazoTag2 and
            // its stored checksum. For a file without the group, or an error body, there is no
            // property_groups array, the loop does not run, and the dictionary stays empty.
            Dictionary<String, String> dicDropboxTags = new Dictionary<String, String>();
            try
            {
                rest.ClearAllHeaders();
                rest.AddHeader("Content-Type", "application/json");
                rest.AddHeader("Authorization", "Bearer " + lAuthenticationString);
                // Acts as the admin member looked up for the folder, so that the metadata call
                // reaches that member's view of the files.
                rest.AddHeader("Dropbox-API-Select-Admin", objDropBoxFileDetail.strUserTeamMemberID);

                //{
                //    "path": "/Homework/math/Matrices.txt",
                //    "include_media_info": false,
                //    "include_deleted": false,
                //    "include_has_explicit_shared_members": false,
                //    "include_property_groups": {
                //        ".tag": "filter_some",
                //        "filter_some": [
                //        "ptid:1a5n2i6d3OYEAAAAAAAAAw"
                //        ]
                //    }
                //}

                Chilkat.JsonObject json = new Chilkat.JsonObject();
                json.UpdateString("path", objDropBoxFileDetail.strFilePath);
                json.UpdateString("include_property_groups.\".tag\"", "filter_some");
                json.UpdateString("include_property_groups.filter_some[0]", objDropBoxFileDetail.strTemplateID);

                rest.AddHeader("Content-Type", "application/json");

                // Get the final response string.
                string responseStr;
                responseStr = rest.FullRequestString("POST", "/2/files/get_metadata", json.Emit());

                // Parse the JSON response.
                Chilkat.JsonObject json2 = new Chilkat.JsonObject();
                json2.Load(responseStr);
                json2.EmitCompact = false;
                Console.WriteLine(json2.Emit());

                //Sample Response
                //{
                //    ".tag": "file",
                //    "name": "Matrices.txt",
                //    "path_lower": "/homework/math/matrices.txt",
                //    "path_display": "/Homework/math/Matrices.txt",
                //    "id": "id:hNr1GO6iCtAAAAAAAAARFQ",
                //    "client_modified": "2019-12-09T05:59:55Z",
                //    "server_modified": "2020-01-06T12:24:42Z",
                //    "rev": "010a04edc5d990000000002a7855590",
                //    "size": 9449,
                //    "property_groups": [
                //        {
                //            "template_id": "ptid:1a5n2i6d3OYEAAAAAAAAAw",
                //            "fields": [
                //                {
                //                    "name": "SysazoTag1",
                //                    "value": "Confidential"
                //                },
                //                {
                //                    "name": "SysazoTag2",
                //                    "value": "2"
                //                },
                //                {
                //                    "name": "SysazoTag3",
                //                    "value": "2019-12-09 05:59:55"
                //                }
                //            ]
                //        }
                //    ],
                //    "has_explicit_shared_members": false
                //}

                int i;
                int count_i;
                count_i = json2.SizeOfArray("property_groups");
                i = 0;
                // Fields are taken by position 0 to 3. Dictionary.Add throws on a repeated name,
                // so a second group with the same field names ends the loop in the catch, keeping
                // the four pairs already added.
                while (i < count_i)
                {
                    json2.I = i;
                    dicDropboxTags.Add(json2.StringOf("property_groups[i].fields[0].name"), json2.StringOf("property_groups[i].fields[0].value"));
                    dicDropboxTags.Add(json2.StringOf("property_groups[i].fields[1].name"), json2.StringOf("property_groups[i].fields[1].value"));
                    dicDropboxTags.Add(json2.StringOf("property_groups[i].fields[2].name"), json2.StringOf("property_groups[i].fields[2].value"));
                    dicDropboxTags.Add(json2.StringOf("property_groups[i].fields[3].name"), json2.StringOf("property_groups[i].fields[3].value"));
                    i = i + 1;

                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error in GetTagFromFile, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
            }
            return dicDropboxTags;
        }

        /// <summary>
        /// This method is for ECA File Classification.
        /// </summary>
        /// <returns></returns>
        public DropBoxFileDetail ProcessSelectedFileMain(Rest rest, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken, bool bRoot)
        {
            // Decides by extension, ignoring case. INCLUDE mode processes listed extensions,
            // EXCLUDE mode processes unlisted ones, and any other mode processes all; unsupported
            // extensions go to the failed report. In INCLUDE mode with .pdf and .exe listed, a.pdf
            // is scanned, b.exe is reported as failed, and c.txt is skipped with no report.
            string strFileExtension = string.Empty;
            try
            {
                // After a stop, no file is processed and the finally block below also does
                // nothing.
                if (bContinueLooping)
                {

                    strFileExtension = objDropBoxFileDetail.strFileExtention.ToLower();

                    if (objProfile.FileMask.Mode == Macro.INCLUDE)
                    {
                        if (m_FileEx.FindIndex(x => x.Equals(strFileExtension, StringComparison.OrdinalIgnoreCase)) != -1)
                        {
                            if (!NotSupportedFileExtention.Contains(strFileExtension))
                            {
                                objDropBoxFileDetail = ProcessValidFile_Main(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }
                            else
                            {
                                // Direct failed-report path for unsupported extensions. With no
                                // error message on the detail, the record carries
                                // Macro.ER_FILE_TYPE.
                                ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken, bRoot);
                            }
                        }
                    }
                    else if (objProfile.FileMask.Mode == Macro.EXCLUDE)
                    {
                        if (m_FileEx.FindIndex(x => x.Equals(strFileExtension, StringComparison.OrdinalIgnoreCase)) == -1)
                        {
                            if (!NotSupportedFileExtention.Contains(strFileExtension))
                            {
                                objDropBoxFileDetail = ProcessValidFile_Main(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                            }
                            else
                            {
                                ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken, bRoot);
                            }
                        }
                    }
                    else
                    {
                        if (!NotSupportedFileExtention.Contains(strFileExtension))
                        {
                            objDropBoxFileDetail = ProcessValidFile_Main(rest, objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken);
                        }
                        else
                        {
                            ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken, bRoot);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // An exception marks the detail as failed with its message, and the finally block
                // then reports it.
                log.LogFile("Error in Processing Selected File Main, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = ex.Message;
            }
            finally
            {
                // bIsSuccess == false marks a failed file here. It is flipped to true before
                // ProcessFailedFiles_Main so the same file is not reported twice. The catch
                // above sets false together with an error message.
                if (bContinueLooping)
                {
                    if (objDropBoxFileDetail.bIsSuccess == false)
                    {
                        objDropBoxFileDetail.bIsSuccess = true;
                        ProcessFailedFiles_Main(objProfile, objDataDiscovery, dbx, objDropBoxFileDetail, strAccessToken, bRoot);
                    }

                }
            }
            GC.Collect();
            return objDropBoxFileDetail;
        }

        /// <summary> 
        /// This method downloads or exports the file and reads its content.
        /// </summary>
        /// <param name="dbx"></param>
        /// <param name="strFilePath"></param>
        /// <param name="strAccessToken"></param>
        /// <returns></returns>
        async public Task<Tuple<string, DropBoxFileDetail>> ProcessDropBoxFile(DropboxClient dbx, string strFilePath, string strAccessToken)
        {
            // Downloads the content twice, or exports it when the file is not downloadable: one
            // copy fills output, and a second fills ObjStream, which is rewound to position 0
            // before GetItemContentDB reads it. The content text and the detail come back as a
            // tuple. A failure leaves the content empty and marks the detail as failed.
            DropBoxFileDetail objDropBoxFileDetail = new DropBoxFileDetail();
            string strContent = string.Empty;
            string strFileExtension = string.Empty;
            try
            {
                DropboxClient Userdbx = new DropboxClient(strAccessToken);
                var output = new MemoryStream();
                System.IO.Stream ObjStream = new MemoryStream();

                // The extension is taken from the last dot after position 0 and lower-cased; a
                // path without such a dot leaves it empty.
                if (strFilePath.LastIndexOf('.') > 0)
                {
                    strFileExtension = strFilePath.Substring(strFilePath.LastIndexOf('.')).ToLower();
                }

                Metadata mdFile = await dbx.Files.GetMetadataAsync(strFilePath, false, false, false);

                // Dropbox marks some files, such as cloud-native documents, as not downloadable.
                // Those are fetched through the export call on their lower-case path instead.
                if (mdFile.AsFile.IsDownloadable)
                {
                    using (var response = await dbx.Files.DownloadAsync(strFilePath))
                    {
                        var urlResponse = await response.GetContentAsStreamAsync();
                        urlResponse.CopyTo(output);
                    }

                    using (var response = await dbx.Files.DownloadAsync(strFilePath))
                    {
                        var urlResponse = await response.GetContentAsStreamAsync();
                        urlResponse.CopyTo(ObjStream);
                        ObjStream.Position = 0;
                        using (GetObjectData objGetObjectData = new GetObjectData())
                        {
                            objGetObjectData.GetItemContentDB(strFileExtension, ObjStream, ref objDropBoxFileDetail, ref strContent, strFilePath, output, m_bOCREnable);
                        }
                    }
                }
                else
                {
                    using (var response = await dbx.Files.ExportAsync(mdFile.PathLower))
                    {
                        var urlResponse = await response.GetContentAsStreamAsync();
                        urlResponse.CopyTo(output);
                    }

                    using (var response = await dbx.Files.ExportAsync(mdFile.PathLower))
                    {
                        var urlResponse = await response.GetContentAsStreamAsync();
                        urlResponse.CopyTo(ObjStream);
                        ObjStream.Position = 0;
                        using (GetObjectData objGetObjectData = new GetObjectData())
                        {
                            objGetObjectData.GetItemContentDB(strFileExtension, ObjStream, ref objDropBoxFileDetail, ref strContent, strFilePath, output, m_bOCREnable);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = ex.Message;
            }

            return new Tuple<string, DropBoxFileDetail>(strContent, objDropBoxFileDetail);
        }

        /// <summary>
        /// This will get TemplateString
        /// </summary>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="dbx"></param>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="strAccessToken"></param>
        public DropBoxFileDetail ProcessValidFile_Main(Rest rest, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken)
        {
            // Turns a file into tag strings in three stages: get a content stream, extract text
            // with GetItemContentDB, then run GetSensitiveInfo and store its three results on the
            // detail. A failure in the first two stages marks the detail as failed and returns
            // early, and ProcessSelectedFileMain then files it in the failed report.
            System.IO.Stream ObjStream = null;
            var output = new MemoryStream();
            string strLogPath = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ProfileName;
            DDEngine.ErrorDetail objError = new DDEngine.ErrorDetail();
            using Tagging objTagging = new Tagging();
            try
            {
                // ".paper" documents are read through the Paper path and not through the download.
                // Their exported text is the content stream; a failed export leaves it null.
                if (objDropBoxFileDetail.strFileExtention == ".paper")
                {
                    string strPaperId = "id:I8gQOhKRnLAAAAAAAAACTg";
                    string strMainfile = GetStringFromDropBoxPapper(objDropBoxFileDetail.strFilePath, strAccessToken, strPaperId);
                    // Encoding.Default turns the exported text into bytes. An empty result leaves
                    // the stream null, which the check below reports as a failure.
                    ObjStream = string.IsNullOrEmpty(strMainfile) ? null : new MemoryStream(Encoding.Default.GetBytes(strMainfile));

                }
                else
                {

                    // Downloads as the admin team member looked up for the folder, through the
                    // team client's AsAdmin view.
                    using (Dropbox.Api.DropboxTeamClient dbxAdmin = new Dropbox.Api.DropboxTeamClient(strAccessToken))
                    {
                        var teamMemberId = objDropBoxFileDetail.strUserTeamMemberID;
                        var dbxMember = dbxAdmin.AsAdmin(teamMemberId);

                        // Waits synchronously on the download through Result. A failed download
                        // surfaces as an AggregateException, whose message is recorded by the
                        // catch below.
                        using (var response = dbxMember.Files.DownloadAsync(path: objDropBoxFileDetail.strFilePath))
                        {
                            using (var urlResponse = response.Result.GetContentAsStreamAsync())
                            {
                                // The stream is used only if the content task has already
                                // completed at this point; otherwise ObjStream stays null and the
                                // file is reported as failed.
                                if (urlResponse.IsCompleted)
                                {
                                    urlResponse.Result.CopyTo(output);
                                    ObjStream = output;
                                    ObjStream.Position = 0;
                                }
                            }
                            response.Result.Dispose();
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                log.LogFile("Outer Error in Processing Valid File Main, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = ex.Message;
                return objDropBoxFileDetail;
            }

            string strContent = string.Empty;
            GetObjectData objGetObjectData = new GetObjectData();
            try
            {
                // A null stream means neither branch produced content, and the detail is failed
                // with a fixed message.
                if (ObjStream == null)
                {
                    log.LogFile("Outer Error in Processing Valid File Main, Error: File Steram is null ", m_ProfileName);
                    objDropBoxFileDetail.bIsSuccess = false;
                    objDropBoxFileDetail.strErrorMessage = "File can not be Processed.";
                    GC.Collect();
                    return objDropBoxFileDetail;
                }

                // Fills strContent with the extracted text. For downloads, output is the same
                // MemoryStream as ObjStream; for .paper files it is empty.
                objGetObjectData.GetItemContentDB(objDropBoxFileDetail.strFileExtention, ObjStream, ref objDropBoxFileDetail, ref strContent, objDropBoxFileDetail.strFilePath, output, m_bOCREnable);
            }
            finally
            {
                if (objGetObjectData != null)
                {
                    objGetObjectData.Dispose();
                    objGetObjectData = null;
                }
            }

            string strCountList = string.Empty;
            string strchecksumList = string.Empty;
            string strTagStringA = string.Empty;
            int iLenDoc;
            string strTagStringTemp = string.Empty;
            string strTagStringTemp1 = string.Empty;

            iLenDoc = strContent.Length;

            strTagStringTemp = string.Empty;
            try
            {
                // NUL and ÿ characters are removed, so they are not part of the text matched by
                // the scanner.
                strContent = strContent.Replace("\0", "");
                strContent = strContent.Replace("ÿ", "");
                // GetSensitiveInfo returns the pattern XML and, through its ref arguments, the
                // checksum list and the count list. These become strTagSting, strTagCompliance and
                // strDBTag, and ClassifySelectedFile tags the file only when all three are
                // non-empty.
                strTagStringA = objDataDiscovery.GetSensitiveInfo(strContent, ref objError, ref strchecksumList, ref strCountList);
                strTagStringTemp1 = strchecksumList;
                strTagStringTemp = strCountList;
                objDropBoxFileDetail.strTagSting = strTagStringA;
                objDropBoxFileDetail.strTagCompliance = strTagStringTemp1;
                objDropBoxFileDetail.strDBTag = strTagStringTemp;
                // A scan error fails the detail even though the tag strings were stored, and
                // ProcessSelectedFileMain then adds the file to the failed report.
                if (objError.bIsSuccess == false)
                {
                    objDropBoxFileDetail.bIsSuccess = false;
                    objDropBoxFileDetail.strErrorMessage = objError.strErrorMessage;
                }
                // Closing ObjStream also closes output in the download branch, since both refer to
                // the same object there.
                if (ObjStream != null)
                {
                    try
                    {
                        ObjStream.Close();
                        ObjStream.Dispose();
                        ObjStream = null;
                    }
                    catch
                    {
                        ObjStream = null;
                    }
                }

            }
            catch (Exception ex)
            {
            }
            GC.Collect();
            return objDropBoxFileDetail;
        }

        /// <summary>
        /// Downloads one file with low-level Chilkat calls, acting as the given admin member. It
        /// returns the bytes in a new MemoryStream, or null when the status is outside 200 to 299.
        /// The steps must run in this order: send the request, read the response header, then read
        /// the body as text or as a stream.
        /// </summary>
        public System.IO.Stream GetFileStream(Chilkat.Rest rest, string strAccessToken, string strFilePath, string strUserTeamMember)
        {
            System.IO.Stream returnStream = null;
      
            // Clears headers on the passed Rest so that Content-Type and earlier Dropbox-API-Arg
            // values do not go with this download.
            rest.ClearAllHeaders();

            // Provide the access token in the authorization header:

            rest.AddHeader("Authorization", "Bearer " + strAccessToken);

            // When working with DropBox for Business, if your app has team file access permission...
            // You can access non-team member's files like this: (See https://www.dropbox.com/developers/documentation/http/teams#auth)
            // If your app triggers actions on behalf of team members, use the Dropbox-API-Select-User or Dropbox-API-Select-Admin header with
            // the ID of the team member on behalf of whom the action is to be taken.
            rest.AddHeader("Dropbox-API-Select-Admin", strUserTeamMember);

            // Create an HTTP request with the following content:
            // POST https://content.dropboxapi.com/2/files/download

            bool success;

            // Create a small JSON document to in the Dropbox-API-Arg header that 
            // tells the API which file we want to download..
            {
                //tell which file to download
                Chilkat.JsonObject json = new Chilkat.JsonObject();
                json.AppendString("path", strFilePath);
                rest.AddHeader("Dropbox-API-Arg", json.Emit());
            }


            success = rest.SendReqNoBody("POST", "/2/files/download");

            int statusCode = rest.ReadResponseHeader();

            if ((statusCode < 200) || (statusCode > 299))
            {
                // The Dropbox API sends back an error JSON document when the HTTP status 
                // code is other than 200..299.  In that case, we want to read the body
                // and examine it..
                Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
                // The error body is read and its text discarded; the caller gets null.
                success = rest.ReadRespSb(sbResponse);
                if (success == true)
                {
                    sbResponse.GetAsString();
                }
                return returnStream;
            }
            else
            {
                // Dropbox sends back the binary content of the file.  The file data 
                // is not encapsulated in any document format, such as JSON or Multipart or Base64...
                // Therefore, we'll use a Chilkat Stream to read the binary response body...
                Chilkat.Stream strm = new Chilkat.Stream();


                // The whole body is read into the Chilkat stream and copied into a MemoryStream
                // positioned at 0, which the caller then owns.
                success = rest.ReadRespBodyStream(strm, false);
                byte[] fileBytes = strm.ReadBytes();

                return new MemoryStream(fileBytes);

            }

        }

        /// <summary>
        /// 
        /// </summary>
        public static string ExecutionPath
        {
            // Returns the folder that holds the entry assembly. For C:\App\bin\Host.exe, a
            // trailing backslash is added, GetParent then yields C:\App\bin\Host.exe itself, and
            // its Parent gives C:\App\bin.
            get
            {
                string strPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                strPath = strPath.TrimEnd('\\');
                DirectoryInfo directoryInfoObject = System.IO.Directory.GetParent(strPath.EndsWith("\\") ? strPath : (strPath + "\\"));
                return directoryInfoObject.Parent.FullName;
            }
        }

        #region  For the Paper API
        /// <summary>
        /// 
        /// </summary>
        /// <param name="strFilePath"></param>
        /// <param name="AccessToken"></param>
        /// <param name="strTempId"></param>
        /// <returns></returns>
        public string GetStringFromDropBoxPapper(string strFilePath, string AccessToken, string strTempId)
        {
            // Runs two requests on one content-host connection, first cloud_docs/get_content and
            // then files/export for the given path, both writing into sbResponse. The text is
            // returned only when the export succeeds with a status of 299 or lower; otherwise the
            // result is an empty string.
            string strContents = string.Empty;
            var strIds = GetPaperDocsIDs(strFilePath, AccessToken);

            Chilkat.Rest rest = new Chilkat.Rest();
            bool bAutoReconnect = true;
            int port = 443;
            bool bTls = true;
            bool success;

            // Connect using TLS.
            success = rest.Connect("content.dropboxapi.com", port, bTls, bAutoReconnect);


            // Provide the access token in the authorization header:
            rest.AddHeader("Authorization", "Bearer " + AccessToken);

            // Provide the Dropbox-API-Arg which includes the doc_id.
            rest.AddHeader("Dropbox-API-Arg", "{\"file_id\": \"id:I8gQOhKRnLAAAAAAAAACTg\"}");

            Chilkat.StringBuilder sbResponse = new Chilkat.StringBuilder();
            success = rest.FullRequestNoBodySb("POST", "/2/cloud_docs/get_content", sbResponse);

            var respStatusCode = rest.ResponseStatusCode;
            rest.AddHeader("Authorization", "Bearer " + AccessToken);

            Chilkat.JsonObject json = new Chilkat.JsonObject();
            json.AppendString("path", strFilePath);
            rest.AddHeader("Dropbox-API-Arg", json.Emit());
            string fName = ExecutionPath + "\\DDCModule" + "\\DRXTempFile";

            // GetRandomFileName gives a name such as abcd1234.xyz. Removing the dot gives
            // abcd1234xyz, so fName ends in \abcd1234xyz.txt under DDCModule\DRXTempFile.
            string tempFile = Path.GetRandomFileName().Replace(".", "");

            fName = fName + @"\" + tempFile + ".txt";
            // Send the HTTP request to download...
            success = rest.FullRequestNoBodySb("POST", "/2/files/export", sbResponse);
            // The text is taken before the response reads below run, so their outcome does not
            // change the returned value.
            if (success == true && rest.ResponseStatusCode <= 299)
            {
                strContents = sbResponse.GetAsString();
            }

            int statusCode = rest.ReadResponseHeader();

            if ((statusCode >= 200) && (statusCode <= 299))
            {
                Chilkat.Stream strm = new Chilkat.Stream();
                strm.SinkFile = @"./Prime_Numbers.txt";
                success = rest.ReadRespBodyStream(strm, false);

            }
            else
            {
                Chilkat.StringBuilder sbResponse1 = new Chilkat.StringBuilder();
                success = rest.ReadRespSb(sbResponse1);
            }

            // An empty result makes ProcessValidFile_Main report the .paper file as failed.
            return strContents;

        }


        /// <summary>
        /// This will get PaperDoc IDs
        /// </summary>
        /// <param name="strFilePath"></param>
        /// <param name="AccessToken"></param>
        /// <returns></returns>
        public List<string> GetPaperDocsIDs(string strFilePath, string AccessToken)
        {
            // This is main Object Which will serve API request.

            List<string> lstdocid = new List<string>();

            // This example uses TLS.
            bool bAutoReconnect = true;
            int port = 443;
            bool bTls = true;
            bool success;

            // Posts the path to paper/docs/get_metadata on the API host with the bearer token; the
            // response body lands in sbResponseBody.
            Chilkat.Rest rest = new Chilkat.Rest();
            // Connect using TLS.
            success = rest.Connect("api.dropboxapi.com", port, bTls, bAutoReconnect);

            Chilkat.JsonObject json = new Chilkat.JsonObject();

            json.AppendString("path", strFilePath);

            // Provide the access token in the authorization header:
            rest.AddHeader("Authorization", "Bearer " + AccessToken);

            Chilkat.StringBuilder sbRequestBody = new Chilkat.StringBuilder();
            json.EmitSb(sbRequestBody);

            // StringBuilders are a special kind of string used as
            // input/output params for better performance.
            Chilkat.StringBuilder sbResponseBody = new Chilkat.StringBuilder();

            // The FullRequestSb method takes 2 StringBuilders as params.
            // The first StringBuilder contains the request body.
            // The 2nd StringBuilder is the output param that will get the response body.
            success = rest.FullRequestSb("POST", "/2/paper/docs/get_metadata", sbRequestBody, sbResponseBody);

            var respStatusCode = rest.ResponseStatusCode;

            return lstdocid;
        }





        #endregion

        /// <summary>
        /// Performs the same scan as ProcessValidFile_Main, without the .paper branch. The admin
        /// member id is fetched here through GetUserTeamMemberID, which clears the headers of the
        /// passed Rest. A download error does not return early, so the null-stream check replaces
        /// its message with "file could not be found.". The scan stage has no try, so its
        /// exceptions reach the caller.
        /// </summary>
        public DropBoxFileDetail ProcessValidFile_Main_RE(Chilkat.Rest rest, XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail, string strAccessToken, bool bOCREnable = false)
        {
            System.IO.Stream ObjStream = null;
            var output = new MemoryStream();
            string strLogPath = m_DllFolderPath + "\\DDCModule\\DropBoxCache\\" + m_ProfileName;
            DDEngine.ErrorDetail objError = new DDEngine.ErrorDetail();
            using Tagging objTagging = new Tagging();

            try
            {
                using (Dropbox.Api.DropboxTeamClient dbxAdmin = new Dropbox.Api.DropboxTeamClient(strAccessToken))
                {
                    string strUserteamMemberId = GetUserTeamMemberID(rest, strAccessToken);
                    var teamMemberId = strUserteamMemberId;
                    var dbxMember = dbxAdmin.AsAdmin(teamMemberId);

                    using (var response = dbxMember.Files.DownloadAsync(path: objDropBoxFileDetail.strFilePath))
                    {
                        using (var urlResponse = response.Result.GetContentAsStreamAsync())
                        {
                            if (urlResponse.IsCompleted)
                            {
                                urlResponse.Result.CopyTo(output);
                                ObjStream = output;
                                ObjStream.Position = 0;
                            }
                        }
                        response.Result.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Outer Error in Processing Valid File Main, Entity: " + objDropBoxFileDetail.strFilePath + ". Error: " + ex.Message, m_ProfileName);
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = ex.Message;

            }

            string strContent = string.Empty;
            GetObjectData objGetObjectData = new GetObjectData();
            using (objGetObjectData)
            {
                // Sets the shared OCR field from the profile, while the extraction call below uses
                // the bOCREnable argument instead.
                if (objProfile.FileMask.OCREnabled == 1)
                {
                    m_bOCREnable = true;
                }

                if (ObjStream == null)
                {
                    log.LogFile("Outer Error in Processing Valid File Main, Error: File Steram is null ", m_ProfileName);
                    objDropBoxFileDetail.bIsSuccess = false;
                    objDropBoxFileDetail.strErrorMessage = "file could not be found.";
                    GC.Collect();
                    return objDropBoxFileDetail;
                }

                objGetObjectData.GetItemContentDB(objDropBoxFileDetail.strFileExtention, ObjStream, ref objDropBoxFileDetail, ref strContent, objDropBoxFileDetail.strFilePath, output, bOCREnable);
                try
                {
                    if (objGetObjectData != null)
                    {
                        objGetObjectData.Dispose();
                    }
                }
                catch
                {

                }
            }
            string strCountList = string.Empty;
            string strchecksumList = string.Empty;
            string strTagStringA = string.Empty;
            int iLenDoc;
            string strTagStringTemp = string.Empty;
            string strTagStringTemp1 = string.Empty;

            iLenDoc = strContent.Length;

            strTagStringTemp = string.Empty;

            strContent = strContent.Replace("\0", "");
            strContent = strContent.Replace("ÿ", "");
            strTagStringA = objDataDiscovery.GetSensitiveInfo(strContent, ref objError, ref strchecksumList, ref strCountList);
            strTagStringTemp1 = strchecksumList;
            strTagStringTemp = strCountList;
            objDropBoxFileDetail.strTagSting = strTagStringA;
            objDropBoxFileDetail.strTagCompliance = strTagStringTemp1;
            objDropBoxFileDetail.strDBTag = strTagStringTemp;
            if (objError.bIsSuccess == false)
            {
                objDropBoxFileDetail.bIsSuccess = false;
                objDropBoxFileDetail.strErrorMessage = objError.strErrorMessage;
            }
            if (ObjStream != null)
            {
                try
                {
                    ObjStream.Close();
                    ObjStream.Dispose();
                    ObjStream = null;
                }
                catch
                {
                    ObjStream = null;
                }
            }

            GC.Collect();

            return objDropBoxFileDetail;
        }

        /// <summary>
        /// This will add the file to the failed report.
        /// </summary>
        /// <param name="objProfile"></param>
        /// <param name="objDataDiscovery"></param>
        /// <param name="dbx"></param>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="strAccessToken"></param>
        /// <param name="bRoot"></param>
        public void ProcessFailedFiles_Main(XMLManager.Profile objProfile, DDEngine.DataDiscovery objDataDiscovery, DropboxClient dbx, DropBoxFileDetail objDropBoxFileDetail,
                                                string strAccessToken, bool bRoot)
        {
            // Builds one failed record from the detail and the profile and appends it to
            // strFailedfileStack through FailedReportTempfuntionForDB. Errors are logged, and the
            // record is then not added.
            FailedDataTable objFailedDataTable = new FailedDataTable();
            string strFilePath = string.Empty;
            try
            {
                objFailedDataTable = new FailedDataTable();
                strFilePath = objDropBoxFileDetail.strFilePath;
                objFailedDataTable.ProfileId = objProfile.ProfileID;
                objFailedDataTable.ClassifierType = "On Demand";
                objFailedDataTable.AgentServer = "NA";
                objFailedDataTable.FilePath = strFilePath;
                objFailedDataTable.FileId = objDropBoxFileDetail.strFileID;
                objFailedDataTable.FolderPath = GetRootFolderName(strFilePath, bRoot);
                objFailedDataTable.ObjectType = "File";
                objFailedDataTable.FileName = objDropBoxFileDetail.strFileName;
                if (!string.IsNullOrEmpty(objDropBoxFileDetail.strErrorMessage))
                {
                    objFailedDataTable.ErrorMessage = objDropBoxFileDetail.strErrorMessage;
                }
                else
                {
                    // Without an error message on the detail, the record gets Macro.ER_FILE_TYPE.
                    // This is the case for unsupported extensions sent here by
                    // ProcessSelectedFileMain.
                    objFailedDataTable.ErrorMessage = Macro.ER_FILE_TYPE;
                }
                // ErrorTime uses DateTime.ToString, so its format follows the current culture.
                objFailedDataTable.ErrorTime = DateTime.Now.ToString();
                objFailedDataTable.Criticality = "NA";
                // The server name comes from the first share folder, matching the strServerName
                // used for success records.
                objFailedDataTable.ServerName = objProfile.Dataset.Sharefolders[0].Server;

                FailedReportTempfuntionForDB(objFailedDataTable, ref strFailedfileStack);
            }
            catch (Exception ex)
            {
                log.LogFile("Error in ProcessFailedFiles_Main, Entity: " + strFilePath + ". Error: " + ex.Message, m_ProfileName);

            }
            GC.Collect();
        }

        /// <summary> 
        /// This will add the file to the success report.
        /// </summary>
        /// <param name="objDropBoxFileDetail"></param>
        /// <returns></returns>
        public DropBoxFileDetail SuccessReportTempfuntionForDB(DropBoxFileDetail objDropBoxFileDetail)
        {
            // Appends one <pfs> record for a classified file to strSuccessfileStack. Field
            // sources: sn is the server, pi the profile id, lmdt and ct the classification time,
            // fn, fp and fon the name, path and folder name, fni the fixed value 3004, fop the
            // folder path, pnl the patterns and tnl the templates, followed by rlt, mvt, count and
            // the tag string. dao and con are empty.
            try
            {
                objDropBoxFileDetail.strTagSting = objDropBoxFileDetail.strTagSting.Replace("<", "*");

                objDropBoxFileDetail.strTagSting = objDropBoxFileDetail.strTagSting.Replace(">", ";");

                string strSuccessReport = string.Format("<sn>{0}</sn><dao>{1}</dao><con>{2}</con><pi>{3}</pi><lmdt>{4}</lmdt><fn>{5}</fn><fp>{6}</fp>" +
                                                        "<fon>{7}</fon><fni>{8}</fni><fop>{9}</fop><ct>{10}</ct><pnl>{11}</pnl><tnl>{12}</tnl><rlt>{13}</rlt>" +
                                                        "<mvt>{14}</mvt><count>{15}</count><ftag>{16}</ftag>",
                                                        objDropBoxFileDetail.strServerName,
                                                        "",
                                                        "", //Sysazo Dataowner value
                                                        objDropBoxFileDetail.strProfileID.ToString(),
                                                        objDropBoxFileDetail.strLastClassifyTime,
                                                        objDropBoxFileDetail.strFileName, objDropBoxFileDetail.strFilePath,
                                                        objDropBoxFileDetail.strFolderName,
                                                         "3004",
                                                        objDropBoxFileDetail.strFolderPath,
                                                        objDropBoxFileDetail.strLastClassifyTime,
                                                        objDropBoxFileDetail.strPatternList,
                                                        objDropBoxFileDetail.strTemplateList,
                                                        objDropBoxFileDetail.RLT,
                                                        objDropBoxFileDetail.MVT,
                                                        objDropBoxFileDetail.COUNT,
                                                        objDropBoxFileDetail.strTagSting);
                strSuccessReport = "<pfs>" + strSuccessReport + "</pfs>";

                strSuccessfileStack = strSuccessfileStack + strSuccessReport;

                iLocalSuccessFileCount = iLocalSuccessFileCount + 1;
                // Flushes on the 11th record since the last flush, so each flush call here passes
                // 11 records. StartDropBoxClassification writes out the remainder.
                if (iLocalSuccessFileCount > 10)
                {
                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, m_ProfileName, ".DBxtmp");

                    iLocalSuccessFileCount = 0;
                    strSuccessfileStack = string.Empty;
                }
            }
            catch (Exception ex)
            {
            }
            return objDropBoxFileDetail;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="objDropBoxFileDetail"></param>
        /// <param name="strSuccessfileStack"></param>
        /// <returns></returns>
        public DropBoxFileDetail SuccessReportTempfuntionForDBRE(DropBoxFileDetail objDropBoxFileDetail, ref string strSuccessfileStack)
        {
            // Uses the same record format, but appends to the stack passed by ref, which hides the
            // field of the same name, and flushes after more than 100 records. It shares
            // iLocalSuccessFileCount with SuccessReportTempfuntionForDB, so calls to both count
            // toward the same thresholds.
            try
            {
                objDropBoxFileDetail.strTagSting = objDropBoxFileDetail.strTagSting.Replace("<", "*");

                objDropBoxFileDetail.strTagSting = objDropBoxFileDetail.strTagSting.Replace(">", ";");

                string strSuccessReport = string.Format("<sn>{0}</sn><dao>{1}</dao><con>{2}</con><pi>{3}</pi><lmdt>{4}</lmdt><fn>{5}</fn><fp>{6}</fp>" +
                                                        "<fon>{7}</fon><fni>{8}</fni><fop>{9}</fop><ct>{10}</ct><pnl>{11}</pnl><tnl>{12}</tnl><rlt>{13}</rlt>" +
                                                        "<mvt>{14}</mvt><count>{15}</count><ftag>{16}</ftag>",
                                                        objDropBoxFileDetail.strServerName,
                                                        "",
                                                        "", //Sysazo Dataowner value
                                                        objDropBoxFileDetail.strProfileID.ToString(),
                                                        objDropBoxFileDetail.strLastClassifyTime,
                                                        objDropBoxFileDetail.strFileName, objDropBoxFileDetail.strFilePath,
                                                        objDropBoxFileDetail.strFolderName,
                                                         "3004",
                                                        objDropBoxFileDetail.strFolderPath,
                                                        objDropBoxFileDetail.strLastClassifyTime,
                                                        objDropBoxFileDetail.strPatternList,
                                                        objDropBoxFileDetail.strTemplateList,
                                                        objDropBoxFileDetail.RLT,
                                                        objDropBoxFileDetail.MVT,
                                                        objDropBoxFileDetail.COUNT,
                                                        objDropBoxFileDetail.strTagSting);
                strSuccessReport = "<pfs>" + strSuccessReport + "</pfs>";

                strSuccessfileStack = strSuccessfileStack + strSuccessReport;

                iLocalSuccessFileCount = iLocalSuccessFileCount + 1;
                if (iLocalSuccessFileCount > 100)
                {
                    DropBoxDbManager.LoadDropBoxSuccessDataIntoFile(strSuccessfileStack, m_ProfileName, ".DBxtmp");

                    iLocalSuccessFileCount = 0;
                    strSuccessfileStack = string.Empty;
                }
            }
            catch (Exception ex)
            {
            }
            return objDropBoxFileDetail;
        }


        /// <summary>
        /// This will get the pattern list, template list and counts from the tag strings.
        /// </summary>
        /// <param name="objDropBoxFileDetail"></param>
        /// <returns></returns>
        public DropBoxFileDetail GetDropBoxTagsCompressionfuntionForDB(DropBoxFileDetail objDropBoxFileDetail)
        {
            // Fills the detail's pattern list, template list and counts. Any exception, whether
            // from the XML or from GetCountTempList, leaves strPatternList, strTemplateList,
            // COUNT, MVT and RLT as they were, so ClassifySelectedFile skips tagging.
            try
            {
                var strPatternList = string.Empty;
                string strTemplateList = string.Empty;
                string strCount = string.Empty;
                string strmvt = string.Empty;
                string strrlt = string.Empty;

                PatternDRxDDCSet objPatternSet = null;

                System.Xml.Serialization.XmlRootAttribute objRoot = new System.Xml.Serialization.XmlRootAttribute();
                string strData = objDropBoxFileDetail.strTagSting;
                // CR and LF are removed before the text is deserialised with the root element ps.
                strData = strData.Replace("\n", "");
                strData = strData.Replace("\r", "");
                objRoot.ElementName = "ps";
                objRoot.IsNullable = true;
                System.Xml.Serialization.XmlSerializer objSerializer = new System.Xml.Serialization.XmlSerializer(typeof(PatternDRxDDCSet), objRoot);



                using (StringReader objStreamReader = new StringReader(strData))
                {
                    objPatternSet = (PatternDRxDDCSet)objSerializer.Deserialize(objStreamReader);


                    // Each pattern name is prefixed with an apostrophe and followed by a
                    // semicolon, so names A and B give 'A;'B;.
                    foreach (PatternDRxDDC objPatternDRx in objPatternSet.PatternsSP)
                    {
                        strPatternList = strPatternList + "'" + objPatternDRx.Name + ";";
                    }
                }


                // The template list and the counts come from the compliance text, not from the
                // pattern XML.
                GetCountTempList(objDropBoxFileDetail.strTagCompliance, ref strTemplateList, ref strCount, ref strmvt, ref strrlt);

                objDropBoxFileDetail.strPatternList = strPatternList;


                objDropBoxFileDetail.strTemplateList = strTemplateList;
                objDropBoxFileDetail.COUNT = strCount;
                objDropBoxFileDetail.MVT = strmvt;
                objDropBoxFileDetail.RLT = strrlt;

            }
            catch (Exception ex)
            {
            }
            return objDropBoxFileDetail;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="objFailedDataTable"></param>
        /// <param name="strFailedfileStack"></param>
        public void FailedReportTempfuntionForDB(FailedDataTable objFailedDataTable, ref string strFailedfileStack)
        {
            // Formats one failed record with the values inserted as they are and appends it to the
            // stack passed by ref, which callers pass as strFailedfileStack. The stack is flushed
            // on the 101st record since the last flush.
            try
            {

                string strFailedReport = string.Format("<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><fp>{3}</fp><fni>{4}</fni><fop>{5}</fop>" +
                                                        "<fn>{6}</fn><obt>{7}</obt><em>{8}</em><et>{9}</et><cri>{10}</cri><sn>{11}</sn></pfs>",
                                                   objFailedDataTable.ProfileId,
                                                   objFailedDataTable.ClassifierType,
                                                   objFailedDataTable.AgentServer,
                                                   objFailedDataTable.FilePath,
                                                   objFailedDataTable.FileId,
                                                   objFailedDataTable.FolderPath,
                                                   objFailedDataTable.FileName,
                                                   objFailedDataTable.ObjectType,
                                                   objFailedDataTable.ErrorMessage,
                                                   objFailedDataTable.ErrorTime,
                                                   objFailedDataTable.Criticality,
                                                   objFailedDataTable.ServerName);
                strFailedfileStack = strFailedfileStack + strFailedReport;
                iLocalFailedFileCount = iLocalFailedFileCount + 1;
                if (iLocalFailedFileCount > 100)
                {
                    DropBoxDbManager.LoadDropBoxFailedDataIntoFile(strFailedfileStack, m_ProfileName, ".DBxtmp");

                    iLocalFailedFileCount = 0;
                    strFailedfileStack = string.Empty;
                }
            }
            catch (Exception ex)
            {
                log.LogFile("Error in FailedReportTempfuntionForDB, error: " + ex.Message, m_ProfileName);
            }
        }


        /// <summary>
        /// This will Get Count & Template List
        /// </summary>
        /// <param name="strTagStringA"></param>
        /// <param name="StrTempList"></param>
        /// <param name="strcount"></param>
        /// <param name="strmvt"></param>
        /// <param name="strrlt"></param>

        public void GetCountTempList(string strTagStringA, ref string StrTempList, ref string strcount, ref string strmvt, ref string strrlt)
        {

            // Cuts values out of the compliance text by tag position. For example,
            // <crm><cps><t>T1</t><t>T2</t></cps></crm><mvt>1</mvt><rlt>2</rlt><count>3</count>
            // gives the template list T1;T2;, mvt 1, rlt 2 and count 3. The offsets 5 and 7 are
            // the lengths of <crm>, <cps>, <mvt>, <rlt> and <count>.
            int iStartIndex = strTagStringA.IndexOf("<crm>");
            int iEndIndex = strTagStringA.IndexOf("</crm>");
            string strCrmSection = string.Empty;

            string strTemplateTags = string.Empty;
            strmvt = string.Empty;
            strrlt = string.Empty;
            strcount = string.Empty;

            if (iStartIndex >= 0 && iEndIndex >= 0)
            {
                // Without both <crm> markers, the section stays empty and so does the template
                // list.
                strCrmSection = strTagStringA.Substring(iStartIndex + 5, iEndIndex - iStartIndex - 5);
            }

            int iStartIndexTemp = strCrmSection.IndexOf("<cps>");
            int iEndIndexTemp = strCrmSection.IndexOf("</cps>");

            if (iStartIndexTemp >= 0 && iEndIndexTemp >= 0)
            {
                strTemplateTags = strCrmSection.Substring(iStartIndexTemp + 5, iEndIndexTemp - iStartIndexTemp - 5);
            }

            StrTempList = strTemplateTags.Replace("<t>", "");
            StrTempList = StrTempList.Replace("</t>", ";");

            int iStartIndexmvt = strTagStringA.IndexOf("<mvt>");

            if (iStartIndexmvt >= 0)
            {
                strmvt = strTagStringA.Substring(iStartIndexmvt + 5);
            }
            int iEndIndexmvt = strmvt.IndexOf("</mvt>");

            // When <mvt> or its closing tag is missing, IndexOf gives -1 and Substring throws. The
            // same holds for rlt and count below, and the exception reaches the catch in
            // GetDropBoxTagsCompressionfuntionForDB.
            strmvt = strmvt.Substring(0, iEndIndexmvt);
            int iStartIndexrlt = strTagStringA.IndexOf("<rlt>");

            if (iStartIndexrlt >= 0)
            {
                strrlt = strTagStringA.Substring(iStartIndexrlt + 5);
            }
            int iEndIndexrlt = strrlt.IndexOf("</rlt>");

            strrlt = strrlt.Substring(0, iEndIndexrlt);



            int iStartIndexcount = strTagStringA.IndexOf("<count>");

            if (iStartIndexcount >= 0)
            {
                strcount = strTagStringA.Substring(iStartIndexcount + 7);
            }
            int iEndIndexcount = strcount.IndexOf("</count>");

            strcount = strcount.Substring(0, iEndIndexcount);
        }

        #region Database_Sql

        private bool ReadDBInfo(XMLManager.Profile objProfile)
        {
            // Parses the profile's connection text by splitting it on </ and taking the text after
            // the last > of each piece. For example, <s>SRV</s><d>DB</d><u>U</u><p>P</p><w>0</w>
            // gives server SRV, database DB, user U, password P and flag 0. The first five pieces
            // are read in that order.
            bool bRead = false;
            try
            {
                string strConnectionString = objProfile.DBConnectionString.ToString();
                string[] strConnectionStringTxtSplitUsingSeparator = System.Text.RegularExpressions.Regex.Split(strConnectionString, "</");
                string[] strServerNameTxtValue = System.Text.RegularExpressions.Regex.Split(strConnectionStringTxtSplitUsingSeparator[0], ">");
                string[] strDatabaseNameTxtValue = System.Text.RegularExpressions.Regex.Split(strConnectionStringTxtSplitUsingSeparator[1], ">");
                string[] strUserIDTxtValue = System.Text.RegularExpressions.Regex.Split(strConnectionStringTxtSplitUsingSeparator[2], ">");
                string[] strPasswordTxtValue = System.Text.RegularExpressions.Regex.Split(strConnectionStringTxtSplitUsingSeparator[3], ">");
                string[] strWinIntegratedSecurityTxtValue = System.Text.RegularExpressions.Regex.Split(strConnectionStringTxtSplitUsingSeparator[4], ">");
                string strServerName = strServerNameTxtValue.LastOrDefault();
                string strDatabasename = strDatabaseNameTxtValue.LastOrDefault();
                string strUserID = strUserIDTxtValue.LastOrDefault();
                string strPassword = strPasswordTxtValue.LastOrDefault();
                string strWinIntegratedSec = strWinIntegratedSecurityTxtValue.LastOrDefault();
                m_DBInfo = new DataAccessLayer.DatabaseInfo();
                m_DBInfo.ServerName = strServerName;
                m_DBInfo.WindowsAuthentication = true;
                // A flag of 0 switches to SQL login with the decrypted password; any other number
                // keeps Windows authentication. A non-numeric flag throws after m_DBInfo has been
                // replaced and its server name set, and the method then returns false with the
                // database name unset.
                if (Int32.Parse(strWinIntegratedSec) == 0)
                {
                    m_DBInfo.WindowsAuthentication = false;
                    m_DBInfo.UserName = strUserID;
                    m_DBInfo.Password = SysazoDDCPro.SysazoEncryption.DecryptString(strPassword);
                }
                m_DBInfo.DatabaseName = strDatabasename;
                bRead = true;
            }
            catch (Exception ex)
            {
            }
            return bRead;
        }

        private void CreateDestinationDB(XMLManager.Profile ObjProfile)
        {
            // Creates the database named in m_DBInfo when it is missing. Then, on a connection to
            // that database, it creates tblDropBoxSensitiveData, tblDropboxErrorInfo and
            // DropboxServerDetails when they are missing. Each create step has its own catch, so
            // one failing step does not stop the next. A failed connection to the database itself
            // ends the method in the outer catch.
            try
            {
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo(ObjProfile);
                }
                if (m_DBInfo != null)
                {

                    try
                    {
                        // Server-level connection string without a catalog. Integrated
                        // Security=True is rewritten to the equivalent SSPI form, and the
                        // credentials are blank under Windows authentication.
                        string strConn = new System.Data.SqlClient.SqlConnectionStringBuilder()
                        {
                            DataSource = m_DBInfo.ServerName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                        }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                        // Adds a 300-second connection timeout; commands get 180 seconds.
                        using (SqlConnection objConnection = new SqlConnection(strConn.TrimEnd(';') + ";Connection TimeOut=300"))
                        {

                            using (SqlCommand objSqlCommand = new SqlCommand())
                            {
                                objSqlCommand.Connection = objConnection;
                                objSqlCommand.CommandTimeout = 180;

                                // A new SqlConnection starts closed, so this block runs and opens
                                // it.
                                if (objConnection.State != System.Data.ConnectionState.Open)
                                {
                                    objConnection.Open();
                                    // The database name is passed as a parameter and quoted with
                                    // QUOTENAME inside dynamic SQL, because CREATE DATABASE does
                                    // not accept a parameter for the name directly.
                                    objSqlCommand.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.databases  WHERE name = @DatabaseName)    BEGIN DECLARE @strCreateSql nvarchar(max) = N'CREATE DATABASE ' + QUOTENAME(@DatabaseName); EXEC(@strCreateSql); END ;";
                                    objSqlCommand.Parameters.AddWithValue("@DatabaseName", m_DBInfo.DatabaseName);
                                    objSqlCommand.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    string strDbConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder()
                    {
                        DataSource = m_DBInfo.ServerName,
                        InitialCatalog = m_DBInfo.DatabaseName,
                        IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                        UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                        Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password,
                    }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                    using (SqlConnection objConnection = new SqlConnection(strDbConnectionString.TrimEnd(';') + ";Connection TimeOut=300"))
                    {
                        using (SqlCommand objSqlCommand = new SqlCommand())
                        {
                            objSqlCommand.Connection = objConnection;
                            objSqlCommand.CommandTimeout = 180;

                            if (objConnection.State != System.Data.ConnectionState.Open)
                            {
                                objConnection.Open();
                                string Table_Name2 = "tblDropBoxSensitiveData";
                                try
                                {
                                    // Existence is checked in dbo.sysobjects for an object with
                                    // this name owned by uid 1. The nonclustered indexes are
                                    // created only together with a new table.
                                    string strSQl = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + Table_Name2 + "' AND uid = 1 ) " +
                                                    "BEGIN " +
                                                    "CREATE TABLE [dbo].[" + Table_Name2 + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                                    " [_When][datetime] NULL,     [ServerName]  [nvarchar](256) NULL,      [ClassificationType]  [nvarchar](max) NULL,    [PropertyValue]  [nvarchar](2048) NULL,    [DataOwner] [nvarchar](256) NULL,    [InsertionTime]  [datetime] NULL,     [Confidence]  [nvarchar](50) NULL,    [ProfileId] [int] NULL, " +
                                                    " [LastAccessTime]  [datetime] NULL,     [FileName]  [nvarchar](256) NULL,    [FolderName]  [nvarchar](450) NULL,    [FilePath]  [nvarchar](450) NULL,    [FileNameId] [int] NULL, " +
                                                    " [SiteCollectionURL]  [nvarchar](256) NULL,    [WebURL] nvarchar(450) NULL ,   [ObjectType] nvarchar(256) NULL ,   [ReservedStr1] nvarchar(max) NULL ,   [ReservedStr2] nvarchar(max) NULL ,   [ReservedInt1] int NULL ,   [ReservedInt2] bigint NULL ,   [ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + Table_Name2 + "] PRIMARY KEY CLUSTERED " +
                                                    "( [Id] ASC ) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                                    ") " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FileNameId ON tblDropboxSensitiveData ([FileNameId]) " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_SiteCollection ON tblDropboxSensitiveData ([SiteCollectionURL]) " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_WebURL ON tblDropboxSensitiveData ([WebURL]) " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FileName ON tblDropboxSensitiveData ([FileName]) INCLUDE(FilePath) " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FilePath ON tblDropboxSensitiveData ([FilePath]) " +
                                                    "CREATE NONCLUSTERED INDEX IX_tblDropboxSensitiveData_FolderPath ON tblDropboxSensitiveData ([FolderName]) " +
                                                    "END " +
                                                    "\r\n\r\n";
                                    objSqlCommand.CommandText = strSQl;
                                    objSqlCommand.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                }
                                try
                                {
                                    Table_Name2 = "tblDropboxErrorInfo";
                                    string strSQl2 = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + Table_Name2 + "' AND uid = 1 ) " +
                                                          "BEGIN " +
                                                          "CREATE TABLE [" + Table_Name2 + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                                          "[ProfileId] [int] NULL, " +
                                                          "[ServerName]  [nvarchar](256) NULL, " +
                                                          "    [ClassifierType] [nvarchar](50) NULL, " +
                                                          "[AgentServer] [nvarchar](256) NULL, " +
                                                          " [FileName]  [nvarchar](256) NULL,    [FolderName]  [nvarchar](450) NULL,    [FilePath]  [nvarchar](450) NULL,    [FileNameId] [int] NULL, " +
                                                          "[SiteCollectionURL]  [nvarchar](256) NULL,   [WebURL]  [nvarchar](450) NULL,   [ListName]  [nvarchar](256) NULL,   [ObjectType]  [nvarchar](256) NULL,   [ErrorMessage] [nvarchar](4000) NULL, " +
                                                          "[ErrorTime] [datetime] NULL, " +
                                                          "[Criticality] [nvarchar](50) NULL, " +
                                                          "[ReservedInt1] [int] NULL, " +
                                                          "[ReservedInt2] [int] NULL, " +
                                                          "[ReservedStr1] [nvarchar](2048) NULL, " +
                                                          "[ReservedStr2] [nvarchar](max) NULL, " +
                                                          "[ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + Table_Name2 + "] PRIMARY KEY CLUSTERED " +
                                                          "( [Id] ASC ) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                                          ") " +
                                                          "CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_FileNamemId ON tblDropboxErrorInfo ([FileNameId])" +
                                                          "CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_SiteCollection ON tblDropboxErrorInfo ([SiteCollectionURL]) " +
                                                          "CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_WebURL ON tblDropboxErrorInfo ([WebURL]) " +
                                                          "CREATE NONCLUSTERED INDEX IX_tblDropboxErrorInfo_FileName ON tblDropboxErrorInfo ([FileName]) INCLUDE(FilePath)" +
                                                          "END " +
                                                          "\r\n\r\n";
                                    objSqlCommand.CommandText = strSQl2;
                                    objSqlCommand.ExecuteNonQuery();
                                }

                                catch (Exception ex)
                                {
                                }
                                try
                                {
                                    Table_Name2 = "DropboxServerDetails";
                                    // This table is checked in sys.tables instead. Its primary key
                                    // is the server name with IGNORE_DUP_KEY OFF, so inserting the
                                    // same server twice raises an error.
                                    objSqlCommand.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + Table_Name2 + "')   begin CREATE TABLE [dbo].[" + Table_Name2 + "](   [DropboxServer] [nvarchar](1024) NOT NULL,  CONSTRAINT [PK_" + Table_Name2 + "] PRIMARY KEY CLUSTERED ( [DropboxServer] ASC ) WITH   (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)   ON [PRIMARY]) ON [PRIMARY] End";
                                    objSqlCommand.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                }

                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Treats a table as existing when SELECT COUNT(*) on it runs without error on the given
        /// connection, which must already be open. Any error, including one from a closed
        /// connection, gives false.
        /// </summary>
        private bool CheckTableExistance(SqlConnection ObjSqlConnection, string TableName)
        {
            bool bExist = false;
            string sSQL = "SELECT COUNT(*) FROM " + TableName;

            try
            {
                using (SqlCommand sqlCmd = new SqlCommand(sSQL, ObjSqlConnection))
                {
                    sqlCmd.ExecuteScalar();
                    bExist = true;
                }
            }
            catch
            {
                bExist = false;
            }

            return bExist;
        }
        #endregion Database_Sql

        #endregion ClassificationFunctions
        #endregion Public Methods
    }
}
#endregion Class
