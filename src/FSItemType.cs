namespace iExplorer
{
    /// <summary>
    /// The kind of node an IEFileSystemItem is.
    /// </summary>
    internal enum FSItemType
    {
        Root,
        LocalRoot,
        LocalPath,
        Device,
        DevicePath,
        DeviceBackupRoot,
        DeviceBackupPath,
        LocalBackupRoot,
        AppAccess
    }
}
