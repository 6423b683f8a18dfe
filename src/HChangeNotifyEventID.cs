namespace iExplorer.Interops
{
    /// <summary>The Win32 SHChangeNotify event IDs (SHCNE_*), telling the shell what changed.</summary>
    internal enum HChangeNotifyEventID : uint
    {
    }
}
