namespace SysazoDDCPro
{
    /// <summary>
    /// Reads the passwords that the platform stores encrypted in profiles and dbinfo.dat. The
    /// decoding itself is DropBoxREDEClassification's.
    /// </summary>
    public static class SysazoEncryption
    {
        public static string DecryptString(string cipherText)
        {
            return DDCDropBox.DropBoxREDEClassification.DecryptString(cipherText);
        }
    }
}
