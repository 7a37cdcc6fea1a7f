namespace DAL
{
    /// <summary>
    /// The platform's data-access helpers. GetObjectData imports it with "using static"; no member
    /// of it is called from this library.
    /// </summary>
    public static class clsDAL
    {
    }
}
