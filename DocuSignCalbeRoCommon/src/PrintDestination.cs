namespace DocuSign.CalbeRo.Common
{
    /// <summary>
    /// Where printed documents go. CalbeRo, the stored default, is the web upload and names the same
    /// value as Web.
    /// </summary>
    public enum PrintDestination
    {
        Web,
        CalbeRo = Web,
        ProSpooler
    }
}
