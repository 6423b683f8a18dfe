namespace iExplorer
{
    /// <summary>
    /// A nested plist dictionary: keys and their values as parallel arrays, in document order.
    /// </summary>
    internal class dict
    {
        public string[] key;
        public object[] Items;
    }
}
