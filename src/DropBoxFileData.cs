namespace DDCDropBox
{
    /// <summary>
    /// A file's row as read back from tblDropBoxSensitiveData: the stored tag (ReservedStr2).
    /// </summary>
    public class DropBoxFileData
    {
        public string existingTag { get; set; }
    }
}
