/*
 * Tells a file from a folder; File is the enum's default value.
 */
namespace iExplorer
{
    internal enum IEFileSystemItemFolderOrFile
    {
        File,
        Folder
    }
}
