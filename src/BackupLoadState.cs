/*
 * Two load states: NotLoaded, then Finished once loading ends.
 */
namespace iExplorer
{
    internal enum BackupLoadState
    {
        NotLoaded,
        Finished
    }
}
