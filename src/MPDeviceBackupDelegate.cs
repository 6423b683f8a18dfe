namespace iExplorer
{
    /// <summary>
    /// Told by MPDeviceBackup when a backup or parse started with it has ended.
    /// </summary>
    internal interface MPDeviceBackupDelegate
    {
        void OnBackupCompleted(MPDeviceBackup backup);
        void OnBackupError(MPDeviceBackup backup);
    }
}
