namespace NotificationViewer
{
    /// <summary>
    /// Log categories of this program, passed to FSLogging.
    /// </summary>
    internal enum Logger
    {
        General,
    }
}
