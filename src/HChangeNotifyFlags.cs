using System;

namespace iExplorer.Interops
{
    /// <summary>
    /// The Win32 SHChangeNotify flags (SHCNF_*), telling the shell how to read the two items.
    /// </summary>
    [Flags]
    internal enum HChangeNotifyFlags : uint
    {
        SHCNF_IDLIST = 0x0000,
        SHCNF_PATHA = 0x0001,
        SHCNF_PRINTERA = 0x0002,
        SHCNF_DWORD = 0x0003,
        SHCNF_PATHW = 0x0005,
        SHCNF_PRINTERW = 0x0006,
        SHCNF_FLUSH = 0x1000,
        SHCNF_FLUSHNOWAIT = 0x3000
    }
}
