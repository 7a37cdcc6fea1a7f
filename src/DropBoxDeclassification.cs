namespace DDCDropBox
{
    /// <summary>
    /// One object the platform selected for re- or de-classification: a file and, for
    /// de-classification, one content type to remove from it.
    /// </summary>
    public class DropBoxDeclassification
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FolderName { get; set; }
        public string FolderPath { get; set; }
        public string ServerName { get; set; }
        public string ProfileId { get; set; }
        public int FileId { get; set; }
        public string ContentType { get; set; }
        public string ObjectType { get; set; }
    }
}
