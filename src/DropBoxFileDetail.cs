namespace DDCDropBox
{
    /// <summary>
    /// What one scan learns of one Dropbox file, from its listing to its report. bIsSuccess starts
    /// true: the code only ever sets it false on a failure and reads false as "report as failed".
    /// </summary>
    public class DropBoxFileDetail
    {
        public string strFolderPath { get; set; }
        public string strFilePath { get; set; }
        public string strFileExtention { get; set; }
        public string strFileName { get; set; }
        public string strServerName { get; set; }
        public string strFolderName { get; set; }
        public int strProfileID { get; set; }
        public int strFileID { get; set; }
        public string LastModifyServerTime { get; set; }
        public string LastModifyClientTime { get; set; }
        public string strTemplateID { get; set; }
        public string strUserTeamMemberID { get; set; }
        public string strTagSting { get; set; }
        public string strTagCompliance { get; set; }
        public string strDBTag { get; set; }
        public string strPatternList { get; set; }
        public string strTemplateList { get; set; }
        public string COUNT { get; set; }
        public string MVT { get; set; }
        public string RLT { get; set; }
        public string strLastClassifyTime { get; set; }
        public bool bIsSuccess { get; set; } = true;
        public string strErrorMessage { get; set; }
    }
}
