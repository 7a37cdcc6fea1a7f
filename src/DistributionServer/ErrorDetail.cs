namespace DistributionServer
{
    /// <summary>
    /// Outcome of an OCR or image-extraction call. It starts as a success: callers only ever set it
    /// false on a failure and read false as "report as failed".
    /// </summary>
    public class ErrorDetail
    {
        public bool bIsSuccess = true;
        public string strErrorMessage = string.Empty;
    }
}
