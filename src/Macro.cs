/*
 * Holds the project's shared constants: connection flags, file size limits, filter-mode labels, a
 * date format, a thread count, table names, cache folder paths, cryptography settings and error
 * texts shown to users. Every member is const, so each value is compiled into the code that uses
 * it.
 */
namespace DDCDropBox
{
    public static class Macro
    {
        //DirectoryConnectFlags
        public const int CONNECT_UPDATE_PROFILE = 0x00001;
        /// <summary>
        /// The flag values 0x1, 0x4 and 0x10 each set a single bit, so they can be combined with
        /// bitwise OR without overlapping.
        /// </summary>
        public const int CONNECT_TEMPORARY = 0x00004;
        public const int CONNECT_PROMPT = 0x00010;
        //*Approx = 100MB Recommended for Dropbox (1 Chunk)
        public const int CHUNKFILESIZEINKB = 105730000;
        //*Approx = 100MB Recommended for Dropbox (Max Limit)
        public const int ONETIMEPROCESSFILESIZEINKB = 105730000;
        //*Approx = 32MB Recommended for Maximum Content Forwarding and Best Refinement
        public const int LARGEFILESIZEINKB = 33554432;
      
        // Filters
        public const string INCLUDE = "Include Selected";
        public const string EXCLUDE = "Exclude Selected";
        public const string ALL = "All";
        public const string STRING = "String";
        public const string CASESENSITIVESTRING = "Case Sensitive String";
        public const string REGULAREXP = "Regular Expression";
        /// <summary>
        /// This is a custom format with 24-hour hours: MM is the month and mm is minutes. Text must
        /// match the pattern exactly when parsed with it.
        /// </summary>
        public const string DATETIMEFORMATE = "MM/dd/yyyy HH:mm:ss";

        public const int THREADCOUNT = 8;

        public const string ERRORTABLENAME = "tblErrorInfo";
        public const int TOTALITEMTOMAINDB = 1000;

        //For Cyptography
        public const string KEY = "<ENCRYPTION_KEY_PLACEHOLDER>";
        public const string IV = "<ENCRYPTION_IV_PLACEHOLDER>";

        public const string DropBox = "dropbox";

        /// <summary>
        /// These are relative paths with backslash separators, so their base folder is set wherever
        /// they are combined into a full path.
        /// </summary>
        public const string DropBoxSUCCESSPATH =  @"DDCModule\DropBoxCache\Success";
        public const string DropBoxFAILEDPATH = @"DDCModule\DropBoxCache\Failed";
       
        public const string DropBoxSUCCESSTABLENAME = "tblDropBoxSensitiveData";
        public const string DropBoxFAILEDTABLENAME = "tblDropBoxErrorInfo";

        // Adding more failed attempt to show to user
        public const string ER_FILE_TYPE = "File type is not supported.";
        public const string ER_ATTACHMENT_FAILED = "Error encountered while scanning one or more attachments";
        public const string ER_CORRUPT_TYPE = "Unable to access File.";
        /// <summary>
        /// Ends with a colon and a space so that detail text can be appended directly.
        /// </summary>
        public const string ER_Read = "Reading File Content with error: ";
    }
}
