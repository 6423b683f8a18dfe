namespace iExplorer
{
    /// <summary>
    /// What a drop or paste of one item onto a folder does.
    /// </summary>
    internal enum IETransferActionType
    {
        Nothing,
        Copy,
        Move,
        MakeAlias
    }
}
