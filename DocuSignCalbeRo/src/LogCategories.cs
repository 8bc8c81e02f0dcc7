namespace DocuSign.CalbeRo
{
    /// <summary>
    /// Categories that log entries are written under.
    /// </summary>
    public enum LogCategories
    {
        Default
    }
}
