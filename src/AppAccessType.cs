namespace iExplorer
{
    /// <summary>
    /// How much of the app containers the connected device lets us read.
    /// </summary>
    internal enum AppAccessType
    {
        None,
        Root,
        Documents
    }
}
