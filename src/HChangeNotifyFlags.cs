namespace iExplorer.Interops
{
    /// <summary>The Win32 SHChangeNotify flags (SHCNF_*), telling the shell how to read the two items.</summary>
    internal enum HChangeNotifyFlags : uint
    {
    }
}
