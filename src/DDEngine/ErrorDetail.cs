namespace DDEngine
{
    /// <summary>
    /// Outcome of a discovery call. It starts as a success: callers only ever set it false on a
    /// failure and read false as "report as failed".
    /// </summary>
    public class ErrorDetail
    {
        public bool bIsSuccess = true;
        public string strErrorMessage = string.Empty;
    }
}
