namespace iExplorer
{
    /// <summary>
    /// Levels passed to MPCrashReporter.LogViewer.LogEvent(int, string).
    /// </summary>
    internal static class LogViewerEventTypes
    {
        public const int NORMAL = 0;
        public const int ERROR = 1;
    }
}
