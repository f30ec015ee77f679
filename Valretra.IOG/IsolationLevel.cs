namespace Valretra.IOG
{
    /// <summary>
    /// How a workspace sees the commits of others; Default is a snapshot that Update refreshes.
    /// </summary>
    public enum IsolationLevel
    {
        Default
    }
}
