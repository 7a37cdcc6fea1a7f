namespace DataAccessLayer
{
    /// <summary>
    /// Where the central database is and how to log in to it. Password holds the decrypted text.
    /// </summary>
    public class DatabaseInfo
    {
        public string ServerName { get; set; }
        public bool WindowsAuthentication { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string DatabaseName { get; set; }
    }
}
