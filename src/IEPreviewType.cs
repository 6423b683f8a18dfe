namespace iExplorer
{
    /// <summary>
    /// How the preview panel shows a file, chosen from its extension.
    /// </summary>
    internal enum IEPreviewType
    {
        None,
        Unknown,
        Image,
        Video,
        Audio,
        Voicemail
    }
}
